/*
 * Implements a configurable touch button that both previews its behaviour in the editor and
 * serializes itself into device touch-configuration records. Settings are deserialized from the
 * widget JSON into Attr, and Button_Type selects one of six behaviours: pop-up menu,
 * increment/decrement, basic touch, synchronous data return, bit button, or slide icon selection.
 * On a preview press, the handlers capture a pressed-state image, run the type's action through
 * AddressController, and route timers and menu overlay clicks back into shared state such as
 * Capture, _pressedBtn and _menuShown. Generate later writes one TouchCommand per widget, whose
 * function-code bytes mirror the same Attr fields, plus variable-init or display-variable records
 * for some types.
 */
using DGUSIconLibrary;
using DGUSUtility.Common;
using VeldeZa.Tools;
using DGUSUtility.Tools;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;

namespace GalroBex.Widgets
{
    /// <summary>
    /// 功能按键
    /// </summary>
    public class DFunctionButtonWidget : DWidget
    {
        /// <summary>
        /// Type name matched against "Base.Type" when HandleMenuClick scans a menu page's widget
        /// list for other function buttons.
        /// </summary>
        public static readonly string s_widname = "FunctionButton";

        /// <summary>
        /// Set only by Initial; every handler, renderer and Generate method reads it, so calling
        /// them before a successful Initial finds it null.
        /// </summary>
        private Attribute.DFunctionButtonWidgetAttr Attr;

        /// <summary>
        /// True from a press that started on this widget until its release; the release handler
        /// ignores releases without it, and the timer and increment logic use it to tell whether
        /// the finger is still down.
        /// </summary>
        public bool Capture { get; private set; }
        /// <summary>
        /// Current button artwork, tracked by icon name, the URL resolved for the present size, and
        /// the loaded image.
        /// </summary>
        private DWidgetIconSource ButtonIcon;

        /// <summary>
        /// Snapshot of the Pic_On picture cut at this widget's rectangle, drawn over the icon while
        /// pressed.
        /// </summary>
        private BitmapSource _effectBmp;

        /// <summary>
        /// Widget rectangle in page coordinates, used as the crop area for the pressed-state
        /// snapshot.
        /// </summary>
        private Rect _effectRegionInPage ;

        /// <summary>
        /// Turned on after a press capture completes and off on release; OnRender draws _effectBmp
        /// only while this is set.
        /// </summary>
        private bool _showingEffect;

        /// <summary>
        /// One-second timer for the synchronous-return type: it fires once during a long press and
        /// then stops itself.
        /// </summary>
        private DispatcherTimer? timer;
        /// <summary>
        /// Repeat timer for the increment type; its interval is set at press time and adjusted on
        /// each tick.
        /// </summary>
        private DispatcherTimer? incrementTimer;

        /// <summary>
        /// Press start time, compared against the current time to speed up auto-repeat after three
        /// seconds.
        /// </summary>
        DateTime incrementPressStartTime;
        /// <summary>
        /// Gate checked by each repeat tick; cleared on release so a tick queued before Stop does
        /// nothing.
        /// </summary>
        bool isIncrementPressed;

        /// <summary>
        /// 本地模拟变量值
        /// </summary>
        int simulateValue;

        /// <summary>
        /// Menu item hit on press, holding its snapshot image (possibly null) and its KV; the
        /// overlay release handler writes the KV and clears it.
        /// </summary>
        private (Image GhostBtn, int Value)? _pressedBtn;

        // -------- 菜单层相关 --------
        private BitmapSource? _menuBmp;
        /// <summary>
        /// True while the pop-up menu overlay is up; presses on the widget are then routed to menu
        /// hit testing instead of the normal action.
        /// </summary>
        private bool _menuShown;
        /// <summary>
        /// Menu picture's placement on the overlay in screen coordinates; HandleMenuClick uses its
        /// origin to make click positions menu-relative.
        /// </summary>
        private Rect _menuAbsRect;
        /// <summary>
        /// Full-screen transparent canvas hosting the menu picture and any pressed-item ghost; null
        /// when no menu is shown.
        /// </summary>
        private Canvas? _overlay;

        /// <summary>
        /// Factory entry point: constructs the widget and returns null instead of a
        /// half-initialised object when Initial reports a nonzero status.
        /// </summary>
        public static DWidget Create(string type, JObject jsonObject)
        {
            var obj = new DFunctionButtonWidget(type, jsonObject);
            if (obj.Initial() != 0)
            {
                return null;
            }
            else
            {
                return obj;
            }
        }

        /// <summary>
        /// The constructor only wires timers; attributes are loaded later by Initial, which Create
        /// calls right after construction.
        /// </summary>
        public DFunctionButtonWidget(string type, JObject jsonObj) : base(type, jsonObj)
        {
            // Marks the widget as a touch control rather than a display control.
            Classification=DWidgetClassification.Touch;

            // Tick handler stops this timer after its first tick, so each Start yields at most one
            // tick.
            timer = new DispatcherTimer()
            {
                Interval = TimeSpan.FromMilliseconds(1000),
            };
            timer.Tick += TimerTick;

            // 初始化定时器，默认间隔实际上在 MouseDown 时动态计算
            incrementTimer = new DispatcherTimer();
            incrementTimer.Tick += IncrementTimer_Tick;
        }

        /// <summary>
        /// Returns 0 on success and -1 if any step throws, such as JSON that does not match the
        /// attribute class or an icon that fails to load.
        /// </summary>
        public override int Initial()
        {
            try
            {
                // Attributes are read from the widget's own JSON object held by the base class.
                Attr = JsonConvert.DeserializeObject<Attribute.DFunctionButtonWidgetAttr>(JsonObject.ToString());

                // Hands the common base settings and the ND field to the base class initialiser
                // before the widget-specific setup.
                Initial(Attr.Base, Attr.Extends.ND);

                // The local simulated value starts at the configured minimum.
                simulateValue = Attr.Extends.V_Min;

                // 读取背景图数据
                ReadEffectRegion();

                // 初始化图片
                InitImage();
                return 0;
            }
            catch (Exception ex)
            {
                return -1;
            }
        }



        /// <summary>
        /// Copies the widget geometry into the effect region; it runs synchronously, so the region
        /// is set before InitImage runs.
        /// </summary>
        private async void ReadEffectRegion()
        {
            _effectRegionInPage = new Rect(Geometry.X, Geometry.Y,Geometry.Width, Geometry.Height);
        }





        /// <summary>
        /// Crops the Pic_On page picture at the widget's rectangle on a worker thread and returns
        /// null for an empty region, a null capture or any exception.
        /// </summary>
        private async Task<BitmapSource?> CaptureEffectRegionAsync()
        {
            if (_effectRegionInPage.Width <= 0 || _effectRegionInPage.Height <= 0)
                return null;

            try
            {
                // Rectangle coordinates are truncated to integers, so a geometry of X 10.7 becomes
                // pixel column 10.
                BitmapSource? bmp = await Task.Run(() =>
                    PageSnapshot.CaptureRegion(
                        Attr.Extends.Pic_On,
                        new Int32Rect((int)_effectRegionInPage.X, (int)_effectRegionInPage.Y, (int)_effectRegionInPage.Width, (int)_effectRegionInPage.Height)
                    ));

                if (bmp != null)
                {
                    // Frozen so the bitmap built on the worker thread can be drawn by the UI
                    // thread.
                    if (bmp.CanFreeze) bmp.Freeze();
                    return bmp;
                }
            }
            catch
            {
                // 静默处理错误
            }

            return null;
        }

