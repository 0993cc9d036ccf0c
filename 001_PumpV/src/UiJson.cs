namespace PumpV
{
    /// <summary>
    /// Whether a draw item is a filled rectangle or text.
    /// </summary>
    enum DrawKind { Rect, Text }
    /// <summary>
    /// Horizontal alignment of a text draw item.
    /// </summary>
    enum TextAlign { Left, Center, Right }
}
