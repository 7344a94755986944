namespace DGUSUtility.Tools
{
    /// <summary>
    /// CRC-16 fed one byte at a time: reflected polynomial 0xA001, initial value 0xFFFF, no final
    /// XOR, the same CRC that the download control computes for the device.
    /// </summary>
    public class Crc16
    {
        private ushort crc = 0xFFFF;

        public void Write(byte b)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++)
            {
                bool lsb = (crc & 0x0001) != 0;
                crc >>= 1;
                if (lsb)
                {
                    crc ^= 0xA001;
                }
            }
        }

        public ushort Get()
        {
            return crc;
        }
    }
}
