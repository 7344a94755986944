/*
 * Builds a fixed-size configuration image for a network communication device and writes it to
 * disk. NetCommDeviceData carries the settings and their defaults. The builder's constructor
 * encodes a default instance straight into its buffer through ProcessData, and Save writes out
 * that buffer. Addresses given to the write helpers are 16-bit word addresses, each mapping to
 * byte offset addr * 2 with the high byte first. Any byte never written stays zero.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace VeldeZa.Tools
{
    public class NetCommDeviceData
    {
        // 1038 网络开关
        public bool NetworkSwitch { get; set; }
        // 1039 数据上传
        public bool DataUpload { get; set; }
        // 1040 RMA空间  W:byte
        public ushort RMASpaceWordAddress { get; set; }
        // 1041 RMA空间 W:byte
        public ushort RMASpaceWordLength { get; set; }
        // 1042 设备有效
        public bool DeviceEffective { get; set; }
        // 1042 编码方式
        public int EncodingMethodIndex { get; set; }
        // 1042 文本长度
        public ushort TextLength { get; set; }

        // 1046 数据交换间隔 W:byte
        public ushort TimeInterval { get; set; }

        // 1047 读空间首地址 W:byte
        public ushort ReadSpaceStartAddress { get; set; }
        // 1048 词数 W:byte
        public ushort ReadSpaceSize { get; set; }

        // 1049 写空间首地址 W:byte
        public ushort WriteSpaceStartAddress { get; set; }
        // 1050 词数 W:byte
        public ushort WriteSpaceSize { get; set; }

        // 1054 远程更新界面
        public bool RemoteUpdateInterface { get; set; }
        // 1055 等待超时时间 W:byte
        public ushort TimeoutTimer { get; set; }

        // 更新设备1（1056）
        public bool UpdateDevice1 { get; set; }
        /// <summary>
        /// ProcessData writes all four bytes of each device start address but only the low 24 bits
        /// of the matching space size.
        /// </summary>
        public uint Device1StartAddress { get; set; }
        public uint Device1SpaceSize { get; set; }

        // 更新设备2（1060）
        public bool UpdateDevice2 { get; set; }
        public uint Device2StartAddress { get; set; }
        public uint Device2SpaceSize { get; set; }

        // 1072 远程更新（缓冲区）
        public bool RemoteUpdate { get; set; }
        /// <summary>
        /// ProcessData stores only the low byte of BufferNumber and only the high byte of
        /// Buffer0Address, so 0xB000 is written as 0xB0.
        /// </summary>
        public ushort BufferNumber { get; set; }
        public ushort Buffer0Address { get; set; }

        // 1073 产品型号
        public string ProductModel { get; set; }

        // 1075 务说明文字
        public string DescriptionText { get; set; }

        // 1080
        public bool CommunicationDeviceEffective { get; set; }
        // 1080
        public int CommunicationEncodingMethodIndex { get; set; }
        // 1080
        public ushort CommunicationTextLength { get; set; }

        // 1081
        public int DeviceCategoryIndex { get; set; }
        public bool WorkingStatus { get; set; }
        public int SignalQualityIndex { get; set; }

        // 1083 focus设备MAC地址
        public string CommunicationDeviceMACAddress { get; set; }

        // 1086 通讯设备说明文字
        public string CommunicationDescriptionText { get; set; }

        /// <summary>
        /// ProcessData parses ProductModel as at least three, and the MAC address as at least six,
        /// dash-separated decimal numbers. Fewer parts, or a token such as a hex letter, makes it
        /// throw.
        /// </summary>
        public NetCommDeviceData()
        {
            NetworkSwitch = true;        // 启用网络
            DataUpload = true;           // 上传数据
            RMASpaceWordAddress = 0x2000; // RMA空间起始地址
            RMASpaceWordLength = 0x0060; // 词数 96

            DeviceEffective = true;     // 设备有效
            EncodingMethodIndex = 0;    // 编码方式
            TextLength = 12;            // 文本长度

            TimeInterval = 0x012C;      // 数据交换间隔 300*0.1 s = 30 s

            ReadSpaceStartAddress = 0x1000;  // 读空间起始地址
            ReadSpaceSize = 0x0004;        // 词数 4

            WriteSpaceStartAddress = 0x2000; // 写空间地址
            WriteSpaceSize = 0x0004;       // 词数 4

            RemoteUpdateInterface = true;  // 远程更新开关

            TimeoutTimer = 0x0064;          // 超时时间
            UpdateDevice1 = true;          // 启用更新设备1
            Device1StartAddress = 0x00010000;   // 设备1 起始地址
            Device1SpaceSize = 0x000000F0;     // 设备1 空间大小

            UpdateDevice2 = true;          // 启用更新设备2
            Device2StartAddress = 0x00000000;   // 设备2 起始地址 
            Device2SpaceSize = 0x00001000;     // 设备2 空间大小

            RemoteUpdate = true;           // 启用远程更新
            BufferNumber = 8;              // 缓冲区块数
            Buffer0Address = 0xB000;       // 缓冲区 0 地址

            ProductModel = "1-1-0";       // 产品型号
            DescriptionText = "DGUS2_75VT01"; // 存储在FLASH中文本

            CommunicationDeviceEffective = true; // 通讯设备有效
            CommunicationEncodingMethodIndex = 0;
            CommunicationTextLength = 0;

            DeviceCategoryIndex = 0;
            WorkingStatus = false;
            SignalQualityIndex = 7;

            CommunicationDeviceMACAddress = "00-00-00-00-00-00";
            CommunicationDescriptionText = "WD107V1"; // 对应的通讯设备
        }
    }


    public class NetworkConfigFileBuilder
    {
        /// <summary>
        /// Byte offset in this buffer equals word address * 2.
        /// </summary>
        private byte[] Data;
        private NetCommDeviceData DeviceData;
        /// <summary>
        /// 0x20004 is 131076 bytes, and Save always writes all of them.
        /// </summary>
        private readonly int DataLength = 0x20004;
        /// <summary>
        /// WriteWORD stores this code as 0x5A followed by 0xA5; EnableCode1 is the one-byte flag
        /// placed first in the multi-byte blocks.
        /// </summary>
        private readonly ushort EnableCode0 = 0x5AA5;
        private readonly byte EnableCode1 = 0x5A;

        /// <summary>
        /// The buffer is filled from a default NetCommDeviceData, and DeviceData is private, so the
        /// image holds those defaults.
        /// </summary>
        public NetworkConfigFileBuilder()
        {
            Data = new byte[DataLength];
            DeviceData = new NetCommDeviceData();

            ProcessData(DeviceData);
        }

        /// <summary>
        /// Stores val big-endian. Example: addr 0x0400 with 0x5AA5 sets Data[0x0800] = 0x5A and
        /// Data[0x0801] = 0xA5. Addresses beyond the buffer are ignored without any error.
        /// </summary>
        public void WriteWORD(int addr, ushort val)
        {
            var offset = addr * 2;
            if(offset + 2 >= DataLength)
            {
                return;
            }

            Data[offset] = (byte)(val >> 8);
            Data[offset + 1] = (byte)val;
        }

        /// <summary>
        /// Sets only the high (first) byte of the word and leaves the low byte as it was.
        /// </summary>
        public void WriteWORDH(int addr, byte val)
        {
            var offset = addr * 2;
            if (offset + 2 >= DataLength)
            {
                return;
            }

            Data[offset] = val;
        }

        /// <summary>
        /// Copies raw bytes from the word's first byte onward, across as many words as needed. An
        /// odd length fills only the high byte of the last word, and bytes past the end of the
        /// buffer are dropped.
        /// </summary>
        public void WriteArray(int addr, ref byte[] val)
        {
            var offset = addr * 2;
            for (var i = 0; i < val.Length; i++)
            {
                if(offset >= DataLength)
                {
                    break;
                }

                Data[offset++] = val[i];
            }
        }

        /// <summary>
        /// Splits on '-', trims each token and parses it as an unsigned decimal number. Empty or
        /// whitespace input gives an empty array, and any token that fails to parse throws
        /// FormatException.
        /// </summary>
        public uint[] ParseStringToUInt32Array(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return Array.Empty<uint>();
            }

            string[] parts = input.Split('-');
            try
            {
                return parts
                    .Select(token =>
                    {
                        token = token.Trim();
                        if (UInt32.TryParse(token, out var result))
                        {
                            return result;
                        }
                        else
                        {
                            throw new FormatException($"无法解析 '{token}' 为 UInt32");
                        }
                    })
                    .ToArray();
            }
            catch (FormatException)
            {
                throw;
            }
        }

        /// <summary>
        /// Runs on a freshly zeroed buffer, so a disabled switch just leaves its word at zero.
        /// Blocks are written in ascending address order, so a later write overwrites any bytes
        /// that an overlong earlier block spilled into.
        /// </summary>
        private void ProcessData(NetCommDeviceData deviceData)
        {
            // 1038 网络开关
            if (deviceData.NetworkSwitch)
            {
                WriteWORD(0x0400, EnableCode0);
            }

            // 1039 数据上传
            if (deviceData.DataUpload)
            {
                WriteWORD(0x0401, EnableCode0);
            }

            // 1040 RMA 空间起始地址
            WriteWORD(0x0402, deviceData.RMASpaceWordAddress);
            WriteWORD(0x0403, deviceData.RMASpaceWordLength);

            // 设备有效标志 
            var combined1042 = new byte[2];
            combined1042[0] = deviceData.DeviceEffective ? EnableCode1 : (byte)0x0;
            combined1042[1] = (byte)(deviceData.EncodingMethodIndex == 0 ? 0x01 : 0x00 | deviceData.TextLength);
            WriteArray(0x0410, ref combined1042);

            // 产品型号：高16位，低16位逐一放为 两个字节， 第一个字节存0x00为8位文本编码（ASCII）
            var productModelParts = ParseStringToUInt32Array(deviceData.ProductModel);
            // Example: "1-1-0" gives 00 00 00 01 00 01 00 00 00 00. The first two parts keep only
            // their low 16 bits, and the third keeps all 32.
            byte[] productModel = new byte[10] {
                0x00,0x00,
                (byte)(productModelParts[0] >> 8), (byte)(productModelParts[0]), // 高16位-->高8 低8
                (byte)(productModelParts[1] >> 8), (byte)(productModelParts[1]),// 低16位-->高8 低8
                (byte)(productModelParts[2] >> 24),(byte)(productModelParts[2] >> 16),(byte)(productModelParts[2] >> 8),(byte)(productModelParts[2]), // 第二个32位
            };
            WriteArray(0x0411, ref productModel);

            // 文字说明 存储于FLASH的字库名字
            byte[] descriptionText = Encoding.ASCII.GetBytes(deviceData.DescriptionText);
            // Encoding.ASCII turns non-ASCII characters into '?'. The 52 bytes from 0x0416 up to
            // 0x0430 are free; a longer text spills into the interval and address words, which the
            // writes below then overwrite.
            WriteArray(0x0416, ref descriptionText);

            // 数据交换间隔值 
            WriteWORD(0x0430, deviceData.TimeInterval);

            // 1047 读空间首地址
            WriteWORD(0x0431, deviceData.ReadSpaceStartAddress);
            // 1048 读空间
            WriteWORD(0x0432, deviceData.ReadSpaceSize);

            // 1049 写空间首地址
            WriteWORD(0x0433, deviceData.WriteSpaceStartAddress);
            // 1050 写空间
            WriteWORD(0x0434, deviceData.WriteSpaceSize);

            // 1054
            if (deviceData.RemoteUpdateInterface)
            {
                WriteWORD(0x0438, EnableCode0);
            }
            // 1055
            WriteWORD(0x0439, deviceData.TimeoutTimer);

            // (1056)
            var combined1056 = new byte[8];
            combined1056[0] = deviceData.UpdateDevice1 ? EnableCode1 : (byte)0x0;
            combined1056[1] = (byte)(deviceData.Device1StartAddress >> 24);
            combined1056[2] = (byte)(deviceData.Device1StartAddress >> 16);
            combined1056[3] = (byte)(deviceData.Device1StartAddress >> 8);
            combined1056[4] = (byte)(deviceData.Device1StartAddress);
            combined1056[5] = (byte)(deviceData.Device1SpaceSize >> 16);
            combined1056[6] = (byte)(deviceData.Device1SpaceSize >> 8);
            combined1056[7] = (byte)(deviceData.Device1SpaceSize);
            // With the defaults this block is 5A 00 01 00 00 00 00 F0, filling words 0x043A–0x043D
            // just before device 2 at 0x043E.
            WriteArray(0x043A, ref combined1056);

            // (1060)
            var combined1060 = new byte[8];
            combined1060[0] = deviceData.UpdateDevice2 ? EnableCode1 : (byte)0x0;
            combined1060[1] = (byte)(deviceData.Device2StartAddress >> 24);
            combined1060[2] = (byte)(deviceData.Device2StartAddress >> 16);
            combined1060[3] = (byte)(deviceData.Device2StartAddress >> 8);
            combined1060[4] = (byte)(deviceData.Device2StartAddress);
            combined1060[5] = (byte)(deviceData.Device2SpaceSize >> 16);
            combined1060[6] = (byte)(deviceData.Device2SpaceSize >> 8);
            combined1060[7] = (byte)(deviceData.Device2SpaceSize);
            WriteArray(0x043E, ref combined1060);

            // (1072) 
            var combined1072 = new byte[4];
            combined1072[0] = deviceData.RemoteUpdate ? EnableCode1 : (byte)0x0;
            combined1072[1] = 0;
            combined1072[2] = (byte)(deviceData.BufferNumber);
            combined1072[3] = (byte)(deviceData.Buffer0Address >> 8); // 取高位
            // With the defaults this block is 5A 00 08 B0, across words 0x044A–0x044B.
            WriteArray(0x044A, ref combined1072);

            // 通讯设备1 (1080)
            var combined1080 = new byte[4];
            combined1080[0] = deviceData.CommunicationDeviceEffective ? EnableCode1 : (byte)0x0;
            combined1080[1] = (byte)(deviceData.CommunicationEncodingMethodIndex == 0 ? 0x01 : 0x00 | deviceData.CommunicationTextLength);
            combined1080[2] = (byte)(deviceData.DeviceCategoryIndex == 0 ? 0x01 : 0x00);
            combined1080[3] = (byte)(deviceData.WorkingStatus ? 0x01 : 0x00 | deviceData.SignalQualityIndex);
            WriteArray(0x0480, ref combined1080);

            // (1082)
            // 通讯设备1 - focus设备MAC地址（六字节）：根据说明每个字存一字节，共六字节 00:00:00:00:00:00
            var macParts = ParseStringToUInt32Array(deviceData.CommunicationDeviceMACAddress);
            // The six MAC bytes are padded with two zeros to fill the four words 0x0482–0x0485.
            byte[] deviceMAC = new byte[8] {
                (byte)(macParts[0]),
                (byte)(macParts[1]),
                (byte)(macParts[2]),
                (byte)(macParts[3]),
                (byte)(macParts[4]),
                (byte)(macParts[5]),
                0,0,
            };
            WriteArray(0x0482, ref deviceMAC);

            // (1085)
            byte[] communicationDescriptionText = Encoding.ASCII.GetBytes(deviceData.CommunicationDescriptionText);
            // The default "WD107V1" is 7 bytes and ends in the high byte of word 0x0489; up to 20
            // bytes fit before 0x0490.
            WriteArray(0x0486, ref communicationDescriptionText);

            // 1090 针对 DGUS S屏的 设备配置
            WriteWORD(0x0490, 0x2400);
            // These values are fixed and do not come from NetCommDeviceData. The six bytes cover
            // words 0x0494–0x0496, and WriteWORDH then puts 0x5A in the high byte of word 0x0499.
            var dwus = Encoding.ASCII.GetBytes("WDW100");
            WriteArray(0x0494, ref dwus);
            WriteWORDH(0x0499, this.EnableCode1);
        }

        /// <summary>
        /// FileMode.Create replaces any existing file. The result is always 0, and I/O failures
        /// surface as exceptions.
        /// </summary>
        public int Save(string savePath)
        {
            using(var writer = new BinaryWriter(File.Open(savePath, FileMode.Create, FileAccess.Write)))
            {
                writer.Write(Data);
            }
            return 0;
        }
    }
}
