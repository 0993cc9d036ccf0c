using System.Collections.Generic;
using System.Text;

namespace PumpV
{
    /// <summary>One screen of the app, as the companion sends it (or as the script builds it).</summary>
    sealed class UiScreen
    {
        public string Path = "";
        public string Header = "";
        public int Selected;
        /// <summary>0 for no auto refresh.</summary>
        public int RefreshMs;
        public bool Tab;
        public readonly List<UiRow> Rows = new List<UiRow>();

        /// <summary>Only a screen at a companion path can be fetched again.</summary>
        public bool CanRefresh { get { return Path != null && Path.StartsWith("/ui/", System.StringComparison.Ordinal); } }
    }

    sealed class UiRow
    {
        public string Text = "";
        public int Icon;
        public bool Enabled;
        public UiAction Action;
        public UiStyle Style;
    }

    /// <summary>What selecting a row does; Kind is one of the cases PumpVScript.Perform handles.</summary>
    sealed class UiAction
    {
        public string Kind = "";
        public string Path = "";
        public string Title = "";
        public string Hint = "";
        public string Initial = "";
        public string Field = "";
        public int MaxLength = 32;
        public bool Quiet;
        public Dictionary<string, object> Body = new Dictionary<string, object>();
    }

    /// <summary>How the page draws a row (0.3 screens).</summary>
    sealed class UiStyle
    {
        public string Kind = "";
        public string Mint = "", Symbol = "", Name = "", MarketCap = "", ValueLabel = "MC", Detail = "", Address = "";
        public string Label = "", Value = "", Tone = "", Sol = "", Usd = "", Image = "", Glyph = "", Badge = "";
        public string Part = "", Logo = "", Change = "";
        public int Cols, Span;
        public bool Verified, Up, Graduated;
        /// <summary>-1 when unset.</summary>
        public double Pct = -1;
        public List<string> Modules = new List<string>();
    }

    /// <summary>The companion's answer: where to go, the screen, and a toast.</summary>
    sealed class UiResponse
    {
        public string Nav = "none";
        public UiScreen Screen;
        public string ToastText;
        public string ToastLevel;
    }

    static class UiText
    {
        /// <summary>
        /// Text the game's text drawing shows as it is: '~' starts the game's formatting codes and
        /// becomes '-', control characters become spaces. Null gives "", and longer text is cut to max.
        /// </summary>
        public static string Clean(string text, int max)
        {
            var sb = new StringBuilder(text ?? "");
            for (int i = 0; i < sb.Length; i++)
            {
                if (sb[i] == '~') sb[i] = '-';
                else if (char.IsControl(sb[i])) sb[i] = ' ';
            }
            return sb.Length > max ? sb.ToString(0, max) : sb.ToString();
        }
    }
}
