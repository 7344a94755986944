namespace VeldeZa.Tools
{
    /// <summary>
    /// Encoding of a generated image.
    /// </summary>
    public enum DropdownImageFormat
    {
        PNG,
        JPEG,
        BMP,
        GIF,
        TIFF
    }
}
