namespace DGUSCore.Core
{
    /// <summary>
    /// One special instruction of a page: the page it belongs to, the display variable address it
    /// works on, and the command record it contributes to the variable-init image.
    /// </summary>
    public abstract class SpecialInstructionConfigBase
    {
        /// <summary>
        /// Page the instruction belongs to.
        /// </summary>
        public int PageId { get; set; }

        /// <summary>
        /// Display variable address of the widget or watched variable the instruction uses.
        /// </summary>
        public ushort VP { get; set; }

        public abstract SpecialInstructionType Type { get; }

        /// <summary>
        /// Big-endian command record, command id first.
        /// </summary>
        public abstract byte[] GenerateConfigData();
    }
}
