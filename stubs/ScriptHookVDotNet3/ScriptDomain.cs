// Stand-in for the game's script host (the part of ScriptHookVDotNet that runs scripts): loads the
// scripts of a folder, runs each Script on its own thread with Tick once a frame, and takes the
// host program's commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GTA;
using GTA.Native;

namespace SHVDN
{
    public sealed class ScriptRunner
    {
        [ThreadStatic] internal static ScriptRunner Current;

        internal readonly string File;
        private readonly Type _type;
        private readonly SemaphoreSlim _go = new SemaphoreSlim(0), _done = new SemaphoreSlim(0);
        internal readonly Queue<KeyEventArgs> Keys = new Queue<KeyEventArgs>();
        private Script _script;
        private bool _abort, _dead;

        private sealed class AbortScript : Exception { }

        internal ScriptRunner(Type type, string file)
        {
            _type = type;
            File = file;
            new Thread(Run) { IsBackground = true, Name = type.FullName }.Start();
            _done.Wait();
        }

        private void Run()
        {
            Current = this;
            try { _script = (Script)Activator.CreateInstance(_type); }
            catch (Exception ex) { Stop("failed to start", ex); }
            _done.Release();
            while (!_dead)
            {
                _go.Wait();
                try
                {
                    if (_abort) throw new AbortScript();
                    while (Keys.Count > 0) _script.RaiseKeyDown(Keys.Dequeue());
                    _script.RaiseTick();
                }
                catch (Exception ex)
                {
                    if (!_abort) Stop("aborted", ex);
                    try { _script.RaiseAborted(); } catch (Exception) { }
                    _dead = true;
                }
                _done.Release();
            }
        }

        private void Stop(string what, Exception ex)
        {
            _dead = true;
            ex = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
            GameState.Event("script " + _type.Name + " " + what + ": " + ex.GetType().Name + ": " + ex.Message);
        }

        internal void Frame(bool abort)
        {
            if (_dead) return;
            _abort = abort;
            _go.Release();
            _done.Wait();
        }

        internal void Yield()
        {
            _done.Release();
            _go.Wait();
            if (_abort) throw new AbortScript();
        }
    }

    /// <summary>The scripts of one folder, in their own application domain whose base is that folder.</summary>
    public sealed class ScriptDomain : MarshalByRefObject
    {
        private readonly List<ScriptRunner> _runners = new List<ScriptRunner>();
        private readonly HashSet<int> _pressNext = new HashSet<int>();

        public ScriptDomain()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
                new AssemblyName(e.Name).Name == "ScriptHookVDotNet3" ? typeof(Script).Assembly : null;
        }

        public override object InitializeLifetimeService() { return null; }

        public string Load(string folder)
        {
            // Only dll files are loaded here, and one that fails to load or list its types is
            // skipped without a word; ScriptHookVDotNet also compiles the .cs and .vb script files
            // it finds in its scripts folder.
            foreach (string file in Directory.GetFiles(folder, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(file).GetTypes(); }
                catch (Exception) { continue; }
                foreach (Type type in types.Where(t => t.IsSubclassOf(typeof(Script)) && !t.IsAbstract))
                {
                    _runners.Add(new ScriptRunner(type, file));
                }
            }
            GameState.Event("loaded " + _runners.Count + " script(s) from " + folder);
            return GameState.TakeFrameOutput();
        }

        /// <summary>One command line; returns what the player saw meanwhile.</summary>
        public string Command(string line)
        {
            string[] w = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return "";
            if (w[0].StartsWith("#")) return "";
            string rest = line.Trim().Substring(w[0].Length).Trim();
            var output = new System.Text.StringBuilder();
            switch (w[0])
            {
                case "frames":
                case "frame":
                    int n = w.Length > 1 ? int.Parse(w[1], CultureInfo.InvariantCulture) : 1;
                    for (int i = 0; i < n; i++) output.Append(Frame(false));
                    break;
                case "control":
                    GTA.Control control;
                    _pressNext.Add(Enum.TryParse(w[1], true, out control) ? (int)control : int.Parse(w[1], CultureInfo.InvariantCulture));
                    break;
                case "key":
                    Keys key = (Keys)Enum.Parse(typeof(Keys), w[1], true);
                    if (w.Contains("shift")) key |= System.Windows.Forms.Keys.Shift;
                    if (w.Contains("alt")) key |= System.Windows.Forms.Keys.Alt;
                    if (w.Contains("ctrl")) key |= System.Windows.Forms.Keys.Control;
                    foreach (ScriptRunner r in _runners) r.Keys.Enqueue(new KeyEventArgs(key));
                    break;
                case "global":
                    var global = GlobalVariable.Get(int.Parse(w[1], CultureInfo.InvariantCulture));
                    string text = rest.Substring(w[1].Length).Trim();
                    // A number is written as one int; "text" in quotes as text with its terminator.
                    if (text.StartsWith("\"")) global.WriteString(text.Trim('"'), text.Length);
                    else if (text.Length > 0) global.Write(int.Parse(text, CultureInfo.InvariantCulture));
                    else output.Append("global ").Append(w[1]).Append(" = ").Append(global.Read<int>()).Append('\n');
                    break;
                case "type":
                    GameState.KeyboardResult = rest;
                    GameState.KeyboardStatus = 1;
                    break;
                case "cancel":
                    GameState.KeyboardStatus = 2;
                    break;
                case "select":
                    GameState.Selection = int.Parse(w[1], CultureInfo.InvariantCulture);
                    break;
                case "thread":
                    GameState.Threads[GameState.Joaat(w[1])] = int.Parse(w[2], CultureInfo.InvariantCulture);
                    break;
                case "input":
                    GameState.InputMethod = w[1] == "pad" ? InputMethod.GamePad : InputMethod.MouseAndKeyboard;
                    break;
                case "recorded":
                    lock (GameState.Recorded)
                    {
                        foreach (string call in GameState.Recorded) output.Append("native ").Append(call).Append('\n');
                        GameState.Recorded.Clear();
                    }
                    break;
                case "quit":
                    output.Append(Frame(true));
                    break;
                default:
                    output.Append("unknown command: ").Append(w[0]).Append('\n');
                    break;
            }
            output.Append("-- frame ").Append(GameState.FrameCount).Append(", ").Append(GameState.GameTime).Append(" ms\n");
            return output.ToString();
        }

        private string Frame(bool abort)
        {
            GameState.FrameCount++;
            GameState.GameTime += GameState.FrameMs;
            GameState.JustPressed.Clear();
            GameState.JustPressed.UnionWith(_pressNext);
            _pressNext.Clear();
            foreach (ScriptRunner runner in _runners) runner.Frame(abort);
            Thread.Sleep(5);
            return GameState.TakeFrameOutput();
        }
    }
}
