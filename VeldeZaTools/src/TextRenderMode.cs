namespace VeldeZa.Tools
{
    /// <summary>
    /// Whether text is drawn with a system font or from glyph bitmaps of a font library file.
    /// </summary>
    public enum TextRenderMode
    {
        SystemFont,
        FontLibrary
    }
}
