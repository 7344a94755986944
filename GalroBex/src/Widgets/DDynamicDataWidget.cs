using DGUSUtility.Tools;
using DGUSUtility.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using GalroBex.Attribute;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using DGUSIconLibrary;
using System.IO;
using VeldeZa.Tools;

namespace GalroBex.Widgets
{
    public class DDynamicDataWidget : DWidget
    {
        public static readonly string s_widname = "DynamicData";
        /// <summary>
        /// 预览视点是否初始化
        /// </summary>
        private bool _previewVPInitialized = false;
        /// <summary>
        /// 属性
        /// </summary>
        private DDynamicDataWidgetAttr Attr;

        /// <summary>
        /// Builds the widget and runs Initial on it. Any nonzero result from Initial, which happens
        /// when the JSON cannot be deserialized or the base geometry setup throws, yields null
        /// instead of a half-configured widget, so callers must handle null.
        /// </summary>
        public static DWidget Create(string type, JObject jsonObject)
        {
            var res = new DDynamicDataWidget(type, jsonObject);
            var ret = res.Initial();
            if (ret != 0)
                return null;
            return res;
        }

        /// <summary>
        /// Drives the once-per-second redraw of the date and time mode. It is created in the
        /// constructor but started only by Initial, and Initial stops it first, so re-running
        /// Initial never leaves it ticking for a widget that has left the date mode.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer timer;
        /// <summary>
        /// 构造函数
        /// </summary>
        public DDynamicDataWidget(string type, JObject jsonObj)
            : base(type, jsonObj)
        {
            Classification = DWidgetClassification.Display;
            // A DispatcherTimer raises Tick on the dispatcher thread, so TimerTick can call
            // InvalidateVisual directly without marshalling to the UI thread.
            timer = new System.Windows.Threading.DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(1000);
            timer.Tick += TimerTick;
        }

        /// <summary>
        /// 初始化图片图标列表
        /// </summary>
        private List<DWidgetIconSourceEx> ArtIconList = new List<DWidgetIconSourceEx>();

        /// <summary>
        /// Returns 0 on success and -1 when any step throws. It can be called again on an existing
        /// widget; each call re-reads JsonObject from scratch, so Attr reflects the current JSON
        /// after every successful call.
        /// </summary>
        public override int Initial()
        {
            // Per-run state is reset first: without stopping the timer a widget switched away from
            // the date mode would keep redrawing every second, and without clearing the list icons
            // loaded for the old settings would stay cached.
            timer.Stop();
            ArtIconList.Clear(); // 确保清空图标列表

            try
            {
                // 1. 反序列化JSON为属性对象
                Attr = JsonConvert.DeserializeObject<DDynamicDataWidgetAttr>(JsonObject.ToString());

                // 2. 初始化基础几何属性
                Initial(Attr.Base, Attr.Extends.ND);

                // 3. 日期时间模式特殊处理
                if (GlobalParameters.GetIntParam(GlobalParamType.DataEncoding, 0) == 1 && Attr.Extends.Data_Type == 1)
                {
                    // The clock ticks only when the DataEncoding global parameter is 1 and the
                    // mode is date and time; otherwise the date text changes only when something
                    // else invalidates the widget.
                    timer.Start();
                }

                // 4. 艺术字模式初始化图标库
                if (Attr.Extends.Data_Type == 3)
                {
                    // Fills the cleared list with 12 null slots so that indices 0-11 exist; the
                    // icons themselves are loaded lazily by LoadIconForIndex on first use. Other
                    // modes leave the list empty.
                    EnsureArtIconListSize();
                }

                return 0;
            }
            catch (Exception)
            {
                // Any failure, including JSON that does not fit the attribute class or a missing
                // Extends or Base section that makes a later line throw, becomes -1, which Create
                // turns into null.
                return -1;
            }
        }
        /// <summary>
        /// 检测并重绘艺术字图片
        /// </summary>
        private void ReinitImage()
        {
            // 仅处理艺术字类型
            if (Attr.Extends.Data_Type != 3) return;

            // 确保有12个有效图标
            if (ArtIconList == null || ArtIconList.Count < 12) return;

            // Keeps loaded icons in step with the widget size: each slot that already holds image
            // data has its URL recomputed for the current Geometry, and a different URL means the
            // bitmap must be reloaded. Empty slots are skipped because LoadIconForIndex fills them
            // on demand. The method returns early unless the mode is the icon mode and all 12
            // slots exist.
            for (int i = 0; i < ArtIconList.Count; i++)
            {
                var icon = ArtIconList[i];
                if (icon == null || icon.ImageData == null) continue;

                string realpath = IconLibrary.GetIconUrl(icon.Icon, (int)Geometry.Width, (int)Geometry.Height);
                if (realpath != icon.RealUrl)
                {
                    // The image and RealUrl are replaced together and only when loading succeeds,
                    // so a failed load keeps the previous bitmap and URL, and the same reload is
                    // attempted again on the next render.
                    var bitmapSource = IconLibrary.GetIconAndFilterBackground((realpath), (byte)(Attr.Extends.Filter_Set));
                    if (bitmapSource != null)
                    {
                        icon.RealUrl = realpath;
                        icon.ImageData = bitmapSource;
                    }
                }
            }
        }

        /// <summary>
        /// 确保图标列表有12个位置（索引0-11）
        /// </summary>
        private void EnsureArtIconListSize()
        {
            // ArtIconList is a plain assignable field, hence the null check; the loop only
            // appends, so a list that already holds 12 or more entries is left as it is.
            if (ArtIconList == null)
                ArtIconList = new List<DWidgetIconSourceEx>();

            // 添加缺失的null占位符
            while (ArtIconList.Count < 12)
                ArtIconList.Add(null);
        }

        /// <summary>
        /// 条件判断是否刷新页面
        /// </summary>
        private void TimerTick(object sender, EventArgs e)
        {
            // Invalidating forces OnRender, which in the date mode reads DateTime.Now again, so
            // the drawn clock advances once per tick.
            InvalidateVisual();
        }
        /// <summary>
        /// 返回数据类型
        /// </summary>
        public override int ReturnMode()
        {
            // Returns the raw Data_Type from the deserialized settings, 0 to 4 for the modes drawn
            // here.
            return Attr.Extends.Data_Type;
        }

