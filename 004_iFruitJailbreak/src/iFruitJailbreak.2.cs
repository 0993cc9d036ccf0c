using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.IO;
using System.Text;
using GTA;
using GTA.Native;

namespace iFruitJailbreak
{
    /// <summary>
    /// The global-index database could not be obtained, or it has no entry for the
    /// running GTA V version.
    /// </summary>
    internal sealed class GlobalsVersionException : Exception
    {
        internal GlobalsVersionException(string message) : base(message) { }
    }

    /// <summary>
    /// Global indices fetched from GitHub, one section per GTA version. The running
    /// game's version picks the section. A local cache is served when its recorded
    /// version and schema match; otherwise the file is downloaded and the cache refreshed.
    /// </summary>
    internal sealed class GlobalsDatabase
    {
        // One file per game edition: Legacy and Enhanced indices differ.
        private const string RepoRawUrlLegacy   = "https://raw.githubusercontent.com/wellenix/iFruitJailbreak/main/ifruit_globals.ini";
        private const string RepoRawUrlEnhanced = "https://raw.githubusercontent.com/wellenix/iFruitJailbreak/main/ifruit_globals_enhanced.ini";

        // A different cache filename per edition, so one edition never reads the other's indices.
        private const string CacheFileNameLegacy    = "ifruit_globals";
        private const string CacheFileNameEnhanced  = "ifruit_globals_enhanced";

        // The cache records the schema it was written under and is discarded on mismatch.
        private const int CacheSchema = 6;

        private readonly Dictionary<string, int> _values;

        private static string RepoRawUrl   { get { return Enhanced ? RepoRawUrlEnhanced   : RepoRawUrlLegacy;   } }
        private static string CacheFileName { get { return Enhanced ? CacheFileNameEnhanced : CacheFileNameLegacy; } }

        internal string Version { get; }

        private GlobalsDatabase(string version, Dictionary<string, int> values)
        {
            Version = version;
            _values = values;
        }

        internal int Get(string key)
        {
            int value;
            if (_values.TryGetValue(key, out value))
                return value;
            throw new GlobalsVersionException(
                "iFruit Jailbreak: global index '" + key + "' is missing for GTA version '" + Version +
                "'. Add it to '" + CacheFileName + ".ini' on GitHub.");
        }

        /// <summary>
        /// Like Get(), but returns <paramref name="fallback"/> when the key is absent.
        /// </summary>
        internal int GetOptional(string key, int fallback)
        {
            int value;
            return _values.TryGetValue(key, out value) ? value : fallback;
        }

        /// <summary>
        /// Serves the cache when it matches the running game's version; otherwise
        /// downloads the database, selects that version's section and refreshes the cache.
        /// Throws GlobalsVersionException when the download fails or no section fits.
        /// </summary>
        internal static GlobalsDatabase Load()
        {
            string detected = GetOnlineVersion();
            string cachePath = Path.Combine(ScriptsDirectory(), CacheFileName);

            GlobalsDatabase cached = TryLoadCache(cachePath, detected);
            if (cached != null)
                return cached;

            Dictionary<string, Dictionary<string, int>> sections = ParseSections(Download());
            string resolved = ResolveSection(sections, detected);

            if (resolved == null)
            {
                throw new GlobalsVersionException(
                    "iFruit Jailbreak: GTA version '" + detected + "' (" + (Enhanced ? "Enhanced" : "Legacy") +
                    ") is not supported. No matching section exists in '" + CacheFileName + ".ini' on GitHub - add one for this version and try again.");
            }

            var db = new GlobalsDatabase(resolved, sections[resolved]);
            TrySaveCache(cachePath, detected, db);
            return db;
        }

        // Enhanced edition is recognised by the process module name.
        private static readonly bool Enhanced = DetectEnhanced();

