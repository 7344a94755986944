using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DGUSUtility.Common;

namespace VeldeZa.Tools
{
    /// <summary>
    /// Reads glyphs from the project's dot-matrix font files (HZK, DZK, BIN).
    /// <para>
    /// Layout read: every glyph is width x height pixels at 1 bit per pixel, stored row by row
    /// from the top; a row takes ceil(width / 8) bytes and the most significant bit of a byte is
    /// the leftmost pixel, so a glyph takes ceil(width / 8) * height bytes and glyph n starts at
    /// n times that size. There is no header.
    /// </para>
    /// <para>
    /// An ASCII font (file name whose last '_' part starts with "ASC", such as
    /// 0_FENTAVIO_ASC.HZK or name_1_1_8_16_ASCII.bin) holds one glyph per single-byte code: the
    /// glyph index is the character code (0 to 255). Any other font is a double-byte GB2312 (HZK)
    /// font: the character's GB2312/GBK bytes hi, lo (both 0xA1 or above) give the glyph index
    /// (hi - 0xA1) * 94 + (lo - 0xA1); single-byte characters have no glyph there.
    /// </para>
    /// <para>
    /// Stored glyph size: a file name of five or more '_' parts carries the glyph width and height
    /// in its third- and second-last parts (name_id_newId_width_height_encoding). Otherwise the
    /// file's length gives it: an ASCII font holds 256 glyphs half as wide as high, an HZK font
    /// whole rows of 94 square glyphs, at most 94 rows (the smallest size that fits). A glyph is
    /// scaled to the size asked for; a height of 0 keeps the stored proportions, and nothing
    /// asked gives the stored size. When neither the name nor the length gives a size, the size
    /// asked for is the stored one, a height of 0 meaning twice the width.
    /// </para>
    /// </summary>
    public static class FontLibraryReader
    {
        /// <summary>
        /// The ASCII font shipped in the Fonts folder beside the program; new projects get a copy.
        /// </summary>
        private const string AsciiFontFileName = "0_FENTAVIO_ASC.HZK";

        private static readonly Encoding s_gbk = CreateGbkEncoding();

        /// <summary>
        /// Glyph bitmaps of the distinct characters of the text in the program's built-in ASCII
        /// font, dotMatrix pixels wide and twice that high.
        /// </summary>
        public static Dictionary<char, BitmapSource> GetCharacterBitmaps(string text, ushort dotMatrix)
        {
            string fontPath = Path.Combine(Utility.GetExeDirPath(), "Fonts", AsciiFontFileName);
            return GetCharacterBitmaps(text, fontPath, dotMatrix);
        }

        /// <summary>
        /// Glyph bitmaps of the distinct characters of the text (Bgra32: ink opaque white,
        /// background transparent black). Characters the font has no glyph for are left out.
        /// </summary>
        public static Dictionary<char, BitmapSource> GetCharacterBitmaps(string text, string fontPath, ushort fontWidth = 0, ushort fontHeight = 0)
        {
            var bitmaps = new Dictionary<char, BitmapSource>();
            foreach (KeyValuePair<char, bool[,]> glyph in ReadGlyphs(text, fontPath, fontWidth, fontHeight))
            {
                bitmaps[glyph.Key] = ToBitmap(glyph.Value);
            }
            return bitmaps;
        }

