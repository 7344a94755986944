namespace VeldeZa.Tools
{
    /// <summary>
    /// How a ColorConfig fills: one colour, a linear gradient or a radial gradient.
    /// </summary>
    public enum GradientType
    {
        Solid,
        Linear,
        Radial
    }
}
