using System.IO;
using VeldeZa.Tools;
using Xunit;

namespace DGUS.Tests.VeldeZaTools
{
    public class GtfFileTests
    {
        [Fact]
        public void FontBuiltBySaveParsesBackWithItsGlyphsAndJpeg()
        {
            using (var dir = new TempDir())
            {
                byte[] jpeg = TestData.TinyJpeg();
                File.WriteAllBytes(dir.File("sheet.jpg"), jpeg);
                var builder = new GtfFileBuilder();
                GtfFontInfo font = builder.CreateFontInfo(dir.File("sheet.jpg"), 0x02, 0x07);
                ushort headerLength = font.JpegHeaderLength;
                Assert.Equal(TestData.SosEnd(jpeg), headerLength);
                Assert.Equal(0, builder.AddFont(font));
                // Without a centre given it is half the size, truncated: 5 / 2 = 2, 7 / 2 = 3.
                Assert.True(builder.SetCharInfo(0, 'A', 1, 2, 5, 7));
                // Codes above 127 work, and this overload keeps the centre as given.
                Assert.True(builder.SetCharInfo(0, 200, 300, 400, 10, 20, 3, 4));
                Assert.Equal(0, builder.Save(dir.File("f.GTF")));

                var gtf = new GtfFile { FileName = dir.File("f.GTF") };
                // null parses without exporting anything.
                Assert.Equal(0, gtf.Parse(null));

                GtfFontInfo read = Assert.Single(gtf.Fonts);
                Assert.Equal(0x02, read.EncryptMode);
                Assert.Equal(0x07, read.BackgroundFilterStrength);
                Assert.Equal(headerLength, read.JpegHeaderLength);
                Assert.Equal(jpeg, read.JpegData);

                GtfCharInfo a = read.Characters['A'];
                Assert.True(a.IsValid);
                Assert.Equal(new[] { 1, 2, 5, 7, 2, 3 }, new int[] { a.LeftTopX, a.LeftTopY, a.Width, a.Height, a.CenterX, a.CenterY });
                GtfCharInfo c = read.Characters[200];
                Assert.Equal(new[] { 300, 400, 10, 20, 3, 4 }, new int[] { c.LeftTopX, c.LeftTopY, c.Width, c.Height, c.CenterX, c.CenterY });
                // A character never set reads back as invalid rather than missing.
                Assert.False(read.Characters['B'].IsValid);
            }
        }

        [Fact]
        public void AFontWithoutJpegStillParsesWhileExporting()
        {
            using (var dir = new TempDir())
            {
                var builder = new GtfFileBuilder();
                // Only IsValid is set: a font with no JPEG at all.
                Assert.Equal(0, builder.AddFont(new GtfFontInfo { IsValid = true }));
                Assert.Equal(0, builder.Save(dir.File("f.GTF")));

                var gtf = new GtfFile { FileName = dir.File("f.GTF") };
                // With an output path Parse also exports, and the missing JPEG does not make it
                // fail.
                Assert.Equal(0, gtf.Parse(dir.File("out")));
                Assert.Null(Assert.Single(gtf.Fonts).JpegData);
            }
        }
    }
}
