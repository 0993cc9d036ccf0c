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

        public RugrSession(Action<string> prepare = null)
        {
            Game = Path.Combine(Path.GetTempPath(), "game-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Copy(Path.Combine(Repo.Root, "build", "game"), Game);
            Data = Path.Combine(Game, "data");
            string ini = Path.Combine(Game, "scripts", "PumpV.ini");
            File.WriteAllText(ini, File.ReadAllText(ini).Replace("Dir=\n", "Dir=" + Data + "\n"));
            prepare?.Invoke(Game);
            Host = new GameSession(Path.Combine(Game, "scripts"));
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

        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from)) Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        public void Dispose() { Host.Dispose(); }
    }
}