        /// <summary>
        /// Called by WPF whenever the widget is invalidated. ReinitImage runs before drawing so the
        /// icon mode never draws bitmaps loaded for an old Geometry. A Data_Type outside 0-4
        /// matches no branch and draws only the default mask, which is drawn last so it sits on top
        /// of the content.
        /// </summary>
        protected override void OnRender(System.Windows.Media.DrawingContext dc)
        {
            // 时钟初始化
            if (GlobalParameters.GetIntParam(GlobalParamType.DataEncoding, 0) == 1 && !_previewVPInitialized)
            {
                _previewVPInitialized = true;
            }

            // 检测图片是否更换
            ReinitImage();

            // 根据数据类型绘制
            if (Attr.Extends.Data_Type == 0) // 基本数值
            {
                DrawBasicData(dc);
            }
            else if (Attr.Extends.Data_Type == 1) // 日期时间
            {
                DrawDateTime(dc);
            }
            else if (Attr.Extends.Data_Type == 2) // HEX数据
            {
                DrawHexData(dc);
            }
            else if (Attr.Extends.Data_Type == 3) // 艺术字
            {
                DrawArtWordData(dc);
            }
            else if (Attr.Extends.Data_Type == 4) // 数据窗体
            {
                DrawDataWindow(dc);
            }

            // 绘制默认边框（如果没有图片遮罩）
            DrawDefaultMask(dc);
        }
        /// <summary>
        /// Reads the live value at VP as text, choosing the read width and signedness from V_Type.
        /// An empty string means no controller is attached or VP is 0.
        /// </summary>
        public string ParseSVFromVariableData()
        {
            if (AddressController == null || Attr.Extends.VP == 0)
                return string.Empty;
            try
            {
                switch (Attr.Extends.V_Type)
                {
                    case 0: // 2byte Integer
                        short shortValue = AddressController.ReadInt16(Attr.Extends.VP);
                        return shortValue.ToString();
                    case 1: // 4byte Integer
                        int intValue = AddressController.ReadInt32(Attr.Extends.VP);
                        return intValue.ToString();
                    case 2: // 高字节
                        byte wordHValue = AddressController.ReadWORDH(Attr.Extends.VP);
                        return wordHValue.ToString();
                    case 3: // 低字节
                        byte wordLValue = AddressController.ReadWORDL(Attr.Extends.VP);
                        return wordLValue.ToString();
                    case 4: // 8byte Integer
                        long longValue = AddressController.ReadInt64(Attr.Extends.VP);
                        return longValue.ToString();
                    case 5: // 2byte unsigned Integer
                        ushort ushortValue = AddressController.ReadUInt16(Attr.Extends.VP);
                        return ushortValue.ToString();
                    case 6: // 4byte unsigned Integer
                        uint uintValue = AddressController.ReadUInt32(Attr.Extends.VP);
                        return uintValue.ToString();
                    case 7: // 4byte float
                        float floatValue = AddressController.ReadFloat(Attr.Extends.VP);
                        // G9 for float and G17 for double print enough significant digits for the
                        // text to parse back to the same binary value, which matters because
                        // GetDisplayText converts this string again.
                        return floatValue.ToString("G9"); // 改为RoundTrip模式
                    case 8: // 8byte double
                        double doubleValue = AddressController.ReadDouble(Attr.Extends.VP);
                        return doubleValue.ToString("G17"); // 改为RoundTrip模式
                    default:
                        // An unknown V_Type reads nothing and reports "0"; GetDisplayText has no
                        // case for such a type either, so its number text stays empty.
                        return "0";
                }
            }
            catch (Exception ex)
            {
                // A failed read is reported as text instead of being thrown, so rendering
                // continues; GetDisplayText cannot convert this text, and its catch leaves the
                // number empty.
                return "Error: " + ex.Message;
            }
        }
        /// <summary>
        /// Produces the text for the plain and icon modes. The value starts as SV ("0" when empty),
        /// is converted to the V_Type width, scaled or formatted with NUM_I integer digits and
        /// NUM_F decimals, and the unit is appended. A conversion failure, including a value out of
        /// range for the type, gives an empty number but still appends the unit.
        /// </summary>
        private string GetDisplayText()
        {
            string sv = Attr.Extends.SV;
            if (string.IsNullOrEmpty(sv))
                sv = "0";
            // 优先使用真实变量数据
            if (AddressController != null)
            {
                // Whenever a controller is attached, the live read replaces SV, whatever text it
                // returns.
                sv = ParseSVFromVariableData();
            }
            string str = "";
            bool showZero = Attr.Extends.Display_InvZ != 0;
            // Integer types are stored scaled by a power of ten, so NUM_F tells how many of their
            // digits sit after the point; values above 17 are treated as 17.
            int decimalDigits = Math.Min((byte)Attr.Extends.NUM_F, (byte)17); // 增加最大支持位数
            try
            {
                switch (Attr.Extends.V_Type)
                {
                    case 0: // 2byte Integer
                        {
                            short value = Convert.ToInt16(sv);
                            // Example: stored 1234 with NUM_F 2 gives 1234 / 100 = 12.34, and with
                            // NUM_I 3 and Display_InvZ set the text becomes "012.34".
                            double divided = value / Math.Pow(10, decimalDigits);
                            str = FormatValueWithZeroSuppression(divided, Attr.Extends.NUM_I, decimalDigits, showZero);
                            break;
                        }
                    case 1: // 4byte Integer
                        {
                            int value = Convert.ToInt32(sv);
                            double divided = value / Math.Pow(10, decimalDigits);
                            str = FormatValueWithZeroSuppression(divided, Attr.Extends.NUM_I, decimalDigits, showZero);
                            break;
                        }

                    case 2: // 高字节
                    case 3: // 低字节
                        {
                            // Both byte modes hold a single byte, so the text is parsed as an int
                            // and cast to byte before scaling; with the default unchecked
                            // arithmetic 300 becomes 44.
                            byte value = (byte)Convert.ToInt32(sv);
                            double divided = value / Math.Pow(10, decimalDigits);
                            str = FormatValueWithZeroSuppression(divided, Attr.Extends.NUM_I, decimalDigits, showZero);
                            break;
                        }

                    case 4: // 8byte Integer
                        {
                            long value = Convert.ToInt64(sv);
                            double divided = value / Math.Pow(10, decimalDigits);
                            str = FormatValueWithZeroSuppression(divided, Attr.Extends.NUM_I, decimalDigits, showZero);
                            break;
                        }

                    case 5: // 2byte unsigned Integer
                        {
                            ushort value = Convert.ToUInt16(sv);
                            double divided = value / Math.Pow(10, decimalDigits);
                            str = FormatValueWithZeroSuppression(divided, Attr.Extends.NUM_I, decimalDigits, showZero);
                            break;
                        }

                    case 6: // 4byte unsigned Integer
                        {
                            uint value = Convert.ToUInt32(sv);
                            double divided = value / Math.Pow(10, decimalDigits);
                            str = FormatValueWithZeroSuppression(divided, Attr.Extends.NUM_I, decimalDigits, showZero);
                            break;
                        }

                    case 7: // 4byte float
                        {
                            float value = Convert.ToSingle(sv);
                            // Float and double are not scaled: NUM_F is used directly as the
                            // decimal count of an "F" format, so 3.14159 with NUM_F 2 prints 3.14
                            // before FormatFloat trims or pads the integer part. NUM_F is not
                            // capped here as it is for the integer types.
                            string format = "F" + Attr.Extends.NUM_F.ToString();
                            str = FormatFloat(value, Attr.Extends.NUM_I, showZero, format);
                            break;
                        }

                    case 8: // 8byte double
                        {
                            double value = Convert.ToDouble(sv);
                            string format = "F" + Attr.Extends.NUM_F.ToString();
                            str = FormatFloat(value, Attr.Extends.NUM_I, showZero, format);
                            break;
                        }
                }
            }
            catch (Exception)
            {
                // Covers parse failures and out-of-range values alike: the number becomes empty
                // and only the unit, if any, is drawn.
                str = "";
            }

            // 处理单位
            if (!string.IsNullOrEmpty(Attr.Extends.Display_Unit))
            {
                // The unit is appended with no separating space, so any spacing must be part of
                // Display_Unit itself.
                str += Attr.Extends.Display_Unit;
            }

            return str;
        }

        // 整数格式化
        private string FormatInteger(long value, int totalDigits, bool showZero)
        {
            string numStr = value.ToString();
            string sign = value < 0 ? "-" : "";
            string absNum = Math.Abs(value).ToString();

            // Trims or pads the digits without their sign, then puts the sign back: with
            // totalDigits 3, 12345 becomes "345" and -7 with showZero becomes "-007". A
            // totalDigits of 0 disables trimming, and padding happens only when showZero is set.
            if (absNum.Length > totalDigits && totalDigits > 0)
            {
                absNum = absNum.Substring(absNum.Length - totalDigits);
            }
            else if (showZero && absNum.Length < totalDigits)
            {
                absNum = absNum.PadLeft(totalDigits, '0');
            }

            return sign + absNum;
        }

        // 浮点数格式化
        private string FormatFloat(double value, int integerDigits, bool showZero, string format)
        {
            // The whole number is formatted first so rounding happens once on the full value; the
            // integer part is then trimmed or zero-padded while the fractional part, including its
            // point, is kept exactly as formatted.
            string numStr = value.ToString(format);
            int decimalIndex = numStr.IndexOf('.');

            if (decimalIndex >= 0)
            {
                string intPart = numStr.Substring(0, decimalIndex);
                string decimalPart = numStr.Substring(decimalIndex);

                // The sign is taken from the value and the formatted sign stripped, so padding
                // goes between sign and digits: -5.5 with format F1, integerDigits 3 and showZero
                // gives "-005.5".
                string sign = value < 0 ? "-" : "";
                string absIntPart = intPart.TrimStart('-', '+');

                // Trimming keeps the last digits: 12345.6 with integerDigits 3 prints "345.6". An
                // integerDigits of 0 leaves the integer part as formatted.
                if (absIntPart.Length > integerDigits && integerDigits > 0)
                {
                    absIntPart = absIntPart.Substring(absIntPart.Length - integerDigits);
                }
                else if (showZero && absIntPart.Length < integerDigits)
                {
                    absIntPart = absIntPart.PadLeft(integerDigits, '0');
                }

                return sign + absIntPart + decimalPart;
            }

            // Reached when the formatted text has no '.', for example with NUM_F 0 ("F0"), so no
            // trimming or padding is applied in that case.
            return numStr;
        }

        /// <summary>
        /// Draws the plain number mode. Alignment is computed against the width that NUM_I copies
        /// of "0" would take, not against the widget width, and only the integer part of the text
        /// is measured, so the decimals and unit extend to the right of the reserved area.
        /// </summary>
        private void DrawBasicData(DrawingContext dc)
        {
            // Colour1 is masked to its low 24 bits before Utility.Rgb565To888 produces the packed
            // RGB value that the drawing helper later splits with ColorFromRgb888.
            int color = Utility.Rgb565To888(Attr.Extends.Colour1 & 0xFFFFFF);
            string fullText = GetDisplayText();
            string integerPart = GetActualIntegerPart(fullText);

            // 计算必要字体(如"0123456789./")的完整布局宽度
            int fontWidth, fontHeight;
            GetTextSize("0", Attr.Extends.Font_Hor * 2, out fontWidth, out fontHeight);
            int preferLayoutWidth = Attr.Extends.NUM_I * fontWidth;

            // 计算实际需要绘制的整数文本宽度
            int actualIntWidth, actualIntHeight;
            GetTextSize(integerPart, Attr.Extends.Font_Hor * 2, out actualIntWidth, out actualIntHeight);

            // 自定义对齐计算（处理左/右对齐的特殊情况）
            double startX = 0;
            // Example: NUM_I 4 with a "0" width of 8 reserves 32; for "12.5" the integer part "12"
            // measures 16, so right alignment starts at 32 - 16 = 16 and centre alignment at 8.
            // Any other ALN_Mode starts at 0. An integer part wider than the reserved width gives
            // a negative start.
            if (Attr.Extends.ALN_Mode == 1) // 右对齐
            {
                // 偏移量为期望宽度与实际数值宽度之差，根据偏移来进行对齐
                startX = preferLayoutWidth - actualIntWidth;
            }
            else if (Attr.Extends.ALN_Mode == 2) // 中间对齐
            {
                startX = (preferLayoutWidth - actualIntWidth) / 2;
            }

            // 使用自定义起始点绘制整个文本
            DrawBitmapStringWithCustomAlignment(
                dc,
                new Point(startX, 0),
                color,
                fullText,
                (byte)Attr.Extends.Font0_ID);
        }

