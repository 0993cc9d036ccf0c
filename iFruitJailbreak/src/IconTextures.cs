using System;
using System.Collections.Generic;
using GTA;
using GTA.Native;

/*
 * Icon texture streaming, reference counted.
 *
 * Reference counted because several messages can share an icon.
 */
namespace iFruitJailbreak
{
    /// <summary>
    /// Several messages can share an icon, so its dictionary is requested on the first reference
    /// and released on the last. Names compare case-insensitively, so differently cased names share
    /// one count.
    /// </summary>
    internal static class IconTextures
    {
        static readonly Dictionary<string, int> _refs = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // CHAR_* icons come with the base game and are never streamed or released here.
        internal static bool NeedsRequest(string icon)
        {
            return !string.IsNullOrEmpty(icon) && !icon.StartsWith("CHAR_", StringComparison.OrdinalIgnoreCase);
        }

        internal static void Request(string icon)
        {
            if (!NeedsRequest(icon)) return;

            _refs.TryGetValue(icon, out int count);
            _refs[icon] = count + 1;
            if (count == 0) Function.Call(Hash.REQUEST_STREAMED_TEXTURE_DICT, icon, false);
        }

        internal static void Release(string icon)
        {
            if (!NeedsRequest(icon)) return;

            // Releasing an icon that has no outstanding request does nothing.
            if (!_refs.TryGetValue(icon, out int count)) return;
            if (count <= 1)
            {
                _refs.Remove(icon);
                Function.Call(Hash.SET_STREAMED_TEXTURE_DICT_AS_NO_LONGER_NEEDED, icon);
            }
            else
            {
                _refs[icon] = count - 1;
            }
        }
    }
}
