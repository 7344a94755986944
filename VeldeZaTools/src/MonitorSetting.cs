/*
 * Holds one monitor entry as raw integer fields and raises PropertyChanged on every write, so a
 * bound view stays current. The left and right values are stored as 32-bit bit patterns and
 * converted to and from double by the type code in DataType (0 u8, 1 s8, 2 u16, 3 s16, 4 u32, 5
 * s32, 6 float). The getters decode with the stored DataType, but the setters take the type code
 * as an argument. A value written under one code and read under another is therefore
 * reinterpreted. Setters of the source fields also raise the matching Display property, because
 * each Display string is computed from a field.
 */
using System;
using System.ComponentModel;

namespace VeldeZa.Tools
{
    public class MonitorSetting : INotifyPropertyChanged
    {
        private byte _dataType;
        private byte _monitorType;
        private ushort _reserved;
        private uint _lastValueSave;
        private uint _lastValueLeft;
        private uint _lastValueRight;
        private uint _valueLeft;
        private uint _valueRight;
        private ushort _monitorVP;
        private ushort _id;
        private uint _startTime;
        private byte _encodingMethod;
        private ModbusConfigJson _modbusConfig;

        public ModbusConfigJson ModbusConfig
        {
            get => _modbusConfig;
            set
            {
                _modbusConfig = value;
                OnPropertyChanged(nameof(ModbusConfig));
            }
        }

        public MonitorSetting()
        {
            // Assigned through the property, so PropertyChanged is raised, but nothing can be
            // subscribed during construction.
            ModbusConfig = new ModbusConfigJson()
            {
                AddressLocatedSelectedIndex = 1,
                DataTypeSelectedIndex = 0,
                DeviceIDValue = 1,
                AddressValue = 0,
            };
        }


        /// <summary>
        /// 获取左数据值的双精度浮点数表示
        /// </summary>
        /// <returns></returns>
        public double GetValueLeftAsDouble()
        {
            // Decodes with the current DataType, so changing DataType afterwards changes the
            // result without touching ValueLeft.
            return ConvertUIntToDouble(ValueLeft, DataType);
        }

        /// <summary>
        /// 从双精度浮点数设置左数据值
        /// </summary>
        public void SetValueLeftFromDouble(double value, int dataType)
        {
            // An int outside 0–255 wraps in the byte cast; 256 becomes 0 and is then encoded as
            // u8.
            ValueLeft = ConvertDoubleToUInt(value, (byte)dataType);
        }

        /// <summary>
        /// 获取右数据值的双精度浮点数表示
        /// </summary>
        /// <returns></returns>
        public double GetValueRightAsDouble()
        {
            return ConvertUIntToDouble(ValueRight, DataType);
        }

        /// <summary>
        /// 从双精度浮点数设置右数据值
        /// </summary>
        public void SetValueRightFromDouble(double value, int dataType)
        {
            ValueRight = ConvertDoubleToUInt(value, (byte)dataType);
        }

        /// <summary>
        /// 将UInt32值转换为指定数据类型的双精度浮点数
        /// </summary>
        private double ConvertUIntToDouble(uint value, byte dataType)
        {
            // Signed codes narrow first and then sign-extend. For example, 0x000000FF under code 1
            // becomes byte 255, then sbyte -1, giving -1.0. Under code 3, 0x0000FFFF gives -1.0.
            switch (dataType)
            {
                case 0: return (byte)value;                    // 8位无符号
                case 1: return (sbyte)(byte)value;             // 8位有符号
                case 2: return (ushort)value;                   // 16位无符号
                case 3: return (short)(ushort)value;            // 16位有符号
                case 4: return value;                           // 32位无符号
                case 5: return (int)value;                      // 32位有符号
                // Reinterprets the bits rather than converting the number, so 0x3F800000 decodes
                // to 1.0. GetBytes and ToSingle use the same machine byte order.
                case 6: return BitConverter.ToSingle(BitConverter.GetBytes(value), 0); // 浮点数
                // Unknown codes fall back to the unsigned 32-bit reading.
                default: return value;
            }
        }

        /// <summary>
        /// 将双精度浮点数转换为指定数据类型的UInt32值
        /// </summary>
        private uint ConvertDoubleToUInt(double value, byte dataType)
        {
            // Casts truncate toward zero, so 3.7 under code 0 gives 3. For doubles outside the
            // target range, the unchecked conversion result is not specified by C#.
            switch (dataType)
            {
                case 0: return (byte)value;                    // 8位无符号
                // Sign-extends into the upper bits, so -1.0 becomes 0xFFFFFFFF. This decodes back
                // to -1 under codes 1, 3 and 5.
                case 1: return (uint)(sbyte)value;             // 8位有符号
                case 2: return (ushort)value;                   // 16位无符号
                case 3: return (uint)(short)value;              // 16位有符号
                case 4: return (uint)value;                     // 32位无符号
                case 5: return (uint)(int)value;                // 32位有符号
                // Narrows to float first, so precision beyond single precision is lost before the
                // bits are packed. For example, 1.0 packs to 0x3F800000.
                case 6: return BitConverter.ToUInt32(BitConverter.GetBytes((float)value), 0); // 浮点数
                default: return (uint)value;
            }
        }

