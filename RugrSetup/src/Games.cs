/*
 * Finds installed copies of the game by probing candidate folders gathered from several sources:
 * Steam library folders from the registry and libraryfolders.vdf, install values under the
 * Rockstar Games registry key, Epic launcher manifest files, and fixed Program Files paths. Each
 * candidate goes through Inspect, which accepts the folder or its parent if either holds one of
 * the two game executables, then reads the exe's version and RUGR's recorded version. Find keeps
 * one copy per folder, compared with Same, so the order of sources decides which store label a
 * folder gets. Remembered and Remember keep a user-picked folder in a text file under local app
 * data. Every lookup swallows exceptions and gives null or an empty list instead of failing.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace RugrSetup
{
    static class Games
    {
        public static List<GameCopy> Find()
        {
            var found = new List<GameCopy>();
            // Drops a null result and any folder already found, so the first source to report a
            // folder sets its Store label. For example, a folder found in the Steam library loop
            // keeps "Steam" even if the registry later reports the same path as "Rockstar".
            Action<string, string> Try = delegate(string folder, string store)
            {
                var copy = Inspect(folder, store);
                if (copy != null && !found.Any(r => Same(r.Folder, copy.Folder))) found.Add(copy);
            };

            foreach (var library in SteamLibraries())
            {
                // Both folder names are tried in every library; Inspect returns null for whichever
                // one isn't there.
                Try(Path.Combine(library, "steamapps", "common", "Grand Theft Auto V"), "Steam");
                Try(Path.Combine(library, "steamapps", "common", "Grand Theft Auto V Enhanced"), "Steam");
            }
            // Each registry entry carries its own label, taken from the name of the value it came
            // from.
            foreach (var reg in RockstarRegistry()) Try(reg.Item1, reg.Item2);
            // Launcher manifests give only a path, so every one of them is labelled "Epic Games".
            foreach (var manifest in EpicManifests()) Try(manifest, "Epic Games");
            // The two usual places, covered even if the store's own records are missing.
            var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            Try(Path.Combine(pf, "Rockstar Games", "Grand Theft Auto V"), "Rockstar");
            Try(Path.Combine(pf, "Rockstar Games", "Grand Theft Auto V Enhanced"), "Rockstar");
            Try(Path.Combine(pf, "Epic Games", "GTAV"), "Epic Games");
            Try(Path.Combine(pf, "Epic Games", "GTAVEnhanced"), "Epic Games");
            // Empty when no candidate held a game executable.
            return found;
        }

        /// <summary>Is there a GTA V here? Checks the picked folder and its parent.</summary>
        public static GameCopy Inspect(string folder, string store)
        {
            // Blank input is turned away before any path work, which could throw on it.
            if (string.IsNullOrWhiteSpace(folder)) return null;
            try
            {
                // Strips whitespace and surrounding quotes, as in a pasted path, makes the path
                // absolute and drops trailing separators. Without that last step, GetDirectoryName
                // of "C:\Games\GTA V\" would return "C:\Games\GTA V" itself instead of its parent,
                // "C:\Games".
                folder = Path.GetFullPath(folder.Trim().Trim('"')).TrimEnd('\\', '/');
                // The picked folder is checked before its parent, so it wins when both hold an
                // exe, and picking a subfolder of the game still finds the game. A path with no
                // parent gives null here, which becomes "" and is skipped.
                foreach (var dir in new[] { folder, Path.GetDirectoryName(folder) ?? "" })
                {
                    if (dir.Length == 0) continue;
                    var legacy = File.Exists(Path.Combine(dir, "GTA5.exe"));
                    var enhanced = File.Exists(Path.Combine(dir, "GTA5_Enhanced.exe"));
                    if (!legacy && !enhanced) continue;
                    var copy = new GameCopy
                    {
                        Folder = dir.TrimEnd('\\'),
                        Store = store,
                        Enhanced = enhanced && !legacy,
                    };
                    // Version may be null when the exe has no parseable version. RugrVersion is
                    // null when RUGR isn't there, and "" when only its DLL is there with no
                    // recorded version.
                    copy.Version = FileVersion(copy.Exe);
                    copy.RugrVersion = Install.InstalledVersion(copy.Folder);
                    return copy;
                }
            }
            catch (Exception) { }
            // Reached when neither folder has an executable or when any step above threw, for
            // example on a path with invalid characters.
            return null;
        }

        /// <summary>
        /// The file sits under the per-user local app data folder and exists only after Remember
        /// has succeeded once.
        /// </summary>
        static string RememberFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RUGR Setup", "game-folder.txt"); }
        }

        public static string Remembered()
        {
            // A missing or unreadable file gives null, and the text is trimmed so a trailing
            // newline doesn't end up in the path.
            try { return File.Exists(RememberFile) ? File.ReadAllText(RememberFile).Trim() : null; }
            catch (Exception) { return null; }
        }

        public static void Remember(string folder)
        {
            try
            {
                // WriteAllText doesn't create folders, so the folder is made first; any failure is
                // ignored, so remembering is best effort.
                Directory.CreateDirectory(Path.GetDirectoryName(RememberFile));
                File.WriteAllText(RememberFile, folder);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Guesses a label from the path alone, checked in order, so a path containing both
        /// \steamapps\ and \Epic Games\ gets "Steam". Each marker needs a backslash on both sides,
        /// so a folder path that ends in "\Epic Games" matches nothing and falls through to "Your
        /// folder".
        /// </summary>
        public static string StoreFor(string folder)
        {
            var f = folder ?? "";
            if (f.IndexOf(@"\steamapps\", StringComparison.OrdinalIgnoreCase) >= 0) return "Steam";
            if (f.IndexOf(@"\Epic Games\", StringComparison.OrdinalIgnoreCase) >= 0) return "Epic Games";
            if (f.IndexOf(@"\Rockstar Games\", StringComparison.OrdinalIgnoreCase) >= 0) return "Rockstar";
            return "Your folder";
        }

        public static Version FileVersion(string file)
        {
            try
            {
                var info = FileVersionInfo.GetVersionInfo(file);
                var number = info.FileVersion ?? "";
                // Takes the first dotted number with 2 to 4 parts, so text around the number is
                // ignored: "1.0.3411.0 (retail)" gives 1.0.3411.0. A bare "5" has no dot and gives
                // null, as does a missing file, whose exception is caught.
                var m = Regex.Match(number, @"\d+(\.\d+){1,3}");
                Version v;
                return m.Success && Version.TryParse(m.Value, out v) ? v : null;
            }
            catch (Exception) { return null; }
        }

        public static bool Same(string a, string b)
        {
            try
            {
                // Compares absolute paths case-insensitively, ignoring trailing backslashes. If
                // either path can't be made absolute (null or invalid characters), it falls back
                // to a plain case-insensitive compare, under which two nulls are equal.
                return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            }
        }

        static IEnumerable<string> SteamLibraries()
        {
            // The per-user SteamPath is tried first, then the two machine-wide InstallPath values;
            // the first string found wins.
            var steam = Read(Registry.CurrentUser, @"Software\Valve\Steam", "SteamPath") ??
                        Read(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath") ??
                        Read(Registry.LocalMachine, @"SOFTWARE\Valve\Steam", "InstallPath");
            var libraries = new List<string>();
            if (steam == null) return libraries;
            // Forward slashes become backslashes so that Path.Combine results and StoreFor's
            // \steamapps\ check line up.
            steam = steam.Replace('/', '\\');
            // The Steam folder itself is always the first library, even when the .vdf can't be
            // read.
            libraries.Add(steam);
            try
            {
                var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
                // Pulls every "path" value out of the .vdf with a regex instead of parsing it, and
                // halves the escaped double backslashes. If the main folder is also listed there
                // it appears twice, which Find's duplicate check absorbs.
                if (File.Exists(vdf))
                    foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                        libraries.Add(m.Groups[1].Value.Replace("\\\\", "\\"));
            }
            catch (Exception) { }
            return libraries;
        }

        static List<Tuple<string, string>> RockstarRegistry()
        {
            var found = new List<Tuple<string, string>>();
            // Both the 32-bit and 64-bit registry views are read, so the same entry can be
            // reported twice; Find removes the duplicate. A failure in one view skips only that
            // view.
            foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                try
                {
                    using (var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var key = hive.OpenSubKey(@"SOFTWARE\Rockstar Games"))
                    {
                        if (key == null) continue;
                        foreach (var name in key.GetSubKeyNames())
                        {
                            // Keeps only subkeys whose name contains "Grand Theft Auto" or "GTA".
                            if (name.IndexOf("Grand Theft Auto", StringComparison.OrdinalIgnoreCase) < 0 &&
                                name.IndexOf("GTA", StringComparison.OrdinalIgnoreCase) < 0) continue;
                            using (var sub = key.OpenSubKey(name))
                            {
                                if (sub == null) continue;
                                foreach (var value in sub.GetValueNames())
                                {
                                    // Every value whose name starts with InstallFolder counts. Its
                                    // ending picks the store: "InstallFolderSteam" gives Steam, a
                                    // name ending in Epic gives Epic Games, and anything else
                                    // gives Rockstar.
                                    if (!value.StartsWith("InstallFolder", StringComparison.OrdinalIgnoreCase)) continue;
                                    var store = value.EndsWith("Steam", StringComparison.OrdinalIgnoreCase) ? "Steam"
                                              : value.EndsWith("Epic", StringComparison.OrdinalIgnoreCase) ? "Epic Games" : "Rockstar";
                                    // Values that aren't strings are skipped.
                                    var path = sub.GetValue(value) as string;
                                    if (path != null) found.Add(Tuple.Create(path, store));
                                }
                            }
                        }
                    }
                }
                catch (Exception) { }
            }
            return found;
        }

        static List<string> EpicManifests()
        {
            var found = new List<string>();
            try
            {
                // Each launcher install leaves a JSON .item file in this ProgramData folder.
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic", "EpicGamesLauncher", "Data", "Manifests");
                if (!Directory.Exists(dir)) return found;
                var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                foreach (var file in Directory.GetFiles(dir, "*.item"))
                {
                    try
                    {
                        // The inner catch skips only an unreadable or malformed file; the outer
                        // one covers listing the folder.
                        var item = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
                        object name;
                        if (!item.TryGetValue("DisplayName", out name)) continue;
                        var n = name as string;
                        // A DisplayName that is missing, not a string or without "Grand Theft Auto
                        // V" skips the file.
                        if (n == null || n.IndexOf("Grand Theft Auto V", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        object where;
                        if (!item.TryGetValue("InstallLocation", out where)) continue;
                        var path = where as string;
                        if (path != null) found.Add(path);
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
            return found;
        }

        static string Read(RegistryKey hive, string path, string name)
        {
            // A missing key, a missing value or a non-string value such as a DWORD all give null,
            // which lets the ?? chain in SteamLibraries move on to the next key.
            try { using (var key = hive.OpenSubKey(path)) return key == null ? null : key.GetValue(name) as string; }
            catch (Exception) { return null; }
        }
    }
}
