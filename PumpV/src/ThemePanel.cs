using System;
using System.Collections.Generic;
using GTA.Native;
using GTA.UI;

namespace PumpV
{
    /// <summary>
    /// The app drawn in the game itself, where the phone stands: the view is laid out as rectangle
    /// and text items, then drawn with the game's rectangle and text natives. The Theme settings
    /// place the screen inside the phone, as fractions of it, and scale the text.
    /// </summary>
    sealed class ThemePanel
    {
        // The phone on the game screen, the same place PumpPhone's window takes: 84% of the height,
        // 372 by 696 in shape, 5% from the right and bottom.
        const float PhoneHeight = 0.84f, PhoneShape = 372f / 696f, Margin = 0.05f;
        const float LineHeight = 0.032f, TextScale = 0.26f;

        struct DrawItem
        {
            public DrawKind Kind;
            public float X, Y, W, H, Scale;
            public int R, G, B, A;
            public string Text;
            public TextAlign Align;
        }

        readonly float _left, _top, _width, _height, _textSize;

        public ThemePanel(float screenLeft, float screenTop, float screenWidth, float screenHeight, float textSize)
        {
            _left = screenLeft;
            _top = screenTop;
            _width = screenWidth;
            _height = screenHeight;
            _textSize = textSize;
        }

        public void Draw(UiScreen view, int highlight, string appName)
        {
            if (view == null) return;
            foreach (DrawItem item in Layout(view, highlight, appName)) Render(item);
        }

        List<DrawItem> Layout(UiScreen view, int highlight, string appName)
        {
            float phoneW = PhoneHeight * PhoneShape / Screen.AspectRatio;
            float x = 1f - Margin - phoneW + _left * phoneW, w = _width * phoneW;
            float y = 1f - Margin - PhoneHeight + _top * PhoneHeight, h = _height * PhoneHeight;
            float line = LineHeight * _textSize, scale = TextScale * _textSize, pad = w * 0.05f;

            var items = new List<DrawItem>();
            items.Add(Rect(x, y, w, h, 16, 18, 24, 235));
            items.Add(Rect(x, y, w, line * 1.4f, 40, 200, 120, 255));
            items.Add(Text(x + w / 2, y + line * 0.15f, scale * 1.1f, UiText.Clean(string.IsNullOrEmpty(view.Header) ? appName : view.Header, 30), TextAlign.Center, 255));

            // Rows below the header, scrolled so the highlighted one shows.
            int visible = Math.Max(1, (int)((h - line * 1.6f) / line));
            int first = Math.Max(0, Math.Min(highlight - visible + 1, view.Rows.Count - visible));
            for (int i = first; i < view.Rows.Count && i < first + visible; i++)
            {
                UiRow row = view.Rows[i];
                UiStyle style = row.Style ?? new UiStyle();
                float top = y + line * 1.6f + (i - first) * line;
                int alpha = row.Enabled && row.Action != null || style.Kind == "loading" ? 255 : 150;
                if (i == highlight && row.Enabled && row.Action != null) items.Add(Rect(x, top, w, line, 60, 70, 90, 255));
                if (style.Kind == "progress" && style.Pct >= 0)
                {
                    items.Add(Rect(x + pad, top + line * 0.75f, w - 2 * pad, line * 0.15f, 60, 60, 60, 255));
                    items.Add(Rect(x + pad, top + line * 0.75f, (float)((w - 2 * pad) * style.Pct / 100), line * 0.15f, 40, 200, 120, 255));
                }
                string left = style.Label.Length > 0 ? style.Label : row.Text;
                items.Add(Text(x + pad, top, scale, UiText.Clean(left, 40), TextAlign.Left, alpha));
                if (style.Value.Length > 0) items.Add(Text(x + w - pad, top, scale, UiText.Clean(style.Value, 20), TextAlign.Right, alpha));
            }
            return items;
        }

        static DrawItem Rect(float x, float y, float w, float h, int r, int g, int b, int a)
        {
            return new DrawItem { Kind = DrawKind.Rect, X = x, Y = y, W = w, H = h, R = r, G = g, B = b, A = a };
        }

        static DrawItem Text(float x, float y, float scale, string text, TextAlign align, int alpha)
        {
            return new DrawItem { Kind = DrawKind.Text, X = x, Y = y, Scale = scale, Text = text, Align = align, R = 255, G = 255, B = 255, A = alpha };
        }

        static void Render(DrawItem d)
        {
            if (d.Kind == DrawKind.Rect)
            {
                // DRAW_RECT takes the centre.
                Function.Call(Hash.DRAW_RECT, d.X + d.W / 2, d.Y + d.H / 2, d.W, d.H, d.R, d.G, d.B, d.A, false);
                return;
            }
            Function.Call(Hash.SET_TEXT_SCALE, 0f, d.Scale);
            Function.Call(Hash.SET_TEXT_COLOUR, d.R, d.G, d.B, d.A);
            // Justification: 0 centre, 1 left, 2 right; right-aligned text ends at the wrap edge.
            Function.Call(Hash.SET_TEXT_JUSTIFICATION, d.Align == TextAlign.Center ? 0 : d.Align == TextAlign.Left ? 1 : 2);
            if (d.Align == TextAlign.Right) Function.Call(Hash.SET_TEXT_WRAP, 0f, d.X);
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, d.Text);
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, d.X, d.Y, 0);
        }
    }
}
