using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace RugrSetup
{
    static class Program
    {
        /// <summary>Opens the setup window; with --capture DIR [--scale N] draws every screen into DIR instead.</summary>
        [STAThread]
        static int Main(string[] args)
        {
            int capture = Array.IndexOf(args, "--capture");
            if (capture >= 0 && capture + 1 < args.Length)
            {
                int scale = Array.IndexOf(args, "--scale");
                float factor = 1f;
                if (scale >= 0 && scale + 1 < args.Length) float.TryParse(args[scale + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out factor);
                return Capture.Run(args[capture + 1], factor);
            }
            Application.EnableVisualStyles();
            Payload payload;
            try { payload = Payload.Load(); }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "RUGR Setup");
                return 1;
            }
            using (var window = new SetupWindow(payload)) Application.Run(window);
            return 0;
        }
    }

    /// <summary>The borderless setup window: draws the View, passes it clicks, and drags by its top.</summary>
    sealed class SetupWindow : Form
    {
        const float DragBand = 56;
        readonly Model _model = new Model();
        readonly Controller _controller;
        readonly Ui _ui;
        readonly View _view;
        readonly Timer _shimmer = new Timer { Interval = 40 };
        Point _grabbed;
        bool _dragging;

        public SetupWindow(Payload payload)
        {
            _ui = new Ui(DeviceScale());
            _controller = new Controller(_model, payload);
            _view = new View(_ui, _model, _controller);
            _controller.Changed = Invalidate;
            _controller.CloseWindow = Close;
            _controller.MinimizeWindow = () => WindowState = FormWindowState.Minimized;
            _controller.PickFolder = PickFolder;

            Text = "RUGR Setup";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size((int)Math.Round(View.Width * _ui.S), (int)Math.Round(View.Height * _ui.S));
            DoubleBuffered = true;
            using (var path = Ui.Round(new RectangleF(0, 0, ClientSize.Width, ClientSize.Height), 9f * _ui.S)) Region = new Region(path);

            // The shimmer moves only while a job runs.
            _shimmer.Tick += (s, e) =>
            {
                if (_model.Page != Page.Working) return;
                _model.Shimmer = (_model.Shimmer + 0.02f) % 1f;
                Invalidate();
            };
            _shimmer.Start();
            Load += (s, e) => _controller.Start();
        }

        static float DeviceScale()
        {
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) return Math.Max(1f, g.DpiX / 96f);
        }

        string PickFolder()
        {
            using (var dialog = new FolderBrowserDialog { Description = "The folder that holds GTA5.exe" })
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : null;
        }

        protected override void OnPaint(PaintEventArgs e) { _view.Draw(e.Graphics); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left || _view.Click(e.Location)) return;
            if (e.Y < DragBand * _ui.S) { _dragging = true; _grabbed = e.Location; }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragging) Location = new Point(Location.X + e.X - _grabbed.X, Location.Y + e.Y - _grabbed.Y);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            _dragging = false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { _shimmer.Dispose(); _ui.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
