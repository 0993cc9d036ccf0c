using GTA;
using GTA.Native;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.IO;

namespace iFruitJailbreak
{
    public static class appDialer
    {
        /// <summary>
        /// Digits are stored normalized, so matching compares plain digit strings.
        /// </summary>
        private sealed class NumberInfo
        {
            public string Digits;
            public string DisplayName;
            public string IconTxd;
        }

        private enum CallPhase
        {
            Idle,
            Dialing,
            Connected,
        }

        // Registry, keyed by id.
        private static readonly Dictionary<int, NumberInfo> _numbers = new Dictionary<int, NumberInfo>();
        /// <summary>
        /// Ids start at 1 and are never reused, so -1 can mean "no id" in the call fields.
        /// </summary>
        private static int _nextId = 1;

        // The simulated call.
        private static CallPhase _phase = CallPhase.Idle;
        private static int _activeId = -1;
        /// <summary>
        /// The time is in game milliseconds and is only meaningful while the phase is Dialing.
        /// </summary>
        private static int _connectAtGameTime;

        /// <summary>How long a dialled number rings before the call connects, in milliseconds (at least 500).</summary>
        public static int DialingTimeMs = 4000;

        // Per-number edge flags, consumed once per call.
        private static bool _justDialedFlag;
        private static int _justDialedId = -1;
        private static bool _justConnectedFlag;
        private static int _justConnectedId = -1;

        // Ringback sound.
        private static int _ringSoundId = -1;

        /// <summary>
        /// Registers a phone number. When the player dials it on the phone, the call
        /// screen shows <paramref name="displayName"/> and <paramref name="icon"/>, and
        /// the call can be followed with JustDialed, JustConnected, IsDialing and IsInCall.
        /// </summary>
        /// <remarks>
        /// Throws if this game version has no dialled number record, since the dialled
        /// digits are what identifies the number.
        /// </remarks>
        /// <param name="digits">The dialled number. Non-digit characters are ignored, so "555-0100" is the same as "5550100".</param>
        /// <param name="displayName">What the call screen shows.</param>
        /// <param name="icon">A texture dictionary name for the caller picture. At most 31 chars.</param>
        public static int RegisterNumber(string digits, string displayName, string icon = "CHAR_DEFAULT")
        {
            if (!GtaMemory.DialerSupported)
            {
                throw new System.InvalidOperationException(
                    "iFruitJailbreak: appDialer is not supported on this GTA version - its section in "
                    + "ifruit_globals has no DialedNumberArray index.");
            }

            string normalized = NormalizeDigits(digits);
            if (string.IsNullOrEmpty(normalized))
            {
                throw new System.ArgumentException("digits must contain at least one digit.", "digits");
            }
            if (string.IsNullOrEmpty(displayName))
            {
                throw new System.ArgumentException("displayName cannot be empty.", "displayName");
            }
            // The 31-character limit leaves room for a terminating NUL in a 32-byte field; a null
            // icon throws here.
            if (icon.Length > 31)
            {
                throw new System.ArgumentException(
                    "icon is longer than 31 chars and cannot fit the icon field.", "icon");
            }

            int id = _nextId++;
            _numbers[id] = new NumberInfo { Digits = normalized, DisplayName = displayName, IconTxd = icon };
            // The icon texture is requested at registration, and UnregisterNumber releases it.
            IconTextures.Request(icon);
            return id;
        }

        /// <summary>Removes a registered number. Returns silently if the id is unknown.</summary>
        public static void UnregisterNumber(int id)
        {
            NumberInfo info;
            if (!_numbers.TryGetValue(id, out info)) { return; }

            _numbers.Remove(id);
            IconTextures.Release(info.IconTxd);

            // Unregistering the number of the active call drops the simulation, but leaves the
            // phone in its current state.
            if (_activeId == id) { ResetCallState(); }
        }

        /// <summary>
        /// Runs the call simulation. Needs to run every tick, since it is what notices
        /// the player dialling a registered number.
        /// </summary>
        public static void Update()
        {
            AddonCompatCheck.Poll();

            if (!GtaMemory.DialerSupported || _numbers.Count == 0) { return; }

            int state = GTA.Native.GlobalVariable.Get(GtaMemory.PhoneStateGlobal).Read<int>();
            int contact = GTA.Native.GlobalVariable.Get(GtaMemory.ContactInvolvedInCallGlobal).Read<int>();

            switch (_phase)
            {
                case CallPhase.Idle:
                    // Phone state 10 with contact 144 is the only moment a dialled number is
                    // checked; any other state or contact leaves the call to the game.
                    if (state == 10 && contact == 144)
                    {
                        int matched = FindMatch(ReadDialedNumber());
                        if (matched != -1)
                        {
                            // Writing 9 moves the phone into the state this simulation runs in;
                            // Dialing and Connected both end as soon as the state is anything but
                            // 9.
                            GTA.Native.GlobalVariable.Get(GtaMemory.PhoneStateGlobal).Write<int>(9);

                            _activeId = matched;
                            _phase = CallPhase.Dialing;
                            // The ring time is clamped to at least 500 ms, so a DialingTimeMs of 0
                            // or below still rings for half a second. With the default 4000, a
                            // dial at game time 10000 connects at 14000.
                            _connectAtGameTime = GTA.Game.GameTime + System.Math.Max(DialingTimeMs, 500);
                            // Only one dialled flag exists, so a second dial before JustDialed is
                            // polled overwrites the first id.
                            _justDialedFlag = true;
                            _justDialedId = matched;

                            StartRingSound();
                            DrawCallScreen(matched, "CELL_211");
                        }
                    }
                    break;

                case CallPhase.Dialing:
                    // A state other than 9 means the phone left the call, so the ring must stop
                    // here or it keeps sounding.
                    if (state != 9)
                    {
                        // The game took the phone away from the call.
                        FinishHijackedCall(state);
                        break;
                    }

                    MaintainRingSound();
                    // Game time, not wall time, decides when the call connects, so a paused game
                    // also pauses the ring.
                    if (GTA.Game.GameTime >= _connectAtGameTime)
                    {
                        Connect();
                    }
                    break;

                case CallPhase.Connected:
                    if (state != 9)
                    {
                        FinishHijackedCall(state);
                    }
                    break;
            }
        }

