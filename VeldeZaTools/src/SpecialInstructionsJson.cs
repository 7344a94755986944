using System.Collections.Generic;

namespace VeldeZa.Tools
{
    /// <summary>
    /// Root object of Configs/SpecialConfigs.json. The property name is the JSON key, so it stays
    /// lower case.
    /// </summary>
    public class SpecialInstructionsJson
    {
        /// <summary>
        /// Null when the file has no "configs" array.
        /// </summary>
        public List<SpecialInstructionItemJson> configs { get; set; }
    }
}
