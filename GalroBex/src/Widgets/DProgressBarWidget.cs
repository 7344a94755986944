/*
 * Defines a touch-enabled progress bar widget. It is configured from JSON, previews a device value
 * in the designer, lets the mouse drag a new value, and emits display-variable and touch records
 * for a build. Create calls Initial, which fills Attr and intDigits; every other member reads
 * Attr, so they rely on that call having succeeded. OnRender and GetDisplayText read the value at
 * VP through AddressController according to Data_Type, and OnRender also writes the derived
 * percentage to VP_RT. The mouse handlers turn a pointer position into a value, write it back and
 * redraw. Generate adds the bar record, the initial value, and optionally a touch command and a
 * text display record.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using VeldeZa.Tools;
using DGUSUtility.Common;
using DGUSUtility.Tools;
using System.Windows.Media.Imaging;
using DGUSIconLibrary;
using GalroBex.Attribute;

namespace GalroBex.Widgets
{
    public class DProgressBarWidget : DWidget
    {
        public static readonly string s_widname = "ProgressBar";

        /// <summary>
        /// Set on left-button press only when EnableTouch is 1 and cleared on release, so
        /// OnMouseMove updates the value only between those two events.
        /// </summary>
        private bool _isDragging = false;
        /// <summary>
        /// Decimal digit count of the larger of V_Min and V_Max, set in Initial; it sizes the text
        /// box in DrawProgressText and GenerateBasicData and is written as the digit byte of the
        /// text record.
        /// </summary>
        private ushort intDigits;
        /// <summary>
        /// Deserialized from JsonObject in Initial; every other member dereferences it without a
        /// null check.
        /// </summary>
        private DProgressBarWidgetAttr Attr;

        /// <summary>
        /// Returns null instead of a half-built widget when Initial reports failure, so callers get
        /// either a fully initialized widget or null.
        /// </summary>
        public static DWidget Create(string type, JObject jsonObject)
        {
            var ctrl = new DProgressBarWidget(type, jsonObject);
            if (ctrl.Initial() != 0) return null!;
            return ctrl;
        }

        public DProgressBarWidget(string type, JObject jsonObj) : base(type, jsonObj)
        {
            this.Classification = DWidgetClassification.Touch;
        }

        /// <summary>
        /// Any exception from deserialization, base initialization or the digit count is caught and
        /// reported as -1; 0 means Attr and intDigits are ready.
        /// </summary>
        public override int Initial()
        {
            try
            {
                Attr = JsonConvert.DeserializeObject<DProgressBarWidgetAttr>(JsonObject.ToString())!;
                base.Initial(Attr.Base, Attr.Extends.ND);
                intDigits = (ushort)CalculateIntDigits(Attr.Extends.V_Min, Attr.Extends.V_Max);
                return 0;
            }
            catch (Exception) { return -1; }
        }
        /// <summary>
        /// Math.Abs on ushort arguments works on their int promotion, so the values pass through
        /// unchanged. Example: min 0, max 100 gives Log10(100)=2, floor 2, plus 1 = 3 digits; max
        /// 99 gives 1.995…, floor 1, result 2. Zero is handled first because Log10(0) is negative
        /// infinity.
        /// </summary>
        private int CalculateIntDigits(ushort min, ushort max)
        {
            long absMax = Math.Max(Math.Abs(min), Math.Abs(max));
            if (absMax == 0) return 1; // Special case for zero
            return (int)Math.Floor(Math.Log10(absMax)) + 1;
        }
        /// <summary>
        /// Redraws only for changes at VP (a span of CalculateAddrLen words, which is 1) or at
        /// VP_RT; other addresses are ignored.
        /// </summary>
        public override void OnAddressValueChanged(DeviceAddressEventArgs eventArgs)
        {
            var addr = (ushort)eventArgs.Address;
            if (IsAddressInRange(addr, Attr.Extends.VP, CalculateAddrLen()))
            {
                InvalidateVisual();
            }
        }
        /// <summary>
        /// Half-open range [start, start+length); the sum is computed as int, so it cannot wrap at
        /// 0xFFFF. VP_RT matches even when it lies outside the range.
        /// </summary>
        private bool IsAddressInRange(ushort address, ushort startAddress, int length)
        {
            return (address >= startAddress && address < startAddress + length) || address == Attr.Extends.VP_RT;
        }

        /// <summary>
        /// Drawing order matters: background, border, bar, optional text, then DrawDefaultMask last
        /// so it overlays everything else.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            double borderWidth = Geometry.Width;
            double borderHeight = Geometry.Height;
            double borderLeft = 0;
            double borderTop = 0;

            // 缩略图模式下缩小边框
            if (DisplayMode == DWidgetDisplayMode.Thumbnail)
            {
                // Directions 0 and 1 are horizontal, so the thumbnail becomes a thin strip centred
                // vertically. Example: 200×40 gives a strip 196 wide, 5 high, with its top at
                // 17.5. Other directions get the same treatment rotated.
                if (Attr.Extends.Disp_Dir == 0 || Attr.Extends.Disp_Dir == 1)
                {
                    borderHeight = Geometry.Height/8;
                    borderWidth = Geometry.Width - 4;
                    borderTop = (Geometry.Height-borderHeight)/2;
                }
                else
                {
                    borderWidth = Geometry.Width/8;
                    borderHeight = Geometry.Height - 4;
                    borderLeft = (Geometry.Width-borderWidth) / 2;
                }
            }

            // 1. 绘制背景框和外部边框
            var outerBorderRect = new Rect(borderLeft + 0.5, borderTop + 0.5, Math.Max(0, borderWidth - 1), Math.Max(0, borderHeight - 1));
            // Color0 is used for the border, Color2 for the background and Color1 for the bar;
            // each is masked and converted from RGB565 through Utility.
            var borderPen = new Pen(new SolidColorBrush(Utility.Rgb565ToColor(Attr.Extends.Color0 & 0xFFFFFF)), 1);
            var backgroundColor = new SolidColorBrush(Utility.Rgb565ToColor(Attr.Extends.Color2 & 0xFFFFFF));

            if (Attr.Extends.Fill_Background == 1)
                dc.DrawRectangle(backgroundColor, null, outerBorderRect);
            if (Attr.Extends.Display_Border == 1)
                dc.DrawRectangle(null, borderPen, outerBorderRect);

            // 2. 计算内条矩形和颜色
            var innerRect = new Rect(borderLeft + 1.5, borderTop + 1.5, Math.Max(0, borderWidth - 3), Math.Max(0, borderHeight - 3));
            var innerColor = new SolidColorBrush(Utility.Rgb565ToColor(Attr.Extends.Color1 & 0xFFFFFF));

            // 3. 计算当前值和比例
            double ratio = 0.0;
            // V_Init is shown when there is no AddressController. Data_Type 0, 1 and 2 select
            // ReadWORD, ReadWORDH and ReadWORDL; any other value keeps V_Init.
            ushort val = Attr.Extends.V_Init;
            if (AddressController != null)
            {
                if (Attr.Extends.Data_Type == 0)
                    val = AddressController.ReadWORD(Attr.Extends.VP);
                else if (Attr.Extends.Data_Type == 1)
                    val = AddressController.ReadWORDH(Attr.Extends.VP);
                else if (Attr.Extends.Data_Type == 2)
                    val = AddressController.ReadWORDL(Attr.Extends.VP);
            }

            // Ratio stays 0 (empty bar, VP_RT untouched) when V_Max ≤ V_Min or the value lies
            // outside the range. Example: min 0, max 200, val 50 gives 0.25, and (short)(0.25*100)
            // writes 25 to VP_RT; the cast truncates, so 0.255 also gives 25.
            if (Attr.Extends.V_Max > Attr.Extends.V_Min &&
                val >= Attr.Extends.V_Min && val <= Attr.Extends.V_Max)
            {
                ratio = Math.Max(0.0, Math.Min(1.0, (val - Attr.Extends.V_Min) / (double)(Attr.Extends.V_Max - Attr.Extends.V_Min)));
                if(AddressController != null)
                    AddressController.WriteInt16(Attr.Extends.VP_RT, (short)(ratio * 100));
            }

            // 4. 调整内条矩形宽高
            switch (Attr.Extends.Disp_Dir)
            {
                case 0: // 左到右
                    innerRect.Width = innerRect.Width * ratio;
                    break;
                case 1: // 右到左
                    var right = innerRect.Right;
                    innerRect.Width = innerRect.Width * ratio;
                    innerRect.X = right - innerRect.Width;
                    break;
                case 2: // 上到下
                    innerRect.Height = innerRect.Height * ratio;
                    break;
                case 3: // 下到上
                    var bottom = innerRect.Bottom;
                    innerRect.Height = innerRect.Height * ratio;
                    innerRect.Y = bottom - innerRect.Height;
                    break;
            }

            // 5. 绘制内条矩形
            dc.DrawRectangle(innerColor, null, innerRect);

            // 6. 绘制进度文本（若开启）
            if (Attr.Extends.Show_Data == 1)
            {
                DrawProgressText(dc);
            }

            DrawDefaultMask(dc);
        }

        /// <summary>
        /// Composes value text plus unit and measures it from the font bitmaps. If the font is
        /// unavailable, it falls back to Font_Hor pixels per character, with height Font_Hor.
        /// </summary>
        private void DrawProgressText(DrawingContext dc)
        {
            string intValueStr = GetDisplayText();
            string unitStr = Attr.Extends.Display_Unit ?? string.Empty;
            string displayText = intValueStr + unitStr;

            int textWidth, textHeight;
            if (!TryGetTextSizeFromFont(displayText, Attr.Extends.Font0_ID, Attr.Extends.Font_Hor, out textWidth, out textHeight))
            {
                textWidth = displayText.Length * Attr.Extends.Font_Hor;
                textHeight = Attr.Extends.Font_Hor;
            }

            // Scales the measured width to a box sized for intDigits + 1 + unit characters.
            // Example: intDigits 3, "50%" measured at 48 px gives (1+3+1)*48/3 = 80. displayText
            // is never empty because a ushort always prints at least one digit.
            int boxWidth = (unitStr.Length + intDigits + 1) * textWidth / displayText.Length;

            // ALN_Mode 1 right-aligns the text in the box (80−48 = 32 in the example above), 2
            // centres it (16), and anything else left-aligns it (0).
            int offsetX = 0;
            if (Attr.Extends.ALN_Mode == 1)
                offsetX = boxWidth - textWidth;
            else if (Attr.Extends.ALN_Mode == 2)
                offsetX = (boxWidth - textWidth) / 2;

            double textAreaWidth = 0, textAreaHeight = 0;
            // Coordinates are relative to the widget. For horizontal bars, Data_Position 0 puts
            // the box left of the widget (ending at x 0), 2 starts it at the right edge, and any
            // other value centres it; text is centred vertically. Vertical bars do the same along
            // Y.
            int dataPos = Attr.Extends.Data_Position;
            if (Attr.Extends.Disp_Dir == 0 || Attr.Extends.Disp_Dir == 1)
            {
                textAreaHeight = (Geometry.Height - textHeight) / 2;
                switch (dataPos)
                {
                    case 0: textAreaWidth = -boxWidth; break; // Left
                    case 2: textAreaWidth = Geometry.Width; break; // Right
                    default: textAreaWidth = (Geometry.Width - boxWidth) / 2; break; // Center
                }
            }
            else
            {
                textAreaWidth = (Geometry.Width - boxWidth) / 2;
                switch (dataPos)
                {
                    case 0: textAreaHeight = -textHeight; break; // Up
                    case 2: textAreaHeight = Geometry.Height; break; // Down
                    default: textAreaHeight = (Geometry.Height - textHeight) / 2; break; // Center
                }
            }

            double textX = textAreaWidth + offsetX;
            double textY = textAreaHeight;
            // The text colour comes from Colour1, which is separate from the bar's Color1. It is
            // converted from RGB565 to a 0xRRGGBB int that DrawBitmapString unpacks.
            int fontColor = Utility.Rgb565To888((int)Attr.Extends.Colour1);

            DrawBitmapString(dc, new Point(textX, textY), fontColor, displayText, (byte)Attr.Extends.Font0_ID);
        }

        /// <summary>
        /// Returns false when the font path is empty, the file is missing or no glyphs come back;
        /// the caller then uses its fallback. Width sums glyph pixel widths, and a missing glyph
        /// counts as fontSize, the same advance DrawBitmapString uses, so the measurement matches
        /// what gets drawn. Height is the tallest glyph, or fontSize if no glyph was found.
        /// </summary>
        private bool TryGetTextSizeFromFont(string text, int fontId, int fontSize, out int width, out int height)
        {
            width = 0; height = 0;
            string fontPath = IconLibrary.GetFontFilePathById(fontId);
            if (string.IsNullOrEmpty(fontPath) || !System.IO.File.Exists(fontPath))
                return false;
            var bitmaps = FontLibraryReader.GetCharacterBitmaps(text, fontPath, (ushort)fontSize);
            if (bitmaps == null || bitmaps.Count == 0)
                return false;
            int totalWidth = 0, maxHeight = 0;
            foreach (char c in text)
            {
                if (bitmaps.TryGetValue(c, out var bmp) && bmp != null)
                {
                    totalWidth += bmp.PixelWidth;
                    if (bmp.PixelHeight > maxHeight)
                        maxHeight = bmp.PixelHeight;
                }
                else
                {
                    totalWidth += fontSize;
                }
            }
            if (maxHeight == 0) maxHeight = fontSize;
            width = totalWidth;
            height = maxHeight;
            return true;
        }

        /// <summary>
        /// Silently draws nothing for empty text, a missing font file or an empty glyph set.
        /// Otherwise it lays glyphs left to right from origin, using Font_Hor both as the requested
        /// size and as the advance for missing characters.
        /// </summary>
        private void DrawBitmapString(DrawingContext dc, Point origin, int color, string text, byte fontId)
        {
            if (string.IsNullOrEmpty(text))
                return;
            ushort fontSize = Attr.Extends.Font_Hor;
            string fontPath = IconLibrary.GetFontFilePathById(fontId);
            if (string.IsNullOrEmpty(fontPath) || !System.IO.File.Exists(fontPath))
            {
                return;
            }
            var bitmaps = FontLibraryReader.GetCharacterBitmaps(text, fontPath, fontSize);
            if (bitmaps == null || bitmaps.Count == 0)
            {
                return;
            }
            double x = origin.X;
            double y = origin.Y;
            // The shifts followed by byte casts keep the low byte of each, so 0x123456 unpacks to
            // R 0x12, G 0x34, B 0x56.
            Color colorRGB = Color.FromRgb((byte)(color >> 16), (byte)(color >> 8), (byte)(color));
            foreach (char c in text)
            {
                if (!bitmaps.TryGetValue(c, out var bitmap) || bitmap == null)
                {
                    x += fontSize;
                    continue;
                }
                BitmapSource colorized = ColorizeBitmap(bitmap, colorRGB);
                dc.DrawImage(colorized, new Rect(x, y, bitmap.PixelWidth, bitmap.PixelHeight));
                x += bitmap.PixelWidth;
            }
        }

        /// <summary>
        /// Converts to Pbgra32 so each pixel is four bytes in B, G, R, A order, with stride
        /// width*4. The result is frozen, which makes it immutable and usable across threads.
        /// </summary>
        private BitmapSource ColorizeBitmap(BitmapSource src, Color c)
        {
            if (src == null) return null;
            var formatConvertedBitmap = new FormatConvertedBitmap(src, PixelFormats.Pbgra32, null, 0);
            int width = formatConvertedBitmap.PixelWidth;
            int height = formatConvertedBitmap.PixelHeight;
            int stride = width * 4;
            var pixels = new byte[height * stride];
            formatConvertedBitmap.CopyPixels(pixels, stride, 0);

            for (int i = 0; i < pixels.Length; i += 4)
            {
                byte b = pixels[i];
                byte g = pixels[i + 1];
                byte r = pixels[i + 2];
                // 计算像素亮度
                double luminance = 0.299 * r + 0.587 * g + 0.114 * b;
                // 根据亮度阈值区分着色区域与透明区域
                if (luminance > 10)
                {
                    // 浅色区域：改为目标文字颜色
                    pixels[i] = c.B;
                    pixels[i + 1] = c.G;
                    pixels[i + 2] = c.R;
                    // 保持 alpha 不变
                }
                else
                {
                    // 深色区域：改为透明
                    pixels[i] = pixels[i + 1] = pixels[i + 2] = pixels[i + 3] = 0;
                }
            }

            var colorized = BitmapSource.Create(width, height, 96, 96,
                PixelFormats.Pbgra32, null, pixels, stride);
            colorized.Freeze();
            return colorized;
        }

        /// <summary>
        /// Show_Mode 0 reads VP the same way OnRender does and shows the raw value. Any other mode
        /// shows the whole word at VP_RT, where OnRender stores the percentage. A failed read
        /// leaves V_Init.
        /// </summary>
        private string GetDisplayText()
        {
            ushort val = Attr.Extends.V_Init;
            if (AddressController != null)
            {
                try
                {
                    // 根据Data_Type和Show_Mode决定读取方式
                    if (Attr.Extends.Show_Mode == 0)
                    {
                        // "Auto"：按Data_Type读取VP
                        val = Attr.Extends.Data_Type switch
                        {
                            0 => AddressController.ReadWORD(Attr.Extends.VP),
                            1 => AddressController.ReadWORDH(Attr.Extends.VP),
                            2 => AddressController.ReadWORDL(Attr.Extends.VP),
                            _ => val
                        };
                    }
                    else
                    {
                        // "User define"：忽略Min-Max，按VP_RT读整个变量
                        val = AddressController.ReadWORD(Attr.Extends.VP_RT);
                    }
                }
                catch
                {
                    // 保持默认值
                }
            }
            return val.ToString();
        }

        //交互
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Capturing the mouse keeps move and release events coming while the pointer is
            // outside the widget. The value jumps to the press point at once.
            base.OnMouseLeftButtonDown(e);
            if (Attr.Extends.EnableTouch == 1)
            {
                _isDragging = true;
                CaptureMouse();
                UpdateValueFromMouse(e.GetPosition(this));
                e.Handled = true;
            }
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_isDragging && Attr.Extends.EnableTouch == 1)
            {
                UpdateValueFromMouse(e.GetPosition(this));
                e.Handled = true;
            }
        }
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            // No EnableTouch check is needed here because _isDragging can only be true when touch
            // was enabled at press time. The release position is applied as the final value.
            base.OnMouseLeftButtonUp(e);
            if (_isDragging)
            {
                _isDragging = false;
                ReleaseMouseCapture();
                UpdateValueFromMouse(e.GetPosition(this));
                e.Handled = true;
            }
        }

        //颜色值转换
        private System.Windows.Media.Color ColorFromRgb888(int rgb)
        {
            // Splits a 0xRRGGBB int into its three channel bytes.
            byte r = (byte)((rgb >> 16) & 0xFF);
            byte g = (byte)((rgb >> 8) & 0xFF);
            byte b = (byte)(rgb & 0xFF);
            return System.Windows.Media.Color.FromRgb(r, g, b);
        }
        /// <summary>
        /// Maps the pointer position, relative to the widget, to 0..1 along the bar axis, reversed
        /// for directions 1 and 3. An unknown direction gives 0, which is V_Min. Example: Width
        /// 200, direction 0, x 50 gives 0.25; with min 0 and max 100 the value is 25, and the
        /// ushort cast truncates fractions.
        /// </summary>
        private void UpdateValueFromMouse(Point pos)
        {
            double ratio;
            switch (Attr.Extends.Disp_Dir)
            {
                case 0: // 左到右
                    ratio = Math.Max(0, Math.Min(1, pos.X / Geometry.Width));
                    break;
                case 1: // 右到左
                    ratio = Math.Max(0, Math.Min(1, 1 - pos.X / Geometry.Width));
                    break;
                case 2: // 上到下
                    ratio = Math.Max(0, Math.Min(1, pos.Y / Geometry.Height));
                    break;
                case 3: // 下到上
                    ratio = Math.Max(0, Math.Min(1, 1 - pos.Y / Geometry.Height));
                    break;
                default:
                    ratio = 0;
                    break;
            }
            // Data_Type 0 writes the full word; 1 and 2 pass only the low byte of val to
            // WriteWORDH and WriteWORDL. The redraw afterwards shows the new value even without an
            // address-change event.
            ushort val = (ushort)(Attr.Extends.V_Min + ratio * (Attr.Extends.V_Max - Attr.Extends.V_Min));
            if (AddressController != null)
            {
                // 检查原始数据类型，使用相应的写入方法
                if (Attr.Extends.Data_Type == 0)
                    AddressController.WriteInt16(Attr.Extends.VP, (short)val); // 原始16位数据
                else if (Attr.Extends.Data_Type == 1)
                    AddressController.WriteWORDH(Attr.Extends.VP, (byte)(val)); // 原始高8位数据
                else if (Attr.Extends.Data_Type == 2)
                    AddressController.WriteWORDL(Attr.Extends.VP, (byte)(val)); // 原始低8位数据
            }
            InvalidateVisual();
        }

        /// <summary>
        /// Returns without drawing because OnRender paints its own background when Fill_Background
        /// is 1.
        /// </summary>
        public override int DrawBackground(DrawingContext dc)
        {
            return 0;
        }

        /// <summary>
        /// The widget watches one word, at VP; OnAddressValueChanged uses this as the range length.
        /// </summary>
        public override int CalculateAddrLen()
        {
            return 1;
        }

        /// <summary>
        /// The bar record's description uses absolute Geometry coordinates. Bytes 0–7 hold the
        /// rectangle, 8–13 the border, bar and background colours, 14 and 16 V_Max and V_Min, 18
        /// the mode flags, 19 the direction, 20 the data type, 21 zero and 22 VP_RT.
        /// </summary>
        public override int Generate(int pageId, FileBuildTools buildTools)
        {
            // 只请求进度条进度值对应地址
            var dispVarIf = new DisplayVariableInfo();
            dispVarIf.PageId = (ushort)pageId;
            dispVarIf.Mode = (byte)DGUSDisplayVariableOption.Mode.Overlay;
            dispVarIf.Type = 0x23;
            dispVarIf.SP = Attr.Extends.SP;
            dispVarIf.LenDsc = 13;
            dispVarIf.VP = Attr.Extends.VP;
            ByteArrayHelper.WriteUInt16(ref dispVarIf.Description, 0, (ushort)Geometry.X);
            ByteArrayHelper.WriteUInt16(ref dispVarIf.Description, 2, (ushort)Geometry.Y);
            ByteArrayHelper.WriteUInt16(ref dispVarIf.Description, 4, (ushort)Geometry.Right);
            ByteArrayHelper.WriteUInt16(ref dispVarIf.Description, 6, (ushort)Geometry.Bottom);
            ByteArrayHelper.WriteUInt16(ref dispVarIf.Description, 8, Attr.Extends.Color0);
            ByteArrayHelper.WriteUInt16(ref dispVarIf.Description, 10, Attr.Extends.Color1);
            ByteArrayHelper.WriteUInt16(ref dispVarIf.Description, 12, Attr.Extends.Color2);
            ByteArrayHelper.WriteUInt16(ref dispVarIf.Description, 14, Attr.Extends.V_Max);
            ByteArrayHelper.WriteUInt16(ref dispVarIf.Description, 16, Attr.Extends.V_Min);
            // The flags are inverted relative to the settings: 0x01 means no border and 0x02 means
            // no background, and 0x80 is set when VP_RT is nonzero. Example: VP_RT set, border on,
            // background off gives 0x82.
            byte mode = 0;
            if (Attr.Extends.VP_RT != 0) mode |= 0x80;
            if (Attr.Extends.Display_Border == 0) mode |= 0x01;
            if (Attr.Extends.Fill_Background == 0) mode |= 0x02;
            ByteArrayHelper.WriteByte(ref dispVarIf.Description, 18, mode);
            ByteArrayHelper.WriteByte(ref dispVarIf.Description, 19, (byte)Attr.Extends.Disp_Dir);
            ByteArrayHelper.WriteByte(ref dispVarIf.Description, 20, (byte)Attr.Extends.Data_Type);
            ByteArrayHelper.WriteByte(ref dispVarIf.Description, 21, 0x00);
            ByteArrayHelper.WriteUInt16(ref dispVarIf.Description, 22, Attr.Extends.VP_RT);
            buildTools.DisplayVariableBuilder.Add(dispVarIf);

            // 按原始数据类型格式写入初始值
            switch (Attr.Extends.Data_Type)
            {
                case 0:
                    buildTools.VariableInitBuilder.WriteWORD(Attr.Extends.VP, Attr.Extends.V_Init);
                    break;
                case 1:
                    buildTools.VariableInitBuilder.WriteWORDH(Attr.Extends.VP, (byte)Attr.Extends.V_Init);
                    break;
                case 2:
                    buildTools.VariableInitBuilder.WriteWORDL(Attr.Extends.VP, (byte)Attr.Extends.V_Init);
                    break;
            }

            // The touch command and the text display record are emitted only when their flags are
            // exactly 1.
            if (Attr.Extends.EnableTouch == 1)
            {
                // 添加触控配置
                GenerateTouchConfig(pageId, buildTools.TouchConfigBuilder);
            }

            if (Attr.Extends.Show_Data == 1)
            {
                //进度值文本内容请求
                GenerateBasicData(pageId, buildTools);
            }

            return 0;
        }
        /// <summary>
        /// With Use_Voice_ID set, Voice_ID occupies bits 10 and up of PageId (Voice_ID 3, page 5
        /// gives 3077). With Use_Keying_KV set, the rectangle is replaced by 0xFF00|(KV−1), 0,
        /// 0xFF00|KV, 1. Auto_Up chooses between the two TPCode values.
        /// </summary>
        private int GenerateTouchConfig(int pageId, TouchConfigFileBuilder tcBuilder)
        {
            // 添加进度条控件的触控配置
            var tpCmd = new TouchCommand();
            tpCmd.PageId = (ushort)(Attr.Extends.Use_Voice_ID == 0 ? pageId : (ushort)((Attr.Extends.Voice_ID << 10) | pageId));
            tpCmd.Xs = Attr.Extends.Use_Keying_KV == 0 ? (ushort)(Geometry.X) : (ushort)(0xFF00 | (Attr.Extends.Keying_KV - 1));
            tpCmd.Ys = Attr.Extends.Use_Keying_KV == 0 ? (ushort)(Geometry.Y) : (ushort)0;
            tpCmd.Xe = Attr.Extends.Use_Keying_KV == 0 ? (ushort)(Geometry.Right) : (ushort)(0xFF00 | (Attr.Extends.Keying_KV));
            tpCmd.Ye = Attr.Extends.Use_Keying_KV == 0 ? (ushort)(Geometry.Bottom) : (ushort)1;
            tpCmd.NextPage = 0xFF00;
            tpCmd.PicOn = 0xFF00;
            tpCmd.TPCode = Attr.Extends.Auto_Up == 0 ? (ushort)0xFD03 : (ushort)0xFE03;
            tpCmd.TPFun = new byte[16];
            ByteArrayHelper.WriteByte(ref tpCmd.TPFun, 0, 0xFE);
            // TPFun layout: byte 0 holds 0xFE, 1–2 VP, 3 dirPart, 4–11 the range corners, 12–13
            // the start value and 14–15 the end value.
            ByteArrayHelper.WriteUInt16(ref tpCmd.TPFun, 1, Attr.Extends.VP);
            
            // 计算映射方向
            byte dirPart = (byte)((Attr.Extends.Data_Type << 4) & 0xF0); //数据类型
            int Xs, Ys, Xe, Ye, valueMin, valueMax;
            // 0 - 左到右, 1 - 右到左, 2 - 上到下, 3 - 下到上 
            switch (Attr.Extends.Disp_Dir)
            {
                case 0: 
                    dirPart |= 0x00;
                    Xs = (ushort)(tpCmd.Xs);
                    Ys = (ushort)(tpCmd.Ys);
                    Xe = (ushort)(tpCmd.Xe);
                    Ye = (ushort)(tpCmd.Ye);
                    valueMin = Attr.Extends.V_Min;
                    valueMax = Attr.Extends.V_Max;
                    break;
                case 1: 
                    dirPart |= 0x00;
                    Xs = (ushort)(tpCmd.Xs);
                    Ys = (ushort)(tpCmd.Ys);
                    Xe = (ushort)(tpCmd.Xe);
                    Ye = (ushort)(tpCmd.Ye);
                    valueMin = Attr.Extends.V_Max;
                    valueMax = Attr.Extends.V_Min;
                    break;
                case 2: 
                    dirPart |= 0x01;
                    Xs = (ushort)(tpCmd.Xs);
                    Ys = (ushort)(tpCmd.Ys);
                    Xe = (ushort)(tpCmd.Xe);
                    Ye = (ushort)(tpCmd.Ye);
                    valueMin = Attr.Extends.V_Max;
                    valueMax = Attr.Extends.V_Min;
                    break;
                default: 
                    dirPart |= 0x01;
                    Xs = (ushort)(tpCmd.Xs);
                    Ys = (ushort)(tpCmd.Ys);
                    Xe = (ushort)(tpCmd.Xe);
                    Ye = (ushort)(tpCmd.Ye);
                    valueMin = Attr.Extends.V_Min;
                    valueMax = Attr.Extends.V_Max;
                    break;
            }

            // 范围定位地址
            ByteArrayHelper.WriteByte(ref tpCmd.TPFun, 3, dirPart);
            ByteArrayHelper.WriteUInt16(ref tpCmd.TPFun, 4, (ushort)Xs);
            ByteArrayHelper.WriteUInt16(ref tpCmd.TPFun, 6, (ushort)Ys);
            ByteArrayHelper.WriteUInt16(ref tpCmd.TPFun, 8, (ushort)Xe);
            ByteArrayHelper.WriteUInt16(ref tpCmd.TPFun, 10, (ushort)Ye);
            // 最小值
            ByteArrayHelper.WriteUInt16(ref tpCmd.TPFun, 12, (ushort)valueMin);
            // 最大值
            ByteArrayHelper.WriteUInt16(ref tpCmd.TPFun, 14, (ushort)valueMax);

            // 将命令添加到文件构建器
            tcBuilder.Add(tpCmd);
            return 0;
        }

        //进度值文本内容请求
        public int GenerateBasicData(int pageId, FileBuildTools buildTools)
        {
            string unitStr = Attr.Extends.Display_Unit ?? string.Empty;
            int totalLen = (intDigits+1+unitStr.Length) * Attr.Extends.Font_Hor;
            int boxHeight = Attr.Extends.Font_Hor * 2;
            ushort px, py;
            int align = Attr.Extends.Data_Position;
            if (Attr.Extends.Disp_Dir == 0 || Attr.Extends.Disp_Dir == 1)
            {
                py = (ushort)(Math.Max(0, Geometry.Y + (Geometry.Height - boxHeight) / 2));
                if (align == 0) px = (ushort)(Math.Max(0, Geometry.X - totalLen)); // 左
                else if (align == 2) px = (ushort)(Geometry.Right); // 右
                else px = (ushort)(Math.Max(0, Geometry.X + (Geometry.Width - totalLen) / 2)); // 中
            }
            else
            {
                px = (ushort)(Math.Max(0, Geometry.X + (Geometry.Width - totalLen) / 2));
                if (align == 0) py = (ushort)(Math.Max(0, Geometry.Y - boxHeight)); // 上
                else if (align == 2) py = (ushort)(Geometry.Bottom); // 下
                else py = (ushort)(Math.Max(0, Geometry.Y + (Geometry.Height - boxHeight) / 2)); // 中
            }
            px = Math.Max((ushort)(0), px);
            py = Math.Max((ushort)(0), py);
            var dvInfo = new DisplayVariableInfo();
            dvInfo.PageId = (ushort)pageId;
            dvInfo.Mode = (byte)DGUSDisplayVariableOption.Mode.Overlay;
            dvInfo.Type = (byte)VPType.LiveBasicVariableDisplay;
            dvInfo.SP = Attr.Extends.SP;
            dvInfo.LenDsc = 13;
            dvInfo.VP = Attr.Extends.VP;
            ByteArrayHelper.WriteUInt16(ref dvInfo.Description, 0, px);
            ByteArrayHelper.WriteUInt16(ref dvInfo.Description, 2, py);
            // Description bytes: 0–3 position, 4 Colour1, 6 font id (also registered as a font
            // reference at offset 6), 7 Font_Hor, 8 the low nibble of ALN_Mode, 9 digit count, 10
            // zero, 11 data code, 12 unit length and 13–23 the unit bytes.
            ByteArrayHelper.WriteUInt16(ref dvInfo.Description, 4, Attr.Extends.Colour1);
            ByteArrayHelper.WriteByte(ref dvInfo.Description, 6, (byte)Attr.Extends.Font0_ID);
            dvInfo.FileIdRecords.Add(new FileIdRecord(FileIdType.Font, 6, 0xFF, Attr.Extends.Font0_ID));
            ByteArrayHelper.WriteByte(ref dvInfo.Description, 7, (byte)Attr.Extends.Font_Hor);
            ByteArrayHelper.WriteByte(ref dvInfo.Description, 8, (byte)(Attr.Extends.ALN_Mode & 0x0F)); // 对齐
            ByteArrayHelper.WriteByte(ref dvInfo.Description, 9, (byte)intDigits);
            ByteArrayHelper.WriteByte(ref dvInfo.Description, 10, (byte)0);
            // Data_Type 0, 1 and 2 map to codes 0, 2 and 3; any other type is treated like 0.
            int dcode = (int)Attr.Extends.Data_Type switch
            {
                0 => 0, // Data_Type=0: 16位数据
                1 => 2, // Data_Type=1: 高8位数据
                2 => 3, // Data_Type=2: 低8位数据
                _ => 0  // 默认按16位处理
            };
            // Switches the source to the whole word at VP_RT with three digits, which covers the
            // 0–100 percentage OnRender writes there in the preview.
            if (Attr.Extends.Show_Mode == 1)// “User define”,读VP_RT，按整变量
            {
                dcode = 0;
                dvInfo.VP = Attr.Extends.VP_RT;
                ByteArrayHelper.WriteByte(ref dvInfo.Description, 9, (byte)3);
            }
            ByteArrayHelper.WriteByte(ref dvInfo.Description, 11, (byte)dcode);
            // The unit is cut to 11 characters, and byte 12 records that character count. The
            // encoded bytes are then resized to exactly 11, zero-padded or cut, to fill offsets
            // 13–23.
            var buf = Attr.Extends.Display_Unit ?? "";
            if (buf.Length > 11) buf = buf.Substring(0, 11);
            ByteArrayHelper.WriteByte(ref dvInfo.Description, 12, (byte)buf.Length);
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            byte[] ba = System.Text.Encoding.Default.GetBytes(buf);
            int oldLen = ba.Length;
            Array.Resize(ref ba, 11);
            for (int i = oldLen; i < 11; i++) ba[i] = 0;
            ByteArrayHelper.WriteArray(ref dvInfo.Description, 13, ref ba);
            buildTools.DisplayVariableBuilder.Add(dvInfo);

            return 0;
        }
    }
}
