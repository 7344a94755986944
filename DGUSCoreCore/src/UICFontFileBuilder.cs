using DGUSUtility.Tools;
using VeldeZa.Tools;
using System;
using System.Collections.Generic;
using System.IO;

namespace DGUSCore.Core
{
    /// <summary>
    /// Builds the icon-font UIC file of a UIC font page, the sibling of the keyboard UIC file
    /// (VeldeZa.Tools.KeyboardFileBuilder), all numbers big-endian:
    /// a 0x40-byte header, a table of 10 bytes per character, then a 10-byte image record and the
    /// JPEG of the page image.
    /// <para>Header, the first 48 bytes as in the keyboard file: 0 file type (UInt16, 2 for an
    /// icon font; the keyboard file has 1), 2 file length (UInt32), 6 version, year, month, day,
    /// encrypt (one byte each, all 0), 11 description length (0), 12 description (32 bytes, 0),
    /// 44 CRC16 of bytes 48 to the end, 46 CRC16 of bytes 0 to 44.</para>
    /// <para>Then: 48 offset of the image record (UInt16), 50 offset of the character table
    /// (UInt16, 0x40), 52 character count (UInt16), 54 Filter_Set (byte), 55 to 63 zero.</para>
    /// <para>Character record: Xs, Ys, Xe, Ye (UInt16 each), FontId, Key, in the order of
    /// Chars.</para>
    /// <para>Image record: width, height, JPEG header length (UInt16 each), length of the scan data
    /// after that header (UInt32). The scan data is XORed as in the keyboard file, with a value
    /// taken from the CRC of the encrypt byte and the image record offset.</para>
    /// </summary>
    public class UICFontFileBuilder
    {
        private const int FileType = 2;
        private const int HeaderLength = 0x40;
        private const int CharRecordLength = 10;
        private const int ImageRecordLength = 10;

        /// <summary>
        /// Path of the page image that the file carries as JPEG.
        /// </summary>
        public string Image { get; set; }

        /// <summary>
        /// Background filter of the page, the value the keyboard file writes into its filter
        /// fields (0 is a transparent background).
        /// </summary>
        public byte Filter_Set { get; set; }

        public List<CharIconInfo> Chars { get; } = new List<CharIconInfo>();

        /// <summary>
        /// Encodes the image and writes the file to savePath. Returns 0, -1 when Image is empty,
        /// or the error of JpegHelper.GetUICJpegInfo.
        /// </summary>
        public int Save(string savePath)
        {
            if (string.IsNullOrEmpty(Image)) return -1;

            int ret = JpegHelper.GetUICJpegInfo(Image, GetImageXor(), out UInt16 width, out UInt16 height, out UInt16 headerLength, out byte[] data);
            if (ret != 0) return ret;

            byte[] source = Build(width, height, headerLength, data);
            using (BinaryWriter bw = new BinaryWriter(File.Open(savePath, FileMode.Create, FileAccess.Write)))
            {
                bw.Write(source);
            }
            return 0;
        }

        /// <summary>
        /// Offset of the image record, which follows the character table.
        /// </summary>
        private UInt16 GetImageRecordOffset()
        {
            return (UInt16)(HeaderLength + CharRecordLength * Chars.Count);
        }

        /// <summary>
        /// The value the JPEG scan data is XORed with: the sum of the two bytes of the CRC16 of the
        /// encrypt byte (0) and the image record offset, mod 256, as in the keyboard file.
        /// </summary>
        internal int GetImageXor()
        {
            return KeyboardFileBuilder.GetImageXor(0, GetImageRecordOffset());
        }

        /// <summary>
        /// Lays out the whole file around the encoded image: data is the JPEG whose scan data,
        /// after headerLength bytes, is already XORed with GetImageXor().
        /// </summary>
        internal byte[] Build(UInt16 width, UInt16 height, UInt16 headerLength, byte[] data)
        {
            UInt16 imageOffset = GetImageRecordOffset();
            int capacity = imageOffset + ImageRecordLength + data.Length;
            byte[] source = new byte[capacity];

            // Version, date, encrypt and the description stay 0, and bytes 44 to 47 receive the
            // two CRCs at the end.
            ByteArrayHelper.WriteUInt16(ref source, 0, FileType);
            ByteArrayHelper.WriteUInt32(ref source, 2, (UInt32)capacity);

            int pos = 48;
            ByteArrayHelper.WriteUInt16(ref source, pos, imageOffset);
            pos += 2;
            ByteArrayHelper.WriteUInt16(ref source, pos, HeaderLength);
            pos += 2;
            ByteArrayHelper.WriteUInt16(ref source, pos, (UInt16)Chars.Count);
            pos += 2;
            ByteArrayHelper.WriteByte(ref source, pos, Filter_Set);

            pos = HeaderLength;
            foreach (var charIcon in Chars)
            {
                ByteArrayHelper.WriteUInt16(ref source, pos, (UInt16)charIcon.Rect.Xs);
                pos += 2;
                ByteArrayHelper.WriteUInt16(ref source, pos, (UInt16)charIcon.Rect.Ys);
                pos += 2;
                ByteArrayHelper.WriteUInt16(ref source, pos, (UInt16)charIcon.Rect.Xe);
                pos += 2;
                ByteArrayHelper.WriteUInt16(ref source, pos, (UInt16)charIcon.Rect.Ye);
                pos += 2;
                ByteArrayHelper.WriteByte(ref source, pos, charIcon.FontId);
                pos++;
                ByteArrayHelper.WriteByte(ref source, pos, charIcon.Key);
                pos++;
            }

            ByteArrayHelper.WriteUInt16(ref source, pos, width);
            pos += 2;
            ByteArrayHelper.WriteUInt16(ref source, pos, height);
            pos += 2;
            ByteArrayHelper.WriteUInt16(ref source, pos, headerLength);
            pos += 2;
            ByteArrayHelper.WriteUInt32(ref source, pos, (UInt32)(data.Length - headerLength));
            pos += 4;
            ByteArrayHelper.WriteArray(ref source, pos, ref data);

            KeyboardFileBuilder.WriteCrcs(ref source);
            return source;
        }
    }
}