        // 自定义对齐的绘制方法（完整文本+自定义起始点）
        private void DrawBitmapStringWithCustomAlignment(
            DrawingContext dc,
            Point origin, // 手动计算的起始坐标
            int color,
            string text,
            byte fontId)
        {
            if (string.IsNullOrEmpty(text))
                return;

            // Unlike DrawBitmapString this always uses the primary font size and applies no
            // alignment of its own, because DrawBasicData has already folded the alignment into
            // origin.
            ushort fontWidth = Attr.Extends.Font_Hor;
            ushort fontHeight = Attr.Extends.Font_Ver;

            // 获取字体文件路径
            string fontPath = IconLibrary.GetFontFilePathById(fontId, null);
            // A missing or unknown font file draws nothing rather than throwing.
            if (string.IsNullOrEmpty(fontPath) || !File.Exists(fontPath))
                return;

            // 读取完整文本的字符位图
            var charBitmaps = FontLibraryReader.GetCharacterBitmaps(
                text, fontPath, fontWidth, fontHeight);

            if (charBitmaps == null || charBitmaps.Count == 0)
                return;

            // 直接使用传入的origin作为起始点（不再自动计算）
            double currentX = origin.X;
            double currentY = origin.Y;

            // 逐字绘制（偏移逻辑由调用方控制）
            foreach (char c in text)
            {
                // Characters without a bitmap still advance by Font_Hor, so the characters after
                // them keep their positions.
                if (!charBitmaps.TryGetValue(c, out var charBitmap) || charBitmap == null)
                {
                    currentX += Attr.Extends.Font_Hor; // 空格
                    continue;
                }

                int charWidth = charBitmap.PixelWidth;
                int charHeight = charBitmap.PixelHeight;

                // 颜色处理
                var colorizedBitmap = ColorizeBitmap(
                    charBitmap, ColorFromRgb888(color));

                // 绘制
                dc.DrawImage(
                    colorizedBitmap,
                    new Rect(currentX, currentY, charWidth, charHeight));

                currentX += charWidth;
            }
        }

        // 辅助方法：精确截取整数部分（保留负号）
        private string GetActualIntegerPart(string fullText)
        {
            // Returns everything before the first '.', sign included, or the whole text when there
            // is no point: "-123.45" gives "-123" and "42" gives "42". A unit appended to a value
            // without decimals stays in the result and is measured as part of the integer width.
            int dotIndex = fullText.IndexOf('.');
            int intLength = dotIndex >= 0 ? dotIndex : fullText.Length;

            // 负数处理（如"-123.45" → 取"-123"）
            if (fullText.Length > 0 && (fullText[0] == '-' || fullText[0] == '+'))
            {
                return fullText.Substring(0, intLength); // 截取到小数点前
            }

            return dotIndex >= 0 ? fullText.Substring(0, intLength) : fullText;
        }

        /// <summary>
        /// Builds the date text by letter substitution in Format_Date rather than with .NET format
        /// strings. Each of Y, M, D, H, Q (minutes), S and W is replaced everywhere it occurs, in
        /// that order; the inserted numbers contain no letters, so later replacements cannot alter
        /// earlier ones, and W comes last so the weekday text is never re-scanned. Any other
        /// character is drawn literally.
        /// </summary>
        private void DrawDateTime(DrawingContext dc)
        {
            DateTime now = DateTime.Now;
            string dateFormat = Attr.Extends.Format_Date;

            // 替换格式字符
            dateFormat = dateFormat.Replace("Y", now.Year.ToString());
            dateFormat = dateFormat.Replace("M", now.Month.ToString("D2"));
            dateFormat = dateFormat.Replace("D", now.Day.ToString("D2"));
            dateFormat = dateFormat.Replace("H", now.Hour.ToString("D2"));
            dateFormat = dateFormat.Replace("Q", now.Minute.ToString("D2"));
            dateFormat = dateFormat.Replace("S", now.Second.ToString("D2"));
            dateFormat = dateFormat.Replace("W", Utility.GetWeekStr((int)now.DayOfWeek));

            // The text is drawn with DrawBitmapString, so ALN_Mode positions it across the full
            // widget width.
            int color = Utility.Rgb565To888(Attr.Extends.Colour1 & 0xFFFFFF);
            DrawBitmapString(dc,
                new Point(0, 0),
                color,
                dateFormat,
                (byte)Attr.Extends.Font0_ID);
        }

        /// <summary>
        /// Shows Len_Text raw bytes read from VP, each as two characters, with separator bytes from
        /// Str_Code placed between them. Without a controller, with VP 0, or when the read throws,
        /// every byte shows as zero.
        /// </summary>
        private void DrawHexData(DrawingContext dc)
        {
            // Len_Text 0 draws nothing at all, not even separators.
            if (Attr.Extends.Len_Text == 0)
                return;
            // 读取设定格式分隔符
            byte[] dem = Utility.HexStringToByteArray(Attr.Extends.Str_Code);

            // 读取数据
            byte[] rawData = new byte[Attr.Extends.Len_Text];
            if (AddressController != null && Attr.Extends.VP != 0)
            {
                try
                {
                    // ReadArray's result replaces the zero-filled buffer; if it throws, the
                    // assignment never happens and the catch zeros the buffer allocated above.
                    rawData = AddressController.ReadArray(Attr.Extends.VP, Attr.Extends.Len_Text);
                }
                catch (Exception)
                {
                    // 读取失败，使用默认值0
                    for (int i = 0; i < Attr.Extends.Len_Text; i++)
                    {
                        rawData[i] = 0;
                    }
                }
            }
            else
            {
                // 没有变量或地址为0，使用默认值
                for (int i = 0; i < Attr.Extends.Len_Text; i++)
                {
                    rawData[i] = 0;
                }
            }

            // 构建显示字符串
            string textHex = "";
            // Separator k (counting from 0) in Str_Code goes before byte k + 1, so Str_Code needs
            // Len_Text - 1 bytes to separate every pair; when it is shorter the remaining bytes
            // run together. A 0x00 separator adds nothing and 0x0D starts a new line; any other
            // byte is inserted as the character with that code.
            for (int i = 0; i < Attr.Extends.Len_Text; i++)
            {
                // 处理分隔符
                if (i > 0 && dem != null && dem.Length > 0 && dem.Length >= i)
                {
                    byte separator = dem[i - 1];
                    // 跳过空分隔符(0x00)
                    if (separator != 0x00)
                    {
                        if (separator == 0x0D)
                        {
                            textHex += "\n";
                        }
                        else
                        {
                            textHex += new string((char)separator, 1);
                        }
                    }
                }

                // 根据模式格式化字节
                if (Attr.Extends.En_BCD != 0)
                {
                    // With En_BCD set each byte is printed with "D2", its decimal value padded to
                    // at least two digits, so 0x05 prints "05"; otherwise "X2" prints two
                    // uppercase hex digits, so 0xAB prints "AB".
                    textHex += rawData[i].ToString("D2"); // BCD模式
                }
                else
                {
                    textHex += rawData[i].ToString("X2"); // HEX模式
                }
            }

            int color = Utility.Rgb565To888(Attr.Extends.Colour1 & 0xFFFFFF);
            DrawBitmapString(dc,
                new Point(0, 0),
                color,
                textHex,
                (byte)Attr.Extends.Font0_ID);
        }

        /// <summary>
        /// Maps a character to its icon slot and loads the icon on first use; characters without a
        /// slot, and slots whose icon is not configured or failed to load, return null and are
        /// skipped by the callers.
        /// </summary>
        private BitmapSource GetArtBitmap(char c)
        {
            int index = GetIconIndexForChar(c);
            if (index < 0 || index >= ArtIconList.Count)
                return null;

            // 延迟加载图标
            if (ArtIconList[index] == null)
                LoadIconForIndex(index);

            return ArtIconList[index]?.ImageData;
        }

        /// <summary>
        /// Slot layout used by the drawing code and by GenerateArtWordData: digits take 0-9, '-'
        /// takes 10 and '.' takes 11; anything else, such as unit text, has no slot.
        /// </summary>
        private int GetIconIndexForChar(char c)
        {
            if (c >= '0' && c <= '9')
                return c - '0';
            if (c == '-')
                return 10;
            if (c == '.')
                return 11;
            return -1;
        }

        /// <summary>
        /// Fills one slot from the Icons entry whose Value equals the slot number, taking the first
        /// match when several share a Value. The path depends on the current widget size and is
        /// stored as RealUrl, which ReinitImage later compares against to detect a size change.
        /// </summary>
        private void LoadIconForIndex(int idx)
        {
            if (idx < 0 || idx >= 12) return;
            // Loaded slots are kept; a slot stays null when no entry matches or the load returns
            // null, so it is tried again on every later lookup.
            if (ArtIconList[idx] != null) return; // 已加载则直接返回

            // 查找对应图标配置
            var iconCfg = Attr.Extends.Icons?.FirstOrDefault(item => item.Value == idx);
            if (iconCfg == null)
                return; // 无对应图标配置

            string iconPath = IconLibrary.GetIconUrl(iconCfg.Icon, (int)Geometry.Width, (int)Geometry.Height);

            var bitmapSource = IconLibrary.GetIconAndFilterBackground((iconPath), (byte)(Attr.Extends.Filter_Set));

            if (bitmapSource != null)
            {
                ArtIconList[idx] = new DWidgetIconSourceEx()
                {
                    Value = (ushort)idx,
                    Icon = iconCfg.Icon,
                    RealUrl = iconPath,
                    ImageData = bitmapSource
                };
            }
        }

