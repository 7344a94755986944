using System;
using System.IO;

namespace VeldeZa.Tools
{
    /// <summary>
    /// Builds the variable-init file, the initial device memory: a 131076-byte image in which
    /// word address N sits at bytes 2N and 2N+1, high byte first. It is the image that
    /// DeviceAddressController.Initial loads, so the layout and bounds are the same as there.
    /// </summary>
    public class VariableInitFileBuilder
    {
        private byte[] Data;
        private readonly int DataLength = 131076;

        public VariableInitFileBuilder()
        {
            Data = new byte[DataLength];
        }

        /// <summary>
        /// Writes past the end are dropped without notice; as in DeviceAddressController the last
        /// word of the buffer is never written.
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
        }

        public void WriteWORDH(int addr, byte val)
        {
            int pos = addr * 2;
            if (pos + 2 >= DataLength)
            {
                return;
            }
            Data[pos] = val;
        }

        public void WriteWORDL(int addr, byte val)
        {
            int pos = addr * 2;
            if (pos + 2 >= DataLength)
            {
                return;
            }
            Data[pos + 1] = val;
        }

        /// <summary>
        /// Copies the bytes from the high byte of the word at addr onward, so an odd-length array
        /// fills only the high byte of its last word. Bytes past the end of the image are dropped.
        /// </summary>
        public void WriteArray(int addr, ref byte[] val)
        {
            if (val == null || val.Length == 0)
            {
                return;
            }
            int pos = addr * 2;
            for (int i = 0; i < val.Length && pos < DataLength; ++i)
            {
                Data[pos++] = val[i];
            }
        }

        public void WriteInt16(int addr, Int16 val)
        {
            WriteUInt16(addr, (UInt16)val);
        }

        public void WriteUInt16(int addr, UInt16 val)
        {
            byte[] b = new byte[2];
            b[0] = (byte)(val >> 8);
            b[1] = (byte)val;
            WriteArray(addr, ref b);
        }

        public void WriteInt32(int addr, Int32 val)
        {
            WriteUInt32(addr, (UInt32)val);
        }

        public void WriteUInt32(int addr, UInt32 val)
        {
            byte[] b = new byte[4];
            b[0] = (byte)(val >> 24);
            b[1] = (byte)(val >> 16);
            b[2] = (byte)(val >> 8);
            b[3] = (byte)val;
            WriteArray(addr, ref b);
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
        }

        /// <summary>
        /// Stores the IEEE 754 bits big-endian, the order DeviceAddressController.ReadFloat expects.
        /// </summary>
        public void WriteFloat(int addr, float val)
        {
            WriteUInt32(addr, (UInt32)BitConverter.SingleToInt32Bits(val));
        }

        public void WriteDouble(int addr, Double val)
        {
            WriteInt64(addr, BitConverter.DoubleToInt64Bits(val));
        }

        /// <summary>
        /// Overwrites any file at savePath with the full image.
        /// </summary>
        public void Save(string savePath)
        {
            using (BinaryWriter writer = new BinaryWriter(File.Open(savePath, FileMode.Create, FileAccess.Write)))
            {
                writer.Write(Data);
            }
        }
    }
}
