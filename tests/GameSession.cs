/*
 * Runs the game host program under mono on a scripts folder and talks to it through its standard
 * input and output. Commands go in as lines, and a handler on the process's output queues each
 * printed line in a blocking collection. Read drains that queue up to the first line that starts
 * with a given marker. The constructor waits for the first line starting with "loaded ", Do waits
 * for the "-- frame" line that ends each command's reply, and Until repeats ten-frame steps.
 * Dispose sends quit and kills the process if it is still running after ten seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Tests
{
    /// <summary>The stand-in game host running one scripts folder, driven line by line.</summary>
    sealed class GameSession : IDisposable
    {
        readonly Process _process;
        readonly BlockingCollection<string> _lines = new BlockingCollection<string>();

        /// <summary>A fresh scripts folder holding a copy of the dlls in <paramref name="from"/>.</summary>
        public static string Folder(string from)
        {
            string folder = Repo.Temp("scripts");
            foreach (string file in Directory.GetFiles(from, "*.dll")) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            return folder;
        }

        public static string Globals { get { return new Uri(Path.Combine(Repo.Root, "stubs", "globals")).AbsoluteUri; } }

        public GameSession(string folder, string globals = null, Action<ProcessStartInfo> setup = null)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Repo.Root, "stubs", "GameHost", "bin", "Debug", "GameHost.exe") + "\" \"" + folder + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            info.EnvironmentVariables["IFRUIT_GLOBALS_BASE"] = globals ?? Globals;
            // The user32 stand-in, for scripts that import it.
            info.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(Repo.Root, "stubs", "GameHost", "bin", "Debug");
            setup?.Invoke(info);
            _process = Process.Start(info);
            // A null line means the output stream has ended; completing the collection then makes
            // Read's TryTake fail at once instead of waiting out the full minute.
            _process.OutputDataReceived += (sender, e) => { if (e.Data != null) _lines.Add(e.Data); else _lines.CompleteAdding(); };
            _process.BeginOutputReadLine();
            Output = Read("loaded ");
        }

        /// <summary>Everything the host printed so far.</summary>
        public string Output { get; private set; }

        /// <summary>Sends the commands and returns what they printed.</summary>
        public int Id { get { return _process.Id; } }

        public string Do(params string[] commands)
        {
            var sb = new StringBuilder();
            foreach (string command in commands)
            {
                _process.StandardInput.WriteLine(command);
                sb.Append(Read("-- frame"));
            }
            // Output keeps growing for the whole session, so it also holds the replies of earlier
            // commands.
            Output += sb.ToString();
            return sb.ToString();
        }

        /// <summary>Runs frames until the output holds <paramref name="text"/>, or fails after maxFrames.</summary>
        public string Until(string text, int maxFrames = 600)
        {
            var sb = new StringBuilder();
            // The text is checked only between ten-frame steps, so up to nine more frames may run
            // after it appears; the default of 600 allows at most 60 "frames 10" commands.
            for (int frames = 0; frames < maxFrames && !sb.ToString().Contains(text); frames += 10) sb.Append(Do("frames 10"));
            if (!sb.ToString().Contains(text)) throw new Exception("never saw \"" + text + "\" in:\n" + sb);
            return sb.ToString();
        }

        string Read(string last)
        {
            var sb = new StringBuilder();
            string line;
            do
            {
                // Each line gets its own minute, so a slow but steady host never times out.
                if (!_lines.TryTake(out line, 60000)) throw new TimeoutException("the host said nothing more after:\n" + sb);
                sb.Append(line).Append('\n');
            } while (!line.StartsWith(last, StringComparison.Ordinal));
            return sb.ToString();
        }

        public void Dispose()
        {
            try { _process.StandardInput.WriteLine("quit"); _process.StandardInput.Close(); } catch (IOException) { }
            // A host that does not exit within ten seconds of quit is killed.
            if (!_process.WaitForExit(10000)) _process.Kill();
        }
    }
}