        /// <summary>True once, on the update where <paramref name="id"/>'s number was dialled.</summary>
        public static bool JustDialed(int id)
        {
            if (_justDialedFlag && _justDialedId == id)
            {
                _justDialedFlag = false;
                return true;
            }
            return false;
        }

        /// <summary>True once, on the update where <paramref name="id"/> started its call.</summary>
        public static bool JustConnected(int id)
        {
            if (_justConnectedFlag && _justConnectedId == id)
            {
                _justConnectedFlag = false;
                return true;
            }
            return false;
        }

        /// <summary>True while the call for this number is connected (until EndCall or hang-up).</summary>
        public static bool IsInCall(int id)
        {
            return _phase == CallPhase.Connected && _activeId == id;
        }

        /// <summary>True while this number's ring is sounding, before the call has connected.</summary>
        public static bool IsDialing(int id)
        {
            return _phase == CallPhase.Dialing && _activeId == id;
        }

        /// <summary>
        /// Ends any active simulated call. No-op when none is active, so addon apps
        /// can call it from their own hang-up path unconditionally.
        /// </summary>
        public static void EndCall()
        {
            // Returning early keeps the conversation and phone globals untouched when no simulated
            // call is running.
            if (_phase == CallPhase.Idle) { return; }

            // Stop the conversation and hang the phone up.
            GTA.Native.Function.Call(GTA.Native.Hash.RESTART_SCRIPTED_CONVERSATION);
            GTA.Native.GlobalVariable.Get(GtaMemory.ConversationRepeatTimerGlobal).Write<int>(0);
            GTA.Native.Function.Call(GTA.Native.Hash.STOP_SCRIPTED_CONVERSATION, false);
            GTA.Native.GlobalVariable.Get(GtaMemory.ConversationStatusGlobal).Write<int>(6);
            GTA.Native.GlobalVariable.Get(GtaMemory.PhoneStateGlobal).Write<int>(3);

            ResetCallState();
        }

        /// <summary>
        /// The phone left the call state on its own, so there is no simulation left to run.
        /// </summary>
        private static void FinishHijackedCall(int currentPhoneState)
        {
            // Only states above 3 are forced back to 3; a phone already at 3 or lower keeps the
            // state the game gave it.
            if (currentPhoneState > 3)
            {
                GTA.Native.GlobalVariable.Get(GtaMemory.PhoneStateGlobal).Write<int>(3);
            }
            ResetCallState();
        }

        private static void Connect()
        {
            StopRingSound();

            // The ring stops before the screen switches to the connected status label, so no ring
            // plays over the connected screen.
            DrawCallScreen(_activeId, "CELL_219");
            _phase = CallPhase.Connected;
            _justConnectedFlag = true;
            // The connected id is copied before the caller can end the call, because
            // ResetCallState sets _activeId to -1.
            _justConnectedId = _activeId;
        }

        private static int FindMatch(string dialedDigits)
        {
            // An empty dialled string never matches, because registration rejects digits that
            // normalize to nothing.
            if (string.IsNullOrEmpty(dialedDigits)) { return -1; }
            foreach (var kvp in _numbers)
            {
                // Several ids may hold the same digits; the first one the dictionary yields wins.
                if (kvp.Value.Digits == dialedDigits) { return kvp.Key; }
            }
            return -1;
        }

        private static string ReadDialedNumber()
        {
            int owner = Owner;
            // Owner indexes a five-entry dialled-number record, so values outside 0-4 read
            // nothing.
            if (owner < 0 || owner >= 5) { return ""; }

            IntPtr address = GTA.Native.GlobalVariable.Get(GtaMemory.DialedNumberField(owner)).MemoryAddress;
            if (address == IntPtr.Zero) { return ""; }

            // At most 16 bytes are read, and the text is cut at the first NUL, so trailing memory
            // after the number is dropped.
            string raw = Marshal.PtrToStringAnsi(address, 16);
            if (string.IsNullOrEmpty(raw)) { return ""; }

            int nul = raw.IndexOf('\0');
            if (nul >= 0) { raw = raw.Substring(0, nul); }
            return NormalizeDigits(raw);
        }

        private static string NormalizeDigits(string s)
        {
            if (string.IsNullOrEmpty(s)) { return ""; }
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                // Only ASCII 0-9 are kept, so "555-0100" and "5550100" give the same key, and text
                // without digits gives "".
                if (ch >= '0' && ch <= '9') { sb.Append(ch); }
            }
            return sb.ToString();
        }

        private static int Owner
        {
            get { return GTA.Native.GlobalVariable.Get(GtaMemory.PhoneOwnerIndex).Read<int>(); }
        }

