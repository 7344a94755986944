using System.Linq;
using DGUSCore.Core;
using DGUSUtility.Common;
using DGUSUtility.Tools;
using Xunit;
using static DGUS.Tests.VeldeZaTools.TestData;

namespace DGUS.Tests.DGUSCoreCore
{
    public class UICFontFileBuilderTests
    {
        /// <summary>
        /// CRC over data[start..end), end excluded, fed one byte at a time.
        /// </summary>
        private static int Crc(byte[] data, int start, int end)
        {
            var crc = new Crc16();
            for (int i = start; i < end; i++) crc.Write(data[i]);
            return crc.Get();
        }

        [Fact]
        public void FileHoldsHeaderCharacterTableImageRecordAndCrcs()
        {
            var builder = new UICFontFileBuilder { Filter_Set = 3 };
            builder.Chars.Add(new CharIconInfo { FontId = 7, Key = 0x41, Rect = new DRect(10, 20, 42, 52) });
            builder.Chars.Add(new CharIconInfo { FontId = 7, Key = 0x42, Rect = new DRect(300, 0, 332, 32) });
            byte[] jpeg = Enumerable.Range(0, 30).Select(i => (byte)(i * 7)).ToArray();

            byte[] file = builder.Build(480, 272, 12, jpeg);

            // The image record follows the 0x40-byte header and two 10-byte character entries:
            // 0x40 + 20 = 0x54.
            const int imageRecord = 0x40 + 2 * 10;
            // 0x54 + a 10-byte image record + 30 JPEG bytes = 124.
            Assert.Equal(imageRecord + 10 + 30, file.Length);
            Assert.Equal(2, BE16(file, 0));
            Assert.Equal(file.Length, BE32(file, 2));
            Assert.All(file[6..44], b => Assert.Equal(0, b));
            Assert.Equal(imageRecord, BE16(file, 48));
            Assert.Equal(0x40, BE16(file, 50));
            Assert.Equal(2, BE16(file, 52));
            Assert.Equal(3, file[54]);
            Assert.All(file[55..64], b => Assert.Equal(0, b));

            Assert.Equal(new byte[] { 0, 10, 0, 20, 0, 42, 0, 52, 7, 0x41 }, file[0x40..0x4A]);
            // Entries hold x1, y1, x2, y2 as big-endian words, then font id and key: 300 = 0x012C
            // gives 1, 44.
            Assert.Equal(new byte[] { 1, 44, 0, 0, 1, 76, 0, 32, 7, 0x42 }, file[0x4A..0x54]);

            Assert.Equal((480, 272, 12), (BE16(file, imageRecord), BE16(file, imageRecord + 2), BE16(file, imageRecord + 4)));
            // The JPEG length minus the 12 passed to Build: 30 - 12 = 18.
            Assert.Equal(30 - 12, BE32(file, imageRecord + 6));
            Assert.Equal(jpeg, file[(imageRecord + 10)..]);

            // The body CRC is written first; the header CRC covers bytes 0 to 44 inclusive.
            Assert.Equal(Crc(file, 48, file.Length), BE16(file, 44));
            Assert.Equal(Crc(file, 0, 45), BE16(file, 46));

            // The scan data XOR comes from the CRC of the encrypt byte and the image record offset.
            int xorCrc = Crc(new byte[] { 0, 0, imageRecord }, 0, 3);
            Assert.Equal(((xorCrc >> 8) + (xorCrc & 0xFF)) % 256, builder.GetImageXor());
        }
    }
}
