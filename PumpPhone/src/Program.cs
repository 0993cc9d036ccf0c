/*
 * Runs a borderless, non-activating WinForms window that hosts a WebView2 page and keeps it pinned
 * over the lower right of another process's window, driven by JSON lines read from standard input.
 * Main parses the options and starts the form, whose Begin starts a 150 ms timer that repositions
 * or hides the panel, a background thread that hands each input line to the UI thread, and the
 * asynchronous page load. Commands either change visibility, are stored as the latest view to
 * replay once navigation completes, or are posted straight to the page. With a capture path the
 * panel instead sits off screen at a fixed size, saves one PNG after the first view reaches the
 * page, and exits.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using WinFormsTimer = System.Windows.Forms.Timer;

namespace PumpPhone
{
    static class Program
    {
        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        [STAThread]
        static int Main(string[] args)
        {
            // Makes the process DPI aware so the game's client rectangle and the form's bounds are
            // both read and set in unscaled screen pixels.
            SetProcessDPIAware();
            System.Windows.Forms.Application.EnableVisualStyles();
            var form = new PhoneForm(Option(args, "--game-pid"), Option(args, "--capture"), Option(args, "--images"));
            form.Begin();
            // Runs a message loop with no main form; it ends only when one of the Application.Exit
            // calls below fires.
            System.Windows.Forms.Application.Run();
            GC.KeepAlive(form);
            return 0;
        }

        /// <summary>
        /// Returns the argument after the named flag, or null when the flag is absent or is the
        /// last argument; for example, "--game-pid 412" yields "412".
        /// </summary>
        static string Option(string[] args, string name)
        {
            int index = Array.IndexOf(args, name);
            return index < 0 || index + 1 >= args.Length ? null : args[index + 1];
        }
    }

    sealed class PhoneForm : System.Windows.Forms.Form
    {
        // A 372x696 design at 84% of the game window's height with 5% margins.
        const float DesignWidth = 372f;
        const float DesignHeight = 696f;
        const float DesignCorner = 88f;
        const float HeightOfGame = 0.84f;
        const float RightMargin = 0.05f;
        const float BottomMargin = 0.05f;
        /// <summary>
        /// Paired with the capture width of 473 this keeps the design ratio: 885 * 372 / 696 is
        /// 473.
        /// </summary>
        const int CaptureHeight = 885;
        const int WsExTopmost = 0x00000008;
        const int WsExToolWindow = 0x00000080;
        const int WsExNoActivate = 0x08000000;

        /// <summary>
        /// Stays 0 when the option is missing or not a number, and 0 means no game window is ever
        /// looked up.
        /// </summary>
        readonly int _gamePid;
        readonly string _capturePath;
        readonly string _imagesDir;
        readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
        readonly WebView2 _web = new WebView2 { Dock = System.Windows.Forms.DockStyle.Fill };
        readonly WinFormsTimer _timer = new WinFormsTimer { Interval = 150 };
        IntPtr _game;
        bool _pageReady;
        /// <summary>
        /// Set by show and hide commands; Place hides the panel whenever this is false.
        /// </summary>
        bool _wanted;
        bool _captured;
        string _lastView;
        /// <summary>
        /// Starts as an empty size, so the first FitTo always builds the rounded region and zoom.
        /// </summary>
        Size _laidOutFor;

        public PhoneForm(string gamePid, string capturePath, string imagesDir)
        {
            int.TryParse(gamePid, out _gamePid);
            _capturePath = capturePath;
            _imagesDir = imagesDir;
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            BackColor = Color.Black;
            Controls.Add(_web);
        }

        protected override bool ShowWithoutActivation => true;

        protected override System.Windows.Forms.CreateParams CreateParams
        {
            get
            {
                var parameters = base.CreateParams;
                parameters.ExStyle |= WsExToolWindow | WsExTopmost | WsExNoActivate;
                return parameters;
            }
        }

        public void Begin()
        {
            // The handle must exist before the reader thread calls BeginInvoke, which needs a
            // window handle to post to.
            CreateHandle();
            _timer.Tick += (sender, args) => Place();
            _timer.Start();
            new Thread(ReadCommands) { IsBackground = true }.Start();
            StartPageAsync();
        }

        async Task StartPageAsync()
        {
            try
            {
                string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PumpV", "phone-webview");
                var environment = await CoreWebView2Environment.CreateAsync(null, data);
                await _web.EnsureCoreWebView2Async(environment);
                var core = _web.CoreWebView2;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.AreBrowserAcceleratorKeysEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.SetVirtualHostNameToFolderMapping("pump.phone", AppDomain.CurrentDomain.BaseDirectory, CoreWebView2HostResourceAccessKind.Allow);
                if (!string.IsNullOrEmpty(_imagesDir))
                {
                    Directory.CreateDirectory(_imagesDir);
                    core.SetVirtualHostNameToFolderMapping("pump.images", _imagesDir, CoreWebView2HostResourceAccessKind.Allow);
                }
                // Navigation completion replays the stored view, so a view command that arrived
                // before the page was ready is not lost.
                core.NavigationCompleted += (sender, args) => { _pageReady = true; SendLastView(); };
                core.Navigate("https://pump.phone/phone.html");
                // A disabled form takes no mouse or keyboard input, so the panel cannot be
                // interacted with.
                Enabled = false;
            }
            catch (Exception ex) { Fail(ex); }
        }

        // Nothing owns this process's output: write the cause somewhere the
        // developer can find it, then leave.
        static void Fail(Exception ex)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PumpV");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "phone.log"), DateTime.Now.ToString("s") + " " + ex + Environment.NewLine);
            }
            catch (IOException) { }
            Environment.Exit(1);
        }

        void ReadCommands()
        {
            using (var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false)))
            {
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    // The loop variable is declared outside the loop, so each queued closure gets
                    // its own copy of the current line.
                    string command = line;
                    BeginInvoke(new Action(() => OnCommand(command)));
                }
            }
            // End of input closes the panel, except in capture mode, where CaptureAsync exits
            // after writing the image.
            if (_capturePath == null) BeginInvoke(new Action(System.Windows.Forms.Application.Exit));
        }

        void OnCommand(string line)
        {
            // Lines that are not a JSON object with a "type" key are ignored.
            var data = _json.DeserializeObject(line) as System.Collections.Generic.Dictionary<string, object>;
            if (data == null || !data.TryGetValue("type", out object type)) return;
            switch (type as string)
            {
                case "show":
                    // Place runs now instead of waiting up to 150 ms for the next timer tick.
                    _wanted = true;
                    Place();
                    ForwardToPage(line);
                    break;
                case "hide":
                    _wanted = false;
                    Place();
                    ForwardToPage(line);
                    break;
                case "view":
                    // Only the latest view is kept; SendLastView posts it now if the page is
                    // ready, otherwise on navigation completion.
                    _lastView = line;
                    SendLastView();
                    break;
                default:
                    ForwardToPage(line);
                    break;
            }
        }

        void ForwardToPage(string line)
        {
            // Messages sent before the page finishes navigating are dropped, apart from the view,
            // which is replayed.
            if (_pageReady) _web.CoreWebView2.PostWebMessageAsJson(line);
        }

        void SendLastView()
        {
            if (!_pageReady || _lastView == null) return;
            _web.CoreWebView2.PostWebMessageAsJson(_lastView);
            // The capture starts only once, on the first view that actually reaches the page.
            if (_capturePath != null && !_captured)
            {
                _captured = true;
                CaptureAsync();
            }
        }

        async Task CaptureAsync()
        {
            // Gives the page time to load and lay out before the capture.
            await Task.Delay(2800);
            // Writes the PNG and then exits the message loop, which ends Main.
            using (var file = File.Create(_capturePath))
                await _web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, file);
            System.Windows.Forms.Application.Exit();
        }

        void Place()
        {
            if (_capturePath != null)
            {
                // In capture mode the panel sits far off screen at a fixed size, regardless of any
                // game window or show state.
                FitTo(new Rectangle(-4000, -4000, 473, CaptureHeight));
                if (!Visible) Show();
                return;
            }
            // The handle is looked up until it is nonzero, since a process can have no main window
            // yet; if the process no longer exists, the panel exits.
            if (_game == IntPtr.Zero && _gamePid != 0)
            {
                try { _game = System.Diagnostics.Process.GetProcessById(_gamePid).MainWindowHandle; }
                catch (ArgumentException) { System.Windows.Forms.Application.Exit(); return; }
            }
            // Hidden when not requested, when the game is not in front, or when its client area
            // has no height, such as while minimized.
            if (!_wanted || _game == IntPtr.Zero || !GameIsInFront()
                || !GetClientRect(_game, out var client) || client.Bottom <= 0)
            {
                if (Visible) Hide();
                return;
            }
            GetClientRect(_game, out client);
            var origin = new NativePoint();
            // Converting client point (0, 0) gives the screen position of the game's client area.
            ClientToScreen(_game, ref origin);
            // For a 1920x1080 client: height 907, width 907 * 372 / 696 = 484, so the panel's left
            // edge is 1920 - 484 - 96 = 1340 and its top is 1080 - 907 - 54 = 119, relative to the
            // client origin.
            int height = (int)(client.Bottom * HeightOfGame);
            int width = (int)(height * DesignWidth / DesignHeight);
            FitTo(new Rectangle(origin.X + client.Right - width - (int)(client.Right * RightMargin),
                origin.Y + client.Bottom - height - (int)(client.Bottom * BottomMargin), width, height));
            if (!Visible) Show();
            // Reasserted on every tick so other topmost windows do not stay above the panel.
            TopMost = true;
        }

        // A screenshot freezes the compositor and puts a capture tool in front of
        // the game, and the panel sits above it until the capture is taken.
        static readonly System.Collections.Generic.HashSet<string> ScreenshotTools =
            new System.Collections.Generic.HashSet<string>(new[] {
                "ScreenClippingHost", "SnippingTool", "ScreenSketch", "GameBar",
                "GameBarFTServer", "ScreenRec", "obs64"
            }, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// True when the game window has focus or when the foreground window belongs to one of the
        /// listed capture tools; a foreground process that has already exited counts as not in
        /// front.
        /// </summary>
        bool GameIsInFront()
        {
            IntPtr foreground = GetForegroundWindow();
            if (foreground == _game) return true;
            GetWindowThreadProcessId(foreground, out uint foregroundPid);
            try { return ScreenshotTools.Contains(System.Diagnostics.Process.GetProcessById((int)foregroundPid).ProcessName); }
            catch (ArgumentException) { return false; }
        }

        void FitTo(Rectangle where)
        {
            // Moving removes and recreates the visual on the game's D3D
            // composition, and tools like Snipping Tool capture the last composed
            // frame, so the panel is moved only when the geometry itself changes.
            if (Bounds != where) Bounds = where;
            // The region and zoom depend only on size, so a move that keeps the size skips
            // rebuilding them.
            if (_laidOutFor == where.Size) return;
            _laidOutFor = where.Size;
            // At a height of 907, scale is about 1.303, giving a corner of 88 * 1.303 = 114
            // pixels.
            float scale = where.Height / DesignHeight;
            int corner = (int)(DesignCorner * scale);
            // The extra pixel on width and height is needed because a GDI region excludes its
            // right and bottom edges.
            IntPtr region = CreateRoundRectRgn(0, 0, where.Width + 1, where.Height + 1, corner, corner);
            Region = Region.FromHrgn(region);
            DeleteObject(region);
            // The page measures CSS pixels against the window's device width; the
            // same factor the native panel draws at.
            _web.ZoomFactor = scale / (DeviceDpi / 96f);
        }

        [StructLayout(LayoutKind.Sequential)]
        struct NativePoint { public int X, Y; }
        [StructLayout(LayoutKind.Sequential)]
        struct NativeRect { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
        [DllImport("user32.dll")]
        static extern bool GetClientRect(IntPtr window, out NativeRect rect);
        [DllImport("user32.dll")]
        static extern bool ClientToScreen(IntPtr window, ref NativePoint point);
        [DllImport("gdi32.dll")]
        static extern IntPtr CreateRoundRectRgn(int left, int top, int right, int bottom, int cornerWidth, int cornerHeight);
        [DllImport("gdi32.dll")]
        static extern bool DeleteObject(IntPtr handle);
    }
}
