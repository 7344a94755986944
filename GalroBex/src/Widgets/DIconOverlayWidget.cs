/*
 * Renders an icon area on page 1 that shows either a live camera feed or a JPEG image read from
 * device memory, and writes the widget's display-variable record for the build. The mode comes
 * from Display_Mode and JPEG_Format. When both are 1, the FSK bus block at 0x100 is polled through
 * AddressController to find a device whose settings match this widget, and an OpenCV camera is
 * opened with a background worker thread that stores the latest frame under _frameLock and asks
 * the UI thread to repaint. OnRender then converts that frame to a bitmap and fits it into the
 * widget, falling back to a generated test gradient. Otherwise the JPEG bytes in the VP region are
 * checked, decoded and redrawn whenever a changed address falls inside that region, and snapshots
 * requested on the UI thread are written to a desktop folder by the worker.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VeldeZa.Tools;
using DGUSUtility.Common;
using DGUSUtility.Tools;
using GalroBex.Attribute;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenCvSharp;
using Rect = System.Windows.Rect;
using Point = System.Windows.Point;

namespace GalroBex.Widgets
{
    /// <summary>
    /// State here is used from two threads: the UI thread (rendering, address events and dispatcher
    /// callbacks) and the camera worker. The worker reads _cameraCapture and _mirrorEnabled, and
    /// shares _currentFrame under _frameLock along with the volatile stop and capture flags.
    /// </summary>
    public class DIconOverlayWidget : DWidget
    {
        private DIconOverlayWidgetAttr Attr;
        /// <summary>
        /// True only after a camera was opened for the current bus device. Any failed bus check
        /// while it is true closes the camera.
        /// </summary>
        private bool _fskCameraEnabled = false;
        /// <summary>
        /// Start address of the 16-byte block of the device in use, from 0x110 to 0x2F0; 0 means
        /// none. When the address found changes, CheckFSKBusStatus reopens the camera.
        /// </summary>
        private ushort _currentDeviceAddress = 0;
        /// <summary>
        /// Taken from the 0x80 bit of the device's control byte and read by the worker for every
        /// frame, so a change applies to the next captured frame without reopening the camera.
        /// </summary>
        private bool _mirrorEnabled = false;
        /// <summary>
        /// Set from the 0x40 bit of the same control byte.
        /// </summary>
        private bool _infraredEnabled = false;
        private Thread _fskMonitorThread;
        private bool _fskMonitoring = false;
        /// <summary>
        /// Gates the one-time InitializeCameraSystem call in OnRender and the bus re-check in
        /// OnAddressValueChanged.
        /// </summary>
        private bool _cameraInitialized = false;
        /// <summary>
        /// Must be true, together with _fskCameraEnabled, before SafeDrawCameraFeed tries the live
        /// frame.
        /// </summary>
        private bool _cameraAvailable = false;
        private BitmapSource _testBitmap; // 测试图像
        private const int UPDATE_INTERVAL_MS = 1000;
        /// <summary>
        /// Created in InitializeRealCamera and released only in CleanupRealCamera.
        /// </summary>
        VideoCapture _cameraCapture = null;
        /// <summary>
        /// Latest frame from the worker. It is replaced and disposed only while _frameLock is held,
        /// and readers clone it under the same lock before using it.
        /// </summary>
        Mat _currentFrame = null;
        Thread _cameraThread = null;
        /// <summary>
        /// Volatile so the worker loop sees the stop request made by CleanupRealCamera on another
        /// thread.
        /// </summary>
        volatile bool _shouldStopCamera = false;
        /// <summary>
        /// Requested resolution taken from the device block; a zero value makes
        /// ConfigureCameraParameters use 640 or 480 instead.
        /// </summary>
        private int _cameraWidth = 640;
        private int _cameraHeight = 480;
        private DateTime _lastUpdateTime = DateTime.MinValue;
        private object _frameLock = new object();
        /// <summary>
        /// Set by CaptureFrameToDesktop and cleared by the worker just before it saves, so one
        /// request yields at most one set of files.
        /// </summary>
        private volatile bool _shouldCaptureFrame = false;
        /// <summary>
        /// Assigned only by CaptureFrameToDesktop; every save method builds its file path from it.
        /// </summary>
        private string _captureFolderPath;

        /// <summary>
        /// Decoded, frozen JPEG that DrawJPEGIcon draws. It keeps the last successful decode when a
        /// later read or decode fails.
        /// </summary>
        private BitmapSource _jpegImage;

        /// <summary>
        /// Returns null when Initial fails, so a widget with unreadable attributes is never handed
        /// out.
        /// </summary>
        public static DWidget Create(string type, JObject jsonObject)
        {
            DIconOverlayWidget widget = new DIconOverlayWidget(type, jsonObject);
            if (widget.Initial() != 0)
            {
                return null;
            }
            return widget;
        }

        /// <summary>
        /// Only sets the classification; the attributes are parsed later by Initial.
        /// </summary>
        public DIconOverlayWidget(string type, JObject jsonObj) : base(type, jsonObj)
        {
            Classification = DWidgetClassification.Display;
        }

        /// <summary>
        /// Parses the whole JSON object into DIconOverlayWidgetAttr and passes its Base and
        /// Extends.ND parts to the base Initial. Any exception, including a missing Extends
        /// section, returns -1.
        /// </summary>
        public override int Initial()
        {
            try
            {
                Attr = JsonConvert.DeserializeObject<DIconOverlayWidgetAttr>(JsonObject.ToString());
                Initial(Attr.Base, Attr.Extends.ND);
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Draws content only while the global current page id is 1; on other pages just the
        /// default mask is painted.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            DrawDefaultMask(dc);

            var pageId = GlobalParameters.GetIntParam(GlobalParamType.CurrentPageId, 0);

            if (pageId == 1)
            {
                // Clips all drawing to the widget bounds, inset by one pixel at the left and top.
                // The clip is popped after either branch, which keeps the push and pop balanced.
                dc.PushClip(new RectangleGeometry(
                     new Rect(1, 1, (ushort)Geometry.Width - 1, (ushort)Geometry.Height - 1))
                 );

                // 核心逻辑：只有FSK摄像头模式时才初始化和显示摄像头
                if (IsFSKCameraMode())
                {
                    // Camera setup runs on the first render in FSK mode. If opening the camera
                    // fails, the dispatched update in EnableFSKCamera later sets
                    // _cameraInitialized back to false, so a later render tries again.
                    if (!_cameraInitialized)
                    {
                        InitializeCameraSystem();
                        _cameraInitialized = true;
                    }
                    SafeDrawCameraFeed(dc); // 只有FSK模式才显示摄像头
                }
                else
                {
                    DrawJPEGIcon(dc); // JPEG图标
                }
                dc.Pop();
            }
        }

        /// <summary>
        /// 检查是否是FSK摄像头模式
        /// </summary>
        private bool IsFSKCameraMode()
        {
            // Both values must be 1; every other combination takes the JPEG path.
            return (Attr.Extends.Display_Mode == 1 && Attr.Extends.JPEG_Format == 1); // Display_mode=1,JPEG_Format=1为摄像头模式
        }

        #region FSK摄像头相关方法

        /// <summary>
        /// FSK总线状态检查 - 读取0x100前2个字节的值
        /// 每16个字节为FSK 总线拉取帧结构
        /// 值为0x5A或0xA5才能进行查询
        /// </summary>
        private void CheckFSKBusStatus()
        {
            // Runs a fixed chain: the bus header, then the first enabled device, then that
            // device's configuration. A failure at any step closes an open camera and returns.
            // Only a new device address, or a camera that is not yet enabled, triggers
            // EnableFSKCamera, so repeated address events do not reopen the device.
            if (AddressController == null)
                return;

            try
            {
                // 读取0x100地址的前2个字节
                byte[] headerBytes = AddressController.ReadArray(0x100, 2);
                if (headerBytes == null || headerBytes.Length < 2)
                    return;

                // 检查总线状态：必须为0x5A或0xA5
                byte busStatus = headerBytes[0];
                // Only the first of the two bytes read is tested.
                if (busStatus != 0x5A && busStatus != 0xa5)
                {
                    // FSK总线未启用
                    if (_fskCameraEnabled)
                    {
                        DisableFSKCamera();
                    }
                    return;
                }

                // 查找有效的设备索引（1-31）
                ushort deviceAddress = FindActiveFSKDevice();
                // 0 is the not-found result of FindActiveFSKDevice, because real device blocks
                // start at 0x110.
                if (deviceAddress == 0)
                {
                    // 没有找到有效的设备
                    if (_fskCameraEnabled)
                    {
                        DisableFSKCamera();
                    }
                    return;
                }

                // 检查设备配置
                if (!CheckDeviceConfiguration(deviceAddress))
                {
                    if (_fskCameraEnabled)
                    {
                        DisableFSKCamera();
                    }
                    return;
                }

                // 启用摄像头
                if (deviceAddress != _currentDeviceAddress || !_fskCameraEnabled)
                {
                    _currentDeviceAddress = deviceAddress;
                    EnableFSKCamera();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 查找活跃的FSK设备
        /// </summary>
        private ushort FindActiveFSKDevice()
        {
            // Scans device indices 1 to 31, whose blocks start 16 bytes apart: index 1 at 0x110
            // and index 31 at 0x2F0. The first block whose first byte has bit 0x80 set wins, so a
            // lower index takes priority. A read error skips to the next index.
            for (int deviceIndex = 1; deviceIndex < 32; deviceIndex++)
            {
                ushort deviceStartAddr = (ushort)(0x100 + deviceIndex * 16);//每16个字节为FSK 总线拉取帧结构

                try
                {
                    byte[] startBytes = AddressController.ReadArray(deviceStartAddr, 2);
                    if (startBytes == null || startBytes.Length < 2)
                        continue;

                    // 检查设备是否启用（第一位为1）
                    if ((startBytes[0] & 0x80) != 0)
                    {
                        return deviceStartAddr;
                    }
                }
                catch (Exception)
                {
                    continue;
                }
            }
            return 0;
        }

        /// <summary>
        /// 检查设备配置
        /// </summary>
        private bool CheckDeviceConfiguration(ushort deviceAddress)
        {
            try
            {
                // 读取完整的16字节帧结构
                byte[] deviceBytes = AddressController.ReadArray(deviceAddress, 16);
                if (deviceBytes == null || deviceBytes.Length < 16)
                    return false;

                // 解析VP地址（需要除以2，因为VP是字地址）
                ushort vp = (ushort)((deviceBytes[1] << 8) | deviceBytes[2]);
                // Bytes 1 and 2 are big-endian and must equal VP divided by two. For example, VP
                // 0x5000 must appear as 0x28 0x00. Integer division drops the low bit of an odd
                // VP.
                if (vp != Attr.Extends.VP/2)
                    return false;

                // 检查实际模式
                byte actualMode = deviceBytes[4];
                // Only mode bytes 0x51 and 0x52 are accepted; any other value leaves the camera
                // off.
                if (actualMode != 0x51 && actualMode != 0x52)
                    return false;

                // 解析❹摄像头控制参数
                byte control = deviceBytes[5];
                _mirrorEnabled = (control & 0x80) != 0;
                _infraredEnabled = (control & 0x40) != 0;

                // 解析❺数据长度（宽度）
                ushort width = (ushort)((deviceBytes[6] << 8) | deviceBytes[7]);

                // 解析❻数据长度（高度）
                ushort height = (ushort)((deviceBytes[8] << 8) | deviceBytes[9]);

                // 更新摄像头分辨率
                _cameraWidth = width;
                // Width and height are big-endian, so bytes 0x02 0x80 give 640. They are stored
                // even when zero, and take effect only when the camera is next opened through
                // ConfigureCameraParameters.
                _cameraHeight = height;

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 启用FSK摄像头
        /// </summary>
        private void EnableFSKCamera()
        {
            // The camera is opened on the calling thread, but the state flags are written through
            // Dispatcher.BeginInvoke. They change only when the UI dispatcher runs the queued
            // action, and until then renders still see the old flags.
            bool initSuccess;
            try
            {
                // A camera that is already running is released first, so the device and worker
                // thread from the previous address are not left open.
                if (_fskCameraEnabled)
                {
                    CleanupRealCamera();
                }
                initSuccess = InitializeRealCamera();
                // 统一使用BeginInvoke异步更新UI
                Dispatcher.BeginInvoke(new Action(() => {
                    _cameraAvailable = initSuccess;
                    _fskCameraEnabled = initSuccess;
                    _cameraInitialized = initSuccess;
                    // Repaint is requested only on success. On failure all three flags go false,
                    // and the next render shows the test image.
                    if(initSuccess)
                        InvalidateVisual();
                }));
            }
            catch (Exception )
            {
                // If an exception escapes before the dispatch, the flags are cleared directly on
                // the calling thread.
                _cameraAvailable = false;
                _fskCameraEnabled = false;
            }
        }

        /// <summary>
        /// 关闭FSK摄像头
        /// </summary>
        private void DisableFSKCamera()
        {
            try
            {
                // Clearing the address makes the next successful bus check treat any device as new
                // and open the camera again.
                _fskCameraEnabled = false;
                _currentDeviceAddress = 0;

                // 清理摄像头
                CleanupRealCamera();

                // 使用Dispatcher确保在UI线程上调用
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // That repaint draws the test image, because _fskCameraEnabled is already
                    // false.
                    InvalidateVisual();
                }));
            }
            catch (Exception )
            {
            }
        }
        #endregion

        #region 摄像头功能
        /// <summary>
        /// 安全绘制摄像头
        /// </summary>
        private void SafeDrawCameraFeed(DrawingContext dc)
        {

            // The live frame is used only when both flags are set and TryDrawRealCamera actually
            // drew. A missing frame, such as right after opening, shows the test image for that
            // render.
            try
            {
                // 优先尝试真实摄像头
                if (_fskCameraEnabled && _cameraAvailable && TryDrawRealCamera(dc))
                    return;

                // 回退到测试图像
                DrawTestCameraImage(dc);
            }
            catch (Exception )
            {
                DrawTestCameraImage(dc); // 最终回退
            }
        }

        /// <summary>
        /// 抓拍，输出JPG文件
        /// </summary>
        public void CaptureFrameToDesktop()
        {
            // Nothing is saved unless the camera worker is running and reads another good frame,
            // because the flag is checked only inside its loop.
            try
            {
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                _captureFolderPath = Path.Combine(desktopPath, "CameraCapture");

                if (!Directory.Exists(_captureFolderPath))
                {
                    Directory.CreateDirectory(_captureFolderPath);
                }
                // The snapshot is only flagged here and a repaint requested; the camera worker
                // thread saves the next frame and resets the flag.
                _shouldCaptureFrame = true;
                this.InvalidateVisual();

            }
            catch (Exception )
            {
            }
        }

        /// <summary>
        /// 捕获当前帧
        /// </summary>
        private void CaptureCurrentFrame()
        {
            try
            {
                // 获取当前帧的副本并释放锁
                Mat frameToSave = null;
                // The frame is cloned under the lock and the lock is released before any file I/O,
                // so the render thread can keep cloning frames while the files are written.
                lock (_frameLock)
                {
                    if (_currentFrame != null && !_currentFrame.Empty())
                    {
                        frameToSave = _currentFrame.Clone();
                    }
                }

                if (frameToSave == null)
                {
                    return;
                }

                // 使用using块确保frameToSave在所有路径下都被正确释放
                using (frameToSave)
                {
                    // 保存帧数据到txt文件
                    SaveFrameDataToTxt(frameToSave);

                    // 保存帧图像作为jpg文件
                    SaveFrameAsJpg(frameToSave);

                    // 保存 BitmapSource 对象
                    SaveBitmapSourceFrame(frameToSave);
                }
            }
            catch (Exception )
            {
            }
        }

        /// <summary>
        /// 保存帧数据到txt文件
        /// </summary>
        private void SaveFrameDataToTxt(Mat frame)
        {
            try
            {
                // Each of the three save methods reads DateTime.Now on its own, so the millisecond
                // stamps of one snapshot's files can differ slightly.
                string fileName = "frame_data_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff") + ".txt";
                string filePath = System.IO.Path.Combine(_captureFolderPath, fileName);

                using (StreamWriter writer = new StreamWriter(filePath, false, System.Text.Encoding.UTF8))
                {
                    // 写入帧信息头部
                    writer.WriteLine($"帧捕获时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
                    writer.WriteLine($"帧尺寸: {frame.Width} x {frame.Height}");
                    writer.WriteLine($"通道数: {frame.Channels()}");
                    writer.WriteLine($"数据类型: {frame.Depth()}");
                    writer.WriteLine($"总字节数: {frame.Total() * frame.ElemSize()}");
                    writer.WriteLine("=".PadRight(50, '='));

                    // 将Mat数据转换为字节数组
                    byte[] pixelBytes = new byte[frame.Total() * frame.ElemSize()];
                    // Copies Total x ElemSize bytes in one block. For example, a 640x480
                    // three-channel 8-bit frame is 307200 x 3 = 921600 bytes.
                    System.Runtime.InteropServices.Marshal.Copy(frame.Data, pixelBytes, 0, pixelBytes.Length);

                    // 写入原始字节数据（前1000字节作为示例）
                    int dataToShow = Math.Min(pixelBytes.Length, 1000);
                    writer.WriteLine($"前{dataToShow}个字节数据:");

                    // Writes 16 bytes per line, each line prefixed with its offset in four hex
                    // digits; byte 16, for example, starts the line "0010: ".
                    for (int i = 0; i < dataToShow; i++)
                    {
                        if (i % 16 == 0)
                        {
                            if (i > 0) writer.WriteLine();
                            writer.Write($"{i:X4}: ");
                        }
                        writer.Write($"{pixelBytes[i]:X2} ");
                    }

                    writer.WriteLine();
                    // The note with the full length is added only when the dump was cut short.
                    if (pixelBytes.Length > dataToShow)
                    {
                        writer.WriteLine($"... (数据被截断，总字节数: {pixelBytes.Length})");
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 保存帧图像为JPG文件
        /// </summary>
        private void SaveFrameAsJpg(Mat frame)
        {
            try
            {
                string fileName = "frame_image_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff") + ".jpg";
                string filePath = System.IO.Path.Combine(_captureFolderPath, fileName);

                // 使用OpenCV直接保存图像数据，JPEG质量95
                Cv2.ImWrite(filePath, frame, new ImageEncodingParam(ImwriteFlags.JpegQuality, 95));

            }
            catch (Exception )
            {

            }
        }

        /// <summary>
        /// 保存 WPF 的 BitmapSource 对象
        /// </summary>
        private void SaveBitmapSourceFrame(Mat frame)
        {
            try
            {
                // 转换 Mat 为 BitmapSource
                BitmapSource bitmapSource = ConvertMatToBitmapSource(frame);
                
                // A frame that is not three-channel converts to null, and no file is written.
                if (bitmapSource == null)
                {
                    return;
                }

                // 生成唯一文件名
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmssfff");
                string filePath = System.IO.Path.Combine(
                    _captureFolderPath,
                    $"frame_bitmap_{timestamp}.jpg"
                );

                // 使用JPEG编码器按配置质量输出444采样
                int quality = GlobalParameters.GetIntParam(GlobalParamType.JpegQuality, 75);
                // Quality comes from the JpegQuality global parameter, with 75 passed as the
                // default, unlike the fixed 95 in SaveFrameAsJpg. The helper receives the
                // converted BitmapSource, not the Mat.
                byte[] jpeg444Data = DGUSUtility.Tools.JpegHelper.ConvertToJpeg444(bitmapSource, quality);                
                File.WriteAllBytes(filePath, jpeg444Data);

            }
            catch (Exception)
            {
  
            }
        }
        /// <summary>
        /// 初始化摄像头系统
        /// </summary>
        private void InitializeCameraSystem()
        {
            // When reached from OnRender, the bus check may open the camera on the render thread;
            // its outcome reaches the flags only later, through the dispatcher.
            try
            {               
                // 总是先创建测试图像作为保底
                CreateTestBitmap();
                // 检查FSK状态
                CheckFSKBusStatus();
            }
            catch (Exception )
            {
                _cameraAvailable = false;
            }
        }

        /// <summary>
        /// 初始化真实摄像头
        /// </summary>
        private bool InitializeRealCamera()
        {
            try
            {
                // Any previous capture and worker are released first, so the old worker is stopped
                // before a new one starts.
                CleanupRealCamera();

                // 尝试不同的摄像头索引
                for (int index = 0; index <= 2; index++)
                {
                    try
                    {
                        // Tries device indices 0, 1 and 2 in order and keeps the first that opens;
                        // an index that fails is released before the next one is tried.
                        _cameraCapture = new VideoCapture(index, VideoCaptureAPIs.ANY);
                        if (_cameraCapture.IsOpened())
                        {

                         // 设置摄像头参数
                            ConfigureCameraParameters();

                            // The frame holder exists before the worker starts. The 200 ms sleep
                            // blocks the calling thread, which is the render thread when this is
                            // reached from OnRender.
                            _currentFrame = new Mat();
                            // 等待摄像头预热
                            Thread.Sleep(200);

                            // CleanupRealCamera just set the stop flag, so it must be reset here
                            // or the new worker would exit on its first check.
                            _shouldStopCamera = false;
                            // As a background thread, the worker does not keep the process alive
                            // on exit.
                            _cameraThread = new Thread(CameraWorkerThread)
                            {
                                IsBackground = true,
                                Name = "CameraWorker"
                            };
                            _cameraThread.Start();

                            return true;
                        }
                        else
                        {
                            CleanupRealCamera();
                        }
                    }
                    catch (Exception )
                    {
                        CleanupRealCamera();
                    }
                }

                // None of the three indices opened, so the caller leaves the camera flags false.
                return false;
            }
            catch (Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// 配置摄像头参数
        /// </summary>
        private void ConfigureCameraParameters()
        {
            try
            {
                if (_cameraCapture == null) return;

                // Requests the device block's resolution, falling back to 640 or 480 for each
                // side. The driver may choose another size, and drawing always uses the frame's
                // own size.
                int width = _cameraWidth > 0 ? _cameraWidth : 640;
                int height = _cameraHeight > 0 ? _cameraHeight : 480;

                // 设置分辨率
                _cameraCapture.Set(VideoCaptureProperties.FrameWidth, width);
                _cameraCapture.Set(VideoCaptureProperties.FrameHeight, height);

                // 设置自动曝光和自动白平衡
                try
                {
                    // Auto exposure and white balance have their own try, so a failure there does
                    // not affect the resolution already set.
                    _cameraCapture.Set(VideoCaptureProperties.AutoExposure, 1);
                    _cameraCapture.Set(VideoCaptureProperties.AutoWB, 1);
                }
                catch
                {
                }
            }
            catch (Exception )
            {
            }
        }

        /// <summary>
        /// 摄像头工作线程
        /// </summary>
        private void CameraWorkerThread()
        {
            // Counts consecutive failures only: a good frame resets it to 0, and five failures in
            // a row end the loop, after which _currentFrame keeps the last good frame.
            int errorCount = 0;

            // The loop also stops when the stop flag is set or the capture is closed or cleared.
            while (!_shouldStopCamera && _cameraCapture != null && _cameraCapture.IsOpened())
            {
                try
                {
                    using (Mat frame = new Mat())
                    {
                        bool readSuccess = _cameraCapture.Read(frame);

                        if (readSuccess && !frame.Empty())
                        {
                            errorCount = 0;

                            // 应用镜像（如果启用）
                            if (_mirrorEnabled)
                            {
                                // Flipping about the vertical axis mirrors left to right in place,
                                // before the frame is shared.
                                Cv2.Flip(frame, frame, FlipMode.Y);
                            }

                            lock (_frameLock)
                            {
                                // A clone is stored because frame is disposed when its using block
                                // ends; the old frame is disposed under the same lock so no reader
                                // can be using it.
                                _currentFrame?.Dispose();
                                _currentFrame = frame.Clone();
                            }                       

                            // The snapshot is taken after the new frame is stored, so it saves
                            // exactly this frame. The save runs on this thread and delays the next
                            // read.
                            if (_shouldCaptureFrame)
                            {
                                _shouldCaptureFrame = false;
                                CaptureCurrentFrame();
                            }

                            // 异步渲染请求
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                // One repaint is queued per good frame, so the screen refresh
                                // follows this loop's read rate.
                                this.InvalidateVisual();
                            }));
                        }
                        else
                        {
                            errorCount++;
                            if (errorCount >= 5)
                            {
                                break;
                            }
                        }
                    }
                    // The 50 ms pause after every read, good or bad, limits the loop to about 20
                    // reads per second plus the read time.
                    Thread.Sleep(50);
                }
                catch (Exception)
                {
                    errorCount++;
                    if (errorCount >= 5)
                    {
                        break;
                    }
                    // After an exception the pause is 100 ms instead.
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// 绘制真实摄像头
        /// </summary>
        private bool TryDrawRealCamera(DrawingContext dc)
        {
            // Returns false, and so lets the caller draw the test image, when the capture is
            // closed, no frame has arrived yet or the conversion fails.
            if (!_cameraAvailable || _cameraCapture == null || !_cameraCapture.IsOpened())
                return false;

            try
            {
                Mat frame = null;
                lock (_frameLock)
                {
                    if (_currentFrame != null && !_currentFrame.Empty())
                    {
                        // Cloning under the lock lets the worker replace _currentFrame while this
                        // copy is converted and drawn.
                        frame = _currentFrame.Clone();
                    }
                }

                if (frame == null)
                {
                    return false;
                }

                using (frame)
                {
                    BitmapSource bitmap = ConvertMatToBitmapSource(frame);
                    if (bitmap != null)
                    {
                        // Fit-inside scaling: the smaller ratio keeps the aspect ratio and the
                        // image is centred. For example, a 640x480 frame in a 400x400 widget gives
                        // scale 0.625, a size of 400x300 and y = 50.
                        double scaleX = this.Geometry.Width / bitmap.PixelWidth;
                        double scaleY = this.Geometry.Height / bitmap.PixelHeight;
                        double scale = Math.Min(scaleX, scaleY);

                        double scaledWidth = bitmap.PixelWidth * scale;
                        double scaledHeight = bitmap.PixelHeight * scale;
                        double x = (this.Geometry.Width - scaledWidth) / 2;
                        double y = (this.Geometry.Height - scaledHeight) / 2;

                        Rect destRect = new Rect(x, y, scaledWidth, scaledHeight);
                        dc.DrawImage(bitmap, destRect);
                        DrawCameraWatermark(dc, "FSK摄像头");

                        return true;
                    }
                }
            }
            catch (Exception )
            {
            }
            return false;
        }

        /// <summary>
        /// 重新初始化摄像头
        /// </summary>
        private void ReinitializeCamera()
        {
            // Clearing both flags makes the next FSK-mode render run InitializeCameraSystem again
            // and stops TryDrawRealCamera from drawing in the meantime.
            _cameraAvailable = false;
            _cameraInitialized = false;
            this.InvalidateVisual();
        }

        /// <summary>
        /// 检查摄像头健康状态
        /// </summary>
        private bool CheckCameraHealth()
        {
            try
            {
                // Reads one frame directly from the capture. It returns true only for a
                // successful, non-empty read, and false when there is no open capture.
                if (_cameraCapture == null || !_cameraCapture.IsOpened())
                    return false;
                using (Mat testFrame = new Mat())
                {
                    bool canRead = _cameraCapture.Read(testFrame) && !testFrame.Empty();
                    return canRead;
                }
            }
            catch (Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// 转换Mat并支持修改pixels数据为BitmapSource
        /// </summary>
        private BitmapSource ConvertMatToBitmapSource(Mat mat)
        {
            try
            {
                // Empty or zero-sized input gives null.
                if (mat.Empty() || mat.Width == 0 || mat.Height == 0)
                {
                    return null;
                }

                // Only three-channel Mats are converted. They go into a tightly packed Bgr24
                // buffer of Width x 3 bytes per row, which matches OpenCV's BGR byte order; other
                // channel counts fall through to null.
                if (mat.Channels() == 3)
                {
                    byte[] pixels = new byte[mat.Width * mat.Height * 3];

                    // A continuous Mat has no padding between rows, so one block copy fills the
                    // buffer; a width of 640, for example, gives rows of 1920 bytes.
                    if (mat.IsContinuous())
                    {
                        System.Runtime.InteropServices.Marshal.Copy(mat.Data, pixels, 0, pixels.Length);
                    }
                    else
                    {
                        // Otherwise each row is copied from its Step offset, skipping row padding.
                        // Rows whose offsets fail the range checks stay zero.
                        for (int y = 0; y < mat.Height; y++)
                        {
                            long rowOffset = y * mat.Step();
                            if (rowOffset >= 0 && rowOffset <= int.MaxValue)
                            {
                                IntPtr rowPtr = IntPtr.Add(mat.Data, (int)rowOffset);
                                int destOffset = y * mat.Width * 3;
                                if (destOffset >= 0 && destOffset + mat.Width * 3 <= pixels.Length)
                                {
                                    System.Runtime.InteropServices.Marshal.Copy(rowPtr, pixels, destOffset, mat.Width * 3);
                                }
                            }
                        }
                    }
                    return BitmapSource.Create(mat.Width, mat.Height, 96, 96, PixelFormats.Bgr24, null, pixels, mat.Width * 3);
                }
            }
            catch (Exception )
            {
            }
            return null;
        }


        /// <summary>
        /// 清理真实摄像头
        /// </summary>
        private void CleanupRealCamera()
        {
            try
            {
                // The stop flag is set first so the worker leaves its loop at its next check. The
                // join waits up to 2000 ms before Abort is called.
                _shouldStopCamera = true;

                if (_cameraThread != null && _cameraThread.IsAlive)
                {
                    if (!_cameraThread.Join(2000))
                    {       
                        _cameraThread.Abort();
                    }
                    _cameraThread = null;
                }

                // Disposing under the lock ensures the frame cannot be disposed while
                // TryDrawRealCamera or CaptureCurrentFrame is cloning it.
                lock (_frameLock)
                {
                    _currentFrame?.Dispose();
                    _currentFrame = null;
                }

                // The capture is released only after the worker has been waited for, so the worker
                // is not reading from a released device.
                _cameraCapture?.Release();
                _cameraCapture?.Dispose();
                _cameraCapture = null;
            }
            catch (Exception )
            {
            }
        }

        /// <summary>
        /// 创建测试位图（带更彩色的彩虹渐变）
        /// </summary>
        private void CreateTestBitmap()
        {
            try
            {
                // Builds a 320x240 image with three bytes per pixel. At the centre, x=160 and
                // y=120, all three bytes come out as 127 (160*255/320, 120*255/240 and
                // 280*255/560).
                int width = 320;
                int height = 240;

                // 每像素3字节
                int stride = width * 3;
                byte[] pixels = new byte[height * stride];

                // 创建彩虹渐变
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        // 计算像素位置
                        int index = y * stride + x * 3;

                        // 创建彩虹渐变
                        pixels[index] = (byte)((x * 255) / width);          // B 颜色
                        pixels[index + 1] = (byte)((y * 255) / height);      // G 颜色
                        pixels[index + 2] = (byte)((x + y) * 255 / (width + height)); // R 颜色
                    }
                }

                // 添加文字
                AddTextToPixels(pixels, width, height, stride, "摄像头测试", 10, 10);
                // The clock text is burned in once here, so the test image keeps its creation
                // time; DrawCameraWatermark adds a live time on top.
                AddTextToPixels(pixels, width, height, stride, DateTime.Now.ToString("HH:mm:ss"), 10, 30);

                // 创建BitmapSource
                _testBitmap = BitmapSource.Create(
                    width, height, 96, 96,
                    PixelFormats.Rgb24,
                    null,
                    pixels,
                    stride);

                // Freezing makes the bitmap immutable and usable from any thread.
                if (_testBitmap != null)
                {
                    _testBitmap.Freeze();
                }
            }
            catch (Exception )
            {
            }
        }

        /// <summary>
        /// 添加文字到像素数组
        /// </summary>
        private void AddTextToPixels(byte[] pixels, int width, int height, int stride, string text, int x, int y)
        {
            try
            {
                for (int i = 0; i < text.Length; i++)
                {
                    // Every character becomes the same 4x10 white block inside an 8x16 cell,
                    // whatever the character. For example, "HH:mm:ss" at x=10 gives eight blocks
                    // starting at x=12, 20, 28 and so on. Drawing stops at the first cell that
                    // would start within 8 pixels of the right edge.
                    if (x + (i * 8) >= width - 8) break;

                    // 简单字体模拟
                    for (int charY = 0; charY < 16; charY++)
                    {
                        if (y + charY >= height) break;

                        for (int charX = 0; charX < 8; charX++)
                        {
                            if (x + (i * 8) + charX >= width) break;

                            // 简单的字体图案（实心矩形）
                            if (charX > 1 && charX < 6 && charY > 2 && charY < 13)
                            {
                                int pos = (y + charY) * stride + ((x + (i * 8) + charX) * 3);
                                // This check protects the last bytes of the buffer on the bottom
                                // rows.
                                if (pos + 2 < pixels.Length)
                                {
                                    pixels[pos] = 255;     // B
                                    pixels[pos + 1] = 255; // G
                                    pixels[pos + 2] = 255; // R
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception )
            {
            }
        }

        /// <summary>
        /// 绘制测试摄像头图像
        /// </summary>
        private void DrawTestCameraImage(DrawingContext dc)
        {
            // With no test bitmap, only the default mask painted by OnRender remains.
            if (_testBitmap == null)
            {
                return; // 如果这里还为null，说明创建也失败了
            }

            try
            {
                // 计算缩放和居中
                double scaleX = Geometry.Width / _testBitmap.PixelWidth;
                double scaleY = Geometry.Height / _testBitmap.PixelHeight;
                double scale = Math.Min(scaleX, scaleY);

                double scaledWidth = _testBitmap.PixelWidth * scale;
                double scaledHeight = _testBitmap.PixelHeight * scale;
                double x = (Geometry.Width - scaledWidth) / 2;
                double y = (Geometry.Height - scaledHeight) / 2;

                Rect destRect = new Rect(x, y, scaledWidth, scaledHeight);
                dc.DrawImage(_testBitmap, destRect);
                DrawCameraWatermark(dc, "模拟摄像头");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 在摄像头画面上绘制当前帧处理水印信息
        /// </summary>
        private void DrawCameraWatermark(DrawingContext dc, string watermark)
        {
            // 显示当前帧处理信息（不覆盖普通图标）
            FormattedText feedStatus = new FormattedText(
                $"{watermark} {DateTime.Now.ToString("HH:mm:ss")}",
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface("Arial"),
                10, Brushes.Yellow,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);

            // Draws yellow 10-unit Arial text at (5,5): the label plus the current time, which
            // updates on every repaint. PixelsPerDip is taken from this visual's DPI.
            dc.DrawText(feedStatus, new Point(5, 5));
        }
        #endregion

        #region JPEG显示功能
        /// <summary>
        /// 绘制JPEG图标
        /// </summary>
        private void DrawJPEGIcon(DrawingContext dc)
        {
            // 第一次初始化
            if (!_isInitialized)
            {
                // The first JPEG-mode render reads and decodes the VP data once; later changes
                // arrive through OnAddressValueChanged, not here.
                InitializePreview();
                _isInitialized = true;
            }

            // 数据无效时不显示
            if (!_dataValid)
            {
                // An invalid header hides the image even when an older decoded image is still
                // held.
                return;
            }

            // 没有图像时不显示
            if (_jpegImage == null)
            {
                return;
            }

            try
            {
                // The image is drawn at its own pixel size from the top-left corner, without
                // scaling to the widget, so the OnRender clip cuts off anything beyond the bounds.
                Rect iconRect = new Rect(0, 0, _jpegImage.PixelWidth, _jpegImage.PixelHeight);
                dc.DrawImage(_jpegImage, iconRect);
            }
            catch (Exception )
            {
            }
        }

        /// <summary>
        /// 应用图像效果（亮度和透明度），按照规范书实现
        /// </summary>
        private BitmapSource ApplyImageEffects(BitmapSource source)
        {
            // Brightness runs first and transparency second, each on the previous result.
            // ICON_Gamma 0xFF means no brightness change, and transparency applies only when
            // Display_Mode is 0. On an exception, the last intermediate result is returned.
            try
            {
                // 应用亮度调整
                if (Attr.Extends.ICON_Gamma != 0xff)
                {
                    source = ApplyBrightness(source, (byte)Attr.Extends.ICON_Gamma);
                }

                // 应用透明度 - 按照规范书描述实现
                if (Attr.Extends.Display_Mode == 0)//从Filter_Set读取透明色滤镜
                {
                    source = ApplyTransparency(source, (byte)Attr.Extends.Filter_Set);
                }

                return source;
            }
            catch (Exception )
            {
                return source;
            }
        }

        /// <summary>
        /// 应用亮度调整
        /// </summary>
        private BitmapSource ApplyBrightness(BitmapSource source, byte brightness)
        {
            try
            {
                // Converting to Pbgra32 makes every pixel 4 bytes in B, G, R, A order, which the
                // stride and the loop's step of 4 rely on.
                FormatConvertedBitmap converter = new FormatConvertedBitmap();
                converter.BeginInit();
                converter.Source = source;
                converter.DestinationFormat = PixelFormats.Pbgra32;
                converter.EndInit();

                int stride = converter.PixelWidth * (converter.Format.BitsPerPixel / 8);
                byte[] pixels = new byte[converter.PixelHeight * stride];
                converter.CopyPixels(pixels, stride, 0);

                // Each colour byte is multiplied by brightness/255. A value of 128 gives about
                // 0.502, so a byte of 200 becomes 100 after truncation, while 255 leaves the image
                // unchanged.
                float factor = brightness / 255f;

                // 应用亮度调整 - 修改RGB通道
                for (int i = 0; i < pixels.Length; i += 4)
                {
                    pixels[i] = (byte)(pixels[i] * factor);     // B
                    pixels[i + 1] = (byte)(pixels[i + 1] * factor); // G
                    pixels[i + 2] = (byte)(pixels[i + 2] * factor); // R
                               // Alpha通道(pixels[i + 3])保持不变
                }

                // 创建新的BitmapSource
                BitmapSource result = BitmapSource.Create(
                    converter.PixelWidth,
                    converter.PixelHeight,
                    converter.DpiX,
                    converter.DpiY,
                    PixelFormats.Pbgra32,
                    null,
                    pixels,
                    stride);

                // The frozen result can be drawn from any thread.
                result.Freeze();
                return result;
            }
            catch (Exception )
            {
                return source;
            }
        }

        /// <summary>
        /// 应用透明度效果（实现规范书描述的透明效果）
        /// </summary>
        private BitmapSource ApplyTransparency(BitmapSource source, byte filterStrength)
        {
            try
            {
                FormatConvertedBitmap converter = new FormatConvertedBitmap();
                converter.BeginInit();
                converter.Source = source;
                converter.DestinationFormat = PixelFormats.Pbgra32;
                converter.EndInit();

                int stride = converter.PixelWidth * (converter.Format.BitsPerPixel / 8);
                byte[] pixels = new byte[converter.PixelHeight * stride];
                converter.CopyPixels(pixels, stride, 0);

                // 根据滤镜强度计算透明度
                // 透明色滤镜强度(0-63)
                float alphaFactor = filterStrength / 63.0f;

                // 实现透明色滤镜效果 - 将特定颜色（如白色）设置为透明
                for (int i = 0; i < pixels.Length; i += 4)
                {
                    // A pixel matches when every channel exceeds 200, or when red differs from
                    // green and green differs from blue by less than 10 each, so dark greys and
                    // black also match. Every other pixel is set to alpha 255.
                    byte blue = pixels[i];     // B
                    byte green = pixels[i + 1]; // G
                    byte red = pixels[i + 2];   // R

                    // 检测是否为需要设为透明的颜色（接近白色或灰色）
                    if ((red > 200 && green > 200 && blue > 200) ||
                        (Math.Abs(red - green) < 10 && Math.Abs(green - blue) < 10))
                    {
                        // 将检测到的颜色设为高度透明
                        byte newAlpha = (byte)(255 * (1 - alphaFactor));
                        // With filter strength 32, alphaFactor is 32/63 ≈ 0.508, so matching
                        // pixels get alpha (byte)(255 x 0.492) = 125. Strength 0 keeps them at
                        // 255, and 63 gives 0.
                        pixels[i + 3] = newAlpha;
                    }
                    else
                    {
                        // 不透明
                        pixels[i + 3] = 255;
                    }
                }

                // 创建新的BitmapSource
                BitmapSource result = BitmapSource.Create(
                    converter.PixelWidth,
                    converter.PixelHeight,
                    converter.DpiX,
                    converter.DpiY,
                    PixelFormats.Pbgra32,
                    null,
                    pixels,
                    stride);

                result.Freeze();
                return result;
            }
            catch (Exception )
            {
                return source;
            }
        }

        /// <summary>
        /// 初始化预览
        /// </summary>
        private void InitializePreview()
        {
            // Validity is checked first because LoadJPEGFromVP returns at once unless _dataValid
            // is set.
            CheckDataValidity();
            LoadJPEGFromVP();
        }

        /// <summary>
        /// 检查数据有效性
        /// </summary>
        private void CheckDataValidity()
        {
            // The data is valid only when the first two bytes at VP, read big-endian, equal
            // 0x5AA5. A missing controller, a short read or an exception marks the data invalid.
            if (AddressController == null)
            {
                _dataValid = false;
                return;
            }

            try
            {
                byte[] headerBytes = AddressController.ReadArray(Attr.Extends.VP, 2);
                if (headerBytes != null && headerBytes.Length >= 2)
                {
                    ushort header = (ushort)((headerBytes[0] << 8) | headerBytes[1]);
                    _dataValid = (header == 0x5AA5);
                }
                else
                {
                    _dataValid = false;
                }
            }
            catch (Exception )
            {
                _dataValid = false;
            }
        }

        /// <summary>
        /// 从VP地址加载JPEG数据
        /// </summary>
        private void LoadJPEGFromVP()
        {
            if (!_dataValid || AddressController == null)
            {
                return;
            }

            try
            {
                byte[] lenBytes = AddressController.ReadArray((ushort)(Attr.Extends.VP + 1), 2);
                if (lenBytes == null || lenBytes.Length < 2)
                {
                    return;
                }

                // The length read at VP+1 counts 16-bit words, so 0x0400 words means 2048 bytes.
                // Zero, or more than 100000 bytes (over 50000 words), is rejected and the old
                // image is kept.
                int wordCount = (ushort)((lenBytes[0] << 8) | lenBytes[1]);
                int jpegDataLength = wordCount * 2;

                if (jpegDataLength <= 0 || jpegDataLength > 100000)
                {
                    return;
                }

                // The data begins at VP+2, right after the header word and the length word.
                ushort dataStartAddr = (ushort)(Attr.Extends.VP + 2);
                int  expectedLength = jpegDataLength;

                byte[] jpegData = AddressController.ReadArray(dataStartAddr, expectedLength);

                // A short read leaves the previous image in place.
                if (jpegData == null || jpegData.Length < expectedLength)
                {
                    DiagnoseReadProblem(dataStartAddr, expectedLength);
                    return;
                }

                // ARGB格式时反转字节序
                if (Attr.Extends.JPEG_Format == 1) // 0为RGBA格式     1为ARGB格式 
                {
                    // Reversal happens before the header check in DecodeJPEGImage, so with
                    // JPEG_Format 1 the stored bytes must be in reversed 4-byte groups to decode.
                    jpegData = ReverseJPEGData(jpegData);
                }

                // Keeps the bytes exactly as handed to the decoder, after any reversal, even if
                // decoding then fails.
                _jpegData = jpegData;
                // 解码JPEG到图像
                DecodeJPEGImage(jpegData);
            }
            catch (Exception )
            {
            }
        }

        /// <summary>
        /// 诊断读取问题
        /// </summary>
        private void DiagnoseReadProblem(ushort startAddr, int expectedLength)
        {
            try
            {
                byte[] testBytes = AddressController.ReadArray(startAddr, 4);
                if (testBytes != null)
                {
                    int length = testBytes.Length;
                }
            }
            catch (Exception )
            {
            }
        }

        /// <summary>
        /// 反转JPEG数据字节序
        /// </summary>
        private byte[] ReverseJPEGData(byte[] data)
        {
            try
            {
                // Reverses each full 4-byte group and copies a tail of 1 to 3 bytes unchanged. For
                // example, 01 02 03 04 05 06 becomes 04 03 02 01 05 06.
                byte[] reversed = new byte[data.Length];
                for (int i = 0; i < data.Length; i += 4)
                {
                    // 确保有足够的数据进行完整的4字节交换
                    if (i + 3 < data.Length)
                    {
                        reversed[i] = data[i + 3];     // 原第4字节 -> 第1字节
                        reversed[i + 1] = data[i + 2]; // 原第3字节 -> 第2字节  
                        reversed[i + 2] = data[i + 1]; // 原第2字节 -> 第3字节
                        reversed[i + 3] = data[i];     // 原第1字节 -> 第4字节
                    }
                    else
                    {
                        // 对于不足4字节的剩余数据，直接复制
                        for (int j = i; j < data.Length; j++)
                        {
                            reversed[j] = data[j];
                        }
                        break;
                    }
                }
                return reversed;
            }
            catch (Exception )
            {
                return data; // 出错时返回原数据
            }
        }

        /// <summary>
        /// 解码JPEG数据
        /// </summary>
        private void DecodeJPEGImage(byte[] jpegData)
        {
            try
            {
                // The data needs at least 4 bytes beginning FF D8 FF, the JPEG start-of-image
                // marker followed by another marker; anything else leaves _jpegImage unchanged.
                if (jpegData == null || jpegData.Length < 4)
                {
                    return;
                }

                // 检查JPEG文件头
                if (!(jpegData[0] == 0xFF && jpegData[1] == 0xD8 && jpegData[2] == 0xFF))
                {
                    return;
                }

                using (MemoryStream ms = new MemoryStream(jpegData))
                {
                    BitmapImage bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad decodes the whole stream during EndInit, so the using block can
                    // dispose the MemoryStream; Freeze lets the image be drawn from any thread.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = ms;
                    bitmap.EndInit();
                    bitmap.Freeze();

                    _jpegImage = bitmap;
                }
            }
            catch (Exception )
            {
            }
        }

        /// <summary>
        /// 响应寄存器变化
        /// </summary>
        public override void OnAddressValueChanged(DeviceAddressEventArgs eventArgs)
        {
            // 0x100 to 0x2FF covers the bus header and all 31 device blocks, the last of which
            // ends at 0x2FF. The bus is re-read only after a render has set up the camera system.
            // The two checks are independent, so one change can update both paths.
            ushort changedAddress = (ushort)eventArgs.Address;

            // 处理FSK摄像头模式
            if (IsFSKCameraMode() && changedAddress >= 0x100 && changedAddress <= 0x2FF && _cameraInitialized)
            {
                // FSK总线地址范围
                CheckFSKBusStatus();
            }

            // 处理JPEG模式
            if (IsAddressInRange(changedAddress, Attr.Extends.VP, CalculateAddrLen()))
            {
                // Any change inside the VP range re-reads validity and data and then repaints,
                // even in camera mode, where the image is not drawn.
                CheckDataValidity();
                LoadJPEGFromVP();
                this.InvalidateVisual();
            }
        }

        /// <summary>
        /// 检查地址是否在指定范围内
        /// </summary>
        private bool IsAddressInRange(ushort address, ushort startAddress, int length)
        {
            // The range is half-open and the sum is computed as int, so it does not wrap at 65536.
            // For example, VP 0x1000 with length 30720 covers 0x1000 to 0x87FF.
            return address >= startAddress && address < startAddress + length;
        }
        #endregion

        #region DGUS序列化接口
        public override int DrawBackground(DrawingContext dc)
        {
            return 0;
        }

        public override int CalculateAddrLen()
        {
            // 30 x 16 x 64 = 30720, the span OnAddressValueChanged watches for VP data.
            return 30 * 16 * 64; // 最大长度检查
        }

        public override int Generate(int pageId, FileBuildTools buildTools)
        {
            // Fills one display-variable record. The description holds the geometry as four 16-bit
            // values at offsets 0, 2, 4 and 6, then ICON_Gamma, Display_Mode and Filter_Set at
            // offsets 8 to 10, and a status byte at offset 11.
            DisplayVariableInfo varinfo = new DisplayVariableInfo();
            varinfo.PageId = (ushort)pageId;
            varinfo.Mode = (byte)VPMode.RW_REGISTER;
            varinfo.Type = 0x08;
            varinfo.SP = Attr.Extends.SP;
            varinfo.LenDsc = 7;
            varinfo.VP = Attr.Extends.VP;

            ByteArrayHelper.WriteUInt16(ref varinfo.Description, 0, (ushort)Geometry.X);
            ByteArrayHelper.WriteUInt16(ref varinfo.Description, 2, (ushort)Geometry.Y);
            ByteArrayHelper.WriteUInt16(ref varinfo.Description, 4, (ushort)Geometry.Width);
            ByteArrayHelper.WriteUInt16(ref varinfo.Description, 6, (ushort)Geometry.Height);
            ByteArrayHelper.WriteByte(ref varinfo.Description, 8, (byte)Attr.Extends.ICON_Gamma);
            ByteArrayHelper.WriteByte(ref varinfo.Description, 9, (byte)Attr.Extends.Display_Mode);
            ByteArrayHelper.WriteByte(ref varinfo.Description, 10, (byte)Attr.Extends.Filter_Set);

            // Bit 7 flags JPEG_Format 1, and the low four bits carry VP_Page. For example, format
            // 1 with VP_Page 3 gives 0x83; higher VP_Page bits are dropped.
            byte statusByte = 0;
            if (Attr.Extends.JPEG_Format == 1) statusByte |= 0x80;
            statusByte |= (byte)(Attr.Extends.VP_Page & 0x0F);
            ByteArrayHelper.WriteByte(ref varinfo.Description, 11, statusByte);

            buildTools.DisplayVariableBuilder.Add(varinfo);
            return 0;
        }
        #endregion

        public static readonly string s_widname = "IconOverlay";

        /// <summary>
        /// Makes DrawJPEGIcon run InitializePreview only on its first call.
        /// </summary>
        private bool _isInitialized = false;
        /// <summary>
        /// Rewritten by every CheckDataValidity call; it gates both loading and drawing.
        /// </summary>
        private bool _dataValid = false;
        /// <summary>
        /// Holds the last bytes read and handed to DecodeJPEGImage.
        /// </summary>
        private byte[] _jpegData;
    }
}
