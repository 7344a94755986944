/*
 * Shows a scrolling value wheel in the editor, turns pointer drags into writes to the widget's
 * variable address, and emits the display-variable and touch records for the build. Initial
 * deserializes the attributes once. In AppMode 1 the first OnRender builds the glyph tables, reads
 * the starting value and creates the inertia timer. Every render then reads the live value from
 * the address controller and draws an odd number of rows around it, and those rows wrap between
 * V_Min and V_Max. Press, move and release add pointer motion into a drag offset that steps the
 * value once per item height, and after a fast release a timer keeps stepping with decaying speed.
 * Generate packs the same attributes into binary descriptors.
 */
using VeldeZa.Tools;
using DGUSUtility.Common;
using DGUSUtility.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using static GalroBex.Attribute.DScrollWheelWidgetAttr;

namespace GalroBex.Widgets
{
    public class DScrollWheelWidget : DWidget
    {
        public static readonly string s_widname = "ScrollWheel";

        /// <summary>
        /// Set by Initial and read by rendering, input and build code without null checks, so an
        /// instance is usable only after Initial returned 0.
        /// </summary>
        private GalroBex.Attribute.DScrollWheelWidgetAttr Attr;
        /// <summary>
        /// Pixel size of one wheel step, taken from Line_Height0; it is both the row spacing and
        /// the drag distance that moves the value by one.
        /// </summary>
        private double _itemHeight;
        /// <summary>
        /// Count of values from V_Min to V_Max inclusive, e.g. 0..59 gives 60.
        /// </summary>
        private int _totalItems;
        /// <summary>
        /// Zero-based position of the centred value above V_Min, clamped to 0.._totalItems-1
        /// wherever it is set.
        /// </summary>
        private int _centerIndex;
        /// <summary>
        /// Recomputed as _centerIndex times _itemHeight whenever the index changes.
        /// </summary>
        private double _scrollOffset;

        /// <summary>
        /// True from a press in AppMode 1 until its release; move and release handlers do nothing
        /// while it is false.
        /// </summary>
        private bool _isDragging;
        /// <summary>
        /// Last pointer position in widget coordinates, replaced on every move so each delta covers
        /// one event only.
        /// </summary>
        private Point _lastPoint;
        /// <summary>
        /// Pixels added to _dragOffset per inertia tick; multiplied by 0.8 after each tick that
        /// still moves.
        /// </summary>
        private double _velocity;
        /// <summary>
        /// Created in InitializeWheel, so it is null until the first AppMode 1 render, which is why
        /// the press and release handlers use ?. on it.
        /// </summary>
        private DispatcherTimer _inertiaTimer;

        /// <summary>
        /// Odd number of visible rows, between 3 and 9.
        /// </summary>
        private int _displayRowCount;
        /// <summary>
        /// Glyphs as returned by the snapshot, keyed by a string with the font id before an
        /// underscore.
        /// </summary>
        private Dictionary<string, BitmapSource> _fontKeyIconMap;
        /// <summary>
        /// Font id to (character or value code to glyph). OnRender treats null here as "wheel not
        /// yet initialised".
        /// </summary>
        private Dictionary<int, Dictionary<int, BitmapSource>> _fontValueIcons;
        /// <summary>
        /// Pointer travel not yet turned into whole steps; it also shifts all drawn rows so the
        /// wheel follows the pointer between steps.
        /// </summary>
        private double _dragOffset;
        private int _lastChangeValue; // 记录上次改变的数值

        /// <summary>
        /// Returns null when Initial fails, so callers never receive a widget without attributes.
        /// </summary>
        public static DWidget Create(String type, JObject jsonObject)
        {
            DScrollWheelWidget widget = new DScrollWheelWidget(type, jsonObject);
            return widget.Initial() == 0 ? widget : null;
        }

        public DScrollWheelWidget(String type, JObject jsonObj) : base(type, jsonObj)
        {
            Classification = DWidgetClassification.Touch;
        }

