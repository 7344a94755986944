/*
 * Shows a long page, rendered to a bitmap, through a viewport the size of the widget, scrolled
 * along the single axis Mode_Move selects, with transparent child widgets on a canvas behind it to
 * take taps. The first render in screen mode 1 creates the inertia timer and the canvas, loads the
 * children from page JSON and queues the bitmap load at idle priority; later renders draw the
 * cropped bitmap and shift the canvas by the scroll offsets. A press that moves more than 5 px
 * becomes a drag that cancels the pressed children and may end in inertia; otherwise the release
 * is replayed on the first hit child. Generate emits the device touch and display-variable
 * records.
 */
using VeldeZa.Tools;
using DGUSUtility.Common;
using DGUSUtility.Tools;
using GalroBex.Attribute;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace GalroBex.Widgets
{
    /// <summary>
    /// 滑动长页面控件
    /// 支持页面滑动切换，可配置滑动方向和速度
    /// </summary>
    public class DSlideLongPageWidget : DWidget
    {
        public static readonly string s_widname = "SlideLongPage";

        // 控件属性
        private DSlideLongPageWidgetAttr Attr;

        // 拖动相关
        private Point _dragStartPoint;
        private bool _isDragging;
        /// <summary>
        /// Scroll offsets are in bitmap pixels and are clamped to [0, max] by UpdateScrollOffset
        /// and OnInertiaTick; only the axis chosen by Mode_Move ever changes.
        /// </summary>
        private double _scrollOffsetX;
        private double _scrollOffsetY;
        /// <summary>
        /// Max offsets are set only by LoadLongPageBitmap; until a bitmap loads they stay 0, so
        /// drags and inertia cannot move the content.
        /// </summary>
        private double _maxScrollOffsetX;
        private double _maxScrollOffsetY;

        // 整个界面的位图
        private BitmapSource _longPageBitmap;
        /// <summary>
        /// While false, OnRender queues another load attempt on each pass; once true,
        /// LoadLongPageBitmap returns at once.
        /// </summary>
        private bool _hasLoadedBitmap;

        // 惯性滚动相关
        private DispatcherTimer _inertiaTimer;
        /// <summary>
        /// Per-tick scroll step in pixels, multiplied by 0.92 on each 16 ms timer tick.
        /// </summary>
        private double _inertiaVelocityX;
        private double _inertiaVelocityY;
        private bool _isInertiaScrolling;
        /// <summary>
        /// Pointer movement between the last two move events of a drag, read on release to seed the
        /// inertia velocity.
        /// </summary>
        private double _lastMoveDeltaX;
        private double _lastMoveDeltaY;

        // 可见的大画布容器，用于显示长页面内容
        private Canvas _hiddenCanvas;

        // 点击模式相关
        private bool _isClickMode;           // 当前是点击模式
        /// <summary>
        /// First widget in the press hit list; a release still in click mode replays the button-up
        /// on this widget alone.
        /// </summary>
        private DWidget _pressedChild;       // 按下时捕获的子控件
        /// <summary>
        /// Every widget created from the page JSON; when there is no bitmap, its extents size the
        /// canvas.
        /// </summary>
        private List<DWidget> _childWidgets = new List<DWidget>();

        // 点击冷却机制（给滑动停止后一些时间）
        private DateTime _slideEndTime = DateTime.MinValue;
        /// <summary>
        /// Compared with _slideEndTime, which is stamped on every release that ends a press, taps
        /// included.
        /// </summary>
        private const int ClickLockMs = 200; // 滑动结束后200ms内不允许点击


        // 记录按下时刻下所有子控件
        private List<DWidget> _pressedChildren = new List<DWidget>();


        /// <summary>
        /// 创建滑动长页面控件实例
        /// </summary>
        public static DWidget Create(string type, JObject jsonObject)
        {
            // Returns null rather than a half-configured widget when attribute parsing in Initial
            // fails.
            DSlideLongPageWidget widget = new DSlideLongPageWidget(type, jsonObject);
            if (widget.Initial() != 0)
            {
                return null;
            }
            return widget;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public DSlideLongPageWidget(string type, JObject jsonObj) : base(type, jsonObj)
        {
            // 设置为Touch类型，支持滑动交互
            Classification = DWidgetClassification.Touch;
        }
        /// <summary>
        /// 初始化长页面控件
        /// </summary>
        public override int Initial()
        {
            try
            {
                // Bad JSON, or a missing Base or Extends section, throws inside this try and makes
                // Initial return -1.
                Attr = JsonConvert.DeserializeObject<DSlideLongPageWidgetAttr>(JsonObject.ToString());
                Initial(Attr.Base, Attr.Extends.ND);

                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// 加载并显示长页面控件
        /// </summary>
        private void LoadLongPageControls()
        {
            // Called only from OnRender right after _hiddenCanvas is created, so the canvas exists
            // here.
            if (GlobalParameters.GetIntParam(GlobalParamType.ScreenMode, 0) == 0) return;
             
            int longPageIndex = Attr.Extends.TP_Page_ID_ICON;
            if (longPageIndex <= 0)
            {
                return;
            }


            // The page id is offset by 3000 to find the child layout file; for example
            // TP_Page_ID_ICON 12 gives Pages\3012.json under the project folder, padded to four
            // digits.
            longPageIndex = longPageIndex + 3000;
            // 加载长页面JSON文件
            try
            {
                var pageFilePath = Path.Combine(DWidgetFactory.ProjectDir, $"Pages\\{longPageIndex:D4}.json");
                if (!File.Exists(pageFilePath))
                {
                    return;
                }

                var json = File.ReadAllText(pageFilePath);
                var jObject = JObject.Parse(json);
                var longPage = jObject["Widgets"] as JArray;

                // A file with no Widgets array, or an empty one, leaves the canvas with no
                // children and no size set here.
                if (longPage == null || !longPage.Any())
                {
                    return;
                }


                foreach (var item in longPage)
                {
                    var widget = DWidgetFactory.CreateWidget(item.ToString());
                    if (widget != null)
                    {
                        // Children are fully transparent so only the bitmap is seen, yet they stay
                        // hit-testable so presses can find them on the canvas.
                        widget.Opacity = 0;
                        widget.IsHitTestVisible = true;
                        widget.SetRect(widget.Geometry);
                        Canvas.SetLeft(widget, widget.Geometry.X);
                        Canvas.SetTop(widget, widget.Geometry.Y);
                        _hiddenCanvas.Children.Add(widget);
                        _childWidgets.Add(widget);

                        // Children share this widget's address controller, and their events are
                        // passed on through OnChildWidgetEvent.
                        widget.AddressController = AddressController;
                        widget.Handlers += OnChildWidgetEvent;
                    }

                }
                // 设置大画布尺寸（长页面可能超出屏幕）
                if (_longPageBitmap != null)
                {
                    // The bitmap is normally still null at this point because it loads later at
                    // idle priority, so the fallback size applies first and LoadLongPageBitmap
                    // overwrites it.
                    _hiddenCanvas.Width = _longPageBitmap.PixelWidth;
                    _hiddenCanvas.Height = _longPageBitmap.PixelHeight;
                }
                else
                {
                    // 如果没有位图，使用原来的计算方式
                    _hiddenCanvas.Width = GetLongPageWidth();
                    _hiddenCanvas.Height = GetLongPageHeight();
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// 计算长页面宽度
        /// </summary>
        private double GetLongPageWidth()
        {
            if (GlobalParameters.GetIntParam(GlobalParamType.ScreenMode, 0) == 0) return 0d;

            if (_childWidgets.Count > 0)
            {
                // Width is the rightmost child edge but at least twice the widget width; for
                // example an 800-wide widget with children reaching 1200 gives 1600.
                double maxX = _childWidgets.Max(w => w.Geometry.Right);
                return Math.Max(maxX, Geometry.Width * 2); // 至少2倍屏幕宽度
            }
            return Geometry.Width * 2;
        }

        /// <summary>
        /// 计算长页面高度
        /// </summary>
        private double GetLongPageHeight()
        {
            if (GlobalParameters.GetIntParam(GlobalParamType.ScreenMode, 0) == 0) return 0d;

            if (_childWidgets.Count > 0)
            {
                // Same rule vertically: children reaching y=1500 in a 480-tall widget give 1500,
                // while children reaching only 700 give 960.
                double maxY = _childWidgets.Max(w => w.Geometry.Bottom);
                return Math.Max(maxY, Geometry.Height * 2); // 至少2倍屏幕高度
            }
            return Geometry.Height * 2;
        }

        private void OnChildWidgetEvent(object sender, DWidgetEventArgs e)
        {
            if (GlobalParameters.GetIntParam(GlobalParamType.ScreenMode, 0) == 0) return;

            // Each child command and parameter is re-raised unchanged to this widget's own
            // listeners.
            NotifyHandler(e.Command, e.Param);
        }
        /// <summary>
        /// 加载长页面界面的静态位图
        /// </summary>
        private void LoadLongPageBitmap()
        {
            if (GlobalParameters.GetIntParam(GlobalParamType.ScreenMode, 0) == 0) return;
            if (_hasLoadedBitmap) return;


            // Unlike LoadLongPageControls, the raw id is passed to PageSnapshot without the 3000
            // offset.
            int longPageIndex = Attr.Extends.TP_Page_ID_ICON;
            if (longPageIndex <= 0)
                return;

            try
            {
                // 加载并渲染整个长页面为位图
                _longPageBitmap = PageSnapshot.LoadAndRenderLongPage(longPageIndex);

                if (_longPageBitmap != null)
                {
                    // 计算最大滚动偏移（现在基于整个页面尺寸）
                    if (Attr.Extends.Mode_Move == 0) // 横向移动
                    {
                        // The max offset is the image length minus the viewport; for example a
                        // 1600-px-wide image in an 800-px widget allows offsets 0 to 800, and an
                        // image narrower than the widget gives 0.
                        _maxScrollOffsetX = Math.Max(0, _longPageBitmap.PixelWidth - Geometry.Width);
                        _maxScrollOffsetY = 0; // 横向滑动时Y轴不滚动
                    }
                    else // 纵向移动 (Mode_Move == 1)
                    {
                        _maxScrollOffsetX = 0; // 纵向滑动时X轴不滚动
                        _maxScrollOffsetY = Math.Max(0, _longPageBitmap.PixelHeight - Geometry.Height);
                    }

                    // Set only when a bitmap came back, so a null result or an exception makes
                    // OnRender queue another attempt on its next pass.
                    _hasLoadedBitmap = true;

                    // 设置大画布尺寸
                    _hiddenCanvas.Width = _longPageBitmap.PixelWidth;
                    _hiddenCanvas.Height = _longPageBitmap.PixelHeight;
                }
            }
            catch (Exception ex)
            {
            }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (GlobalParameters.GetIntParam(GlobalParamType.ScreenMode, 0) == 0) return;

            // 🔥 滑动刚结束 200ms 内忽略所有按下（关键！）
            if ((DateTime.Now - _slideEndTime).TotalMilliseconds < ClickLockMs)
            {
                e.Handled = true;
                return;
            }

            base.OnMouseDown(e);

            // HitTestCore sends every press during inertia to this widget, so inertia stops here
            // and the press can begin a new tap or drag.
            if (_isInertiaScrolling)
            {
                _inertiaTimer.Stop();
                _isInertiaScrolling = false;
            }

            _dragStartPoint = e.GetPosition(this);
            _lastMoveDeltaX = 0;
            _lastMoveDeltaY = 0;
            _isDragging = true;
            _isClickMode = true;

            // 捕获按下时所有触及的子控件
            _pressedChildren.Clear();
            // The press point moves from viewport to canvas coordinates by adding the scroll
            // offsets; for example a press at y=100 with offset 300 is tested at canvas y=400.
            Point adjustedPoint = new Point(
                _dragStartPoint.X + _scrollOffsetX,
                _dragStartPoint.Y + _scrollOffsetY);

            var hitChildren = GetChildrenAtPoint(adjustedPoint);
            _pressedChildren.AddRange(hitChildren);
            _pressedChild = _pressedChildren.FirstOrDefault(); // 兼容原有点击触发逻辑

            // Capture keeps move and up events coming to this widget even when the pointer leaves
            // it mid-drag.
            CaptureMouse();

            // 只要按下有子控件，就阻止进入父容器拖动
            if (_pressedChildren.Count > 0)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// 获取指定点击点下有命中结果的子控件列表
        /// </summary>
        private List<DWidget> GetChildrenAtPoint(Point point)
        {
            if (GlobalParameters.GetIntParam(GlobalParamType.ScreenMode, 0) == 0) return new List<DWidget>();

            var children = new List<DWidget>();

            try
            {
                // Hit testing the transparent canvas finds the deepest visual under the point;
                // walking up the parents to the canvas collects that widget and its widget
                // ancestors innermost first, so FirstOrDefault picks the innermost.
                var hitTestResult = VisualTreeHelper.HitTest(_hiddenCanvas, point);
                if (hitTestResult != null)
                {
                    DependencyObject current = hitTestResult.VisualHit;
                    while (current != null && current != _hiddenCanvas)
                    {
                        if (current is DWidget widget && !children.Contains(widget))
                        {
                            children.Add(widget);
                        }
                        current = VisualTreeHelper.GetParent(current);
                    }
                }
            }
            catch (Exception ex)
            {
            }

            // After an exception, whatever was collected so far is returned, which may be an empty
            // list.
            return children;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (GlobalParameters.GetIntParam(GlobalParamType.ScreenMode, 0) == 0) return;
            // Only moves between a press handled here and its release count, since _isDragging is
            // set on press and cleared on release.
            if (!_isDragging) return;

            Point currentPoint = e.GetPosition(this);
            // dx and dy are measured from _dragStartPoint, which is the press point until dragging
            // starts and the previous move point afterwards, so during a drag they are per-event
            // steps.
            double dx = currentPoint.X - _dragStartPoint.X;
            double dy = currentPoint.Y - _dragStartPoint.Y;

            // 如果移动了一定距离，退出点击模式
            if (_isClickMode)
            {
                // Click mode ends after more than 5 px on either axis, even the one that does not
                // scroll; for example a 6 px sideways drift in vertical mode still starts a drag.
                if (Math.Abs(dx) > 5 || Math.Abs(dy) > 5)
                {
                    _isClickMode = false;
                    SendCancelSignalToPressedChildren(e);  // 处理多个控件
                    _pressedChildren.Clear();              // 清空子控件列表
                    _pressedChild = null;                  // 保持兼容
                    // 进入拖动
                }
            }

            // 拖动滚动
            if (!_isClickMode)
            {
                // Content moves opposite to the pointer: dragging up 20 px (dy = -20) adds 20 to
                // the vertical offset.
                if (Attr.Extends.Mode_Move == 0)
                    UpdateScrollOffset(-dx, 0);
                else
                    UpdateScrollOffset(0, -dy);

                _lastMoveDeltaX = dx;
                _lastMoveDeltaY = dy;
                _dragStartPoint = currentPoint;
                InvalidateVisual();
                e.Handled = true;
            }
        }

        /// <summary>
        /// 发送取消信号给所有按下的子控件
        /// </summary>
        private void SendCancelSignalToPressedChildren(MouseEventArgs originalEvent)
        {
            if (GlobalParameters.GetIntParam(GlobalParamType.ScreenMode, 0) == 0) return;

            try
            {
                foreach (var child in _pressedChildren)
                {
                    SendCancelSignalToChild(child, originalEvent);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// 发送取消信号给单个子控件
        /// </summary>
        private void SendCancelSignalToChild(DWidget child, MouseEventArgs originalEvent)
        {
            if (GlobalParameters.GetIntParam(GlobalParamType.ScreenMode, 0) == 0) return;

            try
            {
                // 保留原有设备和时间戳
                var device = originalEvent.MouseDevice;
                var timestamp = originalEvent.Timestamp;

                // 发送鼠标离开事件
                var leaveEvent = new MouseEventArgs(device, timestamp)
                {
                    RoutedEvent = UIElement.MouseLeaveEvent,
                    Source = child
                };
                // The synthetic leave and lost-capture events reuse the real device and timestamp
                // and are raised directly on the child, so it can drop its pressed state without a
                // click.
                child.RaiseEvent(leaveEvent);

                // 发送失去鼠标捕获事件
                var lostCaptureEvent = new MouseEventArgs(device, timestamp)
                {
                    RoutedEvent = UIElement.LostMouseCaptureEvent,
                    Source = child
                };
                child.RaiseEvent(lostCaptureEvent);
            }
            catch (Exception ex)
            {
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (GlobalParameters.GetIntParam(GlobalParamType.ScreenMode, 0) == 0) return;

            if (_isDragging)
            {
                _isDragging = false;
                // Releasing capture first returns mouse routing to whatever element is under the
                // pointer.
                ReleaseMouseCapture();

                bool passMouseUpToBase = true; // 是否将鼠标弹起事件交给基类处理

                // A tap is a release still in click mode with a child under the press point; other
                // releases, including taps on blank content, take the inertia branch.
                if (_isClickMode && _pressedChild != null)
                {
                    TriggerChildClick(_pressedChild, e);
                    e.Handled = true;                     // 必须阻止父容器拿到 MouseUp

                    // 清理点击状态
                    _pressedChildren.Clear();
                    _pressedChild = null;
                    passMouseUpToBase = false;
                }
                else
                {
                    // 拖动惯性
                    if (Attr.Extends.Mode_Move == 0)
                    {
                        // Velocity is half the last move step recorded on the final move, so it
                        // reflects only the final motion; for example a last step of 10 px left
                        // gives +5 px per tick.
                        _inertiaVelocityX = -_lastMoveDeltaX * 0.5;
                        // A velocity of 2 px per tick or less ends the drag without inertia.
                        if (Math.Abs(_inertiaVelocityX) > 2)
                            StartInertiaScroll();
                    }
                    else
                    {
                        _inertiaVelocityY = -_lastMoveDeltaY * 0.5;
                        if (Math.Abs(_inertiaVelocityY) > 2)
                            StartInertiaScroll();
                    }

                    SendReleaseSignalToPressedChildren(e);
                }

                if (passMouseUpToBase)
                {
                    base.OnMouseUp(e);
                }

                _pressedChildren.Clear();
                _pressedChild = null;
                // Starts the 200 ms window in which OnMouseLeftButtonDown ignores presses, after
                // drags and taps alike.
                _slideEndTime = DateTime.Now;
            }
            else
            {
                base.OnMouseUp(e);
            }
        }

        /// <summary>
        /// 发送释放信号给所有按下的子控件
        /// </summary>
        private void SendReleaseSignalToPressedChildren(MouseButtonEventArgs originalEvent)
        {
            if (GlobalParameters.GetIntParam(GlobalParamType.ScreenMode, 0) == 0) return;

            try
            {
                foreach (var child in _pressedChildren)
                {
                    SendReleaseSignalToChild(child, originalEvent);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// 发送释放信号给单个子控件
        /// </summary>
        private void SendReleaseSignalToChild(DWidget child, MouseButtonEventArgs originalEvent)
        {
            if (GlobalParameters.GetIntParam(GlobalParamType.ScreenMode, 0) == 0) return;

            try
            {
                // 保留原先的设备和时间戳，避免因时间不一致导致下级控件冷却判断失效
                var device = originalEvent.MouseDevice;
                var timestamp = originalEvent.Timestamp;

                // 发送鼠标左键释放事件
                var releaseArgs = new MouseButtonEventArgs(device, timestamp, MouseButton.Left)
                {
                    RoutedEvent = UIElement.MouseLeftButtonUpEvent,
                    Source = child
                };
                child.RaiseEvent(releaseArgs);

                // 发送鼠标离开事件
                var leaveArgs = new MouseEventArgs(device, timestamp)
                {
                    RoutedEvent = UIElement.MouseLeaveEvent,
                    Source = child
                };
                child.RaiseEvent(leaveArgs);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// 触发子控件点击事件
        /// </summary>
        private void TriggerChildClick(DWidget child, MouseButtonEventArgs originalEvent)
        {
            if (GlobalParameters.GetIntParam(GlobalParamType.ScreenMode, 0) == 0) return;

            try
            {
                var device = originalEvent.MouseDevice;
                var timestamp = originalEvent.Timestamp;

                // 发送鼠标释放事件
                var upArgs = new MouseButtonEventArgs(
                    device,
                    timestamp,
                    MouseButton.Left)
                {
                    RoutedEvent = UIElement.MouseLeftButtonUpEvent,
                    Source = child
                };
                // Only the button-up is raised on the child, with the real release's device and
                // timestamp.
                child.RaiseEvent(upArgs);
            }
            catch (Exception ex)
            {
            }
        }

        private void UpdateScrollOffset(double deltaX, double deltaY)
        {
            if (GlobalParameters.GetIntParam(GlobalParamType.ScreenMode, 0) == 0) return;

            if (Attr.Extends.Mode_Move == 0) // 横向移动
            {
                // Only the Mode_Move axis is applied and then clamped; for example offset 790 plus
                // 30 with max 800 becomes 800.
                _scrollOffsetX += deltaX;
                _scrollOffsetX = Math.Max(0, Math.Min(_maxScrollOffsetX, _scrollOffsetX));
            }
            else // 竖向移动 (Mode_Move == 1)
            {
                _scrollOffsetY += deltaY;
                _scrollOffsetY = Math.Max(0, Math.Min(_maxScrollOffsetY, _scrollOffsetY));
            }
        }


        private void StartInertiaScroll()
        {
            if (GlobalParameters.GetIntParam(GlobalParamType.ScreenMode, 0) == 0) return;

            // While this flag is set, HitTestCore returns this widget for every point, so any
            // press reaches OnMouseLeftButtonDown, which stops the timer.
            _isInertiaScrolling = true;
            _inertiaTimer.Start();
        }

        private void OnInertiaTick(object sender, EventArgs e)
        {
            if (GlobalParameters.GetIntParam(GlobalParamType.ScreenMode, 0) == 0) return;

            // 惯性衰减系数
            _inertiaVelocityX *= 0.92;
            _inertiaVelocityY *= 0.92;

            // At 0.92 per tick, a 10 px starting velocity falls below the 0.1 px stop threshold
            // after 56 ticks, about 0.9 s at 16 ms.
            bool continueScrolling = false;

            if (Attr.Extends.Mode_Move == 0) // 横向移动
            {
                if (Math.Abs(_inertiaVelocityX) > 0.1)
                {
                    _scrollOffsetX += _inertiaVelocityX;
                    // Reaching an end clamps the offset, but the velocity keeps decaying, so the
                    // timer runs on until it drops below 0.1.
                    _scrollOffsetX = Math.Max(0, Math.Min(_maxScrollOffsetX, _scrollOffsetX));
                    continueScrolling = true;
                }
            }
            else // 竖向移动 (Mode_Move == 1)
            {
                if (Math.Abs(_inertiaVelocityY) > 0.1)
                {
                    _scrollOffsetY += _inertiaVelocityY;
                    _scrollOffsetY = Math.Max(0, Math.Min(_maxScrollOffsetY, _scrollOffsetY));
                    continueScrolling = true;
                }
            }

            if (continueScrolling)
            {
                InvalidateVisual();
            }
            else
            {
                // Velocities are zeroed so a later release starts from its own last step only.
                _inertiaTimer.Stop();
                _isInertiaScrolling = false;
                _inertiaVelocityX = 0;
                _inertiaVelocityY = 0;
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The mask is drawn before any screen-mode check, so it is drawn whatever the mode.
            DrawDefaultMask(dc);

            if (GlobalParameters.GetIntParam(GlobalParamType.ScreenMode, 0) == 1)
            {
                // 初始化惯性滚动计时器
                if (_inertiaTimer == null)
                {
                    // The timer is created here on first render, and input handlers call it
                    // without creating it, so inertia relies on a render in screen mode 1 having
                    // run.
                    _inertiaTimer = new DispatcherTimer();
                    _inertiaTimer.Interval = TimeSpan.FromMilliseconds(16);
                    _inertiaTimer.Tick += OnInertiaTick;
                }

                // 创建大画布容器（长页面尺寸）
                if (_hiddenCanvas == null)
                {
                    _hiddenCanvas = new Canvas();
                    _hiddenCanvas.IsHitTestVisible = true;
                    _hiddenCanvas.Opacity = 0d;
                    // Registering the canvas as both visual and logical child puts it in this
                    // widget's tree, exposed through VisualChildrenCount and GetVisualChild, so
                    // hit testing and layout reach its widgets.
                    AddVisualChild(_hiddenCanvas);
                    AddLogicalChild(_hiddenCanvas);

                    // 加载控件
                    LoadLongPageControls();
                }

                // 如果还没有加载位图，则加载
                if (!_hasLoadedBitmap)
                {
                    // The bitmap loads at idle priority and, once loaded, forces another render,
                    // so the first frame shows only the mask and the page appears on a later pass.
                    System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                        new Action(() =>
                        {
                            LoadLongPageBitmap();
                            if (_hasLoadedBitmap)
                                InvalidateVisual();
                        }),
                        DispatcherPriority.ApplicationIdle);
                }
                else
                {
                    // 渲染背景位图（使用裁剪来显示当前可见部分）
                    if (_longPageBitmap != null)
                    {
                        // 创建裁剪区域，显示当前滚动位置对应的可见部分
                        dc.PushClip(new RectangleGeometry(new Rect(0, 0, Geometry.Width, Geometry.Height)));
                        
                        // 计算在长页面中的实际可见区域
                        Int32Rect cropRect;
                        // The crop starts at the scroll offset on the scroll axis and is at most
                        // the widget size; for example offset 800 on a 1600-px image in an 800-px
                        // widget crops x 800 to 1600, with offsets cut to whole pixels.
                        if (Attr.Extends.Mode_Move == 0) // 横向移动
                        {
                            // 横向移动：X轴根据滚动偏移变化，Y轴固定为0
                            cropRect = new Int32Rect(
                                (int)_scrollOffsetX,  // 从当前滚动位置开始
                                0,                    // Y轴从0开始（不移动）
                                (int)Math.Min(Geometry.Width, _longPageBitmap.PixelWidth - _scrollOffsetX),
                                (int)Math.Min(Geometry.Height, _longPageBitmap.PixelHeight));
                        }
                        else // 纵向移动 (Mode_Move == 1)
                        {
                            // 纵向移动：Y轴根据滚动偏移变化，X轴固定为0
                            cropRect = new Int32Rect(
                                0,                    // X轴从0开始（不移动）
                                (int)_scrollOffsetY,  // 从当前滚动位置开始
                                (int)Math.Min(Geometry.Width, _longPageBitmap.PixelWidth),
                                (int)Math.Min(Geometry.Height, _longPageBitmap.PixelHeight - _scrollOffsetY));
                        }

                        // 确保裁剪区域有效
                        if (cropRect.Width > 0 && cropRect.Height > 0)
                        {
                            // If the crop cannot be made, the frame is drawn without the bitmap,
                            // and Pop below still balances PushClip.
                            try
                            {
                                var croppedBitmap = new CroppedBitmap(_longPageBitmap, cropRect);
                                dc.DrawImage(croppedBitmap,
                                    new Rect(0, 0, cropRect.Width, cropRect.Height));
                            }
                            catch (Exception ex)
                            {
                            }
                        }

                        // After the clip is removed, the canvas is arranged at minus the scroll
                        // offsets, so child positions line up with the cropped image and with the
                        // offset added during hit testing.
                        dc.Pop();
                    }

                    // 渲染子控件（根据滚动偏移和移动模式）
                    _hiddenCanvas.Arrange(new Rect(-_scrollOffsetX, -_scrollOffsetY,
                        _hiddenCanvas.Width, _hiddenCanvas.Height));
                }
            }
        }


        protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters)
        {
            if (GlobalParameters.GetIntParam(GlobalParamType.ScreenMode, 0) == 0) return null;

            Point point = hitTestParameters.HitPoint;

            // 惯性滚动期间完全禁用内部命中测试
            if (_isInertiaScrolling)
                return new PointHitTestResult(this, point);

            // Maps the viewport point into canvas coordinates, the same mapping
            // OnMouseLeftButtonDown uses.
            Point adjustedPoint = new Point(
                point.X + _scrollOffsetX,
                point.Y + _scrollOffsetY);

            if (adjustedPoint.X >= 0 && adjustedPoint.X < _hiddenCanvas.Width &&
                adjustedPoint.Y >= 0 && adjustedPoint.Y < _hiddenCanvas.Height)
            {
                HitTestResult hitTestResult = VisualTreeHelper.HitTest(_hiddenCanvas, adjustedPoint);
                // While dragging, child hits are skipped so the widget itself stays the target of
                // the move events.
                if (hitTestResult != null && !_isDragging)
                {
                    return hitTestResult;
                }
            }

            // Points over the image but over no child still hit this widget so presses on blank
            // content can start a drag; points past the image return null.
            if (_longPageBitmap != null &&
                adjustedPoint.X >= 0 && adjustedPoint.X < _longPageBitmap.PixelWidth &&
                adjustedPoint.Y >= 0 && adjustedPoint.Y < _longPageBitmap.PixelHeight)
            {
                return new PointHitTestResult(this, point);
            }

            return null;
        }


        protected override Visual GetVisualChild(int index)
        {
            // Index 0 is the canvas, the only visual child, matching VisualChildrenCount.
            if (index == 0 && _hiddenCanvas != null)
            {
                return _hiddenCanvas;
            }
            return null;
        }

        protected override int VisualChildrenCount
        {
            get { return _hiddenCanvas != null ? 1 : 0; }
        }

        /// <summary>
        /// 绘制背景（如果有）
        /// </summary>
        public override int DrawBackground(DrawingContext dc)
        {
            return 0;
        }

        public override int CalculateAddrLen()
        {
            return 4;
        }

        /// <summary>
        /// 生成代码到项目文件中
        /// </summary>
        public override int Generate(int pageId, FileBuildTools buildTools)
        {
            // 计算832控件ID（如果有配置）
            int widgetID = 0;
            // The widget id is the build's MaxID plus the page id, and stays 0 when no page is
            // set; for example MaxID 100 and page id 12 give 112.
            if (Attr.Extends.TP_Page_ID_ICON > 0)
            {
                widgetID = buildTools.MaxID + Attr.Extends.TP_Page_ID_ICON;
            }

            // 生成触摸命令 A5H E0H
            var touchCommand = new TouchCommand();
            // With Use_Voice_ID set, Voice_ID goes in the bits above the low 10 of the page id;
            // for example voice 3 on page 5 gives 3 << 10 | 5 = 3077.
            touchCommand.PageId = (UInt16)(Attr.Extends.Use_Voice_ID == 0 ? pageId : (Attr.Extends.Voice_ID << 10 | pageId));
            {
                // With Use_Keying_KV set, the touch rectangle holds key values instead of
                // coordinates; since UInt16.MaxValue exceeds 255, the 0xFF00 form is taken, so
                // Keying_KV 5 gives Xs 0xFF04 and Xe 0xFF05, with Ys 0 and Ye 1.
                touchCommand.Xs = Attr.Extends.Use_Keying_KV != 0 ? (UInt16)(UInt16.MaxValue > 255 ? (0xFF00 | (Attr.Extends.Keying_KV - 1)) : (Attr.Extends.Keying_KV - 1)) : (UInt16)Geometry.X;
                touchCommand.Ys = Attr.Extends.Use_Keying_KV != 0 ? 0 : (UInt16)Geometry.Y;
                touchCommand.Xe = Attr.Extends.Use_Keying_KV != 0 ? (UInt16)(UInt16.MaxValue > 255 ? (0xFF00 | Attr.Extends.Keying_KV) : Attr.Extends.Keying_KV) : (UInt16)Geometry.Right;
                touchCommand.Ye = Attr.Extends.Use_Keying_KV != 0 ? 1 : (UInt16)Geometry.Bottom;
            }
            touchCommand.NextPage = UInt16.MaxValue;
            touchCommand.PicOn = UInt16.MaxValue;
            touchCommand.TPCode = (UInt16)(Attr.Extends.Auto_Up == 0 ? 0xFD0C : 0xFE0C);
            // TPFun is 16 bytes: the byte 0xFE, VP at 1-2, Mode_Move at 3, widget id at 4-5,
            // Speed_Slide at 6, and zeros from 7 through 15; byte casts keep only the low 8 bits.
            touchCommand.TPFun = new byte[16];
            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 0, 0xFE);
            ByteArrayHelper.WriteUInt16(ref touchCommand.TPFun, 1, Attr.Extends.VP);
            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 3, (byte)Attr.Extends.Mode_Move);
            ByteArrayHelper.WriteInt16(ref touchCommand.TPFun, 4, (Int16)widgetID);
            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 6, (byte)Attr.Extends.Speed_Slide);
            for (int i = 0; i < 9; i++)
            {
                ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 7 + i, 0);
            }

            buildTools.TouchConfigBuilder.Add(touchCommand);

            // A display-variable entry on the same VP carries the scroll axis, the widget id and
            // the corners of the widget's rectangle.
            var writeVariableCmd = new DisplayVariableInfo();
            writeVariableCmd.PageId = (UInt16)pageId;
            writeVariableCmd.Mode = (byte)DGUSDisplayVariableOption.Mode.Overlay;
            writeVariableCmd.Type = 0x07;
            writeVariableCmd.SP = 0xFFFF;
            writeVariableCmd.LenDsc = 9;
            writeVariableCmd.VP = Attr.Extends.VP;
            // Description layout: bytes 0x00, 0x01 and 0x01, then Mode_Move at 3, widget id and X,
            // Y, Right and Bottom as 16-bit values at offsets 4 to 12, and zeros from 14 through
            // 22.
            ByteArrayHelper.WriteByte(ref writeVariableCmd.Description, 0, 0x00);
            ByteArrayHelper.WriteByte(ref writeVariableCmd.Description, 1, 0x01); //  1页面
            ByteArrayHelper.WriteByte(ref writeVariableCmd.Description, 2, 0x01);  //  1控件
            ByteArrayHelper.WriteByte(ref writeVariableCmd.Description, 3, (byte)Attr.Extends.Mode_Move);  //  移动方向
            ByteArrayHelper.WriteUInt16(ref writeVariableCmd.Description, 4, (UInt16)widgetID);  // 2 Widget ID
            ByteArrayHelper.WriteUInt16(ref writeVariableCmd.Description, 6, (UInt16)Geometry.X);  // 2 B坐标
            ByteArrayHelper.WriteUInt16(ref writeVariableCmd.Description, 8, (UInt16)Geometry.Y);  // 2 C坐标
            ByteArrayHelper.WriteUInt16(ref writeVariableCmd.Description, 10, (UInt16)Geometry.Right); // 2 D坐标
            ByteArrayHelper.WriteUInt16(ref writeVariableCmd.Description, 12, (UInt16)Geometry.Bottom);// 2 D坐标
            for (int i = 0; i < 9; i++)
            {
                ByteArrayHelper.WriteByte(ref writeVariableCmd.Description, 14 + i, 0x00);
            }
            buildTools.DisplayVariableBuilder.Add(writeVariableCmd);
            return 0;
        }
    }
}
