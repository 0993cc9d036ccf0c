/*
 * Renders the setup window's screens from a fixed, made-up model and saves each one as a PNG in a
 * folder, without running any install step. Run builds one Model with a single game copy and the
 * part list from Plan, then changes that same model before each call to Save. The order of the
 * screens matters, because later shots keep every field set for earlier ones. Save draws the view
 * onto an offscreen bitmap, then copies it through a rounded-corner path onto a transparent
 * bitmap. NoActions lets the View be built while every button it wires up does nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace RugrSetup
{
    // Shows each screen without running any installation step.
    // The screenshots are saved as PNGs.
    internal static class Capture
    {
        public static int Run(string dir, float scale)
        {
            // CreateDirectory also makes missing parent folders and does nothing if the folder
            // exists, so a second run overwrites the same file names.
            Directory.CreateDirectory(dir);

            // These fallbacks stay if Payload.Load throws; an empty iFruit version from the
            // payload also keeps the fallback.
            string version = "0.1.0";
            string ifruit = "6.0";
            try
            {
                Payload check = Payload.Load();
                version = check.Version;
                if (check.IFruitVersion.Length > 0)
                {
                    ifruit = check.IFruitVersion;
                }
            }
            catch (Exception)
            {
                // the version numbers don't matter for the screenshots
            }

            // A fixed game copy lets the screens show a found game without searching the disk.
            GameCopy game = new GameCopy
            {
                Folder = @"C:\Program Files (x86)\Steam\steamapps\common\Grand Theft Auto V",
                Store = "Steam",
                Version = new Version(1, 0, 3889, 0),
            };

            // Selected = 0 points at the only game, which is added on the next line.
            Model model = new Model { Version = version, Selected = 0 };
            model.Games.Add(game);

            using (Ui ui = new Ui(scale))
            {
                // The view keeps this model, so each change below shows in the next saved shot.
                View view = new View(ui, model, new NoActions());

                // the first screen
                model.Page = Page.Welcome;
                // The part list is built once; the Set calls below change these same Part objects
                // in place.
                model.Parts = Plan(ifruit, version);
                Save(view, dir, "1-welcome");

                // the middle of the install
                model.Page = Page.Working;
                model.Job = Job.Install;
                model.Progress = 0.58F;
                model.Shimmer = 0.55F;
                model.ProgressText = "Installing iFruit Jailbreak";
                // Parts not named here keep the state Plan gave them, so the last two rows still
                // show their planned text.
                Set(model.Parts, "hook", PartState.Done, "Installed 3889.0");
                Set(model.Parts, "dotnet", PartState.Done, "Installed 1.1.0.6");
                Set(model.Parts, "ifruit", PartState.Working, "Installing");
                Save(view, dir, "2-installing");

                // done
                model.Page = Page.Done;
                model.Notes = new List<string> { "Mods are for story mode only. With Script Hook V in, GTA Online won't start; to play online, take its files and args.txt out of your game folder." };
                Save(view, dir, "3-ready");

                // choosing a different folder
                model.Page = Page.Folder;
                // The folder screen still carries the install job, progress and notes set for the
                // earlier shots.
                Save(view, dir, "4-change");
            }

            return 0;
        }

        /// <summary>
        /// Returns a new list of five parts in display order, each marked needed with a plan text,
        /// not already installed, and with State left at its default.
        /// </summary>
        internal static List<Part> Plan(string ifruit, string version)
        {
            return new List<Part>
            {
                new Part { Key = "hook", Name = "Script Hook V", Credit = "by Jordan Sample", Needed = true, Plan = "Will install" },
                new Part { Key = "dotnet", Name = "ScriptHookVDotNet", Credit = "by devone, devtwo & devthree", Needed = true, Plan = "Will install" },
                new Part { Key = "ifruit", Name = "iFruit Jailbreak", Credit = "by modmaker42", Needed = true, Plan = "Will install" },
                new Part { Key = "rugr", Name = "RUGR", Credit = "by BELSAVEX", Needed = true, Plan = "Will install" },
                new Part { Key = "display", Name = "Borderless mode", Credit = "so RUGR's phone can sit over the game", Needed = true, Plan = "Will turn on" },
            };
        }

        /// <summary>
        /// Changes every part whose key matches; an unknown key changes nothing.
        /// </summary>
        private static void Set(List<Part> parts, string key, PartState state, string detail)
        {
            foreach (Part part in parts)
            {
                if (part.Key == key)
                {
                    part.State = state;
                    part.Detail = detail;
                }
            }
        }

        private static void Save(View view, string dir, string name)
        {
            // Pixel size is the view size times the UI scale, rounded; for example, a 400-wide
            // view at scale 1.25 gives 500 pixels.
            int width = (int)Math.Round(View.Width * view.Ui.S);
            int height = (int)Math.Round(View.Height * view.Ui.S);

            using (Bitmap drawn = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            using (Bitmap output = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                using (Graphics graphics = Graphics.FromImage(drawn))
                {
                    view.Draw(graphics);
                }

                // The texture brush starts at the origin and matches the bitmap's size, so filling
                // the path copies drawn pixels one to one, but only inside the rounded rectangle.
                using (Graphics graphics = Graphics.FromImage(output))
                using (TextureBrush brush = new TextureBrush(drawn))
                using (System.Drawing.Drawing2D.GraphicsPath path =
                    Ui.Round(new RectangleF(0, 0, width, height), 9F * view.Ui.S))
                {
                    // The clear leaves the corners outside the path transparent, and anti-aliasing
                    // smooths the curved edges.
                    graphics.Clear(Color.Transparent);
                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    graphics.FillPath(brush, path);
                }

                // The name gets a .png extension, for example 1-welcome.png.
                output.Save(Path.Combine(dir, name + ".png"), ImageFormat.Png);
            }
        }

        // Every action does nothing; this program only takes pictures.
        private sealed class NoActions : IActions
        {
            public void Install() { }
            public void Change() { }
            public void Use() { }
            public void Back() { }
            public void Select(int index) { }
            public void Browse() { }
            public void AskRemove() { }
            public void Retry() { }
            public void Open(string url) { }
            public void Close() { }
            public void Minimize() { }
        }
    }
}
