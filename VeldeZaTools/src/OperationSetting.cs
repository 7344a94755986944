namespace VeldeZa.Tools
{
    /// <summary>
    /// One serial-port instruction in OperationSettingsConfig.Settings: it moves Length words
    /// between register Address of station DeviceID and the display variable VP. Whether it is a
    /// read, write or entry instruction follows from its position in the list and the config's
    /// ReadCount, WriteCount and EntryCount.
    /// </summary>
    public class OperationSetting
    {
        /// <summary>
        /// Station number of the device on the bus.
        /// </summary>
        public ushort DeviceID { get; set; }
        /// <summary>
        /// Register type of Address on the device.
        /// </summary>
        public ushort DataType { get; set; }
        /// <summary>
        /// First register on the device.
        /// </summary>
        public ushort Address { get; set; }
        /// <summary>
        /// Number of words moved.
        /// </summary>
        public ushort Length { get; set; }
        /// <summary>
        /// First display variable address the words are read into or written from.
        /// </summary>
        public ushort VP { get; set; }
    }
}
