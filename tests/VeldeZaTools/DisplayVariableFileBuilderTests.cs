using System.IO;
using System.Linq;
using VeldeZa.Tools;
using Xunit;

namespace DGUS.Tests.VeldeZaTools
{
    public class DisplayVariableFileBuilderTests
    {
        /// <summary>
        /// Only the first description byte is set, to tell records apart in the file.
        /// </summary>
        private static DisplayVariableInfo Record(ushort page, byte type, ushort sp, ushort vp, byte first)
        {
            var info = new DisplayVariableInfo { PageId = page, Mode = 0x5A, Type = type, SP = sp, LenDsc = 24, VP = vp };
            info.Description[0] = first;
            return info;
        }

        [Fact]
        public void SaveWritesPageIndexAndRecordsGroupedByPage()
        {
            using (var dir = new TempDir())
            {
                var builder = new DisplayVariableFileBuilder();
                builder.Add(Record(2, 0x11, 0x8000, 0x2000, 0xC2));
                // Added out of page order; the file groups them by page, keeping order within a
                // page.
                builder.Add(Record(0, 0x10, 0xFFFF, 0x1000, 0xA0));
                builder.Add(Record(0, 0x12, 0x8010, 0x1010, 0xA1));

                Assert.Equal(0, builder.Save(dir.File("14_ShowFile.bin")));
                byte[] f = File.ReadAllBytes(dir.File("14_ShowFile.bin"));

                Assert.Equal(new byte[] { 0x14, 0x44, 0x47, 0x55, 0x53, 0x5F, 0x32, 0x10, 0x00, 0x02, 0, 0, 0, 0, 0, 0 }, f.Take(16));
                // Index entry: record count in the top byte, offset of the page's first record.
                Assert.Equal(0x02004000, TestData.BE32(f, 16));
                Assert.Equal(0x00004060, TestData.BE32(f, 16 + 1 * 4));   // empty page: end of data
                // Page 2 holds one record at 0x4040, after page 0's two 0x20-byte records.
                Assert.Equal(0x01004040, TestData.BE32(f, 16 + 2 * 4));
                // Entry 4091 is the last: 16 + 4092 * 4 = 0x4000, where the records begin.
                Assert.Equal(0x00004060, TestData.BE32(f, 16 + 4091 * 4));

                // Each record: Mode, Type, SP, LenDsc, VP, then the 24-byte description.
                Assert.Equal(new byte[] { 0x5A, 0x10, 0xFF, 0xFF, 0x00, 0x18, 0x10, 0x00, 0xA0 }, f.Skip(0x4000).Take(9));
                Assert.Equal(new byte[] { 0x5A, 0x12, 0x80, 0x10, 0x00, 0x18, 0x10, 0x10, 0xA1 }, f.Skip(0x4020).Take(9));
                Assert.Equal(new byte[] { 0x5A, 0x11, 0x80, 0x00, 0x00, 0x18, 0x20, 0x00, 0xC2 }, f.Skip(0x4040).Take(9));
                // The data ends with a 32-byte block of 0xFF.
                Assert.Equal(Enumerable.Repeat((byte)0xFF, 32), f.Skip(0x4060));
            }
        }
    }
}
