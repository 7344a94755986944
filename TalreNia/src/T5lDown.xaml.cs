/*
 * Downloads a list of files to a serial-attached device as 5A A5 framed commands, with an optional
 * CRC. File dialogs and the 13, 14 and 22 check boxes fill an observable list of FileItems.
 * StartDownloadBtn_Click loads the first file's blocks and sends its first batch, and every later
 * step is driven by replies. SerialPort_DataReceived hands raw bytes to the UI thread, where
 * ProcessReceivedData parses one frame and then sends the next batch, a block commit, a status
 * read or the next file. The transfer state lives in shared fields changed only on the UI thread,
 * and a 2-second DispatcherTimer ends a stalled session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.IO.Ports;
using System.Collections.ObjectModel;

namespace TalreNia.Controls
{
    public partial class T5lDown : UserControl
    {
        /// <summary>
        /// Whether the log column is shown; DisplayButton_Click flips it.
        /// </summary>
        private bool isDisplayActive = false;
        /// <summary>
        /// Replaced, not reused, on each OpenSerialPort call; each new instance gets
        /// SerialPort_DataReceived attached before it opens.
        /// </summary>
        private SerialPort _serialPort;
        /// <summary>
        /// Download queue in send order. _downloadedCount indexes into it, so it must not change
        /// while a session runs; UILock(false) disables the selection, delete and check-box
        /// controls for that time.
        /// </summary>
        private readonly ObservableCollection<FileItem> _fileItems = new ObservableCollection<FileItem>();
        /// <summary>
        /// Blocks of the current file after padding: 32768 bytes each, or 65536 for Firmware51,
        /// with a shorter last block. They are staged from the end, and _currentPackIndex - 1 picks
        /// the block in use.
        /// </summary>
        private List<byte[]> _listOf32KPacks = new List<byte[]>();
        /// <summary>
        /// One-based index of the block being staged, counting down from the block count. It
        /// reaches 0 once the file's first block has been committed.
        /// </summary>
        private int _currentPackIndex = 0;
        /// <summary>
        /// Word address in the device for the next batch. Each batch advances it by half its byte
        /// count, so the byte offset into the block is (_addr8000Pt - 0x8000) * 2. Example: after
        /// one 240-byte batch it is 0x8078 and the offset is 240.
        /// </summary>
        private int _addr8000Pt = 0x8000; // 32768
        /// <summary>
        /// Padded size of the current file and the bytes of it sent so far; UpdateProgress turns
        /// the pair into a percentage.
        /// </summary>
        private uint _currentFileSize = 0;
        private uint _currentDldSize = 0;
        /// <summary>
        /// Number of files finished, which is also the index of the file being sent. Reaching
        /// _fileItems.Count marks the end of the session.
        /// </summary>
        private int _downloadedCount = 0;
        private int writeRetryCount = 0;
        /// <summary>
        /// -1 while batches are being written. Otherwise it holds the FileCategory code (0, 2 or 3)
        /// of the block commit awaiting completion, and that code picks which status read is sent;
        /// Firmware51 commits also use 2.
        /// </summary>
        private int _isWriting = -1; // Initialize with -1 (none)
        /// <summary>
        /// Bytes received and not yet consumed as a frame; only read and written on the UI thread.
        /// </summary>
        private byte[] _receivedData = Array.Empty<byte>();
        /// <summary>
        /// Also the number of timer ticks without a SendData call that the session tolerates.
        /// </summary>
        private const int MaxRetryCount = 5;
        private int fileNameNum = 0;
        private readonly ObservableCollection<LogItem> _logItems = new ObservableCollection<LogItem>();
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Timer ticks since the last successful SendData write.
        /// </summary>
        private int _timeoutCount = 0; // 超时计数器

        public T5lDown()
        {
            InitializeComponent();

            // 绑定数据源到 ListView
            FileListView.ItemsSource = _fileItems;
            LogListView.ItemsSource = _logItems;

            // 绑定文件列表数据源
            FileListView.SetBinding(ItemsControl.ItemsSourceProperty, new System.Windows.Data.Binding
            {
                Source = _fileItems,
                Mode = System.Windows.Data.BindingMode.OneWay
            });

            // 初始化串口列表
            InitializeSerialPort();


            // 初始化定时器
            _timer = new DispatcherTimer();
            // With MaxRetryCount at 5, the session fails on the sixth tick, about 12 seconds after
            // the last SendData.
            _timer.Interval = TimeSpan.FromMilliseconds(2000); // 设置定时器间隔
            // The timer is only started by StartDownloadBtn_Click and stopped on success or
            // timeout.
            _timer.Tick += Timer_Tick; // 绑定定时器事件
        }

        /// <summary>
        /// Category codes stored as int in FileItem.FileCategory; the Resource, SystemFirmware and
        /// Library values double as _isWriting codes.
        /// </summary>
        private enum FileCategory
        {
            Resource = 0,
            SystemFirmware = 2,
            Library = 3,
            Firmware51 = 22
        }

        /// <summary>
        /// Reads the number at the start of a file name from at most five leading digits. Example:
        /// "13_font.bin" gives 13, "1234567.bin" reads only "12345", "70000x.bin" gives -1 because
        /// it is above 65535, and a name with no leading digit parses an empty string and gives -1.
        /// </summary>
        private int GetFileNumber(string filename)
        {
            int numEnd = 0;
            // 统计文件名开头的数字位数
            while (numEnd < filename.Length && char.IsDigit(filename[numEnd]))
            {
                numEnd++;
            }
            // Five digits keep the parse inside int range; the ushort check below still rejects
            // 65536 to 99999.
            if (numEnd > 5)
            {
                numEnd = 5;
            }
            if (int.TryParse(filename.Substring(0, numEnd), out int value)
                && value >= 0 && value <= ushort.MaxValue)
            {
                return value;
            }
            return -1;
        }

        private void InitializeSerialPort()
        {
            RefreshSerialPorts();
        }

        /// <summary>
        /// Rebuilds the port list from the names the system reports and selects the first. With no
        /// ports nothing is selected, and OpenSerialPort then asks the user to choose one.
        /// </summary>
        private void RefreshSerialPorts()
        {
            SerialPortComboBox.Items.Clear();
            string[] ports = SerialPort.GetPortNames();
            foreach (string port in ports)
            {
                SerialPortComboBox.Items.Add(port);
            }

            if (SerialPortComboBox.Items.Count > 0)
            {
                SerialPortComboBox.SelectedIndex = 0;
            }
        }

        private void RefreshSerialBtn_Click(object sender, RoutedEventArgs e)
        {
            RefreshSerialPorts();
        }

        private void DisplayButton_Click(object sender, RoutedEventArgs e)
        {

            // 切换日志显示
            isDisplayActive = !isDisplayActive;

            if (isDisplayActive)
            {
                // A star width gives the log a share of the free space; width 0 in the else branch
                // hides the column without removing it.
                LogColumnDefinition.Width = new GridLength(1, GridUnitType.Star);
                LogListView.Visibility = Visibility.Visible;

            }
            else
            {
                LogColumnDefinition.Width = new GridLength(0);
                LogListView.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Adds an entry stamped to the millisecond and scrolls the log view to the newest row.
        /// </summary>
        private void AddLog(string direction, string data)
        {
            string timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
            _logItems.Add(new LogItem
            {
                Timestamp = timestamp,
                Direction = direction,
                Data = data
            });

            if (LogListView.Items.Count > 0)
            {
                LogListView.ScrollIntoView(LogListView.Items[LogListView.Items.Count - 1]);
            }
        }

        private void ClearBtn_Click(object sender, RoutedEventArgs e)
        {
            _logItems.Clear();
        }

        /// <summary>
        /// Clamps the sent bytes to the file size before dividing, and the zero-size test avoids a
        /// division by zero. Example: 40960 of 70000 bytes gives 100 * 40960 / 70000 = 58 with
        /// integer division.
        /// </summary>
        private void UpdateProgress()
        {
            uint validFileSize = Math.Min(_currentDldSize, _currentFileSize);
            int percentage = _currentFileSize > 0 ? (int)(100 * validFileSize / _currentFileSize) : 0;
            percentage = Math.Min(percentage, 100);
            progressBar.Value = percentage;
            ProgressPercentText.Text = $"{percentage}%";
        }

        // 定时器事件，用于检查超时
        private void Timer_Tick(object sender, EventArgs e)
        {
            // SendData resets this counter, so it measures time since the last data write.
            // SendCommand does not reset it, so the commit and status reads of one block must also
            // finish inside the window.
            _timeoutCount++;
            // More than MaxRetryCount means the sixth tick, about 12 seconds at the 2-second
            // interval.
            if (_timeoutCount > MaxRetryCount)
            {
                string info = TryFindResource("L_DownloadFailed") as string ?? "下载失败：通信超时";
                if (_serialPort != null && _serialPort.IsOpen)
                {
                    _serialPort.Close();
                }
                CurrentFileTextBox.Text = "";
                progressBar.Value = 0;
                // Re-enables the controls that StartDownloadBtn_Click disabled.
                UILock(true);
                _timer.Stop();
                MessageBoxWidget.Show(Application.Current.MainWindow, info, TryFindResource("L_Error") as string ?? "错误", MessageBoxButton.OK);
                // Reset so that a later session counts from zero.
                _timeoutCount = 0;
            }
        }

        /// <summary>
        /// Passing true enables the listed controls and false disables them. A download calls it
        /// with false, and the success and timeout paths call it with true.
        /// </summary>
        private void UILock(bool enabled)
        {
            L_DeleteSelection.IsEnabled = enabled;
            SelectFileBtn.IsEnabled = enabled;
            SelectDirBtn.IsEnabled = enabled;
            RefreshSerialBtn.IsEnabled = enabled;
            StartDownloadBtn.IsEnabled = enabled;
            BaudRateComboBox.IsEnabled = enabled;
            SerialPortComboBox.IsEnabled = enabled;
            L_13Files.IsEnabled = enabled;
            L_22Files.IsEnabled = enabled;
            L_14Files.IsEnabled = enabled;
            L_CRCCheck.IsEnabled = enabled;
        }

        /// <summary>
        /// Opens the selected port at 8 data bits, no parity and one stop bit, closing any earlier
        /// instance first. The baud rate is parsed from the selected ComboBoxItem's content and
        /// falls back to 115200 when the selection is not a ComboBoxItem. Content that does not
        /// parse throws and is reported like any other open failure.
        /// </summary>
        private bool OpenSerialPort()
        {
            try
            {
                if (SerialPortComboBox.SelectedItem == null)
                {
                    string info = TryFindResource("L_PleaseSelectTheSerialPort") as string ?? "请选择串口";
                    string title = TryFindResource("L_Error") as string ?? "错误";
                    MessageBoxWidget.Show(Application.Current.MainWindow, info, title, MessageBoxButton.OK);
                    return false;
                }

                int baudRate;
                if (BaudRateComboBox.SelectedItem is ComboBoxItem selectedBaudRate)
                {
                    baudRate = int.Parse(selectedBaudRate.Content.ToString());
                }
                else
                {
                    baudRate = 115200;
                }

                string selectedPort = SerialPortComboBox.SelectedItem.ToString();

                // 关闭之前打开的串口
                if (_serialPort != null && _serialPort.IsOpen)
                {
                    _serialPort.Close();
                }

                _serialPort = new SerialPort(selectedPort, baudRate, Parity.None, 8, StopBits.One);
                _serialPort.DataReceived += SerialPort_DataReceived;
                _serialPort.Open();
                string info2 = TryFindResource("L_SerialPortOpened") as string;
                return true;
            }
            catch (Exception ex)
            {
                string info = TryFindResource("L_FailedToOpenTheSerialPort") as string ?? "打开串口失败";
                string title = TryFindResource("L_Error") as string ?? "错误";
                MessageBoxWidget.Show(Application.Current.MainWindow, info, title, MessageBoxButton.OK, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// CRC-16 over data[start, start + length) with initial value 0xFFFF and the reflected
        /// polynomial 0xA001, bits taken least significant first, as in the Modbus CRC-16. An empty
        /// range returns 0xFFFF unchanged.
        /// </summary>
        private ushort CalculateCrcQt(byte[] data, int start, int length)
        {
            ushort crc = 0xFFFF;
            for (int pos = start; pos < start + length; pos++)
            {
                crc ^= (ushort)data[pos];
                for (int i = 0; i < 8; i++)
                {
                    bool lsb = (crc & 0x0001) != 0;
                    crc >>= 1;
                    if (lsb)
                        crc ^= 0xA001;
                }
            }
            return crc;
        }

        /// <summary>
        /// The frame as it goes out: with the CRC check on, the CRC of everything after the
        /// 3-byte header is appended low byte first and the length byte counts it.
        /// </summary>
        private byte[] WithCrc(byte[] data)
        {
            byte[] dataToSend = data;
            // Read for every frame. L_CRCCheck is disabled during a download, so all frames of one
            // session use the same framing.
            if (L_CRCCheck.IsChecked == true)
            {
                try
                {
                    // 计算CRC
                    int start = 3;
                    // Example: for 5A A5 04 83 00 AA 01 the CRC covers 83 00 AA 01, two bytes are
                    // appended to make nine, and the length byte becomes 06.
                    int length = data.Length - 3;
                    ushort crc = CalculateCrcQt(data, start, length);

                    // 创建新数组并复制数据
                    dataToSend = new byte[data.Length + 2];
                    Array.Copy(data, dataToSend, data.Length);

                    // 追加CRC并修改长度字段
                    dataToSend[data.Length] = (byte)(crc & 0xFF);
                    dataToSend[data.Length + 1] = (byte)(crc >> 8);
                    // The largest frame built here carries 240 data bytes with length byte 243, so
                    // adding 2 gives 245, which still fits in the byte.
                    dataToSend[2] = (byte)(dataToSend[2] + 2);
                }
                catch
                {
                    // 发生异常时使用原始数据
                    dataToSend = data;
                }
            }
            return dataToSend;
        }

        /// <summary>
        /// Sends a data frame. Unlike SendCommand, it checks that the port is open, discards
        /// pending input first and counts as progress for the timeout timer.
        /// </summary>
        private void SendData(byte[] data)
        {
            byte[] dataToSend = WithCrc(data);
            if (_serialPort != null && _serialPort.IsOpen)
            {
                try
                {
                    string hexData = BitConverter.ToString(dataToSend).Replace("-", " ");
                    // Drops unread input so that an earlier reply is not read as the answer to
                    // this frame; bytes already moved into _receivedData stay.
                    _serialPort.DiscardInBuffer();
                    _serialPort.Write(dataToSend, 0, dataToSend.Length);
                    // Only reached after Write returns, so a failed write leaves the counter
                    // running.
                    _timeoutCount = 0; // 重置超时计数器
                }
                catch (Exception ex)
                {
                    string info = TryFindResource("L_FailedToSendData") as string ?? "发送数据失败";
                    string title = TryFindResource("L_Error") as string ?? "错误";
                    MessageBoxWidget.Show(Application.Current.MainWindow, info, title, MessageBoxButton.OK, ex.Message);
                }
            }
            else
            {
                string info = TryFindResource("L_SerialPortIsNotOpen") as string ?? "串口未打开";
                string title = TryFindResource("L_Error") as string ?? "错误";
                MessageBoxWidget.Show(Application.Current.MainWindow, info, title, MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Runs on the secondary thread on which SerialPort raises DataReceived. It reads only what
        /// is buffered now and passes the bytes to the UI thread, so _receivedData and the transfer
        /// state are changed only there, and frames split across events are joined.
        /// </summary>
        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                int bytesToRead = _serialPort.BytesToRead;
                if (bytesToRead == 0) return;

                byte[] buffer = new byte[bytesToRead];
                _serialPort.Read(buffer, 0, bytesToRead);

                // BeginInvoke does not wait, so this handler returns at once while the UI thread
                // appends and parses the chunk.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        string hexStr = BitConverter.ToString(buffer).Replace("-", " ");

                        // Grows the buffer by copying into a new array of old length plus new
                        // bytes.
                        byte[] newData = new byte[_receivedData.Length + buffer.Length];
                        Array.Copy(_receivedData, 0, newData, 0, _receivedData.Length);
                        Array.Copy(buffer, 0, newData, _receivedData.Length, buffer.Length);
                        _receivedData = newData;

                        ProcessReceivedData();
                    }
                    catch (Exception ex)
                    {
                        string info = TryFindResource("L_ErrorOccurredProcessingData") as string ?? "处理数据时发生错误";
                        string title = TryFindResource("L_Error") as string ?? "错误";
                        MessageBoxWidget.Show(Application.Current.MainWindow, info, title, MessageBoxButton.OK, ex.Message);
                    }
                }));
            }
            catch (Exception ex)
            {
                // Read failures are also reported through the dispatcher, since
                // Application.Current.MainWindow belongs to the UI thread.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    string info = TryFindResource("L_FailedToReceiveData") as string ?? "接收数据失败";
                    string title = TryFindResource("L_Error") as string ?? "错误";
                    MessageBoxWidget.Show(Application.Current.MainWindow, info, title, MessageBoxButton.OK, ex.Message);
                }));
            }
        }

        /// <summary>
        /// Parses at most one frame from the front of _receivedData, acts on it and then removes
        /// it. A frame is 5A A5, a length byte counting the bytes after it, a command byte and
        /// data. Frames already buffered behind it wait for the next DataReceived call.
        /// </summary>
        private void ProcessReceivedData()
        {
            try
            {
                int length = _receivedData.Length;
                // Six bytes is the shortest frame handled here: two header bytes, a length byte, a
                // command byte and two data bytes.
                if (length < 6) return;

                // 查找包头
                int headerIndex = 0;
                // With no header the loop stops at length - 1, so all but the last byte are
                // dropped. That byte is kept in case it is the 0x5A of a header split across
                // reads. Example: 10 bytes with no header leave one byte.
                for (; headerIndex < length - 1; headerIndex++)
                {
                    if (_receivedData[headerIndex] == 0x5A && _receivedData[headerIndex + 1] == 0xA5)
                        break;
                }

                // 移除无效数据
                if (headerIndex > 0)
                {
                    byte[] newData = new byte[length - headerIndex];
                    Buffer.BlockCopy(_receivedData, headerIndex, newData, 0, newData.Length);
                    _receivedData = newData;
                    length = _receivedData.Length;
                }

                if (length < 6) return;

                // 提取完整包
                int packetLength = 3 + _receivedData[2];
                // Example: 5A A5 03 82 4F 4B has length byte 3, so packetLength is 6. If fewer
                // bytes have arrived, the buffer is kept and the call returns.
                if (length < packetLength) return;

                // 判断命令类型
                switch (_receivedData[3])
                {
                    // Reply to an 0x82 write. Once every file is counted as done, any such reply
                    // ends the session here, before the content check.
                    case 0x82:
                        // 写入应答

                        if (_downloadedCount >= _fileItems.Count)
                        {
                            // 所有文件下载完成
                            _timer.Stop();
                            if (_serialPort.IsOpen) _serialPort.Close();
                            UILock(true);
                            MessageBoxWidget.Show(Application.Current.MainWindow,
                                TryFindResource("L_AllFilesDownloaded") as string ?? "文件全部下载完成",
                                TryFindResource("L_Success") as string ?? "成功",
                                MessageBoxButton.OK);
                            // Clearing also drops any bytes received after this frame.
                            _receivedData = new byte[0];
                            break;
                        }
                        // Bytes 4 and 5 must be 0x4F 0x4B to continue. A write reply with other
                        // content sends nothing, which leaves the timeout timer to end the
                        // session.
                        if (packetLength >= 6 && _receivedData[4] == 0x4F && _receivedData[5] == 0x4B)
                        {
                            // A code other than -1 means this reply accepts a block commit, so the
                            // 0x83 status read for that category follows; its reply is handled in
                            // case 0x83.
                            if (_isWriting == 0) // 资源文件写入
                            {
                                SendCommand(new byte[] { 0x5A, 0xA5, 0x04, 0x83, 0x00, 0xAA, 0x01 });
                            }
                            else if (_isWriting == 2) // 系统固件写入
                            {
                                SendCommand(new byte[] { 0x5A, 0xA5, 0x04, 0x83, 0x00, 0x06, 0x01 });
                            }
                            else if (_isWriting == 3) // 字库写入
                            {
                                SendCommand(new byte[] { 0x5A, 0xA5, 0x04, 0x83, 0x00, 0x08, 0x01 });
                            }
                            else if (_listOf32KPacks[_currentPackIndex - 1].Length > (_addr8000Pt - 32768) * 2)
                            {
                                // Reached while the block still has bytes past the offset.
                                // Example: a 32768-byte block after 136 full batches has
                                // _addr8000Pt at 0x8000 + 16320 and offset 32640, and this batch
                                // carries the last 128 bytes.
                                byte[] packet = _listOf32KPacks[_currentPackIndex - 1];
                                int offset = (_addr8000Pt - 32768) * 2;
                                // Each write carries at most 240 data bytes. Because
                                // LoadCurrentFilePacks pads every file to a multiple of 4, the
                                // last batch of a block is always even and the word address stays
                                // exact.
                                int currentBatchSize = Math.Min(240, packet.Length - offset);

                                byte[] sendData = new byte[6 + currentBatchSize];
                                sendData[0] = 0x5A;
                                sendData[1] = 0xA5;
                                // The length byte counts the command byte, the two address bytes
                                // and the data, hence +3; 240 data bytes give 243.
                                sendData[2] = (byte)(currentBatchSize + 3);
                                sendData[3] = 0x82;
                                sendData[4] = (byte)(_addr8000Pt >> 8);
                                sendData[5] = (byte)_addr8000Pt;
                                Array.Copy(packet, offset, sendData, 6, currentBatchSize);

                                SendData(sendData);

                                // The address counts 16-bit words, so 240 bytes advance it by 120.
                                _addr8000Pt += currentBatchSize / 2;
                                _currentDldSize += (uint)currentBatchSize;
                                UpdateProgress();
                            }
                            else
                            {
                                // 根据文件类型发送不同命令
                                var file = _fileItems[_downloadedCount];
                                // The whole block is now written from 0x8000, so a
                                // category-specific command follows, and its accepted reply starts
                                // the status reads in the branch above. A category with no case
                                // here sends nothing but still moves on to the next block.
                                switch ((FileCategory)file.FileCategory)
                                {
                                    case FileCategory.Resource:
                                        // File numbers are spaced by eight in fileId. Example:
                                        // file 13 with three blocks commits index 2 first as
                                        // fileId 106, then 105 and 104.
                                        uint fileId = (uint)(file.FileNumber * 8 + (_currentPackIndex - 1));
                                        SendCommand(new byte[] {
                                            0x5A, 0xA5, 0x0F, 0x82, 0x00, 0xAA,
                                            0x5A, 0x02,
                                            (byte)(fileId >> 8), (byte)fileId,
                                            0x80, 0x00, 0x17, 0x70, 0x00, 0x00, 0x00, 0x00
                                        });

                                        _isWriting = 0;
                                        break;

                                    case FileCategory.SystemFirmware:
                                    case FileCategory.Firmware51:
                                        // Firmware51 shares this command and status code 2 with
                                        // system firmware.
                                        SendCommand(new byte[] {
                                            0x5A, 0xA5, 0x07, 0x82, 0x00, 0x06, 0x5A, 0x10, 0x80, 0x00
                                        });

                                        _isWriting = 2;
                                        break;

                                    case FileCategory.Library:
                                        // For file number 3, the first block gives wordOffset =
                                        // 3 * 2 * 1024 = 6144. blockWordCount is the current block
                                        // size in words, and only its low 16 bits are sent.
                                        uint wordOffset = (uint)(file.FileNumber * 2 * 1024 + (_currentPackIndex - 1) * 16 * 1024);
                                        // Example: a full 32768-byte block gives 16384 words, sent
                                        // as 0x40 0x00. The second block of file 3 (index 1) gets
                                        // wordOffset 6144 + 16384 = 22528.
                                        uint blockWordCount = (uint)_listOf32KPacks[_currentPackIndex - 1].Length / 2;
                                        SendCommand(new byte[] {
                                            0x5A, 0xA5, 0x0B, 0x82, 0x00, 0x08, 0xA5,
                                            (byte)(wordOffset >> 16), (byte)(wordOffset >> 8), (byte)wordOffset,
                                            0x80, 0x00, (byte)(blockWordCount >> 8), (byte)blockWordCount
                                        });

                                        _isWriting = 3;
                                        break;
                                }

                                // Resetting the address makes the next block start at offset 0.
                                // Decrementing here is what lets _currentPackIndex reach 0 after
                                // the file's first block is committed.
                                _addr8000Pt = 0x8000;
                                _currentPackIndex--;
                            }
                        }
                        break;

                    // Reply to a status read. Byte 7 equal to 0 is taken as the commit being
                    // finished; any other value repeats the same read.
                    case 0x83:
                        // 读取响应
                        if (packetLength >= 8)
                        {
                            if (_receivedData[7] == 0x00)
                            {
                                // 文件写入完成
                                if (_currentPackIndex <= 0)
                                {
                                    // 更新文件状态
                                    _fileItems[_downloadedCount].Status = TryFindResource("L_Downloaded") as string ?? "已下载";
                                    FileListView.Items.Refresh();

                                    // _downloadedCount must be incremented before
                                    // LoadCurrentFilePacks is called, because LoadCurrentFilePacks
                                    // loads the item at that index.
                                    _downloadedCount++;
                                    ProgressTextBlock.Text = _downloadedCount.ToString();

                                    // 检查是否已完成所有文件
                                    if (_downloadedCount >= _fileItems.Count)
                                    {
                                        // 所有文件下载完成
                                        SendCommand(new byte[] { 0x5A, 0xA5, 0x07, 0x82, 0x00, 0x04, 0x55, 0xAA, 0x5A, 0xA5 });
                                    }
                                    else
                                    {
                                        // 加载下一个文件并开始下载
                                        LoadCurrentFilePacks();

                                        // LoadCurrentFilePacks has set _currentPackIndex to the
                                        // block count and _addr8000Pt to 0x8000, so this sends the
                                        // first batch of the new file's last block.
                                        byte[] packet = _listOf32KPacks[_currentPackIndex - 1];
                                        int batchSize = Math.Min(240, packet.Length);

                                        byte[] batchData = new byte[6 + batchSize];
                                        batchData[0] = 0x5A;
                                        batchData[1] = 0xA5;
                                        batchData[2] = (byte)(batchSize + 3);
                                        batchData[3] = 0x82;
                                        // 0x80 0x00 is address 0x8000, written out directly
                                        // because a new file always starts at offset 0.
                                        batchData[4] = 0x80;
                                        batchData[5] = 0x00;

                                        Buffer.BlockCopy(packet, 0, batchData, 6, batchSize);

                                        SendData(batchData);

                                        _addr8000Pt += batchSize / 2;
                                        _currentDldSize += (uint)batchSize;
                                        UpdateProgress();
                                    }
                                }
                                else
                                {
                                    // 发送当前文件的下一个批次
                                    byte[] packet = _listOf32KPacks[_currentPackIndex - 1];
                                    // The next block after a commit: _addr8000Pt was reset to
                                    // 0x8000, so the offset is 0 and this is that block's first
                                    // batch.
                                    int offset = (_addr8000Pt - 32768) * 2;
                                    int currentBatchSize = Math.Min(240, packet.Length - offset);

                                    byte[] sendData = new byte[6 + currentBatchSize];
                                    sendData[0] = 0x5A;
                                    sendData[1] = 0xA5;
                                    sendData[2] = (byte)(currentBatchSize + 3);
                                    sendData[3] = 0x82;
                                    sendData[4] = (byte)(_addr8000Pt >> 8);
                                    sendData[5] = (byte)_addr8000Pt;

                                    Buffer.BlockCopy(packet, offset, sendData, 6, currentBatchSize);

                                    SendData(sendData);

                                    _addr8000Pt += currentBatchSize / 2;
                                    _currentDldSize += (uint)currentBatchSize;
                                    UpdateProgress();



                                }
                                // Back to batch mode, so the next accepted write reply sends
                                // batches instead of status reads.
                                _isWriting = -1; // 写入完成
                            }
                            else
                            {
                                // 再次读取写入状态
                                if (_isWriting == 0)
                                { // 资源文件写入
                                    // Each read is answered by another 0x83 reply, so the reads
                                    // repeat until byte 7 is 0 or the timeout timer fires.
                                    SendCommand(new byte[] { 0x5A, 0xA5, 0x04, 0x83, 0x00, 0xAA, 0x01 });
                                }
                                else if (_isWriting == 2)
                                { // 系统固件写入
                                    SendCommand(new byte[] { 0x5A, 0xA5, 0x04, 0x83, 0x00, 0x06, 0x01 });
                                }
                                else if (_isWriting == 3)
                                { // 字库写入
                                    SendCommand(new byte[] { 0x5A, 0xA5, 0x04, 0x83, 0x00, 0x08, 0x01 });
                                }
                            }
                        }
                        break;
                }

                // 移除已处理的数据
                if (packetLength < _receivedData.Length)
                {
                    // Drops exactly the frame just handled and keeps the bytes that follow it.
                    byte[] newData = new byte[_receivedData.Length - packetLength];
                    Buffer.BlockCopy(_receivedData, packetLength, newData, 0, newData.Length);
                    _receivedData = newData;
                }
                else
                {
                    _receivedData = new byte[0];
                }
            }
            catch (Exception)
            {
                // Any exception while handling a frame discards the whole buffer instead of
                // reaching the dispatcher.
                _receivedData = new byte[0];
            }
        }

        /// <summary>
        /// Replaces the download list with the chosen files. The directory of the first file
        /// becomes the project path that the number check boxes search.
        /// </summary>
        private void SelectFileBtn_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new System.Windows.Forms.OpenFileDialog
            {
                Filter = TryFindResource("L_SupportedFileFilter") as string ?? "支持的文件|*.bin;*.dzk;*.hzk;*.icl;*.wae;*.lib;*.UIC;*.GTF",
                Title = TryFindResource("L_SelectFile") as string ?? "选择文件",
                Multiselect = true
            };

            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // 获取第一个文件的路径
                if (openFileDialog.FileNames.Length > 0)
                {
                    string firstFilePath = openFileDialog.FileNames[0];
                    // 提取目录路径
                    ProjectPathTextBox.Text = Path.GetDirectoryName(firstFilePath);
                }
                ProcessSelectedFiles(openFileDialog.FileNames);
            }
        }

        /// <summary>
        /// Takes only the top-level files of the chosen folder whose extension matches the list,
        /// and replaces the download list with them; the folder becomes the project path.
        /// </summary>
        private void SelectDirBtn_Click(object sender, RoutedEventArgs e)
        {
            var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = TryFindResource("L_SelectDirectory") as string ?? "选择目录"
            };

            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string selectedPath = folderBrowserDialog.SelectedPath;
                string[] filePaths = Directory.GetFiles(selectedPath);
                ProjectPathTextBox.Text = selectedPath;
                List<string> validFiles = new List<string>();
                foreach (var filePath in filePaths)
                {
                    // ToLower makes the match case-insensitive, so .GTF and .UIC files, which the
                    // file dialog filter also offers, match here too.
                    var extension = Path.GetExtension(filePath).ToLower();
                    if (extension == ".bin" || extension == ".dzk" || extension == ".hzk" || extension == ".gtf"
                        || extension == ".icl" || extension == ".wae" || extension == ".lib" || extension == ".uic")
                    {
                        validFiles.Add(filePath);
                    }
                }
                ProcessSelectedFiles(validFiles.ToArray());
            }
        }

        /// <summary>
        /// Rebuilds _fileItems from the paths in the given order and sorts each file into a
        /// category. Missing or empty files count as invalid. Any other file needs a leading number
        /// not used by an earlier file in this call. Example: 3_a.lib followed by 3_b.bin keeps the
        /// .lib as Library 3 and rejects the .bin.
        /// </summary>
        private void ProcessSelectedFiles(string[] filePaths)
        {
            DisableCheckBoxEvents();
            _fileItems.Clear();

            int rejectedNumberCount = 0;
            int invalidCount = 0;
            List<int> fileNumbers = new List<int>();
            string info = "";

            foreach (var filePath in filePaths)
            {
                var fileInfo = new FileInfo(filePath);
                if (!fileInfo.Exists || fileInfo.Length == 0)
                {
                    invalidCount++;
                    continue;
                }

                string name = Path.GetFileName(filePath);
                string extension = Path.GetExtension(filePath).ToLower();
                int category = 0;
                int number = -1;

                // StartsWith is case-sensitive here, so a name such as dwinos.bin falls through to
                // the numbered path.
                if (name.StartsWith("DWINOS") && extension == ".bin")
                {
                    category = (int)FileCategory.SystemFirmware;
                }
                else if (name.StartsWith("T5L51") && extension == ".bin")
                {
                    category = (int)FileCategory.Firmware51;
                }
                else
                {
                    number = GetFileNumber(name);
                    // Duplicates are checked only against numbers accepted earlier in this call,
                    // because the list was cleared above; firmware files are not numbered and
                    // never collide.
                    if (number < 0 || fileNumbers.Contains(number))
                    {
                        rejectedNumberCount++;
                        continue;
                    }

                    fileNumbers.Add(number);

                    if (extension == ".lib") category = (int)FileCategory.Library;
                    else category = (int)FileCategory.Resource;
                }

                // 添加到文件列表
                _fileItems.Add(new FileItem
                {
                    FileName = name,
                    Status = TryFindResource("L_NotDownloaded") as string ?? "未下载",
                    FilePath = filePath,
                    FileCategory = category,
                    FileNumber = number
                });
            }

            if (rejectedNumberCount > 0)
            {
                // The count comes before the resource text; if the resource is missing, only the
                // number and a space remain.
                info += $"{rejectedNumberCount} {TryFindResource("L_FileConnotAddError0")}";
            }
            if (invalidCount > 0)
            {
                info += $"{invalidCount} {TryFindResource("L_FileConnotAddError1")}";
            }
            if (!string.IsNullOrEmpty(info))
            {
                string title = TryFindResource("L_Notice0") as string ?? "注意";
                MessageBoxWidget.Show(Application.Current.MainWindow, info, title, MessageBoxButton.OK);
            }
            // Ticks the 13, 14 and 22 boxes to match the new list while their Click handlers are
            // detached.
            UpdateCheckBoxesState();
            UpdateTotalFileCount();
            EnableCheckBoxEvents();
        }

        /// <summary>
        /// Starts a session: opens the port if needed, resets statuses and counters, loads the
        /// first file and sends the first batch of its last block. Everything after that is driven
        /// by ProcessReceivedData and the timer.
        /// </summary>
        private void StartDownloadBtn_Click(object sender, RoutedEventArgs e)
        {
            // 检查串口是否已打开
            if (_serialPort == null || !_serialPort.IsOpen)
            {
                // 如果没有打开，则尝试打开
                if (!OpenSerialPort())
                {
                    string info = TryFindResource("L_FailedToOpenTheSerialPort") as string ?? "打开串口失败";
                    string title = TryFindResource("L_Error") as string ?? "错误";
                    MessageBoxWidget.Show(Application.Current.MainWindow, info, title, MessageBoxButton.OK);
                    return;
                }
            }

            if (_fileItems.Count == 0)
            {
                string info = TryFindResource("L_PleaseSelectFilesToDownload") as string ?? "请选择要下载的文件";
                string title = TryFindResource("L_Error") as string ?? "错误";
                MessageBoxWidget.Show(Application.Current.MainWindow, info, title, MessageBoxButton.OK);
                return;
            }

            // 重置文件状态
            foreach (var file in _fileItems)
            {
                file.Status = TryFindResource("L_NotDownloaded") as string ?? "未下载";
            }

            // 开始下载
            if (_serialPort != null && _serialPort.IsOpen)
            {
                // Leftover bytes from a previous session are discarded before any reply can
                // arrive.
                _receivedData = new byte[0];
                _downloadedCount = 0;
                ProgressTextBlock.Text = "0";
                TotalFilesTextBlock.Text = _fileItems.Count.ToString();
                // _downloadedCount is reset before LoadCurrentFilePacks, which always loads the
                // item at that index.
                CurrentFileTextBox.Text = _fileItems[_downloadedCount].FileName;

                // 加载文件数据
                LoadCurrentFilePacks();

                // 检查是否有数据需要发送
                if (_listOf32KPacks.Count == 0 || _currentPackIndex <= 0 || _currentPackIndex > _listOf32KPacks.Count)
                {
                    // Guards the block index before it is used below. LoadCurrentFilePacks shows
                    // its own message when it stops early.
                    string info = TryFindResource("L_FailedToProcessFiles_ConnotCreateDataPackage") as string ?? "文件处理错误，无法创建数据包";
                    string title = TryFindResource("L_Error") as string ?? "错误";
                    MessageBoxWidget.Show(Application.Current.MainWindow, info, title, MessageBoxButton.OK);
                    return;
                }

                // 初始数据包发送
                byte[] packet = _listOf32KPacks[_currentPackIndex - 1];
                // The same 240-byte limit as later batches applies; a block of 240 bytes or fewer
                // is sent whole.
                if (packet.Length > 240)
                {
                    byte[] temp = new byte[240];
                    Array.Copy(packet, 0, temp, 0, 240);
                    packet = temp;
                }

                byte[] data = new byte[packet.Length + 6];
                data[0] = 0x5A;
                data[1] = 0xA5;
                // Example: a full 240-byte batch has length byte 243.
                data[2] = (byte)(packet.Length + 3);
                data[3] = 0x82;
                data[4] = 0x80;
                data[5] = 0x00;
                Array.Copy(packet, 0, data, 6, packet.Length);

                SendData(data);

                // LoadCurrentFilePacks set the address to 0x8000, so a full batch leaves it at
                // 0x8000 + 120.
                _addr8000Pt += packet.Length / 2;
                _currentDldSize += (uint)packet.Length;
                UpdateProgress();

                // The first accepted write reply must be read as a batch acknowledgement, not as a
                // commit.
                _isWriting = -1;
                UILock(false);
                // SendData has just reset _timeoutCount, so the timeout window starts here.
                _timer.Start();
            }
            else
            {
                string info = TryFindResource("L_SerialPortIsNotOpen") as string ?? "串口未打开";
                string title = TryFindResource("L_Error") as string ?? "错误";
                MessageBoxWidget.Show(Application.Current.MainWindow, info, title, MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Handles the 13, 14 and 22 check boxes by adding or removing the project folder's .bin
        /// file with that number. It detaches its handler from all three boxes while it runs and
        /// attaches it again at the end.
        /// </summary>
        private void Check_Click(object sender, RoutedEventArgs e)
        {
            var checkBox = sender as ToggleButton;
            if (checkBox == null) return;
            // 暂时禁用所有复选框的事件处理
            L_13Files.Click -= Check_Click;
            L_14Files.Click -= Check_Click;
            L_22Files.Click -= Check_Click;

            var projectPath = ProjectPathTextBox.Text;
            string name = checkBox.Name;
            switch (name)
            {
                case "L_13Files":
                    ToggleFileType(checkBox, 13, projectPath);
                    break;
                case "L_14Files":
                    ToggleFileType(checkBox, 14, projectPath);
                    break;
                case "L_22Files":
                    ToggleFileType(checkBox, 22, projectPath);
                    break;
            }

            // 重新启用所有复选框的事件处理
            L_13Files.Click += Check_Click;
            L_14Files.Click += Check_Click;
            L_22Files.Click += Check_Click;
        }

        /// <summary>
        /// Returns false only when no file could be added; unchecking always returns true.
        /// </summary>
        private bool ToggleFileType(ToggleButton button, int fileNumber, string projectPath)
        {
            if (button.IsChecked == true)
            {
                return AddSpecialFile(fileNumber, projectPath);
            }
            else
            {
                RemoveSpecialFile(fileNumber);
                return true;
            }
        }

        /// <summary>
        /// Searches only the top level of the project path for .bin files and adds the first one
        /// whose leading number matches; the order Directory.GetFiles returns decides which one
        /// that is.
        /// </summary>
        private bool AddSpecialFile(int fileNumber, string projectPath)
        {
            if (!Directory.Exists(projectPath))
            {
                ShowPathWarning(projectPath);
                return false;
            }

            var files = Directory.GetFiles(projectPath, "*.bin");
            bool fileAdded = false;

            foreach (string file in files)
            {
                string fileName = Path.GetFileName(file);
                if (GetFileNumber(fileName) == fileNumber)
                {
                    AddFileToList(file);
                    fileAdded = true;
                    break;
                }
            }

            if (!fileAdded)
            {
                MessageBoxWidget.Show(Application.Current.MainWindow, TryFindResource("L_NewProjetError2") as string ?? "路径不可用或为空。",
                                    TryFindResource("L_Error") as string ?? "错误", MessageBoxButton.OK);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Removes only the first item with that number.
        /// </summary>
        private void RemoveSpecialFile(int fileNumber)
        {
            var fileItem = _fileItems.FirstOrDefault(item => item.FileNumber == fileNumber);
            if (fileItem != null)
            {
                _fileItems.Remove(fileItem);
                UpdateTotalFileCount();
            }
        }

        /// <summary>
        /// Sets path, name, number and status; FileCategory is not assigned here, so the FileItem's
        /// default value applies.
        /// </summary>
        private void AddFileToList(string filePath)
        {
            var fileInfo = new FileInfo(filePath);
            int fileNumber = GetFileNumber(fileInfo.Name);

            _fileItems.Add(new FileItem
            {
                FilePath = filePath,
                FileName = fileInfo.Name,
                FileNumber = fileNumber,
                Status = TryFindResource("L_NotDownloaded") as string ?? "未下载"
            });

            UpdateTotalFileCount();
        }

        private void ShowPathWarning(string path)
        {
            string info = (TryFindResource("L_ThePathDoesNotExist:") as string ?? "路径不存在：") + path;
            MessageBoxWidget.Show(Application.Current.MainWindow, info,
                                TryFindResource("L_Error") as string ?? "错误", MessageBoxButton.OK);
        }

        private void UpdateTotalFileCount()
        {
            TotalFilesTextBlock.Text = _fileItems.Count.ToString();
        }

        private void DisableCheckBoxEvents()
        {
            L_13Files.Click -= Check_Click;
            L_14Files.Click -= Check_Click;
            L_22Files.Click -= Check_Click;
        }

        private void EnableCheckBoxEvents()
        {
            L_13Files.Click += Check_Click;
            L_14Files.Click += Check_Click;
            L_22Files.Click += Check_Click;
        }

        /// <summary>
        /// Clears all three boxes first, so a number that is no longer in the list leaves its box
        /// unticked.
        /// </summary>
        private void UpdateCheckBoxesState()
        {
            L_13Files.IsChecked = false;
            L_14Files.IsChecked = false;
            L_22Files.IsChecked = false;
            foreach (var file in _fileItems)
            {
                if (file.FileNumber == 13) L_13Files.IsChecked = true;
                else if (file.FileNumber == 14) L_14Files.IsChecked = true;
                else if (file.FileNumber == 22) L_22Files.IsChecked = true;
            }
        }

        /// <summary>
        /// Copies the selection to a list before removing, because removing items changes
        /// SelectedItems during the loop.
        /// </summary>
        private void DeleteSelectionBtn_Click(object sender, RoutedEventArgs e)
        {
            if (FileListView.SelectedItems.Count == 0) return;
            DisableCheckBoxEvents();
            // 创建选中项的副本
            var itemsToRemove = FileListView.SelectedItems.Cast<FileItem>().ToList();

            // 从集合中移除
            foreach (var item in itemsToRemove)
            {
                _fileItems.Remove(item);
            }

            UpdateCheckBoxesState();
            UpdateTotalFileCount();
            EnableCheckBoxEvents();
        }

        /// <summary>
        /// Writes a control frame with the same CRC framing as SendData, but without the open
        /// check, the input discard or the timeout reset. A write failure, including a null port,
        /// is shown in a message box.
        /// </summary>
        private void SendCommand(byte[] command)
        {
            try
            {
                byte[] toSend = WithCrc(command);
                _serialPort.Write(toSend, 0, toSend.Length);
            }
            catch (Exception ex)
            {
                MessageBoxWidget.Show(Application.Current.MainWindow, ex.Message,
                                   TryFindResource("L_FailedToSendCommand") as string ?? "错误", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Loads the file at _downloadedCount into _listOf32KPacks and resets the per-file state.
        /// The early returns before the split show a message and leave the block list,
        /// _currentPackIndex and _addr8000Pt from the previous file in place.
        /// </summary>
        private void LoadCurrentFilePacks()
        {
            try
            {
                // Drops any reply bytes still buffered when a new file starts.
                _receivedData = new byte[0];

                // _downloadedCount must point at an existing item; past the end, nothing is
                // loaded.
                if (_downloadedCount >= _fileItems.Count)
                {
                    string info = TryFindResource("L_FileIndexOutOfRange") as string ?? "文件索引超出范围";
                    string title = TryFindResource("L_Error") as string ?? "错误";
                    MessageBoxWidget.Show(Application.Current.MainWindow, info, title, MessageBoxButton.OK);
                    return;
                }

                string filePath = _fileItems[_downloadedCount].FilePath;
                if (!File.Exists(filePath))
                {
                    string info = TryFindResource("L_FileNotFound") as string ?? "文件不存在";
                    string title = TryFindResource("L_Error") as string ?? "错误";
                    MessageBoxWidget.Show(Application.Current.MainWindow, info, title, MessageBoxButton.OK);
                    return;
                }

                byte[] fileData = File.ReadAllBytes(filePath);
                if (fileData.Length == 0)
                {
                    string info = TryFindResource("L_FileIsEmpty") as string ?? "文件为空";
                    string title = TryFindResource("L_Error") as string ?? "错误";
                    MessageBoxWidget.Show(Application.Current.MainWindow, info, title, MessageBoxButton.OK);
                    return;
                }

                CurrentFileTextBox.Text = _fileItems[_downloadedCount].FileName;
                fileNameNum = _fileItems[_downloadedCount].FileNumber;
                if (fileNameNum < 0)
                {
                    fileNameNum = GetFileNumber(Path.GetFileName(filePath));
                }

                // 对齐文件大小
                if (fileData.Length % 2 != 0)
                {
                    // Two padding steps make the length a multiple of 4. Example: 5 bytes become 6
                    // and then 8, 7 bytes become 8 in the first step, and 6 bytes skip the first
                    // step and become 8.
                    Array.Resize(ref fileData, fileData.Length + 1);
                    fileData[fileData.Length - 1] = 0x00;
                }

                if (fileData.Length % 4 != 0)
                {
                    Array.Resize(ref fileData, fileData.Length + 2);
                    fileData[fileData.Length - 2] = 0x00;
                    fileData[fileData.Length - 1] = 0x00;
                }

                // 如果是系统固件，跳过前32KB
                if (_fileItems[_downloadedCount].FileCategory == (int)FileCategory.SystemFirmware && fileData.Length > 32768)
                {
                    // Only system firmware longer than 32768 bytes is trimmed; a shorter one is
                    // sent whole.
                    byte[] temp = new byte[fileData.Length - 32768];
                    Array.Copy(fileData, 32768, temp, 0, temp.Length);
                    fileData = temp;
                }

                // Progress is measured against the padded and possibly trimmed length.
                _currentFileSize = (uint)fileData.Length;
                _currentDldSize = 0;
                _listOf32KPacks.Clear();

                // 分包：51固件按64KB分包，其他按32KB分包
                if (_fileItems[_downloadedCount].FileCategory == (int)FileCategory.Firmware51)
                {
                    int offset = 0;
                    // Same split as below, but with 65536-byte blocks.
                    for (; offset + 64 * 1024 <= fileData.Length; offset += 64 * 1024)
                    {
                        byte[] packet = new byte[64 * 1024];
                        Array.Copy(fileData, offset, packet, 0, 64 * 1024);
                        _listOf32KPacks.Add(packet);
                    }

                    if (offset < fileData.Length)
                    {
                        byte[] lastPacket = new byte[fileData.Length - offset];
                        Array.Copy(fileData, offset, lastPacket, 0, lastPacket.Length);
                        _listOf32KPacks.Add(lastPacket);
                    }
                }
                else
                {
                    int offset = 0;
                    // Example: a 70000-byte file after padding gives blocks of 32768, 32768 and
                    // 4464 bytes.
                    for (; offset + 32 * 1024 <= fileData.Length; offset += 32 * 1024)
                    {
                        byte[] packet = new byte[32 * 1024];
                        Array.Copy(fileData, offset, packet, 0, 32 * 1024);
                        _listOf32KPacks.Add(packet);
                    }

                    if (offset < fileData.Length)
                    {
                        byte[] lastPacket = new byte[fileData.Length - offset];
                        Array.Copy(fileData, offset, lastPacket, 0, lastPacket.Length);
                        _listOf32KPacks.Add(lastPacket);
                    }
                }

                if (_listOf32KPacks.Count == 0)
                {
                    string info = TryFindResource("L_CannotCreateDataPacket") as string ?? "无法创建数据包";
                    string title = TryFindResource("L_Error") as string ?? "错误";
                    MessageBoxWidget.Show(Application.Current.MainWindow, info, title, MessageBoxButton.OK);
                    return;
                }

                progressBar.Value = 0;
                ProgressPercentText.Text = "0%";
                // Starting at the block count means the last block is staged first and block 1 is
                // committed last.
                _currentPackIndex = _listOf32KPacks.Count;
                _addr8000Pt = 0x8000;
            }
            catch (Exception ex)
            {
                string info = TryFindResource("L_ErrorOccurredProcessingTheFile") as string ?? "处理文件时发生错误";
                string title = TryFindResource("L_Error") as string ?? "错误";
                MessageBoxWidget.Show(Application.Current.MainWindow, info, title, MessageBoxButton.OK, ex.Message);
            }
        }
    }
}
