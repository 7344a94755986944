/*
 * Edits a network communication device configuration in a WPF form and stores it as a fixed-size
 * binary image. GetDeviceData and SetDeviceData convert between the form controls and a
 * NetCommDeviceData object, showing and parsing address fields as hexadecimal; ResetToDefaults and
 * ValidateDeviceData are built on them. ProcessData reads the form once and packs each value into
 * the shared Data buffer at word addresses cast from CHNR_SettingsScreen, high byte first, through
 * the WriteWORD and WriteArray helpers. Save runs ProcessData and writes the whole buffer to a
 * file. btnConfirm_Click runs ProcessData first to catch input errors, and saves only when parsing
 * succeeded.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using DGUSCore.Core;
using DGUSUtility;

namespace TalreNia.Controls
{
    /// <summary>
    /// NetCommDevice.xaml 的交互逻辑
    /// </summary>
    public partial class NetCommDevice : UserControl
    {
        /// <summary>
        /// Image buffer addressed in 16-bit words: word n occupies byte 2n (high) and byte 2n+1
        /// (low). It is allocated once and never cleared, so any byte a ProcessData call does not
        /// write keeps its earlier content.
        /// </summary>
        private byte[] Data;
        /// <summary>
        /// Buffer size in bytes, 0x20004 = 131076. Every write helper checks its offsets against
        /// it, and Save writes exactly this many bytes.
        /// </summary>
        private readonly int DataLength = 0x00020004;
        /// <summary>
        /// Word that ProcessData writes into a control word when that word's flag is set; nothing
        /// is written there when the flag is clear.
        /// </summary>
        private readonly UInt16 EnableCode0 = 0x5AA5;
        /// <summary>
        /// Byte placed first in a packed parameter block when that block's flag is set, and 0
        /// otherwise. It is also written to the high byte of CommunicationDeviceParameterWORD2.
        /// </summary>
        private readonly byte EnableCode1 = 0x5A;
        /// <summary>
        /// True when the last GetDeviceData call could not read every field from the form.
        /// </summary>
        private bool dataParseFailed;

        /// <summary>
        /// 初始化网络通讯设备管理页面
        /// </summary>
        public NetCommDevice()
        {
            InitializeComponent();
            // Zero-filled on allocation, so on the first save every word that ProcessData does not
            // touch is zero.
            Data = new byte[DataLength];
        }

        /// <summary>
        /// 获取所有设备数据
        /// </summary>
        /// <returns>NetCommDeviceData对象，包含所有设备数据</returns>
        public NetCommDeviceData GetDeviceData()
        {
            NetCommDeviceData data = new NetCommDeviceData();
            // Set before parsing and cleared only after the last field is read, so any exception
            // leaves it true. btnConfirm_Click reads it after ProcessData to decide whether to
            // save.
            dataParseFailed = true;

            try
            {
                // 网络交换区控制数据
                data.NetworkSwitch = NetworkSwitchCheckBox.IsChecked == true;
                data.DataUpload = DataUploadCheckBox.IsChecked == true;
                // Address fields are parsed in base 16 to match the X4 and X8 text that
                // SetDeviceData writes; for example, "2000" parses to 0x2000 = 8192. Length and
                // size fields are decimal, and a value above 65535 throws OverflowException.
                data.RMASpaceWordAddress = Convert.ToUInt16(RMASpaceWordAddressTextBox.Text, 16);
                data.RMASpaceWordLength = Convert.ToUInt16(RMASpaceWordLengthTextBox.Text);

                // 当前设备数据
                data.DeviceEffective = DeviceEffectiveCheckBox.IsChecked == true;
                // Combo boxes are stored as indexes. ProcessData only tests whether some of these
                // indexes are 0, or ORs an index into a byte.
                data.EncodingMethodIndex = EncodingMethodComboBox.SelectedIndex;
                data.TextLength = Convert.ToUInt16(TextLengthTextBox.Text);
                data.TimeInterval = Convert.ToUInt16(TimeIntervalTextBox.Text);
                data.ReadSpaceStartAddress = Convert.ToUInt16(ReadSpaceStartAddressTextBox.Text, 16);
                data.ReadSpaceSize = Convert.ToUInt16(ReadSpaceSizeTextBox.Text);
                data.WriteSpaceStartAddress = Convert.ToUInt16(WriteSpaceStartAddressTextBox.Text, 16);
                data.WriteSpaceSize = Convert.ToUInt16(WriteSpaceSizeTextBox.Text);

                // 远程升级控制数据
                data.RemoteUpdateInterface = RemoteUpdateInterfaceCheckBox.IsChecked == true;
                data.TimeoutTimer = Convert.ToUInt16(TimeoutTimerTextBox.Text);
                data.UpdateDevice1 = UpdateDevice1CheckBox.IsChecked == true;
                // Device addresses and sizes are 32-bit here, but ProcessData keeps only the low
                // 24 bits of each space size.
                data.Device1StartAddress = Convert.ToUInt32(Device1StartAddressTextBox.Text, 16);
                data.Device1SpaceSize = Convert.ToUInt32(Device1SpaceSizeTextBox.Text);
                data.UpdateDevice2 = UpdateDevice2CheckBox.IsChecked == true;
                data.Device2StartAddress = Convert.ToUInt32(Device2StartAddressTextBox.Text, 16);
                data.Device2SpaceSize = Convert.ToUInt32(Device2SpaceSizeTextBox.Text);
                data.RemoteUpdate = RemoteUpdateCheckBox.IsChecked == true;
                data.BufferNumber = Convert.ToUInt16(BufferNumberTextBox.Text);
                data.Buffer0Address = Convert.ToUInt16(Buffer0AddressTextBox.Text, 16);

                // 产品型号
                data.ProductModel = ProductModelTextBox.Text;

                // 说明文本
                data.DescriptionText = DescriptionTextTextBox.Text;

                // 通讯设备数据
                data.CommunicationDeviceEffective = CommunicationDeviceEffectiveCheckBox.IsChecked == true;
                data.CommunicationEncodingMethodIndex = CommunicationEncodingMethodComboBox.SelectedIndex;
                data.CommunicationTextLength = Convert.ToUInt16(CommunicationTextLengthTextBox.Text);
                data.DeviceCategoryIndex = DeviceCategoryComboBox.SelectedIndex;
                data.WorkingStatus = WorkingStatusCheckBox.IsChecked == true;
                data.SignalQualityIndex = SignalQualityComboBox.SelectedIndex;
                data.CommunicationDeviceMACAddress = CommunicationDeviceMACAddressTextBox.Text;
                data.CommunicationDescriptionText = CommunicationDescriptionTextTextBox.Text;
                dataParseFailed = false;
            }
            catch (FormatException ex)
            {
                // Raised when a field holds text that is not a number in its base, for example
                // "12G4" in a hex field.
                MessageBoxWidget.Show(Application.Current.MainWindow,
                    $"数据格式错误: {ex.Message}",
                    TryFindResource("L_Error") as string,
                    MessageBoxButton.OK);
            }
            catch (OverflowException ex)
            {
                // Raised when the text parses but does not fit the target type, for example
                // "70000" in a 16-bit field.
                MessageBoxWidget.Show(Application.Current.MainWindow,
                    $"数据超出范围: {ex.Message}",
                    TryFindResource("L_Error") as string,
                    MessageBoxButton.OK);
            }
            catch (Exception ex)
            {
                MessageBoxWidget.Show(Application.Current.MainWindow,
                    $"获取设备数据失败: {ex.Message}",
                    TryFindResource("L_Error") as string,
                    MessageBoxButton.OK);
            }

            // Returned even after a failure: fields after the failing one are left as the new
            // object had them. Callers must check dataParseFailed rather than the result.
            return data;
        }

        /// <summary>
        /// 设置设备数据到界面
        /// </summary>
        /// <param name="data">NetCommDeviceData对象，包含要设置的数据</param>
        public void SetDeviceData(NetCommDeviceData data)
        {
            // A null argument leaves the form unchanged and shows no message.
            if (data == null)
                return;

            try
            {
                // 网络交换区控制数据
                NetworkSwitchCheckBox.IsChecked = data.NetworkSwitch;
                DataUploadCheckBox.IsChecked = data.DataUpload;
                // X4 and X8 write four or eight upper-case hex digits with no prefix, so 0x2000
                // becomes "2000", which GetDeviceData parses back in base 16.
                RMASpaceWordAddressTextBox.Text = data.RMASpaceWordAddress.ToString("X4");
                RMASpaceWordLengthTextBox.Text = data.RMASpaceWordLength.ToString();

                // 当前设备数据
                DeviceEffectiveCheckBox.IsChecked = data.DeviceEffective;
                EncodingMethodComboBox.SelectedIndex = data.EncodingMethodIndex;
                TextLengthTextBox.Text = data.TextLength.ToString();
                TimeIntervalTextBox.Text = data.TimeInterval.ToString();
                ReadSpaceStartAddressTextBox.Text = data.ReadSpaceStartAddress.ToString("X4");
                ReadSpaceSizeTextBox.Text = data.ReadSpaceSize.ToString();
                WriteSpaceStartAddressTextBox.Text = data.WriteSpaceStartAddress.ToString("X4");
                WriteSpaceSizeTextBox.Text = data.WriteSpaceSize.ToString();

                // 远程升级控制数据
                RemoteUpdateInterfaceCheckBox.IsChecked = data.RemoteUpdateInterface;
                TimeoutTimerTextBox.Text = data.TimeoutTimer.ToString();
                UpdateDevice1CheckBox.IsChecked = data.UpdateDevice1;
                Device1StartAddressTextBox.Text = data.Device1StartAddress.ToString("X8");
                Device1SpaceSizeTextBox.Text = data.Device1SpaceSize.ToString();
                UpdateDevice2CheckBox.IsChecked = data.UpdateDevice2;
                Device2StartAddressTextBox.Text = data.Device2StartAddress.ToString("X8");
                Device2SpaceSizeTextBox.Text = data.Device2SpaceSize.ToString();
                RemoteUpdateCheckBox.IsChecked = data.RemoteUpdate;
                BufferNumberTextBox.Text = data.BufferNumber.ToString();
                Buffer0AddressTextBox.Text = data.Buffer0Address.ToString("X4");

                // 产品型号
                ProductModelTextBox.Text = data.ProductModel;

                // 说明文本
                DescriptionTextTextBox.Text = data.DescriptionText;

                // 通讯设备数据
                CommunicationDeviceEffectiveCheckBox.IsChecked = data.CommunicationDeviceEffective;
                CommunicationEncodingMethodComboBox.SelectedIndex = data.CommunicationEncodingMethodIndex;
                CommunicationTextLengthTextBox.Text = data.CommunicationTextLength.ToString();
                DeviceCategoryComboBox.SelectedIndex = data.DeviceCategoryIndex;
                WorkingStatusCheckBox.IsChecked = data.WorkingStatus;
                SignalQualityComboBox.SelectedIndex = data.SignalQualityIndex;
                CommunicationDeviceMACAddressTextBox.Text = data.CommunicationDeviceMACAddress;
                CommunicationDescriptionTextTextBox.Text = data.CommunicationDescriptionText;
            }
            catch (Exception ex)
            {
                // An exception stops at the failing control, so controls before it show the new
                // values and the later ones keep their old values.
                MessageBoxWidget.Show(Application.Current.MainWindow,
                    $"设置设备数据失败: {ex.Message}",
                    TryFindResource("L_Error") as string,
                    MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// 重置所有控件到默认值
        /// </summary>
        public void ResetToDefaults()
        {
            // ProcessData indexes the first three dash-separated decimal pieces of ProductModel
            // and the first six hex pieces of the MAC text, so these defaults supply exactly those
            // counts.
            NetCommDeviceData defaultData = new NetCommDeviceData
            {
                // 网络交换区控制数据
                NetworkSwitch = true,
                DataUpload = true,
                RMASpaceWordAddress = 0x2000, // 8192
                RMASpaceWordLength = 96,

                // 当前设备数据
                DeviceEffective = true,
                EncodingMethodIndex = 0, // UTF-8
                TextLength = 12,
                TimeInterval = 300,
                ReadSpaceStartAddress = 0x1000, // 4096
                ReadSpaceSize = 4,
                WriteSpaceStartAddress = 0x2000, // 8192
                WriteSpaceSize = 4,

                // 远程升级控制数据
                RemoteUpdateInterface = true,
                TimeoutTimer = 100,
                UpdateDevice1 = true,
                Device1StartAddress = 0x00010000, // 65536
                Device1SpaceSize = 240, // 0x000000F0
                UpdateDevice2 = true,
                Device2StartAddress = 0x00000000, // 0
                Device2SpaceSize = 4096, // 0x00001000
                RemoteUpdate = true,
                BufferNumber = 8,
                Buffer0Address = 0xB000, // 45056

                // 产品型号
                ProductModel = "1-1-0",

                // 说明文本
                DescriptionText = "DGUS2_75VT01",

                // 通讯设备数据
                CommunicationDeviceEffective = true,
                CommunicationEncodingMethodIndex = 0, // UTF-8
                CommunicationTextLength = 0,
                DeviceCategoryIndex = 0, // WiFi
                WorkingStatus = false, // 不确认工作状态
                SignalQualityIndex = 7, // 信号质量-12dBm
                CommunicationDeviceMACAddress = "00-00-00-00-00-00",
                CommunicationDescriptionText = "WD107V1"
            };

            // 设置界面显示
            SetDeviceData(defaultData);
        }

        /// <summary>
        /// 验证设备数据的有效性
        /// </summary>
        /// <returns>验证结果，true表示有效，false表示无效</returns>
        public bool ValidateDeviceData()
        {
            // All checks run and their messages are collected, so one dialog lists every problem.
            bool isValid = true;
            string errorMessage = string.Empty;

            // GetDeviceData reports its own parse errors in a dialog and returns the partly read
            // object, so the checks below still run on that object.
            try
            {
                // 获取当前数据
                NetCommDeviceData data = GetDeviceData();

                // 验证网络交换区数据
                if (data.DataUpload)
                {
                    // RMA空间字地址必须大于0
                    if (data.RMASpaceWordAddress == 0)
                    {
                        // Zero-address and zero-length checks apply only to sections whose enable
                        // flag is set; a disabled section passes with any values.
                        isValid = false;
                        errorMessage += "RMA空间字地址不能为0\n";
                    }

                    // RMA空间字长度必须大于0
                    if (data.RMASpaceWordLength == 0)
                    {
                        isValid = false;
                        errorMessage += "RMA空间字长度不能为0\n";
                    }
                }

                // 验证远程升级数据
                // 设备1数据有效性检查
                if (data.UpdateDevice1)
                {
                    // 起始地址必须大于0
                    if (data.Device1StartAddress == 0)
                    {
                        isValid = false;
                        errorMessage += "设备1起始地址不能为0\n";
                    }

                    // 空间大小必须大于0
                    if (data.Device1SpaceSize == 0)
                    {
                        isValid = false;
                        errorMessage += "设备1空间大小不能为0\n";
                    }
                }

                // 设备2数据有效性检查
                if (data.UpdateDevice2)
                {
                    // 起始地址必须大于0
                    if (data.Device2StartAddress == 0)
                    {
                        isValid = false;
                        errorMessage += "设备2起始地址不能为0\n";
                    }

                    // 空间大小必须大于0
                    if (data.Device2SpaceSize == 0)
                    {
                        isValid = false;
                        errorMessage += "设备2空间大小不能为0\n";
                    }
                }
            }
            catch (Exception)
            {
                isValid = false;
                errorMessage += "数据格式不正确，请检查输入\n";
            }

            // A dialog appears only when a check failed; a valid form returns true without a
            // message.
            if (!isValid)
            {
                MessageBoxWidget.Show(Application.Current.MainWindow,
                    errorMessage,
                    TryFindResource("L_Error") as string,
                    MessageBoxButton.OK);
            }

            return isValid;
        }

        /// <summary>
        /// 将形如 "xxx-xxx-xxx" 或 "xxx-xxx-xxx-xxx" 的字符串转换为 uint 数组。
        /// </summary>
        /// <param name="input">输入字符串</param>
        /// <param name="hex">各段按十六进制解析（MAC 地址）</param>
        /// <returns>转换后的 uint 数组</returns>
        /// <exception cref="FormatException">当输入字符串格式不正确时</exception>
        public uint[] ParseStringToUInt32Array(string input, bool hex = false)
        {
            // Null, empty or whitespace-only input gives an empty array. When ProcessData indexes
            // that array it raises IndexOutOfRangeException.
            if (string.IsNullOrWhiteSpace(input))
            {
                return new uint[0];
            }

            // Empty pieces are kept, so "1--0" yields an empty token, which fails to parse and
            // throws.
            string[] tokens = input.Split('-', StringSplitOptions.None);

            // ToArray forces the lazy Select to run inside the try, so a FormatException from any
            // piece reaches the catch below.
            try
            {
                // 转换每一段为 uint
                return tokens.Select(token =>
                {
                    // Trimming lets a piece such as " 1 " parse.
                    token = token.Trim();
                    // Pieces are decimal, or hexadecimal when hex is set: "AB" is accepted only then.
                    if (uint.TryParse(token, hex ? NumberStyles.HexNumber : NumberStyles.Integer, NumberFormatInfo.CurrentInfo, out uint result))
                    {
                        // For example, "1-1-0" gives {1, 1, 0}, and with hex set, "0A-FF" gives
                        // {10, 255}.
                        return result;
                    }
                    else
                    {
                        throw new FormatException($"无法解析 '{token}' 为 UInt32");
                    }
                }).ToArray();
            }
            catch (FormatException ex)
            {
                // The dialog is shown here and the exception is rethrown, so a caller that catches
                // FormatException can return without showing a second message.
                MessageBoxWidget.Show(Application.Current.MainWindow,
                    $"转换过程中发生错误: {ex.Message}",
                    TryFindResource("L_Error") as string,
                    MessageBoxButton.OK);

                throw;
            }
        }

        /// <summary>
        /// Writes a word high byte first at word address addr; 0x1234 at addr 3 puts 0x12 in byte 6
        /// and 0x34 in byte 7. A write whose offset+2 reaches DataLength is ignored without notice;
        /// addr 0x10000 gives offset 0x20000, which is still written because 0x20002 &lt; 0x20004.
        /// </summary>
        public void WriteWORD(int addr, ushort val)
        {
            int offset = addr * 2;

            if (offset + 2 >= DataLength)
                return;

            Data[offset] = (byte)(val >> 8);
            Data[offset + 1] = (byte)(val);
        }
        /// <summary>
        /// Sets only the high byte of the word and leaves the low byte as it was; it uses the same
        /// bound as WriteWORD.
        /// </summary>
        public void WriteWORDH(int addr, byte val)
        {
            int offset = addr * 2;

            if (offset + 2 >= DataLength)
                return;

            Data[offset] = val;
        }
        /// <summary>
        /// Sets only the low byte, at offset+1, and uses the same bound as WriteWORD.
        /// </summary>
        public void WriteWORDL(int addr, byte val)
        {
            int offset = addr * 2;

            if (offset + 2 >= DataLength)
                return;

            Data[offset + 1] = val;
        }
        /// <summary>
        /// Copies bytes in order starting at word address addr, across as many words as needed.
        /// Copying stops at the end of the buffer, so a long array is cut short instead of failing.
        /// An odd-length array leaves the low byte of its last word unchanged.
        /// </summary>
        public void WriteArray(int addr, ref byte[] val)
        {
            int offset = addr * 2;
            for (int i = 0; i < val.Length && offset < DataLength; i++)
            {
                Data[offset++] = val[i];
            }
        }
        /// <summary>
        /// Produces the same high-byte-first layout as WriteWORD, but goes through WriteArray's
        /// bound, which allows the final word of the buffer to be written.
        /// </summary>
        public void WriteUInt16(int addr, UInt16 val)
        {
            byte[] bytePtr = new byte[2];
            bytePtr[0] = (byte)(val >> 8);
            bytePtr[1] = (byte)(val);
            WriteArray(addr, ref bytePtr);
        }
        /// <summary>
        /// Writes four bytes, high byte first, across two consecutive words; 0x00010000 becomes 00
        /// 01 00 00.
        /// </summary>
        public void WriteUInt32(int addr, UInt32 val)
        {
            byte[] bytePtr = new byte[4];
            bytePtr[0] = (byte)(val >> 24);
            bytePtr[1] = (byte)(val >> 16);
            bytePtr[2] = (byte)(val >> 8);
            bytePtr[3] = (byte)(val);
            WriteArray(addr, ref bytePtr);
        }

        /// <summary>
        /// Packs the form into Data. GetDeviceData reports its own parse errors, and packing then
        /// continues with the partial object. FormatException and IndexOutOfRangeException from the
        /// dash-separated fields propagate to the caller, and bytes written before the exception
        /// remain in Data.
        /// </summary>
        private void ProcessData()
        {
            //从画面取得各参数
            NetCommDeviceData formData = GetDeviceData();

            // A clear flag writes nothing, so the word keeps its earlier content rather than being
            // reset.
            if (formData.NetworkSwitch)
                WriteWORD((int)CHNR_SettingsScreen.NetworkSwitch,
                    EnableCode0);

            if (formData.DataUpload)
                WriteWORD((int)CHNR_SettingsScreen.DataUpload,
                    EnableCode0);

            WriteWORD((int)CHNR_SettingsScreen.RMASpaceWordAddress,
                formData.RMASpaceWordAddress);
            WriteWORD((int)CHNR_SettingsScreen.RMASpaceWordLength,
                formData.RMASpaceWordLength);

            // The second byte ORs the encoding bit (1 for index 0) with the text length, truncated
            // to one byte; the defaults give 1 | 12 = 0x0D.
            byte[] thisDeviceData = new byte[] { (byte)(formData.DeviceEffective ? EnableCode1 : 0x0), (byte)((formData.EncodingMethodIndex == 0 ? 1 : 0) | formData.TextLength) };
            WriteArray((int)CHNR_SettingsScreen.ThisDeviceData, ref thisDeviceData);

            // Parsed as decimal. Fewer than three pieces raise IndexOutOfRangeException in the
            // indexing below.
            uint[] productModelValues = ParseStringToUInt32Array(formData.ProductModel);
            // Ten bytes: two zeros, then the low 16 bits of piece 0 and of piece 1, then all 32
            // bits of piece 2, each high byte first; "1-1-0" gives 00 00 00 01 00 01 00 00 00 00.
            byte[] ProductModel = new byte[] { 0x00, 0x00, (byte)((productModelValues[0] >> 8) & 0xFF), (byte)productModelValues[0], (byte)((productModelValues[1] >> 8) & 0xFF), (byte)productModelValues[1], (byte)((productModelValues[2] >> 24) & 0xFF), (byte)((productModelValues[2] >> 16) & 0xFF), (byte)((productModelValues[2] >> 8) & 0xFF), (byte)productModelValues[2] };
            WriteArray((int)CHNR_SettingsScreen.ProductModel, ref ProductModel);

            // Encoding.ASCII replaces non-ASCII characters with '?'. No length limit or terminator
            // is applied, so the text takes as many words as its bytes need; "DGUS2_75VT01" fills
            // six.
            byte[] DescriptionText = Encoding.ASCII.GetBytes(formData.DescriptionText);
            WriteArray((int)CHNR_SettingsScreen.DescriptionText, ref DescriptionText);

            WriteUInt16((int)CHNR_SettingsScreen.TimeInterval,
                formData.TimeInterval);
            WriteWORD((int)CHNR_SettingsScreen.ReadSpaceStartAddress,
                formData.ReadSpaceStartAddress);
            WriteWORD((int)CHNR_SettingsScreen.ReadSpaceSize,
                formData.ReadSpaceSize);
            WriteWORD((int)CHNR_SettingsScreen.WriteSpaceStartAddress,
                formData.WriteSpaceStartAddress);
            WriteWORD((int)CHNR_SettingsScreen.WriteSpaceSize,
                formData.WriteSpaceSize);

            if (formData.RemoteUpdateInterface)
                WriteWORD((int)CHNR_SettingsScreen.RemoteUpdateInterface,
                    EnableCode0);
            WriteWORD((int)CHNR_SettingsScreen.TimeoutTimer,
                formData.TimeoutTimer);

            // Eight bytes: the flag byte, the four start address bytes high byte first, and the
            // low three bytes of the space size. The Device1 defaults give 5A 00 01 00 00 00 00
            // F0.
            byte[] UpdateDevice1 = new byte[]
                { formData.UpdateDevice1 ? EnableCode1 : (byte)0,
                (byte)(formData.Device1StartAddress >> 24),
                (byte)(formData.Device1StartAddress >> 16),
                (byte)(formData.Device1StartAddress >> 8),
                (byte)(formData.Device1StartAddress),
                (byte)(formData.Device1SpaceSize >> 16),
                (byte)(formData.Device1SpaceSize >> 8),
                (byte)(formData.Device1SpaceSize)};
            WriteArray((int)CHNR_SettingsScreen.RemoteUpdateDevice1Parameter, ref UpdateDevice1);

            byte[] UpdateDevice2 = new byte[]
                { formData.UpdateDevice2 ? EnableCode1 : (byte)0,
                (byte)(formData.Device2StartAddress >> 24),
                (byte)(formData.Device2StartAddress >> 16),
                (byte)(formData.Device2StartAddress >> 8),
                (byte)(formData.Device2StartAddress),
                (byte)(formData.Device2SpaceSize >> 16),
                (byte)(formData.Device2SpaceSize >> 8),
                (byte)(formData.Device2SpaceSize)};
            WriteArray((int)CHNR_SettingsScreen.RemoteUpdateDevice2Parameter, ref UpdateDevice2);

            // Four bytes: the flag byte, a zero, the low byte of BufferNumber and the high byte of
            // Buffer0Address. The defaults 8 and 0xB000 give 5A 00 08 B0.
            byte[] RemoteUpdate = new byte[]
                { formData.RemoteUpdate ? EnableCode1 : (byte)0,
                (byte)0, (byte)formData.BufferNumber,
                (byte)(formData.Buffer0Address >> 8)};
            WriteArray((int)CHNR_SettingsScreen.RemoteUpdateControl, ref RemoteUpdate);

            // The second byte ORs the encoding bit with the text length. The third byte is 1 only
            // for category index 0. The fourth byte ORs the working-status bit with the
            // signal-quality index. The defaults give 5A 01 01 07.
            byte[] CommunicationDevice = new byte[]
                { formData.CommunicationDeviceEffective ? EnableCode1 : (byte)0,
                (byte)((formData.CommunicationEncodingMethodIndex == 0 ? 1 : 0) | formData.CommunicationTextLength),
                (byte)(formData.DeviceCategoryIndex == 0 ? 1 : 0),
                (byte)((formData.WorkingStatus ? 1 : 0) | formData.SignalQualityIndex)};
            WriteArray((int)CHNR_SettingsScreen.CommunicationDeviceData, ref CommunicationDevice);

            // Each dash-separated piece is read as hexadecimal, and only its low byte is kept. Six
            // bytes are followed by two zero bytes to fill four words.
            uint[] MACs = ParseStringToUInt32Array(formData.CommunicationDeviceMACAddress, hex: true);
            // Fewer than six pieces, including an empty field, raise IndexOutOfRangeException,
            // which btnConfirm_Click handles.
            byte[] CommunicationDeviceMACAddress = new byte[]
                { (byte)MACs[0], (byte)MACs[1], (byte)MACs[2], (byte)MACs[3], (byte)MACs[4], (byte)MACs[5], 0, 0};
            WriteArray((int)CHNR_SettingsScreen.CommunicationDeviceMACAddress, ref CommunicationDeviceMACAddress);

            byte[] CommunicationDescriptionText = Encoding.ASCII.GetBytes(formData.CommunicationDescriptionText);
            WriteArray((int)CHNR_SettingsScreen.CommunicationDescriptionText, ref CommunicationDescriptionText);

            // These parameter words are fixed and do not depend on the form.
            WriteWORD((int)CHNR_SettingsScreen.CommunicationDeviceParameterWORD1, 0x2400);
            byte[] CommunicationDeviceParameterBYTE = Encoding.ASCII.GetBytes("WDW100");
            WriteArray((int)CHNR_SettingsScreen.CommunicationDeviceParameterBYTE, ref CommunicationDeviceParameterBYTE);
            WriteWORDH((int)CHNR_SettingsScreen.CommunicationDeviceParameterWORD2, EnableCode1);
        }

        /// <summary>
        /// Runs ProcessData again, then writes every byte of Data, including words that no field
        /// touched; FileMode.Create replaces any existing file. The result is always 0, and parse
        /// or I/O exceptions propagate to the caller.
        /// </summary>
        public int Save(string savePath)
        {
            ProcessData();

            using (BinaryWriter WriteData = new BinaryWriter(File.Open(savePath, FileMode.Create, FileAccess.Write)))
            {
                WriteData.Write(Data);
            }

            return 0;
        }

        /// <summary>
        /// Saves to the project's Configs folder and then closes the window. When App.ProjectDir is
        /// empty nothing is saved, but the window still closes. On a parse problem it returns early
        /// and the window stays open.
        /// </summary>
        private void btnConfirm_Click(object sender, RoutedEventArgs e)
        {
            Window parentWindow = Window.GetWindow(this);

            if (parentWindow != null)
            {
                string projectDir = App.ProjectDir;
                if (!string.IsNullOrEmpty(projectDir))
                {
                    string projectConfigDir = Path.Combine(projectDir, "Configs");
                    if (!Directory.Exists(projectConfigDir))
                    {
                        // Created on demand so that File.Open in Save has a directory to write
                        // into.
                        Directory.CreateDirectory(projectConfigDir);
                    }

                    // 保存到项目目录的Configs文件夹中
                    string projectConfigPath = Path.Combine(projectConfigDir, DCoreProject.CONFIG_FILE_BIN);
                    try
                    {
                        // Run here only to detect bad input before the file is touched; Save runs
                        // it again on success.
                        ProcessData();
                    }
                    catch (FormatException)
                    {
                        // ParseStringToUInt32Array has already shown the dialog for this
                        // exception.
                        return;
                    }
                    catch (IndexOutOfRangeException ex)
                    {
                        // If GetDeviceData already reported a failure, this index error follows
                        // from the partly read object, so no second dialog is shown. Otherwise the
                        // product model or MAC text had too few pieces.
                        if (!dataParseFailed)
                        {
                            MessageBoxWidget.Show(Application.Current.MainWindow,
                                $"数据格式错误: {ex.Message}",
                                TryFindResource("L_Error") as string,
                                MessageBoxButton.OK);
                        }
                        return;
                    }
                    // ProcessData can finish even when GetDeviceData failed, so this flag, not the
                    // absence of an exception, decides whether to save.
                    if (dataParseFailed)
                    {
                        return;
                    }
                    if (File.Exists(projectConfigPath))
                    {
                        File.Delete(projectConfigPath);
                    }

                    // Exceptions from Save are not caught here.
                    Save(projectConfigPath);
                }
                // 关闭窗口
                parentWindow.Close();
            }
        }

        /// <summary>
        /// Closes the host window without reading or saving the form.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Window parentWindow = Window.GetWindow(this);
            if (parentWindow != null)
            {
                parentWindow.Close();
            }
        }
    }
}
