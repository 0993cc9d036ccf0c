using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace PumpV
{
    // The phone as its own window: a separate renderer process drawing the
    // same view model as the built-in screen. Messages go to it as JSON
    // lines on its standard input; the view is sent only when it changes.
    internal sealed class PhoneWindow : IDisposable
    {
        private readonly string _exePath;
        private readonly string _imagesDir;
        private readonly BlockingCollection<string> _outbox = new BlockingCollection<string>();
        private Process _process;
        private bool _failed;
        private bool _showing;

        // What the window last received: the same screen with a new clock
        // must not re-send its whole subtree.
        private UiScreen _sentScreen;
        /// <summary>
        /// MinValue so the first Show always sends the view.
        /// </summary>
        private int _sentSelected = int.MinValue;
        private string _sentBack;
        private int _sentDepth;
        private string _sentClock;

        public PhoneWindow(string exePath, string imagesDir)
        {
            _exePath = exePath;
            _imagesDir = imagesDir;
        }

        /// <summary>
        /// Once the window process fails or exits it is never restarted.
        /// </summary>
        public bool Usable { get { return !_failed && File.Exists(_exePath); } }

        public void Show(UiScreen screen, int selected, string back, int depth, string clock)
        {
            if (screen == null || !EnsureRunning()) return;
            if (!_showing)
            {
                _showing = true;
                // The show message is queued before any view so the window appears before it
                // draws.
                _outbox.Add("{\"type\":\"show\"}");
            }
            // The clock travels alone: the screen needs to cross only when it
            // changes.
            if (clock != _sentClock)
            {
                _sentClock = clock;
                _outbox.Add(UiJson.Serialize(new Dictionary<string, object>
                {
                    { "type", "clock" },
                    { "time", clock }
                }));
            }
            // Reference comparison: a changed screen must be a new UiScreen object to be sent.
            if (ReferenceEquals(screen, _sentScreen) && selected == _sentSelected
                && back == _sentBack && depth == _sentDepth)
            {
                return;
            }
            _sentScreen = screen;
            _sentSelected = selected;
            _sentBack = back;
            _sentDepth = depth;
            _outbox.Add(UiJson.Serialize(new Dictionary<string, object>
            {
                { "type", "view" },
                { "selected", selected },
                { "back", back },
                { "depth", depth },
                { "screen", UiJson.ForPage(screen) }
            }));
        }

        public bool Toast(string text, string level)
        {
            // Returns false when no window is showing or its renderer has stopped, leaving the
            // caller to show the toast itself.
            if (!_showing || !EnsureRunning()) return false;
            _outbox.Add(UiJson.Serialize(new Dictionary<string, object>
            {
                { "type", "toast" },
                { "text", text },
                { "level", level }
            }));
            return true;
        }

        // Tells a running window that the phone was opened.
        public void Opened()
        {
            if (_process != null && !_process.HasExited)
            {
                _outbox.Add("{\"type\":\"opened\"}");
            }
        }

        public void Hide()
        {
            if (!_showing) return;
            _showing = false;
            _outbox.Add("{\"type\":\"hide\"}");
        }

        private bool EnsureRunning()
        {
            if (_failed) return false;
            if (_process != null)
            {
                if (!_process.HasExited) return true;
                // An exited renderer marks the window failed for good, so Show stops trying.
                _failed = true;
                return false;
            }
            try
            {
                var info = new ProcessStartInfo(
                    _exePath,
                    "--game-pid " + Process.GetCurrentProcess().Id +
                    " --images " + QuoteArgument(_imagesDir))
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true
                };
                _process = Process.Start(info);
                // UTF-8 without BOM so the first JSON line starts with its opening brace;
                // AutoFlush delivers each line immediately.
                var writer = new StreamWriter(_process.StandardInput.BaseStream, new UTF8Encoding(false))
                {
                    AutoFlush = true
                };
                // A single background writer drains the outbox in order, so callers never block on
                // the pipe.
                Task.Run(delegate { Pump(writer); });
                return true;
            }
            catch (Exception e) when (e is Win32Exception || e is IOException || e is InvalidOperationException)
            {
                _failed = true;
                return false;
            }
        }

        // One command-line argument in quotes, with quotes and trailing
        // backslashes escaped so the value cannot spill into other arguments.
        private static string QuoteArgument(string value)
        {
            var quoted = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in value ?? "")
            {
                if (c == '\\') { slashes++; continue; }
                // Backslashes before a quote are doubled and the quote escaped, e.g. a\"b becomes
                // a\\\"b.
                if (c == '"') quoted.Append('\\', slashes * 2 + 1).Append('"');
                else quoted.Append('\\', slashes).Append(c);
                slashes = 0;
            }
            // Trailing backslashes are doubled so they do not escape the closing quote.
            quoted.Append('\\', slashes * 2).Append('"');
            return quoted.ToString();
        }

        private void Pump(StreamWriter writer)
        {
            try
            {
                foreach (string line in _outbox.GetConsumingEnumerable())
                {
                    writer.WriteLine(line);
                }
            }
            catch (IOException)
            {
                // A broken pipe marks the window failed; messages still queued are dropped.
                _failed = true;
            }
            finally
            {
                writer.Dispose();
            }
        }

        public void Dispose()
        {
            // Ends the writer loop once the queued messages are written; the renderer process is
            // not killed.
            _outbox.CompleteAdding();
        }
    }
}
