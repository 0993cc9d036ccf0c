/*
 * Describes the release embedded in the setup as a resource named payload.zip. Load reads
 * release.json from that zip into a Payload that lists each file's path, SHA-256, size and keep
 * flag, plus an optional iFruit entry with its version. When the resource isn't there, Load
 * returns the defaults with Present false; a zip without release.json throws. Open returns a new
 * stream on each call, which is why Install.CopyRugr can open the zip again to copy the file
 * bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Web.Script.Serialization;

namespace RugrSetup
{
    /// <summary>A file the release carries, with its checksum and size.</summary>
    sealed class PayloadFile
    {
        public string Path;
        public string Sha256;
        public long Size;
        public bool Keep;   // only written when it's missing
    }

    sealed class Payload
    {
        /// <summary>
        /// Used only when no payload is embedded, because Load overwrites it otherwise.
        /// </summary>
        public string Version = "0.1.0";
        public readonly List<PayloadFile> Files = new List<PayloadFile>();
        public PayloadFile IFruit;
        public string IFruitVersion = "";
        /// <summary>
        /// Becomes true only after release.json has been read in full.
        /// </summary>
        public bool Present;

        public static Payload Load()
        {
            var payload = new Payload();
            using (var src = Open())
            {
                if (src == null) return payload;
                using (var zip = new ZipArchive(src, ZipArchiveMode.Read))
                using (var reader = new StreamReader((zip.GetEntry("release.json") ?? throw new InvalidDataException("This setup is damaged. Download RUGR Setup again.")).Open()))
                {
                    var doc = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                    // These casts and lookups throw when version, files, path, sha256 or size is
                    // missing or of the wrong type, so a malformed release.json fails the whole
                    // Load instead of giving a partial list.
                    payload.Version = (string)doc["version"];
                    foreach (var f in (System.Collections.IEnumerable)doc["files"])
                    {
                        var d = (IDictionary<string, object>)f;
                        object keep;
                        payload.Files.Add(new PayloadFile
                        {
                            Path = (string)d["path"],
                            Sha256 = (string)d["sha256"],
                            Size = Convert.ToInt64(d["size"]),
                            Keep = d.TryGetValue("keep", out keep) && keep is bool && (bool)keep,
                        });
                    }
                    object ifruit;
                    if (doc.TryGetValue("ifruit", out ifruit))
                    {
                        // The iFruit entry is optional; when it's missing or not an object, IFruit
                        // stays null and IFruitVersion stays empty.
                        var d = ifruit as IDictionary<string, object>;
                        if (d != null)
                        {
                            payload.IFruit = new PayloadFile { Path = (string)d["path"], Sha256 = (string)d["sha256"], Size = Convert.ToInt64(d["size"]) };
                            object v;
                            payload.IFruitVersion = d.TryGetValue("version", out v) && v is string ? (string)v : "";
                        }
                    }
                }
            }
            payload.Present = true;
            return payload;
        }

        public static Stream Open()
        {
            // Returns null when the assembly has no resource by this name, which Load checks for.
            return Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip");
        }
    }
}