        // 在监控设置列表中的索引
        public int Index { get; set; }

        // 数据类型：CMD16(0x00-u8, 0x01-s8, 0x02-u16...)
        public byte DataType
        {
            get => _dataType;
            set
            {
                _dataType = value;
                OnPropertyChanged(nameof(DataType));
                // DataTypeDisplay has no setter of its own, so its change is announced here.
                OnPropertyChanged(nameof(DataTypeDisplay));
            }
        }

        // 监控类型：0x00-'=='，0x01-'!='，0x02-'<'，0x03-'<='，0x04-'>'，0x05-'>='...
        public byte MonitorType
        {
            get => _monitorType;
            set
            {
                _monitorType = value;
                OnPropertyChanged(nameof(MonitorType));
                // Also announces MonitorTypeDisplay, which is derived from this field.
                OnPropertyChanged(nameof(MonitorTypeDisplay));
            }
        }

        // 保留
        public ushort Reserved
        {
            get => _reserved;
            set
            {
                _reserved = value;
                OnPropertyChanged(nameof(Reserved));
            }
        }

        // 监控地址的当前值
        public uint LastValueSave
        {
            get => _lastValueSave;
            set
            {
                _lastValueSave = value;
                OnPropertyChanged(nameof(LastValueSave));
            }
        }

        // 上一次左数据值
        public uint LastValueLeft
        {
            get => _lastValueLeft;
            set
            {
                _lastValueLeft = value;
                OnPropertyChanged(nameof(LastValueLeft));
            }
        }

        // 上一次右数据值
        public uint LastValueRight
        {
            get => _lastValueRight;
            set
            {
                _lastValueRight = value;
                OnPropertyChanged(nameof(LastValueRight));
            }
        }

        // 左数据值
        public uint ValueLeft
        {
            get => _valueLeft;
            set
            {
                _valueLeft = value;
                // Only ValueLeft is announced; GetValueLeftAsDouble is a method, so a binding to
                // the decoded double is not notified.
                OnPropertyChanged(nameof(ValueLeft));
            }
        }

        // 右数据值
        public uint ValueRight
        {
            get => _valueRight;
            set
            {
                _valueRight = value;
                OnPropertyChanged(nameof(ValueRight));
            }
        }

        // 监控变量存储地址
        public ushort MonitorVP
        {
            get => _monitorVP;
            set
            {
                _monitorVP = value;
                OnPropertyChanged(nameof(MonitorVP));
                // Also announces MonitorVPDisplay, whose hex text depends on this field.
                OnPropertyChanged(nameof(MonitorVPDisplay));
            }
        }

        // 主板检测到对应条件之后，发送给指定 ID 的客户端。此客户端 ID 由上位机设置，范围 1~65535
        public ushort ID
        {
            get => _id;
            set
            {
                _id = value;
                OnPropertyChanged(nameof(ID));
            }
        }

        // 监控动作开始时间， 记录1 次后进入第 13条说明的流程， 每次符合类型记录1 次 1s.
        public uint StartTime
        {
            get => _startTime;
            set
            {
                _startTime = value;
                OnPropertyChanged(nameof(StartTime));
            }
        }

        // 数值编码方式 0 - 文本编码 1 - Unicode编码
        public byte EncodingMethod
        {
            get => _encodingMethod;
            set
            {
                _encodingMethod = value;
                OnPropertyChanged(nameof(EncodingMethod));
            }
        }

        // 辅助属性（非协议的一部分）
        public string DataTypeDisplay
        {
            get
            {
                // Any code above 6 shows the fallback text instead of throwing.
                return _dataType switch
                {
                    0x00 => "u8",
                    0x01 => "s8",
                    0x02 => "u16",
                    0x03 => "s16",
                    0x04 => "u32",
                    0x05 => "s32",
                    0x06 => "float",
                    _ => "未知"
                };
            }
        }

        public string MonitorTypeDisplay
        {
            get
            {
                // Codes 6 and 7 map to the word labels IN and OUT rather than comparison
                // operators; anything above 7 gets the fallback text.
                return _monitorType switch
                {
                    0x00 => "==",
                    0x01 => "!=",
                    0x02 => "<",
                    0x03 => "<=",
                    0x04 => ">",
                    0x05 => ">=",
                    0x06 => "IN",
                    0x07 => "OUT",
                    _ => "未知"
                };
            }
        }

        public string MonitorVPDisplay
        {
            // Pads to four uppercase hex digits, so 4096 shows as 0x1000 and 10 as 0x000A.
            get => $"0x{_monitorVP:X4}";
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Virtual, so a subclass can intercept or add to every notification raised by the setters.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the null-conditional makes this a no-op.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
