/*
 * Saves a NetworkConfigFileBuilder with its default settings and checks the bytes at given word
 * addresses. It also checks the total file length. Save is expected to return 0.
 */
using System.IO;
using System.Linq;
using System.Text;
using VeldeZa.Tools;
using Xunit;

namespace DGUS.Tests.VeldeZaTools
{
    public class NetworkConfigFileBuilderTests
    {
        [Fact]
        public void SaveWritesTheDefaultSettingsAtTheirWordAddresses()
        {
            using (var dir = new TempDir())
            {
                Assert.Equal(0, new NetworkConfigFileBuilder().Save(dir.File("net.bin")));
                byte[] f = File.ReadAllBytes(dir.File("net.bin"));
                // Word addresses count 16-bit words, so word 0x400 starts at byte 0x800.
                byte[] At(int word, int count) => f.Skip(word * 2).Take(count).ToArray();

                // 0x20004 bytes, that is 0x10002 words.
                Assert.Equal(0x20004, f.Length);
                Assert.Equal(new byte[] { 0x5A, 0xA5, 0x5A, 0xA5, 0x20, 0x00, 0x00, 0x60 }, At(0x400, 8));
                Assert.Equal(new byte[] { 0x5A, 0x01 }, At(0x410, 2));
                // Product model "1-1-0": two 16-bit parts and one 32-bit part after a zero word.
                Assert.Equal(new byte[] { 0, 0, 0, 1, 0, 1, 0, 0, 0, 0 }, At(0x411, 10));
                // Text fields are stored as plain ASCII bytes.
                Assert.Equal("DGUS2_75VT01", Encoding.ASCII.GetString(At(0x416, 12)));
                Assert.Equal(new byte[] { 0x01, 0x2C, 0x10, 0x00, 0x00, 0x04, 0x20, 0x00, 0x00, 0x04 }, At(0x430, 10));
                Assert.Equal(new byte[] { 0x5A, 0xA5, 0x00, 0x64 }, At(0x438, 4));
                Assert.Equal(new byte[] { 0x5A, 0, 0x01, 0, 0, 0, 0, 0xF0, 0x5A, 0, 0, 0, 0, 0, 0x10, 0 }, At(0x43A, 16));
                Assert.Equal(new byte[] { 0x5A, 0x00, 0x08, 0xB0 }, At(0x44A, 4));
                Assert.Equal(new byte[] { 0x5A, 0x01, 0x01, 0x07 }, At(0x480, 4));
                Assert.Equal("WD107V1", Encoding.ASCII.GetString(At(0x486, 7)));
                Assert.Equal(new byte[] { 0x24, 0x00 }, At(0x490, 2));
                Assert.Equal("WDW100", Encoding.ASCII.GetString(At(0x494, 6)));
                // Only the first byte of word 0x499 is checked.
                Assert.Equal(0x5A, f[0x499 * 2]);
            }
        }
    }
}
