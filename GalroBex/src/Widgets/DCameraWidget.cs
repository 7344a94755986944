/*
 * A camera widget used in two ways: it turns its JSON attributes into register addresses and build
 * records, and it emulates those registers and the camera view in a WPF preview. Initial must run
 * first, since every later member reads Attr and the VP/LEN address fields it fills for the chosen
 * CameraType. Generate writes a display variable, an optional auxiliary variable, a three-stage
 * touch command and initial register values, all built from the same address pairs. In preview,
 * mouse press, a one-second hold and release copy bytes between those pairs through
 * AddressController. When the global camera_mode is 1, OnRender checks the bus registers at
 * 0x0100–0x02FF and may open a local OpenCV capture, whose worker thread shares the latest frame
 * with the renderer under _frameLock.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using VeldeZa.Tools;
using GalroBex.Attribute;
using DGUSUtility.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DGUSUtility.Common;
using static DGUSUtility.Common.GlobalParameters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Media.Imaging;
using OpenCvSharp;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;

namespace GalroBex.Widgets
{
    /// <summary>
    /// Touch-classified widget; the same VP/LEN pairs drive both the preview touch emulation and
    /// the generated touch configuration, so changing one address affects both paths.
    /// </summary>
    public class DCameraWidget : DWidget
    {
        public static readonly string s_widname = "Camera";
        /// <summary>
        /// Filled only by Initial; it stays null if construction skipped Initial, and almost every
        /// other member dereferences it.
        /// </summary>
        private DCameraWidgetAttr Attr;
        /// <summary>
        /// Source (S) and target (T) register addresses for the press (1), hold (2) and release (3)
        /// touch stages. Any pair that the selected CameraType does not assign stays 0.
        /// </summary>
        private ushort VP1S, VP1T, VP2S, VP2T, VP3S, VP3T;
        /// <summary>
        /// Byte counts copied per stage; OnSynchrodataReturnAction ignores a stage whose length is
        /// 0 or odd.
        /// </summary>
        private byte LEN1, LEN2, LEN3;
        private bool _showingEffect;
        /// <summary>
        /// True from a left press on this widget until its release; the hold timer only acts while
        /// it is set.
        /// </summary>
        private bool _capture;
        /// <summary>
        /// Used as a one-shot delay: started on press and stopped by its own first tick or by
        /// release, so the hold stage runs at most once per press.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _touchTimer;

        // 摄像头相关字段
        private bool _fskCameraEnabled = false;
        /// <summary>
        /// Interface address the live camera was last enabled for, or 0 when none;
        /// CheckFSKBusStatus compares against it to reopen the capture when the active device
        /// changes.
        /// </summary>
        private ushort _currentDeviceAddress = 0;
        /// <summary>
        /// Requested capture size; CheckDeviceConfiguration overwrites both from the device data,
        /// and ConfigureCameraParameters falls back to 640x480 when either is 0 or less.
        /// </summary>
        private int _cameraWidth = 640;
        private int _cameraHeight = 480;
        /// <summary>
        /// Read by the worker thread on every frame, so a change takes effect on the next captured
        /// frame.
        /// </summary>
        private bool _mirrorEnabled = false;
        /// <summary>
        /// Set from bit 0x40 of the device image-config byte.
        /// </summary>
        private bool _infraredEnabled = false;
        /// <summary>
        /// Guards the one-time camera setup in OnRender and gates bus re-checks in
        /// OnAddressValueChanged. EnableFSKCamera later sets it to the open result, so a failed
        /// open causes setup to run again on the next render.
        /// </summary>
        private bool _cameraInitialized = false;
        /// <summary>
        /// Together with _fskCameraEnabled, decides whether the real frame is drawn instead of the
        /// test image.
        /// </summary>
        private bool _cameraAvailable = false;
        /// <summary>
        /// Frozen fallback image built once per camera setup; drawing is skipped while it is null.
        /// </summary>
        private BitmapSource _testBitmap = null;

        // 真实摄像头相关
        private VideoCapture _cameraCapture = null;
        /// <summary>
        /// Serialises access to _currentFrame among the worker thread, the renderer and cleanup.
        /// </summary>
        private object _frameLock = new object();
        /// <summary>
        /// Latest captured frame, owned by the widget; each new frame disposes the previous one
        /// under _frameLock.
        /// </summary>
        private Mat _currentFrame = null;
        private Thread _cameraThread = null;
        /// <summary>
        /// Stop signal polled by the worker loop; CleanupRealCamera sets it and
        /// InitializeRealCamera clears it before starting a new worker.
        /// </summary>
        private bool _shouldStopCamera = false;

        /// <summary>
        /// Factory that returns null instead of a half-configured widget when attribute parsing or
        /// address setup throws.
        /// </summary>
        public static DWidget Create(string type, JObject jsonObject)
        {
            // The constructor only wires the timer; addresses and Attr are filled by the Initial
            // call that follows.
            var w = new DCameraWidget(type, jsonObject);
            if (w.Initial() != 0)
            {
                return null;
            }

            return w;
        }

        public DCameraWidget(string type, JObject jsonObj) : base(type, jsonObj)
        {
            Classification = DWidgetClassification.Touch;

            // 初始化计时器
            _touchTimer = new System.Windows.Threading.DispatcherTimer();
            // One second of continuous press before the hold stage (state 2) is emulated.
            _touchTimer.Interval = TimeSpan.FromMilliseconds(1000);
            _touchTimer.Tick += TouchTimer_Tick;
        }

        /// <summary>
        /// Parses the widget's own JSON into Attr, initialises the base widget with Attr.Base and
        /// the ND value, then picks the VP/LEN pairs for CameraType. Any exception, such as a
        /// missing Extends section, is swallowed and reported as -1. A CameraType outside 0–4 still
        /// returns 0 but leaves every address and length at 0.
        /// </summary>
        public override int Initial()
        {
            try
            {
                Attr = JsonConvert.DeserializeObject<DCameraWidgetAttr>(JsonObject.ToString());

                Initial(Attr.Base, Attr.Extends.ND);

                // 根据不同类型配置地址
                switch (Attr.Extends.CameraType)
                {
                    case 0: // 系统摄像头
                        // Example with EquipmentInterface 3: VP1S = 0x7F82, VP1T = 0x0130, VP3S =
                        // 0x7F08 and VP3T = 0x0131. An interface outside 1–31 makes all of these 0
                        // except VP3T, which becomes 1.
                        VP1S = CalculateDeviceEnableAddress();
                        VP1T = CalculateDeviceInterfaceAddress();
                        LEN1 = 2;
                        VP2S = 32751; // 0x7FEF
                        VP2T = CalculateDeviceInterfaceAddress();
                        LEN2 = 2;
                        VP3S = CalculateDeviceAddress();
                        VP3T = (ushort)(CalculateDeviceInterfaceAddress() + 1);
                        // Eight bytes matches the config block GenerateFSKDeviceConfig writes to
                        // VP3S at build time.
                        LEN3 = 8;
                        break;

                    case 1: // DTGH摄像头
                        VP1S = 32718; // 0x7FCE
                        // Press and hold both target the same per-channel system address; for
                        // example, channel 2 gives 0x0566.
                        VP1T = GetCameraSystemAddress(Attr.Extends.CameraChannel);
                        VP2S = 32719; // 0x7FCF
                        VP2T = GetCameraSystemAddress(Attr.Extends.CameraChannel);
                        LEN1 = 2;
                        LEN2 = 2;
                        break;

                    case 2: // DT显摄像头
                        // The source depends on the channel (channel 1 gives 32715), while both
                        // targets are the fixed 0x0505.
                        VP1S = GetDTDisplaySizeAddress(Attr.Extends.CameraChannel);
                        VP1T = 0x0505;
                        LEN1 = 2;
                        VP2S = 32719; // 0x7FCF
                        VP2T = 0x0505;
                        LEN2 = 2;
                        break;

                    case 3: // DT显摄像头(FSK)
                        VP1S = 32718; // 0x7FCE
                        VP1T = 0x0505;
                        LEN1 = 2;
                        VP2S = 32719; // 0x7FCF
                        VP2T = 0x0505;
                        LEN2 = 2;
                        break;

                    case 4: // 数字摄像头
                        // Only DigitalCameraType 1 takes the HTTP branch; every other value uses
                        // the RTSP addresses.
                        if (Attr.Extends.DigitalCameraType == 1) // HTTP
                        {
                            VP1S = 32703; // 0x7FBF
                            VP1T = 0x0565;
                            LEN1 = 2;
                            VP2S = 32719; // 0x7FCF
                            VP2T = 0x0565;
                            LEN2 = 2;
                        }
                        else // RTSP
                        {
                            VP1S = 32696; // 0x7FB8
                            VP1T = 0x050C;
                            LEN1 = 2;
                            VP2S = 32698; // 0x7FBA
                            VP2T = 0x050C;
                            LEN2 = 2;
                        }

                        // Shared by both digital variants; the 10-byte length matches the
                        // rectangle block GenerateVariableInitFile writes to VP3S.
                        VP3S = 32688; // 0x7FB0
                        VP3T = 0x0501;
                        LEN3 = 10;
                        break;
                }

                return 0;
            }
            catch (Exception ex)
            {
                return -1;
            }
        }

        private ushort GetDTDisplaySizeAddress(ushort cameraChannel)
        {
            // Channels 0–3 map to consecutive addresses, and any other channel falls back to
            // channel 0's address.
            return cameraChannel switch
            {
                0 => 32714,
                1 => 32715,
                2 => 32716,
                3 => 32717,
                _ => 32714
            };
        }

        private ushort GetCameraSystemAddress(ushort cameraChannel)
        {
            // Stride 0x10 per channel, and any other channel maps to channel 0. Each result sits 6
            // above CalculateDeviceInterfaceAddress for types 1–2 (channel 1: 0x0556 vs 0x0550).
            return cameraChannel switch
            {
                0 => 0x0546,
                1 => 0x0556,
                2 => 0x0566,
                3 => 0x0576,
                _ => 0x0546
            };
        }

        private void TouchTimer_Tick(object sender, EventArgs e)
        {
            // Runs the hold stage only if the press is still held one second after it began.
            if (_capture)
            {
                OnSynchrodataReturnAction(2);
            }

            // Stopping here keeps the timer from firing every second while the button stays down.
            _touchTimer.Stop();
        }

        protected override async void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // The press flag is set even when AddressController is null, so the matching release
            // still finds a recorded press.
            base.OnMouseLeftButtonDown(e);
            Focus();
            _capture = true;

            if (AddressController != null)
            {
                // The press stage runs immediately; the hold stage waits for the timer.
                OnSynchrodataReturnAction(1);
                _touchTimer.Start(); // 启动计时器
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            // A release without a press recorded on this widget does nothing.
            if (_capture == false)
            {
                return;
            }

            _capture = false;
            _showingEffect = false;
            InvalidateVisual();
            // Stopping the timer here cancels a pending hold stage when the press lasted under one
            // second.
            _touchTimer.Stop(); // 停止计时器

            if (AddressController != null)
            {
                OnSynchrodataReturnAction(3);
            }
        }

        /// <summary>
        /// Converts hex text to bytes, two characters per byte in base 16: "a501" gives {0xA5,
        /// 0x01}. Null or whitespace input gives an empty array.
        /// </summary>
        private byte[] ParseData(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return Array.Empty<byte>();
            }

            // 清理输入字符串
            var hex = new string(input
                                 .Where(c => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f') || c != ' ')
                                 .Select(char.ToUpper)
                                 .ToArray());

            if (hex.Length == 0)
            {
                return Array.Empty<byte>();
            }

            // 如果长度为奇数，补一个前导0
            if (hex.Length % 2 != 0)
            {
                hex = "0" + hex;
            }

            // Takes the even indices 0, 2, 4 … and parses each two-character slice.
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }

        /// <summary>
        /// Emulates in the preview one stage of the touch command built by
        /// GenerateSynchrodataReturn: it reads the stage's LEN bytes from its S address and writes
        /// them to its T address. Every exception is caught and dropped, so touch handling cannot
        /// throw into WPF input.
        /// </summary>
        private void OnSynchrodataReturnAction(int state)
        {
            try
            {
                if (AddressController == null)
                {
                    return;
                }

                int len = state switch
                {
                    1 => LEN1,
                    2 => LEN2,
                    3 => LEN3,
                    _ => 0
                };

                // Only even lengths of at least 2 are forwarded, so a LEN left at 0 for a state
                // makes that touch stage do nothing. Camera types 1–3 never set LEN3, so their
                // release stage (state 3) is skipped.
                if (len <= 0 || len % 2 != 0)
                {
                    return;
                }

                byte[] data = Array.Empty<byte>();

                // The press stage (state 1) uses the VP1 pair, the hold stage (state 2) the VP2
                // pair, and the release stage (state 3) the VP3 pair.
                if (state == 1)
                {
                    // When the first word at VP1S is zero, a default instruction is written to
                    // VP1T first: A5 04 50 00 for type 0, or A5 00 otherwise. The copy from VP1S
                    // below then still writes over the start of VP1T.
                    if (AddressController.ReadWORD(VP1S) == 0)
                    {
                        if (Attr.Extends.CameraType == 0)
                        {
                            var cameraInstr = ParseData("a5045000");
                            if (cameraInstr.Length > 0)
                            {
                                AddressController.WriteArray(VP1T, ref cameraInstr);
                            }
                        }
                        else
                        {
                            var instr = ParseData("a500");
                            if (instr.Length > 0)
                            {
                                AddressController.WriteArray(VP1T, ref instr);
                            }
                        }
                    }

                    data = AddressController.ReadArray(VP1S, LEN1);
                    var dataString = BitConverter.ToString(data).Replace("-", "");
                    AddressController.WriteArray(VP1T, ref data);
                }
                else if (state == 2)
                {
                    // The hold stage has no default instruction; it only copies LEN2 bytes.
                    data = AddressController.ReadArray(VP2S, LEN2);
                    AddressController.WriteArray(VP2T, ref data);
                }
                else
                {
                    // Only types 0 and 4 set LEN3, so the else branch below, which writes A5 01,
                    // is reached only for type 4. Type 0 instead writes the two-byte device-enable
                    // command.
                    if (AddressController.ReadWORD(VP3S) == 0)
                    {
                        if (Attr.Extends.CameraType == 0)
                        {
                            // FSK摄像头：写入设备配置指令
                            var deviceCommand = GenerateDeviceEnableCommand();
                            if (deviceCommand.Length > 0)
                            {
                                AddressController.WriteArray(VP3T, ref deviceCommand);
                            }
                        }
                        else
                        {
                            var releaseInstr = ParseData("a501");
                            if (releaseInstr.Length > 0)
                            {
                                AddressController.WriteArray(VP3T, ref releaseInstr);
                            }
                        }
                    }

                    // As in the press stage, the copied VP3S bytes are written over whatever
                    // default was just placed at VP3T.
                    data = AddressController.ReadArray(VP3S, LEN3);
                    var dataString = BitConverter.ToString(data).Replace("-", "");
                    AddressController.WriteArray(VP3T, ref data);
                }
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// The mask is always drawn, while the camera image appears only when the global
        /// camera_mode parameter equals 1. The first qualifying render sets up the camera
        /// synchronously, including the 200 ms settle sleep in InitializeRealCamera, inside this
        /// call.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            DrawDefaultMask(dc);

            // 检查是否需要绘制摄像头
            var camera_mode = GetIntParam(GlobalParamType.camera_mode, 0);
            if (camera_mode == 1)
            {
                // 绘制摄像头画面
                dc.PushClip(new RectangleGeometry(new Rect(1, 1, Geometry.Width - 1, Geometry.Height - 1)));

                // 初始化摄像头系统（仅在第一次渲染时）
                if (!_cameraInitialized)
                {
                    InitializeCameraSystem();
                    // Set after setup returns; a camera enable queued by that setup later replaces
                    // this value with the real open result.
                    _cameraInitialized = true;
                }

                // 主摄像头绘制逻辑
                SafeDrawCameraFeed(dc);

                // Pops the clip pushed above; every PushClip needs its matching Pop on the same
                // DrawingContext.
                dc.Pop();
            }
        }

        /// <summary>
        /// 检查FSK总线状态并控制摄像头
        /// </summary>
        private void CheckFSKBusStatus()
        {
            // Runs a chain of checks: the two bytes at 0x0100, then the first enabled interface,
            // then that interface's configuration for this widget. Any failing step turns off a
            // running camera. If every step passes, the camera is reopened only when the device
            // address changed or the camera is off, so repeated address events for the same device
            // do not restart capture.
            if (AddressController == null)
            {
                return;
            }

            try
            {
                // 读取0x0100-0x0101的FSK总线状态
                var busStatus = AddressController.ReadArray(0x0100, 2);

                if (busStatus == null || busStatus.Length < 2)
                {
                    return;
                }

                byte busState = busStatus[0];
                byte busConfig = busStatus[1];

                // 检查总线是否工作正常：高字节等于0x5A或0xA5
                if (busState != 0x5A && busState != 0xA5)
                {
                    // 总线状态不正常，禁用摄像头
                    if (_fskCameraEnabled)
                    {
                        DisableFSKCamera();
                    }

                    return;
                }

                // 查找可用的FSK通讯接口
                ushort deviceAddress = FindActiveFSKDevice();

                if (deviceAddress == 0)
                {
                    if (_fskCameraEnabled)
                    {
                        DisableFSKCamera();
                    }
                    return;
                }

                // 检查设备寄存器配置
                if (!CheckDeviceConfiguration(deviceAddress))
                {
                    if (_fskCameraEnabled)
                    {
                        DisableFSKCamera();
                    }
                    return;
                }

                // 所有条件满足，启用摄像头
                if (deviceAddress != _currentDeviceAddress || !_fskCameraEnabled)
                {
                    _currentDeviceAddress = deviceAddress;
                    EnableFSKCamera();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"检查FSK总线状态失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 查找活跃的FSK设备
        /// </summary>
        private ushort FindActiveFSKDevice()
        {
            // 扫描0x0110-0x02FF范围的31个FSK通讯接口
            for (ushort addr = 0x0110; addr <= 0x02F0; addr += 16)
            {
                // Scans 0x0110, 0x0120, … 0x02F0, which is 31 interfaces and the same addresses
                // CalculateDeviceInterfaceAddress gives for interfaces 1–31. The first address
                // whose first byte has bit 7 set wins, so lower interfaces take priority. A failed
                // read is logged and the scan continues.
                try
                {
                    byte[] status = AddressController.ReadArray(addr, 2);

                    if (status == null || status.Length < 2)
                    {
                        continue;
                    }

                    // 检查设备是否使能（最高位为1）
                    if ((status[0] & 0x80) != 0)
                    {
                        return addr; // 找到活跃设备
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"读取设备接口0x{addr:X4}失败: {ex.Message}");
                }
            }

            // 0 can mean "none" because 0 is never one of the scanned addresses.
            return 0; // 没有找到活跃设备
        }

        /// <summary>
        /// 检查设备配置
        /// </summary>
        private bool CheckDeviceConfiguration(ushort deviceAddress)
        {
            // Accepts the interface only if its 16-byte block is addressed to this widget and
            // holds a known camera instruction. It also loads the camera settings from that block,
            // so it has side effects despite its checking role.
            try
            {
                // 读取完整的数据输出区
                byte[] deviceData = AddressController.ReadArray(deviceAddress, 16);

                if (deviceData == null || deviceData.Length < 16)
                {
                    return false;
                }

                // 检查显示地址
                ushort displayAddr = (ushort)((deviceData[1] << 8) | deviceData[2]);

                if (displayAddr != Attr.Extends.VP / 2)
                {
                    return false;
                }

                // 检查显示指示
                byte displayMode = deviceData[4];

                // 0x51, 0x52 and 0x5F are the same instruction codes GenerateCameraInstructionData
                // emits for Instruction 0, 1 and 2.
                if (displayMode != 0x51 && displayMode != 0x52 && displayMode != 0x5F)
                {
                    return false;
                }

                // 读取摄像头配置参数
                byte imageConfig = deviceData[5];
                // These fields change only after the address and instruction checks pass; a
                // rejected block leaves the previous values in place.
                _mirrorEnabled = (imageConfig & 0x80) != 0;
                _infraredEnabled = (imageConfig & 0x40) != 0;

                // 读取图像大小配置
                _cameraWidth = (deviceData[6] << 8) | deviceData[7];
                _cameraHeight = (deviceData[8] << 8) | deviceData[9];

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"检查设备配置失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 启用FSK摄像头
        /// </summary>
        private void EnableFSKCamera()
        {
            try
            {
                // Reopening for a new device releases the current capture first;
                // InitializeRealCamera releases it again, which is harmless since cleanup checks
                // each resource for null.
                if (_fskCameraEnabled)
                {
                    CleanupRealCamera();
                }

                bool initSuccess = InitializeRealCamera();

                // The flags change later on the UI thread, so until that queued action runs,
                // drawing still follows the previous flags. The catch path below sets them
                // directly instead.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _cameraAvailable = initSuccess;
                    _fskCameraEnabled = initSuccess;
                    _cameraInitialized = initSuccess;

                    if (initSuccess)
                    {
                        InvalidateVisual();
                    }
                }));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"启用FSK摄像头失败: {ex.Message}");
                _cameraAvailable = false;
                _fskCameraEnabled = false;
            }
        }

        /// <summary>
        /// 禁用FSK摄像头
        /// </summary>
        private void DisableFSKCamera()
        {
            try
            {
                // The flag is cleared before cleanup, so a render in between draws the test image
                // rather than touching a capture being released.
                _fskCameraEnabled = false;
                _currentDeviceAddress = 0;
                CleanupRealCamera();

                // Queues a redraw so the test image replaces the last live frame.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    InvalidateVisual();
                }));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"禁用FSK摄像头失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 安全绘制摄像头画面
        /// </summary>
        private void SafeDrawCameraFeed(DrawingContext dc)
        {
            try
            {
                // 优先尝试绘制真实摄像头画面
                if (_fskCameraEnabled && _cameraAvailable)
                {
                    if (TryDrawRealCamera(dc))
                    {
                        return;
                    }
                }

                // 回退到测试图像
                DrawTestCameraImage(dc);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"SafeDrawCameraFeed异常: {ex.Message}");
                DrawTestCameraImage(dc);
            }
        }

        /// <summary>
        /// 初始化摄像头系统
        /// </summary>
        private void InitializeCameraSystem()
        {
            try
            {
                // 创建测试图像
                CreateTestBitmap();

                // 检查FSK总线状态
                CheckFSKBusStatus();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"摄像头系统初始化失败: {ex.Message}");
                _cameraAvailable = false;
            }
        }

        /// <summary>
        /// 初始化真实摄像头
        /// </summary>
        private bool InitializeRealCamera()
        {
            // Opens the first of local capture indices 0, 1 and 2 that reports open, using any
            // backend; the bus device address is not passed to the capture. It returns false when
            // none opens, leaving every camera resource cleared.
            try
            {
                // 先清理现有资源
                CleanupRealCamera();

                // 尝试不同的摄像头索引
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        _cameraCapture = new VideoCapture(i, VideoCaptureAPIs.ANY);

                        if (_cameraCapture.IsOpened())
                        {
                            // 配置摄像头参数
                            ConfigureCameraParameters();

                            // 创建帧缓冲
                            _currentFrame = new Mat();

                            // 给摄像头一点时间来稳定
                            Thread.Sleep(200);

                            // 另启线程持续读取摄像头帧
                            _shouldStopCamera = false;
                            _cameraThread = new Thread(CameraWorkerThread);
                            // A background thread does not keep the process alive when the
                            // application closes.
                            _cameraThread.IsBackground = true;
                            _cameraThread.Name = "CameraWorker";
                            _cameraThread.Start();

                            return true;
                        }
                        else
                        {
                            // 摄像头未打开，清理资源
                            CleanupRealCamera();
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"摄像头索引 {i} 初始化异常: {ex.Message}");
                        CleanupRealCamera(); // 清理当前失败的尝试
                        continue;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"初始化真实摄像头总体异常: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 配置摄像头参数
        /// </summary>
        private void ConfigureCameraParameters()
        {
            // Resolution values come from the last accepted device block, or the defaults; both
            // are requests to the capture, and drawing always scales from the frame's actual size.
            try
            {
                if (_cameraCapture == null)
                {
                    return;
                }

                // 设置分辨率
                int targetWidth = _cameraWidth > 0 ? _cameraWidth : 640;
                int targetHeight = _cameraHeight > 0 ? _cameraHeight : 480;

                _cameraCapture.Set(VideoCaptureProperties.FrameWidth, targetWidth);
                _cameraCapture.Set(VideoCaptureProperties.FrameHeight, targetHeight);

                // 设置自动曝光和自动白平衡
                try
                {
                    _cameraCapture.Set(VideoCaptureProperties.AutoExposure, 1);
                    _cameraCapture.Set(VideoCaptureProperties.AutoWB, 1);
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"设置摄像头参数失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 相机工作线程
        /// </summary>
        private void CameraWorkerThread()
        {
            // Captures until stopped, until the capture closes, or after five consecutive failures
            // (empty reads or exceptions). When it ends that way, the last stored frame stays in
            // _currentFrame and keeps being drawn.
            int consecutiveFailures = 0;

            while (!_shouldStopCamera && _cameraCapture != null && _cameraCapture.IsOpened())
            {
                try
                {
                    // The temporary Mat is disposed at the end of each pass, which is why a clone,
                    // not this Mat, is stored as the current frame.
                    using (Mat frame = new Mat())
                    {
                        if (_cameraCapture.Read(frame) && !frame.Empty())
                        {
                            consecutiveFailures = 0;

                            // 应用镜像
                            if (_mirrorEnabled)
                            {
                                // FlipMode.Y flips around the vertical axis, giving a left-right
                                // mirror image.
                                Cv2.Flip(frame, frame, FlipMode.Y);
                            }

                            // 线程安全地更新当前帧
                            lock (_frameLock)
                            {
                                // The old frame is disposed under the same lock the renderer uses
                                // to clone it, so the renderer never copies a disposed Mat.
                                _currentFrame?.Dispose();
                                _currentFrame = frame.Clone();
                            }

                            // 在UI线程上重绘
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                InvalidateVisual();
                            }));
                        }
                        else
                        {
                            consecutiveFailures++;
                            if (consecutiveFailures >= 5)
                            {
                                break;
                            }
                        }
                    }

                    // 控制帧率
                    Thread.Sleep(50);
                }
                catch (Exception)
                {
                    consecutiveFailures++;

                    if (consecutiveFailures >= 5)
                    {
                        break;
                    }

                    // A longer pause after an exception slows retries before the five-failure
                    // limit is reached.
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// 尝试绘制真实摄像头画面
        /// </summary>
        private bool TryDrawRealCamera(DrawingContext dc)
        {
            // Takes a private clone of the shared frame under the lock, then converts and draws
            // outside it so the worker is not blocked during conversion.
            if (!_cameraAvailable || _cameraCapture == null || !_cameraCapture.IsOpened())
            {
                return false;
            }

            try
            {
                Mat frameCopy = null;
                lock (_frameLock)
                {
                    if (_currentFrame != null && !_currentFrame.Empty())
                    {
                        frameCopy = _currentFrame.Clone();
                    }
                }

                if (frameCopy == null)
                {
                    return false;
                }

                using (frameCopy)
                {
                    // 转换为BitmapSource
                    var bitmap = ConvertMatToBitmapSource(frameCopy);
                    if (bitmap != null)
                    {
                        // 计算绘制区域
                        var scale = Math.Min(Geometry.Width / bitmap.PixelWidth,
                                             Geometry.Height / bitmap.PixelHeight);

                        var scaledWidth = bitmap.PixelWidth * scale;
                        var scaledHeight = bitmap.PixelHeight * scale;
                        var drawX = (Geometry.Width - scaledWidth) / 2;
                        var drawY = (Geometry.Height - scaledHeight) / 2;

                        var drawRect = new Rect(drawX, drawY, scaledWidth, scaledHeight);

                        dc.DrawImage(bitmap, drawRect);

                        // 绘制水印
                        DrawCameraWatermark(dc, "FSK摄像头");
                        return true;
                    }

                    return false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"绘制真实摄像头失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 将OpenCvSharp的Mat转换为WPF的BitmapSource
        /// </summary>
        private BitmapSource ConvertMatToBitmapSource(Mat mat)
        {
            try
            {
                // Only non-empty three-channel Mats are converted, treated as BGR, the order
                // OpenCV uses for captured frames. Other channel counts return null, so the caller
                // falls back to the test image.
                if (mat.Empty() || mat.Width == 0 || mat.Height == 0)
                {
                    return null;
                }

                // 确保是24位BGR格式
                if (mat.Channels() == 3)
                {
                    var pixels = new byte[mat.Width * mat.Height * 3];

                    // 复制像素数据
                    if (mat.IsContinuous())
                    {
                        // A continuous Mat has no row padding, so one copy of Width*Height*3 bytes
                        // fills the packed array.
                        Marshal.Copy(mat.Data, pixels, 0, pixels.Length);
                    }
                    else
                    {
                        // 如果不连续，需要逐行复制
                        for (int row = 0; row < mat.Height; row++)
                        {
                            // 安全转换步长
                            long stepLong = row * mat.Step();

                            // 检查是否在有效范围内
                            if (stepLong < 0 || stepLong > int.MaxValue)
                            {
                                continue; // 跳过无效的步长
                            }

                            IntPtr src = IntPtr.Add(mat.Data, (int)stepLong);
                            int destIndex = row * mat.Width * 3;

                            // 确保目标索引在有效范围内
                            if (destIndex >= 0 && destIndex + mat.Width * 3 <= pixels.Length)
                            {
                                Marshal.Copy(src, pixels, destIndex, mat.Width * 3);
                            }
                        }
                    }

                    // The stride of Width*3 matches the packed array built above, not the Mat's
                    // own step.
                    return BitmapSource.Create(
                        mat.Width, mat.Height,
                        96, 96,
                        PixelFormats.Bgr24,
                        null,
                        pixels,
                        mat.Width * 3
                    );
                }

                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Mat转换为BitmapSource失败: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 清理真实摄像头资源
        /// </summary>
        private void CleanupRealCamera()
        {
            // Order matters: the worker is signalled and joined (waiting up to 2 s) before the
            // capture is released, so it is not reading from a released device. Frame disposal
            // happens under the lock the renderer also uses. Each step checks for null, so calling
            // this when nothing is open just clears state.
            try
            {
                _shouldStopCamera = true;

                // 等待线程结束
                if (_cameraThread != null && _cameraThread.IsAlive)
                {
                    // Join returns false after 2000 ms if the worker is still running, and only
                    // then is it aborted.
                    if (!_cameraThread.Join(2000))
                    {
                        _cameraThread.Abort();
                    }

                    _cameraThread = null;
                }

                // 安全地清理OpenCV资源
                lock (_frameLock)
                {
                    _currentFrame?.Dispose();
                    _currentFrame = null;
                }

                if (_cameraCapture != null)
                {
                    // Release closes the device before Dispose frees the wrapper, and the field is
                    // cleared so later checks treat the camera as gone.
                    _cameraCapture.Release();
                    _cameraCapture.Dispose();
                    _cameraCapture = null;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"清理真实摄像头资源时发生错误: {ex.Message}");
            }
        }

        /// <summary>
        /// 创建更安全的测试位图
        /// </summary>
        private void CreateTestBitmap()
        {
            try
            {
                // A fixed 320x240 RGB gradient: red rises left to right, green top to bottom, and
                // blue along the diagonal. At x = 160, y = 120 all three are 127, since
                // (280*255)/560 = 127.
                const int width = 320;
                const int height = 240;
                const int stride = width * 3;

                // 创建像素数据
                byte[] pixels = new byte[height * stride];

                // 简单的渐变背景
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        int index = y * stride + x * 3;
                        pixels[index] = (byte)((x * 255) / width);     // R
                        pixels[index + 1] = (byte)((y * 255) / height); // G
                        pixels[index + 2] = (byte)(((x + y) * 255) / (width + height)); // B
                    }
                }

                // 添加简单的文字效果
                AddTextToPixels(pixels, width, height, stride, "摄像头测试", 10, 10);
                // The time string is drawn once, so it shows when the image was built, not the
                // current time.
                AddTextToPixels(pixels, width, height, stride, DateTime.Now.ToString("HH:mm:ss"), 10, 30);

                // Rgb24 matches the R, G, B byte order written above; Freeze makes the bitmap
                // immutable so it can be drawn repeatedly without copying.
                _testBitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Rgb24, null, pixels, stride);
                _testBitmap.Freeze();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"创建测试位图失败: {ex.Message}");
            }
        }

        // 添加一个辅助方法来绘制简单的文字
        private void AddTextToPixels(byte[] pixels, int width, int height, int stride, string text, int x, int y)
        {
            // 简化的文字绘制 - 在像素数据中添加一些有意义的内容
            try
            {
                // Draws no glyphs: each character becomes an 8x16 cell with a white block at
                // columns 2–5 and rows 3–12, so a string appears as one bar per character.
                // Starting at x = 10, cells stop once 10 + 8i reaches 312, allowing at most 38
                // characters.
                for (int i = 0; i < text.Length; i++)
                {
                    if (x + i * 8 >= width - 8)
                    {
                        break;
                    }

                    for (int row = 0; row < 16; row++)
                    {
                        if (y + row >= height)
                        {
                            break;
                        }

                        for (int col = 0; col < 8; col++)
                        {
                            int px = x + i * 8 + col;
                            if (px >= width)
                            {
                                break;
                            }

                            // 简单的文字像素效果
                            if (col > 1 && col < 6 && row > 2 && row < 13)
                            {
                                int pixelIndex = (y + row) * stride + px * 3;
                                // The index check keeps writes inside the buffer even for a row
                                // near the bottom edge.
                                if (pixelIndex + 2 < pixels.Length)
                                {
                                    pixels[pixelIndex] = 255;     // R
                                    pixels[pixelIndex + 1] = 255;   // G  
                                    pixels[pixelIndex + 2] = 255; // B
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"添加文字到像素失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 绘制测试摄像头图像
        /// </summary>
        private void DrawTestCameraImage(DrawingContext dc)
        {
            // Skips drawing when bitmap creation failed, leaving only the mask visible.
            if (_testBitmap == null)
            {
                return;
            }

            try
            {
                // Same fit-and-centre math as for the live frame; for example, a 640x480 widget
                // gives scale 2 and fills the widget exactly with the 320x240 image.
                var scale = Math.Min(Geometry.Width / _testBitmap.PixelWidth,
                                     Geometry.Height / _testBitmap.PixelHeight);

                var scaledWidth = _testBitmap.PixelWidth * scale;
                var scaledHeight = _testBitmap.PixelHeight * scale;
                var drawX = (Geometry.Width - scaledWidth) / 2;
                var drawY = (Geometry.Height - scaledHeight) / 2;

                var drawRect = new Rect(drawX, drawY, scaledWidth, scaledHeight);

                dc.DrawImage(_testBitmap, drawRect);

                // 绘制水印
                DrawCameraWatermark(dc, "模拟摄像头");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"绘制测试摄像头图像失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 绘制摄像头水印
        /// </summary>
        private void DrawCameraWatermark(DrawingContext dc, string watermark)
        {
            // Yellow 10-pixel Arial text at (5, 5) with the current time. The time only advances
            // when the widget is redrawn, for example on each captured frame.
            var typeface = new Typeface("Arial");
            var fontSize = 10;
            var formattedText = new FormattedText(
                $"{watermark} {DateTime.Now:HH:mm:ss}",
                System.Globalization.CultureInfo.CurrentCulture,
                System.Windows.FlowDirection.LeftToRight,
                typeface,
                fontSize,
                Brushes.Yellow,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);

            dc.DrawText(formattedText, new Point(5, 5));
        }

        /// <summary>
        /// Two independent checks: any change in 0x0100–0x02FF (the bus status and all 31 interface
        /// blocks) re-runs the bus check, but only after the first camera setup; a change inside
        /// the widget's own VP window triggers a redraw.
        /// </summary>
        public override void OnAddressValueChanged(DeviceAddressEventArgs eventArgs)
        {
            // 检查FSK总线状态变化
            var address = (ushort)eventArgs.Address;

            if (address >= 0x0100 && address <= 0x02FF && _cameraInitialized)
            {
                // FSK总线状态变化，检查摄像头状态
                CheckFSKBusStatus();
            }

            // The window runs from VP for 30720 addresses; for example, VP 0x8000 covers 0x8000 up
            // to, but not including, 0xF800.
            if (IsAddressInRange(address, Attr.Extends.VP, CalculateAddrLen()))
            {
                InvalidateVisual();
            }
        }

        private bool IsAddressInRange(ushort address, ushort startAddress, int length)
        {
            // The sum is computed as an int, so it does not wrap: with VP 0xF000 the end is 92160,
            // and every address at or above VP matches.
            return address >= startAddress && address < startAddress + length;
        }

        public override int ReturnMode()
        {
            // The mode reported to the caller is the camera type itself, 0–4 for known types.
            return Attr.Extends.CameraType;
        }

        public override int DrawBackground(DrawingContext dc)
        {
            // Draws nothing; OnRender draws the mask and the camera view itself.
            return 0;
        }

        public override int CalculateAddrLen()
        {
            // Length of the VP window used by OnAddressValueChanged to decide redraws.
            return 30 * 1024;
        }

        public override int Generate(int pageId, FileBuildTools buildTools)
        {
            // Order of output: the display variable always, the auxiliary variable only for camera
            // types 1–3, then the touch command and the initial register values.
            GenerateDisplay(pageId, buildTools);

            if (Attr.Extends.CameraType != 0 && Attr.Extends.CameraType != 4)
            {
                GenerateAuxiliaryVariable(pageId, buildTools);
            }

            GenerateSynchrodataReturn(pageId, buildTools);
            GenerateVariableInitFile(pageId, buildTools.VariableInitBuilder);
            return 0;
        }

        private void GenerateSynchrodataReturn(int pageId, FileBuildTools buildTools)
        {
            // The touch area is the widget's box, from Geometry.X/Y to Right/Bottom.
            var touch_cmd_t = new TouchCommand();
            touch_cmd_t.PageId = (ushort)pageId;
            touch_cmd_t.Xs = (ushort)Geometry.X;
            touch_cmd_t.Ys = (ushort)Geometry.Y;
            touch_cmd_t.Xe = (ushort)Geometry.Right;
            touch_cmd_t.Ye = (ushort)Geometry.Bottom;
            touch_cmd_t.NextPage = 0xFF00;
            touch_cmd_t.PicOn = 0xFF00;
            touch_cmd_t.TPCode = 0xFE08;
            touch_cmd_t.TPFun = new byte[32];

            // TPFun holds three 8-byte records, one per stage (press, hold, release), followed by
            // 8 zero bytes. Each record is FE 01, the S address, the T address, 00 and the length.
            // These are the same pairs OnSynchrodataReturnAction emulates in the preview.
            ByteArrayHelper.WriteByte(ref touch_cmd_t.TPFun, 0, 0xFE);
            ByteArrayHelper.WriteByte(ref touch_cmd_t.TPFun, 1, 0x01);
            ByteArrayHelper.WriteUInt16(ref touch_cmd_t.TPFun, 2, VP1S);
            ByteArrayHelper.WriteUInt16(ref touch_cmd_t.TPFun, 4, VP1T);
            ByteArrayHelper.WriteByte(ref touch_cmd_t.TPFun, 6, 0x00);
            ByteArrayHelper.WriteByte(ref touch_cmd_t.TPFun, 7, LEN1);
            ByteArrayHelper.WriteByte(ref touch_cmd_t.TPFun, 8, 0xFE);
            ByteArrayHelper.WriteByte(ref touch_cmd_t.TPFun, 9, 0x01);
            ByteArrayHelper.WriteUInt16(ref touch_cmd_t.TPFun, 10, VP2S);
            ByteArrayHelper.WriteUInt16(ref touch_cmd_t.TPFun, 12, VP2T);
            ByteArrayHelper.WriteByte(ref touch_cmd_t.TPFun, 14, 0x00);
            ByteArrayHelper.WriteByte(ref touch_cmd_t.TPFun, 15, LEN2);
            ByteArrayHelper.WriteByte(ref touch_cmd_t.TPFun, 16, 0xFE);
            ByteArrayHelper.WriteByte(ref touch_cmd_t.TPFun, 17, 0x01);
            ByteArrayHelper.WriteUInt16(ref touch_cmd_t.TPFun, 18, VP3S);
            ByteArrayHelper.WriteUInt16(ref touch_cmd_t.TPFun, 20, VP3T);
            ByteArrayHelper.WriteByte(ref touch_cmd_t.TPFun, 22, 0x00);
            ByteArrayHelper.WriteByte(ref touch_cmd_t.TPFun, 23, LEN3);
            for (int i = 0; i < 8; i++)
            {
                ByteArrayHelper.WriteByte(ref touch_cmd_t.TPFun, 24 + i, 0x00);
            }

            buildTools.TouchConfigBuilder.Add(touch_cmd_t);
        }

        /// <summary>
        /// Used both by the release-stage emulation (type 0 only) and by the type 2 initial values
        /// (the else branch).
        /// </summary>
        private byte[] GenerateDeviceEnableCommand()
        {
            if (Attr.Extends.CameraType == 0)
            {
                // FSK摄像头
                byte enableInterfaceNumber = 0x80; // 使能位
                // Low five bits of the device ID plus bit 7. ID 5 gives 0x85, and ID 37 also gives
                // 0x85, since 37 & 0x1F = 5.
                enableInterfaceNumber |= (byte)(Attr.Extends.CameraDeviceID & 0x1F);

                // Only the high byte of VP/2 fits here; the low byte goes into byte 0 of
                // GenerateFSKDeviceConfig. For example, VP 0x8000 gives VP/2 = 0x4000, so this
                // byte is 0x40.
                var addrHigh = (byte)((Attr.Extends.VP / 2) >> 8);

                return new[] { enableInterfaceNumber, addrHigh };
            }
            else
            {
                // DT显摄像头
                byte interfaceNumber = (byte)(1 << Attr.Extends.CameraChannel);
                return new byte[] { 0x5A, interfaceNumber };
            }
        }

        /// <summary>
        /// Builds a type 0x08 display record: SP and VP depend on CameraType, and a type outside
        /// 0–4 keeps the record's default SP and VP. Description holds x, y, width and height as
        /// 16-bit values, then gamma, display mode and filter bytes, then the layer byte.
        /// </summary>
        public int GenerateDisplay(int pageId, FileBuildTools buildTools)
        {
            var display_var = new DisplayVariableInfo();
            display_var.PageId = (ushort)pageId;
            display_var.Mode = (byte)VPMode.RW_REGISTER;
            display_var.Type = 0x08;
            display_var.LenDsc = 7;

            if (Attr.Extends.CameraType == 0) // 系统摄像头
            {
                display_var.SP = Attr.Extends.SP;
                display_var.VP = Attr.Extends.VP;
            }
            else if (Attr.Extends.CameraType == 1) // DTGH摄像头
            {
                display_var.SP = (ushort)0x0580;
                display_var.VP = 0xFF00;
            }
            else if (Attr.Extends.CameraType == 2 || Attr.Extends.CameraType == 3) // DT显摄像头
            {
                display_var.SP = GetDTDisplaySPAddress();
                display_var.VP = 0xFF00;
            }
            else if (Attr.Extends.CameraType == 4) // 数字摄像头
            {
                display_var.SP = 0x0700;
                display_var.VP = 0x0000;
            }

            ByteArrayHelper.WriteUInt16(ref display_var.Description, 0, (ushort)Geometry.X);
            ByteArrayHelper.WriteUInt16(ref display_var.Description, 2, (ushort)Geometry.Y);
            ByteArrayHelper.WriteUInt16(ref display_var.Description, 4, (ushort)Geometry.Width);
            ByteArrayHelper.WriteUInt16(ref display_var.Description, 6, (ushort)Geometry.Height);
            ByteArrayHelper.WriteByte(ref display_var.Description, 8, (byte)Attr.Extends.ICON_Gamma);
            ByteArrayHelper.WriteByte(ref display_var.Description, 9, (byte)Attr.Extends.Display_Mode);
            ByteArrayHelper.WriteByte(ref display_var.Description, 10, (byte)Attr.Extends.Filter_Set);

            byte layers = 0;
            // Bit 7 is set only for type 0.
            if (Attr.Extends.CameraType == 0)
            {
                layers |= (1 << 7);  // 开启FSK背景
            }
            else
            {
                layers |= (0 << 7);  // 关闭FSK背景
            }

            // The low nibble carries VP_Page. Type 0 with VP_Page 3 gives 0x83, and another type
            // with VP_Page 18 gives 0x02.
            layers |= (byte)(Attr.Extends.VP_Page & 0x0F);
            ByteArrayHelper.WriteByte(ref display_var.Description, 11, layers);

            buildTools.DisplayVariableBuilder.Add(display_var);
            return 0;
        }

        /// <summary>
        /// Only called for types 1–3. VP is the per-channel interface address (0 when the channel
        /// is out of range). The rectangle corners pass through AdjustToMultiple: unchanged for
        /// type 2, rounded down to 16 for types 1 and 3, so X 100 becomes 96 and a right edge of
        /// 350 becomes 336.
        /// </summary>
        public int GenerateAuxiliaryVariable(int pageId, FileBuildTools buildTools)
        {
            var display_var = new DisplayVariableInfo();
            display_var.PageId = (ushort)pageId;
            display_var.Mode = (byte)VPMode.RW_REGISTER;
            display_var.Type = 0x30;
            display_var.LenDsc = 13;
            display_var.SP = 0xFFFF;
            display_var.VP = CalculateDeviceInterfaceAddress();

            ByteArrayHelper.WriteUInt16(ref display_var.Description, 0, 0x0000);
            ByteArrayHelper.WriteUInt16(ref display_var.Description, 2, AdjustToMultiple((ushort)Geometry.X));
            ByteArrayHelper.WriteUInt16(ref display_var.Description, 4, AdjustToMultiple((ushort)Geometry.Y));
            ByteArrayHelper.WriteUInt16(ref display_var.Description, 6, AdjustToMultiple((ushort)(Geometry.X + Geometry.Width)));
            ByteArrayHelper.WriteUInt16(ref display_var.Description, 8, AdjustToMultiple((ushort)(Geometry.Y + Geometry.Height)));

            // After the rectangle come the fixed words 0x5AA5 and 0x5A01, then 0x5A-prefixed
            // rotation and mirror bytes.
            ByteArrayHelper.WriteUInt16(ref display_var.Description, 10, (ushort)0x5AA5);
            ByteArrayHelper.WriteUInt16(ref display_var.Description, 12, (ushort)0x5A01);

            ByteArrayHelper.WriteByte(ref display_var.Description, 14, 0x5A);
            ByteArrayHelper.WriteByte(ref display_var.Description, 15, (byte)Attr.Extends.Rotation);
            ByteArrayHelper.WriteByte(ref display_var.Description, 16, 0x5A);
            ByteArrayHelper.WriteByte(ref display_var.Description, 17, (byte)Attr.Extends.Mirror);

            buildTools.DisplayVariableBuilder.Add(display_var);
            return 0;
        }

        private byte[] GenerateFSKDeviceConfig()
        {
            // The 8-byte block type 0 writes to VP3S, matching LEN3 = 8.
            var config = new byte[8];

            // 显示地址
            ushort displayAddr = (ushort)(Attr.Extends.VP / 2);
            // The low byte of VP/2 completes the high byte written into VP1S; for example, VP
            // 0x8234 gives 0x411A, so 0x41 goes to VP1S and 0x1A here.
            config[0] = (byte)(displayAddr & 0xFF);

            // 显示指示
            byte[] instructionData = GenerateCameraInstructionData();
            // Instruction length in 4-byte units, rounded up: 6 bytes give 2, 2 bytes give 1, and
            // an empty instruction gives 0.
            config[1] = (byte)((instructionData.Length + 3) / 4);
            // 开机后控制指令数据拷贝
            System.Array.Copy(instructionData, 0, config, 2, Math.Min(instructionData.Length, 6));

            return config;
        }

        /// <summary>
        /// Type 0: interfaces 1–31 map to 0x0110 + (n - 1) * 0x10, so interface 31 gives 0x02F0,
        /// the last address FindActiveFSKDevice scans. Types 1–2 use 0x0540 + channel * 0x10. Type
        /// 3 allows channels 0–1 with stride 0x20, giving 0x0540 or 0x0560. Anything else returns
        /// 0.
        /// </summary>
        private ushort CalculateDeviceInterfaceAddress()
        {
            if (Attr.Extends.CameraType == 0) // FSK摄像头
            {
                // 根据接口编号计算地址：0x0110 + (接口编号 - 1) * 0x0010
                if (Attr.Extends.EquipmentInterface < 1 || Attr.Extends.EquipmentInterface > 31)
                {
                    return 0;
                }

                return (ushort)(0x0110 + (Attr.Extends.EquipmentInterface - 1) * 0x0010);
            }
            else if (Attr.Extends.CameraType == 1 || Attr.Extends.CameraType == 2) // DTGH
            {
                if (Attr.Extends.CameraChannel < 0 || Attr.Extends.CameraChannel > 3)
                {
                    return 0;
                }

                return (ushort)(0x0540 + (Attr.Extends.CameraChannel * 0x0010));
            }
            else if (Attr.Extends.CameraType == 3) // DT显FSK CAM
            {
                if (Attr.Extends.CameraChannel < 0 || Attr.Extends.CameraChannel > 1)
                {
                    return 0;
                }

                return (ushort)(0x0540 + (Attr.Extends.CameraChannel * 0x0020));
            }

            return 0;
        }

        private ushort CalculateDeviceEnableAddress()
        {
            // One address per interface: interface 1 gives 0x7F80 and interface 31 gives 0x7F9E.
            // Out-of-range interfaces give 0.
            if (Attr.Extends.EquipmentInterface < 1 || Attr.Extends.EquipmentInterface > 31)
            {
                return 0;
            }

            return (ushort)(0x7F80 + (Attr.Extends.EquipmentInterface - 1));
        }

        private ushort CalculateDeviceAddress()
        {
            // Four addresses per interface: interface 31 gives 0x7F78, so the blocks end at
            // 0x7F7B, just below the enable addresses starting at 0x7F80.
            if (Attr.Extends.EquipmentInterface < 1 || Attr.Extends.EquipmentInterface > 31)
            {
                return 0;
            }

            return (ushort)(0x7F00 + (Attr.Extends.EquipmentInterface - 1) * 0x04);
        }

        private ushort GetDTDisplaySPAddress()
        {
            // Type 2 steps by 0x10 per channel (channels 0–3). Type 3 steps by 0x20, matching its
            // interface stride. Unknown channels or types fall back to 0x0580.
            if (Attr.Extends.CameraType == 2) // DT显 USB CAM
            {
                var channel = Attr.Extends.CameraChannel;
                return channel switch
                {
                    0 => 0x0580,
                    1 => 0x0590,
                    2 => 0x05A0,
                    3 => 0x05B0,
                    _ => 0x0580
                };
            }
            else if (Attr.Extends.CameraType == 3) // DT显 FSK CAM
            {
                var channel = Attr.Extends.CameraChannel;
                return channel switch
                {
                    0 => 0x0580,
                    1 => 0x05A0,
                    _ => 0x0580
                };
            }

            return 0x0580;
        }

        private ushort GetDTSystemVariableAddress()
        {
            // Stride 8 per channel; type 2 writes its 10-byte brand/stream/string-address block
            // here.
            return Attr.Extends.CameraChannel switch
            {
                0 => 0x0510,
                1 => 0x0518,
                2 => 0x0520,
                3 => 0x0528,
                _ => 0x0510
            };
        }

        // 摄像头指令数据：按照文档
        private byte[] GenerateCameraInstructionData()
        {
            // Instruction 0 gives 6 bytes: 0x51, the image-config byte (0x80 for mirror, 0x40 for
            // infrared), then aligned width and height, big-endian. Instruction 1 gives the same
            // with 0x52 plus a bus speed byte, 7 bytes in all. Instruction 2 gives 0x5F and the
            // bus address. Any other value gives an empty array.
            var data = new List<byte>();

            switch (Attr.Extends.Instruction)
            {
                case 0: // 打开摄像头
                    data.Add(0x51);

                    byte imageConfig = 0;
                    if (Attr.Extends.MirrorImage == 1)
                    {
                        imageConfig |= 0x80;
                    }
                    if (Attr.Extends.Infrared == 1)
                    {
                        imageConfig |= 0x40;
                    }
                    data.Add(imageConfig);

                    // For type 0, a width of 322 is aligned down to 320, written as 0x01 0x40.
                    var width = AdjustToMultiple((ushort)Geometry.Width);
                    var height = AdjustToMultiple((ushort)Geometry.Height);

                    data.Add((byte)(width >> 8));
                    data.Add((byte)(width & 0xFF));
                    data.Add((byte)(height >> 8));
                    data.Add((byte)(height & 0xFF));

                    break;

                case 1: // 打开摄像头并指定FSK接口速度
                    data.Add(0x52);

                    byte imageConfig2 = 0;
                    if (Attr.Extends.MirrorImage == 1)
                    {
                        imageConfig2 |= 0x80;
                    }
                    if (Attr.Extends.Infrared == 1)
                    {
                        imageConfig2 |= 0x40;
                    }

                    data.Add(imageConfig2);

                    var width2 = AdjustToMultiple((ushort)Geometry.Width);
                    var height2 = AdjustToMultiple((ushort)Geometry.Height);

                    data.Add((byte)(width2 >> 8));
                    data.Add((byte)(width2 & 0xFF));
                    data.Add((byte)(height2 >> 8));
                    data.Add((byte)(height2 & 0xFF));

                    data.Add((byte)Attr.Extends.FSKBusInterfaceSpeed);

                    break;

                case 2: // 切换至总线模式
                    data.Add(0x5F);
                    data.Add((byte)Attr.Extends.BusAddress);
                    break;
            }

            return data.ToArray();
        }

        /// <summary>
        /// Rounds down, never up: type 0 to a multiple of 4 (322 becomes 320), other types except
        /// type 2 to a multiple of 16 (250 becomes 240), and type 2 unchanged. Values below the
        /// multiple become 0.
        /// </summary>
        private ushort AdjustToMultiple(ushort value)
        {
            if (Attr.Extends.CameraType == 0)
            {
                var remainder = value % 4;
                return remainder == 0 ? value : (ushort)(value / 4 * 4); // 4的倍数
            }

            if (value % 0x10 == 0 || Attr.Extends.CameraType == 2)
            {
                return value; // 如果本身就是整数倍，直接返回
            }
            else
            {
                return (ushort)(value / 0x10 * 0x10);
            }
        }

        /// <summary>
        /// Writes the initial register contents that the generated touch stages and display
        /// variables rely on, with a branch per CameraType. A type outside 0–4 writes nothing.
        /// </summary>
        private int GenerateVariableInitFile(int pageId, VariableInitFileBuilder viBuilder)
        {
            if (Attr.Extends.CameraType == 0) // 系统摄像头
            {
                // VP1S 系统自动识别指令
                var deviceEnable = new byte[2];

                // Same two bytes as the type 0 branch of GenerateDeviceEnableCommand: bit 7 plus
                // the device ID, then the high byte of VP/2.
                byte enableInterfaceNumber = 0x80;
                enableInterfaceNumber |= (byte)(Attr.Extends.CameraDeviceID & 0x1F);

                deviceEnable[0] = enableInterfaceNumber;
                ushort displayAddr = (ushort)(Attr.Extends.VP / 2);
                deviceEnable[1] = (byte)(displayAddr >> 8);  // 只传输高8位
                viBuilder.WriteArray(VP1S, ref deviceEnable);

                // VP2S 使能系统摄像头
                var systemCommand = new byte[2];
                systemCommand[0] = 0x00;
                systemCommand[1] = 0x00;
                viBuilder.WriteArray(VP2S, ref systemCommand);

                // VP3S FSK摄像头参数设置
                byte[] fskConfig = GenerateFSKDeviceConfig();
                viBuilder.WriteArray(VP3S, ref fskConfig);
            }
            else if (Attr.Extends.CameraType == 1) // DTGH摄像头
            {
                // Index 1 is assigned before index 0, but the stored order is still 0x5A, 0x01.
                var cameraEnable = new byte[2];
                cameraEnable[1] = 0x01; // 接口编号
                cameraEnable[0] = 0x5A;
                viBuilder.WriteArray(VP1S, ref cameraEnable);

                var dtghCommand = new byte[2];
                dtghCommand[0] = 0x5A;
                dtghCommand[1] = 0x00;
                viBuilder.WriteArray(VP2S, ref dtghCommand);
            }
            else if (Attr.Extends.CameraType == 2) // DT显摄像头
            {
                // 写入字符串初始值
                WriteStringInitialValues(viBuilder);

                // 写入尺寸、镜像、旋转设置
                var sizeConfig = new byte[10];
                // Fixed address 0x0500 gets 5A A5, the big-endian width and height, then
                // 0x5A-prefixed mirror and rotation bytes.
                sizeConfig[0] = 0x5A;
                sizeConfig[1] = 0xA5;
                ushort width = (ushort)Geometry.Width;
                sizeConfig[2] = (byte)(width >> 8);
                sizeConfig[3] = (byte)(width & 0xFF);
                ushort height = (ushort)Geometry.Height;
                sizeConfig[4] = (byte)(height >> 8);
                sizeConfig[5] = (byte)(height & 0xFF);
                sizeConfig[6] = 0x5A;
                sizeConfig[7] = (byte)Attr.Extends.Mirror;
                sizeConfig[8] = 0x5A;
                sizeConfig[9] = (byte)Attr.Extends.Rotation;
                viBuilder.WriteArray(0x0500, ref sizeConfig);

                // 写入摄像头品牌、主副码流及字符串变量地址
                var systemVariable = new byte[10];
                // Brand and stream bytes are followed by the four string VPs, big-endian; these
                // are the same addresses WriteStringInitialValues filled just above.
                systemVariable[0] = (byte)Attr.Extends.CameraBrand;
                systemVariable[1] = (byte)Attr.Extends.MainSubChannel;
                systemVariable[2] = (byte)(Attr.Extends.IP_VP >> 8);
                systemVariable[3] = (byte)(Attr.Extends.IP_VP & 0xFF);
                systemVariable[4] = (byte)(Attr.Extends.Username_VP >> 8);
                systemVariable[5] = (byte)(Attr.Extends.Username_VP & 0xFF);
                systemVariable[6] = (byte)(Attr.Extends.Password_VP >> 8);
                systemVariable[7] = (byte)(Attr.Extends.Password_VP & 0xFF);
                systemVariable[8] = (byte)(Attr.Extends.CustomRTSP_VP >> 8);
                systemVariable[9] = (byte)(Attr.Extends.CustomRTSP_VP & 0xFF);
                viBuilder.WriteArray(GetDTSystemVariableAddress(), ref systemVariable);

                // VP1S 打开摄像头
                var deviceCommand = GenerateDeviceEnableCommand();
                viBuilder.WriteArray(VP1S, ref deviceCommand);

                // VP2S 开启DT CAM后使能DTGH
                var dtCamEnable = new byte[2];
                dtCamEnable[1] = 0x00;
                dtCamEnable[0] = 0x5A;
                viBuilder.WriteArray(VP2S, ref dtCamEnable);
            }
            else if (Attr.Extends.CameraType == 3) // DT显FSK摄像头
            {
                // VP1S 设置FSK摄像头接口
                var fskCamEnable = new byte[2];
                // The interface number is the channel plus one, so channel 0 writes 5A 01.
                fskCamEnable[1] = (byte)((Attr.Extends.CameraChannel + 1) & 0xFF); // 接口编号
                fskCamEnable[0] = 0x5A;
                viBuilder.WriteArray(VP1S, ref fskCamEnable);

                // VP2S 使能FSK
                var fskDTEnable = new byte[2];
                fskDTEnable[1] = 0x00;
                fskDTEnable[0] = 0x5A;
                viBuilder.WriteArray(VP2S, ref fskDTEnable);

                // 写入镜像、旋转设置
                var mirrorEnable = new byte[2];
                mirrorEnable[1] = (byte)(Attr.Extends.Mirror & 0xFF);
                mirrorEnable[0] = 0x5A;
                // Mirror and rotation go to fixed addresses 0x0503 and 0x0504, each prefixed with
                // 0x5A.
                viBuilder.WriteArray(0x0503, ref mirrorEnable);

                var rotationEnable = new byte[2];
                rotationEnable[1] = (byte)(Attr.Extends.Rotation & 0xFF);
                rotationEnable[0] = 0x5A;
                viBuilder.WriteArray(0x0504, ref rotationEnable);
            }
            else if (Attr.Extends.CameraType == 4) // 数字摄像头
            {
                if (Attr.Extends.DigitalCameraType == 1) // HTTP
                {
                    var httpInit = new byte[2];
                    // UseRTSP 0 selects 0x01; any other value selects 0x02.
                    httpInit[1] = (byte)(Attr.Extends.UseRTSP == 0 ? 0x01 : 0x02);
                    httpInit[0] = 0x5A;
                    viBuilder.WriteArray(VP1S, ref httpInit);

                    var httpEnable = new byte[2];
                    httpEnable[1] = 0x00;
                    httpEnable[0] = 0x5A;
                    viBuilder.WriteArray(VP2S, ref httpEnable);

                    // 写入字符串初始值
                    WriteStringInitialValues(viBuilder);
                }
                else // RTSP
                {
                    // In the RTSP variant, VP2S is written before VP1S, and both start with the
                    // device ID byte instead of 0x5A.
                    var rtspEnable = new byte[2];
                    rtspEnable[1] = 0x02;
                    rtspEnable[0] = (byte)Attr.Extends.CameraDeviceID;
                    viBuilder.WriteArray(VP2S, ref rtspEnable);

                    var rtspEnable2 = new byte[2];
                    rtspEnable2[1] = 0x01;
                    rtspEnable2[0] = (byte)Attr.Extends.CameraDeviceID;
                    viBuilder.WriteArray(VP1S, ref rtspEnable2);
                }

                // 配置指令 - 确保坐标和尺寸正确
                var cameraConfig = new byte[10];
                // Rectangle corners as big-endian words, followed by 5A A5. Example: X 100, Y 50,
                // 320x240 gives 00 64 00 32 01 A4 01 22 5A A5.
                ushort x = (ushort)Geometry.X;
                ushort y = (ushort)Geometry.Y;
                ushort right = (ushort)(Geometry.Width + Geometry.X);
                ushort bottom = (ushort)(Geometry.Height + Geometry.Y);

                cameraConfig[0] = (byte)(x >> 8);
                cameraConfig[1] = (byte)(x & 0xFF);
                cameraConfig[2] = (byte)(y >> 8);
                cameraConfig[3] = (byte)(y & 0xFF);
                cameraConfig[4] = (byte)(right >> 8);
                cameraConfig[5] = (byte)(right & 0xFF);
                cameraConfig[6] = (byte)(bottom >> 8);
                cameraConfig[7] = (byte)(bottom & 0xFF);
                cameraConfig[8] = 0x5A;
                cameraConfig[9] = 0xA5;

                viBuilder.WriteArray(VP3S, ref cameraConfig);

                // 写入质量指令
                var qualityConfig = new byte[2];
                // Quality goes to fixed address 0x06D4 as the bytes [Quality, 0x5A].
                qualityConfig[1] = 0x5A;
                qualityConfig[0] = (byte)Attr.Extends.Quality;
                viBuilder.WriteArray(0x06D4, ref qualityConfig);
            }

            return 0;
        }

        // 字符串转换（GBK编码）
        private byte[] ConvertStringToGBK(string text)
        {
            // Returns the GBK bytes plus a zero terminator, so "abc" becomes 61 62 63 00. Null or
            // empty text returns an empty array with no terminator.
            if (string.IsNullOrEmpty(text))
            {
                return new byte[0]; // 空字符串返回空数组
            }

            var gbkBytes = System.Text.Encoding.GetEncoding("GBK").GetBytes(text);
            var result = new byte[gbkBytes.Length + 1]; // 加上末尾的0x00
            System.Array.Copy(gbkBytes, result, gbkBytes.Length);
            result[gbkBytes.Length] = 0x00; // 末尾符

            return result;
        }

        // 写入字符串初始值
        private void WriteStringInitialValues(VariableInitFileBuilder viBuilder)
        {
            // Each of the four strings is written only when both its text and its VP are non-zero.
            // An exception is logged and skips any writes that had not yet run.
            try
            {
                // IP地址初始值
                if (!string.IsNullOrEmpty(Attr.Extends.IP) && Attr.Extends.IP_VP != 0)
                {
                    var ipBytes = ConvertStringToGBK(Attr.Extends.IP);
                    viBuilder.WriteArray(Attr.Extends.IP_VP, ref ipBytes);
                }

                // 用户名初始值
                if (!string.IsNullOrEmpty(Attr.Extends.Username) && Attr.Extends.Username_VP != 0)
                {
                    var usernameBytes = ConvertStringToGBK(Attr.Extends.Username);
                    viBuilder.WriteArray(Attr.Extends.Username_VP, ref usernameBytes);
                }

                // 密码初始值
                if (!string.IsNullOrEmpty(Attr.Extends.Password) && Attr.Extends.Password_VP != 0)
                {
                    var passwordBytes = ConvertStringToGBK(Attr.Extends.Password);
                    viBuilder.WriteArray(Attr.Extends.Password_VP, ref passwordBytes);
                }

                // 端口/自定义RTSP初始值
                if (!string.IsNullOrEmpty(Attr.Extends.CustomRTSP) && Attr.Extends.CustomRTSP_VP != 0)
                {
                    var portBytes = ConvertStringToGBK(Attr.Extends.CustomRTSP);
                    viBuilder.WriteArray(Attr.Extends.CustomRTSP_VP, ref portBytes);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"写入字符串初始值失败: {ex.Message}");
            }
        }
    }
}