        /// <summary>
        /// Draws the icon mode: the text from GetDisplayText is drawn as one icon per character,
        /// placed edge to edge by each icon's pixel width. Characters with no icon take no space.
        /// </summary>
        private void DrawArtWordData(DrawingContext dc)
        {
            string numStr = GetDisplayText();
            if (string.IsNullOrEmpty(numStr)) return;

            // 预加载必要图标
            foreach (char c in numStr)
            {
                int index = GetIconIndexForChar(c);
                if (index >= 0 && index < ArtIconList.Count && ArtIconList[index] == null)
                    LoadIconForIndex(index);
            }

            // 计算布局参数
            int layoutWidth = 0, totalWidth = 0;
            // The reserved layout counts NUM_I + NUM_F digit slots plus one extra slot, and a
            // second extra one when NUM_F is non-zero; GenerateArtWordData uses the same count for
            // the exported position.
            int textLength = 1; // 基本值长度（1个数字）
            if (Attr.Extends.NUM_F != 0) textLength += 1; // 支持负号

            // 计算实际文本总宽度
            foreach (char c in numStr)
            {
                BitmapSource img = GetArtBitmap(c);
                if (img != null)
                    totalWidth += img.PixelWidth;
            }

            // 计算布局宽度（基于数字'0'的宽度）
            BitmapSource zeroImg = GetArtBitmap('0');
            // Example: NUM_I 3 and NUM_F 1 give 3 + 1 + 2 = 6 slots, so with a "0" icon 20 pixels
            // wide the layout is 120. If the "0" icon is missing, layoutWidth stays 0 and the
            // start becomes -totalWidth for right and -totalWidth / 2 for centre alignment.
            if (zeroImg != null)
                layoutWidth = (Attr.Extends.NUM_I + Attr.Extends.NUM_F + textLength) * zeroImg.PixelWidth;

            // 根据对齐模式计算起始X位置
            double startX = 0;
            // For "12.5" drawn with icons 20, 20, 8 and 20 wide, totalWidth is 68, so right
            // alignment in the 120 layout starts at 52 and centre alignment at 26; any other
            // ALN_Mode starts at 0.
            if (Attr.Extends.ALN_Mode == 1) // 右对齐
                startX = layoutWidth - totalWidth;
            else if (Attr.Extends.ALN_Mode == 2) // 取中对齐
                startX = (layoutWidth - totalWidth) / 2;

            // 绘制所有字符
            for (int i = 0; i < numStr.Length; i++)
            {
                BitmapSource img = GetArtBitmap(numStr[i]);
                if (img == null) continue;

                dc.DrawImage(
                    img,
                    new Rect(startX, 0, img.PixelWidth, img.PixelHeight));
                startX += img.PixelWidth;
            }
            // 编辑模式下绘制边框
            if (GlobalParameters.GetIntParam(GlobalParamType.DataEncoding, 0) == 0)
            {
                // 绘制边框
                Rect borderRect = new Rect(0.5, 0.5,
                    Geometry.Width - 1, Geometry.Height - 1);
                // The outline is drawn only when the DataEncoding global parameter is 0. The 0.5
                // offset places the 1-pixel pen on pixel centres so the line stays sharp, and the
                // fill has alpha 50 so the icons under it remain visible.
                System.Windows.Media.Pen borderPen = new System.Windows.Media.Pen(
                    new SolidColorBrush(Color.FromRgb(12, 120, 100)), 1);
                SolidColorBrush borderBrush = new SolidColorBrush(
                    Color.FromArgb(50, 12, 120, 100));
                dc.DrawRectangle(borderBrush, borderPen, borderRect);
            }
        }

        /// <summary>
        /// Draws the data window mode: the current value in the middle with the primary font and
        /// Colour1, and neighbouring values above and below with the secondary font sizes and
        /// Colour0, each row one unit of the last decimal apart. The value is kept within
        /// V_Min..V_Max by wrapping or clamping per Display_Mode, and a corrected live value is
        /// written back to VP.
        /// </summary>
        private void DrawDataWindow(DrawingContext dc)
        {
            // Both digit counts are capped at 5, the same caps GenerateDataWindow writes, so the
            // preview scales values the same way as the exported limits.
            int decimalDigits = Math.Min((byte)Attr.Extends.NUM_F, (byte)5);

            int intDigits = Math.Min((byte)Attr.Extends.NUM_I, (byte)5);
            // 计算SV值
            double svValue = string.IsNullOrEmpty(Attr.Extends.SV) ? 0 : Convert.ToDouble(Attr.Extends.SV);
            if (AddressController != null && Attr.Extends.VP != 0)
            {
                try
                {
                    // The stored word is read as signed 16 bits and scaled down: raw 0xFFF6 (-10)
                    // with NUM_F 1 gives -1.0, and raw 1234 with NUM_F 2 gives 12.34. If the read
                    // throws, the value taken from SV is kept.
                    svValue = (short)AddressController.ReadWORD(Attr.Extends.VP) / Math.Pow(10, decimalDigits);
                }
                catch (Exception)
                {
                    // 读取失败，使用默认值
                }
            }
            // Display_Mode is a bit set: bit 0 pads integers with zeros, bit 1 prefixes '+', and
            // bit 2 wraps out-of-range values instead of clamping them. For example 0x05 means
            // zero padding with wrapping and no plus sign.
            bool showZero = (Attr.Extends.Display_Mode & 0x01) != 0;
            bool addPlus = (Attr.Extends.Display_Mode & 0x02) != 0;
            bool loopMode = (Attr.Extends.Display_Mode & 0x04) != 0;
            // 边界检查（循环模式或限幅模式）
            if (loopMode)
            {
                // 循环模式下，如果超过最大值则跳回最小值
                if (svValue > Attr.Extends.V_Max)
                {
                    svValue = Attr.Extends.V_Min;
                    // 如果有配置地址，将循环后的值写回
                    if (AddressController != null && Attr.Extends.VP != 0)
                    {
                        // The written value is the adjusted value times 10^decimals, so it matches
                        // the scaled read above. The product is rounded, so a limit such as 1.5
                        // with 2 decimals is stored as 150.
                        AddressController.WriteInt16(Attr.Extends.VP,
                            (short)Math.Round(svValue * Math.Pow(10, (Math.Min((byte)Attr.Extends.NUM_F, (byte)5)))));
                    }
                }
                // 如果有小于则最大值
                if (svValue < Attr.Extends.V_Min)
                {
                    // Below the range the wrap goes to V_Max, so stepping down past the minimum
                    // lands on the top value; the corrected value is written back scaled when VP
                    // is set, as in the branch above.
                    svValue = Attr.Extends.V_Max;
                    // 如果有配置地址，将循环后的值写回
                    if (AddressController != null && Attr.Extends.VP != 0)
                    {
                        AddressController.WriteInt16(Attr.Extends.VP,
                            (short)Math.Round(svValue * Math.Pow(10, (Math.Min((byte)Attr.Extends.NUM_F, (byte)5)))));
                    }
                }
            }
            else // 限幅模式
            {
                // 非循环模式下，如果超过最大值则等于最大值
                if (svValue > Attr.Extends.V_Max)
                {
                    // Clamp mode pins the value to the nearest limit instead: 12.7 with V_Max 10
                    // and NUM_F 2 shows 10 and writes back 1000.
                    svValue = Attr.Extends.V_Max;
                    // 如果有配置地址，将限幅后的值写回
                    if (AddressController != null && Attr.Extends.VP != 0)
                    {
                        AddressController.WriteInt16(Attr.Extends.VP,
                            (short)Math.Round(svValue * Math.Pow(10, (Math.Min((byte)Attr.Extends.NUM_F, (byte)5)))));
                    }
                }
                // 如果有小于则等于最小值
                if (svValue < Attr.Extends.V_Min)
                {
                    svValue = Attr.Extends.V_Min;
                    // 如果有配置地址，将限幅后的值写回
                    if (AddressController != null && Attr.Extends.VP != 0)
                    {
                        AddressController.WriteInt16(Attr.Extends.VP,
                            (short)Math.Round(svValue * Math.Pow(10, (Math.Min((byte)Attr.Extends.NUM_F, (byte)5)))));
                    }
                }
            }
            // 格式化主显示值
            string mainText = FormatValueWithZeroSuppression(svValue, intDigits, decimalDigits, showZero);
            // A '+' is added only when bit 1 of Display_Mode is set and the value is not negative;
            // it is part of the text that is measured and centred below.
            if (svValue >= 0 && addPlus)
                mainText = "+" + mainText;

            // 计算主显示文本尺寸
            int mainWidth, mainHeight;
            // The centre row is measured with Font_Ver while the side rows are measured with
            // Font_Ver0, matching the font sizes DrawBitmapString uses for each.
            GetTextSize(mainText, Attr.Extends.Font_Ver, out mainWidth, out mainHeight);

            // 计算各行数值
            int lineCount = (Attr.Extends.NUM_Digit - 1) / 2;
            double[] lessValue = new double[lineCount];     // 下方值（负增量）
            double[] moreValue = new double[lineCount];     // 上方值（正增量）
            // One row step is one unit of the last shown decimal, for example 0.01 with two
            // decimals, so neighbouring rows differ by exactly one count of the stored value.
            double step = Math.Pow(10, -decimalDigits);
            // 钳位 V_Min,V_Max （最大最小值）值范围
            double maxVal = Math.Round((double)Attr.Extends.V_Max, decimalDigits);
            double minVal = Math.Round((double)Attr.Extends.V_Min, decimalDigits);
            // The span of the range counting both ends, used as the wrap period: 0..9 with step 1
            // gives 10, and 0.0..1.0 with step 0.1 gives 1.1, covering eleven values.
            double betweenValue = maxVal - minVal + step;           // 值范围
            // 预计算行值
            for (int i = 0; i < lineCount; i++)
            {
                // 计算原始值
                double smallerVal = svValue - step * (i + 1);
                // Row i sits i + 1 steps from the current value; the smaller values are drawn
                // above the centre and the larger ones below it.
                double largerVal = svValue + step * (i + 1);

                // 循环模式边界处理
                if (loopMode)
                {
                    // 下边界处理
                    if (smallerVal < minVal)
                    {
                        // Example: min 0, max 9, step 1, current 0, i = 1 gives smallerVal -2.
                        // remainder = (0 + 2 - 1) % 10 = 1, so the row shows 9 - 1 = 8.
                        double remainder = (minVal - smallerVal - step) % betweenValue;
                        smallerVal = maxVal - remainder;
                        smallerVal = Math.Round(smallerVal, decimalDigits);
                    }
                    // 上边界处理
                    if (largerVal > maxVal)
                    {
                        // Mirror of the lower wrap. With current 9 and i = 0, largerVal is 10,
                        // remainder = (10 - 9 - 1) % 10 = 0, so the row shows 0.
                        double remainder = (largerVal - maxVal - step) % betweenValue;
                        largerVal = minVal + remainder;
                        largerVal = Math.Round(largerVal, decimalDigits);
                    }
                }
                // 限幅模式处理
                else
                {
                    // 下边界处理
                    if (smallerVal < minVal)
                    {
                        smallerVal = minVal;
                    }
                    // 上边界处理
                    if (largerVal > maxVal)
                    {
                        largerVal = maxVal;
                    }
                }
                // 钳位 V_Min,V_Max （最大最小值）值范围
                lessValue[i] = Math.Round(Math.Clamp(smallerVal, minVal, maxVal), decimalDigits);
                moreValue[i] = Math.Round(Math.Clamp(largerVal, minVal, maxVal), decimalDigits);
            }
            int[] moreTextHeights = new int[lineCount];
            int[] lessTextHeights = new int[lineCount];
            // Heights are measured for every row first so the whole block can be centred
            // vertically. Example: a widget 100 high with a centre row 24 high and four side rows
            // 16 high totals 88, so drawing starts at (100 - 88) / 2 = 6.
            int totalDrawHeight = mainHeight;
            // 计算所有行的尺寸并累加总高度
            for (int i = 0; i < lineCount; i++)
            {
                string moreText = FormatValueWithZeroSuppression(lessValue[i], intDigits, decimalDigits, showZero);
                if (lessValue[i] > 0 && addPlus)
                    moreText = "+" + moreText;
                GetTextSize(moreText, Attr.Extends.Font_Ver0, out int _, out moreTextHeights[i]); // 宽度不再需要

                string lessText = FormatValueWithZeroSuppression(moreValue[i], intDigits, decimalDigits, showZero);
                if (moreValue[i] > 0 && addPlus)
                    lessText = "+" + lessText;
                GetTextSize(lessText, Attr.Extends.Font_Ver0, out _, out lessTextHeights[i]);

                totalDrawHeight += moreTextHeights[i] + lessTextHeights[i];
            }

            // 计算垂直起始位置（居中对齐）
            int currentY = (int)(Geometry.Height - totalDrawHeight) / 2;
            // The side rows share Colour0, converted once for both loops.
            int sideRowColor = Utility.Rgb565To888(Attr.Extends.Colour0 & 0xFFFFFF);
            // 绘制上方行
            for (int i = lineCount - 1; i >= 0; i--)
            {
                // Rows above the centre are drawn from the farthest (largest i) to i = 0, so
                // values rise toward the centre row: with current value 5 and two rows per side
                // the column reads 3, 4, 5, 6, 7.
                string moreText = FormatValueWithZeroSuppression(lessValue[i], intDigits, decimalDigits, showZero);
                if (lessValue[i] > 0 && addPlus)
                    moreText = "+" + moreText;

                int moreWidth, moreHeight;
                GetTextSize(moreText, Attr.Extends.Font_Ver0, out moreWidth, out moreHeight);
                // Each row is centred horizontally from its own measured width, and the final true
                // selects the secondary sizes Font_Hor0 and Font_Ver0.
                DrawBitmapString(dc,
                    new Point((Geometry.Width - moreWidth) / 2, currentY),
                    sideRowColor,
                    moreText,
                    (byte)Attr.Extends.Font0_ID, true);
                currentY += moreTextHeights[i];
            }
            int centerRowColor = Utility.Rgb565To888(Attr.Extends.Colour1 & 0xFFFFFF);
            // 绘制中间行
            DrawBitmapString(dc,
                new Point((Geometry.Width - mainWidth) / 2, currentY),
                centerRowColor,
                mainText,
                (byte)Attr.Extends.Font0_ID);
            // The centre row's height is added once, matching its share of totalDrawHeight, before
            // the rows below are placed.
            currentY += mainHeight;

            // 绘制下方行
            for (int i = 0; i < lineCount; i++)
            {
                // Rows below run from i = 0 outward, so values keep rising away from the centre;
                // in wrap mode they continue from V_Max back to V_Min.
                string lessText = FormatValueWithZeroSuppression(moreValue[i], intDigits, decimalDigits, showZero);
                if (moreValue[i] > 0 && addPlus)
                    lessText = "+" + lessText;

                int lessWidth, lessHeight;
                GetTextSize(lessText, Attr.Extends.Font_Ver0, out lessWidth, out lessHeight);
                DrawBitmapString(dc,
                    new Point((Geometry.Width - lessWidth) / 2, currentY),
                    sideRowColor,
                    lessText,
                    (byte)Attr.Extends.Font0_ID, true);

                currentY += lessTextHeights[i];
            }
        }

