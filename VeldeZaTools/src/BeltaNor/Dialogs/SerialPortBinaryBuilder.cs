/*
 * Builds a fixed 2048-byte, big-endian configuration image for up to four serial ports of 32 bytes
 * each, and separately writes a 32-byte PLC device map file. ProcessSerialPortSettings fills the
 * shared Data buffer through the bounds-checked WriteByte, WriteWORD and WriteDWORD helpers. Save
 * then writes the buffer to disk, or GetBinaryData hands it out. GeneratePlcMappingFile uses its
 * own buffer and does not touch Data. Both file writers create the target directory first, return
 * 0 on success, and return -1 after logging any exception.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace BeltaNor.Dialogs
{
    /// <summary>
    /// 串口二进制文件构建器 - 精确按照README描述构建二进制结构
    /// </summary>
    public class SerialPortBinaryBuilder
    {
        /// <summary>
        /// GetBinaryData returns this same array, so a caller's changes to it show up in later Save
        /// and GetHexDump calls.
        /// </summary>
        private byte[] Data;
        private readonly int TotalDataLength = 2048; // 2KB固定大小

        public SerialPortBinaryBuilder()
        {
            // Every byte not written by ProcessSerialPortSettings stays zero, including the blocks
            // of absent ports and the fields a mode does not use.
            Data = new byte[TotalDataLength];
            Array.Clear(Data, 0, TotalDataLength); // 将所有数据初始化为0
        }

        /// <summary>
        /// 写入一个字节数据到指定位置
        /// </summary>
        public void WriteByte(int byteAddr, byte val)
        {
            // Writes outside 0–2047 are dropped silently, without an error.
            if (byteAddr >= 0 && byteAddr < TotalDataLength)
            {
                Data[byteAddr] = val;
            }
        }

        /// <summary>
        /// 写入一个字数据(2字节)到指定位置，采用大端序
        /// </summary>
        public void WriteWORD(int byteAddr, ushort val)
        {
            // Both bytes must fit, so a WORD at 2047 is skipped entirely rather than half-written.
            if (byteAddr >= 0 && byteAddr + 1 < TotalDataLength)
            {
                // Example: 0x1234 is stored as 12 34.
                Data[byteAddr] = (byte)(val >> 8);     // 高字节
                Data[byteAddr + 1] = (byte)(val);         // 低字节
            }
        }

        /// <summary>
        /// 写入一个双字数据(4字节)到指定位置，采用大端序
        /// </summary>
        public void WriteDWORD(int byteAddr, uint val)
        {
            if (byteAddr >= 0 && byteAddr + 3 < TotalDataLength)
            {
                // Example: baud rate 9600 (0x00002580) is stored as 00 00 25 80.
                Data[byteAddr] = (byte)(val >> 24);     // 最高字节
                Data[byteAddr + 1] = (byte)(val >> 16);
                Data[byteAddr + 2] = (byte)(val >> 8);
                Data[byteAddr + 3] = (byte)(val);          // 最低字节
            }
        }

        /// <summary>
        /// 处理串口配置数据 - 按照README规范精确构建
        ///
        /// 每个串口32字节配置（一个VP地址）：
        /// [0]     工作模式 (Byte)
        /// [1]     保留 (Byte)
        /// [2-5]   通讯波特率 (DWORD, 大端序)
        /// Modbus主机模式 (Mode=1):
        ///   [6-7]   读指令数量 (WORD)
        ///   [8-9]   写指令数量 (WORD)
        ///   [10-11] 入口指令数量 (WORD)
        ///   [12-13] 指令间执行间隔 (WORD, 单位ms)
        ///   [14-17] 指令将在VP中的起始地址 (DWORD)
        ///   [18]    指令执行时TX/RX切换引脚 (BYTE)
        /// PLC主机模式 (Mode=4/5):
        ///   [6-7]   最大读取字数 (WORD)
        ///   [8-9]   总线空闲时间 (WORD, ms)
        ///   [10-11] 响应超时 (WORD, ms)
        ///   [12-13] 重试次数 (WORD)
        /// </summary>
        public void ProcessSerialPortSettings(ObservableCollection<SerialPortSetting> settings)
        {
            // 处理前4个串口（0-3），每个串口占用32字节
            for (int i = 0; i < settings.Count && i < 4; i++)
            {
                // Only the first four entries are used, and each block's position comes from the
                // list index, not from PortIndex.
                var setting = settings[i];
                // Example: the third entry (i = 2) starts at byte 64, 0x0040.
                int offset = i * 32; // 每个串口在全局缓冲区中的基础偏移量

                Console.WriteLine($"处理串口 {setting.PortIndex}, 基地址: 0x{offset:X4}");

                // [0] 工作模式
                WriteByte(offset, (byte)setting.Mode);

                // [1] 保留字节
                WriteByte(offset + 1, 0);

                // [2-5] 通讯波特率 (DWORD, 大端序)
                WriteDWORD(offset + 2, setting.BaudRate);

                // 根据工作模式写入Modbus或PLC特定配置
                if (setting.Mode == 1) // Modbus主机模式
                {
                    // The ushort casts keep only the low 16 bits of any wider value; for example
                    // 70000 is stored as 4464.
                    Console.WriteLine($"Modbus主机模式 - 读指令: {setting.ReadInstructionCount}, 写指令: {setting.WriteInstructionCount}");

                    // [6-7] 读指令数量 (WORD)
                    WriteWORD(offset + 6, (ushort)setting.ReadInstructionCount);

                    // [8-9] 写指令数量 (WORD)
                    WriteWORD(offset + 8, (ushort)setting.WriteInstructionCount);

                    // [10-11] 入口指令数量 (WORD)
                    WriteWORD(offset + 10, (ushort)setting.EntryInstructionCount);

                    // [12-13] 指令间执行间隔 (WORD, 单位ms)
                    WriteWORD(offset + 12, (ushort)setting.InstructionInterval);

                    // [14-17] 指令将在VP中的起始存储地址 (DWORD, 大端序)
                    WriteDWORD(offset + 14, setting.InstructionStartVPAddress);

                    // [18] 指令执行时TX/RX切换引脚 (BYTE)
                    WriteByte(offset + 18, (byte)setting.TxRxSwitchPin);
                }
                else if (setting.Mode == 4 || setting.Mode == 5)  // PLC主机模式
                {
                    // Modes 4 and 5 share one layout in bytes 6–13. For any mode other than 1, 4
                    // or 5, only bytes 0–5 are written.
                    WriteWORD(offset + 6, (ushort)setting.PlcMaxReadWords);
                    WriteWORD(offset + 8, (ushort)setting.PlcIdleTime);
                    WriteWORD(offset + 10, (ushort)setting.PlcResponseTimeout);
                    WriteWORD(offset + 12, (ushort)setting.PlcMaxRetries);
                }

                // The instruction address and pin are logged for every mode, even where they were
                // not written to the block.
                Console.WriteLine($"串口 {setting.PortIndex} 配置:");
                Console.WriteLine($"  模式: {setting.Mode}, 波特率: {setting.BaudRate}");
                Console.WriteLine($"  指令VP地址: 0x{setting.InstructionStartVPAddress:X4}, 切换引脚: 0x{setting.TxRxSwitchPin:X2}");
            }
        }

        /// <summary>
        /// 生成PLC设备映射文件 (.plc)
        /// 存储全串口范围内最新的PLC设备 X/Y/M/D 起始 VP 地址和长度
        /// </summary>
        public int GeneratePlcMappingFile(ObservableCollection<SerialPortSetting> settings, string savePath)
        {
            try
            {
                // 查找最后一个PLC模式的串口配置
                var plcSetting = settings.Where(s => s.Mode == 4 || s.Mode == 5).LastOrDefault();
                
                // The buffer starts all zero, so with no port in mode 4 or 5 the file is 32 zero
                // bytes. Since the search covers every entry rather than just the first four, the
                // last matching entry wins.
                byte[] buffer = new byte[32]; // 16个WORD = 32 bytes

                if (plcSetting != null)
                {
                    // X设备起始VP和长度
                    WriteWORDToArray(buffer, 0, (ushort)plcSetting.PlcXStartVP);
                    // The file holds four start/count WORD pairs in the order X, Y, M, D in bytes
                    // 0–15; bytes 16–31 stay zero.
                    WriteWORDToArray(buffer, 2, (ushort)plcSetting.PlcXCount);

                    // Y设备起始VP和长度
                    WriteWORDToArray(buffer, 4, (ushort)plcSetting.PlcYStartVP);
                    WriteWORDToArray(buffer, 6, (ushort)plcSetting.PlcYCount);

                    // M设备起始VP和长度
                    WriteWORDToArray(buffer, 8, (ushort)plcSetting.PlcMStartVP);
                    WriteWORDToArray(buffer, 10, (ushort)plcSetting.PlcMCount);

                    // D设备起始VP和长度
                    WriteWORDToArray(buffer, 12, (ushort)plcSetting.PlcDStartVP);
                    WriteWORDToArray(buffer, 14, (ushort)plcSetting.PlcDCount);
                }

                // 确保输出目录存在
                string? directory = Path.GetDirectoryName(savePath);
                // For a bare file name GetDirectoryName gives an empty string, and the file is
                // written relative to the current directory.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory!);
                }

                // WriteAllBytes replaces any existing file.
                File.WriteAllBytes(savePath, buffer);
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("生成PLC映射文件失败: " + e.Message);
                return -1;
            }
        }

        private void WriteWORDToArray(byte[] array, int offset, ushort value)
        {
            // Only the upper bound is checked; a negative offset would throw. This method is
            // called only with offsets 0–14.
            if (offset + 1 < array.Length)
            {
                array[offset] = (byte)(value >> 8);
                array[offset + 1] = (byte)(value);
            }
        }

        /// <summary>
        /// 保存为二进制文件 - 严格按照设计文件要求保存256个WORD（2048字节）
        /// </summary>
        public int Save(string savePath)
        {
            try
            {
                // 确保输出目录存在
                string? directory = Path.GetDirectoryName(savePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory!);
                }

                // FileMode.Create truncates an existing file, and the using block closes the
                // stream even if the write throws.
                using (var writer = new BinaryWriter(File.Open(savePath, FileMode.Create, FileAccess.Write)))
                {
                    // The whole 2048-byte buffer is written no matter how many ports were
                    // configured.
                    writer.Write(Data);
                }

                Console.WriteLine($"二进制文件保存成功: {savePath}, 文件大小: {Data.Length} 字节");
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("保存二进制文件失败: " + e.Message);
                return -1;
            }
        }

        /// <summary>
        /// 获取二进制数据
        /// </summary>
        public byte[] GetBinaryData()
        {
            return Data;
        }

        /// <summary>
        /// 获取指定地址范围的数据，用于调试和分析
        /// </summary>
        public string GetHexDump(int startAddr, int length)
        {
            // Example: GetHexDump(0, 20) gives a line "0x0000: " with 16 bytes and then "0x0010: "
            // with 4; a range running past byte 2047 returns the error text.
            if (startAddr < 0 || startAddr + length > TotalDataLength)
            {
                return "地址范围无效";
            }

            System.Text.StringBuilder result = new System.Text.StringBuilder();
            for (int i = 0; i < length; i++)
            {
                // Each row of 16 bytes starts with the absolute address of its first byte.
                if (i % 16 == 0)
                {
                    if (i > 0) result.AppendLine();
                    result.Append($"0x{startAddr + i:X4}: ");
                }
                result.Append($"{Data[startAddr + i]:X2} ");
            }

            return result.ToString();
        }
    }
}
