/*
 * Installs and removes RUGR and the parts it depends on in a game folder. Run first calls Prepare
 * (the game must be closed, RUGR's processes are killed, the folder must be writable), then works
 * through the chosen parts in list order. Each part reports its state and moves its weighted slice
 * of one progress bar, and a temp staging folder is handed to the Deps calls and deleted
 * afterwards. RUGR's own files come out of the embedded payload zip through a temp file, a SHA-256
 * check and a replace. After that, install.json records the file and mod lists, so a later run can
 * delete files a release dropped and Remove knows what to take out. Deletes and moves go through
 * Retry, because a closed process may still hold a file for a moment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace RugrSetup
{
    /// <summary>An install that can be left alone: it keeps its place and says what's missing.</summary>
    static class Install
    {
        /// <summary>
        /// Relative to the game folder. It is left out of every delete list so that it is handled
        /// last.
        /// </summary>
        public const string Manifest = @"scripts\PumpV\install.json";
        /// <summary>
        /// Remove deletes this folder as a whole; it appears in neither KnownFiles nor the
        /// manifest.
        /// </summary>
        const string PhoneFolder = "PumpPhone";

        /// <summary>What this folder says is installed. Empty for a package that didn't record a version.</summary>
        public static string InstalledVersion(string folder)
        {
            try
            {
                var path = Path.Combine(folder, Manifest);
                if (File.Exists(path))
                {
                    var js = new JavaScriptSerializer();
                    object value;
                    if (js.Deserialize<Dictionary<string, object>>(File.ReadAllText(path)).TryGetValue("version", out value))
                    {
                        var v = value as string;
                        if (v != null) return v;
                    }
                }
                // Three outcomes: the manifest's version string; "" when there's no usable version
                // but the DLL exists; null when neither is found or reading failed, meaning not
                // installed. A manifest whose version isn't a string falls through to the DLL
                // check.
                return File.Exists(Path.Combine(folder, @"scripts\PumpV.dll")) ? "" : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// RUGR's files from installs without a manifest; Remove adds them to whatever the manifest
        /// lists.
        /// </summary>
        static readonly string[] KnownFiles = { @"scripts\PumpV.dll", @"scripts\PumpV.ini", @"scripts\PumpV\pumpv-companion.exe", @"scripts\PumpV\logo.png", Manifest };
        /// <summary>
        /// If any of these is running, Prepare refuses with GameRunning; processes named in
        /// RugrProcesses are killed instead.
        /// </summary>
        static readonly string[] GameProcesses = { "GTA5", "GTA5_Enhanced", "GTA5_BE", "PlayGTAV" };
        static readonly string[] RugrProcesses = { "PumpPhone", "pumpv-companion" };

        // What each part is worth, as a share of the whole job, so the bar moves as things finish.
        static readonly Dictionary<string, float> Weights = new Dictionary<string, float>
        {
            ["vc"] = 24, ["webview"] = 24, ["hook"] = 14, ["dotnet"] = 14, ["ifruit"] = 3, ["rugr"] = 30, ["display"] = 2,
        };

        /// <summary>
        /// Thrown by Prepare when writing into the game folder is refused, and carries no message
        /// of its own.
        /// </summary>
        public sealed class NeedsPermission : Exception { }

        public sealed class GameRunning : Exception
        {
            public GameRunning() : base("GTA V is still running. Close it, then press Try again.") { }
        }

        /// <summary>Fetches, unpacks and installs the parts that are missing. Safe to run again
        /// from wherever the last attempt stopped. Returns what's still left to do by hand.</summary>
        public static List<string> Run(GameCopy game, Payload payload, List<Part> parts, IReport report)
        {
            var advice = new List<string>();

            report.Progress(0.01f, "Closing RUGR if it's open");
            // Runs before the staging folder is made or any part starts, so a running game or a
            // read-only folder stops the job before any work.
            Prepare(game.Folder);

            // The display part always runs, even when not marked Needed, so the screen setting is
            // checked on every install.
            var work = parts.Where(p => p.Needed || p.Key == "display").ToList();
            // Unknown keys weigh 5. For example, with only rugr and display the total is 32: rugr
            // fills 0 to 30 and display fills 30 to 32. The floor of 1 avoids dividing by zero on
            // an empty list.
            var total = Math.Max(1f, work.Sum(p => { float w; return Weights.TryGetValue(p.Key, out w) ? w : 5f; }));
            float done = 0;

            // A new temp folder for each run, named with the first 8 hex digits of a GUID.
            var staging = Path.Combine(Path.GetTempPath(), "RUGR-Setup-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(staging);
            // The hook, dotnet and ifruit installers add to this list, and it ends up in the
            // manifest.
            var mods = new List<string>();
            // Stays null unless the rugr part runs.
            List<string> written = null;
            try
            {
                foreach (var p in work)
                {
                    float weight;
                    float start = done;
                    float w = Weights.TryGetValue(p.Key, out weight) ? weight : 5f;
                    Action<float, string> step = delegate(float f, string text)
                    {
                        // Maps a part's own 0 to 1 fraction onto the whole bar, with the fraction
                        // clamped: with total 32, rugr at f = 0.5 gives 0.02 + 0.96 × 15 / 32 =
                        // 0.47. The parts always stay between 0.02 and 0.98, leaving 0.99 and 1
                        // for the end.
                        report.Progress(0.02f + 0.96f * (start + w * Math.Max(0f, Math.Min(1f, f))) / total, text);
                    };
                    report.Part(p, PartState.Working, Working(p));
                    try
                    {
                        switch (p.Key)
                        {
                            case "vc":
                                // A true result adds restart advice; the part is marked Done
                                // either way.
                                if (Deps.InstallVcRuntime(staging, (f, t) => step(f, t)))
                                    advice.Add("Restart Windows before you play, so Microsoft's Visual C++ runtime finishes installing.");
                                report.Part(p, PartState.Done, "Installed");
                                break;
                            case "webview":
                                // A false result is only a warning, so the remaining parts still
                                // run.
                                if (Deps.InstallWebView(staging, (f, t) => step(f, t)))
                                    report.Part(p, PartState.Done, "Installed");
                                else
                                {
                                    report.Part(p, PartState.Warning, "Didn't install");
                                    advice.Add("WebView2 didn't install, so RUGR shows on the game's own phone screen. Get WebView2 from Microsoft and run this setup again for RUGR's full phone.");
                                }
                                break;
                            case "hook":
                                // The fetch fills 0 to 0.85 of the part's slice and the install
                                // step shows at 0.9. Supports then decides between Done and a
                                // Warning with advice naming game.Version.
                                var hook = Deps.FetchHook(staging, (f, t) => step(f * 0.85f, t));
                                step(0.9f, "Installing Script Hook V");
                                var gotHook = Deps.InstallHook(game, hook, mods);
                                if (Deps.Supports(gotHook, game))
                                    report.Part(p, PartState.Done, "Installed " + Deps.HookName(gotHook));
                                else
                                {
                                    report.Part(p, PartState.Warning, "Installed " + Deps.HookName(gotHook) + ", a step behind the game");
                                    advice.Add(string.Format("Script Hook V doesn't support GTA V {0} yet, so mods won't load until it does. It's usually updated within days of a game update: run this setup again then.", game.Version));
                                }
                                break;
                            case "dotnet":
                                var dn = Deps.FetchDotNet(staging, (f, t) => step(f * 0.85f, t));
                                step(0.9f, "Installing ScriptHookVDotNet");
                                Deps.InstallDotNet(game, dn.Item1, mods);
                                // An empty version label gives a plain "Installed".
                                report.Part(p, PartState.Done, dn.Item2.Length > 0 ? "Installed " + dn.Item2 : "Installed");
                                break;
                            case "ifruit":
                                step(0.3f, "Installing iFruit Jailbreak");
                                Deps.InstallIFruit(game, payload, mods);
                                report.Part(p, PartState.Done, "Installed " + payload.IFruitVersion);
                                break;
                            case "rugr":
                                written = CopyRugr(game.Folder, payload, (f, t) => step(f, t));
                                report.Part(p, PartState.Done, "Installed " + payload.Version);
                                break;
                            case "display":
                                int mode;
                                try { mode = Deps.SetBorderless(game); } catch (Exception) { mode = 0; }
                                // Any mode of 1 or more is accepted. When the part was Needed the
                                // label is "Turned on"; otherwise 2 shows "Already on" and 1 shows
                                // "Windowed, fine". Mode 0, including a thrown exception, asks the
                                // user to change the setting in the game.
                                if (mode >= 1)
                                    report.Part(p, PartState.Done, p.Needed ? "Turned on" : (mode == 2 ? "Already on" : "Windowed, fine"));
                                else
                                {
                                    report.Part(p, PartState.Warning, "Set it in the game");
                                    advice.Add("In the game, set Settings > Graphics > Screen Type to Borderless, so RUGR's phone can sit over the game.");
                                }
                                break;
                        }
                    }
                    catch (Exception)
                    {
                        // The part is marked Failed and the exception is passed on, so later parts
                        // don't run and no manifest is written. The finally block below still
                        // removes the staging folder.
                        report.Part(p, PartState.Failed, "Stopped here");
                        throw;
                    }
                    // Progress moves past a part's weight only after the part succeeds.
                    done += w;
                }
            }
            finally
            {
                // A staging folder that can't be deleted is left behind without error.
                try { Directory.Delete(staging, true); } catch (Exception) { }
            }

            report.Progress(0.99f, "Checking every file");
            // The manifest is written only after every part succeeds; when the rugr part didn't
            // run, the files the last install recorded stay recorded.
            WriteManifest(game.Folder, payload.Version, written ?? ManifestFiles(game.Folder), mods);
            // The story-mode note is added only when there are fewer than two other pieces of
            // advice.
            if (advice.Count < 2)
                advice.Add("Mods are for story mode only. With Script Hook V in, GTA Online won't start; to play online, take its files and args.txt out of your game folder.");
            report.Progress(1f, "Done");
            return advice;
        }

        /// <summary>
        /// The status shown beside each part while it runs.
        /// </summary>
        static string Working(Part p)
        {
            switch (p.Key)
            {
                case "vc": case "webview": return "Getting it from Microsoft";
                case "hook": return "Getting it from dev-c.com";
                case "dotnet": return "Getting it from GitHub";
                case "display": return "Checking the game's settings";
                default: return "Installing";
            }
        }

        /// <summary>Copies RUGR out of the setup, file by file, checking each one as it goes.</summary>
        static List<string> CopyRugr(string folder, Payload payload, Action<float, string> progress)
        {
            // Progress is counted in bytes against the release's total size: copying fills 0 to
            // 0.9 and checking shows 0.95. The floor of 1 guards an empty file list.
            var total = Math.Max(1L, payload.Files.Sum(f => f.Size));
            long done = 0;
            var written = new List<string>();
            using (var stream = Payload.Open())
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                foreach (var f in payload.Files)
                {
                    var rel = f.Path.Replace('/', '\\');
                    var target = Path.Combine(folder, rel);
                    progress(0.9f * done / total, rel);
                    // Every file is recorded, including skipped Keep files, so the manifest lists
                    // them and a later sweep never treats them as stale.
                    written.Add(rel);

                    // An existing Keep file is left untouched and not hashed; its size still
                    // counts toward progress.
                    if (f.Keep && File.Exists(target)) { done += f.Size; continue; }

                    // Zip entries sit under files/ with forward slashes; a missing entry means the
                    // zip doesn't match its own release.json.
                    var entry = zip.GetEntry("files/" + f.Path);
                    if (entry == null) throw new InvalidDataException("This setup is damaged. Download RUGR Setup again.");

                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Unpacks to a side file so an interrupted or failed copy never leaves a
                    // half-written target; Replace swaps it in only after the hash matches.
                    var temp = target + ".rugr-new";
                    using (var from = entry.Open())
                    using (var to = File.Create(temp))
                    using (var hash = SHA256.Create())
                    {
                        var buffer = new byte[65536];
                        // Reports about every 2,000,000 bytes instead of on every 64 KB block.
                        long ticker = done, n;
                        while ((n = from.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            to.Write(buffer, 0, (int)n);
                            hash.TransformBlock(buffer, 0, (int)n, null, 0);
                            done += n;
                            if (done - ticker > 2000000) { ticker = done; progress(0.9f * done / total, rel); }
                        }
                        hash.TransformFinalBlock(new byte[0], 0, 0);
                        // Compared case-insensitively with the release's hex digest. On a
                        // mismatch, the stream is closed before the delete because the open handle
                        // would block it.
                        if (!string.Equals(Hex(hash.Hash), f.Sha256, StringComparison.OrdinalIgnoreCase))
                        {
                            to.Close();
                            File.Delete(temp);
                            throw new InvalidDataException(rel + " didn't unpack correctly. Download RUGR Setup again.");
                        }
                    }
                    Replace(temp, target);
                }
            }

            progress(0.95f, "Checking RUGR's files");
            // A second pass after copying: every file must exist, and every file except Keep ones
            // must be exactly its listed size, since an existing Keep file was left as it was
            // found.
            foreach (var f in payload.Files)
            {
                var path = Path.Combine(folder, f.Path.Replace('/', '\\'));
                if (!File.Exists(path)) throw new IOException(f.Path + " is missing after installing. Try again.");
                if (!f.Keep && new FileInfo(path).Length != f.Size) throw new IOException(f.Path + " didn't copy fully. Try again.");
            }

            // Files an earlier install recorded that this release no longer ships are taken out.
            foreach (var rel in ManifestFiles(folder))
                if (!written.Contains(rel, StringComparer.OrdinalIgnoreCase) && !rel.Equals(Manifest, StringComparison.OrdinalIgnoreCase))
                    Delete(Path.Combine(folder, rel));
            // The previous manifest is still on disk here, because Run writes the new one only
            // after all parts finish; that order is what lets the sweep above see the old list.
            // This list becomes the new manifest's file list.
            return written;
        }

        /// <summary>
        /// Remove uses these parts by index, so their order must stay close, files, tidy.
        /// </summary>
        public static List<Part> RemoveParts()
        {
            return new List<Part>
            {
                new Part { Key = "close", Name = "Close RUGR if it's open" },
                new Part { Key = "files", Name = "Take RUGR's files out" },
                new Part { Key = "tidy", Name = "Tidy up" },
            };
        }

        public static void Remove(string folder, List<Part> parts, IReport report)
        {
            // parts must be the list from RemoveParts.
            report.Part(parts[0], PartState.Working, "");
            report.Progress(0.02f, "Closing RUGR if it's open");
            Prepare(folder);
            report.Part(parts[0], PartState.Done, "");

            report.Part(parts[1], PartState.Working, "");
            // The manifest is the record of what's ours; older installs didn't have one, so add the
            // known set.
            var owned = new HashSet<string>(ManifestFiles(folder), StringComparer.OrdinalIgnoreCase);
            foreach (var k in KnownFiles) owned.Add(k);
            // The manifest is kept out of the file loop and deleted in the tidy step, so if
            // removal stops partway, the record of what's left stays on disk.
            owned.Remove(Manifest);

            int n = 0;
            foreach (var rel in owned)
            {
                // Spreads 0.1 to 0.7 over the files; with 4 files it shows 0.1, 0.25, 0.4 and
                // 0.55.
                report.Progress(0.1f + 0.6f * n++ / owned.Count, rel);
                Delete(Path.Combine(folder, rel));
            }
            report.Progress(0.75f, PhoneFolder);
            var phone = Path.Combine(folder, PhoneFolder);
            // Deleted recursively, with retries for files that are still held.
            if (Directory.Exists(phone)) Retry(() => Directory.Delete(phone, true));
            report.Part(parts[1], PartState.Done, "");

            report.Part(parts[2], PartState.Working, "");
            report.Progress(0.9f, "Tidying up");
            Delete(Path.Combine(folder, Manifest));
            // Only take the folder we made if it's empty.
            var dir = Path.Combine(folder, @"scripts\PumpV");
            // Only scripts\PumpV is removed, and only when empty; the scripts folder itself stays.
            if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
            report.Part(parts[2], PartState.Done, "");
            report.Progress(1f, "Done");
        }

        static void Prepare(string folder)
        {
            // Checks for the game before killing anything, so a refusal leaves RUGR's processes
            // running.
            foreach (var name in GameProcesses)
                if (Process.GetProcessesByName(name).Length > 0) throw new GameRunning();
            foreach (var name in RugrProcesses)
                foreach (var p in Process.GetProcessesByName(name))
                using (p) { try { p.Kill(); p.WaitForExit(4000); } catch (Exception) { } }

            // Finding this out now beats finding it out after a hundred megabytes arrive.
            var probe = Path.Combine(folder, ".rugr-write-test");
            // Only UnauthorizedAccessException becomes NeedsPermission; any other I/O error passes
            // on unchanged.
            try { File.WriteAllText(probe, ""); File.Delete(probe); }
            catch (UnauthorizedAccessException) { throw new NeedsPermission(); }
        }

        /// <summary>
        /// Any read or parse error gives an empty list. Then CopyRugr deletes nothing as stale and
        /// Remove falls back to KnownFiles alone.
        /// </summary>
        static List<string> ManifestFiles(string folder)
        {
            var list = new List<string>();
            try
            {
                var path = Path.Combine(folder, Manifest);
                if (!File.Exists(path)) return list;
                var js = new JavaScriptSerializer();
                object files;
                if (js.Deserialize<Dictionary<string, object>>(File.ReadAllText(path)).TryGetValue("files", out files))
                {
                    var seq = files as System.Collections.IEnumerable;
                    if (seq != null)
                        foreach (var f in seq)
                        {
                            var s = f as string;
                            // Entries that aren't strings or fail IsSafe are dropped; slashes
                            // become backslashes to match the comparisons in CopyRugr and Remove.
                            if (s != null && IsSafe(s)) list.Add(s.Replace('/', '\\'));
                        }
                }
            }
            catch (Exception) { }
            return list;
        }

        static bool IsSafe(string path)
        {
            // Accepts only non-empty relative paths with no "." or ".." segment: "C:\x" and
            // "scripts\..\..\x" are both rejected.
            return path.Length > 0 && !Path.IsPathRooted(path) && !path.Split('\\', '/').Any(p => p == ".." || p == ".");
        }

        static void WriteManifest(string folder, string version, List<string> files, List<string> mods)
        {
            var path = Path.Combine(folder, Manifest);
            var doc = new Dictionary<string, object>
            {
                {"product", "RUGR"},
                {"version", version},
                {"installed", DateTime.UtcNow.ToString("o")},
                {"files", files},
                {"mods", mods.Union(OldMods(path), StringComparer.OrdinalIgnoreCase).ToList()},
            };
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(doc));
        }

        /// <summary>
        /// Parses with the same tolerance as ManifestFiles, but keeps the entries exactly as
        /// stored.
        /// </summary>
        static IEnumerable<string> OldMods(string manifest)
        {
            var list = new List<string>();
            try
            {
                if (!File.Exists(manifest)) return list;
                var js = new JavaScriptSerializer();
                object mods;
                if (js.Deserialize<Dictionary<string, object>>(File.ReadAllText(manifest)).TryGetValue("mods", out mods))
                {
                    var seq = mods as System.Collections.IEnumerable;
                    if (seq != null)
                        foreach (var m in seq) { var s = m as string; if (s != null && IsSafe(s)) list.Add(s); }
                }
            }
            catch (Exception) { }
            return list;
        }

        public static void Replace(string temp, string target)
        {
            Retry(() =>
            {
                // Clears attributes first because File.Delete fails on a read-only file. If a
                // retry comes after the delete has already succeeded, the target is gone and only
                // the move is tried again.
                if (File.Exists(target)) { File.SetAttributes(target, FileAttributes.Normal); File.Delete(target); }
                File.Move(temp, target);
            });
        }

        static void Delete(string path)
        {
            if (!File.Exists(path)) return;
            Retry(() => { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); });
        }

        /// <summary>Windows holds a file for a moment after its program closes, so give it a chance.</summary>
        static void Retry(Action action)
        {
            // IOException is retried up to 12 times and UnauthorizedAccessException up to 4,
            // sleeping 250 ms each time, which is about 3 s and 1 s. Both share one counter, and
            // the next failure after that passes on.
            for (int i = 0; ; i++)
            {
                try { action(); break; }
                catch (IOException) when (i < 12) { System.Threading.Thread.Sleep(250); }
                catch (UnauthorizedAccessException) when (i < 4) { System.Threading.Thread.Sleep(250); }
            }
        }

        public static string Sha256(byte[] data)
        {
            // Lowercase hex, the same form CopyRugr compares against.
            using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(data));
        }

        static string Hex(byte[] bytes)
        {
            // Strips BitConverter's dashes and lowercases the result, so {0xAB, 0x01} gives
            // "ab01".
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }
    }
}