        // 位图绘制
        private void DrawBitmapString(
            DrawingContext dc,
            Point origin,
            int color,
            string text,
            byte fontId,
            bool useSecondaryFont = false)
        {
            // Text renderer for the date, byte-string and data window modes: it loads
            // per-character bitmaps from the font file for fontId, recolours each one and lays
            // them out left to right. Unlike DrawBitmapStringWithCustomAlignment it aligns the
            // text inside the widget width according to ALN_Mode, offset by origin.X.
            if (string.IsNullOrEmpty(text))
                return;
            ushort fontWidth = Attr.Extends.Font_Hor;
            ushort fontHeight = Attr.Extends.Font_Ver;
            // The secondary sizes are used only for the data window's side rows; a missing glyph
            // still advances by the primary Font_Hor in both the measuring and the drawing loop,
            // so the two agree.
            if (useSecondaryFont)
            {
                fontWidth = Attr.Extends.Font_Hor0;
                fontHeight = Attr.Extends.Font_Ver0;
            }
            // 获取字体文件路径
            string fontPath = IconLibrary.GetFontFilePathById(fontId, null);

            // 验证字体文件存在性
            if (string.IsNullOrEmpty(fontPath) || !File.Exists(fontPath))
            {
                return;
            }

            // 获取字符位图映射
            var charBitmaps = FontLibraryReader.GetCharacterBitmaps(
                text, fontPath, fontWidth, fontHeight);

            if (charBitmaps == null || charBitmaps.Count == 0)
                return;

            // 计算文本总宽度
            double textLayoutWidth = 0;
            // The total width is summed before anything is drawn because right and centre
            // alignment need it to place the first glyph.
            foreach (char c in text)
            {
                //允许存在位图为 null的情况，存在缺少对应字体文件的图片
                textLayoutWidth += charBitmaps.TryGetValue(c, out var charBitmap) && charBitmap != null ? charBitmap.PixelWidth : Attr.Extends.Font_Hor;
            }

            // 计算对齐后的起始位置
            double startX = origin.X;
            // Example: widget width 100 and text width 40 start at origin.X + 60 for right
            // alignment and origin.X + 30 for centre; any other ALN_Mode starts at origin.X.
            if (Attr.Extends.ALN_Mode == 1) // 右对齐
            {
                startX = origin.X + Geometry.Width - textLayoutWidth;
            }
            else if (Attr.Extends.ALN_Mode == 2) // 取中对齐
            {
                startX = origin.X + (Geometry.Width - textLayoutWidth) / 2;
            }

            double currentX = startX;

            foreach (char c in text)
            {
                if (!charBitmaps.TryGetValue(c, out var charBitmap) || charBitmap == null)
                {
                    currentX += Attr.Extends.Font_Hor;
                    continue;
                }

                int charWidth = charBitmap.PixelWidth;
                int charHeight = charBitmap.PixelHeight;

                var colorizedBitmap = ColorizeBitmap(
                    charBitmap, ColorFromRgb888(color));

                dc.DrawImage(
                    colorizedBitmap,
                    new Rect(currentX, origin.Y, charWidth, charHeight));

                currentX += charWidth;
            }
        }

