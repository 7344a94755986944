using System;

namespace VeldeZa.Tools
{
    /// <summary>
    /// Describes one write into the DeviceAddressController memory: the word address the write
    /// started at and its length. WriteArray reports the length in bytes, the word and typed
    /// writers report it in words.
    /// </summary>
    public class DeviceAddressEventArgs : EventArgs
    {
        public DeviceAddressEventArgs(int address, int length)
        {
            Address = address;
            Length = length;
        }

        public int Address { get; }

        public int Length { get; }
    }
}
