namespace VeldeZa.Tools
{
    /// <summary>
    /// Shape of the ends of an arc progress bar.
    /// </summary>
    public enum ProgressCapStyle
    {
        Flat,
        Round,

        Butt = Flat
    }
}