        // Clears the call view, fills it with the caller and status, and redraws it.
        private static void DrawCallScreen(int id, string statusGxtLabel)
        {
            int scaleform = GTA.Native.GlobalVariable.Get(GtaMemory.PhoneScaleformHandleGlobal).Read<int>();
            // A handle of 0 means the phone movie is not loaded, so nothing is drawn and the call
            // goes on without a screen.
            if (scaleform == 0) { return; }

            NumberInfo info;
            if (!_numbers.TryGetValue(id, out info)) { return; }

            GTA.Native.Function.Call(
                GTA.Native.Hash.BEGIN_SCALEFORM_MOVIE_METHOD, scaleform, "SET_DATA_SLOT_EMPTY");
            // View 4 is the call view; it is emptied first so stale entries from an earlier call
            // do not show.
            GTA.Native.Function.Call(GTA.Native.Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT, 4);
            GTA.Native.Function.Call(GTA.Native.Hash.END_SCALEFORM_MOVIE_METHOD);

            GTA.Native.Function.Call(
                GTA.Native.Hash.BEGIN_SCALEFORM_MOVIE_METHOD, scaleform, "SET_DATA_SLOT");
            GTA.Native.Function.Call(GTA.Native.Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT, 4);
            GTA.Native.Function.Call(GTA.Native.Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT, 0);
            GTA.Native.Function.Call(GTA.Native.Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT, 3);

            // Caller, picture, status, caller.
            PushScaleformLabel("CELL_2000", info.DisplayName);
            // The icon texture name is passed as text inside a CELL_2000 label, in the same way as
            // the caller name.
            PushScaleformLabel("CELL_2000", info.IconTxd);
            PushScaleformLabel(statusGxtLabel);
            PushScaleformLabel("CELL_2000", info.DisplayName);

            GTA.Native.Function.Call(GTA.Native.Hash.END_SCALEFORM_MOVIE_METHOD);

            GTA.Native.Function.Call(
                GTA.Native.Hash.BEGIN_SCALEFORM_MOVIE_METHOD, scaleform, "DISPLAY_VIEW");
            GTA.Native.Function.Call(GTA.Native.Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT, 4);
            GTA.Native.Function.Call(GTA.Native.Hash.END_SCALEFORM_MOVIE_METHOD);
        }

        private static void PushScaleformLabel(string gxtLabel, string customText = null)
        {
            GTA.Native.Function.Call(GTA.Native.Hash.BEGIN_TEXT_COMMAND_SCALEFORM_STRING, gxtLabel);
            if (!string.IsNullOrEmpty(customText))
            {
                GTA.Native.Function.Call(
                    GTA.Native.Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, customText);
            }
            GTA.Native.Function.Call(GTA.Native.Hash.END_TEXT_COMMAND_SCALEFORM_STRING);
        }

