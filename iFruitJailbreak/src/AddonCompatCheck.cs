/*
 * Once the game has finished loading and the screen is faded in, scans the loaded assemblies for
 * one named iFruitAddon2 and posts a feed notification with its path if it lacks the shim marker.
 * Poll can be called repeatedly: a static flag limits the scan to one run, and an exception also
 * ends further attempts. The shim is recognised by reading attribute data for an AssemblyMetadata
 * entry keyed by ShimMarkerKey.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using GTA;
using GTA.Native;
using GTA.UI;

namespace iFruitJailbreak
{
    /// <summary>
    /// Detects a separately installed copy of the original iFruitAddon2.dll.
    /// </summary>
    internal static class AddonCompatCheck
    {
        /// <summary>
        /// IsShim matches this against an AssemblyMetadataAttribute's first constructor argument.
        /// </summary>
        internal const string ShimMarkerKey = "iFruitJailbreak.iFruitAddon2Shim";

        /// <summary>
        /// Never cleared once set, so the scan runs at most once.
        /// </summary>
        private static bool _done;

        internal static void Poll()
        {
            if (_done)
                return;

            try
            {
                // Leaves _done false, so a later call retries.
                if (Game.IsLoading || !Screen.IsFadedIn)
                    return;
                // Set before scanning, so a failing scan is never repeated.
                _done = true;

                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // The name match ignores case, and only the first non-shim match is reported
                    // because of the return below.
                    if (!string.Equals(asm.GetName().Name, "iFruitAddon2", StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (!IsShim(asm))
                    {
                        string location = DisplayPath(asm);
                        Notify(
                            "iFruit Jailbreak: the original iFruitAddon2.dll is installed (" + location + "). " +
                            "Mods made for iFruitAddon2 will not use the iFruit Jailbreak phone. Replace it with " +
                            "iFruitAddon2.dll from the iFruit Jailbreak package.");
                        return;
                    }
                }
            }
            catch
            {
                _done = true;
            }
        }

        private static bool IsShim(Assembly asm)
        {
            // CustomAttributeData works for an assembly loaded in reflection-only
            // context too - and this check must never Invoke.
            foreach (CustomAttributeData cad in asm.GetCustomAttributesData())
            {
                // Compared by full name rather than by type identity.
                if (cad.AttributeType.FullName != typeof(AssemblyMetadataAttribute).FullName)
                    continue;
                if (cad.ConstructorArguments.Count > 0 &&
                    ShimMarkerKey.Equals(cad.ConstructorArguments[0].Value as string))
                    return true;
            }
            return false;
        }

        private static string DisplayPath(Assembly asm)
        {
            string full;
            try
            {
                full = asm.Location;
            }
            catch
            {
                return "iFruitAddon2.dll";
            }

            if (string.IsNullOrEmpty(full))
                return "iFruitAddon2.dll";

            // A path under the current directory is shown relative to it; with root C:\Game,
            // C:\Game\scripts\iFruitAddon2.dll becomes scripts\iFruitAddon2.dll.
            string root = Directory.GetCurrentDirectory().TrimEnd('\\', '/');
            string prefix = root + Path.DirectorySeparatorChar;
            if (full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return full.Substring(prefix.Length);
            return full;
        }

        internal static void Notify(string text)
        {
            Function.Call(Hash.BEGIN_TEXT_COMMAND_THEFEED_POST, "STRING");
            // Adds the text in pieces of at most 99 characters, so a 250-character message goes in
            // as 99, 99 and 52.
            for (int pos = 0; pos < text.Length; pos += 99)
                Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text.Substring(pos, Math.Min(99, text.Length - pos)));
            Function.Call(Hash.END_TEXT_COMMAND_THEFEED_POST_TICKER, false, true);
        }
    }
}
