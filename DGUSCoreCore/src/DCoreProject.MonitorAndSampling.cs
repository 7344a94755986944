using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VeldeZa.Tools;
using GalroBex.Widgets;
using DGUSUtility.Common;
using static DGUSUtility.Tools.ByteArrayHelper;

namespace DGUSCore.Core
{
    public partial class DCoreProject
    {
        /// <summary>
        /// Number of monitor databases, stored as Configs/MonitorConfig_1.json to _8.json.
        /// </summary>
        private const int MonitorDatabaseCount = 8;

        /// <summary>
        /// Number of data-sampling groups, stored as Configs/DataSamplingSettings_1.json to _8.json.
        /// </summary>
        private const int DataSamplingGroupCount = 8;

        /// <summary>
        /// DataSamplingSettings.bin starts with this many reserved bytes; the compile copies the
        /// part after them into the variable-init image.
        /// </summary>
        private const int DataSamplingHeaderSize = 256;

        /// <summary>
        /// Bytes per sampling group in DataSamplingSettings.bin: 8 groups fill the 1280 bytes the
        /// compile copies.
        /// </summary>
        private const int DataSamplingGroupSize = 160;

        /// <summary>
        /// Id of the page CompilePage is drawing, matched against each dropdown menu's item page;
        /// -1 outside a page compile.
        /// </summary>
        private int _compilingPageId = -1;

        /// <summary>
        /// Empties the compile's output folder, ProjectDir\FENTAVIO_SET, so a failed compile leaves
        /// no partial download set. A failure is only logged.
        /// </summary>
        private void ClearFentavioSetDirectory()
        {
            try
            {
                Utility.ClearDirectory(Path.Combine(ProjectDir, "FENTAVIO_SET"));
            }
            catch (Exception ex)
            {
                Logger.Error($"Clear FENTAVIO_SET directory fail. {ex.Message}");
            }
        }

        /// <summary>
        /// Creates one PLC virtual widget for each distinct PLC address that the monitor databases
        /// watch (entries whose ModbusConfig is located on the PLC). The widget id is the address
        /// key (device &lt;&lt; 24 | register type &lt;&lt; 16 | address), the key the address
        /// header decodes. Returns an empty list when there is no monitor configuration.
        /// </summary>
        private List<DWidget> CreateVirtualWidgetsFromMonitorConfig()
        {
            var widgets = new List<DWidget>();
            var ids = new HashSet<uint>();
            foreach (var (_, config) in LoadMonitorConfigs())
            {
                foreach (MonitorSettingJson setting in config.Settings ?? new List<MonitorSettingJson>())
                {
                    ModbusConfigJson bus = setting.ModbusConfig;
                    if (bus == null || bus.AddressLocatedSelectedIndex != 0)
                    {
                        continue;
                    }
                    uint id = PlcAddressKey(bus.DeviceIDValue, bus.DataTypeSelectedIndex, bus.AddressValue);
                    if (!ids.Add(id))
                    {
                        continue;
                    }
                    var json = new JObject
                    {
                        ["Base"] = new JObject { ["Type"] = DPLCVirtualWidget.s_widname, ["ID"] = id },
                        ["Extends"] = new JObject
                        {
                            ["VP_Located"] = 0,
                            ["Device_ID"] = bus.DeviceIDValue,
                            ["VP_Data_Type"] = bus.DataTypeSelectedIndex,
                            ["VP_Dp"] = bus.AddressValue
                        }
                    };
                    // An entry whose values do not fit the widget's fields gives no widget.
                    DWidget widget = DWidgetFactory.CreateWidget(json);
                    if (widget != null)
                    {
                        widgets.Add(widget);
                    }
                }
            }
            return widgets;
        }

