using System;
using System.Collections.Generic;
using System.Linq;
using VeldeZa.Tools;
using Xunit;

namespace DGUS.Tests.VeldeZaTools
{
    public class DeviceAddressControllerTests
    {
        [Fact]
        public void WritesNotifyTheirAddressAndLengthAndReadBack()
        {
            var memory = new DeviceAddressController();
            var events = new List<DeviceAddressEventArgs>();
            memory.Handlers += (s, e) => events.Add(e);

            memory.WriteWORD(0x1000, 0x1234);
            // Lengths count words, so one word reports 1.
            Assert.Equal((0x1000, 1), (events.Single().Address, events.Single().Length));

            events.Clear();
            memory.WriteUInt32(0x1002, 0xCAFEBABE);
            // A 32-bit write may notify more than once; every event starts at its address and the
            // last covers both words.
            Assert.All(events, e => Assert.Equal(0x1002, e.Address));
            Assert.Equal(2, events.Last().Length);
            Assert.Equal(0xCAFEBABE, memory.ReadUInt32(0x1002));
            // The high word is stored first, at the lower address.
            Assert.Equal(0xCAFE, memory.ReadWORD(0x1002));
            memory.WriteUInt32(0, 0x12345678);
            Assert.Equal(0x12345678u, memory.ReadUInt32(0));

            // Only the lowest bit of the value counts: 2 clears, 3 sets.
            memory.WriteBit(0x1000, 4, 2);
            memory.WriteBit(0x1000, 0, 3);
            // 0x1234 with bit 4 cleared is 0x1224, then bit 0 set gives 0x1225.
            Assert.Equal(0x1225, memory.ReadWORD(0x1000));
            Assert.Equal(0, memory.ReadBit(0x1000, 4));
        }

        [Fact]
        public void ImageSavedByVariableInitFileBuilderLoadsWithTheSameValues()
        {
            using (var dir = new TempDir())
            {
                var init = new VariableInitFileBuilder();
                init.WriteWORD(0x1000, 0xBEEF);
                // Int32 and float take two words, double four, so these addresses follow on
                // without overlap.
                init.WriteInt32(0x1001, -123456);
                init.WriteFloat(0x1003, -2.5f);
                init.WriteDouble(0x1005, Math.PI);
                init.WriteInt64(0x1009, long.MinValue + 7);
                byte[] text = { 0x41, 0x42, 0x43 };
                init.WriteArray(0x2000, ref text);
                init.Save(dir.File("22_ConfigFile.bin"));

                var memory = new DeviceAddressController();
                memory.Initial(dir.File("22_ConfigFile.bin"));

                Assert.Equal(0xBEEF, memory.ReadWORD(0x1000));
                Assert.Equal(-123456, memory.ReadInt32(0x1001));
                Assert.Equal(-2.5f, memory.ReadFloat(0x1003));
                Assert.Equal(Math.PI, memory.ReadDouble(0x1005));
                Assert.Equal(long.MinValue + 7, memory.ReadInt64(0x1009));
                // Four bytes span two words; the byte past the three written reads as zero.
                Assert.Equal(new byte[] { 0x41, 0x42, 0x43, 0x00 }, memory.ReadArray(0x2000, 4));
            }
        }
    }
}
