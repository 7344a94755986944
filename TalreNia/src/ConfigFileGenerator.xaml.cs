/*
 * Lets the user load, edit and save a .cfg device configuration through WPF controls, with one
 * ConfigFileHelper instance holding the values between screen and file. Opening a file calls Load,
 * then UpdateUIFromConfig pushes each setting into radio buttons, spinners and combo boxes. Saving
 * or creating a file first runs NumericalValidation, then UpdateConfigFromUI copies the controls
 * back before ValidateAndSave writes the file. Resolution choices come from the [table] section of
 * an embedded Settings.ini: its keys fill SizeMode, and its hex byte strings are matched against,
 * or copied into, the 16-byte ResolutionSetting.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace TalreNia.Controls
{
    /// <summary>
    /// ConfigFileGenerator.xaml 的交互逻辑
    /// </summary>
    public partial class ConfigFileGenerator : UserControl
    {
        // 实例化 ConfigFileHelper
        private VeldeZa.Tools.ConfigFileHelper _configHelper = new VeldeZa.Tools.ConfigFileHelper();

        /// <summary>
        /// Snapshot of the 16-byte ResolutionSetting, taken in UpdateUIFromConfig on each load.
        /// UpdateConfigFromUI copies it back when SizeSet is unchecked, so a save with resolution
        /// setting off writes the loaded bytes unchanged.
        /// </summary>
        byte[] _lastResolutionSetting = new byte[16];

        /// <summary>
        /// The order of steps matters here. InitializeComponent must run first so the named
        /// controls exist. SizeMode must be filled from the ini before any file is loaded, because
        /// SetSizeModeFromResolutionSetting looks up indexes in SizeMode.Items.
        /// </summary>
        public ConfigFileGenerator()
        {
            InitializeComponent();
            InitializeResolutionOptions(); //对分辨率控件的样式初始化
            InitDefault();
        }

        /// <summary>
        /// 初始化界面控件的选项
        /// </summary>
        private void InitDefault()
        {
            // The options come from resources L_TouchScreenMode0 through L_TouchScreenMode9. The
            // chosen index is saved directly as TouchScreenType, so the position of each option is
            // the numeric code written to the file.
            InitializeComboBoxFromResource(TouchMode, "L_TouchScreenMode", 10);
            InitializeComboBoxFromResource(TextSet, "L_ResistanceTouchScreenTest", 2);
            // The multi-select list always gets 8 entries, since missing resources fall back to
            // placeholder text. Its selection is read and written as a single SystemSetting value
            // through GetDisplayModeFromSelectedItems and SetSelectedItemsBasedOnDisplayMode.
            InitializeMultiSelectComboBox(L_SystemSetting2, "L_SystemSetting2", 8);
        }


        /// <summary>
        /// 初始化触摸模式和功能仅选择控件的配置
        /// </summary>
        /// <param name="comboBox">要初始化的 ComboBox 实例</param>
        /// <param name="resourcePrefix">资源键的前缀</param>
        /// <param name="count">选项的数量</param>
        private void InitializeComboBoxFromResource(ComboBox comboBox, string resourcePrefix, int count)
        {
            // Builds the keys prefix+0 up to prefix+(count-1). Where drops keys with no string
            // resource, so the list can be shorter than count, and later options then move up one
            // index each.
            var comboBoxItems = Enumerable.Range(0, count)
                .Select(i => TryFindResource($"{resourcePrefix}{i}") as string)
                .Where(s => s != null)
                .ToList();

            // The ComboBoxData instance becomes the binding source for the selection, starting at
            // index 0.
            var comboBoxData = new ComboBoxData
            {
                SelectedIndex = 0,
                Options = comboBoxItems
            };

            // 在 UI 线程上更新 ComboBox
            UpdateComboBox(comboBox, comboBoxData);
        }
        /// <summary>
        /// 在 UI 线程上更新 ComboBox 的内容和属性
        /// </summary>
        /// <param name="comboBox">要更新的 ComboBox 实例</param>
        /// <param name="comboBoxData">包含更新数据的对象</param>
        private void UpdateComboBox(ComboBox comboBox, ComboBoxData comboBoxData)
        {
            // Dispatcher.Invoke is synchronous, so the ComboBox is fully updated before the caller
            // goes on. When already on the UI thread, the lambda runs at once.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // WPF refuses to set ItemsSource while the Items collection holds entries, so
                // Items is cleared first.
                comboBox.Items.Clear();
                comboBox.ItemsSource = comboBoxData.Options;
                comboBox.SelectedIndex = comboBoxData.SelectedIndex;
                var binding = new Binding("SelectedIndex")
                {
                    Source = comboBoxData,
                    Mode = BindingMode.TwoWay
                };
                // With a TwoWay binding, the user's choice and comboBoxData.SelectedIndex stay in
                // step. Later direct assignments such as TouchMode.SelectedIndex in
                // UpdateUIFromConfig also flow back into the data object.
                comboBox.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedIndexProperty, binding);
            });
        }
        /// <summary>
        /// 切换多选下拉框的复合选项
        /// </summary>
        /// <param name="comboBox">要初始化的 ComboBox 实例</param>
        /// <param name="resourcePrefix">资源键的前缀</param>
        /// <param name="count">选项的数量</param>
        private void InitializeMultiSelectComboBox(MultiSelectComboBox1 comboBox, string resourcePrefix, int count)
        {
            // 在更新前解绑事件
            if (comboBox.SelectedItems is INotifyCollectionChanged selectedItemsCollection)
            {
                // The handler is detached from the old selection collection before it is replaced,
                // so it stays attached to only one collection at a time.
                selectedItemsCollection.CollectionChanged -= comboBox.OnSelectedItemsChanged;
            }

            // 更新 comboBox.Items 为新数据
            var itemsSource = new ObservableCollection<SelectableItem>(
                Enumerable.Range(0, count).Select(i => new SelectableItem
                {
                    Value = TryFindResource($"{resourcePrefix}{i}") as string ?? $"选项 {i}",
                    IsSelected = false
                })
            );
            // Each item starts unselected, and its text is the resource string or the placeholder
            // "选项 i" when no resource is found.
            comboBox.Items = itemsSource;

            // 重置 SelectedItems 为新的集合
            var newSelectedItems = new ObservableCollection<object>();
            // SelectedItems gets a fresh empty collection, so nothing from a previous selection
            // carries over.
            comboBox.SelectedItems = newSelectedItems;

            // 重新绑定事件
            if (newSelectedItems is INotifyCollectionChanged newSelectedItemsCollection)
            {
                // The handler is attached to the new collection, so every Add in the deferred
                // block below raises OnSelectedItemsChanged.
                newSelectedItemsCollection.CollectionChanged += comboBox.OnSelectedItemsChanged;
            }

            // 使用 Dispatcher.BeginInvoke 延后执行更新
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // This runs later at DataBind priority, after the new Items and SelectedItems
                // bindings are processed. Every item was created with IsSelected false, so it only
                // copies items whose flag has been set by the time the callback runs.
                foreach (var item in itemsSource.Where(item => item.IsSelected))
                {
                    newSelectedItems.Add(item.Value);
                }

                // 更新显示字符串
                comboBox.OnPropertyChanged(nameof(comboBox.SelectedItemsString));
            }), System.Windows.Threading.DispatcherPriority.DataBind);
        }

        /// <summary>
        /// 打开配置文件按钮事件
        /// </summary>
        private void OpenCFG_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "选择配置文件",
                Filter = "配置文件 (*.cfg)|*.cfg|所有文件 (*.*)|*.*"
            };

            // ShowDialog returns bool?, and a null result is treated the same as Cancel.
            if (openFileDialog.ShowDialog() ?? false)
            {
                string filePath = openFileDialog.FileName;
                // Load replaces the helper's values. UpdateUIFromConfig must follow, or the
                // controls keep showing the previous settings and a later save would write them
                // over the loaded ones.
                _configHelper.Load(filePath);
              
                UpdateUIFromConfig();
            }
        }

        /// <summary>
        /// 更新界面上的部件
        /// </summary>
        private void UpdateUIFromConfig()
        {
            // CRC
            if (_configHelper.CrcCheck == 0)
                CRC0.IsChecked = true;
            else
                CRC1.IsChecked = true;

            // Load
            if (_configHelper.LoadInitFile == 0)
                Load0.IsChecked = true;
            else
                Load1.IsChecked = true;

            // AutomaticUpload
            if (_configHelper.AutoUpload == 0)
                AutomaticUpload0.IsChecked = true;
            else
                AutomaticUpload1.IsChecked = true;

            // TouchSound
            if (_configHelper.TouchSound == 0)
                Sound0.IsChecked = true;
            else
                Sound1.IsChecked = true;

            // BacklightStandby
            if (_configHelper.BacklightStandby == 0)
                BacklightStandby0.IsChecked = true;
            else
                BacklightStandby1.IsChecked = true;

            // Rotation
            switch (_configHelper.Rotation)
            {
                case 0:
                    Direction0.IsChecked = true;
                    break;
                case 1:
                    Direction1.IsChecked = true;
                    break;
                case 2:
                    Direction2.IsChecked = true;
                    break;
                case 3:
                    Direction3.IsChecked = true;
                    break;
                // A Rotation outside 0 to 3 selects Direction0, so saving afterwards writes 0.
                default:
                    Direction0.IsChecked = true;
                    break;
            }

            // Numeric controls
            L_WAEPosition.Value = _configHelper.WaeAddress;
            L_ICLPosition.Value = _configHelper.IclAddress;
            L_TouchScreenAlarmRateHz.Value = _configHelper.ReportPointRate;
            L_SerialBaudRate.Value = _configHelper.BaudRate;

            // PlayMode
            if (_configHelper.BuzzOrMusic == 0)
                PlayMode0.IsChecked = true;
            else
                PlayMode1.IsChecked = true;

            L_NormalOperationAndStartupBrightness.Value = _configHelper.Brightness;
            L_StandbyBrightness.Value = _configHelper.StandbyBrightness;
            L_WakeUpLightingTime.Value = _configHelper.WakeupTime;

            // IDSet toggle
            IDSet.IsChecked = (_configHelper.SetInitFileId == 0) ? false : true;

            // Initial FileID
            L_InitialFileID.Value = _configHelper.InitFileId;

            // TouchSet toggle
            TouchSet.IsChecked = (_configHelper.EnableTouchSetting == 0) ? false : true;

            // TouchMode ComboBox
            TouchMode.SelectedIndex = _configHelper.TouchScreenType;

            // TextSet ComboBox
            TextSet.SelectedIndex = _configHelper.ResistiveScreenTest;

            // XDataSet, YDataSet, XYExchange
            XDataSet.SelectedIndex = _configHelper.XDataSelect;
            // The stored indexes are assigned as they are; the options in these combo boxes are
            // not generated in this code.
            YDataSet.SelectedIndex = _configHelper.YDataSelect;
            XYExchange.SelectedIndex = _configHelper.XYSwap;

            // TouchScreenSensitivity, FrequencyBandSelection
            L_TouchScreenSensitivity.Value = _configHelper.TouchSensitivity;
            L_FrequencyBandSelection.Value = _configHelper.FreqRange;

            // BuzzerSet toggle
            BuzzerSet.IsChecked = (_configHelper.EnableBuzzSetting) == 0 ? false : true;

            // BuzzerFrequency
            L_BuzzerFrequency.Value = _configHelper.BuzzFreq;

            // BuzzerDutyCycle, Frequency Division, CallTime
            DUTV.Value = _configHelper.BuzzFreqDuty;
            DIV_2.Value = _configHelper.BuzzFreqDiv2;
            CallTime.Value = _configHelper.BuzzTime;

            // ClockSet toggle
            ClockSet.IsChecked = (_configHelper.EnableClockSetting == 0) ? false : true;

            // ClockOut toggle
            ClockOut.IsChecked = (_configHelper.ClockOutput == 0) ? false : true;

            // ClockHz (Clock output frequency)
            ClockHz.Value = _configHelper.ClockOutputFreq;

            // SizeSet toggle
            SizeSet.IsChecked = (_configHelper.EnableResolutionSetting == 0) ? false : true;

            // SizeMode (resolution setting)
            Array.Copy(_configHelper.ResolutionSetting, _lastResolutionSetting, 16);
            // The raw bytes are copied before matching, so they survive for a save with SizeSet
            // off even when no ini entry matches them.
            SetSizeModeFromResolutionSetting(_configHelper.ResolutionSetting);
            // ClockAdj toggle
            ClockAdj.IsChecked = (_configHelper.EnableSystemClockSetting == 0) ? false : true;

            // ClockValue
            ClockValue.SelectedIndex = _configHelper.SystemClockValue;

            // LoadSet toggle
            LoadSet.IsChecked = (_configHelper.EnableLoadSetting == 0) ? false : true;
            // FolderName
            LoadName.Text = BytesToString(_configHelper.FolderName);

            // DelaySet toggle
            DelaySet.IsChecked = (_configHelper.EnableDelaySet == 0) ? false : true;
            // DelayTime
            DelayTime.Value = _configHelper.DelayTime;

            // System Settings (multi-select)
            L_SystemSetting2.SetSelectedItemsBasedOnDisplayMode(_configHelper.SystemSetting);
        }


        /// <summary>
        /// 将字节数组解码为字符串
        /// </summary>
        /// <param name="bytes">字节数组</param>
        /// <param name="encoding">解码使用的编码方式</param>
        /// <returns>解码后的字符串</returns>
        private string BytesToString(byte[] bytes, Encoding encoding = null)
        {
            // A null or empty buffer gives an empty string, so LoadName is cleared rather than
            // left holding stale text.
            if (bytes == null || bytes.Length == 0)
                return string.Empty;

            // 默认使用 UTF8
            encoding ??= Encoding.UTF8;


            // Fixed-size buffers are padded with zero bytes. TrimEnd strips only the trailing
            // NULs, so bytes 'A','B',0,0 give "AB", while a NUL in the middle stays in the text.
            string result = encoding.GetString(bytes).TrimEnd('\0');

            return result;
        }


        /// <summary>
        /// 将输入的字符串转换为字节数组，并存储到文件夹名字节数组中（不超过该数组的长度）
        /// </summary>
        /// <param name="input">输入的字符串</param>
        /// <param name="encoding">编码方式（默认UTF8）</param>
        private void StringToBytes(string input, Encoding encoding = null)
        {
            // An empty text box zero-fills FolderName, which BytesToString later reads back as an
            // empty string.
            if (string.IsNullOrEmpty(input))
            {
                Array.Clear(_configHelper.FolderName, 0, _configHelper.FolderName.Length);
                return;
            }

            encoding ??= Encoding.UTF8;
            byte[] bytes = encoding.GetBytes(input);

            // Input longer than the buffer is cut to fit. For example, if FolderName holds 8
            // bytes, a 10-byte encoding keeps only its first 8 bytes.
            int maxLength = Math.Min(bytes.Length, _configHelper.FolderName.Length);

            // Clearing before copying means a shorter name leaves zeros after it instead of the
            // tail of the previous name.
            Array.Clear(_configHelper.FolderName, 0, _configHelper.FolderName.Length); // 清空数组
            Buffer.BlockCopy(bytes, 0, _configHelper.FolderName, 0, maxLength);      // 高效复制
        }

        /// <summary>
        /// 从界面获取数据给配置
        /// </summary>
        private void UpdateConfigFromUI()
        {
            // CRC
            _configHelper.CrcCheck = (CRC1.IsChecked == true) ? 1 : 0;

            // Load
            _configHelper.LoadInitFile = (Load1.IsChecked == true) ? 1 : 0;

            // AutomaticUpload
            _configHelper.AutoUpload = (AutomaticUpload1.IsChecked == true) ? 1 : 0;

            // TouchSound
            _configHelper.TouchSound = (Sound1.IsChecked == true) ? 1 : 0;

            // BacklightStandby
            _configHelper.BacklightStandby = (BacklightStandby1.IsChecked == true) ? 1 : 0;

            // Rotation
            if (Direction0.IsChecked == true)
                _configHelper.Rotation = 0;
            else if (Direction1.IsChecked == true)
                _configHelper.Rotation = 1;
            else if (Direction2.IsChecked == true)
                _configHelper.Rotation = 2;
            else
                _configHelper.Rotation = 3;

            // Numeric controls
            _configHelper.WaeAddress = (int)L_WAEPosition.Value;
            _configHelper.IclAddress = (int)L_ICLPosition.Value;
            _configHelper.ReportPointRate = (int)L_TouchScreenAlarmRateHz.Value;
            _configHelper.BaudRate = (int)L_SerialBaudRate.Value;

            // PlayMode
            _configHelper.BuzzOrMusic = (PlayMode1.IsChecked == true) ? 1 : 0;

            _configHelper.Brightness = (int)L_NormalOperationAndStartupBrightness.Value;
            _configHelper.StandbyBrightness = (int)L_StandbyBrightness.Value;
            _configHelper.WakeupTime = (int)L_WakeUpLightingTime.Value;

            // IDSet toggle
            if (IDSet.IsChecked == true)
            {
                // The spinner value is used only when IDSet is checked.
                _configHelper.SetInitFileId = 1;
                _configHelper.InitFileId = (int)L_InitialFileID.Value;
            }
            else
            {
                _configHelper.SetInitFileId = 0;
                // With IDSet off, SetInitFileId is 0 and InitFileId is written as the fixed value
                // 22, whatever the spinner shows.
                _configHelper.InitFileId = 22;
            }

            // TouchSet toggle
            _configHelper.EnableTouchSetting = (TouchSet.IsChecked == true) ? 1 : 0;
            // TouchMode (触摸类型)
            _configHelper.TouchScreenType = TouchMode.SelectedIndex;

            // TextSet (电阻屏是否测试)
            _configHelper.ResistiveScreenTest = TextSet.SelectedIndex;

            // XDataSet, YDataSet, XYExchange
            _configHelper.XDataSelect = XDataSet.SelectedIndex;
            // SelectedIndex is copied raw, so -1 is written when a combo box has no selection.
            _configHelper.YDataSelect = YDataSet.SelectedIndex;
            _configHelper.XYSwap = XYExchange.SelectedIndex;

            // TouchScreenSensitivity, FrequencyBandSelection
            _configHelper.TouchSensitivity = (int)L_TouchScreenSensitivity.Value;
            _configHelper.FreqRange = (int)L_FrequencyBandSelection.Value;

            // BuzzerSet toggle
            _configHelper.EnableBuzzSetting = (BuzzerSet.IsChecked == true) ? 1 : 0;

            // BuzzerFrequency
            _configHelper.BuzzFreq = (int)L_BuzzerFrequency.Value;

            // BuzzerDutyCycle, Frequency Division, CallTime
            _configHelper.BuzzFreqDuty = (int)DUTV.Value;
            _configHelper.BuzzFreqDiv2 = (int)DIV_2.Value;
            _configHelper.BuzzTime = (int)CallTime.Value;

            // ClockSet toggle
            _configHelper.EnableClockSetting = (ClockSet.IsChecked == true) ? 1 : 0;

            // ClockOut toggle
            _configHelper.ClockOutput = (ClockOut.IsChecked == true) ? 1 : 0;

            // ClockHz (Clock output frequency)
            _configHelper.ClockOutputFreq = (int)ClockHz.Value;
            // SizeSet toggle (是否设置分辨率)
            _configHelper.EnableResolutionSetting = (SizeSet.IsChecked == true) ? 1 : 0;

            // A checked SizeSet takes its bytes from the ini entry selected in SizeMode. An
            // unchecked one restores the loaded snapshot.
            if (_configHelper.EnableResolutionSetting == 1 )
            {
               // 使用 SelectedItem 获取用户选择的 key
                string? selectedKey = SizeMode.SelectedItem?.ToString();

                if (!string.IsNullOrEmpty(selectedKey))
                {
                   
                    // The ini is parsed again on each save, and an unreadable ini gives an empty
                    // dictionary, which leads to the "not found" message below.
                    var resolutionDict = ParseResolutionCategoriesFromIni();

                    if (resolutionDict.TryGetValue(selectedKey, out var hexString))
                    {
                        try
                        {
                
                           // Each space-separated token is parsed as base 16, so "0A 1B" gives
                           // {0x0A, 0x1B}. A bad or empty token throws during ToArray, before
                           // anything is written, so ResolutionSetting keeps its previous
                           // contents.
                           byte[] resolutionBytes = hexString.Split(' ').Select(b => Convert.ToByte(b, 16)).ToArray();
                            // Bytes 0 and 1 always get these two fixed values. The ini bytes go
                            // from index 2 on, at most 14 of them, so nothing is written past
                            // index 15. An entry shorter than 14 bytes leaves the remaining tail
                            // bytes as they were.
                            _configHelper.ResolutionSetting[0] =0x5A; // cmd1
                            _configHelper.ResolutionSetting[1] =0xA5; // cmd2
                            // 填入实际有值的内容，但不超越数组的范围
                            Array.Copy(resolutionBytes, 0, _configHelper.ResolutionSetting, 2, Math.Min(resolutionBytes.Length, 14));
                        }
                        catch (Exception ex)
                        {
                            // After this message UpdateConfigFromUI returns normally, so the
                            // caller still saves, using whatever ResolutionSetting already held.
                            MessageBoxWidget.Show(System.Windows.Application.Current.MainWindow, $"解析分辨率配置失败：{ex.Message}", "Message", MessageBoxButton.OK);
                        }
                    }
                    else
                    {
                        // The selected key has no ini entry; the message is shown and
                        // ResolutionSetting is not changed.
                        MessageBoxWidget.Show(System.Windows.Application.Current.MainWindow, $"未找到匹配的分辨率配置：{selectedKey}", "Message", MessageBoxButton.OK);
                    }
                }
                else
                {
                    // No category is selected, so only the message is shown and the save goes on
                    // with the current bytes.
                    MessageBoxWidget.Show(System.Windows.Application.Current.MainWindow, "请先选择一个分辨率类别！", "Message", MessageBoxButton.OK);
                }
            }
            else
            {
               
                // Restores the bytes captured at the last load, undoing any ini bytes written by
                // an earlier save in this session.
                Array.Copy(_lastResolutionSetting, _configHelper.ResolutionSetting, 16);
            }


            // ClockAdj toggle
            _configHelper.EnableSystemClockSetting = (ClockAdj.IsChecked == true) ? 1 : 0;

            // ClockValue
            _configHelper.SystemClockValue = ClockValue.SelectedIndex;

            // LoadSet toggle
            _configHelper.EnableLoadSetting = (LoadSet.IsChecked == true) ? 1 : 0;
            // FolderName
            StringToBytes(LoadName.Text);

            // DelaySet toggle
            _configHelper.EnableDelaySet = (DelaySet.IsChecked == true) ? 1 : 0;
            // DelayTime
            _configHelper.DelayTime = (int)DelayTime.Value;

            // System Settings (multi-select)
            _configHelper.SystemSetting = L_SystemSetting2.GetDisplayModeFromSelectedItems();
        }

        /// <summary>
        /// 根据传入的分辨率数组，找出ini中对应的值，找到选择mode的索引，并设置界面控件的选择状态
        /// </summary>
        /// <param name="resolutionSetting">解析后的分辨率字节数组（16字节）</param>
        private void SetSizeModeFromResolutionSetting(byte[] resolutionSetting)
        {
           
            // A null or short array returns early and leaves SizeMode's current selection as it
            // is.
            if (resolutionSetting == null || resolutionSetting.Length < 16)
                return;

            // 只解析最后14字节
            byte[] usefulBytes = new byte[14];
            // The first two bytes are the fixed header written on save, so only indexes 2 to 15
            // take part in matching.
            Array.Copy(resolutionSetting, 2, usefulBytes, 0, 14);


           
            // BitConverter gives uppercase pairs joined by '-'. Replacing the dashes gives the
            // ini's space-separated form. The target always has 14 tokens, so only ini values with
            // exactly 14 single-space-separated bytes can match; case is ignored below.
            string targetHex = BitConverter.ToString(usefulBytes).Replace("-", " ");  // "0F 01 E0 01 ..."
           


            var resolutionDict = ParseResolutionCategoriesFromIni();

            // 查找匹配项
            string? matchedCategory = resolutionDict
                .FirstOrDefault(kvp => kvp.Value.Equals(targetHex, StringComparison.OrdinalIgnoreCase)).Key;

            // UI线程中设置选中项
            Application.Current.Dispatcher.Invoke(() =>
            {
                // FirstOrDefault on a dictionary with no match returns a default pair whose Key is
                // null, which leads to the fallback branch.
                if (matchedCategory != null)
                {
                    int index = SizeMode.Items.IndexOf(matchedCategory);
                    // A key missing from SizeMode.Items gives IndexOf -1, and the first entry is
                    // chosen instead.
                    SizeMode.SelectedIndex = index >= 0 ? index : 0; // 默认选中第一个
                  
                }
                else
                {
                    // Bytes that match no ini entry show the first category. A save with SizeSet
                    // on would then write that category's bytes, not the loaded ones.
                    SizeMode.SelectedIndex = 0; // 回退：默认选中第一个
                }
            });
        }
        /// <summary>
        /// 解析 INI 文件，返回一个字典，键为分类名，值为对应的十六进制字符串。
        /// </summary>
        private Dictionary<string, string> ParseResolutionCategoriesFromIni()
        {
           
            // Any failure while loading or parsing shows a message and returns the empty or partly
            // filled dictionary, so callers never get an exception from here.
            var resolutionDict = new Dictionary<string, string>();
            try
            {
                // 加载嵌入式 INI 文件
                string iniContent = LoadIniFromResources("pack://application:,,,/TalreNia;component/Resources/Ini/Settings.ini");


                // 分割内容成行并解析
                var lines = iniContent.Split('\n');
                // Lines before [table] are ignored. Once set, the flag is never cleared, so key
                // lines under any later section are read as well.
                bool inTableSection = false; // 遇到 [table] 后才开始读取键值对

                // Splitting on '\n' leaves '\r' at the end of CRLF lines; Trim removes it before
                // the checks.
                foreach (var line in lines)
                {
                    var trimmedLine = line.Trim();

                    // 检查是否进入 [table] 部分
                    if (trimmedLine.Equals("[table]", StringComparison.OrdinalIgnoreCase))
                    {
                        inTableSection = true;
                        continue;
                    }

                    // Blank lines, section headers and lines without '=' are skipped.
                    if (inTableSection && !string.IsNullOrEmpty(trimmedLine) && !trimmedLine.StartsWith("[") && trimmedLine.Contains("="))
                    {
                        // 提取键值对
                        var parts = trimmedLine.Split(new[] { '=' }, 2);
                        // Splitting with a count of 2 keeps any further '=' inside the value. For
                        // example, "a=b=c" gives the key "a" and the value "b=c".
                        if (parts.Length == 2)
                        {
                            var key = parts[0].Trim();
                            var value = parts[1].Trim();
                            // The indexer overwrites, so a repeated key keeps the value from its
                            // last line.
                            resolutionDict[key] = value; 
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBoxWidget.Show(System.Windows.Application.Current.MainWindow, $"解析 INI 文件失败：{ex.Message}", "Message", MessageBoxButton.OK);
            }

            return resolutionDict;
        }
        /// <summary>
        /// 从嵌入资源中加载 INI 文件内容
        /// </summary>
        /// <param name="resourcePath">嵌入资源的路径，例如 "pack://application:,,,/TalreNia;component/Ini/Settings.ini"</param>
        /// <returns>返回 INI 文件的字符串内容</returns>
        private string LoadIniFromResources(string resourcePath)
        {
           
            // The text is read from the assembly's embedded manifest resource
            // TalreNia.Resources.Ini.Settings.ini.
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var resourceName = $"TalreNia.Resources.Ini.Settings.ini";
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    // The exception goes to the caller; ParseResolutionCategoriesFromIni catches
                    // it and reports it.
                    throw new FileNotFoundException("嵌入式资源文件未找到。");
                }
                using (var reader = new StreamReader(stream))
                {
                    // StreamReader detects a byte order mark and otherwise reads the text as
                    // UTF-8.
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// 初始化分辨率下拉框的选项
        /// </summary>
        private void InitializeResolutionOptions()
        {
            // ParseResolutionCategoriesFromIni handles its own errors, so this catch covers
            // failures while filling the ComboBox.
            try
            {
               
                var categories = ParseResolutionCategoriesFromIni().Keys.ToList();
                Application.Current.Dispatcher.Invoke(() =>
                {
                    SizeMode.Items.Clear();
                    foreach (var category in categories)
                    {
                        SizeMode.Items.Add(category);
                    }
                    // With no categories, nothing is selected (-1), and SizeMode.SelectedItem is
                    // then null when saving.
                    SizeMode.SelectedIndex = categories.Count > 0 ? 0 : -1; // 默认选中第一个
 
                   
                });
            }
            catch (Exception ex)
            {
                MessageBoxWidget.Show(System.Windows.Application.Current.MainWindow, $"初始化分辨率选项失败：{ex.Message}", "Message", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// 查找父容器 Child 对象所在的 StackPanel 中的 TextBlock 元素
        /// </summary>
        /// <param name="child">子UI对象</param>
        /// <returns>匹配的 TextBlock 元素，如果没有找到则返回 null</returns>
        private TextBlock FindParentTextBlock(DependencyObject child)
        {
            // 遍历 child 的所有父元素，找到所在的 StackPanel
            var parent = VisualTreeHelper.GetParent(child);
            // Walks up the visual tree to the nearest StackPanel ancestor. If there is none,
            // parent ends as null and the method returns null.
            while (parent != null && !(parent is StackPanel))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }

            // 如果找到 StackPanel，搜索它的内容
            if (parent is StackPanel stackPanel)
            {
                // Only the panel's direct children are checked, and the first TextBlock found
                // wins.
                foreach (var item in stackPanel.Children)
                {
                    // 如果找到了 TextBlock，直接返回
                    if (item is TextBlock textBlock)
                    {
                        return textBlock;
                    }
                }
            }

            return null; // 如果没有找到 TextBlock，返回 null
        }

        /// <summary>
        /// Checks the spinners in list order and stops at the first value outside
        /// MinValue..MaxValue. It names that field in an error message and returns false, so the
        /// caller does not save.
        /// </summary>
        private bool NumericalValidation()
        {
            var spinnerBoxes = new List<SpinnerBox4>
{
    DelayTime,
    ClockHz,
    CallTime,
    DIV_2,
    DUTV,
    L_BuzzerFrequency,
    L_FrequencyBandSelection,
    L_TouchScreenSensitivity,
    L_InitialFileID,
    L_WakeUpLightingTime,
    L_StandbyBrightness,
    L_NormalOperationAndStartupBrightness,
    L_SerialBaudRate,
    L_TouchScreenAlarmRateHz,
    L_ICLPosition,
    L_WAEPosition
};

            foreach (var spinnerBox in spinnerBoxes)
                {
                    // A missing control fails validation without showing any message.
                    if (spinnerBox == null)
                        return false;
                    // 校验值范围
                    if (spinnerBox.Value < spinnerBox.MinValue || spinnerBox.Value > spinnerBox.MaxValue)
                    {
                    
                        var parentTextBlock = FindParentTextBlock(spinnerBox);      

                        // The field name is the label text with trailing '*' removed, so a label
                        // "Rate*" becomes "Rate". Without a label, a generic word is used.
                        var fieldName = parentTextBlock?.Text?.TrimEnd('*') ?? "字段";
                        var errorMessage = $"{fieldName} {(TryFindResource("L_PleaseEnterAValidValue") as string ?? "请输入有效值")}";
                        var errorTitle = TryFindResource("L_Error") as string ?? "错误";
                     
                       
                        // Invoke keeps the message box on the UI thread even if validation is
                        // called from elsewhere.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            MessageBoxWidget.Show(System.Windows.Application.Current.MainWindow, errorMessage, errorTitle, MessageBoxButton.OK);
                        });
                        return false;
                    }
                }
                return true;   
        }
        /// <summary>
        /// 保存为CFG按钮事件
        /// </summary>
        private void SaveToCFG_Click(object sender, RoutedEventArgs e)
        {
            // 当前控件的值是不正确的，不支持进行保存
            if (!NumericalValidation())
                return;       

            // The dialog is set not to ask about overwriting; instead an existing file is deleted
            // below before saving.
            var saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "保存配置文件",
                Filter = "配置文件 (*.cfg)|*.cfg|所有文件 (*.*)|*.*",
                DefaultExt = ".cfg",
                OverwritePrompt = false // 不提示覆盖，已存在的文件直接替换
            };

            // The dialog reopens after a refused path or an IOException, and Cancel leaves without
            // saving.
            while (true)
            {
                if (!(saveFileDialog.ShowDialog() ?? false))
                    return;

                string path = saveFileDialog.FileName;
               
                // 检查路径中是否包含 "FENTAVIO_SET"
                if (!IsPathValid(path, "FENTAVIO_SET"))
                {
                    // After the message, continue shows the save dialog again so another path can
                    // be picked.
                    MessageBoxWidget.Show(System.Windows.Application.Current.MainWindow, "路径中不能包含 FENTAVIO_SET 目录", "路径限制", MessageBoxButton.OK);
                    continue;
                }

                // 更新配置数据
                UpdateConfigFromUI();

                // UpdateConfigFromUI runs on each attempt before this, so _configHelper always
                // holds the current control values when ValidateAndSave is called.
                try
                {
                    // 如果文件已存在，删除旧文件
                    if (System.IO.File.Exists(path))
                    {
                        try
                        {
                            // If the delete fails, the handler returns without saving and without
                            // reopening the dialog.
                            System.IO.File.Delete(path);
                        }
                        catch (Exception ex)
                        {
                            MessageBoxWidget.Show(System.Windows.Application.Current.MainWindow, $"无法覆盖文件: {ex.Message}", TryFindResource("L_Error") as string, MessageBoxButton.OK);
                            return;
                        }
                    }

                    // 调用验证与保存逻辑
                    _configHelper.ValidateAndSave(saveFileDialog.FileName);
                }
                catch (IOException ex)
                {
                    // Only IOException leads to a retry; exceptions of other types are not caught
                    // here.
                    MessageBoxWidget.Show(System.Windows.Application.Current.MainWindow, $"保存失败: {ex.Message}", TryFindResource("L_Error") as string, MessageBoxButton.OK);
                    continue;
                }
                break;
            }
        }



        /// <summary>
        /// 新建按钮事件
        /// </summary>
        private void NewCFG_Click(object sender, RoutedEventArgs e)
        {
            // 当前控件的值是不正确的，不支持进行保存
            if (!NumericalValidation())
                return;

            // Unlike save, this dialog keeps the default overwrite prompt and deletes no existing
            // file before writing.
            var saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "新建配置文件",
                Filter = "配置文件 (*.cfg)|*.cfg|所有文件 (*.*)|*.*",
                DefaultExt = ".cfg"
            };
            while (true)
            {
                if (!(saveFileDialog.ShowDialog() ?? false))
                    return;
                string path = saveFileDialog.FileName;
    
                if (!IsPathValid(path, "FENTAVIO_SET"))
                {
                    // The same path rule applies as for saving; after the message, the dialog
                    // opens again.
                    MessageBoxWidget.Show(System.Windows.Application.Current.MainWindow, "路径中不能包含 FENTAVIO_SET 目录", "路径限制", MessageBoxButton.OK);
                    continue;
                }

                // 更新配置数据
                UpdateConfigFromUI();

                try
                {
                    // 调用验证与保存逻辑
                    _configHelper.ValidateAndSave(path);
                }
                catch (IOException ex)
                {
                    // As in saving, an IOException brings the dialog back so another path can be
                    // tried.
                    MessageBoxWidget.Show(System.Windows.Application.Current.MainWindow, $"创建失败: {ex.Message}", TryFindResource("L_Error") as string, MessageBoxButton.OK);
                    continue;
                }
                break;
            }
        }
        /// <summary>
        /// Returns false for a null or empty path, or for a path with any segment equal to
        /// forbiddenFolder; otherwise returns true.
        /// </summary>
        private bool IsPathValid(string filePath, string forbiddenFolder)
        {
            // 确保路径非空
            if (string.IsNullOrEmpty(filePath))
                return false;

            // 获取绝对路径并拆分为各级文件夹
            string[] folders = Path.GetFullPath(filePath)
                                   .Split(Path.DirectorySeparatorChar);

            // 检查是否包含禁止的文件夹名
            foreach (var folder in folders)
            {
                // Matching is per whole segment and ignores case, so "fentavio_set" is refused
                // while "FENTAVIO_SET2" passes. The file name segment is checked too, and
                // GetFullPath resolves ".." first.
                if (folder.Equals(forbiddenFolder, StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            // A path passes only after every segment has been compared.
            return true;
        }
    }

}
