using System.IO;
using Newtonsoft.Json;
using DGUSUtility.Common;
using static DGUSUtility.Tools.ByteArrayHelper;

namespace VeldeZa.Tools
{
    /// <summary>
    /// Loads a serial port's operation settings (Configs/OperationSettings_Port&lt;n&gt;.json) and
    /// writes them as one block into the variable-init image.
    /// </summary>
    public class OperationSettingsBinaryBuilder
    {
        /// <summary>
        /// Controller ids 2 to 5 get one slot each; controller 2 uses the first.
        /// </summary>
        private const int FirstControllerId = 2;
        private const int ControllerCount = 4;

        /// <summary>
        /// Byte offset of the first controller's slot, directly after the eight monitor database
        /// blocks (0x18700 + 8 × 0x800). As with the other blocks of that area, the offset advances
        /// by the size of a slot in bytes; the image is written by word address, half the offset.
        /// </summary>
        private const int VariableInitBaseAddress = 0x1C700;

        private const int SlotSize = 1024;

        private const int HeaderSize = 6;
        private const int InstructionSize = 10;

        /// <summary>
        /// Returns null when the file holds only "null"; malformed JSON throws.
        /// </summary>
        public OperationSettingsConfig LoadFromJsonFile(string path)
        {
            return JsonConvert.DeserializeObject<OperationSettingsConfig>(File.ReadAllText(path));
        }

        /// <summary>
        /// Writes the config into the slot of controllerId. Returns 0 on success and -1 when the
        /// controller has no slot or the instructions do not fit in it.
        ///
        /// Slot layout (big-endian, the unused rest of the slot is zero):
        /// [0-1]   ReadCount (WORD)
        /// [2-3]   WriteCount (WORD)
        /// [4-5]   EntryCount (WORD)
        /// [6-]    Settings in list order, 10 bytes each:
        ///   [0-1]   DeviceID (WORD)
        ///   [2-3]   DataType (WORD)
        ///   [4-5]   Address (WORD)
        ///   [6-7]   Length (WORD)
        ///   [8-9]   VP (WORD)
        /// </summary>
        public int WriteToVariableInitFile(VariableInitFileBuilder builder, OperationSettingsConfig config, int controllerId)
        {
            int slotIndex = controllerId - FirstControllerId;
            if (slotIndex < 0 || slotIndex >= ControllerCount)
            {
                Logger.Error($"No operation settings slot for serial port {controllerId}.");
                return -1;
            }

            int usedSize = HeaderSize + config.Settings.Count * InstructionSize;
            if (usedSize > SlotSize)
            {
                Logger.Error($"Serial port {controllerId} operation settings need {usedSize} bytes, more than the {SlotSize} bytes available.");
                return -1;
            }

            byte[] slot = new byte[SlotSize];
            // The counts are written as configured, even if they do not add up to Settings.Count.
            WriteUInt16(ref slot, 0, (ushort)config.ReadCount);
            WriteUInt16(ref slot, 2, (ushort)config.WriteCount);
            WriteUInt16(ref slot, 4, (ushort)config.EntryCount);

            int offset = HeaderSize;
            foreach (OperationSetting setting in config.Settings)
            {
                WriteUInt16(ref slot, offset, setting.DeviceID);
                WriteUInt16(ref slot, offset + 2, setting.DataType);
                WriteUInt16(ref slot, offset + 4, setting.Address);
                WriteUInt16(ref slot, offset + 6, setting.Length);
                WriteUInt16(ref slot, offset + 8, setting.VP);
                offset += InstructionSize;
            }

            builder.WriteArray((VariableInitBaseAddress + slotIndex * SlotSize) / 2, ref slot);
            Logger.Debug($"Serial port {controllerId} operation settings: {config.Settings.Count} instructions written at 0x{VariableInitBaseAddress + slotIndex * SlotSize:X5}.");
            return 0;
        }
    }
}