        /// <summary>
        /// In PLC mode, widens each page widget placed on a PLC address to the address length of
        /// the monitor's virtual widget at the same address, so the slot shared by that address
        /// also holds the monitored value.
        /// </summary>
        private void GetPlcAddressLen()
        {
            if (ProjectInfo.CommunicationProtocol != 1)
            {
                return;
            }
            Dictionary<uint, ushort> monitoredLen = CreateVirtualWidgetsFromMonitorConfig().ToDictionary(w => w.ID, w => w.AddrLen);
            if (monitoredLen.Count == 0)
            {
                return;
            }
            foreach (DWidget widget in PageWidgetInfos.SelectMany(p => p.Widgets))
            {
                if (widget.VP_Located == 0 && monitoredLen.TryGetValue(PlcAddressKey(widget), out ushort len) && len > widget.AddrLen)
                {
                    widget.AddrLen = len;
                }
            }
        }

        /// <summary>
        /// Points every monitor entry that watches the widget's PLC address at the read VP of that
        /// address and saves the changed MonitorConfig_&lt;n&gt;.json files, from which the compile
        /// later rebuilds MonitorConfig.bin. A matched address is listed in the address header.
        /// </summary>
        private void UpdateMonitorConfigWithAllocatedAddress(DWidget widget, ushort readVP, ushort writeVP)
        {
            bool found = false;
            foreach (var (path, config) in LoadMonitorConfigs())
            {
                bool changed = false;
                foreach (MonitorSettingJson setting in config.Settings ?? new List<MonitorSettingJson>())
                {
                    if (!IsAtPlcAddress(setting.ModbusConfig, widget))
                    {
                        continue;
                    }
                    found = true;
                    if (setting.MonitorVP != readVP)
                    {
                        setting.MonitorVP = readVP;
                        changed = true;
                    }
                }
                if (changed)
                {
                    File.WriteAllText(path, JsonConvert.SerializeObject(config, Formatting.Indented));
                }
            }
            if (found)
            {
                _virtualWidgetAddresses[PlcAddressKey(widget)] = (readVP, writeVP);
            }
        }

        /// <summary>
        /// Records the read and write VPs for every data-sampling entry that samples the widget's
        /// PLC address; GenerateDataSamplingBinaryFile writes the read VP in place of the entry's
        /// own VP. A matched address is listed in the address header.
        /// </summary>
        private void UpdateDataSamplingWithAllocatedAddress(DWidget widget, ushort readVP, ushort writeVP)
        {
            bool found = false;
            for (int group = 1; group <= DataSamplingGroupCount; group++)
            {
                JArray entries = LoadDataSamplingEntries(group);
                for (int i = 0; entries != null && i < entries.Count; i++)
                {
                    if (!IsAtPlcAddress(entries[i]["ModbusConfig"]?.ToObject<ModbusConfigJson>(), widget))
                    {
                        continue;
                    }
                    found = true;
                    _dataSamplingAllocations.RemoveAll(a => a.FileIndex == group && a.AddressIndex == i);
                    _dataSamplingAllocations.Add(new DataSamplingAllocationInfo
                    {
                        FileIndex = group,
                        AddressIndex = i,
                        ReadVP = readVP,
                        WriteVP = writeVP,
                        DeviceID = widget.Device_ID,
                        DataType = widget.VP_Data_Type,
                        OriginalAddress = widget.VP_Dp,
                        DataTypes = widget.VP_Data_Type switch { 0 => "0x", 1 => "1x", 3 => "3x", 4 => "4x", _ => "Unknown" }
                    });
                }
            }
            if (found)
            {
                _virtualWidgetAddresses[PlcAddressKey(widget)] = (readVP, writeVP);
            }
        }

