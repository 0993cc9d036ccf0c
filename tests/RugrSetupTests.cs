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
        static RugrSetupTests()
        {
            // The registry and the remembered folder of this process stay in its own temporary folders.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Temp("registry"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Temp("local"));
        }

        [Fact]
        public void CaptureDrawsEveryScreenScaledWithSeeThroughCorners()
        {
            string dir = Temp("capture");
            Assert.Equal(0, RugrSetup.Capture.Run(dir, 1.5f));
            Assert.Equal(new[] { "1-welcome.png", "2-installing.png", "3-ready.png", "4-change.png" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
            foreach (string file in Directory.GetFiles(dir))
                using (var picture = new Bitmap(file))
                {
                    Assert.Equal(new Size(1350, 930), picture.Size);
                    Assert.Equal(0, picture.GetPixel(0, 0).A);
                    Assert.Equal(255, picture.GetPixel(675, 465).A);
                }
        }

        [Fact]
        public void PlanFollowsWhatTheFolderHolds()
        {
            var payload = new Payload { Version = "1.2.0", IFruitVersion = "6.0.0.0" };
            GameCopy game = Game(Temp("game"));
            Assert.Equal(new Version(1, 0, 3889, 0), game.Version);
            List<Part> plan = Controller.Plan(game, payload);
            Assert.Equal(new[] { "vc", "webview", "hook", "dotnet", "ifruit", "rugr", "display" }, plan.Select(p => p.Key));
            Assert.All(plan, p => Assert.True(p.Needed, p.Key));
            Assert.Equal("Will turn on", plan.Last().Plan);

            // Everything current.
            using (RegistryKey vc = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64")) vc.SetValue("Installed", 1);
            using (RegistryKey web = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}")) web.SetValue("pv", "120.0.1.0");
            LibraryTests.Compile(Path.Combine(game.Folder, "ScriptHookV.dll"), "[assembly: System.Reflection.AssemblyFileVersion(\"1.0.3889.0\")]");
            File.WriteAllText(Path.Combine(game.Folder, "ScriptHookVDotNet3.dll"), "");
            LibraryTests.Compile(Path.Combine(game.Folder, @"scripts\iFruitJailbreak.dll"), "[assembly: System.Reflection.AssemblyFileVersion(\"6.0.0.0\")]");
            Directory.CreateDirectory(Path.Combine(game.Folder, @"scripts\PumpV"));
            File.WriteAllText(Path.Combine(game.Folder, Install.Manifest), "{\"version\":\"1.2.0\"}");
            string settings = Deps.SettingsFile(game);
            Directory.CreateDirectory(Path.GetDirectoryName(settings));
            File.WriteAllText(settings, "<Settings><graphics><Windowed value=\"2\" /></graphics></Settings>");
            try
            {
                plan = Controller.Plan(Games.Inspect(game.Folder, "Steam"), payload);
                Assert.All(plan, p => Assert.False(p.Needed, p.Key));
                Assert.Equal("Installed 3889.0", plan.Single(p => p.Key == "hook").Plan);
                Assert.Equal("Already on", plan.Last().Plan);

                // An older RUGR is planned for an update; so is a hook behind the game.
                File.WriteAllText(Path.Combine(game.Folder, Install.Manifest), "{\"version\":\"1.1.0\"}");
                LibraryTests.Compile(Path.Combine(game.Folder, "ScriptHookV.dll"), "[assembly: System.Reflection.AssemblyFileVersion(\"1.0.3411.0\")]");
                plan = Controller.Plan(Games.Inspect(game.Folder, "Steam"), payload);
                Assert.Equal("Will update to 1.2.0", plan.Single(p => p.Key == "rugr").Plan);
                Assert.Equal(new[] { "hook", "rugr" }, plan.Where(p => p.Needed).Select(p => p.Key));
            }
            finally
            {
                File.Delete(settings);
            }
        }

        [Fact]
        public void EachButtonReachesItsAction()
        {
            var model = new Model { Page = Page.Welcome };
            model.Games.Add(new GameCopy { Folder = "/games/one", Store = "Steam", RugrVersion = "1.0.0" });
            var actions = new Recorder();
            using (var ui = new Ui(1.5f))
            {
                var view = new View(ui, model, actions);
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
                model.ErrorUrl = "https://example.org/help";
                model.ErrorLink = "Get help";
                foreach (var page in clicks)
                {
                    model.Page = page.Key;
                    foreach (var click in page.Value)
                    {
                        using (var bitmap = new Bitmap(1350, 930))
                        using (Graphics g = Graphics.FromImage(bitmap)) view.Draw(g);
                        Assert.True(view.Click(new PointF(click.Value.X * 1.5f, click.Value.Y * 1.5f)), page.Key + " " + click.Key);
                        Assert.Equal(click.Key, actions.Last);
                    }
                }
                Assert.False(view.Click(new PointF(400 * 1.5f, 440 * 1.5f)));
            }
        }

        [Fact]
        public void FolderPageTakesAnotherGameOrSaysThereIsNone()
        {
            GameCopy first = Game(Temp("first")), second = Game(Temp("second"));
            string empty = Temp("empty");
            var model = new Model();
            model.Games.Add(first);
            var controller = new Controller(model, new Payload());
            string picked = empty;
            controller.PickFolder = () => picked;

            controller.Change();
            Assert.Equal(Page.Folder, model.Page);
            controller.Browse();
            Assert.Equal(Page.Error, model.Page);
            Assert.Contains("There's no GTA V in " + empty, model.Error);
            controller.Retry();
            Assert.Equal(Page.Folder, model.Page);

            picked = second.Folder;
            controller.Browse();
            Assert.Equal(2, model.Games.Count);
            Assert.Equal(1, model.Selected);
            controller.Select(0);
            controller.Select(1);
            controller.Use();
            Assert.Equal(Page.Welcome, model.Page);
            Assert.Equal(second.Folder, Games.Remembered());
            Assert.Equal(7, model.Parts.Count);
        }

        [Fact]
        public void FailedDownloadEndsOnTheErrorPageWithItsLink()
        {
            Environment.SetEnvironmentVariable("RUGR_DOWNLOADS", "http://127.0.0.1:9");
            var model = new Model();
            model.Games.Add(Game(Temp("game")));
            var controller = new Controller(model, new Payload());
            model.Parts = Controller.Plan(model.Game, new Payload());
            foreach (Part part in model.Parts) part.Needed = part.Key == "hook";
            controller.Install();
            controller.Running.Wait(30000);
            for (int i = 0; i < 100 && model.Page == Page.Working; i++) Thread.Sleep(50);

            Assert.Equal(Page.Error, model.Page);
            Assert.StartsWith("Couldn't reach Script Hook V's page", model.Error);
            Assert.Equal("http://www.dev-c.com/gtav/scripthookv/", model.ErrorUrl);
            Assert.Equal(PartState.Failed, model.Parts.Single(p => p.Key == "hook").State);
        }

        /// <summary>A stand-in game folder: GTA5.exe carrying the file version 1.0.3889.0.</summary>
        internal static GameCopy Game(string folder)
        {
            LibraryTests.Compile(Path.Combine(folder, "GTA5.exe"), "[assembly: System.Reflection.AssemblyFileVersion(\"1.0.3889.0\")] class Game { static void Main() { } }");
            return Games.Inspect(folder, "Steam");
        }

        internal static string Temp(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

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