        private static void StartRingSound()
        {
            // Any ring still playing is stopped and released first, so a sound id is never leaked
            // when a new call starts.
            StopRingSound();

            _ringSoundId = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_SOUND_ID);
            GTA.Native.Function.Call(
                GTA.Native.Hash.PLAY_SOUND_FRONTEND, _ringSoundId, "Dial_and_Remote_Ring", GetPhoneSoundSet(), true);
        }

        // Only restarts the ring once the previous one has finished.
        private static void MaintainRingSound()
        {
            if (_ringSoundId == -1) { return; }

            // The first sound plays the dial tone and the ring; each repeat plays only the remote
            // ring, on the same sound id.
            if (GTA.Native.Function.Call<bool>(GTA.Native.Hash.HAS_SOUND_FINISHED, _ringSoundId))
            {
                GTA.Native.Function.Call(
                    GTA.Native.Hash.PLAY_SOUND_FRONTEND, _ringSoundId, "Remote_Ring", GetPhoneSoundSet(), true);
            }
        }

        private static void StopRingSound()
        {
            if (_ringSoundId == -1) { return; }

            GTA.Native.Function.Call(GTA.Native.Hash.STOP_SOUND, _ringSoundId);
            GTA.Native.Function.Call(GTA.Native.Hash.RELEASE_SOUND_ID, _ringSoundId);
            _ringSoundId = -1;
        }

        private static string GetPhoneSoundSet()
        {
            // The sound set follows the current player model, and any model other than the three
            // main characters uses the default set.
            uint model = (uint)GTA.Game.Player.Character.Model.Hash;
            if (model == (uint)GTA.PedHash.Michael) { return "Phone_SoundSet_Michael"; }
            if (model == (uint)GTA.PedHash.Franklin) { return "Phone_SoundSet_Franklin"; }
            if (model == (uint)GTA.PedHash.Trevor) { return "Phone_SoundSet_Trevor"; }
            return "Phone_SoundSet_Default";
        }

        private static void ResetCallState()
        {
            // The dialled flag is not cleared here, so JustDialed can still report a call that has
            // already ended.
            StopRingSound();
            _phase = CallPhase.Idle;
            _activeId = -1;
            _justConnectedFlag = false;
            _justConnectedId = -1;
        }
    }
    public static class appHome
    {

        #region Registry
        // Slots the icons are written into, most expendable first.
        private static readonly int[] FreeSlots = { 19, 18, 22, 12, 8, 6 };

        // Labels whose text is lent to the apps' names, in priority order.
        private static readonly string[] NameDonors =
        {
            "CELL_223", "CELL_224", "CELL_228", "CELL_230", "CELL_231", "CELL_234",
            "CELL_235", "CELL_236", "CELL_237", "CELL_238", "CELL_239", "CELL_242"
        };

        // Game app slots whose grid cells may be taken over, in order.
        private static readonly int[] EvictionOrder = { 10, 17, 4, 2, 7, 20 };

        private static readonly Dictionary<int, PhoneApp> _apps = new Dictionary<int, PhoneApp>();
        private static readonly List<PhoneApp> _order = new List<PhoneApp>();

        /// <summary>
        /// True when this game version has the app-grid record.
        /// </summary>
        public static bool Supported
        {
            get { return GtaMemory.AppsSupported; }
        }
        #endregion Registry
        #region Apps
        /// <summary>The app whose page the player is on right now, or null at the grid.</summary>
        public static PhoneApp OpenApp
        {
            get { return _openApp; }
        }

        /// <summary>
        /// Icon that shows on the home screen without a menu of its own.
        /// </summary>
        public static PhoneApp RegisterIcon(string name, int icon, int position = -1, int page = 0)
        {
            return Register(name, icon, position, page, false);
        }

        /// <summary>
        /// Registers a new icon with a menu page. Returns null on builds without the app
        /// grid (Supported is false) or when no slot or name label is left.
        /// Throws when the icon is not <see cref="PhoneIcon.IsValidForHomeScreen"/>.
        /// </summary>
        /// <param name="name">Label under the icon.</param>
        /// <param name="icon">An id from PhoneIcon with home-screen artwork (PhoneIcon.HomeScreenIconList).</param>
        /// <param name="position">0-8 within the page, row-major. -1 picks the first free cell.</param>
        /// <param name="page">1 or 2, 0 to let appHome choose.</param>
        public static PhoneApp RegisterApp(string name, int icon, int position = -1, int page = 0)
        {
            return Register(name, icon, position, page, true);
        }

        private static PhoneApp Register(string name, int icon, int position, int page, bool withMenu)
        {
            // Unsupported builds return null before any argument check, so bad arguments only
            // throw where the grid exists.
            if (!Supported) { return null; }

            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("name cannot be empty.", "name");
            }
            if (!PhoneIcon.IsValidForHomeScreen(icon))
            {
                throw new ArgumentOutOfRangeException("icon",
                    "icon must be one of PhoneIcon.HomeScreenIconList() - the home screen has artwork only "
                    + "for the icons the game uses there, and any other id draws a blank or stale tile.");
            }
            if (page != 0 && page != 1 && page != 2)
            {
                throw new ArgumentOutOfRangeException("page", "page must be 1, 2, or 0 to let appHome choose.");
            }
            if (position >= 9)
            {
                throw new ArgumentOutOfRangeException("position",
                    "position must be 0-8, or -1 for the first free cell.");
            }

            // The slot and the name label are checked in turn; if no label is left, the slot has
            // not been recorded yet, so nothing needs undoing.
            int slot = TakeFreeSlot();
            if (slot < 0) { return null; }

            string donor = TakeNameDonor(name);
            if (donor == null) { return null; }

            PhoneApp app = new PhoneApp(slot, donor, name, icon, position, page, withMenu);
            // _apps gives lookup by the slot the game reports as selected, and _order keeps
            // registration order for drawing and label assignment.
            _apps[slot] = app;
            _order.Add(app);
            app.WriteRow();
            return app;
        }

        /// <summary>Removes an app's grid row and returns its name label to the game's. No-op on unknown apps.</summary>
        public static void Remove(PhoneApp app)
        {
            if (app == null || !_apps.ContainsKey(app.Slot)) { return; }

            // An open app is closed back to the home screen before its row is cleared, so the
            // player is not left on a page that no longer exists.
            if (ReferenceEquals(_openApp, app)) { CloseCurrent(true); }
            // As in Shutdown, the drawn cell is released before the row is cleared.
            int scaleform = GTA.Native.GlobalVariable.Get(GtaMemory.PhoneScaleformHandleGlobal).Read<int>();
            if (scaleform != 0) { ReleaseCell(scaleform, app); RedrawGrid(scaleform); }
            app.ClearRow();
            GxtInject.Restore(app.NameLabel);
            _apps.Remove(app.Slot);
            _order.Remove(app);
        }

        #endregion Apps
        #region Core
        // The phone state seen on the last poll, used to detect the moment the menu opens.
        private static int _lastPhoneState = -1;

        // The app the grid handed over, or null at the grid itself.
        private static PhoneApp _openApp;

        // Set once an app was opened from the current app screen, so it is not
        // opened again until the phone leaves that screen.
        private static bool _sawPress;

        private const int AppIconOpaque = 255;

        /// <summary>Runs every frame: keeps the rows in place, redraws the grid, dispatches apps.</summary>
        public static void Update()
        {
            AddonCompatCheck.Poll();

            if (!Supported || _apps.Count == 0) { return; }

            // Rows are repaired on every tick, even when the phone is closed, so the game cannot
            // leave an app row overwritten.
            bool rowChanged = KeepRowsAlive();
            int phoneState = GTA.Native.GlobalVariable.Get(GtaMemory.PhoneStateGlobal).Read<int>();
            // A rising edge into state 6 marks the grid as freshly shown, so every cell is drawn
            // again.
            bool justOpened = phoneState == 6 && _lastPhoneState != 6;
            _lastPhoneState = phoneState;

            if (phoneState == 6)
            {
                if (justOpened) { ForgetDrawnCells(); }

                if (rowChanged || justOpened || !CellsAreDrawn()) { PushRowsToMovie(); }
            }

            // Not on an app screen: hand the phone back.
            if (phoneState < 7 || phoneState == 9)
            {
                if (_openApp != null) { CloseCurrent(false); }
                _sawPress = false;
                return;
            }

            if (_openApp != null)
            {
                _openApp.Tick();
                if (_openApp.WantsClose)
                {
                    CloseCurrent(true);
                }
                return;
            }

            // Any app screen other than 7 belongs to the game, and it re-arms the press detection.
            if (phoneState != 7)
            {
                _sawPress = false;
                return;
            }
            // _sawPress keeps a single selection from opening the app on every tick while the
            // phone stays in state 7.
            if (_sawPress) { return; }

            int selected = GTA.Native.GlobalVariable.Get(GtaMemory.SelectedAppGlobal).Read<int>();
            PhoneApp app;
            // A selected slot that is not ours is left for the game to open.
            if (!_apps.TryGetValue(selected, out app)) { return; }
            _sawPress = true;
            Open(app);
        }

        /// <summary>
        /// Names where the grid's applications sit and which of them are this addon's.
        /// </summary>
        public static string DescribeGrid(int page = 1)
        {
            if (!Supported) { return "phone apps are not supported on this game version"; }

            StringBuilder sb = new StringBuilder();
            sb.Append("page ").Append(page).Append(':');
            for (int cell = 0; cell < 9; cell++)
            {
                sb.Append("  ").Append(cell).Append('=');

                int found = -1;
                for (int slot = 0; slot < 35; slot++)
                {
                    if (GTA.Native.GlobalVariable.Get(GtaMemory.AppSlotField(slot, 11)).Read<int>()
                        != page) { continue; }
                    if (GTA.Native.GlobalVariable.Get(GtaMemory.AppSlotField(slot, 4)).Read<int>()
                        != cell) { continue; }
                    found = slot;
                    break;
                }

                if (found < 0) { sb.Append("free"); continue; }
                sb.Append(_apps.ContainsKey(found) ? "OURS(" + found + ")" : "app" + found);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Called when the addon exits: closes the open app, removes every row, and
        /// returns the name labels.
        /// </summary>
        public static void Shutdown()
        {
            if (_openApp != null) { CloseCurrent(true); }

            int scaleform = GTA.Native.GlobalVariable.Get(GtaMemory.PhoneScaleformHandleGlobal).Read<int>();
            // Each cell is released before its row is cleared, because ReleaseCell compares the
            // grid map with the app's slot.
            foreach (PhoneApp app in _order)
            {
                if (scaleform != 0) { ReleaseCell(scaleform, app); }
                app.ClearRow();
                GxtInject.Restore(app.NameLabel);
            }
            if (scaleform != 0) { RedrawGrid(scaleform); }

            _apps.Clear();
            _order.Clear();
            _sawPress = false;
        }

        private static void Open(PhoneApp app)
        {
            ClearAppLoadingFlag();

            _openApp = app;
            app.Open();

            // No menu and no phone control: there is nothing to run, so hand straight back.
            if (app.Menu == null && !app.KeepPhoneOpen) { CloseCurrent(true); }
        }

        private static void CloseCurrent(bool returnToHomeScreen)
        {
            PhoneApp app = _openApp;
            // _openApp is cleared before Close runs, so a re-entrant close from the app finds
            // nothing to close.
            _openApp = null;
            if (app == null) { return; }

            app.Close();

            if (!returnToHomeScreen) { return; }

            int state = GTA.Native.GlobalVariable.Get(GtaMemory.PhoneStateGlobal).Read<int>();
            // The phone is only sent back to the grid from app states 7 and 8, so a phone the game
            // already moved elsewhere is left alone.
            if (state == 7 || state == 8)
            {
                GTA.Native.GlobalVariable.Get(GtaMemory.PhoneStateGlobal).Write<int>(6);
                ForgetDrawnCells();
            }
        }

        // Makes the next redraw draw every cell again.
        private static void ForgetDrawnCells()
        {
            foreach (PhoneApp app in _order) { app.DrawnPosition = -1; }
        }

        /// <summary>
        /// Clears the 0x00800000 "app is loading" bit on the cellphone flags when a page is entered.
        /// </summary>
        private static void ClearAppLoadingFlag()
        {
            GTA.Native.GlobalVariable flags = GTA.Native.GlobalVariable.Get(GtaMemory.CellphoneFlagsGlobal);
            // Only bit 0x00800000 is cleared, and every other flag bit is written back unchanged.
            flags.Write<int>(flags.Read<int>() & ~0x00800000);
        }

        /// <summary>
        /// Moves apps whose cell was taken to a free one and rewrites rows that are no
        /// longer intact. Returns true when any row was written.
        /// </summary>
        private static bool KeepRowsAlive()
        {
            bool changed = false;

            foreach (PhoneApp app in _order)
            {
                bool intact = app.RowIsIntact();

                if (!app.PositionIsFixed)
                {
                    // An unfixed app moves when it has no cell or when another slot now holds its
                    // cell; its own slot is ignored so it does not count against itself.
                    if (app.Position < 0 || !IsPositionFree(app.Page, app.Position, app.Slot))
                    {
                        int free = FindFreePosition(app.Page, app.Slot);
                        if (free < 0 && app.MayReplaceGameApp)
                        {
                            free = FindReplaceablePosition(app.Page, app.Slot);
                        }

                        if (free < 0)
                        {
                            // When no cell can be found, an intact row is left alone instead of
                            // being rewritten on every tick.
                            if (intact) { continue; }

                            app.WriteRow();
                            changed = true;
                            continue;
                        }

                        app.SetPositionInternal(free, app.Page);
                        intact = false; // The new cell has never been drawn.
                    }
                }

                if (!intact)
                {
                    app.WriteRow();
                    changed = true;
                }
            }

            return changed;
        }

        /// <summary>
        /// Draws each app of the current page into its grid cell and records the cell as used.
        /// </summary>
        private static void PushRowsToMovie()
        {
            int scaleform = GTA.Native.GlobalVariable.Get(GtaMemory.PhoneScaleformHandleGlobal).Read<int>();
            if (scaleform == 0) { return; }

            foreach (PhoneApp app in _order)
            {
                if (app.Page != CurrentPage) { continue; }

                // A row off the grid, for example at -99 or -1, has its previously drawn cell
                // released instead of being drawn.
                if (app.RowPosition < 0 || app.RowPosition >= 9)
                {
                    ReleaseCell(scaleform, app);
                    continue;
                }

                GTA.Native.Function.Call(GTA.Native.Hash.BEGIN_SCALEFORM_MOVIE_METHOD,
                    scaleform, "SET_DATA_SLOT");
                GTA.Native.Function.Call(GTA.Native.Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT, 1);            // Icon rows
                GTA.Native.Function.Call(GTA.Native.Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT, app.RowPosition); // CELL_INDEX
                GTA.Native.Function.Call(GTA.Native.Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT, app.Icon);
                GTA.Native.Function.Call(GTA.Native.Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT, 0);
                PushLabel(app.Name);
                GTA.Native.Function.Call(GTA.Native.Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT, AppIconOpaque); // Alpha
                GTA.Native.Function.Call(GTA.Native.Hash.END_SCALEFORM_MOVIE_METHOD);

                // The grid map and used flag are written with the drawing, so the game's selection
                // resolves this cell to our slot.
                GTA.Native.GlobalVariable.Get(GtaMemory.AppGridMap(app.RowPosition)).Write<int>(app.Slot);
                GTA.Native.GlobalVariable.Get(GtaMemory.AppGridUsed(app.RowPosition)).Write<int>(1);

                // The cell moved - the old one must not keep its icon.
                if (app.DrawnPosition >= 0 && app.DrawnPosition != app.RowPosition)
                {
                    ClearCell(scaleform, app.DrawnPosition);
                }
                app.DrawnPosition = app.RowPosition;
            }

            RedrawGrid(scaleform);
        }

        /// <summary>
        /// Plays DISPLAY_VIEW so written or cleared cells show, keeping the highlighted cell.
        /// </summary>
        private static void RedrawGrid(int scaleform)
        {
            GTA.Native.Function.Call(GTA.Native.Hash.BEGIN_SCALEFORM_MOVIE_METHOD,
                scaleform, "DISPLAY_VIEW");
            GTA.Native.Function.Call(GTA.Native.Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT, 1);
            GTA.Native.Function.Call(GTA.Native.Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT, HighlightedCell);
            GTA.Native.Function.Call(GTA.Native.Hash.END_SCALEFORM_MOVIE_METHOD);
        }

        private static void ReleaseCell(int scaleform, PhoneApp app)
        {
            int cell = app.DrawnPosition;
            app.DrawnPosition = -1;
            if (cell < 0 || cell >= 9) { return; }

            // Whatever holds the cell now draws its own entry.
            if (GTA.Native.GlobalVariable.Get(GtaMemory.AppGridMap(cell)).Read<int>() != app.Slot) { return; }

            ClearCell(scaleform, cell);
        }

        // Writes an empty entry into the cell and marks it unused.
        private static void ClearCell(int scaleform, int cell)
        {
            GTA.Native.Function.Call(GTA.Native.Hash.BEGIN_SCALEFORM_MOVIE_METHOD,
                scaleform, "SET_DATA_SLOT");
            GTA.Native.Function.Call(GTA.Native.Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT, 1);
            GTA.Native.Function.Call(GTA.Native.Hash.SCALEFORM_MOVIE_METHOD_ADD_PARAM_INT, cell);
            GTA.Native.Function.Call(GTA.Native.Hash.END_SCALEFORM_MOVIE_METHOD);

            GTA.Native.GlobalVariable.Get(GtaMemory.AppGridMap(cell)).Write<int>(0);
            GTA.Native.GlobalVariable.Get(GtaMemory.AppGridUsed(cell)).Write<int>(0);
        }

        private static bool CellsAreDrawn()
        {
            foreach (PhoneApp app in _order)
            {
                if (app.RowPosition < 0 || app.RowPosition >= 9) { continue; }
                if (app.Page != CurrentPage) { continue; }
                // A cell counts as stale when it moved since the last draw or the game remapped
                // it, and either case forces a full redraw.
                if (app.DrawnPosition != app.RowPosition) { return false; }
                if (GTA.Native.GlobalVariable.Get(GtaMemory.AppGridMap(app.RowPosition)).Read<int>()
                    != app.Slot) { return false; }
            }
            return true;
        }

        private static void PushLabel(string text)
        {
            GTA.Native.Function.Call(GTA.Native.Hash.BEGIN_TEXT_COMMAND_SCALEFORM_STRING, "CELL_2000");
            GTA.Native.Function.Call(GTA.Native.Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text ?? "");
            GTA.Native.Function.Call(GTA.Native.Hash.END_TEXT_COMMAND_SCALEFORM_STRING);
        }

        // Pages are numbered from 1; 0 means page 1.
        private static int CurrentPage
        {
            get
            {
                int page = GTA.Native.GlobalVariable.Get(GtaMemory.AppGridPageGlobal).Read<int>();
                // A page value of 0 or below counts as page 1.
                return page > 0 ? page : 1;
            }
        }

        // The selected cell, or 0 when the selection is outside the grid.
        private static int HighlightedCell
        {
            get
            {
                int cell = GTA.Native.GlobalVariable.Get(GtaMemory.AppGridSelectionGlobal).Read<int>();
                // Selections outside 0-8 fall back to cell 0, so DISPLAY_VIEW never receives an
                // invalid cell index.
                return cell < 0 || cell >= 9 ? 0 : cell;
            }
        }

        private static int TakeFreeSlot()
        {
            foreach (int candidate in FreeSlots)
            {
                if (!_apps.ContainsKey(candidate)) { return candidate; }
            }
            return -1;
        }

        private static string TakeNameDonor(string name)
        {
            // The required size is the UTF-8 byte count plus one for the terminator, so "Maps"
            // needs 5 bytes and each accented letter adds a byte.
            int required = Encoding.UTF8.GetByteCount(name) + 1;
            foreach (string donor in NameDonors)
            {
                bool taken = false;
                foreach (PhoneApp app in _order)
                {
                    if (app.NameLabel == donor) { taken = true; break; }
                }
                // Labels are handed out in NameDonors order, and no two apps share a label.
                if (taken || GxtInject.Capacity(donor) < required) { continue; }
                return donor;
            }
            return null;
        }

        // The first cell on the page that no app occupies.
        private static int FindFreePosition(int page, int ignoreSlot = -1)
        {
            bool[] taken = TakenPositions(page, ignoreSlot);
            for (int position = 0; position < taken.Length; position++)
            {
                if (!taken[position]) { return position; }
            }
            return -1;
        }

        // Takes the cell of the first game app on the page that may be displaced,
        // moving that app off the grid (position -99).
        private static int FindReplaceablePosition(int page, int slot)
        {
            foreach (int candidate in EvictionOrder)
            {
                if (GTA.Native.GlobalVariable.Get(GtaMemory.AppSlotField(candidate, 11))
                        .Read<int>() != page) { continue; }

                int position = GTA.Native.GlobalVariable
                   .Get(GtaMemory.AppSlotField(candidate, 4)).Read<int>();
                // Only a game app that is on the grid is evicted; one already at -99 or off the
                // page is skipped.
                if (position < 0 || position >= 9) { continue; }

                // Writing -99 takes the game app off the grid, and nothing in this class restores
                // it.
                GTA.Native.GlobalVariable
                   .Get(GtaMemory.AppSlotField(candidate, 4))
                   .Write<int>(-99);
                return position;
            }
            return -1;
        }

        private static bool IsPositionFree(int page, int position, int ignoreSlot)
        {
            if (position < 0 || position >= 9) { return false; }
            return !TakenPositions(page, ignoreSlot)[position];
        }

        private static bool[] TakenPositions(int page, int ignoreSlot)
        {
            bool[] taken = new bool[9];
            // All 35 app slots are scanned, so game apps and our rows both count as occupying a
            // cell.
            for (int slot = 0; slot < 35; slot++)
            {
                if (slot == ignoreSlot) { continue; }

                if (GTA.Native.GlobalVariable
                       .Get(GtaMemory.AppSlotField(slot, 11)).Read<int>() != page) { continue; }

                int position = GTA.Native.GlobalVariable
                    .Get(GtaMemory.AppSlotField(slot, 4)).Read<int>();
                if (position >= 0 && position < 9) { taken[position] = true; }
            }
            return taken;
        }
        #endregion Core
    }
}

