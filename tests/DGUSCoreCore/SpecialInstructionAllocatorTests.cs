using System.IO;
using DGUS.Tests.VeldeZaTools;
using DGUSCore.Core;
using GalroBex.Attribute;
using VeldeZa.Tools;
using Xunit;
using static DGUS.Tests.VeldeZaTools.TestData;

namespace DGUS.Tests.DGUSCoreCore
{
    public class SpecialInstructionAllocatorTests
    {
        /// <summary>
        /// Byte offset in the saved init image of the record count word; record i starts at Table +
        /// 2 + 32 * i.
        /// </summary>
        private const int Table = 0x1D700;

        /// <summary>
        /// Column 3 and Len_Title 0x10 give slot 1 its start address below: 0x3000 + (3 + 2) * 0x10
        /// = 0x3050.
        /// </summary>
        private static DCoreProject.HistoricalDataInstructionConfig History(int pageId) =>
            new DCoreProject.HistoricalDataInstructionConfig
            {
                PageId = pageId,
                VP = 0x3000,
                Attr = new DHistoricalDataWidgetAttr
                {
                    Extends = new DHistoricalDataWidgetAttrExtends
                    {
                        VP = 0x3000, Database_ID = 4, Line = 8, Column = 3, Len_Title = 0x10, Page_Turning = 1, Control_Address = 0x2F00,
                    },
                },
            };

        [Fact]
        public void RecordsLandInPageOrderInTheTableOfTheInitImage()
        {
            using (var dir = new TempDir())
            {
                var allocator = new SpecialInstructionAllocator();
                Assert.True(allocator.AddConfig(9, 100, History(9)));
                var alarm = new DCoreProject.AlarmDisplayInstructionConfig
                {
                    PageId = 2,
                    VP = 0x5000,
                    Attr = new DAlarmDisplayWidgetAttr
                    {
                        Extends = new DAlarmDisplayWidgetAttrExtends { VP = 0x5000, Database_ID = 1, Line = 6, Len_Title = 0x20 },
                    },
                };
                Assert.True(allocator.AddConfig(2, 101, alarm));
                // A second config for page 2 under id 101 is refused, so only two records are
                // written.
                Assert.False(allocator.AddConfig(2, 101, History(2)));

                var init = new VariableInitFileBuilder();
                Assert.True(allocator.AllocateAndGenerate(init));
                init.Save(dir.File("22_ConfigFile.bin"));
                byte[] image = File.ReadAllBytes(dir.File("22_ConfigFile.bin"));

                Assert.Equal(2, BE16(image, Table));
                // Slot 0: page 2 (added later, lower page); display starts after 5 title columns.
                int[] slot0 = { 2, 0x0005, 1, 6, 0, 0, 0, 0x5000 + 5 * 0x20, 0, 0 };
                // Slot 1: page 9; page turning on, so the control address is kept.
                int[] slot1 = { 9, 0x0005, 4, 8, 0, 0, 0x2F00, 0x3000 + (3 + 2) * 0x10, 0, 0 };
                for (int i = 0; i < 10; i++)
                {
                    Assert.Equal(slot0[i], BE16(image, Table + 2 + 2 * i));
                    // Each record takes 32 bytes, though only its first ten words are checked.
                    Assert.Equal(slot1[i], BE16(image, Table + 2 + 32 + 2 * i));
                }
                // The word after the last record stays zero.
                Assert.Equal(0, BE16(image, Table + 2 + 64));
            }
        }

        [Fact]
        public void MoreConfigsThanSlotsAreRefused()
        {
            var allocator = new SpecialInstructionAllocator();
            // Ids 0 to 256 on one page; with this many configs generation returns false.
            for (int i = 0; i < 257; i++) allocator.AddConfig(1, i, History(1));
            Assert.False(allocator.AllocateAndGenerate(new VariableInitFileBuilder()));
        }
    }
}
