/*
 * Builds an icon-display widget from a JSON description, previews it with WPF drawing, and turns
 * it into packed display records for export. Create constructs the widget and runs Initial, which
 * deserializes the attributes and has InitImage load every icon (or every image inside a .zip)
 * into IconInfos, an ordered frame list. On each OnRender the frames are refreshed for the current
 * size, the VP word is read from AddressController (falling back to Icon_Value), and one of four
 * draw paths is chosen from Icon_Type and Sw_Cond. The animation timer only invalidates the
 * visual, so frame stepping happens inside the render pass. Generate follows the same mode split
 * and writes JPEG frames to the ICL builder plus a description block per mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VeldeZa.Tools;
using DGUSUtility.Common;
using DGUSUtility.Tools;
using DGUSIconLibrary;
using GalroBex.Attribute;

namespace GalroBex.Widgets
{
    /// <summary>
    /// Holds a character cell size and an encoding name, with defaults of 24 by 24 and "GB2312".
    /// </summary>
    public class FontInfo
    {
        public int CharWidth { get; set; } = 24;
        public int CharHeight { get; set; } = 24;
        public string Encoding { get; set; } = "GB2312";
    }

    public class DIconDisplayWidget : DWidget
    {
        /// <summary>
        /// Becomes true after the first preview-mode render has written Icon_Value into VP, so the
        /// default is seeded once and later device writes are not overwritten on every repaint.
        /// </summary>
        private bool _previewInitialized = false;

        /// <summary>
        /// Filled by Initial from JsonObject; every draw, address and generate method reads
        /// Attr.Extends, so they rely on Initial having succeeded.
        /// </summary>
        private DIconDisplayWidgetAttr Attr;
        /// <summary>
        /// Frames in the order InitImage produced them; one .zip entry expands into several frames
        /// that share the same Value, and the variable and animated paths index this list by
        /// position, not by matching Value.
        /// </summary>
        private List<DWidgetIconSourceEx> IconInfos;
        /// <summary>
        /// The control word the draw methods act on; OnRender overwrites it at the start of every
        /// pass.
        /// </summary>
        private ushort IconValue;

        private DispatcherTimer timer; // 动画计时器
        private int IconIndex;         // 当前显示的帧索引
        /// <summary>
        /// Marks that an animation run has begun, so the once-per-run set-up (index reset,
        /// direction, target, timer start) happens only on the first render of that run.
        /// </summary>
        private bool _isPlaying = false;

        private int _playDirection; // 1 表示正向，-1 表示反向
        private int _targetFrameIndex = 0; // 目标帧索引
        public static readonly string s_widname = "IconDisplay";

        /// <summary>
        /// Returns null instead of a half-built widget whenever Initial reports a nonzero result.
        /// </summary>
        public static DWidget Create(string type, JObject jsonObject)
        {
            DIconDisplayWidget widget = new DIconDisplayWidget(type, jsonObject);
            if (widget.Initial() != 0)
                return null;
            return widget;
        }

        // 添加构造函数
        public DIconDisplayWidget(string type, JObject jsonObj)
            : base(type, jsonObj)
        {
            // Icons are not loaded here; Attr and IconInfos stay empty until Initial runs.
            Classification = DWidgetClassification.Display;
            IconIndex = 0;
            IconInfos = new List<DWidgetIconSourceEx>();
            timer = new DispatcherTimer();
            // Used only until a preview animation starts, which replaces the interval with Time *
            // 10 ms before starting the timer.
            timer.Interval = TimeSpan.FromMilliseconds(1000); // 1 second per frame
            // The tick handler only requests a repaint; OnRender is what advances the frame.
            timer.Tick += TimerTick;
        }

        // 实现 Initial 方法
        public override int Initial()
        {
            // Any exception from deserialization, the base set-up or image loading is caught and
            // turned into -1, which makes Create return null.
            base.Initial();
            try
            {
                Attr = JsonConvert.DeserializeObject<DIconDisplayWidgetAttr>(JsonObject.ToString());
                // Runs before InitImage, which reads Geometry width and height to resolve icon
                // URLs.
                this.Initial(Attr.Base, Attr.Extends.ND);
                InitImage();
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Rebuilds IconInfos from scratch from Attr.Extends.Icons, so calling it twice does not
        /// duplicate frames; Filter_Set is cast to byte, which keeps only its low 8 bits.
        /// </summary>
        private void InitImage()
        {
            IconInfos.Clear();
            foreach (DIconDisplayIconInfo icon in Attr.Extends.Icons)
            {
                // 检查是否为 .zip 文件
                if (!string.IsNullOrWhiteSpace(icon.Icon) &&
                    Path.GetExtension(icon.Icon).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    // 获取 zip 内所有图片路径
                    var zipIconPaths = IconLibrary.GetZipIconPaths(icon.Icon);
                    // A null or empty list of zip entries adds no frames for this icon, so that
                    // icon contributes nothing to the frame count.
                    if (zipIconPaths != null && zipIconPaths.Count > 0)
                    {
                        foreach (var zipIconPath in zipIconPaths)
                        {
                            // An entry that fails to decode is logged and skipped, so the
                            // resulting frame list can be shorter than the zip's entry list.
                            BitmapSource zipIcon = IconLibrary.GetZipIcon(icon.Icon, zipIconPath);
                            if (zipIcon == null)
                            {
                                Logger.Error(string.Format("Get Zip icon fail. path: {0}.", zipIconPath));
                                continue;
                            }

                            // Every frame from the same zip gets the same Value, Icon and RealUrl;
                            // ReinitImage skips zip frames, so this RealUrl is never used to
                            // reload them.
                            DWidgetIconSourceEx iconSource = new DWidgetIconSourceEx
                            {
                                Value = icon.Value,
                                Icon = icon.Icon,
                                RealUrl = IconLibrary.GetIconUrl(icon.Icon, (int)Geometry.Width, (int)Geometry.Height),
                                ImageData = null
                            };

                            iconSource.ImageData = IconLibrary.FilterBackground(zipIcon, (byte)Attr.Extends.Filter_Set);
                            IconInfos.Add(iconSource);
                        }
                    }
                }
                else
                {
                    // 非 zip 文件正常处理
                    DWidgetIconSourceEx iconSource = new DWidgetIconSourceEx
                    {
                        Value = icon.Value,
                        Icon = icon.Icon,
                        RealUrl = IconLibrary.GetIconUrl(icon.Icon, (int)Geometry.Width, (int)Geometry.Height),
                        ImageData = null
                    };

                    // The frame is added even if loading yields null ImageData; the draw methods
                    // and the generators skip null images.
                    iconSource.ImageData = IconLibrary.GetIconAndFilterBackground(iconSource.RealUrl, (byte)Attr.Extends.Filter_Set);
                    IconInfos.Add(iconSource);
                }
            }
        }

        /// <summary>
        /// Reinit the image.
        /// </summary>
        private void ReinitImage()
        {
            // Reloads only those frames that already have an image and do not come from a zip,
            // and only when the widget size changes the resolved URL. This avoids decoding every
            // frame on each render.
            foreach (var iconInfo in IconInfos)
            {
                // Frames whose ImageData is null are never retried here, and zip frames keep the
                // images decoded in InitImage.
                if (iconInfo.ImageData != null &&
                    !string.Equals(Path.GetExtension(iconInfo.Icon), ".zip", StringComparison.OrdinalIgnoreCase))
                {
                    string url = IconLibrary.GetIconUrl(iconInfo.Icon, (int)Geometry.Width, (int)Geometry.Height);
                    if (url != iconInfo.RealUrl)
                    {
                        iconInfo.RealUrl = url;
                        iconInfo.ImageData = IconLibrary.GetIconAndFilterBackground(iconInfo.RealUrl, (byte)Attr.Extends.Filter_Set);
                    }
                }
            }
        }

        // 事件处理方法：计时器滴答事件，触发重绘
        private void TimerTick(object? sender, EventArgs e)
        {
            // Any repaint, whether from this tick or from an address change, runs the animation
            // step in DrawAnimatedIcon, so extra invalidations advance the frame too.
            this.InvalidateVisual(); // 触发 OnRender 刷新图像
        }

        // 地址变化事件处理
        public override void OnAddressValueChanged(DeviceAddressEventArgs eventArgs)
        {
            // Only a change whose address falls in [VP, VP + CalculateAddrLen()) is handled; for
            // example, with VP 0x1000 in bit mode (length 3), addresses 0x1000 to 0x1002 pass.
            ushort address = (ushort)eventArgs.Address;
            if (!IsAddressInRange(address, Attr.Extends.VP, this.CalculateAddrLen())) return;

            // 优先模拟器设备值
            ushort val = this.AddressController?.ReadWORD(Attr.Extends.VP) ?? Attr.Extends.Icon_Value;
            // Clearing _isPlaying here means a 0 in the ping-pong mode is treated by the next
            // render as the start of a fresh reverse run with direction -1.
            if (val == 0 && _isPlaying)
            {
                // 复位，停止动画
                _isPlaying = false;
                timer.Stop();
            }
            else if (val == 1)
            {
                // 启动动画，无需强制IconIndex = 0
            }
            IconValue = val;
            // The repaint reads VP again in OnRender, so the drawn state comes from the controller
            // rather than from this field alone.
            this.InvalidateVisual();
        }

        /// <summary>
        /// Check whether address is in range, Include Area check.
        /// </summary>
        /// <param name="address">address</param>
        /// <param name="startAddress">Start addrress</param>
        /// <param name="length">Address length</param>
        /// <returns></returns>
        private bool IsAddressInRange(ushort address, ushort startAddress, int length)
        {
            // The sum is computed as int, so a range near 0xFFFF does not wrap; for example, start
            // 0xFFFE with length 3 accepts 0xFFFE and 0xFFFF.
            return address >= startAddress && address < (startAddress + length);
        }
        /// <summary>
        /// On Draw.
        /// </summary>
        /// <param name="dc">Graphics Device</param>
        protected override void OnRender(DrawingContext dc)
        {
            // GP_PreviewMode equal to 1 is the only case in which the widget writes to VP itself.
            if (GlobalParameters.GetIntParam(GlobalParamType.GP_PreviewMode, 0) == 1
                    && AddressController != null && !_previewInitialized)
            {
                // 预览模式下初始化VP
                AddressController.WriteWORD(Attr.Extends.VP, Attr.Extends.Icon_Value);
                _previewInitialized = true;
            }

            // Re-Init Images.
            ReinitImage();
            // Without an AddressController the widget previews with its configured default
            // Icon_Value.
            IconValue = Attr.Extends.Icon_Value;

            // 从模拟器读取地址, 优先模拟器设备值
            if (this.AddressController != null)
                IconValue = this.AddressController.ReadWORD(Attr.Extends.VP);

            // Calculate value min.
            int valueMin = 65535;
            // valueMin is the lowest frame Value, for example 5 for frames valued 5, 6 and 7; with
            // no frames it stays 65535, and the index-based draws then draw nothing.
            foreach (DWidgetIconSourceEx item in IconInfos)
            {
                if (item.Value < valueMin)
                    valueMin = item.Value;
            }

            // 根据渲染模式绘制不同类型的内容
            if (Attr.Extends.Icon_Type == 0) // 静态显示
            {
                // Icon_Type 0 wins over Sw_Cond; a Sw_Cond outside 0 to 2 draws no icon, only the
                // mask below.
                DrawStaticIcon(dc);
            }
            else if (Attr.Extends.Sw_Cond == 0) // 变量显示
            {
                DrawVariableIcon(dc, valueMin);
            }
            else if (Attr.Extends.Sw_Cond == 1) // 位图显示
            {
                DrawBitIcon(dc);
            }
            else if (Attr.Extends.Sw_Cond == 2) // 动画
            {
                DrawAnimatedIcon(dc, valueMin);
            }

            // Drawn last, so it paints over whatever icon was drawn this pass.
            DrawDefaultMask(dc);
        }

        // 绘制静态图标
        private void DrawStaticIcon(DrawingContext dc)
        {
            // 绘制静态图
            foreach (DWidgetIconSourceEx item in IconInfos)
            {
                // Only the first frame with a loaded image is shown; later frames are ignored in
                // static mode.
                if (item.ImageData != null)
                {
                    DrawImage(dc, item.ImageData);
                    break;
                }
            }
        }

        // 绘制变量图标
        private void DrawVariableIcon(DrawingContext dc, int valueMin)
        {
            // Maps the value to a list position by offset from valueMin; with frames valued 5 to
            // 7, IconValue 6 gives index 1, and 4 or 8 draws nothing.
            int valueMax = valueMin + IconInfos.Count - 1;
            if ((IconValue >= valueMin) && (IconValue <= valueMax))
            {
                int index = IconValue - valueMin;
                if (index < IconInfos.Count)
                {
                    DrawImage(dc, IconInfos[index].ImageData);
                }
            }
        }

        /// <summary>
        /// Masks IconValue with Act_Bit_Set; for example, mask 0x0004 with value 0x0005 gives
        /// nonzero and draws the first loaded frame whose Value is 1, while value 0x0003 gives zero
        /// and draws the first with Value 0.
        /// </summary>
        private void DrawBitIcon(DrawingContext dc)
        {
            if (((ushort)(IconValue & Attr.Extends.Act_Bit_Set)) == 0)
            {
                // 绘制Value=0的图标
                foreach (var iconInfo in IconInfos)
                {
                    if (iconInfo.Value == 0 && iconInfo.ImageData != null)
                    {
                        // 绘制有内容的图标
                        DrawImage(dc, iconInfo.ImageData);
                        break;
                    }
                }
            }
            else
            {
                // 绘制Value=1的图标
                foreach (var iconInfo in IconInfos)
                {
                    if (iconInfo.Value == 1 && iconInfo.ImageData != null)
                    {
                        DrawImage(dc, iconInfo.ImageData);
                        break;
                    }
                }
            }
        }

        // 绘制动画图标
        private void DrawAnimatedIcon(DrawingContext dc, int valueMin)
        {
            // Outside preview the widget shows a still Icon_End frame; in preview VP drives the
            // animation, where 1 and 0 start or reverse a run and any other value freezes on
            // Icon_End.
            int valueMax = valueMin + IconInfos.Count;

            // 非预览模式下直接绘制Icon_End帧
            if (GlobalParameters.GetIntParam(GlobalParamType.GP_PreviewMode, 0) == 0)
            {
                // With valueMin 5 and Icon_End 7 this draws IconInfos[2].
                if (Attr.Extends.Icon_End >= valueMin && Attr.Extends.Icon_End <= valueMax)
                {
                    int index = Attr.Extends.Icon_End - valueMin;
                    if (index < IconInfos.Count)
                    {
                        DrawImage(dc, IconInfos[index].ImageData);
                    }
                }
            }
            else  // 预览模式下处理动画
            {
                // 动态获取控制区的值
                IconValue = this.AddressController?.ReadWORD(Attr.Extends.VP) ?? Attr.Extends.Icon_Value;

                // A value other than 0 or 1 cancels any run and shows Icon_End, so the code below
                // only ever sees 0 or 1.
                if (IconValue != 0 && IconValue != 1)
                {
                    _isPlaying = false;
                    timer.Stop();

                    // 直接显示指定的IconEnd帧，忽略其他模式
                    int index = Attr.Extends.Icon_End - valueMin;
                    if (index >= 0 && index < IconInfos.Count)
                    {
                        DrawImage(dc, IconInfos[index].ImageData);
                    }
                    return; // 直接返回，不执行任何动画逻辑
                }
                // 根据动画模式执行相应逻辑
                if (Attr.Extends.Anim_Mode == 1) // 循环执行
                {
                    // Looping mode with VP = 1: every render draws IconInfos[IconIndex] and then
                    // steps forward, wrapping to 0 after the last frame.
                    if (IconValue == 1)
                    {
                        // 启动动画
                        if (!_isPlaying)
                        {
                            _isPlaying = true;

                            // 根据复位模式初始化帧索引
                            if (Attr.Extends.Reset_Icon_En == 1) // Icon_Start模式
                            {
                                // With Reset_Icon_En 1 each run restarts at the first frame;
                                // otherwise the run resumes from wherever IconIndex was left.
                                IconIndex = 0;
                            }

                            // 确保IconIndex在有效范围内
                            if (IconIndex >= IconInfos.Count)
                            {
                                // Guards against an index left over from a longer frame list or
                                // from the ping-pong mode.
                                IconIndex = 0;
                            }
                            if (IconIndex < 0)
                            {
                                IconIndex = 0;
                            }

                            if (timer.IsEnabled == false)
                            {
                                // Time is counted in 10 ms steps; Time 5 gives 50 ms per frame,
                                // and Time 0 is raised to the 10 ms floor.
                                int intervalMs = Attr.Extends.Time * 10;
                                if (intervalMs < 10) intervalMs = 10;
                                timer.Interval = TimeSpan.FromMilliseconds(intervalMs);
                                timer.Start();
                            }
                        }

                        // 绘制当前帧
                        if (IconIndex >= 0 && IconIndex < IconInfos.Count)
                        {
                            // The frame is drawn before IconIndex is advanced, so the first frame
                            // of a run is shown on the render that starts it.
                            DrawImage(dc, IconInfos[IconIndex].ImageData);
                        }

                        // 递增帧索引
                        IconIndex++;

                        // 循环回到起始帧
                        if (IconIndex >= IconInfos.Count)
                        {
                            // With 3 frames the drawn sequence is 0, 1, 2, 0, 1, 2 and so on for
                            // as long as VP stays 1.
                            IconIndex = 0;
                            // 循环模式无需停止动画
                        }
                    }
                    else if (IconValue == 0)
                    {
                        // 控制区归零，停止动画并复位
                        _isPlaying = false;
                        // This branch runs on every render while VP stays 0, stopping the timer
                        // each time and redrawing the same frame.
                        timer.Stop();

                        // 根据复位模式决定复位行为
                        if (Attr.Extends.Reset_Icon_En == 0 || Attr.Extends.Reset_Icon_En == 1)
                        {
                            // Icon_End模式或直接显示Icon_End
                            int index = Attr.Extends.Icon_End - valueMin;
                            // Reset_Icon_En 0 or 1 both show the Icon_End frame; with valueMin 5
                            // and Icon_End 7 that is IconInfos[2].
                            if (index >= 0 && index < IconInfos.Count)
                            {
                                DrawImage(dc, IconInfos[index].ImageData);
                            }
                        }
                        else
                        {
                            // 立即停止在当前帧上
                            // 确保IconIndex在有效范围内
                            int stopIndex = IconIndex;
                            // IconIndex was already advanced past the last drawn frame (and
                            // wrapped), so this shows the frame after the one last drawn, clamped
                            // into the list.
                            if (stopIndex >= IconInfos.Count)
                            {
                                stopIndex = IconInfos.Count - 1; // 显示最后一帧
                            }
                            if (stopIndex < 0)
                            {
                                stopIndex = 0; // 显示第一帧
                            }
                            if (stopIndex < IconInfos.Count)
                            {
                                DrawImage(dc, IconInfos[stopIndex].ImageData);
                            }
                        }
                    }
                    else
                    {
                        // 其他值：停止动画
                        _isPlaying = false;
                        timer.Stop();

                        // 显示指定的IconEnd值帧
                        int index = Attr.Extends.Icon_End - valueMin;
                        if (index >= 0 && index < IconInfos.Count)
                        {
                            DrawImage(dc, IconInfos[index].ImageData);
                        }
                    }
                }
                else // 正反放模式
                {
                    // 处理正放模式(IconValue = 1)
                    if (IconValue == 1)
                    {
                        // 正放模式逻辑
                        if (!_isPlaying)
                        {
                            // Ping-pong mode with VP = 1 plays forward toward the last frame;
                            // IconIndex is not reset, so a forward run starts from where a reverse
                            // run stopped.
                            _isPlaying = true;
                            _playDirection = 1; // 正向播放
                            _targetFrameIndex = IconInfos.Count - 1; // 达到最后一帧
                        }

                        // 绘制当前帧
                        if (IconIndex >= 0 && IconIndex < IconInfos.Count)
                        {
                            // Out-of-range indices are skipped rather than clamped, so a render
                            // can draw nothing while the index is outside the list.
                            DrawImage(dc, IconInfos[IconIndex].ImageData);
                        }

                        // 更新帧索引
                        IconIndex += _playDirection;

                        // 达到目标帧时停止动画
                        if ((_playDirection > 0 && IconIndex > _targetFrameIndex) ||
                            (_playDirection < 0 && IconIndex < _targetFrameIndex))
                        {
                            // With 3 frames starting at 0, renders draw 0, 1, 2; after 2 the index
                            // reaches 3, passes the target 2, stops and is clamped to 2, so each
                            // later render with VP still 1 starts a one-step run that redraws
                            // frame 2 and stops again.
                            _isPlaying = false;
                            timer.Stop();
                            IconIndex = _targetFrameIndex; // 精确停止在目标帧
                        }
                        else if (timer.IsEnabled == false)
                        {
                            // 正在播放时确保触发定时器
                            int intervalMs = Attr.Extends.Time * 10;
                            // The timer starts only after the first frame of the run has been
                            // drawn and stepped, and only while the target has not yet been
                            // passed.
                            if (intervalMs < 10) intervalMs = 10;
                            timer.Interval = TimeSpan.FromMilliseconds(intervalMs);
                            timer.Start();
                        }
                    }
                    // 处理反放模式(IconValue = 0)
                    else if (IconValue == 0)
                    {
                        // 反放模式逻辑
                        if (!_isPlaying)
                        {
                            // VP = 0 plays backward toward frame 0 from the current IconIndex;
                            // from index 2 the renders draw 2, 1, 0, then the index drops to -1,
                            // passes the target and is clamped to 0.
                            _isPlaying = true;
                            _playDirection = -1; // 反向播放
                            _targetFrameIndex = 0; // 达到第一帧
                        }

                        // 绘制当前帧
                        if (IconIndex >= 0 && IconIndex < IconInfos.Count)
                        {
                            DrawImage(dc, IconInfos[IconIndex].ImageData);
                        }

                        // 更新帧索引
                        IconIndex += _playDirection;

                        // 达到目标帧时停止动画
                        if ((_playDirection > 0 && IconIndex > _targetFrameIndex) ||
                            (_playDirection < 0 && IconIndex < _targetFrameIndex))
                        {
                            // Clamping back to the target keeps IconIndex in range, so a later
                            // forward run starts from a valid frame.
                            _isPlaying = false;
                            timer.Stop();
                            IconIndex = _targetFrameIndex; // 精确停止在目标帧
                        }
                        else if (timer.IsEnabled == false)
                        {
                            int intervalMs = Attr.Extends.Time * 10;
                            if (intervalMs < 10) intervalMs = 10;
                            timer.Interval = TimeSpan.FromMilliseconds(intervalMs);
                            timer.Start();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draw Widget background. 
        /// </summary>
        /// <param name="dc">Graphics Device.</param>
        /// <returns>Return 1 when the static icon is drawn as background, otherwise 0.</returns>
        public override int DrawBackground(DrawingContext dc)
        {
            // In static mode the first loaded frame is drawn as background and 1 is returned;
            // every other mode returns 0 without drawing.
            if (Attr.Extends.Icon_Type == 0) //静态
            {
                foreach (DWidgetIconSourceEx item in IconInfos)
                {
                    if (item.ImageData != null)
                    {
                        DrawImage(dc, item.ImageData);
                        break;
                    }
                }

                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Return mode.
        /// </summary>
        /// <returns></returns>
        public override int ReturnMode()
        {
            // The mode code is the plain sum of the two settings; for example, Icon_Type 1 with
            // Sw_Cond 2 returns 3.
            return Attr.Extends.Icon_Type + Attr.Extends.Sw_Cond;
        }


        /// <summary>
        /// Calculate the address length use in the widget.
        /// </summary>
        /// <returns>Address length.</returns>
        public override int CalculateAddrLen()
        {
            // OnAddressValueChanged uses this length for its range check: 1 word for static and
            // variable modes, 3 for bit mode, and 2 for any other Sw_Cond.
            if (Attr.Extends.Icon_Type == 0)//静态
            {
                return 1;
            }
            else
            {
                if (Attr.Extends.Sw_Cond == 0) //变量
                {
                    return 1;
                }
                else if (Attr.Extends.Sw_Cond == 1) //位图
                {
                    return 3;
                }
                else
                {
                    return 2;
                }
            }
        }

        /// <summary>
        /// Generate files.
        /// </summary>
        /// <param name="pageId">Page ID.</param>
        /// <param name="buildTools">File Build Tools.</param>
        /// <returns>Process result.</returns>
        public override int Generate(int pageId, FileBuildTools buildTools)
        {
            // Static mode and any Sw_Cond outside 0 to 2 emit nothing and still return 0.
            if (Attr.Extends.Icon_Type == 0) //静态
            {
                return 0;
            }
            else
            {
                if (Attr.Extends.Sw_Cond == 0)
                {
                    // 创建显示变量控件
                    return GenerateVariableIcon(pageId, buildTools);
                }
                else if (Attr.Extends.Sw_Cond == 1)
                {
                    return GenerateBitIcon(pageId, buildTools);
                }
                else if (Attr.Extends.Sw_Cond == 2)
                {
                    return GenerateAnimatedIcon(pageId, buildTools);
                }
            }

            return 0;
        }

        /// <summary>
        /// Generate Variable Icon.
        /// </summary>
        /// <param name="pageId">Generate page ID.</param>
        /// <param name="buildTools">File build tools.</param>
        /// <returns>Return 0 is success.</returns>
        private int GenerateVariableIcon(int pageId, FileBuildTools buildTools)
        {
            // Writes one group of frames and a variable-icon description mapping the value range
            // onto a contiguous icon id range.
            int iconIndex;
            int valueMin = 65535;

            // 获取Value最小值
            foreach (DWidgetIconSourceEx item in IconInfos)
            {
                if (item.Value < valueMin)
                    valueMin = item.Value;
            }

            // 添加ICL文件
            int iclId = buildTools.IconICLBuilder.FileId;

            // 添加图片
            List<byte[]> images = new List<byte[]>();
            // Frames with null ImageData are left out, so the exported value range is based on
            // loaded images, not on IconInfos.Count.
            foreach (DWidgetIconSourceEx item in IconInfos)
            {
                if (item.ImageData != null)
                {
                    int jpegQuality = GlobalParameters.GetIntParam(GlobalParamType.GP_JpegQuality, 75);
                    byte[] image = JpegHelper.ConvertToJpeg444(IconLibrary.GetIconWithSmartBackground(item.ImageData), jpegQuality);
                    images.Add(image);
                }
            }
            // AddGroupFile reports through iconIndex the id of the first image of the group, and
            // the following ids are contiguous.
            buildTools.IconICLBuilder.AddGroupFile(images, out iconIndex);

            // 创建变量显示数据
            DisplayVariableInfo displayVariableInfo = new DisplayVariableInfo();
            displayVariableInfo.PageId = (ushort)pageId;
            displayVariableInfo.Mode = (byte)VPMode.RW_REGISTER;
            displayVariableInfo.Type = (byte)VPType.VariableIconDisplay;
            displayVariableInfo.SP = Attr.Extends.SP;
            displayVariableInfo.LenDsc = 10;
            displayVariableInfo.VP = Attr.Extends.VP;

            // Description layout: X at 0, Y at 2, lowest value at 4, highest at 6, first and last
            // icon ids at 8 and 10, ICL file id at 12, then flag, layer, gamma and filter bytes at
            // 13 to 17.
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 0, (UInt16)this.Geometry.X);
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 2, (UInt16)this.Geometry.Y);
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 4, (UInt16)valueMin);
            // With valueMin 5 and 3 images the highest value written is 7.
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 6, (UInt16)(valueMin + images.Count - 1));

            // The icon ids written at offsets 8 and 10 are also registered as records with their
            // offsets, and the file id at 12 is registered likewise below; with iconIndex 20 and 3
            // images the range is 20 to 22.
            UInt16 iconIndexStart = (UInt16)iconIndex;
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 8, iconIndexStart);
            displayVariableInfo.IconIdRecords.Add(new IconIdRecord(8, 0xFFFF, iconIndexStart));

            UInt16 iconIndexEnd = (UInt16)(iconIndex + images.Count - 1);
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 10, iconIndexEnd);
            displayVariableInfo.IconIdRecords.Add(new IconIdRecord(10, 0xFFFF, iconIndexEnd));

            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 12, (byte)iclId);
            displayVariableInfo.FileIdRecords.Add(new FileIdRecord(FileIdType.RFT_GIC, 12, 0xFF, iclId));

            // Writes 1 when Filter_Set is 0 and 0 otherwise.
            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 13, (byte)(Attr.Extends.Filter_Set == 0 ? 1 : 0));
            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 14, (byte)Attr.Extends.Layer_Mode);
            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 15, (byte)Attr.Extends.ICON_Gamma);
            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 16, (byte)Attr.Extends.PIC_Gamma);
            // The threshold is capped at 63 for the one-byte field; for example, 100 is written as
            // 63.
            int filterSet = Attr.Extends.Filter_Set;
            if (filterSet > 63) 
                filterSet = 63;
            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 17, (byte)filterSet);

            // 将显示数据添加到文件生成工具中
            buildTools.DisplayVariableBuilder.Add(displayVariableInfo);

            // 创建变量初始化数据
            buildTools.VariableInitBuilder.WriteWORD(Attr.Extends.VP, Attr.Extends.Icon_Value);
            return 0;
        }

        /// <summary>
        /// Generate Bit Icon.
        /// </summary>
        /// <param name="pageId">Page ID.</param>
        /// <param name="buildTools">File Build Tools.</param>
        /// <returns>Return 0 is success.</returns>
        private int GenerateBitIcon(int pageId, FileBuildTools buildTools)
        {
            // 添加ICL文件
            int iclId = buildTools.IconICLBuilder.FileId;

            // Frames are split by Value: Value 0 goes to the inactive group and any nonzero Value
            // goes to the active group.
            List<byte[]> imagesInactive = new List<byte[]>();
            List<byte[]> actives = new List<byte[]>();

            foreach (DWidgetIconSourceEx iconSource in IconInfos)
            {
                if (iconSource.ImageData != null)
                {
                    int jpegQuality = GlobalParameters.GetIntParam(GlobalParamType.GP_JpegQuality, 75);
                    byte[] image = JpegHelper.ConvertToJpeg444(IconLibrary.GetIconWithSmartBackground(iconSource.ImageData), jpegQuality);
                    // A frame with Value 2 lands among the actives here, although the preview only
                    // looks for Value 1.
                    if (iconSource.Value == 0)
                    {
                        imagesInactive.Add(image);
                    }
                    else
                    {
                        actives.Add(image);
                    }
                }
            }

            // A group is added to the ICL only when it has images; an empty group keeps start
            // index 0.
            int iconInactiveIndex = 0;
            if (imagesInactive.Count > 0)
            {
                buildTools.IconICLBuilder.AddGroupFile(imagesInactive, out iconInactiveIndex);
            }

            int iconActiveIndex = 0;
            if (actives.Count > 0)
            {
                buildTools.IconICLBuilder.AddGroupFile(actives, out iconActiveIndex);
            }

            // 创建变量显示数据
            DisplayVariableInfo displayVariableInfo = new DisplayVariableInfo();
            displayVariableInfo.PageId = (ushort)pageId;
            displayVariableInfo.Mode = (byte)VPMode.RW_REGISTER;
            // This record uses type 0x06 and a 13-byte description length, unlike the
            // variable-icon record.
            displayVariableInfo.Type = 0x06;
            displayVariableInfo.SP = Attr.Extends.SP;
            displayVariableInfo.LenDsc = 13;
            displayVariableInfo.VP = Attr.Extends.VP;

            // Layout: VP_AUX at 0, bit mask at 2, group-shape code at 4, Move_Mode at 5, filter
            // flag at 6, ICL id at 7, inactive and active id ranges at 8 to 14, X and Y at 16 and
            // 18, DIS_MOV at 20, filter threshold at 22.
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 0, Attr.Extends.VP_AUX);
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 2, Attr.Extends.Act_Bit_Set);

            byte type = 0x00;
            // The code follows the counts in each group; for example, 1 inactive and 3 active
            // images give 0x02, and a shape no branch matches, such as both groups empty, keeps
            // 0x00.
            if (imagesInactive.Count == 1 && actives.Count == 1) type = 0x00;    // T0: Both
            else if (imagesInactive.Count == 1 && actives.Count == 0) type = 0x01; // T1: inactive Only
            else if (imagesInactive.Count == 1 && actives.Count > 1) type = 0x02; // T2: inactive + Select Range(Select inactive)
            else if (imagesInactive.Count == 0 && actives.Count == 1) type = 0x03; // T3: inactive Only
            else if (imagesInactive.Count == 0 && actives.Count > 1) type = 0x04; // T4: Select Range(Select inactive)
            else if (imagesInactive.Count > 1 && actives.Count == 1) type = 0x05; // T5: inactive Only
            else if (imagesInactive.Count > 1 && actives.Count == 0) type = 0x06; // T6: inactive + Select Range(Select inactive)
            else if (imagesInactive.Count > 1 && actives.Count > 1) type = 0x07; // T7: Both

            // Written after the masks and before the ids, so the type byte sits at offset 4.
            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 4, type);
            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 5, (byte)Attr.Extends.Move_Mode);
            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 6, (byte)(Attr.Extends.Filter_Set == 0 ? 1 : 0));
            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 7, (byte)iclId);
            displayVariableInfo.FileIdRecords.Add(new FileIdRecord(FileIdType.RFT_GIC, 7, 0xFF, iclId));

            UInt16 iconIdStart_Inactive = (UInt16)(iconInactiveIndex);
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 8, iconIdStart_Inactive);
            displayVariableInfo.IconIdRecords.Add(new IconIdRecord(8, 0xFFFF, iconIdStart_Inactive));

            // For an empty group the end is computed as 0 + 0 - 1 = -1, which the UInt16 cast
            // turns into 65535.
            UInt16 iconIdEnd_Inactive = (UInt16)(iconInactiveIndex + imagesInactive.Count - 1);
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 10, iconIdEnd_Inactive);
            displayVariableInfo.IconIdRecords.Add(new IconIdRecord(10, 0xFFFF, iconIdEnd_Inactive));

            UInt16 iconIdStart_Active = (UInt16)(iconActiveIndex);
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 12, iconIdStart_Active);
            displayVariableInfo.IconIdRecords.Add(new IconIdRecord(12, 0xFFFF, iconIdStart_Active));

            UInt16 iconIdEnd_Active = (UInt16)(iconActiveIndex + actives.Count - 1);
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 14, iconIdEnd_Active);
            displayVariableInfo.IconIdRecords.Add(new IconIdRecord(14, 0xFFFF, iconIdEnd_Active));

            // Position is written after the four id fields, unlike the other modes, which put X
            // and Y first.
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 16, (UInt16)this.Geometry.X);
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 18, (UInt16)this.Geometry.Y);
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 20, Attr.Extends.DIS_MOV);
            int filterSet = Attr.Extends.Filter_Set;
            if (filterSet > 63) 
                filterSet = 63;
            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 22, (byte)filterSet);

            // 将显示数据添加到文件生成工具中
            buildTools.DisplayVariableBuilder.Add(displayVariableInfo);

            // 创建变量初始化数据
            buildTools.VariableInitBuilder.WriteWORD(Attr.Extends.VP, Attr.Extends.Icon_Value);

            return 0;
        }

        /// <summary>
        /// Generate Animated Icon.
        /// </summary>
        /// <param name="pageId">Page Id.</param>
        /// <param name="buildTools">File Build Tools.</param>
        /// <returns></returns>
        private int GenerateAnimatedIcon(int pageId, FileBuildTools buildTools)
        {
            // Checks the configured icon list rather than IconInfos, so a widget whose images all
            // failed to load still writes a record with an empty group.
            if (Attr.Extends.Icons.Count == 0)
                return 0;

            int iconIndex;
            List<byte[]> images = new List<byte[]>();

            // 添加ICL文件
            int iclId = buildTools.IconICLBuilder.FileId;

            // 添加图片
            foreach (DWidgetIconSourceEx item in IconInfos)
            {
                // Frames with null ImageData are skipped, so the exported last id can cover fewer
                // frames than IconInfos.
                if (item.ImageData != null)
                {
                    int jpegQuality = GlobalParameters.GetIntParam(GlobalParamType.GP_JpegQuality, 75);
                    byte[] image = JpegHelper.ConvertToJpeg444(IconLibrary.GetIconWithSmartBackground(item.ImageData), jpegQuality);
                    images.Add(image);
                }
            }
            buildTools.IconICLBuilder.AddGroupFile(images, out iconIndex);

            // 创建变量显示数据
            DisplayVariableInfo displayVariableInfo = new DisplayVariableInfo();
            displayVariableInfo.PageId = (ushort)pageId;
            displayVariableInfo.Mode = (byte)VPMode.RW_REGISTER;
            // The animated record uses type 0x01 with a 13-byte description length.
            displayVariableInfo.Type = 0x01;
            displayVariableInfo.SP = Attr.Extends.SP;
            displayVariableInfo.LenDsc = 13;
            displayVariableInfo.VP = Attr.Extends.VP;

            // Layout: X and Y at 0 and 2, Reset_Icon_En at 4, the constant words 0 and 1 at 6 and
            // 8, Icon_End id at 10, first and last ids at 12 and 14, ICL id at 16, then filter
            // flag, layer, gammas, Time, loop flag and filter threshold at 17 to 23.
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 0, (UInt16)this.Geometry.X);
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 2, (UInt16)this.Geometry.Y);
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 4, Attr.Extends.Reset_Icon_En);
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 6, (UInt16)0);
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 8, (UInt16)1);

            // Offsets from the first configured icon's Value, not from the minimum; with iconIndex
            // 20, Icon_End 7 and Icons[0].Value 5 this writes 22.
            UInt16 iconIdEnd = (UInt16)(iconIndex + Attr.Extends.Icon_End - Attr.Extends.Icons[0].Value);
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 10, iconIdEnd);
            displayVariableInfo.IconIdRecords.Add(new IconIdRecord(10, 0xFFFF, iconIdEnd));

            UInt16 iconIdStart = (UInt16)(iconIndex);
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 12, iconIdStart);
            displayVariableInfo.IconIdRecords.Add(new IconIdRecord(12, 0xFFFF, iconIdStart));

            // With iconIndex 20 and 4 exported images the last id is 23.
            UInt16 iconIdEnd_2 = (UInt16)(iconIndex + images.Count - 1);
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 14, iconIdEnd_2);
            displayVariableInfo.IconIdRecords.Add(new IconIdRecord(14, 0xFFFF, iconIdEnd_2));

            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 16, (byte)iclId);
            displayVariableInfo.FileIdRecords.Add(new FileIdRecord(FileIdType.RFT_GIC, 16, 0xFF, iclId));

            // Writes 1 when Filter_Set is 0 and 0 otherwise.
            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 17, (byte)(Attr.Extends.Filter_Set == 0 ? 1 : 0));
            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 18, (byte)Attr.Extends.Layer_Mode);
            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 19, (byte)Attr.Extends.ICON_Gamma);
            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 20, (byte)Attr.Extends.PIC_Gamma);
            // Time is written as raw 10 ms units, the same units the preview multiplies by 10.
            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 21, (byte)Attr.Extends.Time);
            // Anim_Mode 1, the looping mode in the preview, is written as 0; every other mode is
            // written as 1.
            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 22, (byte)(Attr.Extends.Anim_Mode == 1 ? 0 : 1));
            int filterSet = Attr.Extends.Filter_Set;
            if (filterSet > 63) 
                filterSet = 63;
            // Same 63 cap on the filter threshold as the other generators.
            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 23, (byte)filterSet);

            // 将显示数据添加到文件生成工具中
            buildTools.DisplayVariableBuilder.Add(displayVariableInfo);

            // 创建变量初始化数据
            buildTools.VariableInitBuilder.WriteWORD(Attr.Extends.VP, Attr.Extends.Icon_Value);

            return 0;
        }

        /// <summary>
        /// Draw Image
        /// </summary>
        /// <param name="dc">Graphics device context.</param>
        /// <param name="bitmapImage">Bitmap Image.</param>
        private void DrawImage(DrawingContext dc, BitmapSource bitmapImage)
        {
            // A null frame draws nothing instead of throwing.
            if (bitmapImage == null) return;

            // The rectangle uses the bitmap's pixel size at the origin, so the image is not
            // stretched to the widget's Geometry.
            dc.DrawImage(bitmapImage, new Rect(0, 0, bitmapImage.PixelWidth, bitmapImage.PixelHeight));
        }
    }
}
