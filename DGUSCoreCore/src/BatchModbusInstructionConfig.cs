using VeldeZa.Tools;
using static DGUSUtility.Tools.ByteArrayHelper;

namespace DGUSCore.Core
{
    /// <summary>
    /// Batch field-bus (Modbus) instruction loaded from an entry of Configs/SpecialConfigs.json;
    /// VP is the entry's monitoring address.
    /// </summary>
    public class BatchModbusInstructionConfig : SpecialInstructionConfigBase
    {
        /// <summary>
        /// The JSON entry the instruction was loaded from.
        /// </summary>
        public SpecialInstructionItemJson ConfigData { get; set; }

        public override SpecialInstructionType Type => SpecialInstructionType.BatchModbus;

        /// <summary>
        /// Record layout (big-endian):
        /// [0-1] command id, the entry's cmdID (6) (WORD)
        /// [2-3] monitored display variable address (WORD)
        /// </summary>
        public override byte[] GenerateConfigData()
        {
            var output = new byte[sizeof(ushort) * 2];
            WriteUInt16(ref output, 0, (ushort)ConfigData.cmdID);
            WriteUInt16(ref output, 2, VP);
            return output;
        }
    }
}