        /// <summary>
        /// Splits a packed 0xRRGGBB int into channels, so 0x123456 gives R 0x12, G 0x34 and B 0x56;
        /// bits above the low 24 are ignored.
        /// </summary>
        private Color ColorFromRgb888(int rgb)
        {
            return Color.FromRgb(
                (byte)((rgb >> 16) & 0xFF),
                (byte)((rgb >> 8) & 0xFF),
                (byte)(rgb & 0xFF));
        }
        /// <summary>
        /// 将字符的位图转为指定颜色
        /// </summary>
        /// <param name="src"></param>
        /// <param name="c"></param>
        /// <returns></returns>
        private BitmapSource ColorizeBitmap(BitmapSource src, Color c)
        {
            // Turns a font glyph into a single-colour glyph: pixels brighter than a small
            // threshold take the given colour and all others become fully transparent. Returns
            // null for null input; the result is frozen.
            if (src == null)
                return null;

            // Converting to premultiplied BGRA first gives every pixel the byte order B, G, R, A
            // whatever the source format was, which the loop below depends on.
            FormatConvertedBitmap conv = new FormatConvertedBitmap(
                src, PixelFormats.Pbgra32, null, 0);

            int width = conv.PixelWidth;
            int height = conv.PixelHeight;
            // Four bytes per pixel with no row padding, so the buffer holds exactly width * height
            // pixels.
            int stride = width * 4;
            byte[] pixels = new byte[height * stride];
            conv.CopyPixels(pixels, stride, 0);

            for (int i = 0; i < pixels.Length; i += 4)
            {
                byte b = pixels[i];
                byte g = pixels[i + 1];
                byte r = pixels[i + 2];

                // Brightness uses the standard luma weights 0.299, 0.587 and 0.114, and a pixel
                // counts as ink above 10 out of 255: pure blue (0, 0, 255) scores about 29 and is
                // kept, while (0, 0, 40) scores about 4.6 and is cleared. The alpha byte of an ink
                // pixel is left as it was.
                if (0.299 * r + 0.587 * g + 0.114 * b > 10)
                {
                    pixels[i] = c.B;
                    pixels[i + 1] = c.G;
                    pixels[i + 2] = c.R;
                }
                else // 背景设置成全黑
                {
                    // Zeroing alpha as well as the colour makes the background transparent in the
                    // premultiplied format, so only the glyph strokes are painted over whatever
                    // lies below.
                    pixels[i] = pixels[i + 1] = pixels[i + 2] = pixels[i + 3] = 0;
                }
            }
            // 96 DPI makes one pixel equal one device-independent unit, so the Rect sizes callers
            // build from PixelWidth and PixelHeight draw the bitmap unscaled.
            BitmapSource newBitmap = BitmapSource.Create(
                 width, height,
                 96, 96,
                 PixelFormats.Pbgra32,
                 null,
                 pixels,
                 stride);
            // Freezing makes the bitmap immutable, so WPF can use it without tracking changes
            // during rendering.
            newBitmap.Freeze();

            return newBitmap;
        }
        /// <summary>
        /// Formats a value as sign, integer digits and exactly decimalDigits decimals, working on
        /// the absolute value so the sign is handled separately. The integer part is cut to its
        /// last integerDigits digits when longer (integerDigits 0 means no limit) and zero-padded
        /// to integerDigits only when showZero is set.
        /// </summary>
        private string FormatValueWithZeroSuppression(double value, int integerDigits, int decimalDigits, bool showZero)
        {
            double absVal = Math.Abs(value);

            int intPart = (int)Math.Floor(absVal);

            // The fraction is formatted on its own and its leading "0" dropped: 3.14159 with 2
            // decimals gives "0.14", then ".14". With 0 decimals the format yields a single digit
            // and the result is empty, so no point is printed.
            string decimalPart = (absVal - intPart).ToString(
                $"F{decimalDigits}").Substring(1);

            string intDigits = intPart.ToString();
            // Example: 12345.5 with integerDigits 3 keeps "345"; 7 with integerDigits 3 and
            // showZero gives "007", and without showZero stays "7".
            if (intDigits.Length > integerDigits && integerDigits > 0)
            {
                intDigits = intDigits.Substring(intDigits.Length - integerDigits);
            }
            else if (showZero && intDigits.Length < integerDigits)
            {
                intDigits = intDigits.PadLeft(integerDigits, '0');
            }

            // The sign comes from the original value, so -0.5 with two decimals prints "-0.50"
            // even though its integer part is 0.
            string result = (value < 0 ? "-" : "") + intDigits + decimalPart;

            return result;
        }
        /// <summary>
        /// 绘制背景
        /// </summary>
        public override int DrawBackground(DrawingContext dc)
        {
            // Draws nothing and reports success, so no background is painted beneath the content
            // drawn in OnRender.
            return 0;
        }
        /// <summary>
        /// 动态数据控件：检测VP变量是否在控件数据范围内，如果是则刷新控件
        /// </summary>
        /// <param name="eventArgs"></param>
        public override void OnAddressValueChanged(VeldeZa.Tools.DeviceAddressEventArgs eventArgs)
        {
            // Only the low 16 bits of the event address are compared, matching the 16-bit start
            // address VP.
            ushort address = (ushort)eventArgs.Address;
            // 检查是否在地址范围内
            if (IsAddressInRange(address, Attr.Extends.VP, CalculateAddrLen()))
            {
                // A change to any word this widget reads triggers a full redraw, and changes
                // elsewhere are ignored. The date mode reports length 0, so it never matches here
                // and relies on its timer.
                InvalidateVisual();
                return;
            }
        }

        /// <summary>
        /// Half-open range test; startAddress + length is computed as int, so a range near the top
        /// of the address space does not wrap. Example: VP 0x1000 with length 2 matches 0x1000 and
        /// 0x1001 but not 0x1002.
        /// </summary>
        private bool IsAddressInRange(ushort address, ushort startAddress, int length)
        {
            // 检查地址是否在[startAddress, startAddress + length)范围内
            return address >= startAddress && address < startAddress + length;
        }

        /// <summary>
        /// 计算变量地址长度
        /// </summary>
        /// <returns></returns>
        public override int CalculateAddrLen()
        {
            int len = 0;
            // Lengths are counted in 2-byte words: the 2-byte types and the two single-byte types
            // take one word, the 4-byte types two and the 8-byte types four. The plain number and
            // icon modes derive the length from V_Type, the other modes use set values, and an
            // unknown Data_Type or V_Type gives 0, which makes OnAddressValueChanged ignore every
            // address.
            if (Attr.Extends.Data_Type == 0 || Attr.Extends.Data_Type == 3)
            {
                //通用数据：根据数据类型计算长度
                switch (Attr.Extends.V_Type)
                {
                    case 0: // 2byte Integer
                    case 2: // 高字节
                    case 3: // 低字节
                    case 5: // 2byte unsigned Integer
                        len = 1;
                        break;
                    case 1: // 4byte Integer
                    case 6: // 4byte unsigned Integer
                    case 7: // 4byte float
                        len = 2;
                        break;
                    case 4: // 8byte Integer
                    case 8: // 8byte double
                        len = 4;
                        break;
                    default:
                        len = 0;
                        break;
                }
            }
            else if (Attr.Extends.Data_Type == 1)
            {
                len = 0;
            }
            else if (Attr.Extends.Data_Type == 2)
            {
                // The byte-string mode reports 8 words regardless of Len_Text.
                len = 8;
            }
            else if (Attr.Extends.Data_Type == 4)
            {
                len = 2;
            }
            return len;

        }

        /// <summary>
        /// Exports the widget for page pageId: one Generate method per Data_Type adds its record,
        /// then the start value for VP is written, also for a Data_Type that matched no branch.
        /// Returns 0 in every case; the per-mode return values are not used.
        /// </summary>
        public override int Generate(int pageId, FileBuildTools buildTools)
        {
            // 根据数据类型生成不同控件
            if (Attr.Extends.Data_Type == 0) // 基本数值
            {
                GenerateBasicData(pageId, buildTools);
            }
            else if (Attr.Extends.Data_Type == 1) // 日期时间
            {
                GenerateDateTimeData(pageId, buildTools);
            }
            else if (Attr.Extends.Data_Type == 2) // HEX数据
            {
                GenerateHexData(pageId, buildTools);
            }
            else if (Attr.Extends.Data_Type == 3) // 艺术字
            {
                GenerateArtWordData(pageId, buildTools);
            }
            else if (Attr.Extends.Data_Type == 4) // 数据窗体
            {
                GenerateDataWindow(pageId, buildTools);
            }

            // 生成变量初始化文件
            GenerateVariableInitFile(pageId, buildTools.VariableInitBuilder);

            return 0;
        }
        /// <summary>
        /// 基本数值框
        /// </summary>
        /// <param name="pageId"></param>
        /// <param name="buildTools"></param>
        /// <returns></returns>
        public int GenerateBasicData(int pageId, FileBuildTools buildTools)
        {
            // Packs the plain number mode into a 24-byte description: X and Y at 0 and 2, Colour1
            // at 4, font id at 6, Font_Hor at 7, a flag byte at 8, NUM_I at 9, NUM_F at 10, V_Type
            // at 11, the unit's encoded length at 12 and 11 unit bytes from 13.
            DisplayVariableInfo dv = new DisplayVariableInfo();

            dv.PageId = (ushort)pageId;
            dv.Mode = (byte)VPMode.RW_REGISTER;
            dv.Type = (byte)VPType.LiveBasicVariableDisplay;
            dv.SP = Attr.Extends.SP;
            dv.LenDsc = 13;
            dv.VP = Attr.Extends.VP;

            ByteArrayHelper.WriteUInt16(ref dv.Description, 0, (ushort)Geometry.X);
            ByteArrayHelper.WriteUInt16(ref dv.Description, 2, (ushort)Geometry.Y);
            ByteArrayHelper.WriteUInt16(ref dv.Description, 4, Attr.Extends.Colour1);
            ByteArrayHelper.WriteByte(ref dv.Description, 6, (byte)Attr.Extends.Font0_ID);
            // Besides the raw byte, the font id is also registered as a FileIdRecord carrying the
            // same offset 6.
            dv.FileIdRecords.Add(new VeldeZa.Tools.FileIdRecord(FileIdType.FontLib,6,0xFF,Attr.Extends.Font0_ID));
            ByteArrayHelper.WriteByte(ref dv.Description, 7, (byte)Attr.Extends.Font_Hor);
            // Flag byte layout: bit 7 from HOR_Dis_Adj, bit 6 from Display_InvZ and the low four
            // bits from ALN_Mode; right alignment with Display_InvZ set gives 0x41.
            byte byteHor = 0;

            // 设置份数/首行缩进
            if (Attr.Extends.HOR_Dis_Adj != 0)
            {
                byteHor |= 0x80;
            }
            // 设置显示0/连0加0
            if (Attr.Extends.Display_InvZ != 0)
            {
                byteHor |= 0x40;
            }
            byteHor |= (byte)(Attr.Extends.ALN_Mode & 0x0F);
            ByteArrayHelper.WriteByte(ref dv.Description, 8, byteHor);

            // 设置整数数位
            ByteArrayHelper.WriteByte(ref dv.Description, 9, (byte)Attr.Extends.NUM_I);

            // 设置小数数位
            ByteArrayHelper.WriteByte(ref dv.Description, 10, (byte)Attr.Extends.NUM_F);

            // 设置数变量类型
            ByteArrayHelper.WriteByte(ref dv.Description, 11, (byte)Attr.Extends.V_Type);

            // 设置单位
            string unitStr = Attr.Extends.Display_Unit;
            if (unitStr == null) unitStr = "";
            // The unit is cut to 11 characters, then shortened further until its encoded form
            // fits the 11-byte field. The length byte counts encoded bytes.
            if (unitStr.Length > 11) unitStr = unitStr.Substring(0, 11);

            // Registering the code-pages provider makes the code-page encodings available through
            // System.Text.Encoding before the unit is encoded with Encoding.Default.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            byte[] unitBytes = System.Text.Encoding.Default.GetBytes(unitStr);
            while (unitBytes.Length > 11)
            {
                unitStr = unitStr.Substring(0, unitStr.Length - 1);
                unitBytes = System.Text.Encoding.Default.GetBytes(unitStr);
            }
            // The length byte holds the encoded length, which can be below 11 and is 0 for an
            // empty or missing unit.
            ByteArrayHelper.WriteByte(ref dv.Description, 12, (byte)unitBytes.Length);

            int originalLength = unitBytes.Length;
            // The unit field is always 11 bytes: Array.Resize keeps the encoded bytes and the tail
            // is zero-filled, so a 3-byte unit is followed by 8 zeros.
            Array.Resize(ref unitBytes, 11);
            for (int i = originalLength; i < 11; i++)
            {
                unitBytes[i] = 0x00;
            }
            ByteArrayHelper.WriteArray(ref dv.Description, 13, ref unitBytes);
            buildTools.DisplayVariableBuilder.Add(dv);
            return 0;
        }

