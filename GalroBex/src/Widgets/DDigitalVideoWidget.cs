/*
 * Plays a configured video in preview mode and, when the project is built, converts the same
 * source into an .icl video file and a .wae audio file plus a display-variable descriptor. In
 * preview, the first render lazily creates a MediaPlayer and two timers. Writes to VP are read as
 * a four-byte command that stops, pauses, resumes or starts playback, and the player reports its
 * status at VP+2, its total duration at VP+4 and its position at VP+5. Outside preview, only a
 * black placeholder rectangle is drawn. Generate names its output files by MD5 hashes of the
 * settings that affect them, so an existing file is reused until one of those settings changes.
 */
using System;
using VeldeZa.Tools;
using DGUSUtility.Common;
using DGUSUtility.Tools;
using GalroBex.Attribute;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Media;
using VeldeZa;
using System.IO;
using System.Windows.Threading;

namespace GalroBex.Widgets
{
    /// <summary>
    /// 数字视频小部件
    /// 用于显示视频或图片序列
    /// </summary>
    public class DDigitalVideoWidget : DWidget
    {
        /// <summary>
        /// Holds the four bytes last read at VP: byte 0 gates the command, byte 1 selects it, and
        /// bytes 2 and 3 hold a big-endian start time in seconds.
        /// </summary>
        byte[]? _vpValues = new byte[4];

        public static readonly string s_widname = "DigitalVideo";

        /// <summary>
        /// 属性
        /// </summary>
        private DDigitalVideoWidgetAttr Attr;

        // 视频播放器相关
        private MediaPlayer? _mediaPlayer;
        /// <summary>
        /// _isPlaying is set only by the start command and cleared on stop or end of media;
        /// _isPaused only toggles the pause command. _isInit makes sure the player and timers are
        /// created once.
        /// </summary>
        private bool _isPlaying = false;
        private bool _isPaused = false;
        private bool _isInit = false;
        /// <summary>
        /// _positionTimer repaints every 100 ms during playback, and _statusTimer writes the
        /// position to VP+5 every 500 ms; both exist only after InitializePreview.
        /// </summary>
        private DispatcherTimer? _positionTimer;
        private DispatcherTimer? _statusTimer;
        /// <summary>
        /// Total length in seconds, set once the media has opened.
        /// </summary>
        private double _videoDuration = 0;


        /// <summary>
        /// 构造
        /// </summary>
        public static DWidget? Create(String type, JObject jsonObject)
        {
            // Returns null when attribute parsing fails, so callers must handle a missing widget.
            DDigitalVideoWidget widget = new(type, jsonObject);
            if (widget.Initial() != 0)
            {
                return null;
            }
            return widget;
        }

        public DDigitalVideoWidget(String type, JObject jsonObj)
            : base(type, jsonObj)
        {
            this.Classification = DWidgetClassification.Display;
        }

        /// <summary>
        /// 初始化数字视频小部件
        /// </summary>
        public override int Initial()
        {
            try
            {
                // Any exception during parsing or base initialisation is turned into -1.
                this.Attr = JsonConvert.DeserializeObject<DDigitalVideoWidgetAttr>(this.JsonObject.ToString());
                base.Initial(this.Attr.Base, string.Empty);
                return 0;
            }
            catch (Exception ex)
            {
                return -1;
            }
        }

