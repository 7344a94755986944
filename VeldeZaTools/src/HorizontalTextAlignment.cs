namespace VeldeZa.Tools
{
    /// <summary>
    /// Horizontal placement of text; the values are the widgets' ALN_Mode codes.
    /// </summary>
    public enum HorizontalTextAlignment
    {
        Left = 0,
        Right = 1,
        Center = 2
    }
}