        private static bool DetectEnhanced()
        {
            try
            {
                string module = Process.GetCurrentProcess().MainModule == null
                    ? string.Empty : Process.GetCurrentProcess().MainModule.ModuleName;
                return (module ?? string.Empty).IndexOf("enhanced", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;   // unreadable process - take the Legacy file
            }
        }

        /// <summary>The running game's own version string.</summary>
        private static string GetOnlineVersion()
        {
            try { return Function.Call<string>(Hash.GET_ONLINE_VERSION) ?? string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Pick the section for the running game:
        ///   1. detected non-empty && section found   -> that section.
        ///   2. detected non-empty && section absent  -> null.
        ///   3. detected empty                        -> the highest-ranked section.
        /// </summary>
        private static string ResolveSection(Dictionary<string, Dictionary<string, int>> sections, string detected)
        {
            if (!string.IsNullOrEmpty(detected) && sections.ContainsKey(detected))
                return detected;

            if (!string.IsNullOrEmpty(detected))
                return null;

            // The version could not be read at all - fall back to the highest section.
            string highest = null;
            int highestRank = int.MinValue;
            foreach (string section in sections.Keys)
            {
                int rank = VersionRank(section);
                if (rank > highestRank) { highestRank = rank; highest = section; }
            }
            return highest;
        }

        /// <summary>
        /// Reduce a version string to a number so sections can be compared. Only the
        /// first two dot-separated components are considered. Non-numeric components
        /// are ignored rather than thrown on.
        /// </summary>
        private static int VersionRank(string version)
        {
            if (string.IsNullOrEmpty(version)) return int.MinValue;
            string[] parts = version.Split('.');
            int major = 0, minor = 0;
            if (parts.Length > 0) int.TryParse(parts[0], out major);
            if (parts.Length > 1) int.TryParse(parts[1], out minor);
            return major * 1000 + minor;
        }

        private static string Download()
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (var wc = new WebClient())
                {
                    wc.Encoding = Encoding.UTF8;
                    wc.Headers[HttpRequestHeader.UserAgent] = "iFruitJailbreak";
                    return wc.DownloadString(RepoRawUrl);
                }
            }
            catch (Exception ex)
            {
                throw new GlobalsVersionException(
                    "iFruit Jailbreak: failed to download the global-index database from GitHub (" + RepoRawUrl + "). " + ex.Message);
            }
        }

        private static Dictionary<string, Dictionary<string, int>> ParseSections(string text)
        {
            var sections = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, int> current = null;

            foreach (string raw in SplitLines(text))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                    continue;
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    string name = line.Substring(1, line.Length - 2).Trim();
                    current = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    sections[name] = current;
                    continue;
                }
                if (current == null)
                    continue;

                string key;
                int value;
                if (TryParseKeyValue(line, out key, out value))
                    current[key] = value;
            }
            return sections;
        }

        private static bool TryParseKeyValue(string line, out string key, out int value)
        {
            key = null;
            value = 0;
            int eq = line.IndexOf('=');
            if (eq <= 0)
                return false;
            key = line.Substring(0, eq).Trim();
            string num = line.Substring(eq + 1).Trim();
            return key.Length > 0 && int.TryParse(num, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out value);
        }

        private static IEnumerable<string> SplitLines(string text)
        {
            return text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        }

        /// <summary>
        /// Cache format: `version=`, `dbschema=`, then one key=value per line. The cache
        /// is used only when its version equals the detected one and its schema matches.
        /// </summary>
        private static GlobalsDatabase TryLoadCache(string cachePath, string detected)
        {
            try
            {
                if (!File.Exists(cachePath))
                    return null;
                string version = null;
                int schema = 0;
                var values = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (string raw in File.ReadAllLines(cachePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                        continue;
                    string key, value;
                    if (!TryParseString(line, out key, out value))
                        continue;
                    if (key.Equals("version", StringComparison.OrdinalIgnoreCase))
                        version = value;
                    else if (key.Equals("dbschema", StringComparison.OrdinalIgnoreCase))
                        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out schema);
                    else
                    {
                        int parsed;
                        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
                            values[key] = parsed;
                    }
                }

                if (version == null || !VersionsEqual(version, detected) || schema != CacheSchema || values.Count == 0)
                    return null;   // stale, old schema, or empty: re-download
                return new GlobalsDatabase(version, values);
            }
            catch
            {
                return null;
            }
        }

        private static void TrySaveCache(string cachePath, string detected, GlobalsDatabase db)
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("; iFruit Jailbreak cached global indices - auto-generated, do not edit.");
                sb.AppendLine("; Delete this file to force a fresh download.");
                sb.AppendLine("version=" + detected);
                sb.AppendLine("dbschema=" + CacheSchema.ToString(CultureInfo.InvariantCulture));
                foreach (var kv in db._values)
                    sb.AppendLine(kv.Key + "=" + kv.Value.ToString(CultureInfo.InvariantCulture));
                File.WriteAllText(cachePath, sb.ToString(), Encoding.UTF8);
            }
            catch
            {
                // Cache write failure is non-fatal: next launch just re-downloads.
            }
        }

        private static bool TryParseString(string line, out string key, out string value)
        {
            key = null;
            value = null;
            int eq = line.IndexOf('=');
            if (eq < 0) return false;
            key = line.Substring(0, eq).Trim();
            value = line.Substring(eq + 1).Trim();
            return key.Length > 0;
        }

        private static bool VersionsEqual(string a, string b)
        {
            return string.Equals(a ?? string.Empty, b ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        internal static string ScriptsDirectory()
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                if (!string.IsNullOrEmpty(baseDir))
                    return baseDir;
            }
            catch { }
            try
            {
                string loc = System.Reflection.Assembly.GetExecutingAssembly().Location;
                if (!string.IsNullOrEmpty(loc))
                    return Path.GetDirectoryName(loc);
            }
            catch { }
            return ".";
        }
    }
}
