using System;
using System.IO;
using System.Linq;
using VeldeZa.Tools;
using Xunit;

namespace DGUS.Tests.VeldeZaTools
{
    public class FontLibraryReaderTests
    {
        [Fact]
        public void AsciiAndGb2312FontsIndexGlyphsByCharacterCode()
        {
            using (var dir = new TempDir())
            {
                // ASCII font, 8x16 from its name: glyph 'A' (65) at 65 * 16, first row 1000 0001.
                byte[] ascii = new byte[256 * 16];
                ascii[65 * 16] = 0x81;
                string asciiPath = dir.File("name_1_1_8_16_ASCII.bin");
                File.WriteAllBytes(asciiPath, ascii);

                var a = FontLibraryReader.ReadGlyphs("AAB", asciiPath)['A'];
                Assert.Equal(16, a.GetLength(0));
                Assert.Equal(8, a.GetLength(1));
                Assert.True(a[0, 0] && a[0, 7] && !a[0, 1] && !a[1, 0]);

                // GB2312 font, 16x16 asked for: '啊' is B0A1, glyph (0xB0 - 0xA1) * 94 = 1410.
                byte[] hzk = new byte[1411 * 32];
                hzk[1410 * 32 + 31] = 0x01;
                string hzkPath = dir.File("1_Song.HZK");
                File.WriteAllBytes(hzkPath, hzk);

                var glyphs = FontLibraryReader.ReadGlyphs("啊A", hzkPath, 16, 16);
                Assert.Equal(new[] { '啊' }, glyphs.Keys);
                Assert.True(glyphs['啊'][15, 15]);
                Assert.False(glyphs['啊'][15, 14]);
            }
        }

        [Fact]
        public void FontWithNoSizeInItsNameTakesItFromItsLengthAndIsScaledToTheSizeAsked()
        {
            // The shipped font every new project gets: 4096 bytes, so 256 glyphs of 8x16.
            string asciiPath = Path.Combine(AppContext.BaseDirectory, "Fonts", "0_FENTAVIO_ASC.HZK");

            var stored = FontLibraryReader.ReadGlyphs("A", asciiPath)['A'];
            Assert.Equal(new[] { 16, 8 }, new[] { stored.GetLength(0), stored.GetLength(1) });

            // Asked at dot matrix 12, as the dropdown list asks: 12x24, the same ink scaled up.
            var scaled = FontLibraryReader.ReadGlyphs("A", asciiPath, 12)['A'];
            Assert.Equal(new[] { 24, 12 }, new[] { scaled.GetLength(0), scaled.GetLength(1) });
            int Ink(bool[,] g) => g.Cast<bool>().Count(p => p);
            Assert.InRange(Ink(scaled), Ink(stored) * 2, Ink(stored) * 3);

            // HZK: the 87 rows (A1-F7) of 94 square glyphs of 16x16; '啊' (B0A1) is glyph 1410.
            using (var dir = new TempDir())
            {
                string hzkPath = dir.File("2_Song.HZK");
                byte[] hzk = new byte[87 * 94 * 32];
                hzk[1410 * 32] = 0x80;
                File.WriteAllBytes(hzkPath, hzk);
                var glyph = FontLibraryReader.ReadGlyphs("啊", hzkPath)['啊'];
                Assert.Equal(new[] { 16, 16 }, new[] { glyph.GetLength(0), glyph.GetLength(1) });
                Assert.True(glyph[0, 0]);
            }
        }
    }
}
