/*
 * Downloads a queue of files to a serial-attached device and offers a debug panel for reading
 * device variables. The Start button sends a stop-access frame, and its acknowledgement starts the
 * first file. Each file is padded and split into packs that are sent from the last pack to the
 * first, in chunks of at most 32768 bytes. After each pack a category-specific command is sent,
 * and a status word is polled until it reads zero. Serial bytes are collected on the UI thread and
 * parsed one frame at a time. Those frames drive the state fields through write, poll, next pack
 * and next file, and after the last file a restore-access and reset sequence runs. A one-second
 * timer resends on silence and escalates to reopening the port.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace TalreNia.Controls;

public partial class ED4Downloader : UserControl
{
    /// <summary>
    /// Toggled by DebugButton_Click; while true the debug panel is visible and the button is
    /// tinted.
    /// </summary>
    private bool isDebugActive = false;
    /// <summary>
    /// Toggled by DisplayButton_Click; while true the log column takes a star width and the log
    /// list is visible.
    /// </summary>
    private bool isDisplayActive = false;

    /// <summary>
    /// Replaced by a new instance on every OpenSerialPort call, and disposed by CloseSerialPort.
    /// </summary>
    private SerialPort serialPort;
    /// <summary>
    /// Download queue bound to FileListView, rebuilt by ProcessSelectedFiles; downloadedCount
    /// indexes into it.
    /// </summary>
    private ObservableCollection<FileItem> fileItems = new ObservableCollection<FileItem>();
    /// <summary>
    /// Log rows bound to LogListView; AddLog appends and ClearBtn_Click empties it.
    /// </summary>
    private ObservableCollection<LogItem> logItems = new ObservableCollection<LogItem>();
    /// <summary>
    /// Set true only by a successful OpenSerialPort and false by the close button or a failed
    /// reopen in EmergencyReset.
    /// </summary>
    private bool isSerialPortOpen = false;

    /// <summary>
    /// Packs of the file being sent, rebuilt by LoadCurrentFilePacks: 32768-byte packs, or
    /// 65536-byte packs for category 22, plus one shorter tail pack.
    /// </summary>
    private List<byte[]> listOf32kPacks = new List<byte[]>();
    /// <summary>
    /// One-based index of the pack in progress; it starts at the pack count and is decremented
    /// after each pack's closing command, so packs go out last to first and zero means the file is
    /// done.
    /// </summary>
    private int currentPackIndex = 0;
    /// <summary>
    /// Word address where the next chunk of the current pack is written; it starts at 32768 for
    /// each pack and grows by half the bytes sent, so (addr8000pt - 32768) * 2 is the byte offset
    /// already sent.
    /// </summary>
    private int addr8000pt = 0;
    /// <summary>
    /// Number of the current file, used to compute the target offsets in the category commands of
    /// HandleWriteSuccess.
    /// </summary>
    private int fileNameNum = 0;
    /// <summary>
    /// -1 while pack data is being written; 0, 2 or 3 after a closing command, selecting which
    /// status address SendQueryCommand and HandleWriteSuccess read back.
    /// </summary>
    private int isWriting = -1;
    /// <summary>
    /// Size of the current file after padding and trimming, the denominator in UpdateProgress.
    /// </summary>
    private uint currentFileSize = 0;
    /// <summary>
    /// Bytes of the current file sent so far, reset per file in LoadCurrentFilePacks.
    /// </summary>
    private uint currentDldSize = 0;
    /// <summary>
    /// Number of files finished so far, which is also the index of the file in progress.
    /// </summary>
    private int downloadedCount = 0;
    /// <summary>
    /// True from sending the stop-access frame until its acknowledgement; it routes 0x82 replies in
    /// ProcessReceivedData and keeps SendData from storing frames for retry.
    /// </summary>
    private bool waitingForStopResponse = false;
    private bool flashStopSent = false;
    /// <summary>
    /// True from sending the restore-access frame until its acknowledgement; it routes 0x82 replies
    /// to HandleFlashRestoreResponse.
    /// </summary>
    private bool waitingForRestoreResponse = false;
    private bool flashRestoreSent = false;

    // Retry mechanism
    private int writeRetryCount = 0;
    /// <summary>
    /// Resends of lastReadCommand after a read reply that carries a zero returned length.
    /// </summary>
    private int readRetryCount = 0;
    /// <summary>
    /// A write or read is resent up to 12 times before an error box is shown.
    /// </summary>
    private const int MAX_RETRY_COUNT = 12;
    /// <summary>
    /// Copy of the last 0x82 frame sent outside the stop phase, resent on a failed write status and
    /// by the timer.
    /// </summary>
    private byte[] lastWriteCommand = null;
    /// <summary>
    /// Copy of the last 0x83 frame sent, resent when a read returns no data.
    /// </summary>
    private byte[] lastReadCommand = null;

    // Receive accumulation buffer
    private byte[] receivedData = new byte[0];

    // Timeout detection
    private DispatcherTimer timer;

    // -- Timeout detection variables ---
    private int timeoutCount = 0;
    /// <summary>
    /// Set on the first timeout; while it stays set, the next timeout runs EmergencyReset instead
    /// of a plain resend.
    /// </summary>
    private bool isStalled = false;
    /// <summary>
    /// Emergency resets done in the current download; ResetDownloadState clears it.
    /// </summary>
    private int emergencyResetCount = 0;
    /// <summary>
    /// Two recoveries are allowed; on the third call EmergencyReset gives up and unlocks the UI.
    /// </summary>
    private const int MAX_EMERGENCY_RESET = 2; // Cumulative repair of N-times.

    // -- Stop the upload variable ---
    private bool isDownloadCancelled = false;
    /// <summary>
    /// Binds both lists, fills the port list, and creates the timeout timer without starting it;
    /// StartDownloadBtn_Click and StartFileTransfer start it.
    /// </summary>
    public ED4Downloader()
    {
        // Must run first because the following lines use controls that InitializeComponent
        // creates.
        InitializeComponent();
        FileListView.ItemsSource = fileItems;
        LogListView.ItemsSource = logItems;
        InitializeSerialPort();

        // Initialize timer
        timer = new DispatcherTimer();
        // Each tick adds one to timeoutCount, so Timer_Tick's limit of 5 is measured in seconds of
        // silence.
        timer.Interval = TimeSpan.FromMilliseconds(1000);
        timer.Tick += Timer_Tick;
    }
    /// <summary>
    /// Send stop Flash access command
    /// </summary>
    private void SendFlashStopCommand()
    {
        // Stop Flash access command
        byte[] stopFlashCmd = { 0x5A, 0xA5, 0x00, 0x00, 0x07, 0x82, 0x00, 0xFC, 0x55, 0xAA, 0x5A, 0xAA };
        // Set before SendData so that SendData does not save this 0x82 frame as lastWriteCommand,
        // and the next 0x82 reply is treated as the stop acknowledgement.
        waitingForStopResponse = true;
        flashStopSent = true;
        string text = TryFindResource("L_SendingFlashStopCommand") as string ?? "发送停止Flash访问命令";
        AddLog("-", text);
        // Its acknowledgement, parsed in ProcessReceivedData, calls HandleFlashStopResponse, which
        // starts the first pack.
        SendData(stopFlashCmd);
    }

    /// <summary>
    /// Send to restore Flash access command
    /// </summary>
    private void SendFlashRestoreCommand()
    {
        // Restore Flash access command to restart system
        byte[] restoreFlashCmd = { 0x5A, 0xA5, 0x00, 0x00, 0x07, 0x82, 0x00, 0xFC, 0x00, 0x00, 0x00, 0x00 };
        // Set before sending so the next 0x82 reply is matched to this frame and not taken as a
        // data-write acknowledgement.
        waitingForRestoreResponse = true;
        flashRestoreSent = true;
        string text = TryFindResource("L_SendingFlashRestoreCommand") as string ?? "发送恢复Flash访问命令";
        AddLog("-", text);
        SendData(restoreFlashCmd);
    }

    /// <summary>
    /// Handle the response to the stop Flash access command
    /// </summary>
    private void HandleFlashStopResponse()
    {
        // Cleared before StartFileTransfer so the pack frames sent there are saved in
        // lastWriteCommand for retries.
        waitingForStopResponse = false;
        string text = TryFindResource("L_FlashStopCommandSuccessful") as string ?? "停止Flash访问命令执行成功";
        AddLog("-", text);
        // Start downloading the first packet
        StartFileTransfer();
    }
    /// <summary>
    /// Handles the response from the restore Flash access command
    /// </summary>
    private void HandleFlashRestoreResponse()
    {
        // After this flag is cleared, the next 0x82 reply (the reset acknowledgement) reaches the
        // all-files-downloaded branch, because HandleCommandComplete has already cleared
        // CurrentFileTextBox.
        waitingForRestoreResponse = false;
        string text = TryFindResource("L_FlashRestoreCommandSuccessful") as string ?? "恢复Flash访问命令执行成功";
        AddLog("-", text);
        // Send reset command
        SendResetCommand();

        // Only the stop button is disabled here; the other controls are re-enabled when the reset
        // acknowledgement arrives.
        StopDownloadBtn.IsEnabled = false;
    }

    /// <summary>
    /// Send reset command
    /// </summary>
    private void SendResetCommand()
    {
        string text = TryFindResource("L_SendingResetCommand") as string ?? "发送复位命令";
        AddLog("-", text);
        byte[] resetCommand = { 0x5A, 0xA5, 0x00, 0x00, 0x07, 0x82, 0x00, 0x04, 0x55, 0xAA, 0x5A, 0xA5 };
        // Sent with no waiting flag set; SendData stores it as lastWriteCommand because byte 5 is
        // 0x82.
        SendData(resetCommand);
    }

    /// <summary>
    /// Begins transferring the file, divided into 32K packets
    /// </summary>
    private void StartFileTransfer()
    {
        // Loads the current file and sends the first chunk of its last pack at word address 32768;
        // the remaining chunks and packs are sent from the reply handlers.
        try
        {
            // Sets listOf32kPacks, currentPackIndex, addr8000pt and the size counters for
            // fileItems[downloadedCount].
            LoadCurrentFilePacks();
            // Guards against LoadCurrentFilePacks having returned early. currentPackIndex must be
            // within 1..Count before the pack is indexed.
            if (listOf32kPacks.Count == 0 || currentPackIndex <= 0 || currentPackIndex > listOf32kPacks.Count)
            {
                string text = TryFindResource("L_FailedToProcessFiles_ConnotCreateDataPackage") as string ?? "文件处理错误，无法创建数据包";
                string text2 = TryFindResource("L_Error") as string ?? "错误";
                MessageBoxWidget.Show(Application.Current.MainWindow, text, text2, MessageBoxButton.OK);
                UILock(enabled: true);
                return;
            }
            string arg = TryFindResource("L_StartingFileTransfer") as string ?? "开始文件传输";
            AddLog("-", arg);
            // currentPackIndex equals the pack count here, so this picks the last pack; for 70000
            // bytes in 32K packs that is the 4464-byte tail.
            byte[] pack = listOf32kPacks[currentPackIndex - 1];
            // Only category 22 packs can exceed 32768 bytes; the second half is sent by
            // HandleWriteSuccess once this half is acknowledged.
            if (pack.Length > 32768)
            {
                byte[] firstHalf = new byte[32768];
                Array.Copy(pack, 0, firstHalf, 0, 32768);
                pack = firstHalf;
            }
            // The frame is 8 header bytes plus the payload; bytes 3 and 4 carry the payload length
            // plus 3, so 32768 bytes gives 32771 and ProcessReceivedData's 5 + length rule covers
            // the whole frame.
            byte[] frame = new byte[pack.Length + 8];
            frame[0] = 90;
            frame[1] = 165;
            frame[2] = 0;
            frame[3] = (byte)(((pack.Length + 3) >> 8)& 255);
            frame[4] = (byte)((pack.Length + 3)& 255);
            frame[5] = 130;
            // Bytes 6 and 7 hold the big-endian word address 0x8000, the same 32768 that
            // addr8000pt holds at this point.
            frame[6] = 128;
            frame[7] = 0;
            Array.Copy(pack, 0, frame, 8, pack.Length);
            SendData(frame);
            // Address is in 16-bit words: a 32768-byte chunk advances 32768 to 49152, and
            // HandleWriteSuccess reads that as 32768 bytes already sent.
            addr8000pt += pack.Length / 2;
            currentDldSize += (uint)pack.Length;
            UpdateProgress();
            // -1 sends the acknowledgement of this frame down the data path of HandleWriteSuccess
            // and not the status-poll path.
            isWriting = -1;
            // Starts timeout detection for the replies to this frame.
            timer.Start();
        }
        catch (Exception ex)
        {
            string text3 = TryFindResource("L_ErrorStartingFileTransfer") as string ?? "启动文件传输时发生错误";
            string text4 = TryFindResource("L_Error") as string ?? "错误";
            MessageBoxWidget.Show(Application.Current.MainWindow, text3, text4, MessageBoxButton.OK, ex.Message);
            UILock(enabled: true);
        }
    }

    /// <summary>
    /// Reads up to five leading digits as the file number: "12_font.bin" gives 12, "123456x" reads
    /// "12345", and a name with no leading digit parses an empty string and gives -1, as does a
    /// value above 65535.
    /// </summary>
    private int GetFileNumber(string filename)
    {
        int digitCount = 0;
        while (digitCount < filename.Length && char.IsDigit(filename[digitCount]))
        {
            digitCount++;
        }
        if (digitCount > 5)
        {
            digitCount = 5;
        }
        if (!int.TryParse(filename.Substring(0, digitCount), out var result) || result < 0 || result > 65535)
        {
            return -1;
        }
        return result;
    }
    /// <summary>
    /// Reads the file and splits it into 32K packages
    /// </summary>
    private void LoadCurrentFilePacks()
    {
        // Prepares fileItems[downloadedCount] for sending; on any early return or exception it
        // leaves listOf32kPacks and currentPackIndex as they were, which StartFileTransfer checks
        // for.
        try
        {
            // Clear stale data
            receivedData = new byte[0];
            if (downloadedCount >= fileItems.Count)
            {
                string text = TryFindResource("L_FileIndexOutOfRange") as string ?? "文件索引超出范围";
                string text2 = TryFindResource("L_Error") as string ?? "错误";
                MessageBoxWidget.Show(Application.Current.MainWindow, text, text2, MessageBoxButton.OK);
                return;
            }
            string filePath = fileItems[downloadedCount].FilePath;
            if (!System.IO.File.Exists(filePath))
            {
                string text3 = TryFindResource("L_FileNotFound") as string ?? "文件不存在";
                string text4 = TryFindResource("L_Error") as string ?? "错误";
                MessageBoxWidget.Show(Application.Current.MainWindow, text3, text4, MessageBoxButton.OK);
                return;
            }
            byte[] fileData = System.IO.File.ReadAllBytes(filePath);
            if (fileData.Length == 0)
            {
                string text5 = TryFindResource("L_FileIsEmpty") as string ?? "文件为空";
                string text6 = TryFindResource("L_Error") as string ?? "错误";
                MessageBoxWidget.Show(Application.Current.MainWindow, text5, text6, MessageBoxButton.OK);
                return;
            }
            // Update filename and number
            CurrentFileTextBox.Text = fileItems[downloadedCount].FileName;
            // A FileNumber below zero comes from the DWINOS and T5L51 cases in
            // ProcessSelectedFiles, so the name is parsed again here.
            fileNameNum = fileItems[downloadedCount].FileNumber;
            if (fileNameNum < 0)
            {
                fileNameNum = GetFileNumber(System.IO.Path.GetFileName(filePath));
            }
            // Padding to an even length and then to a multiple of 4: 5 bytes becomes 6 and then 8,
            // 10 becomes 12, and 7 becomes 8 in the first step only.
            if (fileData.Length % 2 != 0)
            {
                Array.Resize(ref fileData, fileData.Length + 1);
                fileData[fileData.Length - 1] = 0;
            }
            if (fileData.Length % 4 != 0)
            {
                Array.Resize(ref fileData, fileData.Length + 2);
                fileData[fileData.Length - 2] = 0;
                fileData[fileData.Length - 1] = 0;
            }
            // Category 2 files drop their first 4096 bytes after padding; a file of 4096 bytes or
            // less is sent whole.
            if (fileItems[downloadedCount].FileCategory == 2 && fileData.Length > 4096)
            {
                byte[] trimmed = new byte[fileData.Length - 4096];
                Array.Copy(fileData, 4096, trimmed, 0, trimmed.Length);
                fileData = trimmed;
            }
            // Recorded after padding and trimming, so the sent-byte count in UpdateProgress
            // reaches exactly 100 percent.
            currentFileSize = (uint)fileData.Length;
            currentDldSize = 0u;
            listOf32kPacks.Clear();
            // Split file into packets
            if (fileItems[downloadedCount].FileCategory == 22)
            {
                int offset;
                for (offset = 0; offset + 65536 <= fileData.Length; offset += 65536)
                {
                    byte[] pack = new byte[65536];
                    Array.Copy(fileData, offset, pack, 0, 65536);
                    listOf32kPacks.Add(pack);
                }
                if (offset < fileData.Length)
                {
                    byte[] lastPack = new byte[fileData.Length - offset];
                    Array.Copy(fileData, offset, lastPack, 0, fileData.Length - offset);
                    listOf32kPacks.Add(lastPack);
                }
            }
            else
            {
                int offset;
                // Other categories use 32768-byte packs with a shorter tail pack holding the rest.
                for (offset = 0; offset + 32768 <= fileData.Length; offset += 32768)
                {
                    byte[] pack = new byte[32768];
                    Array.Copy(fileData, offset, pack, 0, 32768);
                    listOf32kPacks.Add(pack);
                }
                if (offset < fileData.Length)
                {
                    byte[] lastPack = new byte[fileData.Length - offset];
                    Array.Copy(fileData, offset, lastPack, 0, fileData.Length - offset);
                    listOf32kPacks.Add(lastPack);
                }
            }
            // Cannot be reached with a non-empty file, because any remainder becomes a tail pack.
            if (listOf32kPacks.Count == 0)
            {
                string text7 = TryFindResource("L_CannotCreateDataPacket") as string ?? "无法创建数据包";
                string text8 = TryFindResource("L_Error") as string ?? "错误";
                MessageBoxWidget.Show(Application.Current.MainWindow, text7, text8, MessageBoxButton.OK);
                return;
            }
            // The category is changed on the queued item after packing, so only the closing
            // command in HandleWriteSuccess is affected, and the item keeps category 1 in later
            // runs.
            if (DownloadNandFlashCheckBox?.IsChecked == true && fileItems[downloadedCount].FileNumber >= 192)
            {
                fileItems[downloadedCount].FileCategory = 1;
            }
            progressBar.Value = 0.0;
            ProgressPercentText.Text = "0%";
            // Packs are sent from last to first, so the index starts at the count, and each pack
            // starts at word address 32768.
            currentPackIndex = listOf32kPacks.Count;
            addr8000pt = 32768;
        }
        catch (Exception ex)
        {
            string text9 = TryFindResource("L_ErrorOccurredProcessingTheFile") as string ?? "处理文件时发生错误";
            string text10 = TryFindResource("L_Error") as string ?? "错误";
            MessageBoxWidget.Show(Application.Current.MainWindow, text9, text10, MessageBoxButton.OK, ex.Message);
        }
    }
    /// <summary>
    /// Initialize the serial port
    /// </summary>
    private void InitializeSerialPort()
    {
        // Only fills the port list; the port itself is opened later by the button or by a
        // download.
        RefreshSerialPorts();
    }

    /// <summary>
    /// Refresh the list of ports
    /// </summary>
    private void RefreshSerialPorts()
    {
        // Rebuilt from SerialPort.GetPortNames on every refresh, so the current selection is lost
        // and reset to the first port.
        SerialPortComboBox.Items.Clear();
        string[] portNames = SerialPort.GetPortNames();
        foreach (string item in portNames)
        {
            SerialPortComboBox.Items.Add(item);
        }
        if (SerialPortComboBox.Items.Count > 0)
        {
            SerialPortComboBox.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Refresh the serial port button click event
    /// </summary>
    private void RefreshSerialBtn_Click(object sender, RoutedEventArgs e)
    {
        RefreshSerialPorts();
    }

    /// <summary>
    /// Open or close the serial port button click event
    /// </summary>
    private void OpenSerialBtn_Click(object sender, RoutedEventArgs e)
    {
        // Toggles on isSerialPortOpen, not on serialPort.IsOpen, so the button text and the flag
        // stay in step.
        if (isSerialPortOpen)
        {
            // Close the serial port
            CloseSerialPort();
            OpenSerialBtn.Content = TryFindResource("L_OpenSerialPort") as string ?? "打开串口";
            isSerialPortOpen = false;
        }
        else
        {
            // Open the serial port
            OpenSerialPort();
        }
    }

    /// <summary>
    /// Open the serial port; on success it is marked open and the button offers to close it,
    /// whether the button or a download opened it.
    /// </summary>
    private bool OpenSerialPort()
    {
        // Returns true only when a port was opened; StartDownloadBtn_Click depends on this result.
        try
        {
            if (SerialPortComboBox.SelectedItem == null)
            {
                var text = TryFindResource("L_PleaseSelectTheSerialPort") as string ?? "请选择串口";
                string text2 = TryFindResource("L_Error") as string ?? "错误";
                MessageBoxWidget.Show(Application.Current.MainWindow, text, text2, MessageBoxButton.OK);
                return false;
            }
            int baudRate;
            if (BaudRateComboBox.SelectedItem != null)
            {
                // Expects the baud items to be ComboBoxItems with numeric content; a parse failure
                // ends in the catch below.
                baudRate = int.Parse((BaudRateComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem).Content.ToString());
            }
            else
            {
                // Used only when no baud item is selected.
                baudRate = 8000000; // Default baud rate
            }
            string portName = SerialPortComboBox.SelectedItem.ToString();
            // An already open port is closed before a new SerialPort is built for the selected
            // name and rate.
            if (serialPort != null && serialPort.IsOpen)
            {
                serialPort.Close();
            }
            serialPort = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One);
            // Subscribed before Open so no incoming bytes are missed.
            serialPort.DataReceived += SerialPort_DataReceived;
            serialPort.Open();
            isSerialPortOpen = true;
            OpenSerialBtn.Content = TryFindResource("L_CloseSerialPort") as string ?? "关闭串口";
            string text3 = TryFindResource("L_SerialPortOpened") as string ?? "串口已打开";
            AddLog("-", text3);
            return true;
        }
        catch (Exception ex)
        {
            string text4 = TryFindResource("L_FailedToOpenTheSerialPort") as string ?? "打开串口失败";
            string text5 = TryFindResource("L_Error") as string ?? "错误";
            MessageBoxWidget.Show(Application.Current.MainWindow, text4, text5, MessageBoxButton.OK, ex.Message);
            return false;
        }
    }
    /// <summary>
    /// Close the serial port
    /// </summary>
    private void CloseSerialPort()
    {
        // Does nothing when the port is already closed or missing.
        if (serialPort != null && serialPort.IsOpen)
        {
            try
            {
                // Unsubscribed before Close so a late DataReceived does not read from a closed
                // port.
                serialPort.DataReceived -= SerialPort_DataReceived;
                serialPort.Close();
                serialPort.Dispose();
                string text = TryFindResource("L_SerialPortClosed") as string ?? "串口已关闭";
                AddLog("-", text);
            }
            catch (Exception ex)
            {
                string text2 = TryFindResource("L_FailedToCloseTheSerialPort") as string ?? "关闭串口失败";
                string text3 = TryFindResource("L_Error") as string ?? "错误";
                MessageBoxWidget.Show(Application.Current.MainWindow, text2, text3, MessageBoxButton.OK, ex.Message);
            }
        }
    }
    /// <summary>
    /// Add log records
    /// </summary>
    private void AddLog(string direction, string data)
    {
        // Timestamps use millisecond precision to match the read-result lines in
        // ProcessReceivedData.
        string timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
        logItems.Add(new LogItem
        {
            Timestamp = timestamp,
            Direction = direction,
            Data = data
        });
        // Keeps the newest entry in view after each append.
        if (LogListView.Items.Count > 0)
        {
            LogListView.ScrollIntoView(LogListView.Items[LogListView.Items.Count - 1]);
        }
    }
    /// <summary>
    /// Clear the log button click event
    /// </summary>
    private void ClearBtn_Click(object sender, RoutedEventArgs e)
    {
        logItems.Clear();
    }
    /// <summary>
    /// Send Data
    /// </summary>
    private void SendData(byte[] data)
    {
        // Every outgoing frame passes through here, so this method keeps the retry copies and the
        // timeout counter.
        if (serialPort != null && serialPort.IsOpen)
        {
            try
            {
                // Each frame is logged as space-separated hex, for example "5A A5 00 00 ...".
                string text = BitConverter.ToString(data).Replace("-", " ");
                AddLog("S", text);
                // Unread input is thrown away before every send, so leftover bytes do not add to
                // the reply of this frame.
                serialPort.DiscardInBuffer();
                // Only frames with a command byte at index 5 are saved; during the stop phase
                // nothing is saved, so lastWriteCommand keeps the last data or command frame.
                if (data.Length > 5 && !waitingForStopResponse)
                {
                    if (data[5] == 130)
                    {
                        // Save write instructions
                        lastWriteCommand = new byte[data.Length];
                        Array.Copy(data, lastWriteCommand, data.Length);
                    }
                    else if (data[5] == 131)
                    {
                        // Save Read Instruction
                        lastReadCommand = new byte[data.Length];
                        Array.Copy(data, lastReadCommand, data.Length);
                    }
                }
                // Written whole and synchronously on the UI thread.
                serialPort.Write(data, 0, data.Length);
                // Reset timeout count
                timeoutCount = 0;
            }
            catch (Exception ex)
            {
                string text2 = TryFindResource("L_FailedToSendData") as string ?? "发送数据失败";
                string text3 = TryFindResource("L_Error") as string ?? "错误";
                MessageBoxWidget.Show(Application.Current.MainWindow, text2, text3, MessageBoxButton.OK, ex.Message);
            }
        }
        else
        {
            string text4 = TryFindResource("L_SerialPortIsNotOpen") as string ?? "串口未打开";
            string text5 = TryFindResource("L_Error") as string ?? "错误";
            MessageBoxWidget.Show(Application.Current.MainWindow, text4, text5, MessageBoxButton.OK);
        }
    }
    /// <summary>
    /// Display button click event
    /// </summary>
    private void DisplayButton_Click(object sender, RoutedEventArgs e)
    {
        // Each click flips the state; turning the panel off also collapses its grid column to zero
        // width.
        isDisplayActive = !isDisplayActive;
        if (isDisplayActive)
        {
            DisplayButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#72A0F8"));
            LogColumnDefinition.Width = new GridLength(1.0, GridUnitType.Star);
            LogListView.Visibility = Visibility.Visible;
            return;
        }
        DisplayButton.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
        LogColumnDefinition.Width = new GridLength(0.0);
        LogListView.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Debug button click event
    /// </summary>
    private void DebugButton_Click(object sender, RoutedEventArgs e)
    {
        // Each click flips the state and shows or hides the debug panel.
        isDebugActive = !isDebugActive;
        if (isDebugActive)
        {
            DebugButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#72A0F8"));
            DebugPanel.Visibility = Visibility.Visible;
            return;
        }
        DebugButton.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
        DebugPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Builds a 10-byte read frame: header, length field 5, command 0x83, then big-endian address
    /// and length; address 0x1000 with length 2 gives bytes 6..9 as 10 00 00 02.
    /// </summary>
    private byte[] BuildReadVarCommand(int address, int length)
    {
        byte[] array = new byte[10];
        array[0] = 0x5A;
        array[1] = 0xA5;
        array[2] = 0x00;
        array[3] = 0x00;
        array[4] = 0x05;
        array[5] = 0x83; // read command
        array[6] = (byte)((address >> 8) & 0xFF);
        array[7] = (byte)(address & 0xFF);
        array[8] = (byte)((length >> 8) & 0xFF);
        array[9] = (byte)(length & 0xFF);
        return array;
    }

    /// <summary>
    ///Read the variable button click event
    /// </summary>
    private void ReadVarBtn_Click(object sender, RoutedEventArgs e)
    {
        // Check if the serial port is open
        if (!isSerialPortOpen)
        {
            string text = TryFindResource("L_SerialPortIsNotOpen") as string ?? "串口未打开";
            string text2 = TryFindResource("L_Error") as string ?? "错误";
            MessageBoxWidget.Show(Application.Current.MainWindow, text, text2, MessageBoxButton.OK);
            return;
        }

        try
        {
            // The address box is read as hexadecimal, so "1000" is 4096; bad text throws and is
            // reported by the catch below.
            int address = Convert.ToInt32(varAddressTextBox.Text, 16);
            int length = (int)varLengthSpinnerBox.Value;
            byte[] command = BuildReadVarCommand(address, length);

            // Reset retry count
            readRetryCount = 0;

            SendData(command);
        }
        catch (Exception ex)
        {
            string text3 = TryFindResource("L_FailedToSendReadCommand") as string ?? "发送读取指令失败";
            string text4 = TryFindResource("L_Error") as string ?? "错误";
            MessageBoxWidget.Show(Application.Current.MainWindow, text3, text4, MessageBoxButton.OK, ex.Message);
        }
    }
    /// <summary>
    /// Runs on a serial-port thread: it only reads the bytes there and hands them to the
    /// dispatcher, so receivedData and all controls are touched only on the UI thread.
    /// </summary>
    private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            // A DataReceived event can arrive with nothing left to read; the buffer is sized to
            // what is available right now.
            int bytesToRead = serialPort.BytesToRead;
            if (bytesToRead == 0)
            {
                // No data is read
                return;
            }
            // Correctly read all data
            byte[] buffer = new byte[bytesToRead];
            int bytesRead = serialPort.Read(buffer, 0, bytesToRead);
            // BeginInvoke queues the work, so chunks are appended in arrival order without
            // blocking the serial thread.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    string text = BitConverter.ToString(buffer).Replace("-", " ");
                    AddLog("R", text);

                    // Append data to the accumulation buffer
                    byte[] newReceivedData = new byte[receivedData.Length + buffer.Length];
                    Array.Copy(receivedData, 0, newReceivedData, 0, receivedData.Length);
                    Array.Copy(buffer, 0, newReceivedData, receivedData.Length, buffer.Length);
                    receivedData = newReceivedData;
                    ProcessReceivedData();
                }
                catch (Exception ex)
                {
                    string text2 = TryFindResource("L_ErrorOccurredProcessingData") as string ?? "处理数据时发生错误";
                    string text3 = TryFindResource("L_Error") as string ?? "错误";
                    MessageBoxWidget.Show(Application.Current.MainWindow, text2, text3, MessageBoxButton.OK, ex.Message);
                }
            }));
        }
        catch (Exception ex)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                string text = TryFindResource("L_FailedToReceiveData") as string ?? "接收数据失败";
                string text2 = TryFindResource("L_Error") as string ?? "错误";
                MessageBoxWidget.Show(Application.Current.MainWindow, text, text2, MessageBoxButton.OK, ex.Message);
            }));
        }
    }

    /// <summary>
    /// Parses at most one frame from the front of receivedData per call; bytes after that frame
    /// stay buffered until the next chunk arrives and triggers another call.
    /// </summary>
    private void ProcessReceivedData()
    {
        // Reset timeout detection
        timeoutCount = 0;

        int dataLength = receivedData.Length;
        // Seven bytes is the smallest frame: header, two length bytes, command and a status byte.
        if (dataLength < 7) // [5A A5 00 00 LEN CMD STATUS]
        {
            return;
        }

        // Find packet header
        int startIndex = 0;
        // Scans for the 5A A5 header; when none is found the loop ends at the last byte, so only
        // that byte is kept, in case it is the first half of a header.
        for (; startIndex < dataLength - 1; startIndex++)
        {
            if (receivedData[startIndex] == 0x5A && receivedData[startIndex + 1] == 0xA5)
            {
                break;
            }
        }

        // If the packet header is not at the beginning remove the preceding bytes.
        if (startIndex > 0)
        {
            byte[] newReceivedData = new byte[receivedData.Length - startIndex];
            Array.Copy(receivedData, startIndex, newReceivedData, 0, newReceivedData.Length);
            receivedData = newReceivedData;
            dataLength = receivedData.Length;
        }

        // If the data is insufficient to form a complete packet wait for more data to accumulate.
        if (dataLength < 7) // [5A A5 00 00 LEN CMD STATUS]
        {
            return;
        }

        // Analyze packet length
        int length = 5 + ((receivedData[3] << 8) | receivedData[4]); // 5 [5A A5 00 LENH LENL] -> +LEN

        // If the data is insufficient to form a complete packet wait for more data to accumulate.
        if (dataLength < length)
        {
            return;
        }

        // Get Response Command
        byte cmd = receivedData[5];

        // 0x82 replies are matched by state in order: stop phase, restore phase, finished queue,
        // then data write.
        if (cmd == 0x82) // Response Command
        {
            if (waitingForStopResponse)
            {
                // Handle the response to the stop Flash access command
                if (length >= 7 && receivedData[6] == 0xFF)
                {
                    HandleFlashStopResponse();
                }
                else if (length >= 7 && receivedData[6] == 0x00)
                {
                    waitingForStopResponse = false;
                    string text = TryFindResource("L_FlashStopCommandFailed") as string ?? "停止Flash访问命令失败";
                    string text2 = TryFindResource("L_Error") as string ?? "错误";
                    MessageBoxWidget.Show(Application.Current.MainWindow, text, text2, MessageBoxButton.OK);
                    UILock(enabled: true);
                }
            }
            else if (waitingForRestoreResponse)
            {
                // Handle the response from the restore Flash access command.
                if (length >= 7 && receivedData[6] == 0xFF)
                {
                    HandleFlashRestoreResponse();
                }
                else if (length >= 7 && receivedData[6] == 0x00)
                {
                    waitingForRestoreResponse = false;
                    string text = TryFindResource("L_FlashRestoreCommandFailed") as string ?? "恢复Flash访问命令失败";
                    string text2 = TryFindResource("L_Error") as string ?? "错误";
                    MessageBoxWidget.Show(Application.Current.MainWindow, text, text2, MessageBoxButton.OK);
                    UILock(enabled: true);
                }
            }
            // Check if all files are downloaded
            else if (CurrentFileTextBox.Text == "" && downloadedCount >= fileItems.Count && length > 3)
            {
                UILock(enabled: true);
                timer.Stop();
                string text = TryFindResource("L_AllFilesDownloaded") as string ?? "文件全部下载完成";
                string text2 = TryFindResource("L_Success") as string ?? "成功";
                MessageBoxWidget.Show(Application.Current.MainWindow, text, text2, MessageBoxButton.OK);
            }
            else if (length >= 7 && !isDownloadCancelled)
            {
                // Successfully wrote
                if (receivedData[6] == 0xFF)
                {
                    // Reset error count
                    writeRetryCount = 0;
                    HandleWriteSuccess();
                }
                else if (receivedData[6] == 0x00)
                {
                    // Retry logic
                    if (writeRetryCount < MAX_RETRY_COUNT && lastWriteCommand != null)
                    {
                        writeRetryCount++;
                        SendData(lastWriteCommand);
                    }
                    else
                    {
                        // Reset error count
                        writeRetryCount = 0;
                        string text = TryFindResource("L_FailedToSendWriteCommand") as string ?? "发送写入指令失败";
                        string text2 = TryFindResource("L_Error") as string ?? "错误";
                        MessageBoxWidget.Show(Application.Current.MainWindow, text, text2, MessageBoxButton.OK);
                    }
                }
            }
        }
        else if (cmd == 0x83) // Read response
        {
            // Handle the response when writing
            if (isWriting >= 0 && length >= 10)
            {
                byte status = receivedData[8];
                if (status == 0)
                {
                    // Command completed
                    HandleCommandComplete();
                }
                else
                {
                    // Send query command
                    SendQueryCommand();
                }
            }
            // Handle response to reading variable
            else if (length == 8)
            {
                // Check if there is data (MSB+LSB = 0 means no data)
                int returnedLength = (receivedData[6] << 8) | receivedData[7];
                if (returnedLength == 0)
                {
                    if (readRetryCount < MAX_RETRY_COUNT && lastReadCommand != null)
                    {
                        readRetryCount++;
                        string text = TryFindResource("L_NumberOfRe-readAttempts:") as string ?? "尝试重新读取的次数：";
                        AddLog("-", text + readRetryCount.ToString());
                        SendData(lastReadCommand);  // Resend
                    }
                    else
                    {
                        readRetryCount = 0;
                        string text = TryFindResource("L_FailedToSendReadCommand") as string ?? "发送读取指令失败";
                        string text2 = TryFindResource("L_Error") as string ?? "错误";
                        MessageBoxWidget.Show(Application.Current.MainWindow, text, text2, MessageBoxButton.OK);
                    }
                }
            }
            else if (length >= 10) // Response carrying address, returned length and data
            {
                // Protocol Format: Addr(2B) + Returned Length(2B) + Data...
                byte addrH = receivedData[6];
                byte addrL = receivedData[7];

                // For a 12-byte frame this shows 4 bytes, indexes 8 through 11.
                int payloadLength = length - 8;

                //Split the display
                var timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
                var Line = "[" + timestamp + "]<-R: " + BitConverter.ToString(receivedData, 8, payloadLength).Replace("-"," ");
                ReadResultTextBox.AppendText(Line + Environment.NewLine);
                ReadResultTextBox.ScrollToEnd();

                // Read successfully, reset retry count
                readRetryCount = 0;
            }
        }

        // Remove processed data
        if (length < receivedData.Length)
        {
            // Remove the processed packet and keep the rest of the data
            byte[] newReceivedData = new byte[receivedData.Length - length];
            Array.Copy(receivedData, length, newReceivedData, 0, newReceivedData.Length);
            receivedData = newReceivedData;
        }
        else
        {
            // Processed all data
            receivedData = new byte[0];
        }
    }
    /// <summary>
    /// Runs on each successful 0x82 write status: sends a status poll after a closing command,
    /// otherwise sends the next chunk of the current pack or that pack's closing command.
    /// </summary>
    private void HandleWriteSuccess()
    {
        // isWriting 0, 2 and 3 each read one word back from their own status address; the 0x83
        // reply then goes to HandleCommandComplete or SendQueryCommand.
        if (isWriting == 0)
        {
            byte[] confirmData = new byte[] { 0x5A, 0xA5, 0x00, 0x00, 0x05, 0x83, 0x00, 0xAA, 0x00, 0x01 };
            SendData(confirmData);
        }
        else if (isWriting == 2)
        {
            byte[] confirmData = new byte[] { 0x5A, 0xA5, 0x00, 0x00, 0x05, 0x83, 0x00, 0x06, 0x00, 0x01 };
            SendData(confirmData);
        }
        else if (isWriting == 3)
        {
            byte[] confirmData = new byte[] { 0x5A, 0xA5, 0x00, 0x00, 0x05, 0x83, 0x00, 0x08, 0x00, 0x01 };
            SendData(confirmData);
        }
        else
        {
            // Continues while the pack has unsent bytes: for a 65536-byte pack after one chunk,
            // addr8000pt is 49152, so 32768 bytes are sent and the rest goes at word address
            // 49152.
            if (listOf32kPacks[currentPackIndex - 1].Length > (addr8000pt - 32768) * 2)
            {
                byte[] pak = listOf32kPacks[currentPackIndex - 1];
                int offset = (addr8000pt - 32768) * 2;
                // Each chunk is at most 32768 bytes, the same limit StartFileTransfer applies to
                // the first chunk.
                int packLength = Math.Min(32768, pak.Length - offset);
                byte[] data = new byte[packLength];
                Array.Copy(pak, offset, data, 0, packLength);
                byte[] request = new byte[packLength + 8];
                request[0] = 0x5A;
                request[1] = 0xA5;
                request[2] = 0x00;
                request[3] = (byte)(((packLength + 3) >> 8) & 255);
                request[4] = (byte)((packLength + 3) & 255);
                request[5] = 0x82;
                // The chunk goes to the current word address, high byte first.
                request[6] = (byte)((uint)addr8000pt >> 8);
                request[7] = (byte)((uint)addr8000pt & 255);
                Array.Copy(data, 0, request, 8, packLength);
                SendData(request);
                addr8000pt += packLength / 2;
                currentDldSize += (uint)packLength;
                UpdateProgress();
            }
            else
            {
                // All chunks of this pack are acknowledged, so the closing command for the file's
                // category is sent, currentPackIndex moves to the previous pack, and addr8000pt
                // goes back to 32768 for it.
                int fileCategory = fileItems[downloadedCount].FileCategory;
                switch (fileCategory)
                {
                    case 0:
                        {
                            // Block number is eight per file number plus the zero-based pack
                            // index: file 5 with currentPackIndex 3 gives 5 * 8 + 2 = 42.
                            uint blockIndex = (uint)((fileNameNum * 8) + currentPackIndex - 1);
                            byte[] request = new byte[20]
                            {
                                    90, 165, 0, 0, 15, 130, 0, 170, 90, 2,
                                    (byte)(blockIndex >> 8), (byte)(blockIndex & 255), 128, 0, 23, 112, 0, 0, 0, 0
                            };
                            SendData(request);
                            addr8000pt = 32768;
                            currentPackIndex--;
                            isWriting = 0;
                            break;
                        }
                    case 1:
                        {
                            // Byte offset is 8388608 per file number above 192 plus 32768 per
                            // pack: file 193 with currentPackIndex 2 gives 8388608 + 32768 =
                            // 8421376, written big-endian.
                            int fileByteOffset = (fileNameNum - 192) * 8388608;
                            uint packByteOffset = (uint)((currentPackIndex - 1) * 32768);
                            uint byteOffset = (uint)fileByteOffset + packByteOffset;
                            byte[] request = new byte[20]
                            {
                                    90, 165, 0, 0, 15, 130, 0, 170, 90, 4,
                                    (byte)(byteOffset >> 24), (byte)(byteOffset >> 16), (byte)(byteOffset >> 8), (byte)(byteOffset & 255), 128, 0,
                                    8, 0, 0, 0
                            };
                            SendData(request);
                            addr8000pt = 32768;
                            currentPackIndex--;
                            isWriting = 0;
                            break;
                        }
                    case 2:
                        {
                            // Categories 2 and 22 send a fixed 12-byte frame and then poll with
                            // isWriting 2.
                            byte[] request = new byte[] { 0x5A, 0xA5, 0x00, 0x00, 0x07, 0x82, 0x00, 0x06, 0x5A, 0x10, 0x80, 0x00 };
                            SendData(request);
                            addr8000pt = 32768;
                            currentPackIndex--;
                            isWriting = 2;
                            break;
                        }
                    case 22:
                        {
                            byte[] request = new byte[] { 0x5A, 0xA5, 0x00, 0x00, 0x07, 0x82, 0x00, 0x06, 0x5A, 0xA5, 0x80, 0x00 };
                            SendData(request);
                            addr8000pt = 32768;
                            currentPackIndex--;
                            isWriting = 2;
                            break;
                        }
                    case 3:
                        {
                            // Word offset is 2048 words per file number plus 16384 words per pack.
                            // Example: file 2, pack 3 gives 4096 + 32768 = 36864. packWordCount is
                            // the pack length in words, so a full 32768-byte pack gives 16384.
                            int fileWordOffset = fileNameNum * 2048;
                            uint packWordOffset = (uint)((currentPackIndex - 1) * 32768 / 2);
                            uint wordOffset = (uint)fileWordOffset + packWordOffset;
                            // The word count comes from the pack's real length, so a 4464-byte
                            // tail pack gives 2232.
                            uint packWordCount = (uint)(listOf32kPacks[currentPackIndex - 1].Length / 2);
                            byte[] request = new byte[16]
                            {
                                    90, 165, 0, 0, 11, 130, 0, 8, 165, (byte)(wordOffset >> 16),
                                    (byte)(wordOffset >> 8), (byte)(wordOffset & 255), 128, 0, (byte)(packWordCount >> 8), (byte)(packWordCount & 255)
                            };
                            SendData(request);
                            addr8000pt = 32768;
                            currentPackIndex--;
                            // State 3 makes the next write success poll the status address used
                            // for this category.
                            isWriting = 3;
                            break;
                        }
                }
            }
        }
    }
    /// <summary>
    /// Update Progress
    /// </summary>
    private void UpdateProgress()
    {
        // Percentage in whole numbers from unsigned math: 16384 of 65536 bytes sent gives 25.
        int value = (int)(100u * currentDldSize / currentFileSize);
        progressBar.Value = value;
        ProgressPercentText.Text = $"{value}%";
    }
    /// <summary>
    /// Handle the command completion
    /// </summary>
    private void HandleCommandComplete()
    {
        // A zero or negative index means every pack of this file has been closed and confirmed, so
        // the file is marked and the queue advances.
        if (currentPackIndex <= 0)
        {
            string text = TryFindResource("L_Downloaded") as string ?? "已下载";
            fileItems[downloadedCount].Status = text;
            // Queued on the dispatcher so the list is refreshed after the status change is in
            // place.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                FileListView.Items.Refresh();
            }));
            downloadedCount++;
            ProgressTextBlock.Text = downloadedCount.ToString();
            // After the last file, progress is cleared and CurrentFileTextBox emptied, which later
            // lets ProcessReceivedData recognise the reset acknowledgement as the end.
            if (downloadedCount == fileItems.Count)
            {
                text = TryFindResource("L_AllFilesDownloaded") as string ?? "文件全部下载完成";
                AddLog("-", $"***{text}***");
                progressBar.Value = 0.0;
                ProgressPercentText.Text = "0%";
                CurrentFileTextBox.Clear();
                // Send a Flash access restore command after all files are downloaded.
                SendFlashRestoreCommand();
            }
            else
            {
                text = TryFindResource("L_OneFileDownload_StartTheNextOne") as string ?? "单个文件下载完成，开始下一个";
                AddLog("-", text);
                // LoadCurrentFilePacks resets addr8000pt to 32768 and currentPackIndex to the new
                // file's pack count. This send relies on both values.
                LoadCurrentFilePacks();
                // Sends the first chunk of the new file's last pack at 0x8000, mirroring
                // StartFileTransfer.
                byte[] pak = listOf32kPacks[currentPackIndex - 1];
                if (pak.Length > 32768)
                {
                    byte[] firstHalf = new byte[32768];
                    Array.Copy(pak, 0, firstHalf, 0, 32768);
                    pak = firstHalf;
                }
                byte[] request = new byte[pak.Length + 8];
                request[0] = 0x5A;
                request[1] = 0xA5;
                request[2] = 0x00;
                request[3] = (byte)(((pak.Length + 3) >> 8) & 255);
                request[4] = (byte)((pak.Length + 3) & 255);
                request[5] = 0x82;
                request[6] = 0x80;
                request[7] = 0;
                Array.Copy(pak, 0, request, 8, pak.Length);
                SendData(request);
                addr8000pt += pak.Length / 2;
                currentDldSize += (uint)pak.Length;
                UpdateProgress();
            }
        }
        else
        {
            // Starts the pack that the closing command moved to; addr8000pt was reset to 32768, so
            // the offset is 0 and the chunk goes to word address 32768.
            byte[] pak = listOf32kPacks[currentPackIndex - 1];
            int offset = (addr8000pt - 32768) * 2;
            int packLength = Math.Min(32768, pak.Length - offset);
            byte[] data = new byte[packLength];
            Array.Copy(pak, offset, data, 0, packLength);
            byte[] request = new byte[packLength + 8];
            request[0] = 0x5A;
            request[1] = 0xA5;
            request[2] = 0x00;
            request[3] = 0x00;
            request[3] = (byte)(((packLength + 3) >> 8) & 255);
            request[4] = (byte)((packLength + 3) & 255);
            request[5] = 0x82;
            request[6] = (byte)((uint)addr8000pt >> 8);
            request[7] = (byte)((uint)addr8000pt & 255);
            Array.Copy(data, 0, request, 8, packLength);
            SendData(request);
            addr8000pt += packLength / 2;
            currentDldSize += (uint)packLength;
            UpdateProgress();
        }
        // Reset the error count after a successful transfer.
        writeRetryCount = 0;
        readRetryCount = 0;
        isWriting = -1;
    }
    /// <summary>
    /// Send queried command
    /// </summary>
    private void SendQueryCommand()
    {
        // Picks the status address that matches the closing command just sent; isWriting -1
        // matches none, so nothing is sent.
        byte addrL = 0;
        if (isWriting == 0)
        {
            addrL = 0xAA;
        }
        else if (isWriting == 2)
        {
            addrL = 0x06;
        }
        else if (isWriting == 3)
        {
            addrL = 0x08;
        }
        if (addrL != 0)
        {
            // A 10-byte read of one word from that address, with the same layout as the frames
            // BuildReadVarCommand builds.
            byte[] queryCmd = new byte[] { 0x5A, 0xA5, 0x00, 0x00, 0x05, 0x83, 0x00, addrL, 0x00, 0x01 };
            SendData(queryCmd);
        }
    }
    /// <summary>
    /// Timer event handler
    /// </summary>
    private void Timer_Tick(object sender, EventArgs e)
    {
        // Check if the download has been cancelled
        if (isDownloadCancelled)
        {
            // A cancel stops the timer on its next tick even if it was restarted.
            timer.Stop();
            return;
        }
        timeoutCount++;
        // Fires after six ticks in a row with no send and no received chunk, because both reset
        // timeoutCount.
        if (timeoutCount > 5) // 5 seconds timeout
        {
            // isStalled is cleared only by EmergencyReset or ResetDownloadState, so once it is
            // set, the next timeout escalates straight to an emergency reset.
            if (isStalled)
            {
                string text = TryFindResource("L_ProgramStalled_EmergencyRecoveryPerformed") as string ?? "检测到程序已停滞，执行紧急恢复";
                AddLog("-", text);
                EmergencyReset();
                return;
            }
            isStalled = true;
            string text2 = TryFindResource("L_CommunicationTimedOut_TryingToRecover...") as string ?? "通信超时，尝试恢复...";
            AddLog("-", text2);
            // Buffered bytes are dropped before resending, so the reply is parsed from a clean
            // start.
            receivedData = new byte[0];
            // The frame resent depends on the phase: stop, restore, status poll, or the last saved
            // write.
            if (waitingForStopResponse)
            {
                SendFlashStopCommand();
            }
            else if (waitingForRestoreResponse)
            {
                SendFlashRestoreCommand();
            }
            else if (isWriting >= 0)
            {
                SendQueryCommand();
            }
            else if (lastWriteCommand != null)
            {
                SendData(lastWriteCommand);
            }
            timeoutCount = 0;
        }
    }
    /// <summary>
    /// Emergency Recovery
    /// </summary>
    private void EmergencyReset()
    {
        try
        {
            // Each download allows MAX_EMERGENCY_RESET recoveries; the next one gives up, clears
            // the state and unlocks the UI.
            if (emergencyResetCount >= MAX_EMERGENCY_RESET)
            {
                timer.Stop();
                string text = TryFindResource("L_MaxEmergencyResetReached") as string ?? "已达到最大紧急恢复次数";
                string text2 = TryFindResource("L_DeviceNotResponding") as string ?? "设备无响应，已停止下载，请检查设备连接";
                string text3 = TryFindResource("L_Error") as string ?? "错误";
                AddLog("-", $"*** {text} ***");
                AddLog("-", $"*** {text2} ***");
                MessageBoxWidget.Show(Application.Current.MainWindow, text2, text3, MessageBoxButton.OK);
                ResetDownloadState();

                UILock(enabled: true);
            }
            else
            {
                emergencyResetCount++;
                string text = TryFindResource("L_EmergencyRecovery") as string ?? "紧急恢复";
                AddLog("-", $"{text} ({emergencyResetCount}/{MAX_EMERGENCY_RESET})");
                // The timer is stopped during recovery and restarted only if the download resumes.
                timer.Stop();
                receivedData = new byte[0];

                isStalled = false;
                timeoutCount = 0;
                waitingForStopResponse = false;
                flashStopSent = false;
                waitingForRestoreResponse = false;
                flashRestoreSent = false;
                // The same SerialPort object is closed and reopened, so its DataReceived handler
                // stays attached.
                if (serialPort != null && serialPort.IsOpen)
                {
                    try
                    {
                        // Serial port reset
                        serialPort.Close();
                    }
                    catch
                    {
                    }
                    try
                    {
                        serialPort.Open();
                        text = TryFindResource("L_SerialPortReopened") as string ?? "串口已重新打开";
                        AddLog("-", text);
                    }
                    catch (Exception ex)
                    {
                        text = TryFindResource("L_FailedToReopenSerialPort:") as string ?? "重新打开串口失败：";
                        AddLog("-", text + ex.Message);
                        // On a failed reopen the port is marked closed, so the next download tries
                        // OpenSerialPort again.
                        isSerialPortOpen = false;
                        OpenSerialBtn.Content = TryFindResource("L_OpenSerialPort") as string ?? "打开串口";

                        UILock(enabled: true);
                        return; // Stop resetting
                    }
                }

                // Try to continue downloading if downloads aren't complete and aren't canceled.
                if (downloadedCount < fileItems.Count && !isDownloadCancelled)
                {
                    text = TryFindResource("L_TryToContinueDownloading") as string ?? "尝试继续下载过程";
                    AddLog("-", text);
                    // Start by sending a command to stop Flash access
                    SendFlashStopCommand();
                    timer.Start();
                }
                else
                {
                    // UI Unlock if no more downloads are available or have been canceled
                    UILock(enabled: true);
                }
            }
        }
        catch (Exception ex)
        {
            string text = TryFindResource("L_EmergencyRecoveryFailed:") as string ?? "紧急恢复失败：";
            AddLog("-", text + ex.Message);

            UILock(enabled: true);
        }
    }
    /// <summary>
    /// enabled true unlocks the file, port and start controls and disables Stop; false does the
    /// reverse for a running download.
    /// </summary>
    private void UILock(bool enabled)
    {
        SelectFileBtn.IsEnabled = enabled;
        SelectDirBtn.IsEnabled = enabled;
        RefreshSerialBtn.IsEnabled = enabled;
        OpenSerialBtn.IsEnabled = enabled;
        StartDownloadBtn.IsEnabled = enabled;
        BaudRateComboBox.IsEnabled = enabled;
        SerialPortComboBox.IsEnabled = enabled;
        StopDownloadBtn.IsEnabled = !enabled;
    }

    /// <summary>
    /// Clears the per-download flags and counters, including isDownloadCancelled; downloadedCount,
    /// the packs and the saved commands are left as they are.
    /// </summary>
    private void ResetDownloadState()
    {
        receivedData = new byte[0];
        isStalled = false;
        timeoutCount = 0;
        waitingForStopResponse = false;
        flashStopSent = false;
        waitingForRestoreResponse = false;
        flashRestoreSent = false;
        emergencyResetCount = 0;
        isDownloadCancelled = false;
        writeRetryCount = 0;
        readRetryCount = 0;
        isWriting = -1;
    }
    /// <summary>
    /// Select file button click event
    /// </summary>
    private void SelectFileBtn_Click(object sender, RoutedEventArgs e)
    {
        System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
        // Several files can be picked, and the filter lists the same extensions that the directory
        // scan accepts.
        openFileDialog.Filter = TryFindResource("L_SupportedFileFilter") as string ?? "支持的文件|*.bin;*.dzk;*.hzk;*.icl;*.wae;*.lib;*.UIC";
        openFileDialog.Title = TryFindResource("L_SelectFile") as string ?? "选择文件";
        openFileDialog.Multiselect = true;
        if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            ProcessSelectedFiles(openFileDialog.FileNames);
        }
    }
    /// <summary>
    /// Select directory button click event
    /// </summary>
    private void SelectDirBtn_Click(object sender, RoutedEventArgs e)
    {
        System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
        folderBrowserDialog.Description = TryFindResource("L_SelectDirectory") as string ?? "选择目录";
        if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            // Only the top level of the directory is listed, and extensions are compared in lower
            // case, so ".UIC" matches too.
            string[] files = System.IO.Directory.GetFiles(folderBrowserDialog.SelectedPath);
            List<string> filePaths = new List<string>();
            foreach (string file in files)
            {
                string extension = System.IO.Path.GetExtension(file).ToLower();
                if (extension == ".bin" || extension == ".dzk" || extension == ".hzk" || extension == ".icl" || extension == ".wae" || extension == ".lib" || extension == ".uic")
                {
                    filePaths.Add(file);
                }
            }
            ProcessSelectedFiles(filePaths.ToArray());
        }
    }
    /// <summary>
    /// Processing the selected file
    /// </summary>
    private void ProcessSelectedFiles(string[] filePaths)
    {
        // Each selection replaces the queue instead of adding to it.
        fileItems.Clear();
        int unableNum = 0;
        int zeroNum = 0;
        List<int> fileNums = new List<int>();
        foreach (string filePath in filePaths)
        {
            FileInfo fileInfo = new FileInfo(filePath);
            // Missing or empty files are counted and left out of the queue.
            if (!fileInfo.Exists || fileInfo.Length == 0)
            {
                zeroNum++;
                continue;
            }
            string fileName = System.IO.Path.GetFileName(filePath);
            string extension = System.IO.Path.GetExtension(filePath).ToLower();
            int fileCategory = 0;
            int fileNumber = -1;
            // DWINOS and T5L51 .bin files bypass numbering, keep FileNumber -1 and may appear more
            // than once.
            if (fileName.StartsWith("DWINOS") && extension == ".bin")
            {
                fileCategory = 2;
            }
            else if (fileName.StartsWith("T5L51") && extension == ".bin")
            {
                fileCategory = 22;
            }
            else
            {
                fileNumber = GetFileNumber(fileName);
                // Other files need a leading number, and each number may appear only once: a
                // second "12_x.bin" is counted as unable and skipped.
                if (fileNumber < 0 || fileNums.Contains(fileNumber))
                {
                    unableNum++;
                    continue; // Skip duplicate files
                }
                fileNums.Add(fileNumber);
                // .lib files become category 3 and every other numbered file category 0;
                // LoadCurrentFilePacks may later switch a file to category 1.
                if (extension == ".lib")
                {
                    fileCategory = 3;
                }
                else
                {
                    fileCategory = 0;
                }
            }
            fileItems.Add(new FileItem
            {
                FileName = fileName,
                Status = (TryFindResource("L_NotDownloaded") as string ?? "未下载"),
                FilePath = filePath,
                FileCategory = fileCategory,
                FileNumber = fileNumber
            });
        }
        // Both counts go into a single notice, shown only when something was skipped.
        string text = "";
        if (unableNum > 0)
        {
            text = text + unableNum.ToString() + " " + TryFindResource("L_FileConnotAddError0");
        }
        if (zeroNum > 0)
        {
            text = text + zeroNum.ToString() + " " + TryFindResource("L_FileConnotAddError1");
        }
        if (!string.IsNullOrEmpty(text))
        {
            string text2 = TryFindResource("L_Notice0") as string ?? "注意";
            MessageBoxWidget.Show(Application.Current.MainWindow, text, text2, MessageBoxButton.OK);
        }
    }
    /// <summary>
    /// Start download button click event
    /// </summary>
    private void StartDownloadBtn_Click(object sender, RoutedEventArgs e)
    {
        // Ensure the port is open or open successfully
        if (!isSerialPortOpen && !OpenSerialPort())
        {
            string text = TryFindResource("L_FailedToOpenTheSerialPort") as string ?? "打开串口失败";
            string text2 = TryFindResource("L_Error") as string ?? "错误";
            MessageBoxWidget.Show(Application.Current.MainWindow, text, text2, MessageBoxButton.OK);
            return;
        }
        if (fileItems.Count == 0)
        {
            string text = TryFindResource("L_PleaseSelectFilesToDownload") as string ?? "请选择要下载的文件";
            string text2 = TryFindResource("L_Error") as string ?? "错误";
            MessageBoxWidget.Show(Application.Current.MainWindow, text, text2, MessageBoxButton.OK);
            return;
        }
        foreach (FileItem fileItem in fileItems)
        {
            // Every item is marked not downloaded, so a rerun starts the whole queue again from
            // the first file.
            fileItem.Status = (TryFindResource("L_NotDownloaded") as string ?? "未下载");
        }
        if (serialPort != null && serialPort.IsOpen)
        {
            // Reset status variables to prepare for new downloads
            ResetDownloadState();

            downloadedCount = 0;
            ProgressTextBlock.Text = "0";
            TotalFilesTextBlock.Text = fileItems.Count.ToString();
            // Also makes CurrentFileTextBox non-empty, so the final-reset branch in
            // ProcessReceivedData cannot match before the queue finishes.
            CurrentFileTextBox.Text = fileItems[downloadedCount].FileName;
            UILock(enabled: false);
            // Send instructions to stop Flash instead of handshake
            SendFlashStopCommand();
            // Started after the stop frame, so a device that never answers is caught by
            // Timer_Tick.
            timer.Start();
        }
        else
        {
            string text = TryFindResource("L_SerialPortIsNotOpen") as string ?? "串口未打开";
            string text2 = TryFindResource("L_Error") as string ?? "错误";
            MessageBoxWidget.Show(Application.Current.MainWindow, text, text2, MessageBoxButton.OK);
        }
    }

    /// <summary>
    /// Stop the update button click event
    /// </summary>
    private void StopDownloadBtn_Click(object sender, RoutedEventArgs e)
    {
        // Stops the timer at once; the flag blocks further write acknowledgements in
        // ProcessReceivedData and stops any restarted timer.
        isDownloadCancelled = true;
        timer.Stop();

        string text = TryFindResource("L_DownloadCancelledByUser") as string ?? "下载已被用户取消";
        AddLog("-", $"*** {text} ***");
        ResetDownloadState();
        // Set again because ResetDownloadState just cleared it; it stays true until the next
        // download resets it.
        isDownloadCancelled = true;

        UILock(enabled: true);
        string stopText = TryFindResource("L_DownloadStopped") as string ?? "下载已停止";
        MessageBoxWidget.Show(Application.Current.MainWindow, text, stopText, MessageBoxButton.OK);
    }
}
