namespace VeldeZa.Tools
{
    /// <summary>
    /// One entry of the "configs" array in Configs/SpecialConfigs.json. Property names are the
    /// JSON keys.
    /// </summary>
    public class SpecialInstructionItemJson
    {
        /// <summary>
        /// Instruction kind; 6 is a batch field-bus (Modbus) instruction.
        /// </summary>
        public int cmdID { get; set; }
        /// <summary>
        /// Page the instruction belongs to.
        /// </summary>
        public int pageID { get; set; }
        /// <summary>
        /// Number of the entry within the file.
        /// </summary>
        public int index { get; set; }
        /// <summary>
        /// Display variable address the instruction watches.
        /// </summary>
        public int monitoringAddress { get; set; }
    }
}
