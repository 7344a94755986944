/*
 * Adds touch commands to TouchConfigFileBuilder and checks the saved file. Each record is sixteen
 * bytes of big-endian fields plus its TPFun bytes, ordered by page and ending with sixteen 0xFF
 * bytes. A second test shows ResetFileId writing allocated file ids into TPFun, masked by each
 * record.
 */
using System.IO;
using System.Linq;
using VeldeZa.Tools;
using Xunit;

namespace DGUS.Tests.VeldeZaTools
{
    public class TouchConfigFileBuilderTests
    {
        private static TouchCommand Command(ushort page, ushort code, params byte[] fun)
        {
            // Shared coordinates encode as 0,10 / 0,20 / 0x01,0x2C (300) / 0x01,0x90 (400).
            return new TouchCommand { PageId = page, Xs = 10, Ys = 20, Xe = 300, Ye = 400, NextPage = 0xFF00, PicOn = 0xFF00, TPCode = code, TPFun = fun };
        }

        [Fact]
        public void SaveWritesRecordsByPageThenAnFFRecord()
        {
            using (var dir = new TempDir())
            {
                var builder = new TouchConfigFileBuilder();
                builder.Add(Command(3, 0xFE05, 0xAA, 0xBB));
                builder.Add(Command(0x0401, 0x0001, 0xCC));     // page 1 with a voice id above bit 10
                builder.Add(Command(1, 0x0002));
                builder.Save(dir.File("13_TouchFile.bin"));
                byte[] f = File.ReadAllBytes(dir.File("13_TouchFile.bin"));

                // The 0x0401 record counts as page 1 and keeps its raw value in the file. It
                // precedes the other page-1 record in insertion order, and page 3 comes last.
                // Record lengths are 17, 16 and 18, so 51 bytes in all.
                Assert.Equal(new byte[]
                {
                    0x04, 0x01, 0, 10, 0, 20, 0x01, 0x2C, 0x01, 0x90, 0xFF, 0x00, 0xFF, 0x00, 0x00, 0x01, 0xCC,
                    0x00, 0x01, 0, 10, 0, 20, 0x01, 0x2C, 0x01, 0x90, 0xFF, 0x00, 0xFF, 0x00, 0x00, 0x02,
                    0x00, 0x03, 0, 10, 0, 20, 0x01, 0x2C, 0x01, 0x90, 0xFF, 0x00, 0xFF, 0x00, 0xFE, 0x05, 0xAA, 0xBB,
                }, f.Take(51));
                // A 16-byte record of 0xFF closes the file.
                Assert.Equal(Enumerable.Repeat((byte)0xFF, 16), f.Skip(51));
            }
        }

        [Fact]
        public void ResetFileIdWritesTheAllocatedIdInTheFieldItsMaskSelects()
        {
            // Icon files resolve to id 0x12 through this config.
            var config = new SystemFileIdsConfig { IconIclId = 0x12 };
            var allocator = new FileIdAllocator(16, config);
            var command = Command(0, 0xFE00, 0x00, 0x00, 0x00, 0x85, 0x09);
            command.FileIdRecords.Add(new FileIdRecord(FileIdType.IconFile, 0, 0xFFFF, 1));
            command.FileIdRecords.Add(new FileIdRecord(FileIdType.IconFile, 2, 0xFF, 1));
            command.FileIdRecords.Add(new FileIdRecord(FileIdType.IconFile, 3, 0x7F, 1));
            command.FileIdRecords.Add(new FileIdRecord(FileIdType.Font, 4, 0xFF, 9));   // no such font: kept
            var builder = new TouchConfigFileBuilder();
            builder.Add(command);

            builder.ResetFileId(allocator);

            // Offset 0 with mask 0xFFFF sets bytes 0 and 1 to 0x0012. Offset 2 with mask 0xFF sets
            // 0x12. Offset 3 with mask 0x7F keeps the 0x80 bit of 0x85, giving 0x92. The font
            // record finds no font and leaves 0x09.
            Assert.Equal(new byte[] { 0x00, 0x12, 0x12, 0x92, 0x09 }, command.TPFun);
        }
    }
}