        /// <summary>
        /// Deserializes the whole JSON object into the attribute type and hands its base part and
        /// ND to the base initialiser; any exception, including a null Extends, makes it return -1.
        /// </summary>
        public override int Initial()
        {
            try
            {
                Attr = JsonConvert.DeserializeObject<GalroBex.Attribute.DScrollWheelWidgetAttr>(JsonObject.ToString());
                Initial(Attr.Base, Attr.Extends.ND);
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The mask is drawn in every mode, so the widget outline shows even when the wheel
            // itself is skipped.
            DrawDefaultMask(dc);

            int appMode = GlobalParameters.GetIntParam(GlobalParamType.AppMode, 0);

            if (appMode != 1)
                return;

            // Lazy set-up on the first AppMode 1 render; after it the glyph tables, step size and
            // timer exist.
            if (_fontValueIcons == null)
            {
                InitializeWheel();
            }

            double centerY = Geometry.Height / 2;

            // Rounds Adj_ModeL down to an odd count, then clamps to 3..9: Adj_ModeL 6 gives
            // (5/2)*2+1 = 5, Adj_ModeL 1 gives 1 which becomes 3, and 12 gives 11 which becomes 9.
            _displayRowCount = ((Attr.Extends.Adj_ModeL - 1) / 2) * 2 + 1;
            _displayRowCount = Math.Max(3, Math.Min(9, _displayRowCount));

            int centerValue = GetCenterValue();

            // Rows on each side of the centre: 5 rows give 2, so i runs -2..2 and distances 0..2
            // select Font0..Font2.
            int rowsToShow = (_displayRowCount - 1) / 2;

            // Adding the pending drag offset moves every row together, so partial drags show
            // before a step is taken.
            double currentCenterY = centerY + _dragOffset;
            for (int i = -rowsToShow; i <= rowsToShow; i++)
            {
                DrawWheelItem(dc, centerValue, i, currentCenterY, Math.Abs(i));
            }
        }

        /// <summary>
        /// Builds one code-to-glyph table per distinct font level, sets the range and step size,
        /// clears offsets, creates the stopped inertia timer and reads the starting index from the
        /// device. OnRender calls it once, guarded by the null table.
        /// </summary>
        private void InitializeWheel()
        {
            // Glyphs are keyed as "fontId_value", and each font table reads the value back from
            // that key.
            _fontKeyIconMap = PageSnapshot.CaptureWheelIconsOnly(Attr.Extends.Font_ID);
            _fontValueIcons = new Dictionary<int, Dictionary<int, BitmapSource>>();

            // Distinct avoids rebuilding a table when several distance levels use the same font.
            var fontIds = new[] { Attr.Extends.Font0, Attr.Extends.Font1, Attr.Extends.Font2, Attr.Extends.Font3, Attr.Extends.Font4 }.Distinct();
            foreach (var fontId in fontIds)
            {
                var values = new Dictionary<int, BitmapSource>();
                _fontValueIcons[fontId] = values;

                // Every glyph of this font goes in under its code, so the text modes find their
                // characters and the value modes their values.
                string prefix = $"{fontId}_";
                foreach (var pair in _fontKeyIconMap)
                {
                    // Keys whose suffix is not an integer are skipped; a later key with the same
                    // code overwrites the earlier glyph.
                    if (pair.Key.StartsWith(prefix) && int.TryParse(pair.Key.Substring(prefix.Length), out int value))
                    {
                        values[value] = pair.Value;
                    }
                }
            }

            // For example V_Min -5 and V_Max 5 give 11 items.
            _totalItems = Attr.Extends.V_Max - Attr.Extends.V_Min + 1;
            _itemHeight = Attr.Extends.Line_Height0;
            _centerIndex = 0;
            _scrollOffset = 0;
            _dragOffset = 0;
            _lastChangeValue = 0;

            // A 16 ms interval gives about 60 inertia steps per second; the timer is started only
            // by a release with enough speed.
            _inertiaTimer = new DispatcherTimer();
            _inertiaTimer.Interval = TimeSpan.FromMilliseconds(16);
            _inertiaTimer.Tick += OnInertiaTick;

            InitializeCurrentValue();
        }

        /// <summary>
        /// Sets _centerIndex from the stored word; with no address controller or no VP the index
        /// stays at 0.
        /// </summary>
        private void InitializeCurrentValue()
        {
            if (AddressController == null) return;

            if (VP.HasValue)
            {
                // Modes 3 and 4 treat the word as a plain integer: V_Min 10 and a stored 15 give
                // index 5, clamped into the range.
                if (Attr.Extends.VP_Mode == 4 || Attr.Extends.VP_Mode == 3)
                {
                    ushort rawValue = AddressController.ReadWORD(VP.Value);
                    _centerIndex = Math.Max(0, Math.Min(_totalItems - 1, rawValue - Attr.Extends.V_Min));
                }
                else
                {
                    ushort rawValue = AddressController.ReadWORD(VP.Value);
                    // NUM_F is capped at 5 decimal places.
                    int decimals = Math.Min((byte)Attr.Extends.NUM_F, (byte)5);
                    // Other modes scale the word and both limits by 10^decimals, round, clamp and
                    // index from the rounded minimum: NUM_F 1, V_Min 0, V_Max 100 and a stored 57
                    // give 5.7, rounded to 6 within 0..10, so index 6.
                    double displayValue = rawValue / Math.Pow(10, decimals);
                    double min = Attr.Extends.V_Min / Math.Pow(10, decimals);
                    double max = Attr.Extends.V_Max / Math.Pow(10, decimals);
                    int roundedValue = (int)Math.Round(displayValue);
                    roundedValue = Math.Max((int)Math.Round(min), Math.Min((int)Math.Round(max), roundedValue));
                    _centerIndex = roundedValue - (int)Math.Round(min);
                }

                _scrollOffset = _centerIndex * _itemHeight;
            }
        }

        /// <summary>
        /// Reads VP on every call rather than caching, so device-side writes appear on the next
        /// render. Mode 0 reads a signed word (0xFFFF is -1), mode 1 the high byte, mode 2 the low
        /// byte; other modes clamp the unsigned word into V_Min..V_Max.
        /// </summary>
        private int GetCenterValue()
        {
            if (AddressController == null) return Attr.Extends.V_Min;

            if (VP.HasValue)
            {
                ushort vpValue = AddressController.ReadWORD(VP.Value);

                switch (Attr.Extends.VP_Mode)
                {
                    case 0:
                        return unchecked((short)vpValue);
                    case 1:
                        return (vpValue >> 8) & 0xFF;
                    case 2:
                        return vpValue & 0xFF;
                    default:
                        return Math.Max(Attr.Extends.V_Min, Math.Min(Attr.Extends.V_Max, (int)vpValue));
                }
            }

            // Without VP the value comes from the local index alone.
            return Attr.Extends.V_Min + _centerIndex;
        }
        /// <summary>
        /// 根据当前中心值和偏移量计算实际显示的值
        /// </summary>
        private int GetValueForOffset(int centerValue, int offset)
        {
            int value = centerValue + offset;
            int range = Attr.Extends.V_Max - Attr.Extends.V_Min + 1;

            if (value < Attr.Extends.V_Min)
            {
                value = Attr.Extends.V_Max - ((Attr.Extends.V_Min - value - 1) % range);
            }
            else if (value > Attr.Extends.V_Max)
            {
                value = Attr.Extends.V_Min + ((value - Attr.Extends.V_Max - 1) % range);
            }

            return value;
        }

        /// <summary>
        /// Draws one row; offset is the signed row position used for value and y, and
        /// distanceFromCenter selects font level and opacity.
        /// </summary>
        private void DrawWheelItem(DrawingContext dc, int centerValue, int offset, double centerY, int distanceFromCenter)
        {
            int value = GetValueForOffset(centerValue, offset);

            int fontLevel = GetFontLevelForDistance(distanceFromCenter);

            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // Modes 0, 1, 2 and 4 draw a string one glyph per character; every other mode draws a
            // single glyph looked up by the numeric value.
            switch (Attr.Extends.VP_Mode)
            {
                case 0:
                case 1:
                case 2:
                case 4:
                    {
                        string showValue = GetDisplayValueString(value);

                        // Mode 4 shows text instead of the number: each row reads Len_Text*2 bytes
                        // at VP_String + Len_Text*offset, so with Len_Text 4 row 1 starts at
                        // VP_String+4 and row -1 at VP_String-4. Without a controller the string
                        // is empty and the row draws nothing.
                        if (Attr.Extends.VP_Mode == 4)
                        {
                            int addr = Attr.Extends.VP_String + Attr.Extends.Len_Text * offset;
                            byte[] bin = AddressController?.ReadArray(addr, Attr.Extends.Len_Text * 2) ?? Array.Empty<byte>();
                            showValue = Encoding.ASCII.GetString(bin);
                        }

                        // Every character advances by the width of this font's '0' glyph; if the
                        // font has no '0', the width stays 0 and all glyphs of the row share one
                        // x.
                        double charWidth = 0;
                        if (_fontValueIcons.TryGetValue(fontLevel, out var icons))
                        {
                            if (icons.Count > 0 && icons.TryGetValue((int)'0', out var icon))
                            {
                                charWidth = icon.PixelWidth;
                            }
                        }

                        double itemY = centerY + (offset * _itemHeight);

                        // Text modes pass each character as its UTF-16 code, matching how the
                        // tables are keyed.
                        for (int i = 0; i < showValue.Length; i++)
                        {
                            char c = showValue[i];
                            var icon = GetIconForFontAndValue(fontLevel, c, distanceFromCenter);

                            if (icon != null)
                            {

                                // The whole string is aligned as one block, then each character
                                // moves right by charWidth.
                                double allItemWidth = charWidth * showValue.Length;
                                double itemX = CalculateHorizontalPosition(allItemWidth, fontLevel) + i * charWidth;
                                double itemTop = itemY - icon.PixelHeight / 2;

                                // Keeps each glyph inside the screen: top not above row 0, bottom
                                // not below ExtStartY, and x within 0..ExtResX, converted to
                                // widget-local coordinates by subtracting Geometry. With
                                // Geometry.Y 100, glyph height 20 and ExtStartY 480, itemTop is
                                // held in -100..360.
                                int extStartY = GlobalParameters.GetIntParam(GlobalParamType.ExtStartY, 480);
                                int extResX = GlobalParameters.GetIntParam(GlobalParamType.ExtResX, 800);
                                double clipTop = 0 - Geometry.Y;
                                double clipBottom = extStartY - icon.PixelHeight - Geometry.Y;
                                if (itemTop < clipTop) itemTop = clipTop;
                                else if (itemTop > clipBottom) itemTop = clipBottom;

                                double clipLeft = 0 - Geometry.X;
                                double clipRight = extResX - icon.PixelWidth - Geometry.X;
                                if (itemX < clipLeft) itemX = clipLeft;
                                else if (itemX > clipRight) itemX = clipRight;

                                double opacity = CalculateOpacity(distanceFromCenter);
                                // Opacity is pushed and popped around each glyph so it does not
                                // carry over into later drawing.
                                dc.PushOpacity(opacity);

                                dc.DrawImage(icon, new Rect(itemX, itemTop, icon.PixelWidth, icon.PixelHeight));
                                dc.Pop();
                            }
                        }
                        break;
                    }
                default:
                    {
                        // The value itself is the glyph code here; a missing code falls back to
                        // '0' or '.', and if that also fails this row is skipped.
                        var icon = GetIconForFontAndValue(fontLevel, value, distanceFromCenter);

                        if (icon == null) return;

                        double itemY = centerY + (offset * _itemHeight);

                        double opacity = CalculateOpacity(distanceFromCenter);

                        double itemX = CalculateHorizontalPosition(icon.PixelWidth, fontLevel);
                        double itemTop = itemY - icon.PixelHeight / 2;

                        int extStartY = GlobalParameters.GetIntParam(GlobalParamType.ExtStartY, 480);
                        int extResX = GlobalParameters.GetIntParam(GlobalParamType.ExtResX, 800);
                        double clipTop = 0 - Geometry.Y;
                        double clipBottom = extStartY - icon.PixelHeight - Geometry.Y;
                        if (itemTop < clipTop) itemTop = clipTop;
                        else if (itemTop > clipBottom) itemTop = clipBottom;

                        double clipLeft = 0 - Geometry.X;
                        double clipRight = extResX - icon.PixelWidth - Geometry.X;
                        if (itemX < clipLeft) itemX = clipLeft;
                        else if (itemX > clipRight) itemX = clipRight;

                        dc.PushOpacity(opacity);

                        dc.DrawImage(icon, new Rect(itemX, itemTop, icon.PixelWidth, icon.PixelHeight));
                        dc.Pop();
                        break;
                    }
            }
        }

        /// <summary>
        /// 根据VP模式格式化显示值（处理NUM_I/NUM_F和Display_Mode）
        /// </summary>
        private string GetDisplayValueString(int raw)
        {
            if (AddressController == null) return Attr.Extends.V_Min.ToString();

            if (VP.HasValue)
            {
                try
                {
                    int decimals = Math.Min((byte)Attr.Extends.NUM_F, (byte)5);
                    double displayValue = raw / Math.Pow(10, decimals);

                    // Display_Mode bit 0 pads the integer part with zeros; bit 1 puts '+' before
                    // values of zero or above.
                    bool showLeadingZero = (Attr.Extends.Display_Mode & 0x01) == 0x01;
                    bool showPlusSign = (Attr.Extends.Display_Mode & 0x02) == 0x02;

                    string formattedValue = FormatValueWithZeroSuppression(
                        displayValue,
                        Attr.Extends.NUM_I,
                        decimals,
                        showLeadingZero);

                    if (displayValue >= 0 && showPlusSign)
                    {
                        formattedValue = "+" + formattedValue;
                    }

                    return formattedValue;
                }
                catch
                {
                    return Attr.Extends.V_Min.ToString();
                }
            }

            return (Attr.Extends.V_Min).ToString();
        }

        /// <summary>
        /// 格式化数值（整数/小数分开处理前导零）
        /// </summary>
        private string FormatValueWithZeroSuppression(double value, int integerDigits, int decimalDigits, bool showZero)
        {
            double absValue = Math.Abs(value);
            int wholePart = (int)Math.Floor(absValue);
            string valueSign = value < 0 ? "-" : "";

            string decimalPart1 = (absValue - wholePart).ToString($"F{decimalDigits}");
            string decimalPart = decimalPart1.Substring(1, decimalPart1.Length - 1);
            string intString = wholePart.ToString();

            if (intString.Length > integerDigits && integerDigits > 0)
            {
                intString = intString.Substring(intString.Length - integerDigits);
            }
            else if (showZero && intString.Length < integerDigits)
            {
                intString = intString.PadLeft(integerDigits, '0');
            }

            return valueSign + intString + decimalPart;
        }

        /// <summary>
        /// 根据字体ID和数值获取图标
        /// </summary>
        private BitmapSource GetIconForFontAndValue(int fontId, int value, int distanceFromCenter)
        {
            if (_fontValueIcons.TryGetValue(fontId, out var icons))
            {
                if (icons.TryGetValue(value, out var icon))
                {
                    return icon;
                }

                if (icons.Count > 0)
                {
                    if (distanceFromCenter == 0)
                    {
                        if (icons.TryGetValue((int)'0', out var defaultIcon))
                        {
                            return defaultIcon;
                        }
                    }
                    else
                    {
                        if (icons.TryGetValue((int)'.', out var defaultIcon))
                        {
                            return defaultIcon;
                        }
                    }
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// 计算不透明度
        /// </summary>
        private double CalculateOpacity(int distance)
        {
            double baseOpacity = Attr.Extends.DIM_No_Select / 255.0;

            if (distance == 0)
            {
                return 1.0;
            }
            else
            {
                return baseOpacity;
            }
        }

        /// <summary>
        /// 根据距离中心的距离获取字体等级
        /// </summary>
        private int GetFontLevelForDistance(int distance)
        {
            switch (distance)
            {
                case 0:
                    return Attr.Extends.Font0;
                case 1:
                    return Attr.Extends.Font1;
                case 2:
                    return Attr.Extends.Font2;
                case 3:
                    return Attr.Extends.Font3;
                default:
                    return Attr.Extends.Font4;
            }
        }

        /// <summary>
        /// Returns the left x of a block of itemWidth in widget coordinates: mode 1 left, mode 2
        /// right, anything else centred. For width 100 and item 30 that is 0, 70 or 35.
        /// </summary>
        private double CalculateHorizontalPosition(double itemWidth, int fontId)
        {
            switch (Attr.Extends.Align_Mode)
            {
                case 0:
                    return (Geometry.Width - itemWidth) / 2;
                case 1:
                    return 0;
                case 2:
                    return Geometry.Width - itemWidth;
                default:
                    return (Geometry.Width - itemWidth) / 2;
            }
        }

        /// <summary>
        /// Begins a drag by recording the press point, zeroing velocity and stopping any running
        /// inertia; capturing the mouse keeps move and release events arriving when the pointer
        /// leaves the widget.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            int appMode = GlobalParameters.GetIntParam(GlobalParamType.AppMode, 0);

            // Dragging is active only in AppMode 1, where the wheel is drawn and initialised.
            if (appMode == 1)
            {
                _isDragging = true;
                _lastPoint = e.GetPosition(this);
                _velocity = 0;
                _inertiaTimer?.Stop();

                CaptureMouse();
                e.Handled = true;
            }
            else
            {
                base.OnMouseLeftButtonDown(e);
            }
        }

        /// <summary>
        /// Adds the motion along the slide axis (Slide_Mode 0 horizontal, otherwise vertical) to
        /// _dragOffset and converts each full item height into one step. A positive offset lowers
        /// the value by one per item: with item height 40 an offset of 95 gives two steps down and
        /// leaves 15.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!_isDragging) return;

            Point currentPoint = e.GetPosition(this);
            double deltaX = currentPoint.X - _lastPoint.X;
            double deltaY = currentPoint.Y - _lastPoint.Y;
            _lastPoint = currentPoint;

            double delta = 0;
            if (Attr.Extends.Slide_Mode == 0)
            {
                delta = deltaX;
            }
            else
            {
                delta = deltaY;
            }

            _dragOffset += delta;

            double changeThreshold = _itemHeight;
            int itemsToChange = 0;

            if (_dragOffset >= changeThreshold)
            {
                itemsToChange = (int)Math.Floor(_dragOffset / changeThreshold);
            }
            else if (_dragOffset <= -changeThreshold)
            {
                itemsToChange = (int)Math.Ceiling(_dragOffset / changeThreshold);
            }

            if (itemsToChange != 0)
            {
                int changeDirection = itemsToChange > 0 ? -1 : 1;
                int changeCount = Math.Abs(itemsToChange);

                for (int i = 0; i < changeCount; i++)
                {
                    // Re-reads the value before each step, so consecutive steps build on the word
                    // just written by UpdateDataValue.
                    int currentCenterValue = GetCenterValue();
                    int newValue = GetValueForOffset(currentCenterValue, changeDirection);

                    // The value stays the same only when the range has a single value (V_Min equal
                    // to V_Max), and then nothing is written.
                    if (newValue != currentCenterValue)
                    {
                        _centerIndex = Math.Max(0, Math.Min(_totalItems - 1, _centerIndex - changeDirection));
                        _scrollOffset = _centerIndex * _itemHeight;
                        UpdateDataValue(newValue);
                    }
                }

                // C# % keeps the dividend's sign, so -95 % 40 is -15 and the leftover stays on the
                // side it came from.
                _dragOffset %= changeThreshold;
            }

            InvalidateVisual();
            e.Handled = true;
        }

        /// <summary>
        /// Writes in the same layout GetCenterValue reads. Modes 0 and 3 or above write the whole
        /// word, negatives as two's complement (-1 becomes 0xFFFF); mode 1 replaces the high byte
        /// and keeps the low one; mode 2 replaces the low byte and keeps the high one, by reading
        /// the word first.
        /// </summary>
        private void UpdateDataValue(int newValue)
        {
            if (AddressController == null) return;

            if (VP.HasValue)
            {
                switch (Attr.Extends.VP_Mode)
                {
                    case 0:
                        AddressController.WriteWORD(VP.Value, (ushort)newValue);
                        break;
                    case 1:
                        ushort oldWordH = AddressController.ReadWORD(VP.Value);
                        AddressController.WriteWORD(VP.Value, (ushort)((newValue) << 8 | (oldWordH & 0xFF)));
                        break;
                    case 2:
                        ushort oldWordL = AddressController.ReadWORD(VP.Value);
                        AddressController.WriteWORD(VP.Value, (ushort)((oldWordL & 0xFF00) | (newValue & 0xFF)));
                        break;
                    default:
                        AddressController.WriteWORD(VP.Value, (ushort)newValue);
                        break;
                }
            }
        }

        /// <summary>
        /// Ends the drag and releases capture, then turns the last pointer movement into a starting
        /// velocity of half its size, with the sign opposite to the move handler's delta: last
        /// point y 100 and release at 90 give 5. Above 1 pixel per tick the timer runs; otherwise
        /// the view is redrawn. Clearing _dragOffset snaps the rows back to the centre.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (!_isDragging) return;

            _isDragging = false;
            ReleaseMouseCapture();

            Point currentPoint = e.GetPosition(this);
            double delta = 0;
            if (Attr.Extends.Slide_Mode == 0)
            {
                delta = _lastPoint.X - currentPoint.X;
            }
            else
            {
                delta = _lastPoint.Y - currentPoint.Y;
            }

            _velocity = delta * 0.5;

            _dragOffset = 0;
            _lastChangeValue = 0;

            if (Math.Abs(_velocity) > 1)
            {
                _inertiaTimer?.Start();
            }
            else
            {
                InvalidateVisual();
            }

            e.Handled = true;
        }

        /// <summary>
        /// Each tick adds velocity to _dragOffset; once it holds at least one item height, the
        /// value moves by the whole count in one call. Velocity falls by 0.8 per tick until it is
        /// 0.5 or less, then the timer stops and the offset clears. A start of 5 moves for 11
        /// ticks, about 22.9 pixels in total, which is one step at item height 20.
        /// </summary>
        private void OnInertiaTick(object sender, EventArgs e)
        {
            if (Math.Abs(_velocity) > 0.5)
            {
                double changeThreshold = _itemHeight;

                _dragOffset += _velocity;

                int itemsToChange = 0;
                if (_dragOffset >= changeThreshold)
                {
                    itemsToChange = (int)Math.Floor(_dragOffset / changeThreshold);
                }
                else if (_dragOffset <= -changeThreshold)
                {
                    itemsToChange = (int)Math.Ceiling(_dragOffset / changeThreshold);
                }

                if (itemsToChange != 0)
                {
                    int currentCenterValue = GetCenterValue();
                    int newValue = GetValueForOffset(currentCenterValue, itemsToChange);

                    if (newValue != currentCenterValue)
                    {
                        // The index is derived from the new value here rather than stepped.
                        _centerIndex = Math.Max(0, Math.Min(_totalItems - 1,
                            newValue - Attr.Extends.V_Min));
                        _scrollOffset = _centerIndex * _itemHeight;
                        UpdateDataValue(newValue);

                        // The remainder is cut only when the value changed; otherwise the offset
                        // keeps growing on later ticks.
                        _dragOffset %= changeThreshold;
                    }
                }

                InvalidateVisual();
                _velocity *= 0.8;
            }
            else
            {
                _inertiaTimer.Stop();
                _dragOffset = 0;
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Redraws when the changed address lies in the VP block or the VP_String text block; since
        /// OnRender reads the device each time, a redraw is enough to show the new value.
        /// </summary>
        public override void OnAddressValueChanged(DeviceAddressEventArgs eventArgs)
        {
            ushort address = (ushort)eventArgs.Address;

            if (IsAddressInRange(address, Attr.Extends.VP, CalculateAddrLen()) ||
                IsAddressInRange(address, (ushort)Attr.Extends.VP_String,
                                Attr.Extends.Len_Text))
            {
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Half-open range from start up to start+length; the sum is computed as int, so it does
        /// not wrap at 65535.
        /// </summary>
        private bool IsAddressInRange(ushort address, ushort startAddress, int length)
        {
            return address >= startAddress && address < startAddress + length;
        }

        public override int DrawBackground(DrawingContext dc)
        {
            return 0;
        }

        /// <summary>
        /// This span also sets the VP block checked in OnAddressValueChanged.
        /// </summary>
        public override int CalculateAddrLen()
        {
            return 4;
        }

        /// <summary>
        /// Adds one display-variable record and then one touch record for the page.
        /// </summary>
        public override int Generate(int pageId, FileBuildTools buildTools)
        {
            GenerateDisplayVariable(pageId, buildTools);
            GenerateTouchConfig(pageId, buildTools);
            return 0;
        }

        /// <summary>
        /// 生成显示变量
        /// </summary>
        private int GenerateDisplayVariable(int pageId, FileBuildTools buildTools)
        {
            DisplayVariableInfo variableInfo = new DisplayVariableInfo();
            variableInfo.PageId = (ushort)pageId;
            variableInfo.Mode = (byte)VPMode.RW_REGISTER;
            variableInfo.Type = 0x17;
            variableInfo.SP = Attr.Extends.SP;
            variableInfo.LenDsc = 13;
            variableInfo.VP = Attr.Extends.VP;

            // Modes 3 and 4 are renumbered to 14 and 15 before packing; 0 to 2 pass through.
            byte mode = (byte)Attr.Extends.VP_Mode;
            if (mode == 3)
            {
                mode = 14;
            }
            else if (mode == 4)
            {
                mode = 15;
            }

            // High nibble is the mode, low nibble the rows on each side: mode 15 with Adj_ModeL 5
            // gives 0xF2. Unlike OnRender, Adj_ModeL is not clamped here.
            byte modeValue = (byte)(mode << 4 | (Attr.Extends.Adj_ModeL - 1) / 2);
            ByteArrayHelper.WriteByte(ref variableInfo.Description, 0, modeValue);

            byte digitsOrLength = 0;

            if (mode == 15)
            {
                digitsOrLength = (byte)Attr.Extends.Len_Text;
            }
            else
            {
                // NUM_I goes in the high nibble and NUM_F in the low one: 3 and 1 give 0x31.
                digitsOrLength = (byte)(Attr.Extends.NUM_I << 4 | Attr.Extends.NUM_F);
            }

            ByteArrayHelper.WriteByte(ref variableInfo.Description, 1, digitsOrLength);

            ushort addressOrStep = 0;
            if (mode == 15)
            {
                addressOrStep = (ushort)Attr.Extends.VP_String;
            }
            else
            {
                addressOrStep = (ushort)Attr.Extends.Adj_Step;
            }

            ByteArrayHelper.WriteUInt16(ref variableInfo.Description, 2, addressOrStep);
            // Limits are stored as signed 16-bit; anything outside -32768..32767 wraps, e.g. 40000
            // becomes -25536.
            ByteArrayHelper.WriteInt16(ref variableInfo.Description, 4, unchecked((short)Attr.Extends.V_Min));
            ByteArrayHelper.WriteInt16(ref variableInfo.Description, 6, unchecked((short)Attr.Extends.V_Max));

            byte adjModeByte = 0;
            // Display_Mode bits 0, 1 and 2 move to bits 7, 3 and 2; Font0's low three bits go to
            // bits 4 to 6 and Align_Mode to bits 0 and 1. Display_Mode 3, Font0 2 and Align_Mode 1
            // give 0xA9.
            if ((Attr.Extends.Display_Mode & 0x01) != 0) adjModeByte |= 0x80;
            if ((Attr.Extends.Display_Mode & 0x02) != 0) adjModeByte |= 0x08;
            if ((Attr.Extends.Display_Mode & 0x04) != 0) adjModeByte |= 0x04;

            adjModeByte |= (byte)((Attr.Extends.Font0 & 0x07) << 4);
            adjModeByte |= (byte)((Attr.Extends.Align_Mode & 0x03));

            ByteArrayHelper.WriteByte(ref variableInfo.Description, 8, adjModeByte);

            byte fontEffectByte = 0;
            // Speed_Set's low two bits fill bits 6 and 7; Dis_Move's low six bits fill bits 0 to
            // 5.
            fontEffectByte = (byte)((Attr.Extends.Speed_Set & 0x03) << 6);

            byte moveSetting = (byte)(Attr.Extends.Dis_Move & 0x3F);
            fontEffectByte |= moveSetting;
            ByteArrayHelper.WriteByte(ref variableInfo.Description, 9, fontEffectByte);

            ByteArrayHelper.WriteInt16(ref variableInfo.Description, 10, (byte)Attr.Extends.Font_ID);
            // Records that offset 10 of the description holds a FONT file id.
            variableInfo.FileIdRecords.Add(new FileIdRecord(FileIdType.FONT, 10, 0xFFFF, Attr.Extends.Font_ID));

            // Centre in screen coordinates, rounding odd sizes up: Y 100 with height 51 gives 126.
            ushort centerY = (ushort)(Geometry.Y + (Geometry.Height + 1) / 2);

            ushort centerX = 0;
            // x follows Align_Mode as centre, left edge or right edge; any other value leaves 0.
            if (Attr.Extends.Align_Mode == 0)
            {
                centerX = (ushort)(Geometry.X + (Geometry.Width + 1) / 2);
            }
            else if (Attr.Extends.Align_Mode == 1)
            {
                centerX = (ushort)Geometry.X;
            }
            else if (Attr.Extends.Align_Mode == 2)
            {
                centerX = (ushort)Geometry.Right;
            }

            ByteArrayHelper.WriteUInt16(ref variableInfo.Description, 12, centerX);
            ByteArrayHelper.WriteUInt16(ref variableInfo.Description, 14, centerY);

            ByteArrayHelper.WriteByte(ref variableInfo.Description, 16, (byte)Attr.Extends.Line_Height0);
            ByteArrayHelper.WriteByte(ref variableInfo.Description, 17, (byte)Attr.Extends.Line_Height1);
            ByteArrayHelper.WriteByte(ref variableInfo.Description, 18, (byte)Attr.Extends.Line_Height2);
            ByteArrayHelper.WriteByte(ref variableInfo.Description, 19, (byte)Attr.Extends.Line_Height3);

            ByteArrayHelper.WriteByte(ref variableInfo.Description, 20, (byte)Attr.Extends.DIM_No_Select);
            ByteArrayHelper.WriteByte(ref variableInfo.Description, 21, (byte)Attr.Extends.Height_Select);

            // Two fonts per byte, low nibble each: Font1 3 and Font2 4 give 0x34.
            byte fontParams = (byte)((Attr.Extends.Font1 & 0x0F) << 4 | (Attr.Extends.Font2 & 0x0F));
            ByteArrayHelper.WriteByte(ref variableInfo.Description, 22, fontParams);

            fontParams = (byte)((Attr.Extends.Font3 & 0x0F) << 4 | (Attr.Extends.Font4 & 0x0F));
            ByteArrayHelper.WriteByte(ref variableInfo.Description, 23, fontParams);

            buildTools.DisplayVariableBuilder.Add(variableInfo);

            return 0;
        }

        /// <summary>
        /// 生成触摸区域配置
        /// </summary>
        private int GenerateTouchConfig(int pageId, FileBuildTools buildTools)
        {
            TouchCommand touchConfig = new TouchCommand();
            touchConfig.PageId = (ushort)(Attr.Extends.Use_Voice_ID == 0
                ? pageId
                : (ushort)(Attr.Extends.Voice_ID << 10 | pageId));
            touchConfig.Xs = (int)(Attr.Extends.Use_Keying_KV == 0
                ? (ushort)Geometry.X
                : (ushort)(0xFF00 | (Attr.Extends.Keying_KV - 1)));

            double extStartY = GlobalParameters.GetIntParam(GlobalParamType.ExtStartY, 480);

            touchConfig.Ys = (int)(Attr.Extends.Use_Keying_KV == 0 ? (ushort)Geometry.Y : 0);
            touchConfig.Xe = (int)(Attr.Extends.Use_Keying_KV == 0
                ? (ushort)Geometry.Right
                : (ushort)(0xFF00 | Attr.Extends.Keying_KV));
            touchConfig.Ye = (int)(Attr.Extends.Use_Keying_KV == 0 ? (ushort)Geometry.Bottom : 1);
            touchConfig.NextPage = 0xFF00;
            touchConfig.PicOn = 0xFF00;
            touchConfig.TPCode = Attr.Extends.Auto_Up == 0 ? (ushort)0xFD0A : (ushort)0xFE02;
            touchConfig.TPFun = new byte[16];
            ByteArrayHelper.WriteByte(ref touchConfig.TPFun, 0, 0xFE);
            ByteArrayHelper.WriteUInt16(ref touchConfig.TPFun, 1, Attr.Extends.VP);
            ByteArrayHelper.WriteByte(ref touchConfig.TPFun, 3, (byte)Attr.Extends.Slide_Mode);
            ByteArrayHelper.WriteByte(ref touchConfig.TPFun, 4, (byte)Attr.Extends.Sensitivity);
            buildTools.TouchConfigBuilder.Add(touchConfig);

            return 0;
        }
    }
}