namespace iFruitJailbreak
{
    /// <summary>
    /// The global-index database could not be obtained, or it has no entry for the
    /// running GTA V version.
    /// </summary>
    internal sealed class GlobalsVersionException : Exception
    {
        internal GlobalsVersionException(string message) : base(message) { }
    }

    /// <summary>
    /// Global indices fetched from GitHub, one section per GTA version. The running
    /// game's version picks the section. A local cache is served when its recorded
    /// version and schema match; otherwise the file is downloaded and the cache refreshed.
    /// </summary>
    internal sealed class GlobalsDatabase
    {
        // One file per game edition: Legacy and Enhanced indices differ.
        private const string RepoRawUrlLegacy   = "https://raw.githubusercontent.com/wellenix/iFruitJailbreak/main/ifruit_globals.ini";
        private const string RepoRawUrlEnhanced = "https://raw.githubusercontent.com/wellenix/iFruitJailbreak/main/ifruit_globals_enhanced.ini";

        // A different cache filename per edition, so one edition never reads the other's indices.
        private const string CacheFileNameLegacy    = "ifruit_globals";
        private const string CacheFileNameEnhanced  = "ifruit_globals_enhanced";

        // The cache records the schema it was written under and is discarded on mismatch.
        private const int CacheSchema = 6;

