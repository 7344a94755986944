using System.IO;

namespace DGUSUtility.Tools
{
    /// <summary>
    /// Writes numbers to a stream big-endian, in the byte order of ByteArrayHelper.
    /// </summary>
    public static class BinaryWriterHelper
    {
        public static void WriteUInt16(this BinaryWriter writer, ushort value)
        {
            writer.Write((byte)(value >> 8));
            writer.Write((byte)value);
        }

        public static void WriteUInt32(this BinaryWriter writer, uint value)
        {
            WriteUInt16(writer, (ushort)(value >> 16));
            WriteUInt16(writer, (ushort)value);
        }
    }
}
