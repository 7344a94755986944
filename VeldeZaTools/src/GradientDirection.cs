namespace VeldeZa.Tools
{
    /// <summary>
    /// Direction of a ColorConfig gradient.
    /// </summary>
    public enum GradientDirection
    {
        Horizontal,
        Vertical,
        /// <summary>
        /// Top left to bottom right.
        /// </summary>
        Diagonal,
        /// <summary>
        /// Top right to bottom left.
        /// </summary>
        ReverseDiagonal,
        Radial,
        /// <summary>
        /// From ColorConfig.CustomStartPoint to ColorConfig.CustomEndPoint.
        /// </summary>
        Custom,

        LeftToRight = Horizontal,
        TopToBottom = Vertical
    }
}