        private readonly Dictionary<string, int> _values;

        // IFRUIT_GLOBALS_BASE points the download at another folder of the same files, such as a local copy.
        private static readonly string LocalBase = Environment.GetEnvironmentVariable("IFRUIT_GLOBALS_BASE");

        private static string RepoRawUrl   { get { return !string.IsNullOrEmpty(LocalBase) ? LocalBase.TrimEnd('/') + "/" + CacheFileName + ".ini" : Enhanced ? RepoRawUrlEnhanced   : RepoRawUrlLegacy;   } }
        private static string CacheFileName { get { return Enhanced ? CacheFileNameEnhanced : CacheFileNameLegacy; } }

        internal string Version { get; }

        private GlobalsDatabase(string version, Dictionary<string, int> values)
        {
            Version = version;
            _values = values;
        }

        internal int Get(string key)
        {
            int value;
            if (_values.TryGetValue(key, out value))
                return value;
            throw new GlobalsVersionException(
                "iFruit Jailbreak: global index '" + key + "' is missing for GTA version '" + Version +
                "'. Add it to '" + CacheFileName + ".ini' on GitHub.");
        }

        /// <summary>
        /// Like Get(), but returns <paramref name="fallback"/> when the key is absent.
        /// </summary>
        internal int GetOptional(string key, int fallback)
        {
            int value;
            return _values.TryGetValue(key, out value) ? value : fallback;
        }

