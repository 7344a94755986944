namespace VeldeZa.Tools
{
    /// <summary>
    /// Direction in which an arc progress bar fills.
    /// </summary>
    public enum ProgressDirection
    {
        Clockwise,
        Counterclockwise
    }
}
