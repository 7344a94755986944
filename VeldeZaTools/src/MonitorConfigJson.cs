/*
 * Plain data classes with settable properties and no logic of their own. A MonitorConfigJson
 * carries a list of MonitorSettingJson entries and a list of AlarmTextItemJson entries, and each
 * setting can hold one nested ModbusConfigJson.
 */
using System;
using System.Collections.Generic;

namespace VeldeZa.Tools
{
    public class ModbusConfigJson
    {
        public int AddressLocatedSelectedIndex { get; set; }
        public int DataTypeSelectedIndex { get; set; }
        public int DeviceIDValue { get; set; }
        public int AddressValue { get; set; }
    }
    public class MonitorConfigJson
    {
        public int DatabaseId { get; set; }
        /// <summary>
        /// Settings and Texts have no initializer, so both stay null until a caller assigns them.
        /// </summary>
        public List<MonitorSettingJson> Settings { get; set; }
        public List<AlarmTextItemJson> Texts { get; set; }
        public int TextLength { get; set; }
        public DateTime SaveTime { get; set; }
    }

    public class MonitorSettingJson
    {
        public int Index { get; set; }
        public byte DataType { get; set; }
        public byte MonitorType { get; set; }
        public UInt16 MonitorVP { get; set; }
        public UInt16 ID { get; set; }
        public UInt16 Reserved { get; set; }
        public uint LastValueSave { get; set; }
        public uint LastValueLeft { get; set; }
        public uint LastValueRight { get; set; }
        public uint ValueLeft { get; set; }
        public uint ValueRight { get; set; }
        public uint StartTime { get; set; }
        public byte EncodingMethod { get; set; }
        /// <summary>
        /// ModbusConfig is also null unless assigned, so readers must check it before use.
        /// </summary>
        public ModbusConfigJson ModbusConfig { get; set; }
    }

    public class AlarmTextItemJson
    {
        public ushort Value { get; set; }
        public string Text { get; set; }
    }
}
