using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace PumpV
{
    /// <summary>Pictures of the game window: a square photo for the app, and a screenshot.</summary>
    static class Snapshot
    {
        /// <summary>
        /// The centred square of the game window, scaled to size by size, saved as a new PNG in
        /// imagesDir. Returns its file name.
        /// </summary>
        public static string Capture(string imagesDir, int size)
        {
            try
            {
                Rectangle window = GameWindow();
                int side = Math.Min(window.Width, window.Height);
                var square = new Rectangle(window.X + (window.Width - side) / 2, window.Y + (window.Height - side) / 2, side, side);
                string name = "photo-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".png";
                Directory.CreateDirectory(imagesDir);
                using (Bitmap shot = Grab(square))
                using (var scaled = new Bitmap(size, size))
                {
                    using (Graphics g = Graphics.FromImage(scaled))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.DrawImage(shot, 0, 0, size, size);
                    }
                    scaled.Save(Path.Combine(imagesDir, name), ImageFormat.Png);
                }
                return name;
            }
            catch (Exception ex) when (!(ex is SnapshotFailedException))
            {
                throw new SnapshotFailedException("Couldn't take the photo: " + ex.Message);
            }
        }

        /// <summary>
        /// The game window to a PNG in dir and to the clipboard, off the script thread; done gets the
        /// file's path, or null when it failed.
        /// </summary>
        public static void SaveScreenshot(string dir, Action<string> done)
        {
            Rectangle window;
            try { window = GameWindow(); }
            catch (SnapshotFailedException) { done(null); return; }
            // The clipboard wants a single-threaded apartment.
            var thread = new Thread(() =>
            {
                string path = null;
                try
                {
                    Directory.CreateDirectory(dir);
                    string file = Path.Combine(dir, "screenshot-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".png");
                    using (Bitmap shot = Grab(window))
                    {
                        shot.Save(file, ImageFormat.Png);
                        Clipboard.SetImage(shot);
                    }
                    path = file;
                }
                catch (Exception) { path = null; }
                done(path);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
        }

        static Bitmap Grab(Rectangle area)
        {
            var bitmap = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bitmap)) g.CopyFromScreen(area.Location, Point.Empty, area.Size);
            return bitmap;
        }

        // The game owns the foreground window; its client area, in screen pixels.
        static Rectangle GameWindow()
        {
            IntPtr window = GetForegroundWindow();
            NativeRect client;
            if (window == IntPtr.Zero || !GetClientRect(window, out client) || client.Right <= 0 || client.Bottom <= 0)
            {
                throw new SnapshotFailedException("Couldn't find the game window.");
            }
            var origin = new NativePoint();
            ClientToScreen(window, ref origin);
            return new Rectangle(origin.X, origin.Y, client.Right, client.Bottom);
        }

        [StructLayout(LayoutKind.Sequential)]
        struct NativePoint { public int X, Y; }
        [StructLayout(LayoutKind.Sequential)]
        struct NativeRect { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        static extern bool GetClientRect(IntPtr window, out NativeRect rect);
        [DllImport("user32.dll")]
        static extern bool ClientToScreen(IntPtr window, ref NativePoint point);
    }
}