        /// <summary>
        /// Builds Configs/DataSamplingSettings.bin from Configs/DataSamplingSettings_&lt;n&gt;.json
        /// (n = 1 to 8, each {"Settings":[{"VP", "ModbusConfig"}]}). Nothing is written when no such
        /// file exists, or when a group has too many entries; an existing bin is then kept.
        ///
        /// Layout (big-endian, 1536 bytes, unused bytes zero):
        /// [0-255]     reserved
        /// [256-1535]  8 groups of 160 bytes, group n at 256 + (n − 1) × 160:
        ///   [0-1]       number of entries (WORD, at most 79)
        ///   [2-]        the VP of each entry (WORD): the allocated read VP for an entry on a PLC
        ///               address, otherwise its own VP
        /// </summary>
        private void GenerateDataSamplingBinaryFile()
        {
            byte[] data = new byte[DataSamplingHeaderSize + DataSamplingGroupCount * DataSamplingGroupSize];
            bool loaded = false;
            for (int group = 1; group <= DataSamplingGroupCount; group++)
            {
                JArray entries = LoadDataSamplingEntries(group);
                if (entries == null)
                {
                    continue;
                }
                loaded = true;
                if (2 + entries.Count * 2 > DataSamplingGroupSize)
                {
                    if (IsPlcEnabled)
                    {
                        Logger.Error(ConsoleColors.Red + $"Data sampling group {group} has {entries.Count} entries, more than {(DataSamplingGroupSize - 2) / 2}." + ConsoleColors.Reset);
                    }
                    return;
                }
                int offset = DataSamplingHeaderSize + (group - 1) * DataSamplingGroupSize;
                WriteUInt16(ref data, offset, (ushort)entries.Count);
                for (int i = 0; i < entries.Count; i++)
                {
                    DataSamplingAllocationInfo allocation = _dataSamplingAllocations.FirstOrDefault(a => a.FileIndex == group && a.AddressIndex == i);
                    ushort vp = allocation?.ReadVP ?? entries[i]["VP"]?.Value<ushort>() ?? (ushort)0;
                    WriteUInt16(ref data, offset + 2 + i * 2, vp);
                }
            }
            if (!loaded)
            {
                return;
            }
            string path = Path.Combine(ProjectDir, "Configs", DATA_SAMPLING_SETTINGS_BIN);
            File.WriteAllBytes(path, data);
            if (IsPlcEnabled)
            {
                Logger.Info($"Data sampling settings saved: {path}");
            }
        }

        /// <summary>
        /// True when the dropdown menu's item list belongs on the page being compiled: the menu
        /// shows its list by switching to its item page (Pic_Item), so the list images are drawn
        /// into that page's background.
        /// </summary>
        private bool IsItemPageBeingCompiled(DDropdownMenuWidget w)
        {
            return w.GetItemPageId() == _compilingPageId;
        }

        /// <summary>
        /// Merges the PLC address mappings of this compile into the first serial-port operation
        /// settings file (Configs/OperationSettings_Port2..5.json): one read instruction into the
        /// read VP and one write instruction from the write VP per mapping. Instructions already in
        /// the read and write parts for the same device, type and address are replaced; entry
        /// instructions and the file's other fields are kept.
        /// </summary>
        private void WritePlcMappingsToOperationSettings()
        {
            if (_PlcAddressMapping.Count == 0)
            {
                return;
            }
            string path = Enumerable.Range(2, 4)
                .Select(id => Path.Combine(ProjectDir, "Configs", OPERATIONSETTINGS_PORT + $"{id}.json"))
                .FirstOrDefault(File.Exists);
            if (path == null)
            {
                if (IsPlcEnabled)
                {
                    Logger.Warn("No OperationSettings_Port file found, PLC address mappings are not written to any serial port.");
                }
                return;
            }

            try
            {
                JObject root = JObject.Parse(File.ReadAllText(path));
                OperationSettingsConfig config = root.ToObject<OperationSettingsConfig>();
                List<OperationSetting> settings = config.Settings ?? new List<OperationSetting>();

                bool IsMapped(OperationSetting s) => _PlcAddressMapping.Any(m => m.Device_ID == s.DeviceID && m.VP_Data_Type == s.DataType && m.VP_Dp == s.Address);
                OperationSetting ToInstruction(PlcAddressMapping m, ushort vp) => new OperationSetting { DeviceID = m.Device_ID, DataType = m.VP_Data_Type, Address = m.VP_Dp, Length = m.AddressLen, VP = vp };

                List<OperationSetting> reads = settings.Take(config.ReadCount).Where(s => !IsMapped(s))
                    .Concat(_PlcAddressMapping.Select(m => ToInstruction(m, m.VP))).ToList();
                List<OperationSetting> writes = settings.Skip(config.ReadCount).Take(config.WriteCount).Where(s => !IsMapped(s))
                    .Concat(_PlcAddressMapping.Select(m => ToInstruction(m, m.VP_Write))).ToList();
                List<OperationSetting> rest = settings.Skip(config.ReadCount + config.WriteCount).ToList();

                root["ReadCount"] = reads.Count;
                root["WriteCount"] = writes.Count;
                root["Settings"] = JArray.FromObject(reads.Concat(writes).Concat(rest));
                File.WriteAllText(path, root.ToString(Formatting.Indented));
            }
            catch (Exception ex)
            {
                if (IsPlcEnabled)
                {
                    Logger.Error(ConsoleColors.Red + $"Failed to write PLC address mappings to {path}: {ex.Message}" + ConsoleColors.Reset);
                }
            }
        }