        /// <summary>
        /// Glyph pixels of the distinct characters of the text, indexed [row, column]; true is ink.
        /// Characters the font has no glyph for are left out, and so is every character when the
        /// glyph size is unknown (none from the file name or length, and none asked for).
        /// </summary>
        public static Dictionary<char, bool[,]> ReadGlyphs(string text, string fontPath, ushort fontWidth = 0, ushort fontHeight = 0)
        {
            var glyphs = new Dictionary<char, bool[,]>();
            if (string.IsNullOrEmpty(text))
            {
                return glyphs;
            }

            bool isAscii = IsAsciiFont(fontPath);
            GetGlyphSize(fontPath, isAscii, fontWidth, fontHeight, out int storedWidth, out int storedHeight);
            if (storedWidth <= 0 || storedHeight <= 0)
            {
                return glyphs;
            }

            int width = fontWidth > 0 ? fontWidth : storedWidth;
            int height = fontHeight > 0 ? fontHeight : width * storedHeight / storedWidth;
            int rowBytes = (storedWidth + 7) / 8;
            int glyphBytes = rowBytes * storedHeight;
            byte[] data = new byte[glyphBytes];

            using (FileStream stream = File.OpenRead(fontPath))
            {
                foreach (char c in text)
                {
                    if (glyphs.ContainsKey(c))
                    {
                        continue;
                    }

                    long index = isAscii ? GetAsciiIndex(c) : GetHzkIndex(c);
                    if (index < 0)
                    {
                        continue;
                    }

                    long offset = index * glyphBytes;
                    if (offset + glyphBytes > stream.Length)
                    {
                        continue;
                    }

                    stream.Seek(offset, SeekOrigin.Begin);
                    stream.ReadExactly(data, 0, glyphBytes);

                    var pixels = new bool[height, width];
                    for (int y = 0; y < height; y++)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            // Nearest stored pixel, so a glyph asked at another size is scaled.
                            int sy = y * storedHeight / height, sx = x * storedWidth / width;
                            pixels[y, x] = (data[sy * rowBytes + sx / 8] & (0x80 >> (sx % 8))) != 0;
                        }
                    }
                    glyphs[c] = pixels;
                }
            }

            return glyphs;
        }

        /// <summary>
        /// The size in the file name when it has one, else the size whose layout fills the file,
        /// else the size asked for (height 0 = twice the width). For example, the 4096-byte
        /// 0_FENTAVIO_ASC.HZK holds 256 glyphs of 8x16.
        /// </summary>
        private static void GetGlyphSize(string fontPath, bool isAscii, int fontWidth, int fontHeight, out int width, out int height)
        {
            string[] parts = Path.GetFileNameWithoutExtension(fontPath).Split('_');
            if (parts.Length >= 5
                && int.TryParse(parts[parts.Length - 3], out width)
                && int.TryParse(parts[parts.Length - 2], out height)
                && width > 0 && height > 0)
            {
                return;
            }

            long length = new FileInfo(fontPath).Length;
            for (width = 1; width <= 256; width++)
            {
                height = isAscii ? width * 2 : width;
                long glyphBytes = (width + 7) / 8 * height;
                if (isAscii ? length == 256 * glyphBytes
                            : length > 0 && length % (94 * glyphBytes) == 0 && length / (94 * glyphBytes) <= 94)
                {
                    return;
                }
            }

            width = fontWidth;
            height = fontHeight == 0 ? fontWidth * 2 : fontHeight;
        }

        private static bool IsAsciiFont(string fontPath)
        {
            string[] parts = Path.GetFileNameWithoutExtension(fontPath).Split('_');
            return parts[parts.Length - 1].StartsWith("ASC", StringComparison.OrdinalIgnoreCase);
        }

        private static long GetAsciiIndex(char c)
        {
            return c <= 0xFF ? c : -1;
        }

        /// <summary>
        /// The HZK glyph index of a GB2312 character, or -1 for a character outside the
        /// double-byte 0xA1A1-0xFEFE area.
        /// </summary>
        private static long GetHzkIndex(char c)
        {
            byte[] code = s_gbk.GetBytes(new[] { c });
            if (code.Length != 2 || code[0] < 0xA1 || code[1] < 0xA1)
            {
                return -1;
            }
            return (code[0] - 0xA1) * 94 + (code[1] - 0xA1);
        }

        private static Encoding CreateGbkEncoding()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(936);
        }

        /// <summary>
        /// A frozen Bgra32 bitmap of the glyph: ink opaque white, the rest transparent black, the
        /// form the widgets' colourising expects.
        /// </summary>
        private static BitmapSource ToBitmap(bool[,] pixels)
        {
            int height = pixels.GetLength(0);
            int width = pixels.GetLength(1);
            int stride = width * 4;
            byte[] bgra = new byte[stride * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    if (pixels[y, x])
                    {
                        int i = y * stride + x * 4;
                        bgra[i] = 255;
                        bgra[i + 1] = 255;
                        bgra[i + 2] = 255;
                        bgra[i + 3] = 255;
                    }
                }
            }

            BitmapSource bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, bgra, stride);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