        /// <summary>
        /// Packs the date and time mode. VP is written as 0 whatever VP is configured, and
        /// CalculateAddrLen also reports 0 for this mode; the clock layout comes from Format_Date.
        /// </summary>
        public int GenerateDateTimeData(int pageId, FileBuildTools buildTools)
        {
            DisplayVariableInfo dv = new DisplayVariableInfo();

            dv.PageId = (ushort)pageId;
            dv.Mode = (byte)VPMode.RW_REGISTER;
            dv.Type = (byte)0x12;
            dv.SP = Attr.Extends.SP;
            dv.LenDsc = 13;
            dv.VP = 0x0000;

            ByteArrayHelper.WriteUInt16(ref dv.Description, 0, (ushort)Geometry.X);
            ByteArrayHelper.WriteUInt16(ref dv.Description, 2, (ushort)Geometry.Y);
            ByteArrayHelper.WriteUInt16(ref dv.Description, 4, Attr.Extends.Colour1);

            byte byteHor = 0;

            // 设置首行缩进
            if (Attr.Extends.HOR_Dis_Adj != 0)
            {
                byteHor |= 0x80;
            }
            // Byte 6 combines bit 7 from HOR_Dis_Adj with the font id in the low seven bits, so
            // ids above 127 lose their top bit: 130 is stored as 2. The FileIdRecord carries the
            // same 0x7F mask.
            byteHor |= (byte)(Attr.Extends.Font0_ID & 0x7F);
            ByteArrayHelper.WriteByte(ref dv.Description, 6, byteHor);
            dv.FileIdRecords.Add(new VeldeZa.Tools.FileIdRecord(FileIdType.FontLib, 6, 0x7F, Attr.Extends.Font0_ID));

            ByteArrayHelper.WriteByte(ref dv.Description, 7, (byte)Attr.Extends.Font_Hor);

            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            byte[] dateBytes = System.Text.Encoding.Default.GetBytes(Attr.Extends.Format_Date);

            // 记录原始长度并调整数组大小
            int originalLength = dateBytes.Length;
            // Format_Date fills a 16-byte field at offset 8: shorter text is zero-padded and
            // longer text is cut at 16 bytes by Array.Resize.
            Array.Resize(ref dateBytes, 16);

            // 用null (0x00) 填充剩余部分
            for (int i = originalLength; i < 16; i++)
            {
                dateBytes[i] = 0x00;
            }
            ByteArrayHelper.WriteArray(ref dv.Description, 8, ref dateBytes);

            buildTools.DisplayVariableBuilder.Add(dv);
            return 0;
        }

        /// <summary>
        /// Packs the byte-string mode: position and Colour1 as in the other modes, a flag byte at
        /// 6, font id at 7, Font_Hor at 8 and 15 separator bytes from Str_Code starting at 9.
        /// </summary>
        public int GenerateHexData(int pageId, FileBuildTools buildTools)
        {
            DisplayVariableInfo dv = new DisplayVariableInfo();

            dv.PageId = (ushort)pageId;
            dv.Mode = (byte)VPMode.RW_REGISTER;
            dv.Type = (byte)19;
            dv.SP = Attr.Extends.SP;
            dv.LenDsc = 13;
            dv.VP = Attr.Extends.VP;

            ByteArrayHelper.WriteUInt16(ref dv.Description, 0, (ushort)Geometry.X);
            ByteArrayHelper.WriteUInt16(ref dv.Description, 2, (ushort)Geometry.Y);

            ByteArrayHelper.WriteUInt16(ref dv.Description, 4, Attr.Extends.Colour1);

            byte byteHor = 0;

            // 设置BCD模式
            if (Attr.Extends.En_BCD != 0)
            {
                byteHor |= 0x80;
            }
            // 设置显示位数
            byteHor |= (byte)(Attr.Extends.Len_Text & 0x0F);
            // Bit 7 carries En_BCD and the low four bits the byte count, so Len_Text is stored
            // modulo 16: 5 with BCD gives 0x85, and 17 would be stored as 1.
            ByteArrayHelper.WriteByte(ref dv.Description, 6, byteHor);

            // 设置显示字体ID
            ByteArrayHelper.WriteByte(ref dv.Description, 7, (byte)Attr.Extends.Font0_ID);
            dv.FileIdRecords.Add(new VeldeZa.Tools.FileIdRecord(FileIdType.FontLib, 7, 0xFF, Attr.Extends.Font0_ID));
            ByteArrayHelper.WriteByte(ref dv.Description, 8, (byte)Attr.Extends.Font_Hor);
            // 设置Code字符区
            byte[] demBytes = Utility.HexStringToByteArray(Attr.Extends.Str_Code);
            // 记录原始长度并调整数组大小
            int originalLength = demBytes.Length;
            // The separator bytes are cut or zero-padded to 15; a zero byte means no separator, as
            // in DrawHexData.
            Array.Resize(ref demBytes, 15);

            // 用null (0x00) 填充剩余部分
            for (int i = originalLength; i < 15; i++)
            {
                demBytes[i] = 0x00;
            }
            ByteArrayHelper.WriteArray(ref dv.Description, 9, ref demBytes);

            buildTools.DisplayVariableBuilder.Add(dv);
            return 0;
        }

