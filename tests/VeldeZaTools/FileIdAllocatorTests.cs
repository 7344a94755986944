using System.IO;
using DGUSUtility.Common;
using VeldeZa.Tools;
using Xunit;

namespace DGUS.Tests.VeldeZaTools
{
    /// <summary>
    /// Shares a collection with GlobalParametersTests because it sets ProjectDir.
    /// </summary>
    [Collection("GlobalParameters")]
    public class FileIdAllocatorTests
    {
        [Fact]
        public void FontGetsFreeSlotsAfterTheIclFilesAndIsCopiedUnderItsNewId()
        {
            using (var dir = new TempDir())
            {
                // The compile copies allocated fonts into <project>\FENTAVIO_SET\.
                string project = dir.File("proj");
                Directory.CreateDirectory(project + @"\FENTAVIO_SET\");
                Directory.CreateDirectory(Path.Combine(project, "Fonts"));
                string font = Path.Combine(project, "Fonts", "5_Song.HZK");
                // 300000 bytes exceed one 262144-byte slot, so the font needs two.
                File.WriteAllBytes(font, new byte[300000]);   // two 256 KB slots
                GlobalParameters.SetParam(GlobalParamType.ProjectDir, project);

                var allocator = new FileIdAllocator(16, new SystemFileIdsConfig());
                allocator.AddFontOriginalId(5, font);

                Assert.Equal(34, allocator.GetAllocatedId(FileIdType.Font, 5, null));
                // Asking again returns the same id without allocating anew.
                Assert.Equal(34, allocator.GetAllocatedId(FileIdType.Font, 5, null));
                Assert.True(File.Exists(Path.Combine(project + @"\FENTAVIO_SET\", "34_Song.HZK")));
                // -1 for a font id never registered.
                Assert.Equal(-1, allocator.GetAllocatedId(FileIdType.Font, 6, null));

                // Slot 33 is still free; 34 and 35 hold the font.
                Assert.Equal(33, allocator.AllocId(-1, 1));
                Assert.Equal(36, allocator.AllocId(-1, 1));
            }
        }

        [Fact]
        public void AllocationPastTheFlashSizeFails()
        {
            // 16 MB of flash holds slots 0 to 63.
            var allocator = new FileIdAllocator(16, new SystemFileIdsConfig());

            Assert.Equal(-1, allocator.AllocId(63, 2 * 262144));
            // 40 + 24 slots ends exactly at slot 63; one byte more needs a 25th slot.
            Assert.Equal(-1, allocator.AllocId(40, 24 * 262144 + 1));
            Assert.Equal(40, allocator.AllocId(40, 24 * 262144));
            // With -1 the allocator picks the place; no run of eight free slots is found here.
            Assert.Equal(-1, allocator.AllocId(-1, 262144 * 8));
        }
    }
}