        /// <summary>
        /// Reads the monitor databases that exist as Configs/MonitorConfig_&lt;n&gt;.json, the files
        /// MonitorBinaryBuilder builds MonitorConfig.bin from. A file that cannot be read is
        /// skipped.
        /// </summary>
        private List<(string Path, MonitorConfigJson Config)> LoadMonitorConfigs()
        {
            var configs = new List<(string, MonitorConfigJson)>();
            for (int id = 1; id <= MonitorDatabaseCount; id++)
            {
                string path = Path.Combine(ProjectDir, "Configs", $"{Path.GetFileNameWithoutExtension(MONITOR_CONFIG_BIN)}_{id}.json");
                if (!File.Exists(path))
                {
                    continue;
                }
                try
                {
                    MonitorConfigJson config = JsonConvert.DeserializeObject<MonitorConfigJson>(File.ReadAllText(path));
                    if (config != null)
                    {
                        configs.Add((path, config));
                    }
                }
                catch (Exception ex)
                {
                    if (IsPlcEnabled)
                    {
                        Logger.Error($"Failed to read {path}: {ex.Message}");
                    }
                }
            }
            return configs;
        }

        /// <summary>
        /// Returns the "Settings" array of Configs/DataSamplingSettings_&lt;group&gt;.json, an empty
        /// array when it has none, and null when the file is missing or cannot be read.
        /// </summary>
        private JArray LoadDataSamplingEntries(int group)
        {
            string path = Path.Combine(ProjectDir, "Configs", $"{Path.GetFileNameWithoutExtension(DATA_SAMPLING_SETTINGS_BIN)}_{group}.json");
            if (!File.Exists(path))
            {
                return null;
            }
            try
            {
                return JObject.Parse(File.ReadAllText(path))["Settings"] as JArray ?? new JArray();
            }
            catch (Exception ex)
            {
                if (IsPlcEnabled)
                {
                    Logger.Error($"Failed to read {path}: {ex.Message}");
                }
                return null;
            }
        }

        /// <summary>
        /// True when a monitor or sampling entry's bus settings name a PLC-located address equal
        /// to the widget's PLC address.
        /// </summary>
        private static bool IsAtPlcAddress(ModbusConfigJson bus, DWidget widget)
        {
            return bus != null && bus.AddressLocatedSelectedIndex == 0 && PlcAddressKey(bus.DeviceIDValue, bus.DataTypeSelectedIndex, bus.AddressValue) == PlcAddressKey(widget);
        }

        /// <summary>
        /// Key of a PLC address: device in bits 24-31, register type list index (0 = 0x, 1 = 1x,
        /// 2 = 3x, 3 = 4x) in bits 16-23, address in bits 0-15.
        /// </summary>
        private static uint PlcAddressKey(int deviceId, int typeIndex, int address)
        {
            return (uint)((deviceId & 0xFF) << 24 | (typeIndex & 0xFF) << 16 | (address & 0xFFFF));
        }

        /// <summary>
        /// Key of a widget's PLC address. The widget holds the register type shifted past 2
        /// (0, 1, 3, 4), so 3 and 4 go back to list indexes 2 and 3.
        /// </summary>
        private static uint PlcAddressKey(DWidget widget)
        {
            int typeIndex = widget.VP_Data_Type > 1 ? widget.VP_Data_Type - 1 : widget.VP_Data_Type;
            return PlcAddressKey(widget.Device_ID, typeIndex, widget.VP_Dp);
        }
    }
}
