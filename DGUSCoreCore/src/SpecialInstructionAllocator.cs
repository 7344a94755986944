using System.Collections.Generic;
using System.Linq;
using DGUSUtility.Common;
using VeldeZa.Tools;
using static DGUSUtility.Tools.ByteArrayHelper;

namespace DGUSCore.Core
{
    /// <summary>
    /// Collects the special instructions of a compile by page, gives each one an instruction id
    /// and writes them as one table block into the variable-init image.
    ///
    /// Ids are given in ascending page order and, within a page, in the order the configs were
    /// added, starting at 0. Instruction id n occupies slot n of the table.
    ///
    /// Table layout (big-endian, the unused rest of the block is zero):
    /// [0-1]   number of instructions (WORD)
    /// [2-]    SlotCount slots of 32 bytes, slot n holding instruction id n:
    ///   [0-1]   page id (WORD)
    ///   [2-31]  the config's GenerateConfigData record, command id first, zero-padded
    /// </summary>
    public class SpecialInstructionAllocator
    {
        /// <summary>
        /// Byte offset of the table in the configuration area of the image, directly after the
        /// four operation settings slots (0x1C700 + 4 × 0x400). As with the other blocks of that
        /// area, the image is written by word address, half the offset.
        /// </summary>
        private const int VariableInitBaseAddress = 0x1D700;

        private const int HeaderSize = 2;
        private const int SlotSize = 32;
        private const int SlotHeaderSize = 2;

        /// <summary>
        /// 256 slots make an 8 KB table ending at byte offset 0x1F702, inside the 131076-byte image.
        /// </summary>
        private const int SlotCount = 256;

        /// <summary>
        /// Configs by page id in ascending order, each page's list in the order added.
        /// </summary>
        private readonly SortedDictionary<int, List<SpecialInstructionConfigBase>> _pageConfigs = new SortedDictionary<int, List<SpecialInstructionConfigBase>>();

        /// <summary>
        /// Keys given to AddConfig; they only tell configs apart and are not written.
        /// </summary>
        private readonly HashSet<int> _uniqueIds = new HashSet<int>();

        /// <summary>
        /// Number of instructions written by the last successful AllocateAndGenerate.
        /// </summary>
        private int _allocatedCount;

        /// <summary>
        /// Adds a config to its page. Returns false, and adds nothing, when uniqueId was already
        /// added.
        /// </summary>
        public bool AddConfig(int pageId, int uniqueId, SpecialInstructionConfigBase config)
        {
            if (!_uniqueIds.Add(uniqueId))
            {
                return false;
            }

            if (!_pageConfigs.TryGetValue(pageId, out List<SpecialInstructionConfigBase> configs))
            {
                configs = new List<SpecialInstructionConfigBase>();
                _pageConfigs[pageId] = configs;
            }
            configs.Add(config);
            return true;
        }

        /// <summary>
        /// Gives every config its instruction id and writes the table into the image. Returns
        /// false, and writes nothing, when there are more configs than slots or a record does not
        /// fit in its slot.
        /// </summary>
        public bool AllocateAndGenerate(VariableInitFileBuilder builder)
        {
            List<SpecialInstructionConfigBase> ordered = _pageConfigs.Values.SelectMany(configs => configs).ToList();
            if (ordered.Count > SlotCount)
            {
                Logger.Debug($"Special instructions: {ordered.Count} instructions, more than the {SlotCount} slots available.");
                return false;
            }

            byte[] block = new byte[HeaderSize + SlotCount * SlotSize];
            WriteUInt16(ref block, 0, (ushort)ordered.Count);

            for (int id = 0; id < ordered.Count; ++id)
            {
                SpecialInstructionConfigBase config = ordered[id];
                byte[] record = config.GenerateConfigData();
                if (record.Length > SlotSize - SlotHeaderSize)
                {
                    Logger.Debug($"Special instructions: the {config.Type} record of page {config.PageId} needs {record.Length} bytes, more than the {SlotSize - SlotHeaderSize} bytes of a slot.");
                    return false;
                }

                int offset = HeaderSize + id * SlotSize;
                WriteUInt16(ref block, offset, (ushort)config.PageId);
                WriteArray(ref block, offset + SlotHeaderSize, ref record);
            }

            builder.WriteArray(VariableInitBaseAddress / 2, ref block);
            _allocatedCount = ordered.Count;
            Logger.Debug($"Special instructions: {ordered.Count} instructions written at 0x{VariableInitBaseAddress:X5}.");
            return true;
        }

        /// <summary>
        /// Pages that have at least one config, in ascending order.
        /// </summary>
        public IEnumerable<int> GetAllPageIds()
        {
            return _pageConfigs.Keys.ToList();
        }

        /// <summary>
        /// A copy of the page's configs in the order added; empty for a page without configs.
        /// </summary>
        public List<SpecialInstructionConfigBase> GetPageConfigs(int pageId)
        {
            return _pageConfigs.TryGetValue(pageId, out List<SpecialInstructionConfigBase> configs)
                ? new List<SpecialInstructionConfigBase>(configs)
                : new List<SpecialInstructionConfigBase>();
        }

        /// <summary>
        /// Pages with configs, configs held, and instructions written by the last successful
        /// AllocateAndGenerate.
        /// </summary>
        public (int PageCount, int ConfigCount, int AllocatedCount) GetStats()
        {
            return (_pageConfigs.Count, _pageConfigs.Values.Sum(configs => configs.Count), _allocatedCount);
        }

        /// <summary>
        /// Drops all configs and ids, ready for the next compile.
        /// </summary>
        public void Reset()
        {
            _pageConfigs.Clear();
            _uniqueIds.Clear();
            _allocatedCount = 0;
        }
    }
}
