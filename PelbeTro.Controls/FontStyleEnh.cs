using System;

namespace PelbeTro.Controls
{
    /// <summary>
    /// The styles of a text that FontStyleControl edits; they combine.
    /// </summary>
    [Flags]
    public enum FontStyleEnh
    {
        Bold = 1,
        Italic = 2,
        Underline = 4
    }
}