        /// <summary>
        /// The player is not created in the constructor but on the first preview render, so widgets
        /// rendered outside preview never open media.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            // 预览模式，绘制视频画面
            if (GlobalParameters.GetIntParam(GlobalParamType.AppMode, 0) == (Int32)AppModeType.Preview)
            {
                // 首次渲染时初始化视频播放器
                if (!this._isInit)
                {
                    this.InitializePreview();
                }

                if (this._isPlaying && this._mediaPlayer != null)
                {
                    // A fresh VisualBrush over the player's video is built on each render and
                    // stretched into the widget rectangle; the early return skips DrawDefaultMask
                    // while video is showing.
                    var videoVisual = new VisualBrush(new VideoVisual(_mediaPlayer))
                    {
                        Stretch=Stretch.Uniform
                    };
                    dc.DrawRectangle(videoVisual, null, new Rect(0, 0, this.Geometry.Width, this.Geometry.Height));
                    return;
                }
            } else {
                // 绘制边框
                Rect rect;
                // The 0.5 offset and the width minus 1 put a one-pixel border on pixel centres
                // inside the bounds. For file type not 0, the configured image size is used, at
                // least 1; for example, Image_Xr 320 gives width 319.
                if (this.Attr.Extends.FileType != 0)
                {
                    rect = new Rect(0.5, 0.5, Math.Max(this.Attr.Extends.Image_Xr - 1, 1), Math.Max(this.Attr.Extends.Image_Yr - 1, 1));
                } else {
                    rect = new Rect(0.5, 0.5, this.Geometry.Width - 1, this.Geometry.Height - 1);
                }
                
                Pen pen = new Pen(new SolidColorBrush(Color.FromRgb(0, 0, 0)), 1);
                SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(255, 0x00, 0x00, 0x00));
                dc.DrawRectangle(brush, pen, rect);
                DrawDefaultMask(dc);
            }
        }

        /// <summary>
        /// 初始化预览环境 - 延迟到首次渲染时
        /// </summary>
        private void InitializePreview()
        {
            // The repeat guard also covers direct calls, although OnRender already checks _isInit.
            if (this._isInit)
            {
                return;
            }

            // The flag is set before any work, so a failure to open the file still leaves
            // initialisation marked as done and it is not attempted again.
            this._isInit = true;

            // 初始化媒体播放器
            this._mediaPlayer = new MediaPlayer();
            // MediaPlayer.Open is asynchronous, so the duration becomes known only when
            // MediaOpened fires.
            this._mediaPlayer.MediaOpened += this.OnMediaOpened;
            this._mediaPlayer.MediaEnded += this.OnMediaEnded;

            // 初始化定时器
            this._positionTimer = new DispatcherTimer();
            // Creating a timer does not start it; ProcessControlCommands starts the timers when
            // playback begins.
            this._positionTimer.Interval = TimeSpan.FromMilliseconds(100);
            this._positionTimer.Tick += this.OnPositionTimerTick;

            // 初始化状态定时器
            this._statusTimer = new DispatcherTimer();
            this._statusTimer.Interval = TimeSpan.FromMilliseconds(500);
            this._statusTimer.Tick += this.OnStatusTimerTick;

            // 尝试打开预览文件
            if (!string.IsNullOrEmpty(Attr.Extends.File_Path) && System.IO.File.Exists(Attr.Extends.File_Path))
            {
                try
                {
                    // Errors while opening are swallowed; the player then has no duration, and the
                    // start command does nothing.
                    this._mediaPlayer.Open(new Uri(Attr.Extends.File_Path));
                }
                catch (Exception ex)
                {
                    // 预览文件打开失败，忽略错误
                }
            }
        }

        /// <summary>
        /// 状态定时器回调 - 更新当前播放位置
        /// </summary>
        private void OnStatusTimerTick(object sender, EventArgs e)
        {
            // Position is written only while playing, so pausing, which stops this timer, freezes
            // the last reported value.
            if (this._mediaPlayer != null && this._isPlaying)
            {
                this.UpdateCurrentPosition();
            }
        }

        /// <summary>
        /// 更新当前播放进度
        /// </summary>
        private void UpdateCurrentPosition()
        {
            try
            {
                // Whole seconds are truncated to 16 bits and reversed on little-endian hosts so
                // the high byte comes first; for example, 75.6 s becomes 75 and is written as 00
                // 4B.
                byte[] posData = BitConverter.GetBytes((ushort)this._mediaPlayer.Position.TotalSeconds);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(posData);
                }
                AddressController.WriteArray(this.Attr.Extends.VP + 5, ref posData); // VP+5: 当前播放进度
            }
            catch (Exception ex)
            {
                // 更新播放进度失败，忽略错误
            }
        }

        /// <summary>
        /// 更新播放状态到VP地址
        /// </summary>
        private void UpdateStatus(byte status)
        {
            try
            {
                // The status byte is written first with a zero after it; the code writes 0 for
                // stopped and 1 otherwise.
                byte[] statusData = new byte[2] { status, 0 };
                AddressController.WriteArray(this.Attr.Extends.VP+2, ref statusData); // VP+2: 播放状态
            }
            catch (Exception ex)
            {
            }
        }

        public override void OnAddressValueChanged(DeviceAddressEventArgs eventArgs)
        {
            UInt16 curAddr = (UInt16)eventArgs.Address;
            // Only a write to exactly VP is handled; writes to the status and position addresses
            // this widget makes itself do not loop back into command handling.
            if (eventArgs.Address != Attr.Extends.VP)
            {
                return;
            }

            // 预览模式才处理VP触发的数据， 运行时应由屏幕来处理VP触发的数据。
            if (GlobalParameters.GetIntParam(GlobalParamType.AppMode, 0) != (Int32)AppModeType.Preview)
            {
                return;
            }

            // Without an address controller there is nothing to read the command from.
            if (AddressController == null)
            {
                return;
            }

            // 读取VP数据
            byte[]? vpData = AddressController.ReadArray((int)Attr.Extends.VP, 4); // 读取4个字节：控制命令、控制内容、时间参数（2字节）

            // A null or short read is ignored, and the previous _vpValues stay in place.
            if (vpData == null || vpData.Length < 4)
            {
                return;
            }
            
            // The copy keeps the command available to ProcessControlCommands after this handler
            // returns.
            for(int i=0; i<4; i++)
            {
                _vpValues[i] = vpData[i];
            }
            // Every qualifying write re-runs the command, so writing the same bytes twice acts
            // twice; the pause toggle, for example, flips back.
            this.ProcessControlCommands();
        }

        private bool IsAddressInRange(UInt16 address, UInt16 startAddress, Int32 length)
        {
            return address >= startAddress && address < startAddress + length;
        }

        /// <summary>
        /// 处理控制命令
        /// </summary>
        private void ProcessControlCommands()
        {
            // Bytes 2 and 3 form a big-endian seconds value: 00 1E gives 30.
            UInt16 settingTime = (UInt16)((_vpValues[2] <<8) | _vpValues[3]);
            // 只处理MOV命令
            if (_vpValues[0] == 0x5A)
            {
                // Command 1 stops, 2 toggles pause, and 3 seeks and plays; any other value with
                // 0x5A does nothing except trigger the repaint below.
                byte command = _vpValues[1];
                switch (command)
                {
                    case 0x01: // 停止位
                        if (this._mediaPlayer != null)
                        {
                            this._mediaPlayer.Stop();
                            this._isPlaying = false;
                            this._isPaused = false;
                            this.UpdateStatus(0); // 更新状态为停止
                            // _statusTimer is created together with _mediaPlayer in
                            // InitializePreview, so it is non-null whenever this branch runs.
                            this._statusTimer.Stop();
                        }
                        break;
                    case 0x02: // 暂停/继续
                        if (this._mediaPlayer != null)
                        {
                            // The toggle depends only on _isPaused, not on whether playback was
                            // ever started.
                            if (this._isPaused)
                            {
                                this._mediaPlayer.Play();
                                this._isPaused = false;
                                this.UpdateStatus(1); // 更新状态为播放中
                                this._statusTimer.Start();
                            }
                            else
                            {
                                this._mediaPlayer.Pause();
                                this._isPaused = true;
                                this.UpdateStatus(1); // 更新状态为暂停
                                this._statusTimer.Stop();
                            }
                        }
                        break;
                    case 0x03: // 开始播放
                        // 获取当前视频的总时长
                        if (this._mediaPlayer != null && this._mediaPlayer.NaturalDuration.HasTimeSpan)
                        {
                            // Example: bytes 5A 03 00 1E seek to 30 s and then play.
                            TimeSpan targetPosition = TimeSpan.FromSeconds(settingTime);

                            // 确保目标位置不超过视频总时长
                            if (targetPosition <= this._mediaPlayer.NaturalDuration.TimeSpan)
                            {
                                // A target past the end is not clamped; the seek is skipped and
                                // playback resumes from the current position.
                                this._mediaPlayer.Position = targetPosition;
                            }

                            // Start needs the media to be opened with a known duration; before
                            // MediaOpened the whole command is ignored.
                            this._mediaPlayer.Play();
                            this._isPlaying = true;
                            // The 100 ms repaint timer keeps the VisualBrush frames updating
                            // during playback.
                            this._positionTimer.Start();
                            this._isPaused = false;
                            this.UpdateStatus(1); // 更新状态为播放中
                            this._statusTimer.Start();
                        }
                        break;
                }
            }
            else // 停止指令
            {
                // Any first byte other than 0x5A acts as a stop, with the same effects as command
                // 1.
                if (this._mediaPlayer != null)
                {
                    this._mediaPlayer.Stop();
                    this._isPlaying = false;
                    this._isPaused = false;
                    this.UpdateStatus(0); // 更新状态为停止
                    this._statusTimer.Stop();
                }
            }

            // 触发重绘
            this.InvalidateVisual();
        }

        /// <summary>
        /// 媒体打开完成事件
        /// </summary>
        private void OnMediaOpened(object sender, EventArgs e)
        {
            // The duration is truncated to whole seconds and written big-endian at VP+4, the same
            // way the position is written.
            if (this._mediaPlayer?.NaturalDuration.HasTimeSpan == true)
            {
                this._videoDuration = this._mediaPlayer.NaturalDuration.TimeSpan.TotalSeconds;
                // 将视频总时长写入VP+4地址
                try
                {
                    byte[] totalData = BitConverter.GetBytes((UInt16)_videoDuration);
                    if (BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(totalData);
                    }
                    // VP+4: 视频总时长
                    AddressController.WriteArray((UInt16)(Attr.Extends.VP + 4), ref totalData);
                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// 媒体播放结束事件
        /// </summary>
        private void OnMediaEnded(object sender, EventArgs e)
        {
            // Clearing _isPlaying makes OnRender stop drawing video, and the repaint below shows
            // the empty frame.
            this._isPlaying = false;
            this._positionTimer.Stop();
            this._statusTimer.Stop();
            this.UpdateStatus(0); // 播放结束，更新状态为停止
            this.InvalidateVisual();
        }

        /// <summary>
        /// 定时器回调
        /// </summary>
        private void OnPositionTimerTick(object sender, EventArgs e)
        {
            // 定时重绘
            this.InvalidateVisual();
        }

        /// <summary>
        /// Nothing is drawn into the shared background for this widget.
        /// </summary>
        public override Int32 DrawBackground(DrawingContext dc)
        {
            return 0;
        }

        public override Int32 ReturnMode()
        {
            // File type 1 gives mode 0, and every other type gives 1.
            return Attr.Extends.FileType == 1 ? 0x00 : 0x01;
        }

        /// <summary>
        /// 计算数据长度
        /// </summary>
        public override Int32 CalculateAddrLen()
        {
            // Six addresses from VP: the command at VP, the status at VP+2, the duration at VP+4
            // and the position at VP+5.
            return 6;
        }

        public override Int32 Generate(Int32 pageId, FileBuildTools buildTools)
        {
            // Every path returns 0, including failures, so a missing or unprocessable file shows
            // up only in the log.
            if (string.IsNullOrEmpty(Attr.Extends.File_Path) || !File.Exists(Attr.Extends.File_Path))
            {
                Logger.Error("DigitalVideoWidget: Media file not configured!");
                return 0;
            }

            // 生成文件标识
            string mergedValue = $"{Attr.Extends.File_Path}_{Attr.Extends.Format_ID}_{Attr.Extends.IsAudioMute}";
            string mergedHashStr = null;

            // 计算MD5值
            using (MD5 md5 = MD5.Create())
            {
                // UTF-8 encoding keeps non-ASCII path characters, so different paths give
                // different hashes and output files.
                byte[] inputBytes = Encoding.UTF8.GetBytes(mergedValue);
                // The audio file name is the hex MD5 of path, format and mute flag, so changing
                // any of them produces a new .wae file instead of reusing the old one.
                mergedHashStr = BitConverter.ToString(md5.ComputeHash(inputBytes)).Replace("-", "").ToLower();
            }

            string stillValue;
            // The video name hashes the settings that shape the frames: for an image source the
            // widget's position and size, and for a video source the target size and accuracy.
            if (Attr.Extends.FileType == 0)
            {
                // from image
                stillValue = $"{Attr.Extends.File_Path}_{Geometry.X}_{Geometry.Y}_{Geometry.Width}_{Geometry.Height}";
            }
            else
            {
                // from video
                stillValue = $"{Attr.Extends.File_Path}_{Attr.Extends.Image_Xr}_{Attr.Extends.Image_Yr}_{Attr.Extends.Image_Accuracy}";
            }

            string stillHashStr = null;
            using (MD5 md5 = MD5.Create())
            {
                byte[] inputBytes = Encoding.UTF8.GetBytes(stillValue);
                stillHashStr = BitConverter.ToString(md5.ComputeHash(inputBytes)).Replace("-", "").ToLower();
            }

            // Both outputs go under the WorkDisk parameter's Out folder, named by hash, so widgets
            // with identical settings share one file.
            string videoFile = $"{stillHashStr}.icl";
            string videoPath = Path.Combine(GlobalParameters.GetParam(GlobalParamType.WorkDisk, "") + "\\Out\\", videoFile);
            string audioFile = $"{mergedHashStr}.wae";
            string audioPath = Path.Combine(GlobalParameters.GetParam(GlobalParamType.WorkDisk, "") + "\\Out\\", audioFile);

            // The existence checks taken before processing decide whether each file is regenerated
            // or reused.
            bool videoExisted = File.Exists(videoPath);
            bool audioExisted = File.Exists(audioPath);

            bool videoGenerated = false;
            bool audioGenerated = false;

            try
            {
                // An exception anywhere in processing is logged and abandons the whole descriptor,
                // even if one file was already produced.
                MediaFileProcessor.Initialize();
                // 如果video不存在，则先生成视频文件
                if (!videoExisted)
                {
                    if (this.Attr.Extends.FileType == 0)
                    {
                        MediaFileProcessor.ProcessVideoFileFromImage(
                            Attr.Extends.File_Path,
                            videoPath,
                            GetAudioBackground(buildTools.BackgroundImage),
                            (Int32)Attr.Extends.FPS
                        );
                    }
                    else
                    {
                        MediaFileProcessor.ProcessVideoFile(
                            Attr.Extends.File_Path,
                            videoPath,
                            (Int32)Attr.Extends.Image_Accuracy,
                            new System.Drawing.Size((Int32)this.Attr.Extends.Image_Xr, (Int32)this.Attr.Extends.Image_Yr)
                        );
                    }
                    // The flags record only what this call produced; they feed the log message
                    // below.
                    videoGenerated = true;
                }

                // 如果audio不存在，则先生成音频文件
                if (!audioExisted)
                {
                    MediaFileProcessor.ProcessAudioFile(Attr.Extends.File_Path, audioPath, (Int32)Attr.Extends.Format_ID, (Int32)Attr.Extends.IsAudioMute);
                    audioGenerated = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Process media file failed. {ex.Message}");
                return 0;
            }


            // Existence is checked again because processing may complete without creating a file;
            // one file alone is enough to continue.
            videoExisted = File.Exists(videoPath);
            audioExisted = File.Exists(audioPath);
            if (videoExisted == false && audioExisted == false)
            {
                Logger.Error("DigitalVideoWidget: Generate media file failed!");
                return 0;
            }

            // Only logging depends on these flags, not the descriptor contents.
            if( videoGenerated && audioGenerated )
            {
                Logger.Info("Generated both video and audio files.");
            }
            else if(videoGenerated)
            {
                Logger.Info("Generated video file only.");
            }
            else if(audioGenerated)
            {
                Logger.Info("Generated audio file only.");
            }
            else
            {
                Logger.Info("Using existing video and audio files.");
            }

            // 创建变量信息
            DisplayVariableInfo variableInfo = new DisplayVariableInfo();
            // Descriptor layout: offsets 0 to 6 hold the page position and size, 8 the frame rate,
            // 9 is reserved, 10 and 12 hold the video and audio file ids, and 14 to 23 are zero.
            variableInfo.PageId = (UInt16)pageId;
            variableInfo.Mode = 0x5A; // 变量显示指令
            variableInfo.Type = 0x31; // 视频播放变量类型
            variableInfo.SP = this.Attr.Extends.SP;
            variableInfo.LenDsc = 8;  // 数据长度
            variableInfo.VP = this.Attr.Extends.VP;

            // 设置不变参数
            ByteArrayHelper.WriteUInt16(ref variableInfo.Description, 0, (UInt16)this.Geometry.X );
            ByteArrayHelper.WriteUInt16(ref variableInfo.Description, 2, (UInt16)this.Geometry.Y );
            ByteArrayHelper.WriteUInt16(ref variableInfo.Description, 4, (UInt16)this.Geometry.Width );
            ByteArrayHelper.WriteUInt16(ref variableInfo.Description, 6, (UInt16)this.Geometry.Height);

            ByteArrayHelper.WriteByte(ref variableInfo.Description, 8, (Byte)this.Attr.Extends.FPS); // 填充帧率
            ByteArrayHelper.WriteByte(ref variableInfo.Description, 9, 0x00); // 保留
            // An existing file is written as id 0 with a record carrying its path, offset and
            // 0xFFFF mask; a missing file is written as -1 cast to UInt16, which is 0xFFFF, with
            // no record.
            ByteArrayHelper.WriteUInt16(ref variableInfo.Description, 10, (UInt16)(videoExisted ? 0 : -1)); // 视频文件ID(icl)
            if (videoExisted)
            {
                variableInfo.FileIdRecords.Add( new FileIdRecord(videoPath, 10, 0xFFFF) );
            }
            ByteArrayHelper.WriteUInt16(ref variableInfo.Description, 12, (UInt16)(audioExisted ? 0 : -1)); // 音频文件ID(wae)
            if (audioExisted)
            {
                variableInfo.FileIdRecords.Add( new FileIdRecord(audioPath, 12, 0xFFFF) );
            }
            // Ten zero bytes fill offsets 0x0E to 0x17.
            for (int i = 0; i < 10; i++)
            {
                ByteArrayHelper.WriteByte(ref variableInfo.Description, 0xE+i, 0);
            }

            buildTools.DisplayVariableBuilder.Add(variableInfo);

            return 0;
        }

        /// <summary>
        /// 获取控件区域的背景图像
        /// </summary>
        private BitmapSource GetAudioBackground(BitmapSource backgroundImage)
        {
            // Cuts the widget's rectangle out of the page background image; it is used as the
            // still input when the source file type is 0.
            return new CroppedBitmap(backgroundImage, new Int32Rect((int)this.Geometry.X, (Int32)this.Geometry.Y, (Int32)this.Geometry.Width, (Int32)this.Geometry.Height));
        }

        /// <summary>
        /// 自定义视频可视化类
        /// </summary>
        private class VideoVisual : DrawingVisual
        {
            /// <summary>
            /// The video is drawn into a 1 by 1 rectangle; the VisualBrush in OnRender scales this
            /// unit-sized content to the rectangle it paints.
            /// </summary>
            public VideoVisual(MediaPlayer mediaPlayer)
            {
                // 创建VideoDrawing对象
                VideoDrawing? videoDrawing = new VideoDrawing
                {
                    Rect = new Rect(0, 0, 1.0, 1.0),
                    Player = mediaPlayer,
                };

                // 将绘制内容添加到Visual对象中
                using (DrawingContext dc = this.RenderOpen())
                {
                    dc.DrawDrawing(videoDrawing);
                }
            }
        }
    }
}
