using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Xml.Linq;

namespace RugrSetup
{
    /// <summary>The parts RUGR stands on, fetched from their makers and put in place.</summary>
    static class Deps
    {
        const string VcUrl = "https://aka.ms/vs/17/release/vc_redist.x64.exe";
        const string WebViewUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
        const string HookPage = "http://www.dev-c.com/gtav/scripthookv/";
        const string DotNetRelease = "https://api.github.com/repos/scripthookvdotnet/scripthookvdotnet/releases/latest";
        const string DotNetPage = "https://github.com/scripthookvdotnet/scripthookvdotnet/releases";

        /// <summary>
        /// RUGR_DOWNLOADS points every download at another server (e.g. http://127.0.0.1:8766), which
        /// serves each address's host and path as a folder tree; unset, the real addresses are used.
        /// </summary>
        static string Local(string url)
        {
            string server = Environment.GetEnvironmentVariable("RUGR_DOWNLOADS");
            if (string.IsNullOrEmpty(server)) return url;
            var real = new Uri(url);
            return server.TrimEnd('/') + "/" + real.Host + real.AbsolutePath;
        }

        static WebClient Client(string referer = null)
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var web = new WebClient();
            web.Headers[HttpRequestHeader.UserAgent] = "RUGR-Setup";
            if (referer != null) web.Headers[HttpRequestHeader.Referer] = referer;
            return web;
        }

        static string Download(string url, string file, Action<float, string> progress, string what, string helpUrl, string referer = null)
        {
            try
            {
                using (WebClient web = Client(referer))
                {
                    web.DownloadProgressChanged += (s, e) => progress(e.TotalBytesToReceive > 0 ? (float)e.BytesReceived / e.TotalBytesToReceive : 0.5f, "Downloading " + what);
                    progress(0f, "Downloading " + what);
                    web.DownloadFileTaskAsync(new Uri(Local(url)), file).Wait();
                }
                return file;
            }
            catch (Exception ex)
            {
                throw new SetupError("Couldn't download " + what + ": " + ex.GetBaseException().Message, helpUrl, "Get " + what + " yourself");
            }
        }

        static int Run(string exe, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(exe, arguments) { UseShellExecute = false, CreateNoWindow = true }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>Microsoft's Visual C++ runtime, quietly. True when Windows must restart to finish it.</summary>
        public static bool InstallVcRuntime(string staging, Action<float, string> progress)
        {
            string exe = Download(VcUrl, Path.Combine(staging, "vc_redist.x64.exe"), (f, t) => progress(f * 0.7f, t), "Microsoft's Visual C++ runtime", VcUrl);
            progress(0.75f, "Installing Microsoft's Visual C++ runtime");
            int code = Run(exe, "/install /quiet /norestart");
            // 1638: a newer one is already there.
            if (code == 0 || code == 1638) return false;
            if (code == 3010) return true;
            throw new SetupError("Microsoft's Visual C++ runtime didn't install (code " + code + ").", VcUrl, "Get it from Microsoft");
        }

        /// <summary>Microsoft's WebView2 runtime, quietly. True when it installed.</summary>
        public static bool InstallWebView(string staging, Action<float, string> progress)
        {
            string exe = Download(WebViewUrl, Path.Combine(staging, "MicrosoftEdgeWebview2Setup.exe"), (f, t) => progress(f * 0.7f, t), "WebView2", WebViewUrl);
            progress(0.75f, "Installing WebView2");
            return Run(exe, "/silent /install") == 0;
        }

        /// <summary>The current Script Hook V archive, found on its download page.</summary>
        public static string FetchHook(string staging, Action<float, string> progress)
        {
            string page;
            try { using (WebClient web = Client()) page = web.DownloadString(Local(HookPage)); }
            catch (Exception ex) { throw new SetupError("Couldn't reach Script Hook V's page: " + ex.GetBaseException().Message, HookPage, "Get Script Hook V yourself"); }
            Match link = Regex.Match(page, @"files/(ScriptHookV_[0-9.]+\.zip)");
            if (!link.Success) throw new SetupError("Script Hook V's page has no download right now.", HookPage, "Get Script Hook V yourself");
            return Download(new Uri(new Uri(HookPage), "/" + link.Value).AbsoluteUri, Path.Combine(staging, link.Groups[1].Value), progress, "Script Hook V", HookPage, HookPage);
        }

        /// <summary>Script Hook V's two files into the game folder. Returns the version installed.</summary>
        public static Version InstallHook(GameCopy game, string hook, List<string> mods)
        {
            using (ZipArchive zip = ZipFile.OpenRead(hook))
            {
                foreach (string name in new[] { "ScriptHookV.dll", "dinput8.dll" })
                {
                    ZipArchiveEntry entry = zip.Entries.FirstOrDefault(e => e.FullName.EndsWith("bin/" + name, StringComparison.OrdinalIgnoreCase));
                    if (entry == null) throw new SetupError("The Script Hook V download has no " + name + ".", HookPage, "Get Script Hook V yourself");
                    Put(entry, game.Folder, name, mods);
                }
            }
            Version got;
            return Version.TryParse(Regex.Match(Path.GetFileName(hook), @"[0-9]+(\.[0-9]+){1,3}").Value, out got) ? got : new Version(0, 0);
        }

        /// <summary>Script Hook V works for the game versions up to its own build.</summary>
        public static bool Supports(Version got, GameCopy game)
        {
            return got != null && (game.Version == null || got.Build >= game.Version.Build);
        }

        /// <summary>Script Hook V's name for its version: the game build it follows, e.g. "3889.0".</summary>
        public static string HookName(Version got)
        {
            return got == null ? "" : Math.Max(0, got.Build) + "." + Math.Max(0, got.Revision);
        }

        /// <summary>The latest ScriptHookVDotNet release: its archive and its version.</summary>
        public static Tuple<string, string> FetchDotNet(string staging, Action<float, string> progress)
        {
            Dictionary<string, object> release;
            try { using (WebClient web = Client()) release = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(web.DownloadString(Local(DotNetRelease))); }
            catch (Exception ex) { throw new SetupError("Couldn't reach ScriptHookVDotNet's releases: " + ex.GetBaseException().Message, DotNetPage, "Get ScriptHookVDotNet yourself"); }
            string version = (release.ContainsKey("tag_name") ? release["tag_name"] as string ?? "" : "").TrimStart('v');
            string url = ((release.ContainsKey("assets") ? release["assets"] as System.Collections.IEnumerable : null) ?? new object[0])
                .OfType<Dictionary<string, object>>().Select(a => a.ContainsKey("browser_download_url") ? a["browser_download_url"] as string : null)
                .FirstOrDefault(u => u != null && u.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));
            if (url == null) throw new SetupError("ScriptHookVDotNet's latest release has no download.", DotNetPage, "Get ScriptHookVDotNet yourself");
            return Tuple.Create(Download(url, Path.Combine(staging, "ScriptHookVDotNet.zip"), progress, "ScriptHookVDotNet", DotNetPage), version);
        }

