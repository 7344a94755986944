namespace VeldeZa.Tools
{
    /// <summary>
    /// One font of a GTF file: the header fields of its 4096-byte index block, the JPEG sheet
    /// that holds all its glyphs, and the boxes of its 256 glyph slots.
    /// </summary>
    public class GtfFontInfo
    {
        // Glyph ids are single bytes.
        private const int CharacterCount = 256;

        public GtfFontInfo()
        {
            // Every slot exists from the start, so readers and writers fill or read the slots in
            // place; an unset slot stays invalid.
            Characters = new GtfCharInfo[CharacterCount];
            for (int i = 0; i < CharacterCount; i++)
            {
                Characters[i] = new GtfCharInfo();
            }
        }

        /// <summary>
        /// A font that is not valid gets no pointer and no index block when the file is written.
        /// </summary>
        public bool IsValid { get; set; }

        public byte EncryptMode { get; set; }

        public byte BackgroundFilterStrength { get; set; }

        /// <summary>
        /// The JPEG sheet; null when the file held no usable JPEG range.
        /// </summary>
        public byte[] JpegData { get; set; }

        /// <summary>
        /// Offset of the first scan data byte in JpegData, just past the start-of-scan segment.
        /// </summary>
        public ushort JpegHeaderLength { get; set; }

        /// <summary>
        /// The glyph slots, indexed by glyph id.
        /// </summary>
        public GtfCharInfo[] Characters { get; }
    }
}
