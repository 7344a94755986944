/*
 * Keeps a 131076-byte buffer addressed in 16-bit words: word n occupies bytes 2n and 2n+1, high
 * byte first. The buffer can be preloaded from a file, then read and written as words, half-words,
 * bits, raw byte runs or multi-word numbers stored most significant byte first. Typed writers
 * build a big-endian array and pass it to WriteArray, and typed readers reassemble bytes fetched
 * by ReadArray or ReadWORD. Out-of-range writes are ignored and out-of-range reads give 0 or null.
 */
using System;
using System.IO;

namespace VeldeZa.Tools
{
    public class DeviceAddressController
    {
        protected byte[] Data;

        /// <summary>
        /// Raised after writes with the word address and a length; the length counts words, except
        /// when WriteArray raises it with a byte count.
        /// </summary>
        public event EventHandler<DeviceAddressEventArgs> Handlers;
        protected void NotifyHandler(int address, int length)
        {
            if (Handlers != null)
            {
                Handlers(this, new DeviceAddressEventArgs(address, length));
            }
        }

        /// <summary>
        /// Drives the bounds checks: pos + 2 must stay below 131076, so word addresses up to 65536
        /// (bytes 131072 and 131073) pass and higher ones are rejected.
        /// </summary>
        private readonly int DataLength = 131076;
        public DeviceAddressController()
        {
            Data = new byte[DataLength];
        }