        /// <summary>
        /// Serves the cache when it matches the running game's version; otherwise
        /// downloads the database, selects that version's section and refreshes the cache.
        /// Throws GlobalsVersionException when the download fails or no section fits.
        /// </summary>
        internal static GlobalsDatabase Load()
        {
            string detected = GetOnlineVersion();
            string cachePath = Path.Combine(ScriptsDirectory(), CacheFileName);

            GlobalsDatabase cached = TryLoadCache(cachePath, detected);
            if (cached != null)
                return cached;

            Dictionary<string, Dictionary<string, int>> sections = ParseSections(Download());
            string resolved = ResolveSection(sections, detected);

            if (resolved == null)
            {
                throw new GlobalsVersionException(
                    "iFruit Jailbreak: GTA version '" + detected + "' (" + (Enhanced ? "Enhanced" : "Legacy") +
                    ") is not supported. No matching section exists in '" + CacheFileName + ".ini' on GitHub - add one for this version and try again.");
            }

            var db = new GlobalsDatabase(resolved, sections[resolved]);
            TrySaveCache(cachePath, detected, db);
            return db;
        }

        // Enhanced edition is recognised by the process module name.
        private static readonly bool Enhanced = DetectEnhanced();

        private static bool DetectEnhanced()
        {
            try
            {
                string module = Process.GetCurrentProcess().MainModule == null
                    ? string.Empty : Process.GetCurrentProcess().MainModule.ModuleName;
                return (module ?? string.Empty).IndexOf("enhanced", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;   // unreadable process - take the Legacy file
            }
        }

        /// <summary>The running game's own version string.</summary>
        private static string GetOnlineVersion()
        {
            try { return Function.Call<string>(Hash.GET_ONLINE_VERSION) ?? string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Pick the section for the running game:
        ///   1. detected non-empty && section found   -> that section.
        ///   2. detected non-empty && section absent  -> null.
        ///   3. detected empty                        -> the highest-ranked section.
        /// </summary>
        private static string ResolveSection(Dictionary<string, Dictionary<string, int>> sections, string detected)
        {
            if (!string.IsNullOrEmpty(detected) && sections.ContainsKey(detected))
                return detected;

            if (!string.IsNullOrEmpty(detected))
                return null;

            // The version could not be read at all - fall back to the highest section.
            string highest = null;
            int highestRank = int.MinValue;
            foreach (string section in sections.Keys)
            {
                int rank = VersionRank(section);
                if (rank > highestRank) { highestRank = rank; highest = section; }
            }
            return highest;
        }

        /// <summary>
        /// Reduce a version string to a number so sections can be compared. Only the
        /// first two dot-separated components are considered. Non-numeric components
        /// are ignored rather than thrown on.
        /// </summary>
        private static int VersionRank(string version)
        {
            if (string.IsNullOrEmpty(version)) return int.MinValue;
            string[] parts = version.Split('.');
            int major = 0, minor = 0;
            if (parts.Length > 0) int.TryParse(parts[0], out major);
            if (parts.Length > 1) int.TryParse(parts[1], out minor);
            return major * 1000 + minor;
        }

        private static string Download()
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (var wc = new WebClient())
                {
                    wc.Encoding = Encoding.UTF8;
                    wc.Headers[HttpRequestHeader.UserAgent] = "iFruitJailbreak";
                    return wc.DownloadString(RepoRawUrl);
                }
            }
            catch (Exception ex)
            {
                throw new GlobalsVersionException(
                    "iFruit Jailbreak: failed to download the global-index database from GitHub (" + RepoRawUrl + "). " + ex.Message);
            }
        }

        private static Dictionary<string, Dictionary<string, int>> ParseSections(string text)
        {
            var sections = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, int> current = null;

            foreach (string raw in SplitLines(text))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                    continue;
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    string name = line.Substring(1, line.Length - 2).Trim();
                    current = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    sections[name] = current;
                    continue;
                }
                if (current == null)
                    continue;

                string key;
                int value;
                if (TryParseKeyValue(line, out key, out value))
                    current[key] = value;
            }
            return sections;
        }