        /// <summary>
        /// Resolves the icon URL for the current widget size and loads the image with its
        /// background filtered, using 0x3F as the filter argument.
        /// </summary>
        private void InitImage()
        {
            ButtonIcon = new DWidgetIconSource()
            {
                Icon = Attr.Extends.Button_Icon,
                RealUrl = IconLibrary.GetIconUrl(Attr.Extends.Button_Icon, (int)Geometry.Width, (int)Geometry.Height),
                ImageData = null
            };

            ButtonIcon.ImageData = IconLibrary.GetIconAndFilterBackground(ButtonIcon.RealUrl, 0x3F);
        }

        /// <summary>
        /// Reloads the icon only when a resize changes the resolved URL; if the first load produced
        /// no image, it returns early and does not retry.
        /// </summary>
        private void ReinitImage()
        {
            if (ButtonIcon.ImageData == null) return;

            string newUrl = IconLibrary.GetIconUrl(ButtonIcon.Icon, (int)Geometry.Width, (int)Geometry.Height);
            if (newUrl != ButtonIcon.RealUrl)
            {
                ButtonIcon.RealUrl = newUrl;
                ButtonIcon.ImageData = IconLibrary.GetIconAndFilterBackground(ButtonIcon.RealUrl, 0x3F);
            }
        }

        /// <summary>
        /// Layering order: icon first, the pressed snapshot over it while a press is active, and
        /// the default mask last on top.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            ReinitImage();

            if (ButtonIcon.ImageData != null)
            {
                dc.DrawImage(ButtonIcon.ImageData, new Rect(0, 0, Geometry.Width, Geometry.Height));
            }

            if (_showingEffect && _effectBmp != null)
                dc.DrawImage(_effectBmp, new Rect(0, 0, Geometry.Width, Geometry.Height));

            DrawDefaultMask(dc);
        }

        /// <summary>
        /// Runs once, one second after a synchronous-return press; if the button is still held, it
        /// performs the "press held" transfer (state 2).
        /// </summary>
        private void TimerTick(object? sender, EventArgs e)
        {
            if (Capture)
            {
                OnSynchrodataReturnAction(2);
            }

            timer?.Stop();
        }

        /// <summary>
        /// 增量式定时器回调（长按触发）
        /// </summary>
        private void IncrementTimer_Tick(object? sender, EventArgs e)
        {
            // Ignores a tick delivered after release has cleared the press flag.
            if (!isIncrementPressed) return;

            // 计算按下的时长
            TimeSpan pressDuration = DateTime.Now - incrementPressStartTime;

            // 动态调整定时器间隔
            // 松开鼠标时 incrementTimer.Stop() 会被调用，确保不再有下一次 Tick
            if (pressDuration.TotalSeconds >= 3)
            {
                // 3 秒后提速为 0.05s
                incrementTimer!.Interval = TimeSpan.FromMilliseconds(50);
            }
            else
            {
                // 初始或前 3 秒为 0.2s
                incrementTimer!.Interval = TimeSpan.FromMilliseconds(200);
            }

            // Every tick performs one step, so with the 200 ms interval a 3-second hold gives
            // about 15 steps, then roughly 20 per second.
            OnIncrementalAdjustmentAction();
        }

        /// <summary>
        /// async void because it awaits the snapshot capture, so the release handler can run while
        /// the capture is still pending.
        /// </summary>
        protected override async void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (_menuShown)
            {
                // While the menu is shown, a press on the button itself is treated as a menu
                // click, and Capture stays false, so the following release is ignored here.
                HandleMenuClick(e);
                return;
            }

            base.OnMouseLeftButtonDown(e);
            Focus();
            // Set before the await so a release arriving during the capture can clear it.
            Capture = true;

            try
            {
                // The capture result is stored even if the press has already ended; _showingEffect
                // below decides whether it is drawn.
                _effectBmp = await CaptureEffectRegionAsync();
            }
            catch (Exception)
            {
                _effectBmp = null;  
            }

            // A release that arrived during the capture has already ended the press.
            _showingEffect = Capture;
            InvalidateVisual();

            // Without an address controller only the visual press effect happens; none of the
            // type-specific actions below run.
            if (AddressController == null) return;

