/*
 * Tests the RugrSetup installer in this process: its screen capture, the plan built from a game
 * folder, the view's button hit areas, the controller's page flow, and the install, update and
 * removal of parts. Game folders are made by compiling a tiny executable with a chosen file
 * version and inspecting that folder, and registry values, settings and manifest files are written
 * so that parts look current or out of date. The controller tests share one path: Start builds the
 * controller, an action such as Install starts background work, and Finish waits on Running and
 * then for the page to leave Working. Downloads come from a local HTTP server started the first
 * time Downloads is read, and every test in the class shares the registry and data folders chosen
 * in the static constructor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using RugrSetup;
using Xunit;

namespace Tests
{
    /// <summary>RugrSetup's screens, plan and pages, in this process.</summary>
    public class RugrSetupTests
    {
        /// <summary>
        /// Runs once, before the first test uses the class, so all tests share one registry folder.
        /// A key written in one test stays visible in later tests, which is why the install test
        /// deletes the runtime keys before it starts.
        /// </summary>
        static RugrSetupTests()
        {
            // The registry and the remembered folder of this process stay in its own temporary folders.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Repo.Temp("registry"));
            // On Mono the local application data folder follows XDG_DATA_HOME, so anything stored
            // there lands in this temporary folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Repo.Temp("local"));
        }

        [Fact]
        public void CaptureDrawsEveryScreenScaledWithSeeThroughCorners()
        {
            // Each capture run writes into a fresh folder, so the file list below holds only what
            // Run produced.
            string dir = Repo.Temp("capture");
            // The returned value works like an exit code, and 0 means every screen was written;
            // 1.5 is the scale factor.
            Assert.Equal(0, RugrSetup.Capture.Run(dir, 1.5f));
            // The files are sorted by name, so the numeric prefixes fix the expected order.
            Assert.Equal(new[] { "1-welcome.png", "2-installing.png", "3-ready.png", "4-change.png" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
            foreach (string file in Directory.GetFiles(dir))
                using (var picture = new Bitmap(file))
                {
                    // At scale 1.5 a 900 by 620 window becomes 1350 by 930.
                    Assert.Equal(new Size(1350, 930), picture.Size);
                    // The top-left pixel is fully transparent because the window's corners are cut
                    // away.
                    Assert.Equal(0, picture.GetPixel(0, 0).A);
                    // The centre pixel, 1350/2 by 930/2, must be fully opaque.
                    Assert.Equal(255, picture.GetPixel(675, 465).A);
                }
        }

        [Fact]
        public void PlanFollowsWhatTheFolderHolds()
        {
            // A payload built by hand: only the two version fields that the plan compares are set.
            var payload = new Payload { Version = "1.2.0", IFruitVersion = "6.0.0.0" };
            GameCopy game = Game(Repo.Temp("game"));
            // The game's version is read from GTA5.exe's file version, which Game compiles into
            // the executable.
            Assert.Equal(new Version(1, 0, 3889, 0), game.Version);
            // The folder holds nothing besides the executable, so every part should be planned for
            // installation.
            List<Part> plan = Controller.Plan(game, payload);
            Assert.Equal(new[] { "vc", "webview", "hook", "dotnet", "ifruit", "rugr", "display" }, plan.Select(p => p.Key));
            Assert.All(plan, p => Assert.True(p.Needed, p.Key));
            // The display part comes last; with no settings file it is planned to be turned on.
            Assert.Equal("Will turn on", plan.Last().Plan);

            // Everything current.
            using (RegistryKey vc = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64")) vc.SetValue("Installed", 1);
            // Together with the VC runtime key above, this registry value lets the two runtime
            // parts count as present.
            using (RegistryKey web = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}")) web.SetValue("pv", "120.0.1.0");
            // The hook's file version, 1.0.3889.0, matches the game's build, so the hook is
            // current.
            LibraryTests.Compile(Path.Combine(game.Folder, "ScriptHookV.dll"), "[assembly: System.Reflection.AssemblyFileVersion(\"1.0.3889.0\")]");
            // An empty file is enough for the dotnet part to count as present, as the next plan
            // shows.
            File.WriteAllText(Path.Combine(game.Folder, "ScriptHookVDotNet3.dll"), "");
            LibraryTests.Compile(Path.Combine(game.Folder, @"scripts\iFruitJailbreak.dll"), "[assembly: System.Reflection.AssemblyFileVersion(\"6.0.0.0\")]");
            Directory.CreateDirectory(Path.Combine(game.Folder, @"scripts\PumpV"));
            // The manifest's version matches the payload's 1.2.0, so RUGR counts as current.
            File.WriteAllText(Path.Combine(game.Folder, Install.Manifest), "{\"version\":\"1.2.0\"}");
            string settings = Deps.SettingsFile(game);
            Directory.CreateDirectory(Path.GetDirectoryName(settings));
            // With Windowed set to 2, the display part reports "Already on".
            File.WriteAllText(settings, "<Settings><graphics><Windowed value=\"2\" /></graphics></Settings>");
            try
            {
                // Inspect runs again so the plan sees the files just written rather than the
                // earlier inspection of an almost empty folder.
                plan = Controller.Plan(Games.Inspect(game.Folder, "Steam"), payload);
                Assert.All(plan, p => Assert.False(p.Needed, p.Key));
                // The hook's plan text shows the third and fourth fields of its file version:
                // 1.0.3889.0 gives "3889.0".
                Assert.Equal("Installed 3889.0", plan.Single(p => p.Key == "hook").Plan);
                Assert.Equal("Already on", plan.Last().Plan);

                // An older RUGR is planned for an update; so is a hook behind the game.
                File.WriteAllText(Path.Combine(game.Folder, Install.Manifest), "{\"version\":\"1.1.0\"}");
                // Build 3411 is below the game's 3889, so the hook is planned again.
                LibraryTests.Compile(Path.Combine(game.Folder, "ScriptHookV.dll"), "[assembly: System.Reflection.AssemblyFileVersion(\"1.0.3411.0\")]");
                plan = Controller.Plan(Games.Inspect(game.Folder, "Steam"), payload);
                Assert.Equal("Will update to 1.2.0", plan.Single(p => p.Key == "rugr").Plan);
                // The other parts stay current; only these two change to needed.
                Assert.Equal(new[] { "hook", "rugr" }, plan.Where(p => p.Needed).Select(p => p.Key));
            }
            finally
            {
                // Runs even when an assertion fails, so the settings written here do not outlive
                // the test.
                File.Delete(settings);
            }
        }

        [Fact]
        public void EachButtonReachesItsAction()
        {
            // The page starts on Welcome, and one known game with RUGR installed gives the Welcome
            // page its Change and remove buttons.
            var model = new Model { Page = Page.Welcome };
            model.Games.Add(new GameCopy { Folder = "/games/one", Store = "Steam", RugrVersion = "1.0.0" });
            var actions = new Recorder();
            // The Ui scale of 1.5 is why every point in the table below is multiplied by 1.5
            // before it is clicked.
            using (var ui = new Ui(1.5f))
            {
                var view = new View(ui, model, actions);
                // Points are in unscaled window units. Each key is the string the Recorder holds
                // after that button's action runs.
                var clicks = new Dictionary<Page, Dictionary<string, PointF>>
                {
                    [Page.Welcome] = new Dictionary<string, PointF> { ["Install"] = new PointF(760, 570), ["Change"] = new PointF(810, 110),
                        ["AskRemove"] = new PointF(40, 570), ["Minimize"] = new PointF(812, 26), ["Close"] = new PointF(856, 26) },
                    [Page.Folder] = new Dictionary<string, PointF> { ["Select 0"] = new PointF(400, 140), ["Browse"] = new PointF(130, 570),
                        ["Back"] = new PointF(530, 570), ["Use"] = new PointF(760, 570) },
                    [Page.Error] = new Dictionary<string, PointF> { ["Open https://example.org/help"] = new PointF(40, 300),
                        ["Close"] = new PointF(530, 570), ["Retry"] = new PointF(760, 570) },
                    [Page.ConfirmRemove] = new Dictionary<string, PointF> { ["Back"] = new PointF(530, 570), ["AskRemove"] = new PointF(760, 570) },
                };
                // Setting ErrorUrl and ErrorLink gives the error page a link; clicking it records
                // "Open " followed by the URL.
                model.ErrorUrl = "https://example.org/help";
                model.ErrorLink = "Get help";
                foreach (var page in clicks)
                {
                    model.Page = page.Key;
                    foreach (var click in page.Value)
                    {
                        // The current page is drawn at full scaled size before every click. Click
                        // must then return true and reach the matching action.
                        using (var bitmap = new Bitmap(1350, 930))
                        using (Graphics g = Graphics.FromImage(bitmap)) view.Draw(g);
                        Assert.True(view.Click(new PointF(click.Value.X * 1.5f, click.Value.Y * 1.5f)), page.Key + " " + click.Key);
                        Assert.Equal(click.Key, actions.Last);
                    }
                }
                // The page is still the last one the loop set. This point hits no control, so
                // Click returns false.
                Assert.False(view.Click(new PointF(400 * 1.5f, 440 * 1.5f)));
            }
        }

        [Fact]
        public void FolderPageTakesAnotherGameOrSaysThereIsNone()
        {
            // Two separate folders, each holding a game executable, and a third folder that holds
            // nothing.
            GameCopy first = Game(Repo.Temp("first")), second = Game(Repo.Temp("second"));
            string empty = Repo.Temp("empty");
            var model = new Model();
            model.Games.Add(first);
            // PickFolder takes the place of the folder dialog; it returns whatever picked holds
            // when Browse is called.
            var controller = Start(model, new Payload());
            string picked = empty;
            controller.PickFolder = () => picked;

            // Change opens the Folder page.
            controller.Change();
            Assert.Equal(Page.Folder, model.Page);
            // Browsing to a folder with no game leads to the Error page, and its message names
            // that folder.
            controller.Browse();
            Assert.Equal(Page.Error, model.Page);
            Assert.Contains("There's no GTA V in " + empty, model.Error);
            // Retry goes back to the Folder page.
            controller.Retry();
            Assert.Equal(Page.Folder, model.Page);

            picked = second.Folder;
            // The second game is added at index 1 and becomes the selection.
            controller.Browse();
            Assert.Equal(2, model.Games.Count);
            Assert.Equal(1, model.Selected);
            // Selecting 0 and then 1 leaves 1 selected, so Use acts on the second game.
            controller.Select(0);
            controller.Select(1);
            controller.Use();
            // Use remembers the chosen folder, goes back to Welcome and builds the seven-part plan
            // for that game.
            Assert.Equal(Page.Welcome, model.Page);
            Assert.Equal(second.Folder, Games.Remembered());
            Assert.Equal(7, model.Parts.Count);
        }

        [Fact]
        public void FailedDownloadEndsOnTheErrorPageWithItsLink()
        {
            // The download base points at a local port where nothing should answer, so the hook's
            // page cannot be fetched.
            Environment.SetEnvironmentVariable("RUGR_DOWNLOADS", "http://127.0.0.1:9");
            var model = new Model();
            model.Games.Add(Game(Repo.Temp("game")));
            var controller = Start(model, new Payload());
            model.Parts = Controller.Plan(model.Game, new Payload());
            // Only the hook is needed, so the install fails at its download.
            foreach (Part part in model.Parts) part.Needed = part.Key == "hook";
            controller.Install();
            // Running is the background install. The page may change after it ends, so the loop
            // then polls for up to 100 × 50 ms = 5 s.
            controller.Running.Wait(30000);
            for (int i = 0; i < 100 && model.Page == Page.Working; i++) Thread.Sleep(50);

            Assert.Equal(Page.Error, model.Page);
            Assert.StartsWith("Couldn't reach Script Hook V's page", model.Error);
            // The link on the error page is the hook's own page, not the RUGR_DOWNLOADS base.
            Assert.Equal("http://www.dev-c.com/gtav/scripthookv/", model.ErrorUrl);
            Assert.Equal(PartState.Failed, model.Parts.Single(p => p.Key == "hook").State);
        }

        [Fact]
        public void InstallPutsEveryPartInPlaceAndRemoveTakesRugrOut()
        {
            // Reading Value builds the download files and starts the server the first time.
            Environment.SetEnvironmentVariable("RUGR_DOWNLOADS", Downloads.Value);
            // Microsoft's runtimes are not there yet: their stand-in installers run.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64", false);
            // The second argument is false, so deleting a key that is absent does not throw.
            // Either way, both runtime parts are needed.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}", false);
            var model = new Model();
            model.Games.Add(Game(Repo.Temp("game")));
            GameCopy game = model.Game;
            string settings = Deps.SettingsFile(game);
            Directory.CreateDirectory(Path.GetDirectoryName(settings));
            // With Windowed set to 0, the display part has to run; afterwards it reports "Turned
            // on".
            File.WriteAllText(settings, "<Settings><graphics><Windowed value=\"0\" /></graphics></Settings>");
            try
            {
                // Payload.Load gives the real payload, whose version is 0.1.0.
                var controller = Start(model, Payload.Load());
                // Use builds the plan for the selected game before Install runs it.
                controller.Use();
                controller.Install();
                Finish(controller, model);
                // model.Error is used as the failure message, so a failed install shows its
                // reason.
                Assert.True(Page.Done == model.Page, model.Error);
                Assert.All(model.Parts, p => Assert.Equal(PartState.Done, p.State));
                Assert.Equal("Installed 3889.0", model.Parts.Single(p => p.Key == "hook").Detail);
                Assert.Equal("Turned on", model.Parts.Single(p => p.Key == "display").Detail);
                // Progress reaches 1 once every part is done.
                Assert.Equal(1f, model.Progress);
                foreach (string file in new[] { @"scripts\PumpV.dll", @"scripts\PumpV\pumpv-companion.exe", @"PumpPhone\phone.html", @"scripts\iFruitJailbreak.dll", "ScriptHookV.dll", "dinput8.dll", "ScriptHookVDotNet3.dll" })
                    Assert.True(File.Exists(Path.Combine(game.Folder, file)), file);
                Assert.Equal("0.1.0", Install.InstalledVersion(game.Folder));
                // The controller updates the GameCopy after the install; nothing re-inspects the
                // folder.
                Assert.Equal("0.1.0", game.RugrVersion);
                // Right after the install, a fresh plan finds nothing to do.
                Assert.All(Controller.Plan(game, Payload.Load()), p => Assert.False(p.Needed, p.Key));
                // Installing again runs only the display part; the record of RUGR's files stays.
                Install.Run(game, Payload.Load(), Controller.Plan(game, Payload.Load()), new Reports());

                // The first AskRemove only asks for confirmation; the second starts the removal.
                controller.AskRemove();
                Assert.Equal(Page.ConfirmRemove, model.Page);
                controller.AskRemove();
                Finish(controller, model);
                Assert.Equal(Page.Done, model.Page);
                // After removal, RugrVersion is null, and RUGR's files and manifest are gone.
                Assert.Null(game.RugrVersion);
                Assert.False(File.Exists(Path.Combine(game.Folder, @"scripts\PumpV.dll")));
                Assert.False(File.Exists(Path.Combine(game.Folder, @"PumpPhone\phone.html")));
                Assert.False(File.Exists(Path.Combine(game.Folder, Install.Manifest)));
                // Removal leaves the game's executable and the hook in place.
                Assert.True(File.Exists(game.Exe));
                Assert.True(File.Exists(Path.Combine(game.Folder, "ScriptHookV.dll")));
            }
            finally
            {
                File.Delete(settings);
            }
        }

        [Fact]
        public void ReleaseCopyKeepsKeptFilesDropsOldOnesAndRefusesDamage()
        {
            GameCopy game = Game(Repo.Temp("game"));
            // A user's PumpV.ini that must survive the copy.
            File.WriteAllText(Path.Combine(game.Folder, @"scripts\PumpV.ini"), "mine");
            File.WriteAllText(Path.Combine(game.Folder, @"scripts\old.dll"), "old");
            Directory.CreateDirectory(Path.Combine(game.Folder, @"scripts\PumpV"));
            // An older manifest that lists scripts\old.dll among RUGR's files; inside the JSON
            // string the backslash is escaped twice.
            File.WriteAllText(Path.Combine(game.Folder, Install.Manifest), "{\"version\":\"0.0.9\",\"files\":[\"scripts\\\\old.dll\"]}");
            // A plan with only the rugr part, so Run copies RUGR's release and nothing else.
            var rugr = new List<Part> { new Part { Key = "rugr", Needed = true } };

            // The kept ini keeps its text, and old.dll, listed by the previous manifest, is
            // deleted.
            Install.Run(game, Payload.Load(), rugr, new Reports());
            Assert.Equal("mine", File.ReadAllText(Path.Combine(game.Folder, @"scripts\PumpV.ini")));
            Assert.False(File.Exists(Path.Combine(game.Folder, @"scripts\old.dll")));

            Payload damaged = Payload.Load();
            // One file's recorded hash is changed, so its content no longer matches.
            damaged.Files.Single(f => f.Path == "scripts/PumpV.dll").Sha256 = new string('0', 64);
            File.WriteAllText(Path.Combine(game.Folder, @"scripts\PumpV.dll"), "working");
            // Run must throw InvalidDataException and leave the PumpV.dll already in place
            // unchanged.
            Assert.Throws<InvalidDataException>(() => Install.Run(game, damaged, rugr, new Reports()));
            Assert.Equal("working", File.ReadAllText(Path.Combine(game.Folder, @"scripts\PumpV.dll")));
        }

        [Fact]
        public void RunningGameStopsTheInstallOnItsPage()
        {
            var model = new Model();
            model.Games.Add(Game(Repo.Temp("game")));
            model.Parts = new List<Part> { new Part { Key = "rugr", Needed = true } };
            string game = Path.Combine(Repo.Temp("running"), "GTA5");
            // The copy is named GTA5, so the running process carries that name while the install
            // is tried.
            File.Copy("/bin/sleep", game);
            // The argument 30 keeps the process alive for 30 seconds, long enough for the install
            // attempt.
            using (var running = System.Diagnostics.Process.Start(game, "30"))
            {
                var controller = Start(model, Payload.Load());
                controller.Install();
                Finish(controller, model);
                // Killed only after the controller has reached its page.
                running.Kill();
            }
            // The install stops on the Error page with its advice, and the rugr part is not
            // copied.
            Assert.Equal(Page.Error, model.Page);
            Assert.Equal("GTA V is still running. Close it, then press Try again.", model.Error);
        }

        [Fact]
        public void HookBehindTheGameIsAWarningWithAdvice()
        {
            Environment.SetEnvironmentVariable("RUGR_DOWNLOADS", Downloads.Value);
            string folder = Repo.Temp("game");
            // The game's build, 4000, is newer than the hook the downloads serve, 3889.
            LibraryTests.Compile(Path.Combine(folder, "GTA5.exe"), "[assembly: System.Reflection.AssemblyFileVersion(\"1.0.4000.0\")] class Game { static void Main() { } }");
            var reports = new Reports();
            // Run returns the advice strings, and reports collects each part's detail.
            List<string> advice = Install.Run(Games.Inspect(folder, "Steam"), Payload.Load(), new List<Part> { new Part { Key = "hook", Needed = true } }, reports);
            // The hook is still installed; its detail only notes that it is a step behind.
            Assert.Equal("Installed 3889.0, a step behind the game", reports.Details["hook"]);
            Assert.Contains(advice, a => a.StartsWith("Script Hook V doesn't support GTA V 1.0.4000.0 yet"));
        }

        /// <summary>The controller on a thread without the test runner's synchronization context, whose
        /// posts may run out of order; a window's context runs them in order, as reports then do here.</summary>
        static Controller Start(Model model, Payload payload)
        {
            SynchronizationContext.SetSynchronizationContext(null);
            return new Controller(model, payload);
        }

        static void Finish(Controller controller, Model model)
        {
            // Waits up to 60 s for the background work, then polls for up to 100 × 50 ms = 5 s for
            // the page to leave Working.
            controller.Running.Wait(60000);
            for (int i = 0; i < 100 && model.Page == Page.Working; i++) Thread.Sleep(50);
        }

        /// <summary>The stand-in download sources (stubs/downloads/make.sh), served on 127.0.0.1 for this run.</summary>
        static readonly Lazy<string> Downloads = new Lazy<string>(() =>
        {
            // make.sh fills this folder with the files the server will serve.
            string dir = Repo.Temp("downloads");
            System.Diagnostics.Process.Start("bash", "\"" + Path.Combine(Repo.Root, "stubs", "downloads", "make.sh") + "\" \"" + dir + "\"").WaitForExit();
            // Port 0 asks the system for a free port. The probe is stopped at once so that the
            // HTTP server can bind that port.
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Python's http.server serves the folder on the loopback address only.
            var server = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3", "-m http.server " + port + " --bind 127.0.0.1 -d \"" + dir + "\"")
                { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            // The server is killed when the test process exits; a server that has already exited
            // is ignored.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { server.Kill(); } catch (Exception) { } };
            // Polls up to 50 × 100 ms = 5 s until the hook's page answers, so the tests start only
            // once the server is up.
            for (int i = 0; i < 50; i++)
            {
                try { using (var web = new System.Net.WebClient()) web.DownloadString("http://127.0.0.1:" + port + "/www.dev-c.com/gtav/scripthookv/"); break; }
                catch (System.Net.WebException) { Thread.Sleep(100); }
            }
            return "http://127.0.0.1:" + port;
        });

        /// <summary>
        /// Keeps each part's latest detail, keyed by the part's Key, and ignores progress.
        /// </summary>
        sealed class Reports : IReport
        {
            public readonly Dictionary<string, string> Details = new Dictionary<string, string>();
            public void Progress(float fraction, string text) { }
            public void Part(Part part, PartState state, string detail) { Details[part.Key] = detail; }
        }

        /// <summary>A stand-in game folder: GTA5.exe carrying the file version 1.0.3889.0.</summary>
        internal static GameCopy Game(string folder)
        {
            // The compiled executable carries only the file version 1.0.3889.0, which is what
            // Inspect reads as the game's version.
            LibraryTests.Compile(Path.Combine(folder, "GTA5.exe"), "[assembly: System.Reflection.AssemblyFileVersion(\"1.0.3889.0\")] class Game { static void Main() { } }");
            return Games.Inspect(folder, "Steam");
        }

        /// <summary>
        /// Last holds the name of the most recent action, with the index or URL added; the button
        /// test compares it against its table.
        /// </summary>
        sealed class Recorder : IActions
        {
            public string Last;
            public void Install() { Last = "Install"; }
            public void Change() { Last = "Change"; }
            public void Use() { Last = "Use"; }
            public void Back() { Last = "Back"; }
            public void Select(int index) { Last = "Select " + index; }
            public void Browse() { Last = "Browse"; }
            public void AskRemove() { Last = "AskRemove"; }
            public void Retry() { Last = "Retry"; }
            public void Open(string url) { Last = "Open " + url; }
            public void Close() { Last = "Close"; }
            public void Minimize() { Last = "Minimize"; }
        }
    }
}