        /// <summary>
        /// Exports the icon mode in two parts: the configured icons are added as an icon group
        /// through AddGroupIconFile, and the description then refers to that group and to the icon
        /// library file id.
        /// </summary>
        public int GenerateArtWordData(int pageId, FileBuildTools buildTools)
        {

            // 添加图标库（如果需要）
            int iconFileId = buildTools.IconICLBuilder.FileId;

            // The list always has 12 entries in slot order, with null for slots without a
            // configured icon, so position i holds the icon for slot i as GetIconIndexForChar
            // numbers them.
            List<string> opathList = new List<string>();
            for (int i = 0; i < 12; i++)
            {
                var iconConfig = Attr.Extends.Icons?.FirstOrDefault(item => item.Value == i);
                if (iconConfig != null)
                {
                    // 获取原始图标路径
                    string originalPath = IconLibrary.GetIconUrl(iconConfig.Icon, (int)Geometry.Width, (int)Geometry.Height);
                    opathList.Add(originalPath);
                }
                else
                {
                    opathList.Add(null); // 用null占位，保持索引对齐
                }
            }


            AddGroupIconFile(opathList, buildTools, out int iconGroupId);

            // 写入艺术字控件
            DisplayVariableInfo dv = new DisplayVariableInfo();
            dv.PageId = (ushort)pageId;
            dv.Mode = (byte)VPMode.RW_REGISTER;
            dv.Type = (byte)0x03;
            dv.SP = Attr.Extends.SP;
            dv.LenDsc = 9;
            dv.VP = Attr.Extends.VP;

            int extraDigits = 1;
            if (Attr.Extends.NUM_F != 0)
            {
                extraDigits += 1;
            }

            if (Attr.Extends.ALN_Mode == 0)
            {
                ByteArrayHelper.WriteUInt16(ref dv.Description, 0, (ushort)Geometry.X);
            }
            else if (Attr.Extends.ALN_Mode == 1)
            {
                // Right and centre alignment move the exported X by the widget width times the
                // slot count: with X 100, width 20, NUM_I 3 and NUM_F 1 the count is 6, giving 220
                // for right and 160 for centre; left alignment uses X unchanged.
                ByteArrayHelper.WriteUInt16(ref dv.Description, 0,
                (ushort)(Geometry.X + Geometry.Width * (Attr.Extends.NUM_I + Attr.Extends.NUM_F + extraDigits)));
            }
            else
            {
                ByteArrayHelper.WriteUInt16(ref dv.Description, 0,
                      (ushort)(Geometry.X + Geometry.Width * (Attr.Extends.NUM_I + Attr.Extends.NUM_F + extraDigits) / 2));
            }

            ByteArrayHelper.WriteUInt16(ref dv.Description, 2, (ushort)Geometry.Y);


            // The group id written at offset 4 is also registered as an IconIdRecord carrying the
            // same offset.
            dv.IconIdRecords.Add(new VeldeZa.Tools.IconIdRecord(4, 65535u, (ushort)iconGroupId));
            ByteArrayHelper.WriteUInt16(ref dv.Description, 4, (ushort)iconGroupId);
            ByteArrayHelper.WriteByte(ref dv.Description, 6, (byte)iconFileId);
            dv.FileIdRecords.Add(new VeldeZa.Tools.FileIdRecord(FileIdType.IcoLib, 6, 0xFF, iconFileId));
            // Byte 7 is 1 when Filter_Set is 0 and 0 otherwise; Filter_Set itself is written at
            // offset 15, capped at 63.
            ByteArrayHelper.WriteByte(ref dv.Description, 7, (byte)(Attr.Extends.Filter_Set == 0 ? 1 : 0));
            ByteArrayHelper.WriteByte(ref dv.Description, 8, (byte)Attr.Extends.NUM_I);
            ByteArrayHelper.WriteByte(ref dv.Description, 9, (byte)Attr.Extends.NUM_F);
            ByteArrayHelper.WriteByte(ref dv.Description, 10, (byte)Attr.Extends.V_Type);

            // 设置对齐方式和显示0
            byte byteHor = 0;
            // Flag byte at 11: bit 7 from Display_InvZ and the low four bits from ALN_Mode,
            // whereas the plain number mode puts Display_InvZ in bit 6.
            if (Attr.Extends.Display_InvZ != 0)
            {
                byteHor |= 0x80;
            }
            byteHor |= (byte)(Attr.Extends.ALN_Mode & 0x0F);
            ByteArrayHelper.WriteByte(ref dv.Description, 11, byteHor);

            ByteArrayHelper.WriteByte(ref dv.Description, 12, (byte)Attr.Extends.Layer_Mode);
            ByteArrayHelper.WriteByte(ref dv.Description, 13, (byte)Attr.Extends.ICON_Gamma);
            ByteArrayHelper.WriteByte(ref dv.Description, 14, (byte)Attr.Extends.PIC_Gamma);
            int filterSet = Attr.Extends.Filter_Set;
            if (filterSet > 63) filterSet = 63;
            ByteArrayHelper.WriteByte(ref dv.Description, 15, (byte)filterSet);
            buildTools.DisplayVariableBuilder.Add(dv);
            return 0;
        }

        /// <summary>
        /// Packs the data window mode. The limits are stored as signed 16-bit values scaled by the
        /// capped decimal count, the same scaling DrawDataWindow uses when it reads and writes VP.
        /// </summary>
        public int GenerateDataWindow(int pageId, FileBuildTools buildTools)
        {
            DisplayVariableInfo dv = new DisplayVariableInfo();
            dv.PageId = (ushort)pageId;
            dv.Mode = (byte)VPMode.RW_REGISTER;
            dv.Type = (byte)21;
            dv.SP = Attr.Extends.SP;
            dv.LenDsc = 13;
            dv.VP = Attr.Extends.VP;

            // Example: NUM_F 2 gives a multiplier of 100, so V_Min -1.5 is stored as -150 and
            // V_Max 12.34 as 1234; rounding keeps a product that lands just below a whole number
            // from being truncated by the cast.
            double multiplier = Math.Pow(10, Math.Min((byte)Attr.Extends.NUM_F, (byte)5));
            ByteArrayHelper.WriteInt16(ref dv.Description, 0,
                (short)Math.Round(Attr.Extends.V_Min * multiplier));
            ByteArrayHelper.WriteInt16(ref dv.Description, 2,
                (short)Math.Round(Attr.Extends.V_Max * multiplier));
            ByteArrayHelper.WriteByte(ref dv.Description, 4,
                Math.Min((byte)Attr.Extends.NUM_I, (byte)5));
            ByteArrayHelper.WriteByte(ref dv.Description, 5,
                Math.Min((byte)Attr.Extends.NUM_F, (byte)5));
            // NUM_Digit and Display_Mode are copied as single bytes; DrawDataWindow reads the same
            // values for its row count and mode bits.
            ByteArrayHelper.WriteByte(ref dv.Description, 6, (byte)Attr.Extends.NUM_Digit);
            ByteArrayHelper.WriteByte(ref dv.Description, 7, (byte)Attr.Extends.Display_Mode);

            // 显示区中心
            ByteArrayHelper.WriteUInt16(ref dv.Description, 8, (ushort)(Geometry.X + Geometry.Width / 2));
            // Offset 10 holds the vertical centre, paired with the horizontal centre at 8, so the
            // exported position is the widget's centre rather than its top-left corner.
            ByteArrayHelper.WriteUInt16(ref dv.Description, 10, (ushort)(Geometry.Y + Geometry.Height / 2));

            ByteArrayHelper.WriteUInt16(ref dv.Description, 12, (ushort)0x0001); // 固定为中心显示位置
            // The side rows' font sizes and Colour0 come first at 14-17, followed by the centre
            // row's Font_Hor, Font_Ver and Colour1 at 18-21, the same split DrawDataWindow uses.
            ByteArrayHelper.WriteByte(ref dv.Description, 14, (byte)Attr.Extends.Font_Hor0);
            ByteArrayHelper.WriteByte(ref dv.Description, 15, (byte)Attr.Extends.Font_Ver0);
            ByteArrayHelper.WriteUInt16(ref dv.Description, 16, Attr.Extends.Colour0);
            ByteArrayHelper.WriteByte(ref dv.Description, 18, (byte)Attr.Extends.Font_Hor);
            ByteArrayHelper.WriteByte(ref dv.Description, 19, (byte)Attr.Extends.Font_Ver);
            ByteArrayHelper.WriteUInt16(ref dv.Description, 20, Attr.Extends.Colour1);
            ByteArrayHelper.WriteByte(ref dv.Description, 22, (byte)Attr.Extends.Font0_ID);
            dv.FileIdRecords.Add(new VeldeZa.Tools.FileIdRecord(FileIdType.FontLib, 22, 0xFF, Attr.Extends.Font0_ID));
            ByteArrayHelper.WriteByte(ref dv.Description, 23, (byte)0);
            buildTools.DisplayVariableBuilder.Add(dv);

            return 0;
        }

        /// <summary>
        /// Writes the widget's start value into the variable init data at VP, and nothing when VP
        /// is 0. The plain number and icon modes convert SV to the V_Type width, the data window
        /// writes a scaled 16-bit value, and the date and byte-string modes write nothing.
        /// </summary>
        private int GenerateVariableInitFile(int pageId, VariableInitFileBuilder iniBuilder)
        {
            if (Attr.Extends.VP == 0)
            {
                return 0;
            }
            // 根据数据类型生成不同控件
            if (Attr.Extends.Data_Type == 0 || Attr.Extends.Data_Type == 3) // 基本数值 艺术字
            {
                // 字符串转换为对应的数值类型并写入
                string sv = Attr.Extends.SV;
                try
                {
                    // SV text that cannot be converted, such as "" or "abc", or a value out of
                    // range for the type, throws and is swallowed, so no start value is written
                    // for it.
                    switch (Attr.Extends.V_Type)
                    {
                        case 0: // 2byte Integer
                            iniBuilder.WriteInt16(Attr.Extends.VP, Convert.ToInt16(sv));
                            break;
                        case 1: // 4byte Integer
                            iniBuilder.WriteInt32(Attr.Extends.VP, Convert.ToInt32(sv));
                            break;
                        case 2: // 高字节
                            iniBuilder.WriteWORDH(Attr.Extends.VP, (byte)Convert.ToInt32(sv));
                            break;
                        case 3: // 低字节
                            iniBuilder.WriteWORDL(Attr.Extends.VP, (byte)Convert.ToInt32(sv));
                            break;
                        case 4: // 8byte Integer
                            iniBuilder.WriteInt64(Attr.Extends.VP, Convert.ToInt64(sv));
                            break;
                        case 5: // 2byte unsigned Integer
                            iniBuilder.WriteUInt16(Attr.Extends.VP, Convert.ToUInt16(sv));
                            break;
                        case 6: // 4byte unsigned Integer
                            iniBuilder.WriteUInt32(Attr.Extends.VP, Convert.ToUInt32(sv));
                            break;
                        case 7: // 4byte float
                            iniBuilder.WriteFloat(Attr.Extends.VP, Convert.ToSingle(sv));
                            break;
                        case 8: // 8byte double
                            iniBuilder.WriteDouble(Attr.Extends.VP, Convert.ToDouble(sv));
                            break;
                        default:
                            break;
                    }
                }
                catch
                {
                }
            }
            else if (Attr.Extends.Data_Type == 4) // 数据窗体
            {
                // The picker's start value is scaled like its limits, for example SV 3 with 2
                // decimals stores 300. SV may hold decimals, and a value that does not convert is
                // dropped like in the other modes.
                double pickerSv;
                if (double.TryParse(Attr.Extends.SV, out pickerSv))
                    iniBuilder.WriteInt16(Attr.Extends.VP,
                        (short)Math.Round(pickerSv * Math.Pow(10, Math.Min((byte)Attr.Extends.NUM_F, (byte)5))));
            }
            return 0;
        }
    }
}