            switch (Attr.Extends.Button_Type)
            {
                case 0:
                    // The menu picture is captured on press so that the release handler can show
                    // it.
                    _menuBmp = await CaptureMenuAsync();
                    break;
                case 1:
                    // Taken from Capture so a release during the awaited capture does not start
                    // auto-repeat.
                    isIncrementPressed = Capture;
                    incrementPressStartTime = DateTime.Now;

                    // 1. 立即执行第一次单次调整（无论什么模式，按下瞬间都要加一次）
                    OnIncrementalAdjustmentAction();

                    // 2. 如果模式是“长按连续加”(Key_Mode == 0)
                    if (Attr.Extends.Key_Mode == 0 && isIncrementPressed)
                    {
                        // 设置初始间隔
                        incrementTimer!.Interval = TimeSpan.FromMilliseconds(200);

                        // 启动定时器
                        incrementTimer.Start();
                    }

                    break;
                case 2:
                    // Basic touch in preview forwards the configured key value to the keyboard
                    // input controller.
                    KeyboardInputController.GetInstance()!.InputIntKey(Attr.Extends.KV);
                    break;
                case 3:
                    // 同步回传
                    OnSynchrodataReturnAction(1);

                    // 启动1s计时
                    timer!.Start();
                    break;
                case 4:
                    // 按下触发
                    OnBitButtonAction(MouseButtonState.Pressed);
                    break;
            }
        }

        /// <summary>
        /// Hit-tests a click against the touch buttons defined on the menu's own page JSON and
        /// records the hit item, so the overlay release handler can write its value.
        /// </summary>
        private void HandleMenuClick(MouseButtonEventArgs e)
        {
            // Position relative to the overlay, which spans the screen, so it is comparable with
            // _menuAbsRect.
            var pos = e.GetPosition(_overlay);
            if (!_menuAbsRect.Contains(pos)) return;

            // Converts to menu-relative coordinates, e.g. a click at (330, 140) with the menu at
            // (300, 100) gives (30, 40).
            double x = pos.X - _menuAbsRect.X;
            double y = pos.Y - _menuAbsRect.Y;

            // 读取菜单 JSON
            int picMenu = Attr.Extends.Pic_Menu;
            // Page files are named with three digits, so Pic_Menu 7 reads "Pages\007.json" under
            // the project directory.
            string jsonPath = System.IO.Path.Combine(DWidgetFactory.ProjectDir, $"Pages\\{picMenu:D3}.json");
            if (!File.Exists(jsonPath))
            {
                // With no page description there is nothing to hit-test, so the menu closes at
                // once.
                EndMenuInput();
                return;
            }

            var root = JObject.Parse(File.ReadAllText(jsonPath));
            if (root["Widgets"] is not JArray widgets || !widgets.Any())
            {
                EndMenuInput();
                return;
            }

            int screenW = GlobalParameters.GetIntParam(GlobalParamType.ScreenWidth, 800);
            int screenH = GlobalParameters.GetIntParam(GlobalParamType.ScreenHeight, 480);
            // Menu origin inside its page picture, from fractions of the screen, e.g. 0.25 × 800
            // gives 200.
            double refX = Attr.Extends.Menu_XS * screenW;
            double refY = Attr.Extends.Menu_YS * screenH;

            foreach (var w in widgets)
            {
                // Only function buttons on the menu page are candidates.
                if (w["Base"]?["Type"]?.Value<string>() != DFunctionButtonWidget.s_widname) continue;

                var ext = w["Extends"] as JObject;
                // Only basic-touch items (Button_Type 2) count as menu entries.
                if (ext == null || ext["Button_Type"]?.Value<int>() != 2) continue; // 仅触控

                double x0 = (w["Base"]?["X"]?.Value<double>()).GetValueOrDefault();
                double y0 = (w["Base"]?["Y"]?.Value<double>()).GetValueOrDefault();
                double bw = (w["Base"]?["W"]?.Value<double>()).GetValueOrDefault();
                double bh = (w["Base"]?["H"]?.Value<double>()).GetValueOrDefault();
                // Item rectangle shifted into menu-relative coordinates, e.g. an item at page X
                // 250 with refX 200 starts at 50.
                var btnAbs = new Rect(x0 - refX, y0 - refY, bw, bh);

                // The first item containing the point wins; later overlapping items are not
                // checked.
                if (!btnAbs.Contains(new Point(x, y))) continue;

                // 命中
                int kv = ext["KV"]?.Value<int>() ?? 0;
                // A missing or negative Pic_On means no pressed-state snapshot for the item.
                int picSnap = ext["Pic_On"]?.Value<int>() ?? -1;
                BitmapSource? snap = null;

                if (picSnap >= 0)
                {
                    int gx = (int)Math.Round(x0);
                    int gy = (int)Math.Round(y0);
                    int gw = (int)Math.Round(bw);
                    int gh = (int)Math.Round(bh);

                    // Cuts the item's pressed look from its Pic_On picture using the item's page
                    // coordinates, rounded to whole pixels.
                    snap = PageSnapshot.CaptureRegion(picSnap, new Int32Rect(gx, gy, gw, gh));
                    snap?.Freeze();

                    var ghost = new Image { Source = snap };
                    // Places the ghost on the overlay at the menu's screen position plus the
                    // item's menu-relative offset, so it covers the item exactly.
                    Canvas.SetLeft(ghost, _menuAbsRect.X + (x0 - refX));
                    Canvas.SetTop(ghost, _menuAbsRect.Y + (y0 - refY));
                    _overlay.Children.Add(ghost);
                    _pressedBtn = (ghost, kv);
                }
                else
                {
                    // 没快照也记下值，保证松手能写
                    _pressedBtn = (null!, kv);
                }

                // Marks the press as handled once an item is hit; clicks on empty space fall
                // through and leave _pressedBtn unchanged.
                e.Handled = true;
                return;
            }
            // 点到空白 → 不立刻收，等松手
        }

        /// <summary>
        /// 供 HandleMenuClick 调用的清理函数
        /// </summary>
        private void EndMenuInput()
        {
            // Clearing the flag first returns presses on the button to their normal handling.
            _menuShown = false;
            HideMenuOverlay();
        }



        /// <summary>
        /// Crops the menu area (Menu_XS..Menu_XE, Menu_YS..Menu_YE as screen fractions) from the
        /// Pic_Menu picture, e.g. 0.25 to 0.75 on an 800-wide screen gives X 200 and width 400.
        /// </summary>
        private async Task<BitmapSource?> CaptureMenuAsync()
        {
            int sw = GlobalParameters.GetIntParam(GlobalParamType.ScreenWidth, 800);
            int sh = GlobalParameters.GetIntParam(GlobalParamType.ScreenHeight, 480);

            int xs = (int)Math.Round(Attr.Extends.Menu_XS * sw);
            int ys = (int)Math.Round(Attr.Extends.Menu_YS * sh);
            int xe = (int)Math.Round(Attr.Extends.Menu_XE * sw);
            int ye = (int)Math.Round(Attr.Extends.Menu_YE * sh);

            var bmp = await Task.Run(() =>
                PageSnapshot.CaptureRegion(Attr.Extends.Pic_Menu,
                                                     new Int32Rect(xs, ys, xe - xs, ye - ys)));
            // Frozen so the worker-thread result can be used by UI elements.
            bmp?.Freeze();
            return bmp;
        }

        /// <summary>
        /// Builds the overlay only once; _menuAbsRect must already be set, because the menu picture
        /// is placed from it.
        /// </summary>
        private void ShowMenuOverlay()
        {
            // Guard against stacking a second overlay while one is already attached.
            if (_overlay != null) return;                       // 已显示

            // 1. 屏幕尺寸
            int sw = GlobalParameters.GetIntParam(GlobalParamType.ScreenWidth, 800);
            int sh = GlobalParameters.GetIntParam(GlobalParamType.ScreenHeight, 480);

            // 2. 透明覆盖整屏
            _overlay = new Canvas
            {
                Background = Brushes.Transparent,
                IsHitTestVisible = true,
                Width = sw,
                Height = sh
            };

            // 3. 把预览图贴到屏幕坐标上
            var img = new Image { Source = _menuBmp };
            Canvas.SetLeft(img, _menuAbsRect.X);   // 已在上文算好
            Canvas.SetTop(img, _menuAbsRect.Y);
            _overlay.Children.Add(img);

            // Presses anywhere on the overlay go to menu hit testing, including presses outside
            // the menu, which HandleMenuClick ignores.
            _overlay.MouseLeftButtonDown += (s, e) => {
                var screenPos = e.GetPosition(Application.Current.MainWindow);
                HandleMenuClick(e);          // 只处理点击，无拖拽
            };

            // The overlay is attached only when the main window's content is a Panel; _menuShown
            // is set in either case.
            if (Application.Current.MainWindow.Content is Panel mainPanel)
            {
                mainPanel.Children.Add(_overlay);
            }

            _menuShown = true;
            
            // 4. 松手即结束菜单；按中菜单项时先写入其KV
            _overlay.MouseLeftButtonUp += (s, e) => {

                // Matches only when a menu item was hit on press; a press on empty space skips
                // straight to closing.
                if (_pressedBtn is var (ghost, val))
                {
                    // 1) 把“提前盖死”的快照隐藏
                    _overlay.Children.Remove(ghost);

                    // 2) 写 KV → 系统立刻贴“真实下一页”图片
                    AddressController?.WriteWORD((int)Attr.Extends.VP, (ushort)val);
                    _pressedBtn = null;
                }

                // 3) 结束菜单（点到空白也在松手时收起）
                EndMenuInput();
            };
        }

        /// <summary>
        /// Detaches the overlay from the main panel and drops the reference, so the next
        /// ShowMenuOverlay builds a new one.
        /// </summary>
        private void HideMenuOverlay()
        {
            if (_overlay == null) return;

            if(Application.Current.MainWindow.Content is Panel mainPanel)
            {
                mainPanel.Children.Remove(_overlay);
            }


            _overlay = null;      // 释放
        }



        /// <summary>
        /// Every branch below runs only for a release that ends a press begun on this widget.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);

            if (!Capture) return;

            // Clearing Capture here is also what a pending press capture checks before turning the
            // effect on.
            Capture = false;
            _showingEffect = false;
            InvalidateVisual();

            switch (Attr.Extends.Button_Type)
            {
                case 0:
                    // If the press-time capture has not produced a bitmap yet, the menu is not
                    // shown on this release.
                    if (_menuBmp == null)
                    {
                        CaptureMenuAsync();          // 没成功就再来一次
                        break;
                    }

                    // 2. 计算老显示图绝对坐标（只算一次）
                    if (!_menuShown)                     // 点击收菜单时也会触发 Down，要判断
                    {
                        int sw = GlobalParameters.GetIntParam(GlobalParamType.ScreenWidth, 800);
                        int sh = GlobalParameters.GetIntParam(GlobalParamType.ScreenHeight, 480);
                        // Display position comes from Disp_MenuX/Y as screen fractions, e.g. 0.5 ×
                        // 480 gives Y 240.
                        int dispX = (int)Math.Round(Attr.Extends.Disp_MenuX * sw);
                        int dispY = (int)Math.Round(Attr.Extends.Disp_MenuY * sh);

                        // BitmapSource.Width and Height are in device-independent units, which
                        // equal pixels only at 96 DPI.
                        _menuAbsRect = new Rect(dispX, dispY, _menuBmp.Width, _menuBmp.Height);

                        ShowMenuOverlay();                   // 弹层显示
                    }
                    break;
                case 1:
                    // Cleared before stopping so a tick already queued returns early.
                    isIncrementPressed = false;
                    incrementTimer!.Stop();
                    break;
                
                case 2:
                case 3:
                    // For basic touch and synchronous return, a non-negative Pic_Next is passed as
                    // text with code 1 to the notification handler.
                    if(Attr.Extends.Pic_Next >= 0 )
                        NotifyHandler(1, Attr.Extends.Pic_Next.ToString());

                    if (Attr.Extends.Button_Type == 3)
                    {
                        // Stopping here means a release within one second prevents the "press
                        // held" transfer.
                        timer!.Stop();

                        // 同步回传(松手)
                        OnSynchrodataReturnAction(3);
                    }
                    break;
                case 4:
                    // 抬起触发
                    OnBitButtonAction(MouseButtonState.Released);
                    break;
            }
        }

        /// <summary>
        /// 增量调整按键操作
        /// </summary>
        private void OnIncrementalAdjustmentAction()
        {
            if (AddressController == null) return;

            // The simulated value stays the start value only when VP_Mode is negative; every other
            // mode reads the live value below.
            int currentVal = simulateValue;

            // 确定数据范围和类型
            int minVal = Attr.Extends.V_Min;
            int maxVal = Attr.Extends.V_Max;

            if (Attr.Extends.VP_Mode == 0) // 整字 (16-bit WORD)
            {
                currentVal = AddressController.ReadWORD(Attr.Extends.VP);
                // The configured range is cast to the width of the target, so bounds outside
                // 0..65535 or 0..255 wrap.
                minVal = (ushort)Attr.Extends.V_Min;
                maxVal = (ushort)Attr.Extends.V_Max;
            }
            else if (Attr.Extends.VP_Mode == 1) // 高字节 (Byte)
            {
                currentVal = AddressController.ReadWORDH(Attr.Extends.VP);
                minVal = (byte)Attr.Extends.V_Min; ;
                maxVal = (byte)Attr.Extends.V_Max;
            }
            else if (Attr.Extends.VP_Mode == 2) // 低字节 (Byte)
            {
                currentVal = AddressController.ReadWORDL(Attr.Extends.VP);
                minVal = (byte)Attr.Extends.V_Min; ;
                maxVal = (byte)Attr.Extends.V_Max;
            }
            else if (Attr.Extends.VP_Mode > 2) // 位模式,写0或者1
            {
                // Bit modes read the single bit named by Write_Bit, giving a range of 0 to 1.
                currentVal = AddressController.ReadBit(Attr.Extends.VP, (Byte)Attr.Extends.Write_Bit);
                minVal = 0;
                maxVal = 1;
            }

            // 计算步进
            int step = Attr.Extends.Adj_Step;

            // Example for decrement with range 0..10 and step 3: from 1 the value becomes -2; mode
            // 0 holds it at 0, any other Return_Mode wraps it to 10.
            if (Attr.Extends.Adj_Mode == 0) // 递减
            {
                currentVal -= step;
                if (currentVal < minVal)
                {
                    // 触底，种类处理
                    if (Attr.Extends.Return_Mode == 0)
                    {
                        currentVal = minVal; // 到底保持数据最小值
                    }
                    else
                    {
                        currentVal = maxVal; // 循环切换数据最大值
                    }
                }
            }
            else // 递增
            {
                // Example for increment with range 0..10 and step 3: from 9 the value becomes 12;
                // mode 0 holds it at 10, otherwise it wraps to 0.
                currentVal += step;
                if (currentVal > maxVal)
                {
                    // 触顶处理
                    if (Attr.Extends.Return_Mode == 0)
                    {
                        currentVal = maxVal;// 到顶保持数据最大值
                    }
                    else
                    {
                        currentVal = minVal;// 循环切换数据最小值
                    }
                }
            }

            // 写入逻辑
            if (Attr.Extends.VP_Mode == 0)
            {
                AddressController!.WriteWORD(Attr.Extends.VP, (ushort)currentVal);
            }
            else if (Attr.Extends.VP_Mode == 1)
            {
                AddressController!.WriteWORDH(Attr.Extends.VP, (byte)currentVal);
            }
            else if (Attr.Extends.VP_Mode == 2)
            {
                AddressController!.WriteWORDL(Attr.Extends.VP, (byte)currentVal);
            }
            else if (Attr.Extends.VP_Mode > 2)
            {
                AddressController!.WriteBit(Attr.Extends.VP, (Byte)Attr.Extends.Write_Bit, (Byte)currentVal);
            }
        }

        /// <summary>
        /// Preview of synchronous return: state 1 is press, 2 is held for one second, 3 is release;
        /// each seeds its source address from VALUEn if it reads zero, then copies LENn from source
        /// to target.
        /// </summary>
        private void OnSynchrodataReturnAction(int state)
        {
            try
            {
                if (AddressController == null)
                {
                    return;
                }

                // Unknown states get length 0 and stop at the length check below.
                int len = state switch { 1 => Attr.Extends.LEN1, 2 => Attr.Extends.LEN2, 3 => Attr.Extends.LEN3, _ => 0 };
                // The length must be positive and even, e.g. 4 passes while 3 or 0 returns without
                // any transfer.
                if (len <= 0 || len % 2 != 0)
                {
                    return;
                }

                byte[] data = [];
                // 按下时写入寄存器原有数据
                if (state == 1)
                {
                    // Press transfer is enabled only when TP_ON_Mode is 1.
                    if (Attr.Extends.TP_ON_Mode != 1) return;

                    // 写入
                    if (AddressController.ReadWORD(Attr.Extends.VP1S) == 0)
                    {
                        var wd = ParseData(Attr.Extends.VALUE1);
                        if (wd.Length > 0)
                        {
                            AddressController.WriteArray(Attr.Extends.VP1S, ref wd);
                        }
                    }

                    // 读取
                    data = AddressController.ReadArray(Attr.Extends.VP1S, Attr.Extends.LEN1);
                    var hex = BitConverter.ToString(data).Replace("-", "");

                    if (Attr.Extends.TP_ON_Mode == 1)
                    {
                        AddressController.WriteArray(Attr.Extends.VP1T, ref data);
                        var hex2 = BitConverter.ToString(AddressController.ReadArray(Attr.Extends.VP1T, Attr.Extends.LEN1)).Replace("-", "");
                    }


                }
                else if (state == 2)
                {
                    // The held-press transfer is enabled only when TP_ON_Continue_Mode is 1.
                    if (Attr.Extends.TP_ON_Continue_Mode != 1) return;

                    // 写入
                    if (AddressController.ReadWORD(Attr.Extends.VP2S) == 0)
                    {
                        var wd = ParseData(Attr.Extends.VALUE2);
                        if (wd.Length > 0)
                        {
                            AddressController.WriteArray(Attr.Extends.VP2S, ref wd);
                        }
                    }

                    // 读取
                    data = AddressController.ReadArray(Attr.Extends.VP2S, Attr.Extends.LEN2);
                    var hex = BitConverter.ToString(data).Replace("-", "");

                    if (Attr.Extends.TP_ON_Continue_Mode == 1)
                    {
                        AddressController.WriteArray(Attr.Extends.VP2T, ref data);
                    }
                }
                // 松手时写入寄存器新数据
                else if (state == 3)
                {
                    // The release transfer is enabled only when TP_OFF_Mode is 1.
                    if (Attr.Extends.TP_OFF_Mode != 1) return;

                    // 写入
                    if (AddressController.ReadWORD(Attr.Extends.VP3S) == 0)
                    {
                        var wd = ParseData(Attr.Extends.VALUE3);
                        if (wd.Length > 0)
                        {
                            AddressController.WriteArray(Attr.Extends.VP3S, ref wd);
                        }
                    }
                    // 读取 
                    data = AddressController.ReadArray(Attr.Extends.VP3S, Attr.Extends.LEN3);
                    var hex = BitConverter.ToString(data).Replace("-", "");

                    if (Attr.Extends.TP_OFF_Mode == 1)
                    {
                        AddressController.WriteArray(Attr.Extends.VP3T, ref data);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any controller or parse failure is reported in a message box instead of
                // propagating into the mouse handler.
                MessageBox.Show("操作失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Applies the bit-button rule to the Bit_Pos bit of VP: mode 0 clears it on press, 1 sets
        /// it on press, 2 toggles on both press and release, 3 toggles on press only.
        /// </summary>
        private void OnBitButtonAction(MouseButtonState state)
        {
            if (AddressController == null) return;

            // 写0
            if (Attr.Extends.Adj_Mode == 0 && state == MouseButtonState.Pressed)
            {
                AddressController.WriteBit(Attr.Extends.VP, (Byte)Attr.Extends.Bit_Pos, 0);
            }
            // 写1
            else if (Attr.Extends.Adj_Mode == 1 && state == MouseButtonState.Pressed)
            {
                AddressController.WriteBit(Attr.Extends.VP, (Byte)Attr.Extends.Bit_Pos, 1);
            }
            // 按下取反,松手取反
            else if (Attr.Extends.Adj_Mode == 2)
            {
                // Mode 2 ignores the button state, so a press and its release flip the bit twice
                // and restore it.
                Byte bitValue = AddressController.ReadBit(Attr.Extends.VP, (Byte)Attr.Extends.Bit_Pos);
                AddressController.WriteBit(Attr.Extends.VP, (Byte)Attr.Extends.Bit_Pos, (Byte)(bitValue == 0 ? 1 : 0));
            }
            // 按下取反
            else if (Attr.Extends.Adj_Mode == 3 && state == MouseButtonState.Pressed)
            {
                Byte bitValue = AddressController.ReadBit(Attr.Extends.VP, (Byte)Attr.Extends.Bit_Pos);
                AddressController.WriteBit(Attr.Extends.VP, (Byte)Attr.Extends.Bit_Pos, (Byte)(bitValue == 0 ? 1 : 0));
            }
        }

        /// <summary>
        /// Draws only the icon, without the pressed snapshot or the mask that OnRender adds.
        /// </summary>
        public override int DrawBackground(DrawingContext dc)
        {
            if (ButtonIcon.ImageData != null)
            {
                dc.DrawImage(ButtonIcon.ImageData, new Rect(0, 0, Geometry.Width, Geometry.Height));
            }

            return 0;
        }

        /// <summary>
        /// Exposes the button type as the widget's return mode.
        /// </summary>
        public override int ReturnMode() => Attr.Extends.Button_Type;

        /// <summary>
        /// Number of variable address groups the widget occupies per type; a Button_Type outside
        /// 0..5 gets 0.
        /// </summary>
        public override int CalculateAddrLen()
        {
            int len = 0;
            switch (Attr.Extends.Button_Type)
            {
                case 0:
                    {
                        // 屏幕弹出菜单,占用一组变量地址,用于写入ADDR
                        len = 1;
                        break;
                    }
                case 1:
                    {
                        // 递增/减按键, 占用一组变量地址, 用于调整数据
                        len = 1;
                        break;
                    }
                case 2:
                    // 基本触控，不占用变量地址
                    len = 0;
                    break;
                case 3:
                    // 同步回传, 不占用变量地址
                    len = 0;
                    break;
                case 4:
                    // 位按键, 占用一组变量地址, 用于按下轻松手修改
                    len = 1;
                    break;
                case 5:
                    // 滑动图标选择, 占用一组变量地址, 用于调整数据
                    len = 4;
                    break;
            }

            return len;
        }

        /// <summary>
        /// Emits the device records for the configured type; an unknown type emits nothing, and the
        /// result is 0 in every case.
        /// </summary>
        public override int Generate(int pageId, FileBuildTools buildTools)
        {
            switch (Attr.Extends.Button_Type)
            {
                case 0:
                    GeneratePopupMenu(pageId, buildTools);
                    break;
                case 1:
                    GenerateIncrementalAdjustment(pageId, buildTools);
                    break;
                case 2:
                    GenerateBasicTouch(pageId, buildTools);
                    break;
                case 3:
                    GenerateSynchrodataReturn(pageId, buildTools);
                    break;
                case 4:
                    GenerateBitButton(pageId, buildTools);
                    break;
                case 5:
                    GenerateSlideIconSelection(pageId, buildTools);
                    break;
            }
            return 0;
        }

        /// <summary>
        /// 屏幕弹出菜单
        /// </summary>
        /// <param name="pageId">页面ID</param>
        /// <param name="buildTools">文件生成工具</param>
        private void GeneratePopupMenu(int pageId, FileBuildTools buildTools)
        {
            TouchCommand touchCommand = new TouchCommand();

            // 触发预置位ID; 触发SPID
            touchCommand.PageId = (UInt16)(Attr.Extends.Use_Voice_ID == 0 ? pageId : ((Attr.Extends.Voice_ID << 10) | (UInt16)pageId));

            // 区域坐标
            touchCommand.Xs = (int)(Attr.Extends.Use_Keying_KV == 0 ? (UInt16)Geometry.X : (UInt16)(0xFF00 | (Attr.Extends.Keying_KV - 1)));
            touchCommand.Ys = (int)(Attr.Extends.Use_Keying_KV == 0 ? (UInt16)Geometry.Y : (UInt16)0x00);
            touchCommand.Xe = (int)(Attr.Extends.Use_Keying_KV == 0 ? (UInt16)Geometry.Right : (UInt16)(0xFF00 | Attr.Extends.Keying_KV));
            touchCommand.Ye = (int)(Attr.Extends.Use_Keying_KV == 0 ? (UInt16)Geometry.Bottom : (UInt16)0x01);


            // 触摸按下后要切换的图片ID
            touchCommand.NextPage = (UInt16)0xFF00;

            // 当前页面触摸蒙版截图图片ID
            touchCommand.PicOn = (UInt16)(Attr.Extends.Pic_On < 0 ? 0xFF00 : Attr.Extends.Pic_On);

            // 触控码
            touchCommand.TPCode = Attr.Extends.Auto_Up == 0 ? (UInt16)0xFD01 : (UInt16)0xFE01;

            // 菜单功能码
            touchCommand.TPFun = new byte[32];
            // 数据类型转换
            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 0, 0xFE);
            // Bytes 1-2 hold the variable address that receives the chosen menu item's value.
            ByteArrayHelper.WriteUInt16(ref touchCommand.TPFun, 1, Attr.Extends.VP);

            byte mode = (byte)Attr.Extends.VP_Mode;
            // Bit modes are packed as 0x10 plus the bit number, e.g. Write_Bit 3 gives 0x13, while
            // word and byte modes 0..2 pass through unchanged.
            if (mode > 2) // 3=第0位,4=第1位...
            {
                mode = (byte)(0x10 | (Attr.Extends.Write_Bit & 0x0F));
            }
            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 3, mode);

            ByteArrayHelper.WriteUInt16(ref touchCommand.TPFun, 4, (UInt16)Attr.Extends.Pic_Menu);

            // 菜单区域 (VPs)
            UInt16 rel_X = (UInt16)Math.Round(Attr.Extends.Menu_XS * GlobalParameters.GetIntParam(GlobalParamType.ScreenWidth));
            UInt16 rel_Y = (UInt16)Math.Round(Attr.Extends.Menu_YS * GlobalParameters.GetIntParam(GlobalParamType.ScreenHeight));
            UInt16 rel_XE = (UInt16)Math.Round(Attr.Extends.Menu_XE * GlobalParameters.GetIntParam(GlobalParamType.ScreenWidth));
            UInt16 rel_YE = (UInt16)Math.Round(Attr.Extends.Menu_YE * GlobalParameters.GetIntParam(GlobalParamType.ScreenHeight));
            // Bytes 6-13 hold the menu crop rectangle as start X, start Y, end X and end Y.
            ByteArrayHelper.WriteUInt16(ref touchCommand.TPFun, 6, rel_X);
            ByteArrayHelper.WriteUInt16(ref touchCommand.TPFun, 8, rel_Y);
            ByteArrayHelper.WriteUInt16(ref touchCommand.TPFun, 10, rel_XE);
            ByteArrayHelper.WriteUInt16(ref touchCommand.TPFun, 12, rel_YE);

            // 菜单显示区域
            UInt16 disp_X = (UInt16)Math.Round(Attr.Extends.Disp_MenuX * GlobalParameters.GetIntParam(GlobalParamType.ScreenWidth));
            ByteArrayHelper.WriteUInt16(ref touchCommand.TPFun, 14, disp_X);
            // Byte 16 is a 0xFE marker placed between the display X at bytes 14-15 and the display
            // Y at bytes 17-18.
            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 16, (Byte)0xFE);
            UInt16 disp_Y = (UInt16)Math.Round(Attr.Extends.Disp_MenuY * GlobalParameters.GetIntParam(GlobalParamType.ScreenHeight));
            ByteArrayHelper.WriteUInt16(ref touchCommand.TPFun, 17, disp_Y);
            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 19, (Byte)Attr.Extends.Filter_Set); // 屏幕弹出菜单过滤设置

            // 预留
            for (int i = 0; i < 12; i++)
            {
                ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 20 + i, 0x00);
            }

            buildTools.TouchConfigBuilder.Add(touchCommand);
        }

        /// <summary>
        /// 递增/减按键
        /// </summary>
        /// <param name="pageId">页面ID</param>
        /// <param name="buildTools">文件生成工具</param>
        private void GenerateIncrementalAdjustment(int pageId, FileBuildTools buildTools)
        {
            TouchCommand touchCommand = new TouchCommand();

            // 触发预置位ID; 触发SPID
            touchCommand.PageId = (UInt16)(Attr.Extends.Use_Voice_ID == 0 ? pageId : ((Attr.Extends.Voice_ID << 10) | (UInt16)pageId));

            // 区域坐标
            touchCommand.Xs = (int)(Attr.Extends.Use_Keying_KV == 0 ? (UInt16)Geometry.X : (UInt16)(0xFF00 | (Attr.Extends.Keying_KV - 1)));
            touchCommand.Ys = (int)(Attr.Extends.Use_Keying_KV == 0 ? (UInt16)Geometry.Y : (UInt16)0x00);
            touchCommand.Xe = (int)(Attr.Extends.Use_Keying_KV == 0 ? (UInt16)Geometry.Right : (UInt16)(0xFF00 | Attr.Extends.Keying_KV));
            touchCommand.Ye = (int)(Attr.Extends.Use_Keying_KV == 0 ? (UInt16)Geometry.Bottom : (UInt16)0x01);

            // 触摸按下后要切换的图片ID
            touchCommand.NextPage = (UInt16)0xFF00;
            // 当前页面触摸蒙版截图图片ID
            touchCommand.PicOn = (UInt16)(Attr.Extends.Pic_On < 0 ? 0xFF00 : Attr.Extends.Pic_On);

            // 触控码
            touchCommand.TPCode = Attr.Extends.Auto_Up == 0 ? (UInt16)0xFD02 : (UInt16)0xFE02;

            // 递增/减功能码
            touchCommand.TPFun = new byte[16];
            if (Attr.Extends.Pic_On >= 0)
            {
                touchCommand.PicOn = (UInt16)Attr.Extends.Pic_On;
            }
            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 0, 0xFE);
            ByteArrayHelper.WriteUInt16(ref touchCommand.TPFun, 1, Attr.Extends.VP);

            byte mode = (byte)Attr.Extends.VP_Mode;
            if (mode > 2) // 3=第0位,4=第1位...
            {
                mode = (byte)(0x10 | (Attr.Extends.Write_Bit & 0x0F));
            }
            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 3, mode);

            // Bytes 4-12 are direction, return mode, step (2 bytes), minimum (2), maximum (2) and
            // key mode, followed by three zero bytes.
            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 4, (byte)Attr.Extends.Adj_Mode);
            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 5, (byte)Attr.Extends.Return_Mode);
            ByteArrayHelper.WriteUInt16(ref touchCommand.TPFun, 6, (UInt16)Attr.Extends.Adj_Step);
            ByteArrayHelper.WriteUInt16(ref touchCommand.TPFun, 8, (UInt16)Attr.Extends.V_Min);
            ByteArrayHelper.WriteUInt16(ref touchCommand.TPFun, 10, (UInt16)Attr.Extends.V_Max);
            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 12, (byte)Attr.Extends.Key_Mode);

            // 预留
            for (int i = 0; i < 3; i++)
            {
                ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 13 + i, 0x00);
            }

            buildTools.TouchConfigBuilder.Add(touchCommand);
        }

        /// <summary>
        /// 基本触控
        /// </summary>
        /// <param name="pageId">页面ID</param>
        /// <param name="buildTools">文件生成工具</param>
        private void GenerateBasicTouch(int pageId, FileBuildTools buildTools)
        {
            TouchCommand touchCommand = new TouchCommand();

            // 触发预置位ID; 触发SPID
            touchCommand.PageId = (UInt16)(Attr.Extends.Use_Voice_ID == 0 ? pageId : ((Attr.Extends.Voice_ID << 10) | (UInt16)pageId));

            // 区域坐标
            touchCommand.Xs = (int)(Attr.Extends.Use_Keying_KV == 0 ? (UInt16)Geometry.X : (UInt16)(0xFF00 | (Attr.Extends.Keying_KV - 1)));
            touchCommand.Ys = (int)(Attr.Extends.Use_Keying_KV == 0 ? (UInt16)Geometry.Y : (UInt16)0x00);
            touchCommand.Xe = (int)(Attr.Extends.Use_Keying_KV == 0 ? (UInt16)Geometry.Right : (UInt16)(0xFF00 | Attr.Extends.Keying_KV));
            touchCommand.Ye = (int)(Attr.Extends.Use_Keying_KV == 0 ? (UInt16)Geometry.Bottom : (UInt16)0x01);


            // 触摸按下后要切换的图片ID
            touchCommand.NextPage = (UInt16)(Attr.Extends.Pic_Next < 0 ? 0xFF00 : Attr.Extends.Pic_Next);

            // 当前页面触摸蒙版截图图片ID
            touchCommand.PicOn = (UInt16)(Attr.Extends.Pic_On < 0 ? 0xFF00 : Attr.Extends.Pic_On);

            // 触控码
            touchCommand.TPCode = (UInt16)Attr.Extends.KV;

            // 基本触控功能码
            touchCommand.TPFun = new byte[0];

            buildTools.TouchConfigBuilder.Add(touchCommand);
        }

        /// <summary>
        /// 同步回传
        /// </summary>
        /// <param name="pageId">页面ID</param>
        /// <param name="buildTools">文件生成工具</param>
        private void GenerateSynchrodataReturn(int pageId, FileBuildTools buildTools)
        {
            TouchCommand touchCommand = new TouchCommand();

            // 触发预置位ID; 触发SPID
            touchCommand.PageId = (UInt16)(Attr.Extends.Use_Voice_ID == 0 ? pageId : ((Attr.Extends.Voice_ID << 10) | (UInt16)pageId));

            // 区域坐标
            touchCommand.Xs = (int)(Attr.Extends.Use_Keying_KV == 0 ? (UInt16)Geometry.X : (UInt16)(0xFF00 | (Attr.Extends.Keying_KV - 1)));
            touchCommand.Ys = (int)(Attr.Extends.Use_Keying_KV == 0 ? (UInt16)Geometry.Y : (UInt16)0x00);
            touchCommand.Xe = (int)(Attr.Extends.Use_Keying_KV == 0 ? (UInt16)Geometry.Right : (UInt16)(0xFF00 | Attr.Extends.Keying_KV));
            touchCommand.Ye = (int)(Attr.Extends.Use_Keying_KV == 0 ? (UInt16)Geometry.Bottom : (UInt16)0x01);

            // 触摸按下后要切换的图片ID
            touchCommand.NextPage = (UInt16)(Attr.Extends.Pic_Next < 0 ? 0xFF00 : Attr.Extends.Pic_Next);
            // 当前页面触摸蒙版截图图片ID
            touchCommand.PicOn = (UInt16)(Attr.Extends.Pic_On < 0 ? 0xFF00 : Attr.Extends.Pic_On);

            // 触控码
            touchCommand.TPCode = (UInt16)0xFE08;

            // 同步回传功能码
            touchCommand.TPFun = new byte[32];

            // Each group starts with 0xFE, then enable mode, source address, target address, a
            // zero byte and length; groups begin at offsets 0, 8 and 16, and bytes 24-31 are zero.
            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 0, 0xFE);

            // 按下时写入
            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 1, (byte)Attr.Extends.TP_ON_Mode);  // 按下时写入
            ByteArrayHelper.WriteUInt16(ref touchCommand.TPFun, 2, (UInt16)Attr.Extends.VP1S);
            ByteArrayHelper.WriteUInt16(ref touchCommand.TPFun, 4, (UInt16)Attr.Extends.VP1T);
            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 6, 0);
            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 7, (byte)Attr.Extends.LEN1);


            // 按下保持
            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 8, 0xFE);
            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 9, (byte)Attr.Extends.TP_ON_Continue_Mode);  //按下保持
            ByteArrayHelper.WriteUInt16(ref touchCommand.TPFun, 10, (UInt16)Attr.Extends.VP2S);
            ByteArrayHelper.WriteUInt16(ref touchCommand.TPFun, 12, (UInt16)Attr.Extends.VP2T);
            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 14, 0);
            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 15, (byte)Attr.Extends.LEN2);

            // 松开时写入
            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 16, 0xFE);
            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 17, (byte)Attr.Extends.TP_OFF_Mode); // 松手时写入
            ByteArrayHelper.WriteUInt16(ref touchCommand.TPFun, 18, (UInt16)Attr.Extends.VP3S);
            ByteArrayHelper.WriteUInt16(ref touchCommand.TPFun, 20, (UInt16)Attr.Extends.VP3T);
            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 22, 0);
            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 23, (byte)Attr.Extends.LEN3);

            // 预留
            for (int i = 0; i < 8; i++)
            {
                ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 24 + i, 0x00);
            }

            buildTools.TouchConfigBuilder.Add(touchCommand);

            // Initial values are parsed with the same hex rules as the preview, so an empty VALUE
            // field gives an empty write.
            var val1 = ParseData(Attr.Extends.VALUE1);
            buildTools.VariableInitBuilder.WriteArray(Attr.Extends.VP1S, ref val1);

            var val2 = ParseData(Attr.Extends.VALUE2);
            buildTools.VariableInitBuilder.WriteArray(Attr.Extends.VP2S, ref val2);

            var val3 = ParseData(Attr.Extends.VALUE3);
            buildTools.VariableInitBuilder.WriteArray(Attr.Extends.VP3S, ref val3);
        }

        /// <summary>
        /// Turns free-form hex text into bytes: non-hex characters are dropped and an odd count
        /// gets a leading zero, e.g. "1 2 3" becomes "0123" and then {0x01, 0x23}; null, blank or
        /// no hex digits gives an empty array.
        /// </summary>
        private Byte[] ParseData(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return [];
            }

            // 过滤只保留 0-9 A-F
            var hex = new string(input.Where(c => (c >= '0' && c <= '9') ||
                                                   (c >= 'A' && c <= 'F') ||
                                                   (c >= 'a' && c <= 'f'))
                                      .Select(char.ToUpper)
                                      .ToArray());

            if (hex.Length == 0)
            {
                return [];
            }

            // 如果长度为奇数，在前面补 0
            if (hex.Length % 2 != 0)
            {
                hex = "0" + hex;
            }

            // 每两个字符转换为一个 Byte
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }

        /// <summary>
        /// 位按键
        /// </summary>
        /// <param name="pageId">页面ID</param>
        /// <param name="buildTools">文件生成工具</param>
        private void GenerateBitButton(int pageId, FileBuildTools buildTools)
        {
            TouchCommand touchCommand = new TouchCommand();

            // 触发预置位ID; 触发SPID
            touchCommand.PageId = (UInt16)(Attr.Extends.Use_Voice_ID == 0 ? pageId : ((Attr.Extends.Voice_ID << 10) | (UInt16)pageId));

            // 区域坐标
            touchCommand.Xs = (int)(Attr.Extends.Use_Keying_KV == 0 ? (UInt16)Geometry.X : (UInt16)(0xFF00 | (Attr.Extends.Keying_KV - 1)));
            touchCommand.Ys = (int)(Attr.Extends.Use_Keying_KV == 0 ? (UInt16)Geometry.Y : (UInt16)0x00);
            touchCommand.Xe = (int)(Attr.Extends.Use_Keying_KV == 0 ? (UInt16)Geometry.Right : (UInt16)(0xFF00 | Attr.Extends.Keying_KV));
            touchCommand.Ye = (int)(Attr.Extends.Use_Keying_KV == 0 ? (UInt16)Geometry.Bottom : (UInt16)0x01);

            // 触摸按下后要切换的图片ID
            touchCommand.NextPage = (UInt16)0xFF00;

            // 当前页面触摸蒙版截图图片ID
            touchCommand.PicOn = (UInt16)(Attr.Extends.Pic_On < 0 ? 0xFF00 : Attr.Extends.Pic_On);

            // 触控码
            touchCommand.TPCode = Attr.Extends.Auto_Up == 0 ? (UInt16)0xFD0D : (UInt16)0xFE0D;

            // 位按键控制功能码
            touchCommand.TPFun = new byte[16];

            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 0, 0xFE);
            ByteArrayHelper.WriteUInt16(ref touchCommand.TPFun, 1, Attr.Extends.VP);
            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 3, (byte)Attr.Extends.Bit_Pos);    // 要写入的数据位
            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 4, (byte)Attr.Extends.Adj_Mode);   // 位按键模式, 0-按下写0, 1-按下写1, 2-按下反位
            for (int i = 0; i < 11; i++)    // 预留字节
            {
                ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 5 + i, 0x00);
            }

            buildTools.TouchConfigBuilder.Add(touchCommand);
        }

        /// <summary>
        /// Emits two records for slide icon selection: a touch record and a display-variable record
        /// that describe the same VP, widget rectangle and loop mode.
        /// </summary>
        private void GenerateSlideIconSelection(int pageId, FileBuildTools buildTools)
        {
            // 菜单背景区域截图图片ID
            UInt16 picId_MenuBg = 0;
            // Background picture ID is offset by 999 from TP_Page_ID_ICON, e.g. 3 gives 1002; zero
            // or below leaves it 0.
            if (Attr.Extends.TP_Page_ID_ICON > 0)
            {
                picId_MenuBg = (UInt16)(999 + Attr.Extends.TP_Page_ID_ICON);
            }

            // 1. 生成触控配置数据
            TouchCommand touchCommand = new TouchCommand()
            {
                // 指定触发触控区域的页面id
                PageId = (UInt16)((Attr.Extends.Voice_ID << 10) | (UInt16)pageId),
                Xs = (int)(UInt16)Geometry.X,
                Ys = (int)(UInt16)Geometry.Y,
                Xe = (int)(UInt16)Geometry.Right,
                Ye = (int)(UInt16)Geometry.Bottom,
                NextPage = 0xFFFF, // 保持显示上一页，后单独跳转第一页
                PicOn = 0xFFFF,  // 保持显示当前页，后单独定义显示第一页
                TPCode = (UInt16)0xFE0C,
                TPFun = new byte[16]
            };

            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 0, 0xFE);
            ByteArrayHelper.WriteUInt16(ref touchCommand.TPFun, 1, Attr.Extends.VP);   // 读取VP4条数据的变量起始地址
            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 3, (byte)Attr.Extends.Adj_Mode);    // 循环模式
            // The picture ID is written as a signed 16-bit value here, while the description block
            // writes it unsigned.
            ByteArrayHelper.WriteInt16(ref touchCommand.TPFun, 4, (short)picId_MenuBg);  // 菜单背景区域截图图片ID
            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 6, (byte)Attr.Extends.Speed_Slide); // 滑动速度
            for (int i = 0; i < 9; i++)    // 预留字节
            {
                ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 7 + i, 0x00);
            }

            buildTools.TouchConfigBuilder.Add(touchCommand);

            // 2. 生成描述信息
            DisplayVariableInfo displayVariableInfo = new DisplayVariableInfo
            {
                PageId = (UInt16)pageId,
                Mode = (byte)VPMode.RW_REGISTER,
                Type = 0x07,
                SP = 0xFFFF,
                LenDsc = 0x09,
                VP = Attr.Extends.VP,
            };

            // Description layout: three fixed bytes, loop mode, background picture ID, then the
            // widget rectangle as X, Y, right and bottom, followed by nine zero bytes.
            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 0, 0x00);    // 正常滑动变量
            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 1, 0x01);
            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 2, 0x01);
            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 3, (byte)Attr.Extends.Adj_Mode);  //  循环模式
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 4, picId_MenuBg);  // 左右滑动菜单背景区域截图图片ID
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 6, (UInt16)Geometry.X);    // 菜单显示的区域左上角X坐标
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 8, (UInt16)Geometry.Y);    // 菜单显示的区域左上角Y坐标
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 10, (UInt16)Geometry.Right);    // 菜单显示的区域右下角X坐标
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 12, (UInt16)Geometry.Bottom);  // 菜单显示的区域右下角Y坐标
            for (int i = 0; i < 9; i++)    // 预留字节
            {
                ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 14 + i, 0x00);
            }

            buildTools.DisplayVariableBuilder.Add(displayVariableInfo);
        }

    }
}
