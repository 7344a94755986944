/*
 * Feeds two serial port settings to SerialPortBinaryBuilder and checks that each port owns a
 * 32-byte block. The first block is Modbus mode 1 and the second is PLC mode 4, with bytes after
 * both blocks zero. Save must write exactly the bytes GetBinaryData returns.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using BeltaNor.Dialogs;
using Xunit;

namespace DGUS.Tests.VeldeZaTools
{
    public class SerialPortBinaryBuilderTests
    {
        [Fact]
        public void EachPortFillsItsThirtyTwoBytesByMode()
        {
            var settings = new ObservableCollection<SerialPortSetting>
            {
                new SerialPortSetting
                {
                    Mode = 1, BaudRate = 115200, ReadInstructionCount = 3, WriteInstructionCount = 2,
                    EntryInstructionCount = 1, InstructionInterval = 50, InstructionStartVPAddress = 0x5000, TxRxSwitchPin = 0x23,
                },
                new SerialPortSetting
                {
                    Mode = 4, BaudRate = 9600, PlcMaxReadWords = 64, PlcIdleTime = 10, PlcResponseTimeout = 300, PlcMaxRetries = 3,
                    InstructionStartVPAddress = 0x6000, TxRxSwitchPin = 0x11,
                },
            };
            var builder = new SerialPortBinaryBuilder();
            builder.ProcessSerialPortSettings(settings);
            byte[] data = builder.GetBinaryData();

            // Trace: mode 1, a zero byte, then baud 115200 as the big-endian 32-bit value
            // 0x0001C200. Read 3, write 2, entry 1 and interval 50 follow as 16-bit values. The VP
            // address 0x5000 comes as a 32-bit value, then pin 0x23.
            Assert.Equal(new byte[]
            {
                1, 0, 0x00, 0x01, 0xC2, 0x00, 0, 3, 0, 2, 0, 1, 0, 50, 0x00, 0x00, 0x50, 0x00, 0x23,
            }, data.Take(19));
            // PLC mode fills its own four words and leaves the Modbus-only bytes zero.
            Assert.Equal(new byte[]
            {
                4, 0, 0x00, 0x00, 0x25, 0x80, 0, 64, 0, 10, 0x01, 0x2C, 0, 3, 0, 0, 0, 0, 0,
            }, data.Skip(32).Take(19));
            // Two ports fill bytes 0 to 63, and everything after them is zero.
            Assert.All(data.Skip(64), b => Assert.Equal(0, b));

            using (var dir = new TempDir())
            {
                // 0 is the return value expected from a successful save.
                Assert.Equal(0, builder.Save(dir.File("SerialPortSettings.bin")));
                Assert.Equal(data, File.ReadAllBytes(dir.File("SerialPortSettings.bin")));
            }
        }
    }
}
