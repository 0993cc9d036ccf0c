/*
 * Converts between UI objects and the JSON screen protocol in both directions, using one shared
 * serializer. ParseResponse turns a response into a UiResponse through ParseScreen, ParseAction
 * and ParseStyle. ForPage and StyleForPage go the other way, turning a UiScreen into nested
 * dictionaries for the WebUI. The Str, Int and Bool helpers make every read tolerant. A missing
 * key, or a value of the wrong type, yields the caller's default instead of an exception, so a
 * partial or odd payload still produces a usable object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;
namespace PumpV
{
    enum DrawKind { Rect, Text }
    enum TextAlign { Left, Center, Right }
}

namespace PumpV
{
    static class UiJson
    {
        /// <summary>
        /// The 4 MB limit counts characters and applies both to Serialize and to DeserializeObject
        /// in Object, so large screens fail at this one point.
        /// </summary>
        static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
        public static string Serialize(object value) { return Serializer.Serialize(value); }

        // -- Plugin <-> WebUI screen protocol (0.3 screens) --------------

        /// <summary>Screen -> compact protocol object for the WebUI.</summary>
        public static Dictionary<string, object> ForPage(UiScreen screen)
        {
            var rows = new List<object>();
            foreach (var r in screen.Rows)
            {
                var o = new Dictionary<string, object>
                {
                    { "text", r.Text }, { "icon", r.Icon },
                    { "enabled", r.Enabled && r.Action != null }
                };
                if (r.Action != null)
                    o["action"] = new Dictionary<string, object> { { "kind", r.Action.Kind } };
                if (r.Style != null)
                    o["style"] = StyleForPage(r.Style);
                rows.Add(o);
            }
            return new Dictionary<string, object>
            {
                { "header", screen.Header }, { "path", screen.Path },
                { "tab", screen.Tab }, { "rows", rows }
            };
        }

        /// <summary>One 0.3 row style for the page; empty texts are left out.</summary>
        static Dictionary<string, object> StyleForPage(UiStyle s)
        {
            var o = new Dictionary<string, object> { { "kind", s.Kind } };
            // Skipping null or empty strings keeps the page object small. Because ParseStyle
            // defaults ValueLabel to "MC", that label is still sent when the input had none.
            Action<string, string> put = (k, v) => { if (!string.IsNullOrEmpty(v)) o[k] = v; };
            put("mint", s.Mint); put("symbol", s.Symbol); put("name", s.Name);
            put("marketCap", s.MarketCap); put("valueLabel", s.ValueLabel); put("detail", s.Detail);
            put("address", s.Address); put("label", s.Label); put("value", s.Value); put("tone", s.Tone);
            put("sol", s.Sol); put("usd", s.Usd); put("image", s.Image); put("glyph", s.Glyph);
            put("badge", s.Badge); put("part", s.Part); put("logo", s.Logo); put("change", s.Change);
            if (s.Cols > 0) o["cols"] = s.Cols;
            if (s.Span > 0) o["span"] = s.Span;
            if (s.Verified) o["verified"] = true;
            if (s.Up) o["up"] = true;
            // The percentage goes back out under the same key ParseStyle read it from: "pct" for
            // progress rows and "progressPct" otherwise. The -1 sentinel for "no value" is never
            // sent.
            if (s.Pct >= 0) o[s.Kind == "progress" ? "pct" : "progressPct"] = s.Pct;
            if (s.Graduated) o["graduated"] = true;
            if (s.Modules.Count > 0) o["modules"] = s.Modules;
            return o;
        }

        public static Dictionary<string, object> Object(string json)
        {
            // When the top-level JSON is not an object, for example an array or a bare number, the
            // cast yields null and callers get an empty dictionary, so every lookup falls back to
            // its default.
            return (Serializer.DeserializeObject(json) as Dictionary<string, object>)
                ?? new Dictionary<string, object>();
        }

        public static UiResponse ParseResponse(string json)
        {
            var d = Object(json);
            // A missing or non-string "nav" becomes "none". Screen and toast stay unset unless
            // their keys hold objects.
            var res = new UiResponse { Nav = Str(d, "nav", "none") };
            object so;
            if (d.TryGetValue("screen", out so))
            {
                var s = so as Dictionary<string, object>;
                if (s != null) res.Screen = ParseScreen(s);
            }
            object to;
            if (d.TryGetValue("toast", out to))
            {
                var t = to as Dictionary<string, object>;
                // The toast fields are set only when "toast" is an object; a toast without a level
                // defaults to "info".
                if (t != null) { res.ToastText = Str(t, "text", ""); res.ToastLevel = Str(t, "level", "info"); }
            }
            return res;
        }

        static UiScreen ParseScreen(Dictionary<string, object> o)
        {
            var s = new UiScreen
            {
                Path = Str(o, "path", ""), Header = Str(o, "header", ""),
                Selected = Int(o, "selected", 0), RefreshMs = Int(o, "refreshMs", 0),
                Tab = Bool(o, "tab", false)
            };
            object ro;
            if (o.TryGetValue("rows", out ro))
            {
                var rows = ro as System.Collections.IEnumerable;
                // A string is itself IEnumerable (of chars), so it is excluded here; otherwise a
                // string "rows" value would be walked character by character.
                if (rows != null && !(ro is string))
                    foreach (var item in rows)
                    {
                        var r = item as Dictionary<string, object>;
                        // Array items that are not objects are dropped silently, so the row count
                        // can be less than the JSON array length.
                        if (r == null) continue;
                        var row = new UiRow { Text = Str(r, "text", ""), Icon = Int(r, "icon", 0), Enabled = Bool(r, "enabled", false) };
                        object ao;
                        if (r.TryGetValue("action", out ao))
                        {
                            var a = ao as Dictionary<string, object>;
                            if (a != null) row.Action = ParseAction(a);
                        }
                        object styo;                                 // 0.3: rows may carry a style
                        if (r.TryGetValue("style", out styo))
                        {
                            var sty = styo as Dictionary<string, object>;
                            if (sty != null) row.Style = ParseStyle(sty);
                        }
                        s.Rows.Add(row);
                    }
            }
            return s;
        }

        static UiAction ParseAction(Dictionary<string, object> o)
        {
            var a = new UiAction
            {
                Kind = Str(o, "kind", ""), Path = Str(o, "path", ""), Title = Str(o, "title", ""),
                Hint = Str(o, "hint", ""), Initial = Str(o, "initial", ""), Field = Str(o, "field", ""),
                MaxLength = Math.Max(1, Math.Min(200, Int(o, "maxLength", 32))), Quiet = Bool(o, "quiet", false)
            };
            // "body" stays raw.
            object bo;
            if (o.TryGetValue("body", out bo))
            {
                var b = bo as Dictionary<string, object>;
                // The body is kept as the deserialized dictionary, with no per-field parsing.
                if (b != null) a.Body = b;
            }
            return a;
        }

        /// <summary>Protocol object -> style.</summary>
        static UiStyle ParseStyle(Dictionary<string, object> o)
        {
            string kind = Str(o, "kind", "");
            double pct = -1;
            object po;                                       // "progressPct" / "pct" alias
            // Which key is read depends on kind: "pct" for "progress", otherwise "progressPct". A
            // "pct" key on a non-progress row is ignored.
            if (o.TryGetValue(kind == "progress" ? "pct" : "progressPct", out po) && po != null)
                try
                {
                    // The value is clamped to 0..100; for example, 130 becomes 100 and -5 becomes
                    // 0. A value that fails to convert, such as a non-numeric string, leaves the
                    // -1 sentinel in place.
                    pct = Math.Max(0, Math.Min(100, Convert.ToDouble(po, CultureInfo.InvariantCulture)));
                }
                catch
                {
                    pct = -1;
                }
            var mods = new List<string>();
            object mo;                                       // chrome modules
            if (o.TryGetValue("modules", out mo))
            {
                var ms = mo as System.Collections.IEnumerable;
                if (ms != null && !(mo is string))
                    foreach (var item in ms)
                    {
                        var module = item as string;
                        // Only string entries become modules; numbers or objects in the array are
                        // skipped.
                        if (module != null) mods.Add(module);
                    }
            }
            return new UiStyle
            {
                Modules = mods,
                Image = Str(o, "image", ""),
                Glyph = Str(o, "glyph", ""),
                Badge = Str(o, "badge", ""),
                Cols = Int(o, "cols", 0),
                Span = Int(o, "span", 0),
                Part = Str(o, "part", ""),
                Logo = Str(o, "logo", ""),
                Verified = Bool(o, "verified", false),
                Change = Str(o, "change", ""),
                Up = Bool(o, "up", false),
                Kind = kind,
                Mint = Str(o, "mint", ""), Symbol = Str(o, "symbol", ""), Name = Str(o, "name", ""),
                MarketCap = Str(o, "marketCap", ""), ValueLabel = Str(o, "valueLabel", "MC"),
                Detail = Str(o, "detail", ""), Address = Str(o, "address", ""),
                Label = Str(o, "label", ""), Value = Str(o, "value", ""), Tone = Str(o, "tone", ""),
                Sol = Str(o, "sol", ""), Usd = Str(o, "usd", ""), Pct = pct,
                Graduated = Bool(o, "graduated", false)
            };
        }

        static string Str(Dictionary<string, object> o, string key, string def)
        {
            object v;
            string s;
            // Only actual strings count. A number such as 5 under a text key returns the default
            // rather than "5".
            return o.TryGetValue(key, out v) && (s = v as string) != null ? s : def;
        }

        /// <summary>JSON numbers are converted rather than cast; anything
        /// that does not convert falls back to the default.</summary>
        static int Int(Dictionary<string, object> o, string key, int def)
        {
            object v;
            if (!o.TryGetValue(key, out v) || v == null) return def;
            // Convert handles the int, long or decimal values the serializer produces. A decimal
            // such as 2.5 is rounded to even (2), and a value beyond the int range throws and so
            // returns the default.
            try { return Convert.ToInt32(v); } catch { return def; }
        }

        static bool Bool(Dictionary<string, object> o, string key, bool def)
        {
            object v;
            // There is no coercion: the string "true" or the number 1 gives the default.
            return o.TryGetValue(key, out v) && v is bool ? (bool)v : def;
        }
    }
}