        /// <summary>ScriptHookVDotNet's loader and its libraries into the game folder.</summary>
        public static void InstallDotNet(GameCopy game, string archive, List<string> mods)
        {
            using (ZipArchive zip = ZipFile.OpenRead(archive))
            {
                var files = zip.Entries.Where(e => e.Name.EndsWith(".asi", StringComparison.OrdinalIgnoreCase)
                    || e.Name.StartsWith("ScriptHookVDotNet", StringComparison.OrdinalIgnoreCase) && e.Name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)).ToList();
                if (!files.Any(e => e.Name.EndsWith(".asi", StringComparison.OrdinalIgnoreCase)))
                    throw new SetupError("The ScriptHookVDotNet download has no loader.", DotNetPage, "Get ScriptHookVDotNet yourself");
                foreach (ZipArchiveEntry entry in files) Put(entry, game.Folder, entry.Name, mods);
            }
        }

        /// <summary>iFruit Jailbreak out of this setup's release, checked against its checksum.</summary>
        public static void InstallIFruit(GameCopy game, Payload payload, List<string> mods)
        {
            if (payload.IFruit == null) throw new SetupError("This setup is damaged. Download RUGR Setup again.");
            using (Stream stream = Payload.Open())
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                ZipArchiveEntry entry = zip.GetEntry("files/" + payload.IFruit.Path);
                if (entry == null) throw new SetupError("This setup is damaged. Download RUGR Setup again.");
                byte[] data;
                using (var from = entry.Open())
                using (var copy = new MemoryStream()) { from.CopyTo(copy); data = copy.ToArray(); }
                if (!string.Equals(Install.Sha256(data), payload.IFruit.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new SetupError("iFruit Jailbreak didn't unpack correctly. Download RUGR Setup again.");
                // The same paths as the rest of the release (Install.CopyRugr).
                string rel = payload.IFruit.Path.Replace('/', '\\');
                string target = Path.Combine(game.Folder, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.WriteAllBytes(target + ".rugr-new", data);
                Install.Replace(target + ".rugr-new", target);
                mods.Add(rel);
            }
        }

        /// <summary>
        /// The game's screen type in its settings file: 0 when it can't be read or set, 1 windowed,
        /// 2 borderless. Full screen is turned to borderless.
        /// </summary>
        public static int SetBorderless(GameCopy game)
        {
            int mode = ScreenType(game);
            if (mode == 1 || mode == 2) return mode;
            string file = SettingsFile(game);
            try
            {
                XDocument doc = XDocument.Load(file);
                XElement windowed = doc.Descendants("Windowed").FirstOrDefault();
                if (windowed == null) return 0;
                windowed.SetAttributeValue("value", "2");
                doc.Save(file);
                return 2;
            }
            catch (Exception) { return 0; }
        }

        /// <summary>The screen type the game's settings hold: 0 full screen or unknown, 1 windowed, 2 borderless.</summary>
        public static int ScreenType(GameCopy game)
        {
            try
            {
                XElement windowed = XDocument.Load(SettingsFile(game)).Descendants("Windowed").FirstOrDefault();
                int mode;
                return windowed != null && int.TryParse((string)windowed.Attribute("value"), out mode) ? mode : 0;
            }
            catch (Exception) { return 0; }
        }

        /// <summary>The game's settings, in the player's documents.</summary>
        public static string SettingsFile(GameCopy game)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Rockstar Games",
                game.Enhanced ? "GTAV Enhanced" : "GTA V", "settings.xml");
        }

        static void Put(ZipArchiveEntry entry, string folder, string name, List<string> mods)
        {
            string target = Path.Combine(folder, name);
            entry.ExtractToFile(target + ".rugr-new", true);
            Install.Replace(target + ".rugr-new", target);
            if (!mods.Contains(name, StringComparer.OrdinalIgnoreCase)) mods.Add(name);
        }
    }
}
