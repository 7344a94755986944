namespace DGUSCore.Core
{
    /// <summary>
    /// Kind of a special instruction placed in the variable-init image. Each value is the command
    /// id that opens the instruction's record.
    /// </summary>
    public enum SpecialInstructionType : ushort
    {
        /// <summary>
        /// Command 0x0005, the history download of history data and alarm list widgets.
        /// </summary>
        HistoricalDataDownload = 0x0005,
        /// <summary>
        /// Command 0x0006, a batch field-bus (Modbus) instruction from Configs/SpecialConfigs.json.
        /// </summary>
        BatchModbus = 0x0006,
    }
}
