/*
 * Draws the text being typed through the KeyboardInputController singleton, using glyph bitmaps
 * that FontLibraryReader reads from font files found by IconLibrary and recolours per glyph,
 * inside a rectangle set by the controller's Scan0 area scaled to the LCD size and shifted by the
 * control's own offset. A 500 ms DispatcherTimer toggles a shared flag so that OnRender draws a
 * blinking cursor. When Input_Type is 2, rendering switches to a mixed path: ASCII glyphs come
 * from font 0 and other glyphs come from the chosen font. The pinyin and candidate list go in the
 * Scan1 area, and each candidate's rectangle is stored so a later mouse click can select that
 * candidate. Initial must be called to subscribe to controller events and start the timer, and
 * Destroy undoes both.
 */
using VeldeZa.Tools;
using DGUSIconLibrary;
using DGUSUtility.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GalroBex.Extra
{
    /// <summary>
    /// WPF control with no template of its own; all visuals come from OnRender, which reads its
    /// state from the controller singleton each time the control is invalidated.
    /// </summary>
    public class DInputTextDisplayWidget : Control
    {

        /// <summary>
        /// Created in the constructor but started only by Initial and stopped by Destroy, so the
        /// cursor blinks only between those two calls.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer timer;
        /// <summary>
        /// Read by both render paths; the cursor is drawn only while this is true, and each timer
        /// tick inverts it.
        /// </summary>
        private bool _showCursor = false;
        // 候选词区域跟踪
        public List<Rect> _candidateRects = new List<Rect>();
        /// <summary>
        /// Parallel to _candidateRects: entry i of both lists describes the i-th candidate of the
        /// page drawn last. DrawCandidates rebuilds both on each render so hit tests match what is
        /// on screen.
        /// </summary>
        public List<string> _currentCandidates = new List<string>();
        // 保存每个字符的实际宽度信息
        private Dictionary<char, double> _charWidths = new Dictionary<char, double>();

        /// <summary>
        /// Only wires the timer and the mouse handler. Nothing is subscribed to the controller
        /// until Initial runs.
        /// </summary>
        public DInputTextDisplayWidget()
        {
            // 初始化定时器
            timer = new System.Windows.Threading.DispatcherTimer();
            // One tick shows and the next hides, so a full blink cycle lasts one second.
            timer.Interval = System.TimeSpan.FromMilliseconds(500);  // 闪烁间隔为500毫秒
            timer.Tick += TimerTick;

            // Starts visible so the first render after creation shows the cursor before any tick.
            _showCursor = true;

            // 确保控件可以接收鼠标事件
            this.IsHitTestVisible = true;
            // Lets the control take keyboard focus. Together with IsHitTestVisible, this lets
            // clicks reach the mouse handlers.
            this.Focusable = true;

            // 添加鼠标左键按下事件
            this.MouseLeftButtonDown += OnMouseLeftButtonDown;
        }


        /// <summary>
        /// Converts the click to control-local coordinates, the same space the stored candidate
        /// rectangles use. Unlike the override below, this handler does not check Input_Type; it
        /// relies on HandleCandidateClick and the stored rectangles.
        /// </summary>
        private void OnMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var position = e.GetPosition(this);
            HandleCandidateClick(position);
        }


        /// <summary>
        /// The argument is not read, and the method always returns 0. Each call adds one more
        /// subscription to the controller's Handlers, so each call should be paired with one
        /// Destroy.
        /// </summary>
        public int Initial(string param)
        {
            KeyboardInputController.GetInstance().Handlers += OnKeyboardInputEvent;

            _showCursor = true;
            // 启动定时器
            timer.Start();
            return 0;
        }

        /// <summary>
        /// Reverses Initial. Clearing the flag before stopping the timer means any later render
        /// draws no cursor, whichever phase the blink was in.
        /// </summary>
        public int Destroy()
        {
            KeyboardInputController.GetInstance().Handlers -= OnKeyboardInputEvent;

            _showCursor = false;
            // 停止定时器
            timer.Stop();
            return 0;
        }

        // 定时器的事件处理方法
        private void TimerTick(object sender, EventArgs e)
        {
            // Invalidating after the toggle makes OnRender run again with the new flag, so the
            // cursor appears and disappears without any keyboard event.
            _showCursor = !_showCursor;  // 切换显示/隐藏状态
            InvalidateVisual();  // 强制重绘
        }


        #region 鼠标点击处理
        /// <summary>
        /// Runs the candidate hit test only in input type 2, the mode in which candidates are
        /// drawn. A hit marks the event handled so it does not bubble to parent elements.
        /// </summary>
        protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);

            // 鼠标相对于当前控件的坐标
            var clickPos = e.GetPosition(this);

            KeyboardInputController KC = KeyboardInputController.GetInstance();
            if (KC.Input_Type != 2)
            {
                return;
            }

            // 检查是否点击了候选词
            if (HandleCandidateClick(clickPos))
            {
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// Returns false without testing when the controller is not started. Otherwise it walks the
        /// rectangles in drawing order and acts on the first one that contains the point. The index
        /// guard keeps the lookup inside _currentCandidates when the two lists differ in length.
        /// </summary>
        private bool HandleCandidateClick(System.Windows.Point clickPos)
        {
            KeyboardInputController KC = KeyboardInputController.GetInstance();
            if (!KC.IsStart)
            {
                return false;
            }

            for (int i = 0; i < _candidateRects.Count; i++)
            {
                if (_candidateRects[i].Contains(clickPos) && i < _currentCandidates.Count)
                {
                    var candidate = _currentCandidates[i];
                    // The rectangle index counts only the candidates drawn on the current page, so
                    // it is converted to the controller's global index before selection.
                    KC.SelectCandidateAt(GetGlobalCandidateIndex(i));
                    InvalidateVisual();  // 重绘UI，更新显示
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Assumes eight candidates per page: on page 2, local index 3 becomes 2 * 8 + 3 = 19.
        /// </summary>
        private int GetGlobalCandidateIndex(int localIndex)
        {
            return KeyboardInputController.GetInstance().GetCandidatePage() * 8 + localIndex;
        }
        #endregion

        #region 自定义绘图相关函数
        /// <summary>
        /// Input type 2 draws pinyin text, candidates and cursor in DrawGBKInputDisplay and
        /// returns. Every other type draws a single-font string with its cursor below.
        /// </summary>
        protected override void OnRender(System.Windows.Media.DrawingContext dc)
        {
            var KC = KeyboardInputController.GetInstance();
            if (KC.Input_Type == 2)
            {
                // 处理拼音输入的特殊显示
                DrawGBKInputDisplay(dc);
                return;
            }

            string drawString = KC.GetString();
            if (KC.Display_Mode == 0x01)
            {
                // Display mode 1 replaces every character with '*'. The cursor is then measured
                // over the masked string, so its position follows the width of the asterisk
                // glyphs.
                drawString = new string('*', drawString.Length);
            }

            var controlPosition = GetControlPositionInParent();
            int ScreenWidth = GlobalParameters.GetIntParam(GlobalParamType.LCD_Width, 0);
            int ScreenHeight = GlobalParameters.GetIntParam(GlobalParamType.LCD_Height, 0);
            // Scan0 values are multiplied by the LCD size and shifted by the control's offset,
            // giving control-local coordinates: a value of 0.25 on an 800-pixel screen with the
            // control at X 100 gives 0.25 * 800 - 100 = 100.
            double modifiedXs = KC.Scan0_Area_XS * ScreenWidth - controlPosition.X;
            double modifiedYs = KC.Scan0_Area_YS * ScreenHeight - controlPosition.Y;
            double modifiedXe = KC.Scan0_Area_XE * ScreenWidth - controlPosition.X;
            double modifiedYe = KC.Scan0_Area_YE * ScreenHeight - controlPosition.Y;

            // 计算区域宽度和高度
            double areaWidth = modifiedXe - modifiedXs;
            // Width and height of the text box. Every wrap and clip test below compares against
            // these.
            double areaHeight = modifiedYe - modifiedYs;

            // Draws in the controller's font and in Color1, which is converted from RGB565. Text
            // that does not fit in the box is cut off at the last whole line.
            DrawBitmapStringWithBounds(dc, drawString, modifiedXs, modifiedYs, areaWidth, areaHeight, (ushort)KC.Font_ID, KC.Color1);

            if (_showCursor)
            {
                int cursorPos = KC.Pos;
                // The cursor colour is Color2 converted from RGB565. The input type 2 path instead
                // picks black or white from Color2.
                SolidColorBrush cursorBrush = new SolidColorBrush(Utility.Rgb565ToColor(KC.Color2));

                double cursorX = modifiedXs;
                double cursorY = modifiedYs;
                bool isCursorInFirstLine = true;

                // 计算光标位置
                if (KC.EncodeMode == 0x00)
                {
                    // EncodeMode 0 means Pos counts characters one to one. Other modes halve Pos
                    // first and measure the same way.
                    CalculateAsciiCursorPositionWithBounds(drawString, cursorPos, ref cursorX, ref cursorY, modifiedXs, modifiedYs, areaWidth, areaHeight, (ushort)KC.Font_ID, out isCursorInFirstLine);
                }
                else
                {
                    // Pos counts two units per character in this mode: a Pos of 7 becomes 7 / 2 =
                    // 3, so the cursor sits after the third character.
                    CalculateAsciiCursorPositionWithBounds(drawString, cursorPos / 2, ref cursorX, ref cursorY, modifiedXs, modifiedYs, areaWidth, areaHeight, (ushort)KC.Font_ID, out isCursorInFirstLine);
                }

                // Any line change while measuring sets the flag to false. The cursor is then
                // pinned to the right end of the first line, because it is only placed on the
                // first line.
                if (!isCursorInFirstLine)
                {
                    cursorX = modifiedXe; // 强制把光标拉到最右
                    cursorY = modifiedYs;
                }

                // 只在区域内绘制光标
                if (cursorX >= modifiedXs && cursorX <= modifiedXe && cursorY >= modifiedYs && cursorY <= modifiedYe)
                {
                    // The cursor is 2 pixels wide and a full Font_Ver tall, while the glyphs above
                    // are laid out with half of Font_Ver as the line height.
                    dc.DrawRectangle(cursorBrush, null, new Rect(cursorX, cursorY, 2, KC.Font_Ver));
                }
            }
        }

        /// <summary>
        /// Lays out glyphs left to right, wraps at the right edge and stops at the first line that
        /// would cross the bottom edge. The width used for each character goes into _charWidths,
        /// which is emptied first, even when the method returns early.
        /// </summary>
        private void DrawBitmapStringWithBounds(System.Windows.Media.DrawingContext dc, string text,
            double x, double y, double areaWidth, double areaHeight, ushort fontId, ushort fontColor)
        {
            _charWidths.Clear();
            if (string.IsNullOrEmpty(text)) return;

            var KC = KeyboardInputController.GetInstance();
            string fontPath = IconLibrary.GetFontFilePathById((byte)fontId);
            if (string.IsNullOrEmpty(fontPath) || !File.Exists(fontPath)) return;

            // 提取标准尺寸并计算缩放因子
            double scaleFactor = 1.0;
            // The glyphs are requested at half of Font_Hor and Font_Ver and then scaled. With
            // Font_Hor 32 and Font_Ver 32 the request is 16 x 16; a font file whose name gives 8 x
            // 16 then yields (16/8 + 16/16) / 2 = 1.5.
            scaleFactor = GetFontScaleFactor(fontPath, KC.Font_Hor / 2, KC.Font_Ver / 2);
            // 提取标准尺寸
            int standardWidth, standardHeight;
            ExtractStandardSizeFromFontPath(fontPath, out standardWidth, out standardHeight);

            // 加载位图
            var bitmaps = FontLibraryReader.GetCharacterBitmaps(text, fontPath, (ushort)(KC.Font_Hor / 2), (ushort)(KC.Font_Ver / 2));
            if (bitmaps == null || bitmaps.Count == 0) return;

            // 字符平铺布局
            double xCursor = x, yCursor = y;
            // Font_Ver is integer-divided before widening to double, so a Font_Ver of 33 gives a
            // line height of 16.
            double fontSize = KC.Font_Ver / 2;

            foreach (char ch in text)
            {
                // 换行符处理
                if (ch == '\n')
                {
                    xCursor = x;
                    yCursor += fontSize;
                    // Wrapping stops once the new line's bottom would pass the area's bottom.
                    // Every character after that point is neither drawn nor measured.
                    if (yCursor + fontSize > y + areaHeight) break;
                    continue;
                }
                if (ch == '\r') continue;

                BitmapSource bmpSrc;
                // A character with no bitmap takes half of Font_Hor without scaling and draws
                // nothing, but it still moves the pen and can still force a wrap.
                if (!bitmaps.TryGetValue(ch, out bmpSrc) || bmpSrc == null)
                {
                    double w = KC.Font_Hor / 2;
                    _charWidths[ch] = w;
                    if (xCursor + w > x + areaWidth) { xCursor = x; yCursor += fontSize; if (yCursor + fontSize > y + areaHeight) break; }
                    xCursor += w;
                    continue;
                }

                // 计算动态尺寸
                double imgW = bmpSrc.PixelWidth;
                double imgH = bmpSrc.PixelHeight;

                imgW = bmpSrc.PixelWidth * scaleFactor;
                // Both dimensions use one scale factor, so the glyph keeps its aspect ratio.
                imgH = bmpSrc.PixelHeight * scaleFactor;


                // 绘制分支
                if (xCursor + imgW > x + areaWidth)
                {
                    xCursor = x;
                    yCursor += fontSize;
                    if (yCursor + fontSize > y + areaHeight) break;
                }

                // The glyph is recoloured for every draw, so one cached bitmap can be drawn in any
                // colour.
                BitmapSource coloredSrc = ColorizeBitmap(bmpSrc, Utility.Rgb565ToColor(fontColor));

                // 统一绘制
                dc.DrawImage(coloredSrc,
                    new Rect(xCursor, yCursor, imgW, imgH));

                // Keyed by character, so a character that appears several times keeps the width of
                // its last occurrence.
                _charWidths[ch] = imgW;

                xCursor += imgW;
            }
        }

        /// <summary>
        /// Repeats the layout of DrawBitmapStringWithBounds over only the first cursorPos
        /// characters, so the pen position it ends at is where the cursor goes. An empty string or
        /// a position of 0 or less puts the cursor at the start. If the font file is missing, the
        /// caller's values are left as they were.
        /// </summary>
        private void CalculateAsciiCursorPositionWithBounds(string text, int cursorPos, ref double cursorX, ref double cursorY, double startX, double startY, double areaWidth, double areaHeight, ushort fontId, out bool isInFirstLine)
        {
            isInFirstLine = true;
            if (string.IsNullOrEmpty(text) || cursorPos <= 0)
            {
                cursorX = startX;
                cursorY = startY;
                return;
            }

            KeyboardInputController KC = KeyboardInputController.GetInstance();

            string fontPath = IconLibrary.GetFontFilePathById((byte)fontId);

            if (string.IsNullOrEmpty(fontPath) || !File.Exists(fontPath))
            {
                return;
            }

            double currentX = startX;
            double currentY = startY;
            double lineHeight = KC.Font_Ver / 2;

            // 计算缩放比例，用于放大汉字
            double scaleFactor = GetFontScaleFactor(fontPath, KC.Font_Hor / 2, KC.Font_Ver / 2);

            // A Pos past the end of the text is clamped, so the cursor then sits after the last
            // character.
            int limitPos = Math.Min(cursorPos, text.Length);
            for (int i = 0; i < limitPos; ++i)
            {
                var c = text[i];

                // 处理换行符
                if (c == '\n')
                {
                    currentX = startX;
                    currentY += lineHeight;
                    // A newline moves to the next line, which takes the cursor off the first line
                    // even if the loop then stops at the bottom edge.
                    isInFirstLine = false;

                    // 检查是否超出Y轴范围
                    if (currentY + lineHeight > startY + areaHeight)
                    {
                        break; // 行号超界，停止渲染
                    }
                    continue;
                }

                // 跳过回车符
                if (c == '\r')
                {
                    continue;
                }

                // 获取字符宽度
                var bitmaps = FontLibraryReader.GetCharacterBitmaps(c.ToString(), fontPath, (ushort)(KC.Font_Hor / 2), (ushort)(KC.Font_Ver / 2));
                double charWidth = 0;

                if (bitmaps != null && bitmaps.ContainsKey(c))
                {
                    // 对ASCII字符应用缩放
                    charWidth = bitmaps[c].PixelWidth * scaleFactor;
                }
                else
                {
                    // 如果没有找到位图，使用字体大小作为默认宽度
                    charWidth = KC.Font_Hor * scaleFactor / 2;
                }

                // 检查是否需要换行（X轴超界）
                if (currentX + charWidth > startX + areaWidth)
                {
                    currentX = startX;
                    currentY += lineHeight;
                    isInFirstLine = false;

                    // 检查是否超出Y轴范围
                    if (currentY + lineHeight > startY + areaHeight)
                    {
                        break; // 行号超界，停止渲染
                    }
                }

                currentX += charWidth;
            }

            // The result is the pen position after the last counted character, that is, the left
            // edge of the next one.
            cursorX = currentX;
            cursorY = currentY;
        }


        /// <summary>
        /// Measures the mixed layout of DrawGBKBitmapStringWithBounds. ASCII characters use font 0
        /// at half size, other characters use the chosen font at full size, and every line is a
        /// full Font_Ver tall. The converted cursor position is clamped to the text length.
        /// </summary>
        private void CalculateCursorPositionWithBounds(string text, int cursorPos, ushort encodeMode, ref double cursorX, ref double cursorY, double startX, double startY, double areaWidth, double areaHeight, ushort fontId, out bool isInFirstLine)
        {
            isInFirstLine = true;
            if (string.IsNullOrEmpty(text) || cursorPos <= 0)
            {
                cursorX = startX;
                cursorY = startY;
                return;
            }

            KeyboardInputController KC = KeyboardInputController.GetInstance();

            string currentFontPath = IconLibrary.GetFontFilePathById((byte)fontId);

            // Font ID 0 serves as the ASCII font, and measuring is abandoned unless both font
            // files exist.
            string asciiFontPath = IconLibrary.GetFontFilePathById(0);

            if (string.IsNullOrEmpty(currentFontPath) || !File.Exists(currentFontPath) ||
                string.IsNullOrEmpty(asciiFontPath) || !File.Exists(asciiFontPath))
            {
                return;
            }

            double currentX = startX;
            double currentY = startY;
            double lineHeight = KC.Font_Ver;

            double scaleFactor = 1.0;
            // The scale applies only in input type 2. The shown caller runs only in that mode, so
            // in practice the scale is always applied.
            if (KC.Input_Type == 2)
            {
                scaleFactor = GetFontScaleFactor(currentFontPath, KC.Font_Hor, KC.Font_Ver);
            }

            // 根据编码模式计算实际的字符位置
            int actualCharPos;
            if (encodeMode == 0x00)
            {
                // ASCII模式：光标位置直接对应字符位置
                actualCharPos = cursorPos;
            }
            else
            {
                // GBK模式：光标位置需要除以2，因为每条GBK指令对应2个字节
                actualCharPos = cursorPos / 2;
            }
            actualCharPos = Math.Min(actualCharPos, text.Length);

            for (int i = 0; i < actualCharPos; ++i)
            {
                var c = text[i];

                // 处理换行符
                if (c == '\n')
                {
                    currentX = startX;
                    currentY += lineHeight;
                    isInFirstLine = false;

                    if (currentY + lineHeight > startY + areaHeight)
                    {
                        break; // 行号超界，停止渲染
                    }
                    continue;
                }

                // 跳过回车符
                if (c == '\r')
                {
                    continue;
                }

                // 判断字符类型并选择对应的字体
                bool isAsciiChar = IsAsciiCharacter(c);
                // Anything up to code 127 is measured with the ASCII font at half the cell;
                // everything else uses the full cell.
                string fontPath = isAsciiChar ? asciiFontPath : currentFontPath;
                ushort charWidth = isAsciiChar ? (ushort)(KC.Font_Hor / 2) : (ushort)KC.Font_Hor;
                ushort charHeight = isAsciiChar ? (ushort)(KC.Font_Ver / 2) : KC.Font_Ver;

                var bitmaps = FontLibraryReader.GetCharacterBitmaps(c.ToString(), fontPath, charWidth, charHeight);
                double actualCharWidth;

                if (bitmaps != null && bitmaps.ContainsKey(c))
                {
                    actualCharWidth = bitmaps[c].PixelWidth;
                    // 对GBK高分辨率字体应用缩放
                    if (KC.Input_Type == 2 && !isAsciiChar)
                    {
                        actualCharWidth *= scaleFactor;
                    }
                }
                else
                {
                    // A missing glyph takes the nominal cell width for its class, scaled as a
                    // found glyph would be, so measuring and drawing stay aligned.
                    actualCharWidth = isAsciiChar ? KC.Font_Hor / 2 : KC.Font_Hor;
                    if (KC.Input_Type == 2 && !isAsciiChar)
                    {
                        actualCharWidth *= scaleFactor;
                    }
                }

                if (currentX + actualCharWidth > startX + areaWidth)
                {
                    currentX = startX;
                    currentY += lineHeight;
                    isInFirstLine = false;

                    if (currentY + lineHeight > startY + areaHeight)
                    {
                        break; // 行号超界，停止渲染
                    }
                }

                currentX += actualCharWidth;
            }

            cursorX = currentX;
            cursorY = currentY;
        }

        /// <summary>
        /// A fontId of 0 means "use the controller's font", so this method cannot draw with font 0
        /// as the main font. ASCII characters always come from font 0 regardless.
        /// </summary>
        private void DrawGBKBitmapStringWithBounds(System.Windows.Media.DrawingContext dc, string text,
            double x, double y, double areaWidth, double areaHeight, ushort fontId = 0)
        {
            if (string.IsNullOrEmpty(text)) return;

            var KC = KeyboardInputController.GetInstance();
            if (fontId == 0) fontId = (ushort)KC.Font_ID;

            // 获取GBK字体路径
            string gbkFontPath = IconLibrary.GetFontFilePathById((byte)fontId);
            if (string.IsNullOrEmpty(gbkFontPath) || !File.Exists(gbkFontPath)) return;

            // 获取ASCII字体路径
            string asciiFontPath = IconLibrary.GetFontFilePathById(0);
            // If the ASCII font file is missing, nothing is drawn, even when the text has no ASCII
            // characters.
            if (string.IsNullOrEmpty(asciiFontPath) || !File.Exists(asciiFontPath)) return;

            // 计算缩放比例
            double scaleFactor = 1.0;
            if (KC.Input_Type == 2)
            {
                scaleFactor = GetFontScaleFactor(gbkFontPath, KC.Font_Hor, KC.Font_Ver);
            }

            // 提取标准尺寸用于GBK字符缩放
            int standardWidth, standardHeight;
            // The standard size is parsed here, but the width and height used below come only from
            // the scale factor and the bitmaps.
            ExtractStandardSizeFromFontPath(gbkFontPath, out standardWidth, out standardHeight);

            // 绘制文本
            double xCursor = x;
            double yCursor = y;
            double lineHeight = KC.Font_Ver;

            // Uses the same line height, wrap test and stop condition as
            // CalculateCursorPositionWithBounds, so the cursor lands where the text actually ends.
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                bool isAsciiChar = IsAsciiCharacter(c);

                // 处理换行符
                if (c == '\n')
                {
                    xCursor = x;
                    yCursor += lineHeight;
                    if (yCursor + lineHeight > y + areaHeight) break;
                    continue;
                }

                // 跳过回车符
                if (c == '\r') continue;

                // 选择字体路径和尺寸
                string fontPath = isAsciiChar ? asciiFontPath : gbkFontPath;
                ushort charWidth = isAsciiChar ? (ushort)(KC.Font_Hor / 2) : (ushort)KC.Font_Hor;
                ushort charHeight = isAsciiChar ? (ushort)(KC.Font_Ver / 2) : KC.Font_Ver;

                // 加载字符位图
                var bitmaps = FontLibraryReader.GetCharacterBitmaps(c.ToString(), fontPath, charWidth, charHeight);
                if (bitmaps != null && bitmaps.ContainsKey(c))
                {
                    var bitmapSource = bitmaps[c];

                    // 计算显示尺寸
                    double imgW;
                    // ASCII glyphs are drawn at their pixel size. Other glyphs are scaled in both
                    // width and height by the same factor.
                    if (isAsciiChar)
                    {
                        imgW = bitmapSource.PixelWidth;
                    }
                    else
                    {
                        // GBK字符应用缩放
                        imgW = bitmapSource.PixelWidth * scaleFactor;
                    }

                    // 检查换行
                    if (xCursor + imgW > x + areaWidth)
                    {
                        xCursor = x;
                        yCursor += lineHeight;
                        if (yCursor + lineHeight > y + areaHeight) break;
                    }

                    // 绘制字符
                    var coloredSrc = ColorizeBitmap(bitmapSource, Utility.Rgb565ToColor(KC.Color1));
                    double drawHeight = isAsciiChar ? bitmapSource.PixelHeight : bitmapSource.PixelHeight * scaleFactor;
                    dc.DrawImage(coloredSrc, new Rect(xCursor, yCursor, imgW, drawHeight));
                    xCursor += imgW;
                }
                else
                {
                    // 没找到位图，用默认宽度占位
                    double defaultWidth = isAsciiChar ? KC.Font_Hor / 2 : KC.Font_Hor;
                    if (!isAsciiChar)
                    {
                        defaultWidth *= scaleFactor;
                    }

                    // 检查换行
                    if (xCursor + defaultWidth > x + areaWidth)
                    {
                        xCursor = x;
                        yCursor += lineHeight;
                        if (yCursor + lineHeight > y + areaHeight) break;
                    }

                    xCursor += defaultWidth;
                }
            }
        }
        #endregion

        #region 相对于全屏的坐标
        /// <summary>
        /// Finds the control's offset, used to turn screen-based Scan areas into local coordinates.
        /// It tries three sources in turn: the transform to the direct visual parent, then
        /// Canvas.Left and Canvas.Top, then the top-left Margin.
        /// </summary>
        private System.Windows.Point GetControlPositionInParent()
        {
            // 尝试获取父容器
            var parent = VisualTreeHelper.GetParent(this) as Visual;

            if (parent != null)
            {
                // TransformToAncestor can throw, for example when the visual is not connected to
                // that parent. The exception is swallowed so the fallbacks run instead.
                try
                {
                    // 转换到直接父容器的坐标
                    return this.TransformToAncestor(parent).Transform(new Point(0, 0));
                }
                catch (System.Exception)
                {
                    // 如果转换失败，回退到其他方法
                }
            }

            // 方法2: 如果没有父容器或转换失败，使用位置属性
            // 检查是否有Canvas附加属性
            var canvasLeft = Canvas.GetLeft(this);
            var canvasTop = Canvas.GetTop(this);

            // Canvas.GetLeft and GetTop return NaN when the attached property is unset, so both
            // must be set for this fallback to apply.
            if (!double.IsNaN(canvasLeft) && !double.IsNaN(canvasTop))
            {
                return new Point(canvasLeft, canvasTop);
            }

            // 方法3: 使用Margin属性
            return new Point(this.Margin.Left, this.Margin.Top);
        }
        #endregion
        #region GBK
        /// <summary>
        /// 绘制GBK拼音输入显示
        /// </summary>
        private void DrawGBKInputDisplay(System.Windows.Media.DrawingContext dc)
        {
            // Measures the cursor before drawing, then draws the typed text, then the pinyin and
            // candidates, then the cursor last so it appears on top.
            var KC = KeyboardInputController.GetInstance();

            // 绘制输入的字符位图
            string gbkString = KC.GetString();
            int ScreenWidth = GlobalParameters.GetIntParam(GlobalParamType.LCD_Width, 0);
            int ScreenHeight = GlobalParameters.GetIntParam(GlobalParamType.LCD_Height, 0);

            // 获取控件在父容器中的实际位置
            var controlPosition = GetControlPositionInParent();

            double modifiedXs = KC.Scan0_Area_XS * ScreenWidth - controlPosition.X;
            double modifiedYs = KC.Scan0_Area_YS * ScreenHeight - controlPosition.Y;
            double modifiedXe = KC.Scan0_Area_XE * ScreenWidth - controlPosition.X;
            double modifiedYe = KC.Scan0_Area_YE * ScreenHeight - controlPosition.Y;

            // 计算区域宽度和高度
            double areaWidth = modifiedXe - modifiedXs;
            double areaHeight = modifiedYe - modifiedYs;

            // 计算光标位置
            double textEndPosition = modifiedXs;
            double textEndY = modifiedYs;
            bool cursorFirst = true;
            // Output arguments start at the area's origin because the measuring method returns
            // early without writing them when a font file is missing.
            CalculateCursorPositionWithBounds(gbkString, KC.Pos, KC.EncodeMode, ref textEndPosition, ref textEndY, modifiedXs, modifiedYs, areaWidth, areaHeight, (ushort)KC.Font_ID, out cursorFirst);

            // 绘制已输入的GBK文本
            DrawGBKBitmapStringWithBounds(dc, gbkString, modifiedXs, modifiedYs, areaWidth, areaHeight, (ushort)KC.Font_ID);

            // 如果当前处于拼音输入模式，绘制拼音和候选词
            if (KC.IsPinyinMode())
            {
                // Drawn only while the controller reports pinyin mode. The candidate rectangles
                // are rebuilt only here, so outside this mode they keep their last contents.
                DrawPinyinAndCandidates(dc, textEndPosition, textEndY);
            }

            if (_showCursor)
            {
                // 如果光标不在第一行，强制修正X坐标到最右侧
                if (!cursorFirst)
                {
                    // Same single-line rule as the other path: a cursor that moved past the first
                    // line is pinned to the first line's right end.
                    textEndPosition = modifiedXe;
                    textEndY = modifiedYs;
                }

                // 只在区域内绘制光标
                if (textEndPosition >= modifiedXs && textEndPosition <= modifiedXe && textEndY >= modifiedYs && textEndY <= modifiedYe)
                {
                    // The bounds test keeps the cursor inside the Scan0 box; a cursor exactly on
                    // the right edge, as after pinning, is still drawn.
                    DrawCursor(dc, textEndPosition, textEndY);
                }
            }
        }

        /// <summary>
        /// 绘制候选词
        /// </summary>
        private void DrawCandidates(System.Windows.Media.DrawingContext dc, List<string> candidates, double x, double y)
        {
            // Lays the candidates out in a single row and records each one's rectangle for hit
            // testing. The rectangle list is cleared and the candidate list is copied before any
            // early return, so a missing font leaves no clickable rectangles.
            var KC = KeyboardInputController.GetInstance();
            double currentX = x;
            _candidateRects.Clear();

            // 保存当前候选词列表
            _currentCandidates = new List<string>(candidates);

            string fontPath = IconLibrary.GetFontFilePathById((byte)KC.Font_ID);
            if (string.IsNullOrEmpty(fontPath) || !File.Exists(fontPath)) return;

            double scaleFactor = GetFontScaleFactor(fontPath, KC.Font_Hor, KC.Font_Ver);

            int standardWidth, standardHeight;
            ExtractStandardSizeFromFontPath(fontPath, out standardWidth, out standardHeight);

            // 计算缩放后的行高
            double lineHeight = standardHeight * scaleFactor;
            for (int i = 0; i < candidates.Count; i++)
            {
                string candidate = candidates[i];

                // 计算候选词实际宽度
                double candidateWidth = CalculateActualTextWidth(candidate, (ushort)KC.Font_ID);

                // 保存候选词区域
                Rect candidateRect = new Rect(currentX, y, candidateWidth, lineHeight);
                _candidateRects.Add(candidateRect);

                // 使用自定义函数绘制候选词
                double candidateDrawWidth = DrawGBKBitmapStringWithScaling(dc, candidate, currentX, y, (ushort)KC.Font_ID);
                // Each candidate is followed by a gap of one Font_Hor: a candidate drawn 48 pixels
                // wide with Font_Hor 24 moves the next candidate 72 pixels to the right.
                currentX += candidateDrawWidth + KC.Font_Hor;
            }
        }

        /// <summary>
        /// 绘制GBK字符串（带缩放支持）
        /// </summary>
        private double DrawGBKBitmapStringWithScaling(System.Windows.Media.DrawingContext dc, string text, double x, double y, ushort fontId = 0)
        {
            if (string.IsNullOrEmpty(text)) return 0;

            var KC = KeyboardInputController.GetInstance();
            if (fontId == 0) fontId = (ushort)KC.Font_ID;

            // 获取GBK字体路径
            string gbkFontPath = IconLibrary.GetFontFilePathById((byte)fontId);
            if (string.IsNullOrEmpty(gbkFontPath) || !File.Exists(gbkFontPath)) return 0;

            // 获取ASCII字体路径
            string asciiFontPath = IconLibrary.GetFontFilePathById(0);
            if (string.IsNullOrEmpty(asciiFontPath) || !File.Exists(asciiFontPath)) return 0;

            // 计算缩放比例
            double scaleFactor = GetFontScaleFactor(gbkFontPath, KC.Font_Hor, KC.Font_Ver);

            // 提取标准尺寸用于缩放计算
            int standardWidth, standardHeight;
            ExtractStandardSizeFromFontPath(gbkFontPath, out standardWidth, out standardHeight);

            // 绘制文本并返回总宽度
            double currentX = x;

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                bool isAsciiChar = IsAsciiCharacter(c);

                switch (c)
                {
                    // 跳过回车符
                    case '\r':
                    case '\n':
                        // Inside the switch, continue applies to the for loop, so both CR and LF
                        // are skipped without moving the pen.
                        continue;
                }

                // 选择字体路径和尺寸
                string fontPath = isAsciiChar ? asciiFontPath : gbkFontPath;
                ushort charWidth = isAsciiChar ? (ushort)(KC.Font_Hor / 2) : (ushort)KC.Font_Hor;
                ushort charHeight = isAsciiChar ? (ushort)(KC.Font_Ver / 2) : KC.Font_Ver;

                // 加载字符位图
                var bitmaps = FontLibraryReader.GetCharacterBitmaps(c.ToString(), fontPath, charWidth, charHeight);

                if (bitmaps != null && bitmaps.ContainsKey(c))
                {
                    var bitmapSource = bitmaps[c];

                    // 应用颜色
                    var coloredSrc = ColorizeBitmap(bitmapSource, Utility.Rgb565ToColor(KC.Color1));

                    // 计算绘制尺寸
                    double drawWidth = bitmapSource.PixelWidth * scaleFactor;
                    double drawHeight = bitmapSource.PixelHeight * scaleFactor;

                    // 绘制字符
                    dc.DrawImage(coloredSrc, new Rect(currentX, y, drawWidth, drawHeight));
                    currentX += drawWidth;
                }
                else
                {
                    // 没找到位图，用默认宽度占位（使用原始尺寸，不缩放）
                    double defaultWidth = KC.Font_Hor;  // 直接使用原始尺寸
                    // A missing glyph advances by Font_Hor without scaling, whatever its character
                    // class.
                    currentX += defaultWidth;
                }
            }

            return currentX - x;  // 返回总绘制宽度
        }

        /// <summary>
        /// 计算文本实际宽度
        /// </summary>
        private double CalculateActualTextWidth(string text, ushort fontId)
        {
            if (string.IsNullOrEmpty(text)) return 0;

            var KC = KeyboardInputController.GetInstance();

            // 获取GBK字体信息
            string gbkFontPath = IconLibrary.GetFontFilePathById((byte)fontId);
            if (string.IsNullOrEmpty(gbkFontPath) || !File.Exists(gbkFontPath)) return 0;

            double actualWidth = 0;

            // 计算缩放比例
            double scaleFactor = GetFontScaleFactor(gbkFontPath, KC.Font_Hor, KC.Font_Ver);

            // 提取标准尺寸用于缩放计算
            int standardWidth, standardHeight;
            ExtractStandardSizeFromFontPath(gbkFontPath, out standardWidth, out standardHeight);

            // 先尝试获取字符位图
            var gbkBitmaps = FontLibraryReader.GetCharacterBitmaps(text, gbkFontPath, (ushort)KC.Font_Hor, KC.Font_Ver);

            if (gbkBitmaps != null)
            {
                // 逐个计算每个字符的实际宽度
                foreach (char c in text)
                {
                    if (gbkBitmaps.ContainsKey(c))
                    {
                        // 如果有位图，使用GBK字符缩放后的宽度
                        double scaledCharWidth = gbkBitmaps[c].PixelWidth * scaleFactor;
                        actualWidth += scaledCharWidth;
                    }
                    else
                    {
                        // 如果没有位图，使用字体大小作为默认宽度
                        actualWidth += KC.Font_Hor;
                    }
                }
            }
            else
            {
                // 如果没有位图，使用字体大小作为默认宽度
                actualWidth = text.Length * KC.Font_Hor;
            }

            return actualWidth;
        }

        /// <summary>
        /// 绘制光标
        /// </summary>
        private void DrawCursor(System.Windows.Media.DrawingContext dc, double x, double y)
        {
            var KC = KeyboardInputController.GetInstance();
            // Any non-zero Color2 gives white here; Color2 is not read as RGB565 in this method.
            var cursorBrush = new SolidColorBrush(KC.Color2 == 0x00 ? Colors.Black : Colors.White);

            // 使用绝对坐标，不再加上控件的偏移量
            double cursorX = x;  // 直接使用绝对坐标
            double cursorY = y;  // 直接使用绝对坐标
            // The height is the full Font_Ver, matching the line height of the input type 2
            // layout.
            double cursorHeight = KC.Font_Ver;

            dc.DrawRectangle(cursorBrush, null, new Rect(cursorX, cursorY, 2, cursorHeight));
        }
        // 保留原有的光标绘制函数用于其它场景
        private void DrawCursor(System.Windows.Media.DrawingContext dc, double textWidth)
        {
            var KC = KeyboardInputController.GetInstance();
            var cursorBrush = new SolidColorBrush(KC.Color2 == 0x00 ? Colors.Black : Colors.White);
            double cursorX = textWidth;
            double cursorY = 0;
            double cursorHeight = KC.Font_Ver;
            dc.DrawRectangle(cursorBrush, null, new Rect(cursorX, cursorY, 2, cursorHeight));
        }
        /// <summary>
        /// 绘制拼音和候选词
        /// </summary>
        private void DrawPinyinAndCandidates(System.Windows.Media.DrawingContext dc, double textEndX, double textY)
        {
            var KC = KeyboardInputController.GetInstance();
            string pinyin = KC.GetPinyinString();
            var candidates = KC.GetCandidates();

            // Returns when there is nothing to show. The candidate list is read without a null
            // check.
            if (string.IsNullOrEmpty(pinyin) && candidates.Count == 0)
            {
                return;
            }

            // 获取控件在父容器中的位置
            var controlPosition = GetControlPositionInParent();

            int ScreenWidth = GlobalParameters.GetIntParam(GlobalParamType.LCD_Width, 0);
            int ScreenHeight = GlobalParameters.GetIntParam(GlobalParamType.LCD_Height, 0);

            // 计算修正后的Scan1区域坐标
            double modifiedXs = KC.Scan1_Area_XS * ScreenWidth - controlPosition.X;
            // Uses the same screen-to-local conversion as the Scan0 area, but only the start
            // corner: the pinyin and candidate rows have no right or bottom limit.
            double modifiedYs = KC.Scan1_Area_YS * ScreenHeight - controlPosition.Y;

            #region 页面位置固定
            if (KC.Display_Mode == 0x00)
            {
                // 绘制拼音（使用原始字符尺寸，不缩放）
                if (!string.IsNullOrEmpty(pinyin))
                {
                    DrawPinyinString(dc, pinyin, modifiedXs, modifiedYs);
                }

                // 绘制候选词（使用原始字符尺寸）
                if (candidates.Count > 0)
                {
                    // 在拼音下方绘制候选词，使用原始尺寸
                    DrawCandidates(dc, candidates, modifiedXs, modifiedYs + KC.Font_Ver + 10);
                }
            }
            #endregion

            #region 拼音联动
            else if (KC.Display_Mode == 0x01)
            {
                // 绘制拼音（使用原始字符尺寸，不缩放）
                if (!string.IsNullOrEmpty(pinyin))
                {
                    DrawPinyinString(dc, pinyin, modifiedXs, modifiedYs);
                }

                // 绘制候选词（使用原始字符尺寸）
                if (candidates.Count > 0)
                {
                    // Leaves room for three cells plus 10 pixels: with Font_Hor 24 the candidates
                    // start 3 * 24 + 10 = 82 pixels right of the pinyin origin.
                    double xOffset = modifiedXs + 3 * KC.Font_Hor + 10;

                    // 在拼音右方绘制候选词，使用原始尺寸
                    DrawCandidates(dc, candidates, xOffset, modifiedYs);
                }
            }
            #endregion
        }

        /// <summary>
        /// 绘制拼音字符串
        /// </summary>
        private void DrawPinyinString(System.Windows.Media.DrawingContext dc, string pinyin, double x, double y)
        {
            var KC = KeyboardInputController.GetInstance();
            // 拼音直接使用文字图标库的原始尺寸，不进行缩放
            DrawBitmapStringWithCustomSize(dc, pinyin, x, y, 0x0000, KC.Color1, KC.Font_Hor / 2, KC.Font_Ver / 2);
        }

        /// <summary>
        /// 绘制自定义尺寸的位图字符串
        /// </summary>
        private double DrawBitmapStringWithCustomSize(System.Windows.Media.DrawingContext dc, string text, double x, double y, ushort fontId, ushort fontColor, int charWidth, int charHeight)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }

            string fontPath = IconLibrary.GetFontFilePathById((byte)fontId);

            if (string.IsNullOrEmpty(fontPath) || !File.Exists(fontPath))
            {
                return 0;
            }

            // 使用指定的尺寸加载字体
            var bitmaps = FontLibraryReader.GetCharacterBitmaps(text, fontPath, (ushort)charWidth, (ushort)charHeight);

            if (bitmaps == null || bitmaps.Count == 0)
            {
                return 0;
            }

            double currentX = x;

            foreach (char c in text)
            {
                BitmapSource bitmapSource;
                if (!bitmaps.TryGetValue(c, out bitmapSource) || bitmapSource == null)
                {
                    currentX += charWidth;
                    continue;
                }

                int w = bitmapSource.PixelWidth;
                int h = bitmapSource.PixelHeight;

                BitmapSource coloredSrc = ColorizeBitmap(bitmapSource, Utility.Rgb565ToColor(fontColor));

                // 直接绘制原始尺寸，不进行缩放
                dc.DrawImage(coloredSrc, new Rect(currentX, y, w, h));

                currentX += w;
            }

            return currentX - x;
        }

        /// <summary>
        /// 从字体文件路径提取标准尺寸
        /// </summary>
        private bool ExtractStandardSizeFromFontPath(string fontPath, out int standardWidth, out int standardHeight)
        {
            standardWidth = 0;
            standardHeight = 0;

            try
            {
                // 从文件名提取标准尺寸
                string fileName = Path.GetFileNameWithoutExtension(fontPath);
                if (string.IsNullOrEmpty(fileName)) return false;

                // 分割文件名
                string[] parts = fileName.Split('_');

                if (parts.Length >= 5)
                {
                    // 提取宽高
                    if (int.TryParse(parts[parts.Length - 3], out standardWidth) &&
                        int.TryParse(parts[parts.Length - 2], out standardHeight))
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Averages the width and height ratios of the requested size to the file's standard size.
        /// Settings of 24 x 24 against a 16 x 32 font give (1.5 + 0.75) / 2 = 1.125. A name without
        /// a size gives 1.0, so glyphs are drawn at pixel size.
        /// </summary>
        private double GetFontScaleFactor(string fontPath, int settingWidth, int settingHeight)
        {
            // 提取标准尺寸
            int standardWidth, standardHeight;
            if (ExtractStandardSizeFromFontPath(fontPath, out standardWidth, out standardHeight))
            {
                // 计算缩放因子
                double widthScale = (double)settingWidth / standardWidth;
                double heightScale = (double)settingHeight / standardHeight;

                // 使用平均缩放因子以保持比例
                double scaleFactor = (widthScale + heightScale) / 2.0;

                return scaleFactor;
            }

            // 如果无法提取标准尺寸，不进行缩放
            return 1.0;
        }
        #endregion

        #region 旧版API
        /// <summary>
        /// Single-line drawing at the full Font_Hor and Font_Ver size. It records each character's
        /// width in _charWidths and returns the total width drawn.
        /// </summary>
        private double DrawBitmapString(System.Windows.Media.DrawingContext dc, string text, double x, double y, ushort fontId, ushort fontColor)
        {
            _charWidths.Clear();
            if (string.IsNullOrEmpty(text)) return 0;

            string fontPath = IconLibrary.GetFontFilePathById((byte)fontId);

            if (string.IsNullOrEmpty(fontPath) || !File.Exists(fontPath))
            {
                return 0;
            }

            var bitmaps = FontLibraryReader.GetCharacterBitmaps(text, fontPath, (ushort)KeyboardInputController.GetInstance().Font_Hor, KeyboardInputController.GetInstance().Font_Ver);
            if (bitmaps == null || bitmaps.Count == 0)
            {
                return 0;
            }

            double currentX = x;

            foreach (char c in text)
            {
                BitmapSource bitmapSource;
                if (!bitmaps.TryGetValue(c, out bitmapSource) || bitmapSource == null)
                {
                    // A missing glyph advances by the full Font_Hor and is still recorded, so
                    // every character of the text gets an entry.
                    double defaultWidth = KeyboardInputController.GetInstance().Font_Hor;

                    // 保存默认字符宽度
                    _charWidths[c] = defaultWidth;
                    currentX += defaultWidth;
                    continue;
                }

                int w = bitmapSource.PixelWidth;
                int h = bitmapSource.PixelHeight;

                BitmapSource coloredSrc = ColorizeBitmap(bitmapSource, Utility.Rgb565ToColor(fontColor));
                dc.DrawImage(coloredSrc, new System.Windows.Rect(currentX, y, w, h));

                // 保存字符的实际宽度
                _charWidths[c] = w;

                currentX += w;
            }

            return currentX - x;
        }
        /// <summary>
        /// 修改色彩
        /// </summary>
        private BitmapSource ColorizeBitmap(BitmapSource src, System.Windows.Media.Color c)
        {
            if (src == null) return null;

            // Converts to Pbgra32 first so the loop can assume four bytes per pixel in B, G, R, A
            // order, whatever format the font reader returns.
            var fc = new FormatConvertedBitmap(src, System.Windows.Media.PixelFormats.Pbgra32, null, 0);

            int w = fc.PixelWidth;
            int h = fc.PixelHeight;

            // Four bytes per pixel and no padding, so a row of 10 pixels takes 40 bytes.
            int stride = w * 4;
            byte[] px = new byte[h * stride];

            fc.CopyPixels(px, stride, 0);

            for (int i = 0; i < px.Length; i += 4)
            {
                byte B = px[i], G = px[i + 1], R = px[i + 2], A = px[i + 3];
                // Rec. 601 luma weights: a pixel of 255 blue gives 0.114 * 255, about 29, and is
                // recoloured, while a pixel of 8, 8, 8 gives 8 and is cleared.
                double luma = 0.299 * R + 0.587 * G + 0.114 * B;

                if (luma > 10)
                {
                    px[i] = c.B;
                    px[i + 1] = c.G;
                    px[i + 2] = c.R;
                    // 保留原 A，不覆盖
                }
                else
                {
                    px[i] = px[i + 1] = px[i + 2] = px[i + 3] = 0; // 背景透明
                }
            }

            var outBmp = BitmapSource.Create(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null, px, stride);
            // Freezing makes the bitmap read-only.
            outBmp.Freeze();
            return outBmp;
        }

        /// <summary>
        /// A single UTF-16 code unit at or below 127 counts as ASCII. Every other character,
        /// including Latin-1 letters, is sent to the chosen font rather than font 0.
        /// </summary>
        private bool IsAsciiCharacter(char c)
        {
            // ASCII字符范围：0-127
            return c <= 127;
        }
        #endregion
        #region 全局事件
        // 在OnKeyboardInputEvent中添加对GBK命令的处理
        public void OnKeyboardInputEvent(object sender, VeldeZa.Tools.KeyboardInputEventArgs e)
        {
            if (e.Command == 3)
            {
                InvalidateVisual();
            }
        }
        #endregion
    }
}
