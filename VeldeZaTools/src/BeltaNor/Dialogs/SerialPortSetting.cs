/*
 * Holds one serial port's configuration as a bindable object: each setter stores its field and
 * raises PropertyChanged for itself and for any computed display string built from it, so bound
 * views refresh both the raw value and its label. The display properties turn the stored codes
 * into text: the mode number becomes a label, a zero baud rate reads as 115200, the pin byte
 * becomes a port and pin name, and the VP address is shown in hex. The PLC fields change no
 * display text, so they notify only their own name.
 */
using System.ComponentModel;

namespace BeltaNor.Dialogs
{
    public class SerialPortSetting : INotifyPropertyChanged
    {
        private int _portIndex;
        private int _mode;
        private uint _baudRate;
        private int _readInstructionCount;
        private int _writeInstructionCount;
        private int _entryInstructionCount;
        private int _instructionInterval;
        private uint _instructionStartVPAddress;
        /// <summary>
        /// Packs two numbers into one value, the high nibble and the low nibble; 0xFF marks that no
        /// pin is set.
        /// </summary>
        private int _txRxSwitchPin;
        private string _reserved;
        
        private int _plcMaxReadWords;
        private int _plcIdleTime;
        private int _plcResponseTimeout;
        private int _plcMaxRetries;
        private uint _plcXStartVP;
        private int _plcXCount;
        private uint _plcYStartVP;
        private int _plcYCount;
        private uint _plcMStartVP;
        private int _plcMCount;
        private uint _plcDStartVP;
        private int _plcDCount;

        /// <summary>
        /// Plain auto-property: changing it raises no PropertyChanged, so a bound view does not
        /// refresh on its own.
        /// </summary>
        public int Index { get; set; }

        public string PortDisplay => string.Format("串口{0}", _portIndex);
        
        public string ModeDisplay
        {
            get
            {
                // Codes 0 to 9 and 16 have labels; any other value, such as 10 to 15, falls
                // through to the default label.
                switch (_mode)
                {
                    case 0: return "未启用";
                    case 1: return "Modbus主机";
                    case 2: return "8283协议";
                    case 3: return "外扩芯片数据库";
                    case 4: return "三菱PLC";
                    case 5: return "西门子PPI";
                    case 6: return "信捷X-NET";
                    case 7: return "台达PLC(预留)";
                    case 8: return "麦格米特";
                    case 9: return "松下PLC";
                    case 16: return "Modbus从机";
                    default: return "未知";
                }
            }
        }

        /// <summary>
        /// Zero is shown as 115200 rather than 0; any other value is printed as stored, so 9600
        /// gives "9600".
        /// </summary>
        public string BaudRateDisplay => _baudRate == 0 ? "115200" : _baudRate.ToString();
        /// <summary>
        /// Splits the packed value by nibble, and each nibble is printed in decimal: 0x23 gives
        /// "P23", while 0x1A gives "P110", because the low nibble 10 prints as two digits.
        /// </summary>
        public string TxRxSwitchPinDisplay => _txRxSwitchPin == 0xFF ? "null" : string.Format("P{0}{1}", _txRxSwitchPin >> 4, _txRxSwitchPin & 0x0F);
        /// <summary>
        /// Pads to at least four upper-case hex digits, so 4096 gives "0x1000"; values above 0xFFFF
        /// print more digits.
        /// </summary>
        public string InstructionStartVPAddressDisplay => string.Format("0x{0:X4}", InstructionStartVPAddress);

        public int PortIndex
        {
            get => _portIndex;
            // Setters never compare against the old value, so assigning the same value still
            // raises both notifications. The second name keeps a binding on PortDisplay in step
            // with the raw index.
            set { _portIndex = value; OnPropertyChanged(nameof(PortIndex)); OnPropertyChanged(nameof(PortDisplay)); }
        }
        public int Mode
        {
            get => _mode;
            set { _mode = value; OnPropertyChanged(nameof(Mode)); OnPropertyChanged(nameof(ModeDisplay)); }
        }
        public uint BaudRate
        {
            get => _baudRate;
            set { _baudRate = value; OnPropertyChanged(nameof(BaudRate)); OnPropertyChanged(nameof(BaudRateDisplay)); }
        }
        public int ReadInstructionCount
        {
            get => _readInstructionCount;
            set { _readInstructionCount = value; OnPropertyChanged(nameof(ReadInstructionCount)); }
        }
        public int WriteInstructionCount
        {
            get => _writeInstructionCount;
            set { _writeInstructionCount = value; OnPropertyChanged(nameof(WriteInstructionCount)); }
        }
        public int EntryInstructionCount
        {
            get => _entryInstructionCount;
            set { _entryInstructionCount = value; OnPropertyChanged(nameof(EntryInstructionCount)); }
        }
        public int InstructionInterval
        {
            get => _instructionInterval;
            set { _instructionInterval = value; OnPropertyChanged(nameof(InstructionInterval)); }
        }
        public uint InstructionStartVPAddress
        {
            get => _instructionStartVPAddress;
            set { _instructionStartVPAddress = value; OnPropertyChanged(nameof(InstructionStartVPAddress)); OnPropertyChanged(nameof(InstructionStartVPAddressDisplay)); }
        }
        public int TxRxSwitchPin
        {
            get => _txRxSwitchPin;
            set { _txRxSwitchPin = value; OnPropertyChanged(nameof(TxRxSwitchPin)); OnPropertyChanged(nameof(TxRxSwitchPinDisplay)); }
        }
        public string Reserved
        {
            get => _reserved;
            set { _reserved = value; OnPropertyChanged(nameof(Reserved)); }
        }

        /// <summary>
        /// Each PLC setter notifies only its own name, since no display property reads these
        /// fields.
        /// </summary>
        public int PlcMaxReadWords { get => _plcMaxReadWords; set { _plcMaxReadWords = value; OnPropertyChanged(nameof(PlcMaxReadWords)); } }
        public int PlcIdleTime { get => _plcIdleTime; set { _plcIdleTime = value; OnPropertyChanged(nameof(PlcIdleTime)); } }
        public int PlcResponseTimeout { get => _plcResponseTimeout; set { _plcResponseTimeout = value; OnPropertyChanged(nameof(PlcResponseTimeout)); } }
        public int PlcMaxRetries { get => _plcMaxRetries; set { _plcMaxRetries = value; OnPropertyChanged(nameof(PlcMaxRetries)); } }
        public uint PlcXStartVP { get => _plcXStartVP; set { _plcXStartVP = value; OnPropertyChanged(nameof(PlcXStartVP)); } }
        public int PlcXCount { get => _plcXCount; set { _plcXCount = value; OnPropertyChanged(nameof(PlcXCount)); } }
        public uint PlcYStartVP { get => _plcYStartVP; set { _plcYStartVP = value; OnPropertyChanged(nameof(PlcYStartVP)); } }
        public int PlcYCount { get => _plcYCount; set { _plcYCount = value; OnPropertyChanged(nameof(PlcYCount)); } }
        public uint PlcMStartVP { get => _plcMStartVP; set { _plcMStartVP = value; OnPropertyChanged(nameof(PlcMStartVP)); } }
        public int PlcMCount { get => _plcMCount; set { _plcMCount = value; OnPropertyChanged(nameof(PlcMCount)); } }
        public uint PlcDStartVP { get => _plcDStartVP; set { _plcDStartVP = value; OnPropertyChanged(nameof(PlcDStartVP)); } }
        public int PlcDCount { get => _plcDCount; set { _plcDCount = value; OnPropertyChanged(nameof(PlcDCount)); } }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the null-conditional call skips the event, so setters are
            // harmless before any view binds.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
