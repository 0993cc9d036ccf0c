using System;
using System.Collections.Generic;

namespace PumpV
{
    /// <summary>
    /// Moving the highlight over a screen's rows. A row whose style gives cols sits beside its
    /// neighbours, taking span of those columns; any other row takes a line of its own. Only rows
    /// that can be selected (enabled, with an action) take the highlight.
    /// </summary>
    static class PhoneNav
    {
        public static int Move(UiScreen screen, int index, int dx, int dy)
        {
            var rows = screen.Rows;
            if (index < 0 || index >= rows.Count) return Settle(screen, index);
            int[] line;
            double[] left, right;
            Layout(rows, out line, out left, out right);

            if (dy != 0)
            {
                double centre = (left[index] + right[index]) / 2;
                for (int l = line[index] + dy; l >= 0 && l <= line[rows.Count - 1]; l += dy)
                {
                    // The row on that line under the current centre, else the nearest one.
                    int best = -1;
                    double bestDistance = double.MaxValue;
                    for (int i = 0; i < rows.Count; i++)
                    {
                        if (line[i] != l || !Usable(rows[i])) continue;
                        double distance = centre >= left[i] && centre < right[i] ? 0 : Math.Abs((left[i] + right[i]) / 2 - centre);
                        if (distance < bestDistance) { best = i; bestDistance = distance; }
                    }
                    if (best >= 0) return best;
                }
                return index;
            }
            for (int i = index + dx; dx != 0 && i >= 0 && i < rows.Count && line[i] == line[index]; i += dx)
            {
                if (Usable(rows[i])) return i;
            }
            return index;
        }

        /// <summary>The row itself when it can be selected, else the next such row, else the one before.</summary>
        public static int Settle(UiScreen screen, int index)
        {
            var rows = screen.Rows;
            if (rows.Count == 0) return 0;
            index = Math.Max(0, Math.Min(index, rows.Count - 1));
            for (int i = index; i < rows.Count; i++) if (Usable(rows[i])) return i;
            for (int i = index - 1; i >= 0; i--) if (Usable(rows[i])) return i;
            return index;
        }

        /// <summary>
        /// Where the row the player was on stands in the refreshed screen: the nearest row with the
        /// same action (or, without one, the same text); the same index when it is gone.
        /// </summary>
        public static int KeepPlace(UiScreen previous, int index, UiScreen screen)
        {
            if (previous == null || index < 0 || index >= previous.Rows.Count) return index;
            string key = Key(previous.Rows[index]);
            int best = index;
            for (int i = 0; i < screen.Rows.Count; i++)
            {
                if (Key(screen.Rows[i]) == key && (best == index || Math.Abs(i - index) < Math.Abs(best - index))) best = i;
            }
            return best;
        }

        static string Key(UiRow row)
        {
            return row.Action != null ? row.Action.Kind + " " + row.Action.Path + " " + UiJson.Serialize(row.Action.Body) : "text " + row.Text;
        }

        static bool Usable(UiRow row)
        {
            return row.Enabled && row.Action != null;
        }

        static void Layout(List<UiRow> rows, out int[] line, out double[] left, out double[] right)
        {
            line = new int[rows.Count];
            left = new double[rows.Count];
            right = new double[rows.Count];
            int l = -1;
            double filled = 1;
            for (int i = 0; i < rows.Count; i++)
            {
                UiStyle style = rows[i].Style;
                double width = style == null || style.Cols <= 0 ? 1 : Math.Min(style.Cols, Math.Max(1, style.Span)) / (double)style.Cols;
                // A full-width row, or one that doesn't fit beside the last, starts a line.
                if (width >= 1 || filled + width > 1.0001) { l++; filled = 0; }
                line[i] = l;
                left[i] = filled;
                right[i] = filled + width;
                filled += width;
            }
        }
    }

    /// <summary>The app's tabs, in the order Q / E step through their roots.</summary>
    static class PhoneTabs
    {
        static readonly string[] Roots = { "/ui/home", "/ui/market", "/ui/wallet" };

        /// <summary>The tab root step places away, or null past the ends or for a path that is no tab root.</summary>
        public static string Next(string path, int step)
        {
            int index = Array.IndexOf(Roots, path);
            int at = index + step;
            return index < 0 || at < 0 || at >= Roots.Length ? null : Roots[at];
        }
    }

    /// <summary>The view while a password is typed: never the text, only a star a character.</summary>
    static class SecretScreen
    {
        public static UiScreen Build(string title, string hint, int length)
        {
            var screen = new UiScreen { Header = title };
            if (!string.IsNullOrEmpty(hint)) screen.Rows.Add(new UiRow { Text = hint });
            screen.Rows.Add(new UiRow { Text = length == 0 ? "Type your password" : Stars(length) });
            screen.Rows.Add(new UiRow { Text = "Enter to send, Esc to cancel" });
            return screen;
        }

        public static string Stars(int count)
        {
            return new string('*', Math.Max(0, count));
        }
    }
}
