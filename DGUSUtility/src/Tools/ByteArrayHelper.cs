using System;

namespace DGUSUtility.Tools
{
    /// <summary>
    /// Reads and writes numbers in a byte buffer in the device's byte order, big-endian: the high
    /// byte stands at the lower offset, e.g. 0x1234 is stored as 0x12, 0x34.
    /// </summary>
    public static class ByteArrayHelper
    {
        public static void WriteByte(ref byte[] data, int offset, byte value)
        {
            data[offset] = value;
        }

        public static void WriteUInt16(ref byte[] data, int offset, ushort value)
        {
            data[offset] = (byte)(value >> 8);
            data[offset + 1] = (byte)value;
        }

        public static void WriteInt16(ref byte[] data, int offset, short value)
        {
            // The cast keeps the two's-complement bits, so -2 is stored as 0xFF, 0xFE.
            WriteUInt16(ref data, offset, (ushort)value);
        }

        public static void WriteUInt32(ref byte[] data, int offset, uint value)
        {
            // The high half goes first. For example, 0x12345678 becomes 0x12, 0x34, 0x56, 0x78.
            WriteUInt16(ref data, offset, (ushort)(value >> 16));
            WriteUInt16(ref data, offset + 2, (ushort)value);
        }

        /// <summary>
        /// The whole of src is copied, so data needs room for src.Length bytes from offset.
        /// </summary>
        public static void WriteArray(ref byte[] data, int offset, ref byte[] src)
        {
            Array.Copy(src, 0, data, offset, src.Length);
        }

        public static byte ReadByte(ref byte[] data, int offset)
        {
            return data[offset];
        }

        public static ushort ReadUInt16(ref byte[] data, int offset)
        {
            return (ushort)(data[offset] << 8 | data[offset + 1]);
        }

        public static uint ReadUInt24(ref byte[] data, int offset)
        {
            // Three bytes are read, high byte first. For example, 0x01, 0x02, 0x03 reads as
            // 0x010203.
            return (uint)(data[offset] << 16 | data[offset + 1] << 8 | data[offset + 2]);
        }

        public static uint ReadUInt32(ref byte[] data, int offset)
        {
            // The high half is widened to uint before the shift, so it lands in bits 16 to 31 of
            // an unsigned result.
            return (uint)ReadUInt16(ref data, offset) << 16 | ReadUInt16(ref data, offset + 2);
        }

        /// <summary>
        /// Position of the first occurrence of pattern in data, or -1.
        /// </summary>
        public static int IndexOf(ref byte[] data, byte[] pattern)
        {
            // The bound stops the scan where fewer than pattern.Length bytes remain. An empty
            // pattern matches at 0, and a pattern longer than data gives -1.
            for (int i = 0; i + pattern.Length <= data.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }

        public static void Insert(ref byte[] data, int offset, byte value)
        {
            // A new array replaces data, so other references to the old array do not see the
            // insert. offset may equal data.Length, which appends.
            byte[] result = new byte[data.Length + 1];
            Array.Copy(data, 0, result, 0, offset);
            result[offset] = value;
            Array.Copy(data, offset, result, offset + 1, data.Length - offset);
            data = result;
        }

        public static void Remove(ref byte[] data, int offset, int count)
        {
            // The count bytes starting at offset are dropped, so offset + count must not exceed
            // data.Length.
            byte[] result = new byte[data.Length - count];
            Array.Copy(data, 0, result, 0, offset);
            Array.Copy(data, offset + count, result, offset, data.Length - offset - count);
            data = result;
        }

        public static void Append(ref byte[] data, byte value)
        {
            Array.Resize(ref data, data.Length + 1);
            data[data.Length - 1] = value;
        }
    }
}
