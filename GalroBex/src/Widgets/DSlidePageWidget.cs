/*
 * Provides a touch widget that pages between two configured pictures by dragging, horizontally or
 * vertically, and writes that setup into a touch command for the build output. A left-button press
 * captures the strip of screen the widget spans and snapshots the same strip of the previous and
 * next pages. Mouse moves then draw the three strips side by side (or stacked) into one bitmap on
 * a transparent overlay and shift it by the drag distance. On release, the drag length is compared
 * with the configured distance to choose a target page, and a dispatcher timer moves the strip to
 * its end position. When it gets there, the widget asks its handler to switch pages and removes
 * the overlay. Attr must be loaded by Initial before any mouse or build method runs, since each of
 * them reads it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DGUSUtility.Common;
using DGUSUtility.Tools;
using GalroBex.Attribute;
using VeldeZa.Tools;



namespace GalroBex.Widgets
{
    public class DSlidePageWidget : DWidget
    {
        #region 属性

        /// <summary>
        /// Type name under which this widget is identified; it is public and static so it can be
        /// read without an instance.
        /// </summary>
        public static readonly string s_widname = "SlidePage";
        /// <summary>
        /// Settings deserialized from the widget's JSON in Initial; the Extends part holds the
        /// slide mode (0 horizontal, else vertical), page indexes, threshold distance and end
        /// speed.
        /// </summary>
        private DSlidePageWidgetAttr Attr;

        // 拖拽状态跟踪
        private System.Windows.Point dragStartPoint;
        /// <summary>
        /// True only between a left-button press and its release; OnMouseMove ignores movement
        /// while it is false.
        /// </summary>
        private bool isDragging = false;

        // 用于实时预览的覆盖层
        private Canvas _overlay;
        private Image _slidePreviewImage;

        // 当前PIC显示区域的位图
        private BitmapSource _currentPageBmp;
        private BitmapSource _prevPageBmp; // 前一页的位图
        private BitmapSource _nextPageBmp; // 下一页的位图

        private DispatcherTimer _slideTimer;
        private Point _dragEndPoint;
        /// <summary>
        /// Final left (horizontal) or top (vertical) position of the preview image: -2×screen shows
        /// the next page, 0 the previous page, and -1×screen the current page again.
        /// </summary>
        private double _slideTarget;
        /// <summary>
        /// Position the animation is currently at; each timer tick moves it toward _slideTarget.
        /// </summary>
        private double _slideOffset;
        private bool _isSliding;

        private int _screenWidth;
        private int _screenHeight;

        /// <summary>
        /// Page to switch to when the animation ends; -1 means stay on the current page, which is
        /// also the value the constructor sets.
        /// </summary>
        private int _targetPage;
        /// <summary>
        /// Capture of the widget's strip of the screen. It is filled once and then kept, because
        /// CleanupSlidePreview does not clear it, so later presses reuse the first capture.
        /// </summary>
        private BitmapSource _cachedBitmap;
        #endregion

        #region 鼠标事件

        // 鼠标按下时开始拖动（自绘版）
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // The press point is the origin for every later delta, and capturing the mouse keeps
            // move and up events coming here even when the pointer leaves the widget.
            base.OnMouseDown(e);
            dragStartPoint = e.GetPosition(this);
            isDragging = true;
            CaptureMouse();

            // 准备滑动预览
            PrepareSlidePreview();
        }
        private void UpdateRegionBitmap()
        {
            // Returns at once when a capture already exists, so the parent is rendered only on the
            // first press.
            if (_cachedBitmap != null) return;

            // Work mode 1 is the only mode that captures; in any other mode _cachedBitmap stays
            // null and UpdateSlidePreview returns without drawing a preview.
            if (GlobalParameters.GetIntParam(GlobalParamType.WorkMode, 0) == 1) // 应用模式
            {
                int screenWidth = GlobalParameters.GetIntParam(GlobalParamType.ScreenWidth, 0);
                int screenHeight = GlobalParameters.GetIntParam(GlobalParamType.ScreenHeight, 0);

                // Paints the parent visual through a VisualBrush into a DrawingVisual the size of
                // the screen, so the whole page is rasterized and can then be cropped.
                var visualBrush = new VisualBrush(this.Parent as Visual);
                var drawingVisual = new DrawingVisual();
                using (var context = drawingVisual.RenderOpen())
                {
                    context.DrawRectangle(visualBrush, null,
                        new Rect(0, 0, screenWidth, screenHeight));
                }

                RenderTargetBitmap rtb = new RenderTargetBitmap(
                    screenWidth,
                    screenHeight,
                    96, 96, // DPI
                    System.Windows.Media.PixelFormats.Pbgra32);
                rtb.Render(drawingVisual);

                System.Windows.Int32Rect cropRect;
                // Horizontal slides keep a full-width band at the widget's Y and height; vertical
                // slides keep a full-height column at its X and width. For example, on an 800-wide
                // screen a widget at Y=100 and 200 high gives the rectangle (0,100,800,200).
                if (Attr.Extends.Slide_Mode == 0) // 水平滑动
                {
                    cropRect = new System.Windows.Int32Rect(0, (int)this.Geometry.Y, screenWidth, (int)this.Geometry.Height);
                }
                else // 垂直滑动
                {
                    cropRect = new System.Windows.Int32Rect((int)this.Geometry.X, 0, (int)this.Geometry.Width, screenHeight);
                }

                var croppedBitmap = new System.Windows.Media.Imaging.CroppedBitmap(rtb, cropRect);
                _cachedBitmap = croppedBitmap;
            }
        }

        private void PrepareSlidePreview()
        {
            // Defaults of 800×480 are used when the screen size parameters are missing; these
            // values also set the clamp range and the preview layout.
            _screenWidth = GlobalParameters.GetIntParam(GlobalParamType.ScreenWidth, 800);
            _screenHeight = GlobalParameters.GetIntParam(GlobalParamType.ScreenHeight, 480);

            // 在主线程上捕获当前滑动区域图像
            UpdateRegionBitmap();

            // 初始化预览
            _currentPageBmp = _cachedBitmap;

            // The same band or column as in UpdateRegionBitmap, so the neighbour snapshots line up
            // with the current-page capture.
            System.Windows.Int32Rect cropRect;
            if (Attr.Extends.Slide_Mode == 0) // 水平滑动
            {
                cropRect = new System.Windows.Int32Rect(0, (int)this.Geometry.Y, _screenWidth, (int)this.Geometry.Height);
            }
            else // 垂直滑动
            {
                cropRect = new System.Windows.Int32Rect((int)this.Geometry.X, 0, (int)this.Geometry.Width, _screenHeight);
            }

            // 加载目标页面图像（前一页和后一页）
            if (Attr.Extends.Pic_Front >= 0)
            {
                // Snapshots are taken only for page indexes of zero or more; a negative index
                // means that side has no page, and that slot in the strip stays empty.
                _prevPageBmp = PageSnapshot.CaptureRegion(Attr.Extends.Pic_Front, cropRect);
            }

            if (Attr.Extends.Pic_Next >= 0)
            {
                _nextPageBmp = PageSnapshot.CaptureRegion(Attr.Extends.Pic_Next, cropRect);
            }

            // 在UI线程上创建覆盖层控件
            CreateSlideOverlay();
        }


        private void CreateSlideOverlay()
        {
            // Only one overlay exists at a time; CleanupSlidePreview sets the field back to null
            // so the next press builds a new one.
            if (_overlay != null)
                return;

            // Queued at Background priority, so the overlay appears only after the dispatcher gets
            // to it; until then UpdateSlidePreview returns early because _overlay is null. Any
            // exception here is swallowed and leaves no overlay.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    var canvas = FindPreviewCanvas();
                    if (canvas != null)
                    {
                        // 创建覆盖层Canvas
                        _overlay = new Canvas
                        {
                            Background = System.Windows.Media.Brushes.Transparent,
                            IsHitTestVisible = false,
                            Width = canvas.ActualWidth,
                            Height = canvas.ActualHeight
                        };

                        // 创建滑动预览图像
                        _slidePreviewImage = new Image();
                        // The overlay ignores hit testing, so mouse input keeps reaching the
                        // widget under it while the image slides.
                        _overlay.Children.Add(_slidePreviewImage);

                        // 将覆盖层添加到预览Canvas
                        canvas.Children.Add(_overlay);
                        Canvas.SetLeft(_overlay, 0);
                        Canvas.SetTop(_overlay, 0);

                        // 启用裁剪
                        canvas.ClipToBounds = true;
                    }
                }
                catch (Exception)
                {
                }
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Removes itself from CompositionTarget.Rendering first, so each subscription runs once.
        /// It then clips the overlay to the widget's band or column so the sliding strip is seen
        /// only inside that area.
        /// </summary>
        private void SetClipOnRender(object sender, EventArgs e)
        {
            CompositionTarget.Rendering -= SetClipOnRender;
            if (_overlay != null)
            {
                try
                {
                    if (Attr.Extends.Slide_Mode == 0) // 水平滑动
                    {
                        _overlay.Clip = new RectangleGeometry(
                            new Rect(0, (int)this.Geometry.Y, _screenWidth, (int)this.Geometry.Height));
                    }
                    else // 垂直滑动
                    {
                        _overlay.Clip = new RectangleGeometry(
                            new Rect((int)this.Geometry.X, 0, (int)this.Geometry.Width, _screenHeight));
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        private void CleanupSlidePreview()
        {
            CompositionTarget.Rendering -= SetClipOnRender;

            if (_overlay != null)
            {
                // Removal is also deferred to the dispatcher. The parent is looked up in the
                // visual tree and checked before removing, so an overlay that was never attached,
                // or was already detached, does not cause an error.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // 移除覆盖层
                        if (VisualTreeHelper.GetParent(_overlay) is System.Windows.Controls.Panel panel &&
                            panel.Children.Contains(_overlay))
                        {
                            panel.Children.Remove(_overlay);
                        }

                        // 释放资源
                        _overlay = null;
                        _currentPageBmp = null;
                        _prevPageBmp = null;
                        _nextPageBmp = null;
                    }
                    catch (Exception)
                    {
                    }
                }), DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Each move while dragging rebuilds the preview, using the signed distance from the press
        /// point along the slide axis.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (isDragging)
            {
                var currentPos = e.GetPosition(this);
                double delta = 0;

                if (Attr.Extends.Slide_Mode == 0) // 水平滑动
                {
                    delta = currentPos.X - dragStartPoint.X;
                    UpdateSlidePreview(delta, true);
                }
                else // 垂直滑动
                {
                    delta = currentPos.Y - dragStartPoint.Y;
                    UpdateSlidePreview(delta, false);
                }
            }
            
        }

        // 鼠标移动
        private void UpdateSlidePreview(double delta, bool isHorizontal)
        {
            // 限制滑动距离
            double maxDelta = isHorizontal ? _screenWidth : _screenHeight;
            // Clamping to ±one screen keeps the strip from moving past the neighbouring page; for
            // example, a drag of 1000 on an 800-wide screen is treated as 800.
            delta = Math.Clamp(delta, -maxDelta, maxDelta);

            // The clamp is done before this check, but nothing is drawn until both the overlay and
            // the current-page capture exist.
            if (_overlay == null || _currentPageBmp == null)
                return;

            // 创建滑动预览位图 - 包含三个页面
            var drawingVisual = new DrawingVisual();
            using (var context = drawingVisual.RenderOpen())
            {
                int totalWidth = 0;
                int totalHeight = 0;

                // The strip is three screens long: previous page at 0, current page at 1×screen,
                // next page at 2×screen. The current page therefore sits at the middle offset.
                if (isHorizontal) // 水平滑动
                {
                    // 预览区域宽度是屏幕的3倍
                    totalWidth = _screenWidth * 3;
                    totalHeight = (int)this.Geometry.Height;

                    // 绘制前一页（如果存在）
                    if (_prevPageBmp != null)
                    {
                        context.DrawImage(_prevPageBmp, new Rect(0, 0, _screenWidth, totalHeight));
                    }

                    // 绘制当前页
                    context.DrawImage(_currentPageBmp, new Rect(_screenWidth, 0, _screenWidth, totalHeight));

                    // 绘制下一页（如果存在）
                    if (_nextPageBmp != null)
                    {
                        context.DrawImage(_nextPageBmp, new Rect(_screenWidth * 2, 0, _screenWidth, totalHeight));
                    }
                }
                else // 垂直滑动
                {
                    // 预览区域高度是屏幕的3倍
                    totalWidth = (int)this.Geometry.Width;
                    totalHeight = _screenHeight * 3;

                    // 绘制前一页（如果存在）
                    if (_prevPageBmp != null)
                    {
                        context.DrawImage(_prevPageBmp, new Rect(0, 0, totalWidth, _screenHeight));
                    }

                    // 绘制当前页
                    context.DrawImage(_currentPageBmp, new Rect(0, _screenHeight, totalWidth, _screenHeight));

                    // 绘制下一页（如果存在）
                    if (_nextPageBmp != null)
                    {
                        context.DrawImage(_nextPageBmp, new Rect(0, _screenHeight * 2, totalWidth, _screenHeight));
                    }
                }
            }

            // 创建渲染位图
            var renderBitmap = new RenderTargetBitmap(
                (isHorizontal) ? _screenWidth * 3 : (int)this.Geometry.Width,
                (isHorizontal) ? (int)this.Geometry.Height : _screenHeight * 3,
                96, 96,  // DPI
                System.Windows.Media.PixelFormats.Pbgra32);
            // Freezing makes the rendered bitmap read-only before it becomes the image source. A
            // new one is made on every mouse move.
            renderBitmap.Render(drawingVisual);
            renderBitmap.Freeze();

            // 更新预览图像
            _slidePreviewImage.Source = renderBitmap;
            _slidePreviewImage.Width = isHorizontal ? _screenWidth * 3 : (int)this.Geometry.Width;
            _slidePreviewImage.Height = isHorizontal ? (int)this.Geometry.Height : _screenHeight * 3;

            // 设置位置
            if (isHorizontal)
            {
                // An offset of -screen+delta places the middle page at the origin when delta is 0.
                // For example, with width 800 and delta 200 the left edge is -600, which shows the
                // last 200 pixels of the previous page.
                Canvas.SetLeft(_slidePreviewImage, -_screenWidth + delta);
                Canvas.SetTop(_slidePreviewImage, this.Geometry.Y);
            }
            else
            {
                Canvas.SetLeft(_slidePreviewImage, this.Geometry.X);
                Canvas.SetTop(_slidePreviewImage, -_screenHeight + delta);
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (isDragging)
            {
                // Only the press and release points matter here; intermediate moves have no effect
                // on whether the page changes.
                _dragEndPoint = e.GetPosition(this);
                double delta = 0;
                bool changePage = false;

                if (Attr.Extends.Slide_Mode == 0) // 水平滑动
                {
                    delta = _dragEndPoint.X - dragStartPoint.X;
                    // The threshold test is strict: with Distance 100, a drag of exactly 100 stays
                    // on the current page.
                    changePage = Math.Abs(delta) > Attr.Extends.Distance;
                }
                else // 垂直滑动
                {
                    delta = _dragEndPoint.Y - dragStartPoint.Y;
                    changePage = Math.Abs(delta) > Attr.Extends.Distance;
                }

                // 计算目标页面
                if (changePage)
                {
                    // A positive delta (right or down) goes to Pic_Front, and a negative one to
                    // Pic_Next. The index may be negative, in which case no switch is sent at the
                    // end.
                    _targetPage = delta > 0 ? Attr.Extends.Pic_Front : Attr.Extends.Pic_Next;
                }
                else
                {
                    _targetPage = -1;
                }

                // 计算滑动目标位置
                if (Attr.Extends.Slide_Mode == 0) // 水平滑动
                {
                    // Example with an 800-wide screen and a drag of -300 past a threshold of 100:
                    // the target is -1600, the next page. A drag of -50 gives a target of -800,
                    // back to the current page.
                    _slideTarget = changePage ?
                        (delta < 0 ? -_screenWidth * 2 : 0) : // 向左滑（显示下一页）或向右滑（显示上一页）
                        -_screenWidth; // 不滑动，回到原位
                }
                else //垂直滑动
                {
                    _slideTarget = changePage ?
                        (delta > 0 ? 0 : -_screenHeight * 2) : // 向下滑（显示上一页）或向上滑（显示下一页）
                        -_screenHeight; // 不滑动，回到原位
                }

                // 设置初始滚动位置
                _slideOffset = changePage ?
                    (Attr.Extends.Slide_Mode == 0 ? -_screenWidth : -_screenHeight)  :
                    (Attr.Extends.Slide_Mode == 0 ? -_screenWidth + delta : -_screenHeight + delta);

                // 启动动画
                StartSlideAnimation(_targetPage, changePage);

                // 结束拖动
                isDragging = false;
                ReleaseMouseCapture();
            }
            base.OnMouseUp(e);
        }

        /// <summary>
        /// The timer is created once and reused. Its Tick handler reads _slideOffset, _slideTarget
        /// and _targetPage, so those must be set before this call.
        /// </summary>
        private void StartSlideAnimation(int targetPage, bool changePage)
        {
            if (_slideTimer == null)
            {
                _slideTimer = new DispatcherTimer();
                _slideTimer.Tick += SlideAnimationTick;
            }

            _isSliding = true;
            // A 40 ms interval gives about 25 animation steps per second.
            _slideTimer.Interval = TimeSpan.FromMilliseconds(40);
            _slideTimer.Start();

            // With an end speed of 0 there is no animation: the switch is sent at once (if a valid
            // page was chosen), the preview is cleaned up, and the timer that was just started is
            // stopped.
            if (Attr.Extends.End_Carton_Speed == 0)
            {
                if (changePage && targetPage >= 0)
                {
                    // 直接改变页面
                    NotifyHandler((int)DWidgetCommand.SwitchPage, $"{targetPage}");
                }
                CleanupSlidePreview();
                _slideTimer.Stop();
                return;
            }
        }

        private void SlideAnimationTick(object sender, EventArgs e)
        {
            // The end speed from the settings is passed as the step argument to MoveTowards on
            // each tick, so larger values reach the target in fewer ticks.
            double speed = Attr.Extends.End_Carton_Speed;
            
            if (Attr.Extends.Slide_Mode == 0) // 水平滑动
            {
                // 向目标位置移动
                _slideOffset = _slideOffset.MoveTowards(_slideTarget, speed);

                // 更新预览位置
                Canvas.SetLeft(_slidePreviewImage, _slideOffset);
            }
            else // 垂直滑动
            {
                // 向目标位置移动
                _slideOffset = _slideOffset.MoveTowards(_slideTarget, speed);

                // 更新预览位置
                Canvas.SetTop(_slidePreviewImage, _slideOffset);
            }


            // 检查是否到达目标位置
            if (Math.Abs(_slideOffset - _slideTarget) < 0.5)
            {
                // The animation counts as finished once the offset is within half a pixel of the
                // target. The timer is stopped before the page switch so no further tick moves the
                // image.
                _slideTimer.Stop();
                _isSliding = false;

                // 处理页面切换
                if (_targetPage >= 0)
                {
                    NotifyHandler((int)DWidgetCommand.SwitchPage, $"{_targetPage}");
                }

                // 清理预览资源
                CleanupSlidePreview();
            }
        }

        /// <summary>
        /// Walks up the visual tree from this widget to the first Canvas named "PreviewCanvas". It
        /// returns null if there is none, and then no overlay is created.
        /// </summary>
        private System.Windows.Controls.Canvas FindPreviewCanvas()
        {
            DependencyObject current = this;
            while (current != null)
            {
                if (current is System.Windows.Controls.Canvas canvas &&
                    canvas.Name == "PreviewCanvas")
                {
                    return canvas;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        #endregion

        public static DWidget Create(string type, JObject jsonObject)
        {
            DSlidePageWidget widget = new DSlidePageWidget(type, jsonObject);
            // A widget whose settings fail to load is dropped: null is returned instead of a
            // half-initialized object.
            if (widget.Initial() != 0)
                return null;
            return widget;
        }

        public DSlidePageWidget(string type, JObject jsonObj) : base(type, jsonObj)
        {
            Classification = DWidgetClassification.Touch;
            // Starts with no pending page switch.
            _targetPage = -1;
        }

        public override int Initial()
        {
            try
            {
                // The whole JSON object is re-serialized and bound to the settings type; any
                // failure, including a failure in the base Initial call, gives -1.
                this.Attr = JsonConvert.DeserializeObject<DSlidePageWidgetAttr>(JsonObject.ToString());
                Initial(this.Attr.Base, this.Attr.Extends.ND);
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        #region 绘制函数

        protected override void OnRender(DrawingContext dc)
        {
            // Only the default mask is drawn; the widget has no visual of its own beyond it.
            DrawDefaultMask(dc);
        }

        public override int DrawBackground(DrawingContext dc)
        {
            return 0;
        }

        public override int CalculateAddrLen()
        {
            return 0;
        }

        #endregion

        public override int Generate(int pageId, FileBuildTools buildTools)
        {
            // With a voice ID enabled, it goes above the page id in bits 10 and up. With a key
            // value enabled, the rectangle fields hold 0xff00 combined with the key value minus
            // one and with the key value, and Ys/Ye become 0 and 1, instead of the widget's
            // coordinates.
            var command = new TouchCommand
            {
                PageId = (Attr.Extends.Use_Voice_ID == 0 ?
                    (ushort)(pageId) :
                    (ushort)((Attr.Extends.Voice_ID << 10) | pageId)),
                Xs = Attr.Extends.Use_Keying_KV == 0 ?
                    (ushort)this.Geometry.X :
                    (ushort)(0xff00 | (Attr.Extends.Keying_KV - 1)),
                Ys = (Attr.Extends.Use_Keying_KV == 0 ? (ushort)this.Geometry.Y : 0x0000),
                Xe = Attr.Extends.Use_Keying_KV == 0 ?
                    (ushort)this.Geometry.Right :
                    (ushort)(0xff00 | (Attr.Extends.Keying_KV)),
                Ye = Attr.Extends.Use_Keying_KV == 0 ? (ushort)this.Geometry.Bottom : 0x0001,
                NextPage = 0xff00,
                PicOn = 0xff00,
                TPCode = 0xfe0b,
                TPFun = new byte[16],
            };
            // TPFun layout: byte 0 is 0xfe, bytes 1–2 the previous page, bytes 3–4 the next page,
            // bytes 5–8 the start and end of the band or column, byte 9 the time, bytes 10–11 the
            // distance, byte 12 the flags, and byte 13 the end speed.
            ByteArrayHelper.WriteByte(ref command.TPFun, 0, 0xfe);

            // A negative page index is written as 0xff00 in place of a page number.
            ushort picFront = (ushort)(Attr.Extends.Pic_Front >= 0 ? Attr.Extends.Pic_Front : 0xff00);
            ByteArrayHelper.WriteUInt16(ref command.TPFun, 1, picFront);

            ushort picNext = (ushort)(Attr.Extends.Pic_Next >= 0 ? Attr.Extends.Pic_Next : 0xff00);
            ByteArrayHelper.WriteUInt16(ref command.TPFun, 1 + 2, picNext);

            if (Attr.Extends.Slide_Mode == 0) // 水平滑动
            {
                // Horizontal mode writes the vertical extent (Y to Bottom); vertical mode writes
                // the horizontal extent (X to Right), matching the band or column used for the
                // preview.
                ByteArrayHelper.WriteUInt16(ref command.TPFun, 5, (ushort)this.Geometry.Y);
                ByteArrayHelper.WriteUInt16(ref command.TPFun, 7, (ushort)this.Geometry.Bottom);
            }
            else // 垂直滑动
            {
                ByteArrayHelper.WriteUInt16(ref command.TPFun, 5, (ushort)this.Geometry.X);
                ByteArrayHelper.WriteUInt16(ref command.TPFun, 7, (ushort)this.Geometry.Right);
            }

            // Time is cast to a byte, so values above 255 keep only their low 8 bits.
            ByteArrayHelper.WriteByte(ref command.TPFun, 9, (byte)Attr.Extends.Time);
            ByteArrayHelper.WriteUInt16(ref command.TPFun, 10, (ushort)Attr.Extends.Distance);

            byte att = 0;
            // Bit 7 of the flag byte is set for vertical slides and bit 0 for auto-up; for
            // example, vertical with auto-up gives 0x81.
            if (Attr.Extends.Slide_Mode != 0)
                att |= (1 << 7); // 垂直滑动 

            if (Attr.Extends.Auto_Up != 0)
                att |= (1 << 0); // 自动抬起

            ByteArrayHelper.WriteByte(ref command.TPFun, 12, att);
            ByteArrayHelper.WriteByte(ref command.TPFun, 13, (byte)Attr.Extends.End_Carton_Speed);

            // The finished command is added to the touch configuration builder, and 0 is returned
            // in every case.
            buildTools.TouchConfigBuilder.Add(command);
            return 0;
        }
    }
}