        /// <summary>
        /// Copies the file's leading bytes into Data, at most DataLength of them; a shorter file
        /// leaves the rest of Data unchanged, an empty file changes nothing, and any exception is
        /// swallowed so the buffer keeps its earlier content. No event is raised.
        /// </summary>
        public void Initial(String initFile)
        {
            try
            {
                byte[] content = System.IO.File.ReadAllBytes(initFile);
                if (content == null || content.Length == 0)
                {
                    return;
                }

                for(int i=0;i<this.DataLength && i<content.Length;++i)
                {
                    Data[i] = content[i];
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Stores big-endian: 0x1234 at address 3 puts 0x12 in byte 6 and 0x34 in byte 7, then
        /// notifies one word.
        /// </summary>
        public void WriteWORD(int addr, ushort val)
        {
            int pos = addr * 2;
            if (pos + 2 >= DataLength)
            {
                return;
            }
            Data[pos] = (byte)((val >> 8) & 0xFF);
            Data[pos + 1] = (byte)(val & 0xFF);
            NotifyHandler(addr, 1);
        }

        public ushort ReadWORD(int addr)
        {
            int pos = addr * 2;
            if (pos + 2 >= DataLength)
            {
                return 0;
            }
            return (ushort)(Data[pos] << 8 | Data[pos + 1]);
        }

        /// <summary>
        /// Replaces only the high byte, bits 8 to 15 as ReadWORD sees them; WriteWORDL below
        /// replaces only the low byte.
        /// </summary>
        public void WriteWORDH(int addr, byte val)
        {
            int pos = addr * 2;
            if (pos + 2 >= DataLength)
            {
                return;
            }
            Data[pos] = val;
            NotifyHandler(addr, 1);
        }

        public byte ReadWORDH(int addr)
        {
            int pos = addr * 2;
            if (pos + 2 >= DataLength)
            {
                return 0;
            }
            return Data[pos];
        }

        public void WriteWORDL(int addr, byte val)
        {
            int pos = addr * 2;
            if (pos + 2 >= DataLength)
            {
                return;
            }
            Data[pos + 1] = val;
            NotifyHandler(addr, 1);
        }

        public byte ReadWORDL(int addr)
        {
            int pos = addr * 2;
            if (pos + 2 >= DataLength)
            {
                return 0;
            }
            return Data[pos + 1];
        }

        /// <summary>
        /// Read-modify-write of one bit, where bit 0 is the least significant bit of the low byte;
        /// only the lowest bit of value counts, so value 2 clears. The event comes from WriteWORD.
        /// </summary>
        public void WriteBit(int addr, byte bitSet, byte value)
        {
            if (addr * 2 + 2 >= DataLength)
            {
                return;
            }

            if (bitSet > 15)
            {
                return;
            }
            ushort v = ReadWORD(addr);
            if ((value & 1) == 0)
            {
                v &= (ushort)~(1 << bitSet);
            }
            else
            {
                v |= (ushort)(1 << bitSet);
            }

            WriteWORD(addr, v);
        }

        public byte ReadBit(int addr, byte bitSet)
        {
            if (addr * 2 + 2 >= DataLength)
            {
                return 0;
            }
            if (bitSet > 15)
            {
                return 0;
            }
            return ((ReadWORD(addr) & (1 << bitSet)) != 0) ? (byte)1 : (byte)0;
        }

        //write array from high bit to low bit
        public void WriteArray(int addr, ref byte[] val)
        {
            if (val == null || val.Length == 0)
            {
                return;
            }
            // Copies bytes from byte offset addr * 2 and drops whatever would run past the end of
            // Data; an odd-length array fills only the high byte of its last word. The event still
            // reports val.Length bytes.
            int pos = addr * 2;
            for (int i = 0; i < val.Length && pos < DataLength; ++i)
            {
                Data[pos++] = val[i];
            }
            NotifyHandler(addr, val.Length);
        }
        //read array from high bit to low bit
        public byte[] ReadArray(int addr, int length)
        {
            // Negative addresses are treated as invalid here, so such reads return null and the
            // typed readers return 0.
            if (addr < 0 || length <= 0)
            {
                return null;
            }

            int pos = addr * 2;
            // For length 4, addr 65535 (bytes 131070 to 131073) passes, while addr 65536 gives
            // 131076 and returns null; past this check the loop's pos bound never ends it early.
            if (pos + length >= DataLength)
            {
                return null;
            }
            byte[] v = new byte[length];
            for (int i = 0; i < length && pos < DataLength; ++i)
            {
                v[i] = Data[pos++];
            }
            return v;
        }

        public void WriteInt16(int addr, Int16 val)
        {
            byte[] b = new byte[2];
            b[0] = (byte)(val >> 8);
            b[1] = (byte)val;
            WriteArray(addr, ref b);
            // Second event for this write: WriteArray already reported 2 bytes, and this one
            // reports 1 word; the other typed writers do the same with their sizes.
            NotifyHandler(addr, 1);
        }
        public void WriteUInt16(int addr, UInt16 val)
        {
            byte[] b = new byte[2];
            b[0] = (byte)(val >> 8);
            b[1] = (byte)val;
            WriteArray(addr, ref b);
            NotifyHandler(addr, 1);

        }

        public void WriteInt32(int addr, Int32 val)
        {
            byte[] b = new byte[4];
            b[0] = (byte)(val >> 24);
            b[1] = (byte)(val >> 16);
            b[2] = (byte)(val >> 8);
            b[3] = (byte)val;
            WriteArray(addr, ref b);
            NotifyHandler(addr, 2);
        }
        public void WriteUInt32(int addr, UInt32 val)
        {
            byte[] b = new byte[4];
            b[0] = (byte)(val >> 24);
            b[1] = (byte)(val >> 16);
            b[2] = (byte)(val >> 8);
            b[3] = (byte)val;
            WriteArray(addr, ref b);
            NotifyHandler(addr, 2);
        }

        public void WriteInt64(int addr, Int64 val)
        {
            byte[] b = new byte[8];
            b[0] = (byte)(val >> 56);
            b[1] = (byte)(val >> 48);
            b[2] = (byte)(val >> 40);
            b[3] = (byte)(val >> 32);
            b[4] = (byte)(val >> 24);
            b[5] = (byte)(val >> 16);
            b[6] = (byte)(val >> 8);
            b[7] = (byte)val;
            WriteArray(addr, ref b);
            NotifyHandler(addr, 4);
        }

        public void WriteFloat(int addr, float val)
        {
            // BitConverter returns bytes in host order; reversing them stores the most significant
            // byte first on a little-endian host, matching the integer writers.
            byte[] temp = System.BitConverter.GetBytes(val);
            byte[] b = new byte[4];
            b[0] = temp[3];
            b[1] = temp[2];
            b[2] = temp[1];
            b[3] = temp[0];
            WriteArray(addr, ref b);
            NotifyHandler(addr, 2);
        }

        public void WriteDouble(int addr, Double val)
        {
            byte[] temp = System.BitConverter.GetBytes(val);
            byte[] b = new byte[8];
            b[0] = temp[7];
            b[1] = temp[6];
            b[2] = temp[5];
            b[3] = temp[4];
            b[4] = temp[3];
            b[5] = temp[2];
            b[6] = temp[1];
            b[7] = temp[0];
            WriteArray(addr, ref b);
            NotifyHandler(addr, 4);
        }

        /// <summary>
        /// The cast reinterprets the word's bits, so 0xFFFF reads as -1.
        /// </summary>
        public Int16 ReadInt16(int addr)
        {
            // Goes through ReadWORD rather than ReadArray.
            return (Int16)ReadWORD(addr);
        }
        public UInt16 ReadUInt16(int addr)
        {
            return ReadWORD(addr);
        }
        public Int32 ReadInt32(int addr)
        {
            byte[] result = ReadArray(addr, 4);
            if (result == null || result.Length < 4)
            {
                return 0;
            }
            // The shifts run on int, so a first byte of 0x80 or more gives a negative result:
            // bytes 80 00 00 01 give -2147483647, which ReadUInt32 reads as 2147483649.
            return result[0] << 24 | result[1] << 16 | result[2] << 8 | result[3];
        }

        public UInt32 ReadUInt32(int addr)
        {
            byte[] result = ReadArray(addr, 4);
            if (result == null || result.Length < 4)
            {
                return 0;
            }
            return (UInt32)(result[0] << 24 | result[1] << 16 | result[2] << 8 | result[3]);
        }

        public Int64 ReadInt64(int addr)
        {
            byte[] result = ReadArray(addr, 8);
            if (result == null || result.Length < 8)
            {
                return 0;
            }
            // Each byte is widened to Int64 before shifting, because an int shifted by 56 uses
            // only the low five bits of the count and would shift by 24.
            return (Int64)result[0] << 56 | (Int64)result[1] << 48 | (Int64)result[2] << 40 | (Int64)result[3] << 32 | (Int64)result[4] << 24 | (Int64)result[5] << 16 | (Int64)result[6] << 8 | result[7];
        }

        public float ReadFloat(int addr)
        {
            byte[] result = ReadArray(addr, 4);
            if (result == null || result.Length < 4)
            {
                return 0;
            }

            // Reverses the stored most-significant-first bytes into the order BitConverter expects
            // on a little-endian host; ReadDouble does the same over 8 bytes.
            return System.BitConverter.ToSingle(new byte[]{result[3],result[2],result[1],result[0]},0);
        }

        public double ReadDouble(int addr)
        {
            byte[] result = ReadArray(addr, 8);
            if (result == null || result.Length < 8)
            {
                return 0;
            }
            return System.BitConverter.ToDouble(new byte[]{result[7],result[6],result[5],result[4],result[3],result [2],result[1],result[0]},0);
        }
    }
}
