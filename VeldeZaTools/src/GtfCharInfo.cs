namespace VeldeZa.Tools
{
    /// <summary>
    /// One glyph of a GTF font: its box inside the font's JPEG sheet and its centre point, stored
    /// as six 16-bit fields in the font's index block. An empty glyph slot has IsValid false.
    /// </summary>
    public class GtfCharInfo
    {
        public bool IsValid { get; set; }

        public ushort LeftTopX { get; set; }

        public ushort LeftTopY { get; set; }

        public ushort Width { get; set; }

        public ushort Height { get; set; }

        public ushort CenterX { get; set; }

        public ushort CenterY { get; set; }
    }
}
