/*
 * Runs a phone app inside the game whose screens come from a companion process: each screen is
 * fetched or posted through the client, and the response's navigation verb edits a stack of
 * screens that is mirrored into the phone menu and drawn either in an external phone window or on
 * a drawn panel. Requests run on background tasks, and their results are queued and run at the
 * start of the next tick, so the stack, menu and flags are only changed on the script thread.
 * _busy marks a foreground request, _refreshing marks a silent one, and _navGen lets a navigation
 * that has moved on drop a late answer. Password entry and photo capture are modes that take over
 * the tick and the key handler until they submit or cancel. Input is held off for a short time
 * after the phone opens and after each mode ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using GTA;
using GTA.Native;
using GTA.UI;
using iFruitJailbreak;
using Keys = System.Windows.Forms.Keys;

namespace PumpV
{
    public class PumpVScript : Script
    {
        /// <summary>
        /// Pushing a 17th screen removes the entry at index 0, so the stack never holds more than
        /// 16 screens.
        /// </summary>
        const int MaxStack = 16;
        /// <summary>
        /// The time is counted from the last key press, not from when entry began, because
        /// OnSecretKey resets it on every key.
        /// </summary>
        const int SecretTimeoutMs = 120000; // a secret we couldn't see got hidden; don't keep it
        const int SecretOpenGuardMs = 400;  // ignore Enter/Esc until the keyboard has closed
        /// <summary>
        /// PutPhoneWindowAway restores the stock phone with this scale; DrawPanel and TickPhoto set
        /// HiddenPhoneScale while the window or the camera stands in for the phone.
        /// </summary>
        const float StockPhoneScale = 500f;
        const float HiddenPhoneScale = 1f;
        const int OpeningAnimationMs = 1800; // the phone rises from the pocket before it takes input

        readonly string _appName;
        readonly int _homeIcon;
        readonly bool _mayReplaceGameApp;
        readonly Keys _photoKey;
        readonly int _photoSize;
        readonly Keys _screenshotKey;
        readonly string _screenshotsDir;
        readonly CompanionClient _client;
        /// <summary>
        /// Holds work from background tasks and from the screenshot callback; OnTick drains it
        /// before anything else, so these actions can touch the stack and the menu.
        /// </summary>
        readonly ConcurrentQueue<Action> _main = new ConcurrentQueue<Action>();
        /// <summary>
        /// The last entry is Top, and the first is the current tab's root, which Navigate uses to
        /// find the neighbouring tab.
        /// </summary>
        readonly List<UiScreen> _stack = new List<UiScreen>();
        readonly StringBuilder _secretText = new StringBuilder();

        PhoneApp _app;
        /// <summary>
        /// This is the stack screen the menu currently mirrors, and it is null while a loading,
        /// password or camera state stands in. Comparing it with Top is how the code tells that a
        /// load is still pending.
        /// </summary>
        UiScreen _shown;
        bool _registered, _wasOpen;
        /// <summary>
        /// _busy blocks selection, tab switching and Back while a foreground request is in flight;
        /// _refreshing allows only one silent refresh at a time.
        /// </summary>
        bool _busy, _refreshing;
        /// <summary>
        /// This is the game time of the last fetch or applied response, which AutoRefresh measures
        /// its interval from.
        /// </summary>
        int _lastFetch;
        /// <summary>
        /// This is the game time before which menu selection, Back, Esc-to-back, the screenshot key
        /// and Q/E are ignored; opening the phone and leaving each mode push it forward.
        /// </summary>
        int _ignoreInputUntil;
        int _navGen;           // bumped on every navigation; tags requests so stale responses go quiet
        int _tabStep;          // Q / E, captured between frames and acted on during their draw
        PhoneCamera _camera;
        /// <summary>
        /// A non-null value means photo mode is active, and OnTick then hands the whole tick to
        /// TickPhoto.
        /// </summary>
        UiAction _armedPhoto;
        bool _snapRequested;
        int _snapFrames;
        int _shutterUntil;
        string _photoName;
        UiAction _secret;
        int _secretOpenedAt;
        int _secretLastKeyAt;
        /// <summary>
        /// Holds the latest screen for each tab path. Show updates it, SwitchTab reuses it so that
        /// a tab appears at once, and GoHome clears it.
        /// </summary>
        readonly Dictionary<string, UiScreen> _seenTabs = new Dictionary<string, UiScreen>();
        readonly PhoneWindow _window;
        readonly ThemePanel _panel;
        /// <summary>
        /// Set only when this script has shrunk the stock phone, so that PutPhoneWindowAway
        /// restores the scale once and does not touch it otherwise.
        /// </summary>
        bool _stockPhoneHidden;
        /// <summary>
        /// The script, not the menu, owns the highlighted row; OnTick writes it back into the menu
        /// every tick.
        /// </summary>
        int _highlight;
        int _keepPauseMenuClosedUntil;
        /// <summary>
        /// This is what the window or panel draws. It can be a loading or password screen that is
        /// not on the stack.
        /// </summary>
        UiScreen _view;

        public PumpVScript()
        {
            _appName = Settings.GetValue<string>("App", "Name", "RUGR");
            _homeIcon = Settings.GetValue<int>("App", "Icon", PhoneIcon.Save);
            _mayReplaceGameApp = Settings.GetValue<bool>("App", "ReplaceGameApp", false);
            string dir = Settings.GetValue<string>("Companion", "Dir", "");
            int timeout = Settings.GetValue<int>("Companion", "TimeoutSeconds", 90);
            // Key names are matched ignoring case, and a value that does not parse falls back to
            // F10. The screenshot key below is read the same way and falls back to P.
            _photoKey = Enum.TryParse(Settings.GetValue<string>("Photo", "Key", "F10"), true, out Keys pk) ? pk : Keys.F10;
            _photoSize = Settings.GetValue<int>("Photo", "Size", 512);
            _screenshotKey = Enum.TryParse(Settings.GetValue<string>("Screenshot", "Key", "P"), true, out Keys sk) ? sk : Keys.P;
            // A blank or whitespace Dir setting uses the client's default directory, and
            // screenshots go in a subfolder of whichever root is chosen.
            string dataRoot = string.IsNullOrWhiteSpace(dir) ? CompanionClient.DefaultDir() : dir;
            _screenshotsDir = Path.Combine(dataRoot, "screenshots");
            _client = new CompanionClient(dataRoot,
                Path.Combine(BaseDirectory, "PumpV", "pumpv-companion.exe"), timeout);
            // With the panel setting off, _window and _panel both stay null: DrawPanel then draws
            // nothing, and Notify always uses game notifications.
            if (Settings.GetValue<bool>("Theme", "Panel", true))
            {
                _window = new PhoneWindow(Path.Combine(BaseDirectory, "..", "PumpPhone", "PumpPhone.exe"), _client.ImagesDir);
                _panel = new ThemePanel(ThemeSetting("ScreenLeft", 0f), ThemeSetting("ScreenTop", 0.065f),
                    ThemeSetting("ScreenWidth", 1f), ThemeSetting("ScreenHeight", 0.86f), ThemeSetting("TextSize", 1.33f));
            }
            Tick += OnTick;
            KeyDown += OnKeyDown;
            Aborted += OnAborted;
        }

        UiScreen Top => _stack.Count > 0 ? _stack[_stack.Count - 1] : null;

        /// <summary>
        /// The value is read as a string and parsed with the invariant culture, so "0.065" means
        /// the same on every locale; an empty or unparsable value gives the fallback.
        /// </summary>
        float ThemeSetting(string name, float fallback)
        {
            return float.TryParse(Settings.GetValue<string>("Theme", name, ""), NumberStyles.Float,
                CultureInfo.InvariantCulture, out float value) ? value : fallback;
        }

        void OnTick(object sender, EventArgs e)
        {
            // Registration is deferred to the first tick rather than done in the constructor.
            if (!_registered) { _registered = true; Register(); }
            appHome.Update();
            while (_main.TryDequeue(out Action work)) work();
            // If registration failed, the script only keeps draining its queue.
            if (_app == null) return;

            bool open = _app.IsOpen;
            // The pause keys stay disabled for a short time after the phone closes, so an Esc that
            // closed it does not also open the pause menu.
            if (open || Game.GameTime < _keepPauseMenuClosedUntil)
                KeepPauseMenuClosed();
            if (open) KeepTabKeysFromTheGame();
            // These are edge checks against the previous tick's state, so OnOpened and
            // PutPhoneWindowAway each run once per open and per close.
            if (open && !_wasOpen) OnOpened();
            if (!open && _wasOpen) PutPhoneWindowAway();
            _wasOpen = open;

            if (open)
            {
                var menu = _app.Menu;
                // Photo mode returns before DrawPanel, so the window stays hidden while the camera
                // is up.
                if (_armedPhoto != null) { TickPhoto(); return; }
                if (_secret != null) TickSecret();
                else
                {
                    if (Game.GameTime < _ignoreInputUntil)
                    {
                        // While input is guarded, swallow the menu's own input so it cannot act.
                        DisableGameControls();
                        menu.JustSelected();
                        menu.JustBackedOut();
                        // This also drops any tab step captured during the guard, so it is not
                        // acted on once the guard ends.
                        _tabStep = 0;
                    }
                    else if (menu.JustBackedOut()) GoBack();
                    else if (menu.JustSelected()) OnSelect(_highlight);
                    else Navigate();
                    // This runs even while input is guarded, so a screen's timed refresh keeps
                    // going during the opening animation.
                    AutoRefresh();
                    if (menu.SelectedIndex != _highlight) menu.SelectedIndex = _highlight; // stop the game moving it
                }
                DrawPanel();
            }
            else
            {
                // Closing the phone mid-mode cancels it, which clears the typed password or closes
                // the camera.
                if (_secret != null) CancelSecret();
                else if (_armedPhoto != null) CancelPhoto();
            }
        }

        void Register()
        {
            if (!appHome.Supported)
            {
                Notify("Phone apps are not supported on this game version (see iFruit Jailbreak).", "error");
                return;
            }
            // An icon the home screen can't show falls back to Save.
            int icon = PhoneIcon.IsValidForHomeScreen(_homeIcon) ? _homeIcon : PhoneIcon.Save;
            _app = appHome.RegisterApp(_appName, icon, -1, 0);
            if (_app == null) { Notify("No free phone app slot.", "error"); return; }
            _app.MayReplaceGameApp = _mayReplaceGameApp;
            // With this off, backing out is handled by GoBack, which pops screens and closes only
            // at the home tab's root.
            _app.Menu.CloseOnBack = false;

            _app.Menu.Header = _appName;
        }

        /// <summary>
        /// The first open loads the home screen. Later opens show the saved top screen at once and
        /// refresh it silently.
        /// </summary>
        void OnOpened()
        {
            _window?.Opened();
            _ignoreInputUntil = Game.GameTime + OpeningAnimationMs; // keep input off until the phone has risen
            if (_stack.Count == 0)
            {
                ShowLoading("Connecting...");
                Open("/ui/home");
                return;
            }
            ShowTop();
            RefreshTop();
        }

        /// <summary>
        /// This releases the camera, restores the stock phone, disposes the window, removes the app
        /// and disposes the client, in that order.
        /// </summary>
        void OnAborted(object sender, EventArgs e)
        {
            _camera?.Close();
            PutPhoneWindowAway();
            _window?.Dispose();
            if (_app != null) appHome.Remove(_app);
            _client.Dispose();
        }

        // ------------------------------------------------------------------ input

        void OnSelect(int index)
        {
            var screen = _shown;
            // While a request runs, a selection plays an error sound; an out-of-range index or a
            // loading state (_shown null) is ignored without a sound.
            if (_busy || screen == null || index < 0 || index >= screen.Rows.Count)
            {
                if (_busy) PlaySound("ERROR");
                return;
            }
            var row = screen.Rows[index];
            // Show also disables the menu items for these rows, so this check matches what the
            // player sees.
            if (!row.Enabled || row.Action == null) return;
            Perform(row.Action);
        }

        /// <summary>
        /// Each action kind either starts a request, changes the stack locally or enters a mode;
        /// kinds not listed here do nothing.
        /// </summary>
        void Perform(UiAction a)
        {
            switch (a.Kind)
            {
                case "open":
                    RememberSelection();      // coming back later restores this spot
                    ShowLoading("Loading...");
                    Open(a.Path);
                    break;
                case "post":
                    RememberSelection();
                    // A quiet post leaves the current screen and _shown as they are, but _busy is
                    // still set, so selection and Back are blocked until it returns.
                    if (!a.Quiet) ShowLoading(a.Path == "/ui/execute" ? "Sending..." : "Working...");
                    // The reply to a post goes through Apply just like a fetched screen, so the
                    // companion decides where navigation goes next.
                    Request(() => _client.PostAsync(a.Path, a.Body), Apply);
                    break;
                case "tab":
                    SwitchTab(a.Path);
                    break;
                case "input":
                    RunInput(a);
                    break;
                case "secret":
                    BeginSecret(a);
                    break;
                case "photo":
                    ArmPhoto(a);
                    break;
                case "refresh":
                    ReloadTop();
                    break;
                case "back":
                    GoBack();
                    break;
                case "home":
                    GoHome();
                    break;
                case "close":
                    _app.RequestClose();
                    break;
            }
        }

        // ----------------------------------------------------------- navigation

        void Open(string path)
        {
            Request(() => _client.GetAsync(path), Apply);
        }

        /// <summary>
        /// Applies one companion reply: an optional toast first, then the navigation verb, then a
        /// reset of the refresh timer.
        /// </summary>
        void Apply(UiResponse r)
        {
            if (!string.IsNullOrEmpty(r.ToastText)) Notify(r.ToastText, r.ToastLevel);
            switch (r.Nav)
            {
                case "push":
                    if (r.Screen != null)
                    {
                        _stack.Add(r.Screen);
                        while (_stack.Count > MaxStack) _stack.RemoveAt(0);
                        Show(r.Screen, false);
                    }
                    else ShowTop();
                    break;
                case "replace":
                    if (r.Screen != null)
                    {
                        // On an empty stack, replace behaves like push.
                        if (_stack.Count > 0) _stack.RemoveAt(_stack.Count - 1);
                        _stack.Add(r.Screen);
                        Show(r.Screen, false);
                    }
                    else ShowTop();
                    break;
                case "back":
                    // For a stack [A, B, C], "back" with screen R removes C and overwrites B,
                    // giving [A, R]; with one screen or no screen it falls back to a local GoBack.
                    if (r.Screen != null && _stack.Count > 1)
                    {
                        _stack.RemoveAt(_stack.Count - 1);
                        _stack[_stack.Count - 1] = r.Screen;
                        Show(r.Screen, false);
                    }
                    else GoBack();
                    break;
                case "home": GoHome(); break;
                case "close": _app?.RequestClose(); break;
                // An unknown or missing verb shows Top again, which also clears any loading row.
                default: ShowTop(); break;
            }
            // The timer restarts after every applied reply, so a screen's RefreshMs counts from
            // the last answer.
            _lastFetch = Game.GameTime;
        }

        void Navigate()
        {
            var screen = _shown;
            if (screen == null) return;
            // Q / E (or the pad's shoulder buttons) switch tabs.
            int horizontal = TabStepPressed();
            if (horizontal != 0)
            {
                // The neighbouring tab is looked up from the root's path, not from Top, so tab
                // steps work from any depth.
                var other = _stack.Count > 0 ? PhoneTabs.Next(_stack[0].Path, horizontal) : null;
                // A tab step taken while busy is dropped, but the tick still returns, so no row
                // movement happens on that tick.
                if (other != null && !_busy) SwitchTab(other);
                return;
            }

            int moveY = Pressed(Control.PhoneDown) || Pressed(Control.PhoneScrollForward) ? 1
                      : Pressed(Control.PhoneUp) || Pressed(Control.PhoneScrollBackward) ? -1 : 0;
            int moveX = Pressed(Control.PhoneRight) ? 1
                      : Pressed(Control.PhoneLeft) ? -1 : 0;
            if (moveY == 0 && moveX == 0) return;

            int next = PhoneNav.Move(screen, _highlight, moveX, moveY);
            // Pressing left when PhoneNav.Move does not change the row acts as Back, but only when
            // there is a screen to pop.
            if (next == _highlight && moveX < 0 && _stack.Count > 1)
            {
                GoBack();
                return;
            }
            _highlight = next;
        }

        /// <summary>
        /// A keyboard step captured by OnKeyDown is used once and cleared; the pad's shoulder
        /// buttons are checked only when there is no keyboard step and the last input came from a
        /// pad.
        /// </summary>
        int TabStepPressed()
        {
            int step = _tabStep;
            _tabStep = 0;
            if (step == 0 && Game.LastInputMethod == InputMethod.GamePad)
            {
                // On a pad, the shoulder buttons step between tabs.
                step = Pressed(Control.FrontendLb) ? -1
                     : Pressed(Control.FrontendRb) ? 1 : 0;
            }
            return step;
        }

        /// <summary>
        /// The stack is reset to just the tab. A cached tab is shown at once and refreshed
        /// silently; otherwise a loading view marked with the tab's path stands in until the fetch
        /// returns.
        /// </summary>
        void SwitchTab(string path)
        {
            _stack.Clear();
            if (_seenTabs.TryGetValue(path, out var screen))
            {
                _stack.Add(screen);
                Show(screen, false);
                RefreshTop();
                return;
            }
            ShowLoading("Loading...", path);
            Open(path);
        }

        void GoHome()
        {
            // Unlike a tab switch, going home also empties the tab cache, so every tab is fetched
            // fresh afterwards.
            _stack.Clear();
            _seenTabs.Clear();
            ShowLoading("Loading...");
            Open("/ui/home");
        }

        /// <summary>
        /// The disabled-control check is included because this script disables whole control groups
        /// while the phone is open.
        /// </summary>
        static bool Pressed(Control control)
        {
            return Game.IsControlJustPressed(control)
                || Function.Call<bool>(Hash.IS_DISABLED_CONTROL_JUST_PRESSED, 0, (int)control);
        }

        static void KeepPauseMenuClosed()
        {
            // Disable PAUSE in both control groups while the phone owns input, so it cannot open
            // the pause menu behind the phone.
            foreach (int group in new[] { 0, 2 })
            {
                Function.Call(Hash.DISABLE_CONTROL_ACTION, group, (int)Control.FrontendPause, true);
                Function.Call(Hash.DISABLE_CONTROL_ACTION, group, (int)Control.FrontendPauseAlternate, true);
            }
        }

        static void KeepTabKeysFromTheGame()
        {
            // Q/E switch tabs here, but the game binds them to cover, context, pickup, talk, horn and
            // the radio wheel. While the phone is open, keep those actions from firing.
            foreach (var key in new[] { Control.Cover, Control.ContextSecondary, Control.Context,
                Control.Pickup, Control.Talk, Control.VehicleHorn, Control.VehicleRadioWheel })
            {
                Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, (int)key, true);
            }
        }

        /// <summary>
        /// The checks run in order: abandon an in-flight load, refuse while busy, pop a screen,
        /// return to the home tab, and only then close the app.
        /// </summary>
        void GoBack()
        {
            // Back pressed while a tab's content request is in flight abandons it. The head screen has
            // been showing a loading row, so popping the stack would show that - a dead end stuck until
            // the companion answered. Drop the request instead.
            if (_busy && _shown == null)
            {
                // Bumping the generation makes Request drop the pending reply, except for its
                // toast. _busy stays set until that reply arrives, so further Back presses land
                // here again.
                _navGen++;
                ShowTop();
                return;
            }
            // Reached when a quiet post is running and its screen is still shown; Back is ignored
            // until it returns.
            if (_busy) return;
            if (_stack.Count > 1)
            {
                _stack.RemoveAt(_stack.Count - 1);
                ShowTop();
                RefreshTop();
                return;
            }
            if (Top != null && Top.Tab && Top.Path != "/ui/home")
            {
                SwitchTab("/ui/home");
                return;
            }
            _app?.RequestClose();
        }

        void RememberSelection()
        {
            // The index is saved only when the menu mirrors Top, so a loading row's index 0 is
            // never stored as the screen's selection.
            if (_app != null && _shown != null && ReferenceEquals(_shown, Top))
                Top.Selected = _app.Menu.SelectedIndex;
        }

        // ------------------------------------------------------------- auto refresh

        void AutoRefresh()
        {
            var top = Top;
            if (top == null || top.RefreshMs <= 0) return;
            if (!ReferenceEquals(_shown, top)) return; // still loading
            // For example, with RefreshMs 5000 and a last fetch at game time 10000, the next
            // refresh starts at 15000 or later.
            if (Game.GameTime - _lastFetch < top.RefreshMs) return;
            RefreshTop();
        }

        void RefreshTop()
        {
            var target = Top;
            if (target == null || !target.CanRefresh || _refreshing || _busy) return;
            // _lastFetch is set before the request, so AutoRefresh does not start another refresh
            // on each tick while this one is in flight.
            _lastFetch = Game.GameTime;
            Request(() => _client.GetAsync(target.Path), r =>
            {
                if (!ReferenceEquals(Top, target))
                {
                    RefreshTop(); // moved deeper while this was in flight
                    return;
                }
                // A silent refresh only accepts a pushed screen. Other verbs and toasts in its
                // reply are ignored, so a refresh never moves the player.
                if (r.Screen == null || r.Nav != "push") return;
                _stack[_stack.Count - 1] = r.Screen;
                // The screen is shown with keepSelection true, so the highlight stays in place
                // when the rows are rebuilt.
                if (ReferenceEquals(_shown, target)) Show(r.Screen, true);
            }, silent: true);
        }

        /// <summary>
        /// This is the foreground form of RefreshTop. A pushed screen for the same Top is replaced
        /// in place; any other reply goes through Apply, which can navigate.
        /// </summary>
        void ReloadTop()
        {
            var top = Top;
            if (top == null || !top.CanRefresh) return;
            ShowLoading("Loading...");
            Request(() => _client.GetAsync(top.Path), r =>
            {
                if (r.Screen != null && r.Nav == "push" && ReferenceEquals(Top, top))
                {
                    _stack[_stack.Count - 1] = r.Screen;
                    Show(r.Screen, false);
                    if (!string.IsNullOrEmpty(r.ToastText)) Notify(r.ToastText, r.ToastLevel);
                }
                else Apply(r);
            });
        }

        // --------------------------------------------------------------- requests

        void Request(Func<System.Threading.Tasks.Task<UiResponse>> call, Action<UiResponse> onDone, bool silent = false)
        {
            // The flag chosen here is the one Finish clears, so a silent refresh never blocks
            // input and a foreground request never blocks refreshes.
            if (silent) _refreshing = true;
            else _busy = true;
            // The generation is captured now and compared when the reply is handled on the script
            // thread.
            int gen = _navGen;
            // Running call() inside the task means a synchronous throw is caught by the same
            // handler as a failed await.
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    var r = await call().ConfigureAwait(false);
                    _main.Enqueue(() =>
                    {
                        Finish(silent);
                        // Only foreground replies are dropped when the generation has changed.
                        // Silent ones always reach their callback, which checks Top itself.
                        if (!silent && gen != _navGen)
                        {
                            if (!string.IsNullOrEmpty(r.ToastText)) Notify(r.ToastText, r.ToastLevel);
                            return; // the request was addressed to a screen nobody is looking at
                        }
                        onDone(r);
                    });
                }
                catch (Exception ex)
                {
                    // A failure clears the flag in every case, but it reaches Failed only when
                    // silent or when the generation still matches. Failed then ignores silent
                    // failures.
                    _main.Enqueue(() => { Finish(silent); if (silent || gen == _navGen) Failed(ex, silent); });
                }
            });
        }

        void Finish(bool silent)
        {
            if (silent) _refreshing = false;
            else _busy = false;
        }

        void Failed(Exception ex, bool silent)
        {
            if (silent) return;
            // An offline companion gets the retry screen; any other error keeps the current stack
            // and shows Top again.
            if (ex is CompanionOfflineException)
            {
                Notify(ex.Message, "error");
                ShowOffline(ex.Message);
            }
            else
            {
                Notify("Error: " + ex.Message, "error");
                ShowTop();
            }
        }

        // ----------------------------------------------------------------- drawing

        void DrawPanel()
        {
            // Without a usable window, the drawn panel is used; when the panel is also null,
            // nothing is drawn.
            if (_window == null || !_window.Usable)
            {
                _panel?.Draw(_view, _highlight, _appName);
                return;
            }
            if (Game.IsPaused)
            {
                // The pause menu is the game's own; keep the window off it.
                _window.Hide();
                return;
            }
            // Shrink the stock phone while the window stands in for it.
            Function.Call(Hash.SET_MOBILE_PHONE_SCALE, HiddenPhoneScale);
            _stockPhoneHidden = true;
            // The in-game time is passed formatted as hours and minutes, such as "07:45".
            _window.Show(_view, _highlight, BackKeyLabel(), _stack.Count, World.CurrentTimeOfDay.ToString(@"hh\:mm"));
        }

        /// <summary>
        /// The label follows the same branches as GoBack: pop, then go to the home tab, then close.
        /// </summary>
        string BackKeyLabel()
        {
            if (_stack.Count > 1) return "Back";
            if (Top != null && Top.Tab && Top.Path != "/ui/home") return "Home";
            return "Close";
        }

        void PutPhoneWindowAway()
        {
            _window?.Hide();
            // The scale is restored only if this script shrank it, and only once until it is
            // shrunk again.
            if (!_stockPhoneHidden) return;
            _stockPhoneHidden = false;
            Function.Call(Hash.SET_MOBILE_PHONE_SCALE, StockPhoneScale);
        }

        /// <summary>
        /// Rebuilds the phone menu from a screen and makes it both the mirrored screen and the
        /// drawn view.
        /// </summary>
        void Show(UiScreen screen, bool keepSelection)
        {
            var previous = _shown;
            _shown = screen;
            _view = screen;
            // Each tab screen shown, whether fetched, refreshed or cached, becomes that tab's
            // cached copy.
            if (screen.Tab) _seenTabs[screen.Path] = screen;
            if (_app == null) return;

            var menu = _app.Menu;
            // The menu's index is read before Clear, so KeepPlace can match the old position
            // against the new rows.
            int savedIndex = menu.SelectedIndex;
            menu.Clear();
            menu.Header = Clean(string.IsNullOrEmpty(screen.Header) ? _appName : screen.Header, 30);
            foreach (var row in screen.Rows)
            {
                // Row text is cut to 40 characters and headers to 30, and an invalid icon falls
                // back to icon 0.
                var item = menu.AddItem(Clean(row.Text, 40), PhoneIcon.IsValid(row.Icon) ? row.Icon : 0);
                item.Enabled = row.Enabled && row.Action != null;
            }
            if (screen.Rows.Count == 0) menu.AddItem("(empty)", 0).Enabled = false;

            // A refresh keeps the place the player was at; any other show starts from the screen's
            // saved Selected. PhoneNav.Settle then adjusts the result for the new screen.
            _highlight = PhoneNav.Settle(screen, keepSelection ? PhoneNav.KeepPlace(previous, savedIndex, screen) : screen.Selected);
            menu.SelectedIndex = _highlight;
            menu.Refresh();
        }

        void ShowTop()
        {
            // With an empty stack, there is nothing to return to, so the retry screen is shown.
            if (Top != null) Show(Top, false);
            else ShowOffline("Not connected.");
        }

        void ShowLoading(string text, string tabPath = null)
        {
            _shown = null;
            // Setting _shown to null marks a pending load. The view keeps Top's header and path,
            // and is marked as a tab when switching tabs or when Top is one.
            _view = new UiScreen { Header = Top?.Header ?? _appName, Path = tabPath ?? Top?.Path ?? "", Tab = tabPath != null || Top?.Tab == true };
            _view.Rows.Add(new UiRow { Text = text, Style = new UiStyle { Kind = "loading" } });
            _highlight = 0;
            if (_app == null) return;
            var menu = _app.Menu;
            menu.Clear();
            menu.Header = _appName;
            menu.AddItem(text, 0).Enabled = false;
            menu.Refresh();
        }

        /// <summary>
        /// The retry screen is not pushed onto the stack. Its third row, which is index 2 and the
        /// one preselected, sends a "home" action that clears the stack and reloads home.
        /// </summary>
        void ShowOffline(string reason)
        {
            var screen = new UiScreen { Header = _appName };
            screen.Rows.Add(new UiRow { Text = "Can't reach the companion" });
            screen.Rows.Add(new UiRow { Text = reason });
            screen.Rows.Add(new UiRow { Text = "Retry", Enabled = true, Action = new UiAction { Kind = "home" } });
            screen.Selected = 2;
            Show(screen, false);
        }

        // ----------------------------------------------------------------- keyboard

        void RunInput(UiAction a)
        {
            RememberSelection();
            // Keyboard blocks this tick until the on-screen keyboard closes.
            string typed = Keyboard(a.Title, a.Initial, a.MaxLength);
            _ignoreInputUntil = Game.GameTime + 500; // don't let a held Enter act on the menu
            // A cancelled or blank entry returns to the top screen without sending anything.
            if (typed == null) { ShowTop(); return; }
            // The action's body is copied, and the typed text is set under the action's field
            // name, replacing any value already there.
            var body = new Dictionary<string, object>(a.Body) { [a.Field] = typed };
            ShowLoading("Working...");
            Request(() => _client.PostAsync(a.Path, body), Apply);
        }

        string Keyboard(string title, string initial, int maxLength)
        {
            Function.Call(Hash.DISPLAY_ONSCREEN_KEYBOARD, 0, "FMMC_KEY_TIP8", "", initial ?? "", "", "", "", maxLength + 1);
            int status;
            // Status 0 means the keyboard is still open. Each loop pass keeps the title hint, the
            // phone and the panel drawn, then yields a frame.
            while ((status = Function.Call<int>(Hash.UPDATE_ONSCREEN_KEYBOARD)) == 0)
            {
                Screen.ShowHelpTextThisFrame(Clean(title, 60));
                appHome.Update();
                DrawPanel();
                Script.Yield();
            }
            // Any final status other than 1 counts as cancelled; confirmed text is trimmed, and
            // whitespace alone also counts as cancelled.
            if (status != 1) return null;
            string text = Function.Call<string>(Hash.GET_ONSCREEN_KEYBOARD_RESULT);
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }

        // ------------------------------------------------------- password entry

        void BeginSecret(UiAction a)
        {
            RememberSelection();
            ShowLoading("Enter your password");
            _secret = a;
            _secretText.Clear();
            _secretOpenedAt = Game.GameTime;
            _secretLastKeyAt = Game.GameTime;
            ShowSecret();
        }

        void ShowSecret()
        {
            // The screen is built from the length alone, so the drawn view only ever shows
            // placeholders for the typed characters.
            _view = SecretScreen.Build(_secret.Title, _secret.Hint, _secretText.Length);
        }

        void TickSecret()
        {
            DisableGameControls();
            // The menu's pending select and back presses are read and thrown away every tick, so
            // they cannot act behind the password screen.
            _app.Menu.JustSelected();
            _app.Menu.JustBackedOut();
            // With the window up the panel is already drawn, and a help message would print on top of it.
            if (_window == null || !_window.Usable)
                Screen.ShowHelpTextThisFrame(Clean(_secret.Title, 40) + ": " + SecretScreen.Stars(_secretText.Length) + " (Enter / Esc)");
            if (Game.GameTime - _secretLastKeyAt > SecretTimeoutMs) CancelSecret();
        }

        void OnSecretKey(System.Windows.Forms.KeyEventArgs e)
        {
            _secretLastKeyAt = Game.GameTime;
            switch (e.KeyCode)
            {
                case Keys.Return:
                    // Enter submits only a non-empty entry, and only 400 ms after entry opened, so
                    // the Enter that chose the row does not submit at once.
                    if (_secretText.Length > 0 && Game.GameTime - _secretOpenedAt >= SecretOpenGuardMs) SubmitSecret();
                    break;
                case Keys.Escape:
                    _keepPauseMenuClosedUntil = Game.GameTime + 500; // consume Esc's paired PAUSE event too
                    CancelSecret();
                    break;
                case Keys.Back:
                    if (_secretText.Length > 0) _secretText.Length--;
                    ShowSecret();
                    break;
                default:
                    // A key that translates to nothing or to a control character is dropped, and
                    // so is one that would take the entry past MaxLength.
                    string ch = KeyText.Translate((uint)e.KeyCode, e.Shift, e.Control, e.Alt);
                    if (ch.Length == 0 || char.IsControl(ch[0])) break;
                    if (_secretText.Length + ch.Length > _secret.MaxLength) break;
                    _secretText.Append(ch);
                    ShowSecret();
                    break;
            }
        }

        void SubmitSecret()
        {
            var a = _secret;
            // The body is built before EndSecret clears the buffer it reads from.
            var body = new Dictionary<string, object>(a.Body) { [a.Field] = _secretText.ToString() };
            EndSecret();
            ShowLoading("Working...");
            Request(() => _client.PostAsync(a.Path, body), Apply);
        }

        void CancelSecret()
        {
            EndSecret();
            ShowTop();
        }

        void EndSecret()
        {
            _secret = null;
            _secretText.Clear(); // the only place the typed text lives
            // This guard stops the Enter or Esc that ended entry from also acting on the menu.
            _ignoreInputUntil = Game.GameTime + 500;
        }

        // While the phone is open the player gets around on the on-screen keys; none of the game's
        // own actions should fire from the same presses.
        static void DisableGameControls()
        {
            Function.Call(Hash.DISABLE_ALL_CONTROL_ACTIONS, 0);
            Function.Call(Hash.DISABLE_ALL_CONTROL_ACTIONS, 2);
        }

        // ------------------------------------------------------------------ photo

        void ArmPhoto(UiAction a)
        {
            RememberSelection();
            _window?.Hide(); // nothing from the phone window may be in the picture
            _armedPhoto = a;
            _snapRequested = false;
            _shutterUntil = 0;
            // The shutter is guarded for 400 ms, so the press that chose this row does not take a
            // photo at once.
            _ignoreInputUntil = Game.GameTime + SecretOpenGuardMs;
            _camera = new PhoneCamera();
            _camera.Open();
        }

        void OnKeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            // During password entry every key goes to OnSecretKey; the checks below only run
            // outside it.
            if (_secret != null) { OnSecretKey(e); return; }
            bool guarded = Game.GameTime < _ignoreInputUntil;
            // The screenshot key, then Q/E, then Esc, then the photo key are checked in that
            // order, and the first match ends handling.
            if (e.KeyCode == _screenshotKey && _app != null && _app.IsOpen && !guarded)
            {
                TakeScreenshot();
                return;
            }
            // Q and E step between tabs; the step is taken on the next tick.
            if ((e.KeyCode == Keys.Q || e.KeyCode == Keys.E) && _app != null && _app.IsOpen
                && _armedPhoto == null && !guarded)
            {
                _tabStep = e.KeyCode == Keys.Q ? -1 : 1;
                return;
            }
            // Esc would otherwise both back out of the phone and open the pause menu; keep the pause
            // menu closed for a moment.
            if (e.KeyCode == Keys.Escape && _app != null && _app.IsOpen)
            {
                // For example, an Esc at game time 20000 keeps the pause keys disabled until
                // 20500, even if the phone closes at once.
                _keepPauseMenuClosedUntil = Game.GameTime + 500;
                if (_armedPhoto != null) { CancelPhoto(); }
                else if (Game.GameTime >= _ignoreInputUntil) GoBack();
                return;
            }
            // The photo key only starts a capture once per arming; later presses wait until the
            // capture is sent or cancelled.
            if (_armedPhoto != null && !_snapRequested && e.KeyCode == _photoKey)
            {
                _snapRequested = true;
                _snapFrames = 0;
            }
        }

        /// <summary>
        /// Photo mode moves through three stages: a live preview, four overlay-free frames before
        /// capture, and then a 350 ms shutter hold before the photo is sent.
        /// </summary>
        void TickPhoto()
        {
            var menu = _app.Menu;
            menu.JustSelected();
            menu.JustBackedOut();

            // Keep the stock phone out of the picture, every frame.
            Function.Call(Hash.SET_MOBILE_PHONE_SCALE, HiddenPhoneScale);
            _stockPhoneHidden = true;

            if (_shutterUntil != 0)
            {
                // Hold it through the shutter animation, then send.
                _camera.Tick(true);
                if (Game.GameTime >= _shutterUntil) SendPhoto();
                return;
            }
            if (_snapRequested)
            {
                // Let the camera draw a few frames without its overlay, then capture.
                _camera.Tick(false);
                if (++_snapFrames >= 4) TakePhoto();
                return;
            }
            _camera.Tick(true);

            if (Game.GameTime < _ignoreInputUntil) return;
            // After the guard, Select snaps a photo, Cancel leaves photo mode, and Up toggles the
            // selfie view.
            if (Pressed(Control.PhoneSelect)) { _snapRequested = true; _snapFrames = 0; }
            else if (Pressed(Control.PhoneCancel)) CancelPhoto();
            else if (Pressed(Control.PhoneUp)) _camera.ToggleSelfie();
        }

        void TakeScreenshot()
        {
            // The callback is queued onto _main, so the notification and the sound happen on the
            // script thread.
            Snapshot.SaveScreenshot(_screenshotsDir, path => _main.Enqueue(() =>
            {
                if (path == null) { Notify("Couldn't take a screenshot.", "error"); return; }
                PlaySound("Camera_Shoot");
                Notify("Screenshot copied. Paste it anywhere.", "success");
            }));
        }

        void TakePhoto()
        {
            try
            {
                _photoName = Snapshot.Capture(_client.ImagesDir, _photoSize);
            }
            catch (Exception ex)
            {
                // If the capture fails, photo mode is cancelled and the error message is shown;
                // nothing is sent.
                CancelPhoto();
                Notify(ex.Message, "error");
                return;
            }
            PlaySound("Camera_Shoot");
            _camera.CloseShutter();
            _shutterUntil = Game.GameTime + 350;
        }

        void SendPhoto()
        {
            // The action and the file name are taken before CloseCamera clears the photo state.
            var a = _armedPhoto;
            var name = _photoName;
            CloseCamera();
            var body = new Dictionary<string, object>(a.Body) { [a.Field] = name };
            ShowLoading("Saving photo...");
            Request(() => _client.PostAsync(a.Path, body), Apply);
        }

        void CancelPhoto()
        {
            CloseCamera();
            ShowTop();
        }

        void CloseCamera()
        {
            _camera?.Close();
            _camera = null;
            _armedPhoto = null;
            _snapRequested = false;
            _shutterUntil = 0;
            // Input stays guarded for 400 ms after the camera closes, so the key that ended photo
            // mode does not act on the menu.
            _ignoreInputUntil = Game.GameTime + SecretOpenGuardMs;
        }

        void Notify(string text, string level)
        {
            // A toast in the phone window is tried first; if it is not accepted, a game
            // notification is used instead, coloured red for error, green for success and blue
            // otherwise.
            if (_window != null && _window.Toast(Clean(text, 200), level)) return;
            Notification.Show((level == "error" ? "~r~" : level == "success" ? "~g~" : "~b~")
                + Clean(_appName, 20) + ":~s~ " + Clean(text, 200));
        }

        static void PlaySound(string name)
        {
            // The shutter sound comes from a phone sound set; every other name is played from the
            // default frontend set.
            string set = name == "Camera_Shoot" ? "Phone_Soundset_Franklin" : "HUD_FRONTEND_DEFAULT_SOUNDSET";
            Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, name, set, true);
        }

        static string Clean(string s, int max)
        {
            return UiText.Clean(s, max);
        }
    }

    sealed class SnapshotFailedException : Exception
    {
        public SnapshotFailedException(string message) : base(message)
        {
        }
    }
}
