namespace VeldeZa.Tools
{
    /// <summary>
    /// Encoding of a generated image.
    /// </summary>
    public enum ProgressImageFormat
    {
        PNG,
        JPEG,
        BMP,
        GIF,
        TIFF
    }
}