        private static bool TryParseKeyValue(string line, out string key, out int value)
        {
            key = null;
            value = 0;
            int eq = line.IndexOf('=');
            if (eq <= 0)
                return false;
            key = line.Substring(0, eq).Trim();
            string num = line.Substring(eq + 1).Trim();
            return key.Length > 0 && int.TryParse(num, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out value);
        }

        private static IEnumerable<string> SplitLines(string text)
        {
            return text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        }

        /// <summary>
        /// Cache format: `version=`, `dbschema=`, then one key=value per line. The cache
        /// is used only when its version equals the detected one and its schema matches.
        /// </summary>
        private static GlobalsDatabase TryLoadCache(string cachePath, string detected)
        {
            try
            {
                if (!File.Exists(cachePath))
                    return null;
                string version = null;
                int schema = 0;
                var values = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (string raw in File.ReadAllLines(cachePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                        continue;
                    string key, value;
                    if (!TryParseString(line, out key, out value))
                        continue;
                    if (key.Equals("version", StringComparison.OrdinalIgnoreCase))
                        version = value;
                    else if (key.Equals("dbschema", StringComparison.OrdinalIgnoreCase))
                        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out schema);
                    else
                    {
                        int parsed;
                        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
                            values[key] = parsed;
                    }
                }

                if (version == null || !VersionsEqual(version, detected) || schema != CacheSchema || values.Count == 0)
                    return null;   // stale, old schema, or empty: re-download
                return new GlobalsDatabase(version, values);
            }
            catch
            {
                return null;
            }
        }

        private static void TrySaveCache(string cachePath, string detected, GlobalsDatabase db)
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("; iFruit Jailbreak cached global indices - auto-generated, do not edit.");
                sb.AppendLine("; Delete this file to force a fresh download.");
                sb.AppendLine("version=" + detected);
                sb.AppendLine("dbschema=" + CacheSchema.ToString(CultureInfo.InvariantCulture));
                foreach (var kv in db._values)
                    sb.AppendLine(kv.Key + "=" + kv.Value.ToString(CultureInfo.InvariantCulture));
                File.WriteAllText(cachePath, sb.ToString(), Encoding.UTF8);
            }
            catch
            {
                // Cache write failure is non-fatal: next launch just re-downloads.
            }
        }

        private static bool TryParseString(string line, out string key, out string value)
        {
            key = null;
            value = null;
            int eq = line.IndexOf('=');
            if (eq < 0) return false;
            key = line.Substring(0, eq).Trim();
            value = line.Substring(eq + 1).Trim();
            return key.Length > 0;
        }

        private static bool VersionsEqual(string a, string b)
        {
            return string.Equals(a ?? string.Empty, b ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        internal static string ScriptsDirectory()
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                if (!string.IsNullOrEmpty(baseDir))
                    return baseDir;
            }
            catch { }
            try
            {
                string loc = System.Reflection.Assembly.GetExecutingAssembly().Location;
                if (!string.IsNullOrEmpty(loc))
                    return Path.GetDirectoryName(loc);
            }
            catch { }
            return ".";
        }
    }
}
