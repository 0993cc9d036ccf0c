using System;
using System.IO;
using System.Linq;

namespace Tests
{
    /// <summary>A copy of the installed layout (build/game) with PumpV running in the stand-in host.</summary>
    sealed class RugrSession : IDisposable
    {
        public readonly string Game, Data;
        public readonly GameSession Host;

        /// <summary>Without phoneWindow, PumpPhone is taken out of the copy, so the app is drawn in the game.</summary>
        public RugrSession(Action<string> prepare = null, bool phoneWindow = false)
        {
            Game = Repo.Temp("game");
            Copy(Path.Combine(Repo.Root, "build", "game"), Game);
            Data = Path.Combine(Game, "data");
            string ini = Path.Combine(Game, "scripts", "PumpV.ini");
            File.WriteAllText(ini, File.ReadAllText(ini).Replace("Dir=\n", "Dir=" + Data + "\n"));
            if (!phoneWindow) Directory.Delete(Path.Combine(Game, "PumpPhone"), true);
            prepare?.Invoke(Game);
            // PumpPhone keeps its web view's data under the local application data folder.
            Host = new GameSession(Path.Combine(Game, "scripts"), null, info => info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Game, "local"));
        }

        /// <summary>The player opens the phone and picks the app; returns once home shows and input is on.</summary>
        public string Open()
        {
            return Host.Do("global 104 1", "global 100 6", "frames 1", "global 106 19", "global 100 7")
                + Host.Until("\"Close\"") + Host.Do("frames 60");
        }

        /// <summary>Presses a control and lets a frame run.</summary>
        public string Press(string control, int times = 1)
        {
            string said = "";
            for (int i = 0; i < times; i++) said += Host.Do("control " + control, "frames 1");
            return said;
        }

        /// <summary>What PumpPhone's page was sent so far, a message a line.</summary>
        public string[] Posted()
        {
            string file = Path.Combine(Game, "local", "PumpV", "phone-webview", "posted-messages.jsonl");
            return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
        }

        /// <summary>The process that runs this program of the copy.</summary>
        public int ProcessOf(string program)
        {
            return Directory.GetDirectories("/proc").Select(d => Path.GetFileName(d)).Where(d => d.All(char.IsDigit)).Select(int.Parse)
                .First(pid => CommandLine(pid).Contains(Game) && CommandLine(pid).Contains(program));
        }

        static string CommandLine(int pid)
        {
            try { return File.ReadAllText("/proc/" + pid + "/cmdline").Replace('\0', ' '); } catch (IOException) { return ""; }
        }

        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from)) Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        public void Dispose() { Host.Dispose(); }
    }
}
