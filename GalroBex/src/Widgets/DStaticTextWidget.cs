/*
 * Implements a static-text widget that is configured from JSON, previewed in a WPF editor and
 * exported as display-variable descriptors. Create builds the widget and runs Initial, which
 * deserializes the settings into Attr; every later member reads its settings from Attr.Extends.
 * Each OnRender refreshes _currentText through UpdateTextFromAddress, which reads the
 * virtual-screen address VP and falls back to the configured SV text. It then draws through one of
 * three paths chosen by Text_Type and Scroll_EN, with a bitmap-glyph variant in RUN mode and a
 * DrawText-based variant otherwise. Scrolling text is animated by a DispatcherTimer that moves
 * _scrollOffset and invalidates the visual. Generate writes the matching descriptor (type 17, 20
 * or 22) and an initial-value entry that puts SV at the address UpdateTextFromAddress reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VeldeZa.Tools;
using DGUSIconLibrary;
using DGUSUtility.Common;
using DGUSUtility.Tools;
using GalroBex.Attribute;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalroBex.Widgets
{
    /// <summary>
    /// DGUS静态文本框组件
    /// </summary>
    public class DStaticTextWidget : DWidget
    {
        /// <summary>
        /// 创建一个DGUS静态文本框组件
        /// </summary>
        /// <param name="type">组件的类型</param>
        /// <param name="jsonObject">组件的json对象</param>
        /// <returns>组件</returns>
        public static DWidget Create(string type, JObject jsonObject)
        {
            // The constructor only hands the type and JSON to the base class, and Initial must
            // succeed before the widget can be used. A non-zero result therefore discards the
            // object, and the caller receives null instead of a widget whose Attr was never
            // filled.
            DStaticTextWidget dStaticTextWidget = new DStaticTextWidget(type, jsonObject);
            int ret = dStaticTextWidget.Initial();
            if (ret != 0)
            {
                return null;
            }
            return dStaticTextWidget;
        }
        //当前显示的文本内容
        private string _currentText = string.Empty;
        private bool _previewInitialized = false;
            
        // 文本属性
        private DStaticTextWidgetAttr Attr;
        
        // 滚动相关
        private System.Windows.Threading.DispatcherTimer _scrollTimer;
        /// <summary>
        /// Pixels the text is shifted left (horizontal) or up (vertical) inside the clip. Negative
        /// values push it right or down, which is how a scroll pass starts with the text just
        /// outside the box.
        /// </summary>
        private double _scrollOffset = 0;
        /// <summary>
        /// Set together with _totalTextHeight by CalculateTextSize on the first RUN-mode render of
        /// scrolling text. They are used only to fix the scroll range and the start position.
        /// </summary>
        private double _totalTextWidth = 0;
        private double _totalTextHeight = 0;
        /// <summary>
        /// Ensures the timer and the offset range are created once. The range is not recomputed
        /// when the text changes later.
        /// </summary>
        private bool _isScrollInitialized = false;
        private double _minScrollOffset; // 滚动最小偏移量
        private double _maxScrollOffset; // 滚动最大偏移量

        /// <summary>
        /// 构造一个DGUS静态文本框组件对象
        /// </summary>
        /// <param name="type">组件类型</param>
        /// <param name="jsonObj">这个组件的json对象</param>
        public DStaticTextWidget(string type, JObject jsonObj)
            : base(type, jsonObj)
        {
            // Puts the widget in the Display classification. No other setup happens here, so Attr
            // stays null until Initial runs.
            Classification = DWidgetClassification.Display;
        }

        /// <summary>
        /// 从自己的json对象中初始化组件，继承文档：DGUS_App_AddressMap_Spec_CVer0.5测试中.pdf，
        /// 4.3.6.1. DGUS中变量空间_文本显示（模式：90）（版本V54后）
        /// </summary>
        /// <returns>初始化是否成功</returns>
        public override int Initial()
        {
            // Any exception while deserializing or reading the settings, for instance malformed
            // JSON, lands in the catch and yields -1, which makes Create return null.
            try
            {
                // The JSON object is turned back into a string so Newtonsoft can bind it to the
                // typed attribute class. Attr must be set before any draw or generate method runs,
                // because all of them dereference Attr.Extends.
                Attr = JsonConvert.DeserializeObject<DStaticTextWidgetAttr>(JsonObject.ToString());
                // Passes the shared Base settings and Extends.ND to the base-class Initial
                // overload.
                Initial(Attr.Base, Attr.Extends.ND);
                
                // 检查字体文件是否存在
                string fontFilePath = IconLibrary.GetFontFilePathById((byte)Attr.Extends.Font1_ID);
                if (!string.IsNullOrEmpty(fontFilePath) && File.Exists(fontFilePath))
                {
                    // 这里不需要使用fontName，因为它会在实际渲染时使用
                    Path.GetFileNameWithoutExtension(fontFilePath);
                }
                
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// 向虚拟屏写入初始文本内容
        /// </summary>
        private void WriteInitialTextToVP()
        {
            if (Attr.Extends.VP == 0 || AddressController == null)
                return;

            // 准备要写入的文本
            string textToWrite = Attr.Extends.SV ?? string.Empty;
            if (textToWrite.Length > Attr.Extends.Len_Text)
            {
                textToWrite = textToWrite.Substring(0, Attr.Extends.Len_Text);
            }

            // 如果是静态文本且支持滚动，VP开始处存放滚动偏移量
            ushort textVP = Attr.Extends.VP;
            if (Attr.Extends.Text_Type == 0 && Attr.Extends.Scroll_EN != 0)
            {
                // 对于滚动文本，字符串从VP+3开始
                textVP = (ushort)(Attr.Extends.VP + 3);
            }

            // 编码文本内容
            byte[] textData = EncodeText(textToWrite, Attr.Extends.Encode_Mode, Attr.Extends.Len_Text);

            // 写入到虚拟屏
            AddressController.WriteArray(textVP, ref textData);
        }

        /// <summary>
        /// 根据编码格式对文本进行编码
        /// </summary>
        /// <param name="text">要编码的文本</param>
        /// <param name="encodeMode">编码格式</param>
        /// <param name="maxLen">最大字符数</param>
        /// <returns>编码后的字节数组</returns>
        private byte[] EncodeText(string text, ushort encodeMode, int maxLen)
        {
            // A null or empty input becomes an empty string, which after the resize below yields a
            // zero-filled buffer of the target size.
            if (string.IsNullOrEmpty(text))
                text = "";

            // 限制文本长度
            if (text.Length > maxLen)
                text = text.Substring(0, maxLen);

            // Stays null when encodeMode is outside 0 to 5. Array.Resize then allocates a fresh
            // zero-filled array, so an unknown mode produces blank text rather than an exception.
            byte[] result = null;

            // 注册编码提供程序，以支持特定编码
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

            // 如果是变量文本类型，强制使用UTF-16编码(Unicode)
            if (Attr.Extends.Text_Type == 1)
            {
                encodeMode = 1; // 1=UTF-16
            }

            // Modes 2 to 4 look up code pages by name. This relies on the
            // CodePagesEncodingProvider registered above, because without it GetEncoding throws
            // for such names on .NET Core and later.
            switch (encodeMode)
            {
                case 0: // GUI国标字库
                    result = System.Text.Encoding.Default.GetBytes(text);
                    break;
                case 1: // UTF-16
                    result = System.Text.Encoding.GetEncoding("GB2312").GetBytes(text);
                    break;
                case 2: // GBK
                    result = System.Text.Encoding.GetEncoding("GBK").GetBytes(text);
                    break;
                case 3: // BIG5
                    result = System.Text.Encoding.GetEncoding("BIG5").GetBytes(text);
                    break;
                case 4: // SHIFT_JIS
                    result = System.Text.Encoding.GetEncoding("Shift-JIS").GetBytes(text);
                    break;
                // Encoding.Unicode emits little-endian pairs, so swapping each pair gives
                // big-endian order. A code unit 0x1234 leaves GetBytes as 34 12 and is stored as
                // 12 34.
                case 5: // UNICODE(UCS-2, UTF-16BE)
                    // Unicode编码需要手动处理字节序
                    result = System.Text.Encoding.Unicode.GetBytes(text);
                    // 变量文本显示使用UTF-16大端序，所以需要交换字节
                    for (int i = 0; i < result.Length; i += 2)
                    {
                        // 交换相邻字节
                        byte temp = result[i];
                        result[i] = result[i + 1];
                        result[i + 1] = temp;
                    }
                    break;
            }

            // 确保字节数组长度为maxLen
            int bytesPerChar = encodeMode == 0 ? 1 : 2; // 编码0为1字节/字符，其他为2字节/字符
            // Sizes are counted in characters: one byte per character for mode 0 and two for every
            // other mode. With maxLen 10 that is 10 or 20 bytes; shorter output is zero-padded and
            // longer output is cut at the byte level.
            int targetLen = maxLen * bytesPerChar;
            
            // 调整字节数组大小到目标长度
            Array.Resize(ref result, targetLen);

            return result;
        }

        /// <summary>
        /// 计算文本的总宽度和总高度
        /// </summary>
        /// <param name="text">要计算的文本</param>
        /// <param name="totalWidth">输出参数：文本总宽度（行宽度最大值）</param>
        /// <param name="totalHeight">输出参数：文本总高度（所有行高度之和）</param>
        private void CalculateTextSize(string text, out double totalWidth, out double totalHeight)
        {
            // Both outputs start at zero, so every early return below (no text, no font file, no
            // glyphs) reports a 0 by 0 text. For horizontal scrolling that gives a range from
            // minus the box width to 0.
            totalWidth = 0;
            totalHeight = 0;

            if (string.IsNullOrEmpty(text))
                return;
            
            // 获取字体文件路径
            string fontFilePath = IconLibrary.GetFontFilePathById(Attr.Extends.Font1_ID);
            // Width is measured only against glyphs the font file provides, so a missing file ends
            // measuring instead of using assumed sizes.
            if (string.IsNullOrEmpty(fontFilePath) || !File.Exists(fontFilePath))
                return;

            // 获取字符位图
            var characterBitmaps = FontLibraryReader.GetCharacterBitmaps(text, fontFilePath);
            if (characterBitmaps == null || characterBitmaps.Count == 0)
                return;

            // 获取字体宽度和高度
            double fontWidth = Attr.Extends.Font_Hor;
            double fontHeight = Attr.Extends.Font_Ver;
            double horDis = Attr.Extends.HOR_Dis;
            double verDis = Attr.Extends.VER_Dis;

            // 计算每行的实际宽度和总高度
            string[] totalLines = text.Split('\n');
            // Width is the widest line, and height is the sum of line pitches minus one trailing
            // VER_Dis. Each character with a glyph counts as Font_Hor plus HOR_Dis whatever its
            // bitmap size. Example: "ABC\nDE" with Font_Hor 16, HOR_Dis 2, Font_Ver 24 and VER_Dis
            // 4 gives line widths 54 and 36, so the text is 54 wide, and 2 × 28 − 4 = 52 high.
            double maxLineWidth = 0;
            double currentTotalHeight = 0;

            foreach (string line in totalLines)
            {
                if (string.IsNullOrEmpty(line))
                {
                    // 空行也占用高度
                    currentTotalHeight += fontHeight + verDis;
                    continue;
                }

                double currentLineWidth = 0;
                foreach (char c in line)
                {
                    // Characters without a glyph add no width, matching DrawScrollingText, which
                    // also skips them.
                    if (characterBitmaps.ContainsKey(c))
                    {
                        currentLineWidth += fontWidth + horDis;
                    }
                }

                // 更新最大行宽
                maxLineWidth = Math.Max(maxLineWidth, currentLineWidth);

                // 添加行高（包括行间距）
                currentTotalHeight += fontHeight + verDis;
            }

            // 移除最后一行额外的行间距
            currentTotalHeight -= verDis;

            totalWidth = maxLineWidth;
            totalHeight = currentTotalHeight;
        }

        /// <summary>
        /// 从虚拟屏VP指定的地址获取文本内容并更新当前显示文本
        /// </summary>
        private void UpdateTextFromAddress()
        {
            // Live text is read only when both an address controller and a non-zero VP exist;
            // otherwise SV is used. Either way _currentText is cut to Len_Text characters at the
            // end, so every draw method sees at most that many.
            if (AddressController != null && Attr.Extends.VP != 0)
            {
                // The offset of 3 for scrolling text matches GenerateVariableInitFile. The string
                // written at export and the string read back here therefore sit at the same
                // address.
                ushort textVP = Attr.Extends.VP;
                
                // 根据文本类型确定要读取的虚拟屏地址
                if (Attr.Extends.Text_Type == 0 && Attr.Extends.Scroll_EN != 0)
                {
                    // 对于静态文本且支持滚动，VP开始处存放滚动偏移量，字符串从VP+3开始
                    textVP = (ushort)(Attr.Extends.VP + 3);
                }
                // 对于变量文本(Text_Type=1)和不支持滚动的静态文本，字符串直接从VP开始
                
                // 从虚拟屏读取文本内容
                _currentText = ReadTextFromVP(textVP, Attr.Extends.Len_Text, Attr.Extends.Encode_Mode);
                
                // 如果读取到的文本为空，则回退到静态文本SV
                if (string.IsNullOrEmpty(_currentText) && !string.IsNullOrEmpty(Attr.Extends.SV))
                {
                    // An empty read, such as memory that holds only zeros before anything is
                    // written, shows the configured SV text instead of an empty box.
                    _currentText = Attr.Extends.SV;
                }
            }
            else
            {
                // 没有虚拟屏控制器或没有配置VP地址时，使用静态值
                _currentText = Attr.Extends.SV;
            }

            // 确保文本长度不超过限制
            if (_currentText.Length > Attr.Extends.Len_Text)
            {
                _currentText = _currentText.Substring(0, Attr.Extends.Len_Text);
            }
        }

        /// <summary>
        /// 从虚拟屏指定地址读取文本内容
        /// </summary>
        /// <param name="vp">虚拟屏起始地址</param>
        /// <param name="maxLength">最大读取长度（字符数）</param>
        /// <param name="encodeMode">编码格式</param>
        /// <returns>读取的文本内容</returns>
        private string ReadTextFromVP(ushort vp, int maxLength, ushort encodeMode)
        {
            // Without a controller the result is empty, and UpdateTextFromAddress then falls back
            // to SV.
            if (AddressController == null)
                return string.Empty;

            // 如果是变量文本显示(Text_Type=1)，强制使用UTF-16编码(Unicode)
            if (Attr.Extends.Text_Type == 1)
            {
                encodeMode = 1; // 1=UTF-16
            }

            // 根据编码格式确定字节数 - 编码0为1字节，1~5为2字节
            int bytesPerChar = 1;
            // Mode 0 and unknown modes read one byte per character, and modes 1 to 5 read two. The
            // read is sized so maxLength characters fit; for example, Len_Text 20 in mode 2
            // requests 40.
            switch (encodeMode)
            {
                case 0: bytesPerChar = 1; break; // ANSI/GUI字库
                case 1: bytesPerChar = 2; break; // UTF-16
                case 2: bytesPerChar = 2; break; // GBK
                case 3: bytesPerChar = 2; break; // BIG5
                case 4: bytesPerChar = 2; break; // SHIFT_JIS
                case 5: bytesPerChar = 2; break; // UNICODE via UTF-16BE
                default: bytesPerChar = 1; break;
            }

            int totalBytes = maxLength * bytesPerChar;
            
            // 从虚拟屏读取字节数据
            byte[] textBytes = AddressController.ReadArray(vp, totalBytes);

            // A null read decodes to empty text, which in turn falls back to SV in
            // UpdateTextFromAddress.
            if (textBytes == null)
                return string.Empty;

            // Any decoding failure, such as GetEncoding throwing for a name it cannot resolve,
            // returns empty text instead of letting the exception escape from rendering.
            try
            {
                // 注册编码提供程序
                System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

                // 根据编码模式选择编码
                System.Text.Encoding encoding = null;
                // Uses the same mode-to-encoding table as EncodeText, so bytes written there
                // decode here, including the pair swap for mode 5.
                switch (encodeMode)
                {
                    case 0: encoding = System.Text.Encoding.Default; break;
                    case 1: encoding = System.Text.Encoding.GetEncoding("GB2312"); break;
                    case 2: encoding = System.Text.Encoding.GetEncoding("GBK"); break;
                    case 3: encoding = System.Text.Encoding.GetEncoding("BIG5"); break;
                    case 4: encoding = System.Text.Encoding.GetEncoding("Shift-JIS"); break;
                    case 5:
                        // Unicode编码需要手动处理字节序
                        // 交换每对相邻字节的位置，使之成为小端序
                        for (int i = 0; i < textBytes.Length; i += 2)
                        {
                            // The bounds check leaves a trailing odd byte unswapped, so an
                            // odd-length read cannot index past the end of the array.
                            if (i + 1 < textBytes.Length)
                            {
                                byte temp = textBytes[i];
                                textBytes[i] = textBytes[i + 1];
                                textBytes[i + 1] = temp;
                            }
                        }
                        encoding = System.Text.Encoding.Unicode; // Little Endian
                        break;
                    default: encoding = System.Text.Encoding.Default; break;
                }

                // 找到实际文本的结束位置（遇到null字符或达到最大长度）
                int actualLength = 0;
                // The text ends at the first terminator or at the end of the buffer. Single-byte
                // mode stops at a 0x00 byte: bytes 41 42 00 give length 2. Double-byte modes test
                // only aligned pairs and stop at 00 00 or FF FF, so a zero in one half of a pair
                // does not end the text. With no terminator, an even-length buffer is used whole
                // and an odd trailing byte is dropped.
                if (bytesPerChar == 1)
                {
                    // 单字节编码，找null字符(0x00)
                    for (actualLength = 0; actualLength < textBytes.Length; actualLength++)
                    {
                        if (textBytes[actualLength] == 0x00)
                            break;
                    }
                }
                else
                {
                    // 双字节编码，找双字节null (0x0000)或0xFFFF
                    for (actualLength = 0; actualLength < textBytes.Length - 1; actualLength += 2)
                    {
                        if ((textBytes[actualLength] == 0x00 && textBytes[actualLength + 1] == 0x00) || 
                            (textBytes[actualLength] == 0xFF && textBytes[actualLength + 1] == 0xFF))
                            break;
                    }
                }

                // 截取到实际长度并解码
                return encoding.GetString(textBytes, 0, actualLength);
            }
            catch
            {
                // 解码失败时返回空字符串
                return string.Empty;
            }
        }

        /// <summary>
        /// In RUN mode, scrolling is set up once. Then _currentText is refreshed and a draw path is
        /// chosen. Non-scrolling Text_Type 0 uses DrawBasicText or DrawBasicText0, scrolling
        /// Text_Type 0 uses DrawScrollText, and every other Text_Type uses DrawGrayscaleText or
        /// DrawGrayscaleText0. DrawDefaultMask runs last, so it lies over the text.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            // 仅在组件首次显示时初始化滚动效果（实时预览模式）
            if (GlobalParameters.GetIntParam(GlobalParamType.PreviewInRealtime) == (int)RunMode.RUN)
            {
                // Runs only for Text_Type 0 with Scroll_EN set. The flag is raised first, so the
                // many renders caused by the timer's InvalidateVisual calls skip this block.
                if (Attr.Extends.Text_Type == 0 && Attr.Extends.Scroll_EN != 0 && !_isScrollInitialized)
                {
                    _isScrollInitialized = true;
                    
                    // 计算文本大小
                    UpdateTextFromAddress();
                    // The text is refreshed before measuring, so the scroll range fits the text
                    // shown now.
                    CalculateTextSize(_currentText, out _totalTextWidth, out _totalTextHeight);
                    
                    // 计算滚动偏移量范围 - 根据不同滚动方向设置
                    if (Attr.Extends.Scroll_Mode == 0) // 横向滚动
                    {
                        // Starting at minus the box width puts the text's left edge on the box's
                        // right edge. Ending at the text width moves its right edge past the left
                        // edge. Example: a box 200 wide and text 480 wide give a range of -200 to
                        // 480.
                        _minScrollOffset = -Geometry.Width; // 从右侧完全滚入
                        _maxScrollOffset = _totalTextWidth; // 到左侧完全滚出
                        
                    }
                    else // 纵向滚动
                    {
                        // Same scheme on the Y axis: any Scroll_Mode other than 0 scrolls
                        // vertically, from minus the box height to the text height.
                        _minScrollOffset = -Geometry.Height; // 从底部完全滚入
                        _maxScrollOffset = _totalTextHeight; // 到顶部完全滚出
                        
                    }
                    
                    // 初始化滚动定时器
                    _scrollTimer = new System.Windows.Threading.DispatcherTimer();
                    // Each 30 ms tick moves the text by Rolling_Dis pixels. With the range -200 to
                    // 480 and Rolling_Dis 2, a full pass takes 340 ticks, about 10.2 seconds.
                    _scrollTimer.Interval = TimeSpan.FromMilliseconds(30); // 滚动速度，越小速度越快
                    // The handler is attached once because this block runs once. The timer is
                    // started only for Run_Control 4 below, so the other modes show a still frame.
                    _scrollTimer.Tick += ScrollTimer_Tick;

                    // 根据Run_Control设置初始滚动位置和状态
                    if (Attr.Extends.Run_Control == 3 || Attr.Extends.Run_Control == 0)
                    {
                        // 滚动方向（0：左滚动 1：上滚动 2：右滚动 3：下滚动）
                        double maxOffset;
                        if (Attr.Extends.Scroll_Mode == 0) // 横向滚动
                        {
                            // For Run_Control 0 and 3 the offset is a fixed position, not an
                            // animation. maxOffset is how far the text overflows the box: text 480
                            // in a box 200 gives 280. ALN0_Mode 1 then shows the last 200 pixels
                            // (offset 280), mode 2 shows the middle (140), and mode 0 or any other
                            // value shows the start. Text narrower than the box yields a negative
                            // maxOffset, which the Math.Max clamps to 0.
                            maxOffset = _totalTextWidth - Geometry.Width;
                            
                            // 水平对齐模式：ALN0_Mode (0:左滚动，1：左对齐，2：居中对齐)                       
                            switch (Attr.Extends.ALN0_Mode)
                            {
                                case 0: // 左滚动
                                    _scrollOffset = 0;
                                    break;
                                case 1: // 左对齐
                                    _scrollOffset = Math.Max(0, maxOffset);
                                    break;
                                case 2: // 居中对齐
                                    _scrollOffset = Math.Max(0, maxOffset / 2);
                                    break;
                                default:
                                    _scrollOffset = 0;
                                    break;
                            }
                        }
                        else // 纵向滚动
                        {
                            // The same overflow rule using heights. Text 90 high in a box 60 high
                            // overflows by 30, so ALN0_Mode 2 starts at 15 and mode 1 at 30.
                            maxOffset = _totalTextHeight - Geometry.Height;
                            
                            // 垂直对齐模式：ALN0_Mode(0:上滚动，1：上对齐，2：居中对齐)
                           switch (Attr.Extends.ALN0_Mode)
                            {
                                case 0: // 上滚动
                                    _scrollOffset = 0;
                                    break;
                                case 1: // 上对齐
                                    _scrollOffset = Math.Max(0, maxOffset);
                                    break;
                                case 2: // 居中对齐
                                    _scrollOffset = Math.Max(0, maxOffset / 2);
                                    break;
                                default:
                                    _scrollOffset = 0;
                                    break;
                            }
                        }
                        
                    }
                    else if (Attr.Extends.Run_Control == 4) // 循环滚动
                    {
                        // Looping starts fully outside the box, so the text slides in from the
                        // right or the bottom before the timer advances it.
                        _scrollOffset = _minScrollOffset;
                        _scrollTimer.Start();
                    }
                    else if (Attr.Extends.Run_Control == 1) // 暂停滚动
                    {
                        // With a box 200 wide the text's left edge lands at x = 195, leaving 5
                        // pixels of it visible. No timer is started, so it stays there.
                        _scrollOffset = _minScrollOffset + 5; // 从刚好看不见开始，确保能观察到暂停效果
                    }
                    else if (Attr.Extends.Run_Control == 2) // 如果字符小于1行，则保持初始状态不动，大于1行则等同于正常滚动 动（预装载调用）
                    {
                        // 对于内容超出一屏的情况，立即显示预设偏移量的内容（文本最左侧）
                        _scrollOffset = _minScrollOffset;
                    }
                }
            }
            
            // 更新当前文本
            UpdateTextFromAddress();
            
            // 根据Text_Type决定文本显示方式
            if (Attr.Extends.Text_Type == 0 && Attr.Extends.Scroll_EN == 0)
            {
                // 不滚动的静态文本 (Type 17)
                if (GlobalParameters.GetIntParam(GlobalParamType.PreviewInRealtime) == (int)RunMode.RUN) 
                    DrawBasicText(dc);
                else
                    DrawBasicText0(dc);
               
            }
            else if (Attr.Extends.Text_Type == 0) // Type 20, 滚动的静态文本
            {
                DrawScrollText(dc);
            }
            else if (GlobalParameters.GetIntParam(GlobalParamType.PreviewInRealtime) == (int)RunMode.RUN)
            {
                // 字符取模显示 (Type 22)
                DrawGrayscaleText(dc);
            }
            else
            {
                // 字符取模显示 (Type 22)
                DrawGrayscaleText0(dc);
            }

            DrawDefaultMask(dc);
        }

        /// <summary>
        /// 滚动定时器事件处理
        /// </summary>
        private void ScrollTimer_Tick(object sender, EventArgs e)
        {
            // Leaves the offset untouched on every tick and skips the redraw, so the text holds
            // still while the timer keeps firing.
            if (Attr.Extends.Run_Control == 1) // 暂停滚动
                return; // 暂停滚动，不移动
            
            if (Attr.Extends.Run_Control == 2) // 如果字符小于1行，则保持初始状态不动，大于1行则等同于正常滚动 动（预装载调用）
            {
                // 停止滚动并立即重置到初始位置
                _scrollTimer.Stop();
                // Offset 0 puts the start of the text on the box's left or top edge.
                _scrollOffset = 0; // 立即重置到最左侧显示
                InvalidateVisual(); // 立即刷新显示
                return; // 停止执行后续滚动逻辑
            }
            
            // 累加每次滚动的距离
            _scrollOffset += Attr.Extends.Rolling_Dis;
            
            // 根据最大滚动偏移量判断是否完成当前滚动周期
            if (_scrollOffset >= _maxScrollOffset)
            {
                // At the end of a pass, Run_Control 4 jumps back to the start position and
                // repeats; any other mode clamps to the end and stops the timer. Example:
                // Rolling_Dis 3 from -200 with a maximum of 480 first reaches 481 on tick 227 and
                // wraps to -200. A Rolling_Dis of 0 never reaches the end.
                if (Attr.Extends.Run_Control == 4) // 循环滚动
                {
                    _scrollOffset = _minScrollOffset; // 迅速衔接回到起始位置+间隙，循环
                }
                else
                {
                    _scrollOffset = _maxScrollOffset;
                    _scrollTimer.Stop(); // 其他模式滚动完成后停止
                }
            }
            
            // Each moving tick requests a new render, which runs OnRender and redraws at the new
            // offset.
            InvalidateVisual(); // 刷新界面
        }

        /// <summary>
        /// 绘制滚动的静态文本 (Type 20)
        /// </summary>
        private void DrawScrollingText(DrawingContext dc)
        {
            if (string.IsNullOrEmpty(_currentText))
                return;

            // 确保字体文件存在
            string fontFilePath = IconLibrary.GetFontFilePathById(Attr.Extends.Font1_ID);
            // Glyphs come from the font file for Font1_ID, requested at Font_Hor by Font_Ver. With
            // no file, or no glyph returned, nothing is drawn.
            if (string.IsNullOrEmpty(fontFilePath) || !File.Exists(fontFilePath))
                return;

            // 获取字符渲染图像源 - 传递字体大小参数
            var baseBitmaps = FontLibraryReader.GetCharacterBitmaps(_currentText, fontFilePath, 
                Attr.Extends.Font_Hor, Attr.Extends.Font_Ver);
            if (baseBitmaps == null || baseBitmaps.Count == 0)
                return;

            // 获取文字颜色
            int color888 = Utility.Rgb565To888(Attr.Extends.Color & 0xFFFFFF);
            // Utility.Rgb565To888 turns Color into a packed 0xRRGGBB value, and the shifts split
            // it into bytes; 0xFF8000 would give 255, 128 and 0.
            System.Windows.Media.Color textColor = System.Windows.Media.Color.FromRgb(
                (byte)((color888 >> 16) & 0xFF),
                (byte)((color888 >> 8) & 0xFF),
                (byte)(color888 & 0xFF)
            );

            // 设置裁剪区域
            dc.PushClip(new RectangleGeometry(new Rect(
                0, 0, 
                Geometry.Width, Geometry.Height)));

            // 根据滚动方向设置平移
            if (Attr.Extends.Scroll_Mode == 0) // 横向滚动
            {
                // The clip is pushed before the translation, so it stays fixed in widget
                // coordinates while the text moves beneath it. A positive offset moves the text
                // left or up, and a negative one right or down.
                dc.PushTransform(new System.Windows.Media.TranslateTransform(
                    -_scrollOffset, 0));
            }
            else // 纵向滚动
            {
                dc.PushTransform(new System.Windows.Media.TranslateTransform(
                    0, -_scrollOffset));
            }

            // 绘制文本
            int fontWidth = Attr.Extends.Font_Hor;
            int fontHeight = Attr.Extends.Font_Ver;
            double charSpacing = Attr.Extends.HOR_Dis;
            double lineSpacing = Attr.Extends.VER_Dis;

            // 滚动文本可能包含多行
            string[] lines = _currentText.Split('\n');
            
            // 直接从绘制区域的顶部开始绘制第一行
            double startY = 0;
            
            // Rows start at the top and advance by Font_Ver plus VER_Dis, the same pitch
            // CalculateTextSize uses, so the measured height matches what is drawn.
            double y = startY;

            // 处理每一行
            foreach (string line in lines)
            {
                if (string.IsNullOrEmpty(line))
                {
                    // 空行，跳过高度
                    y += fontHeight + lineSpacing;
                    continue;
                }

                // 绘制当前行
                double x = 0;
                
                // 绘制每个字符
                foreach (char c in line)
                {
                    // Characters missing from the glyph dictionary are skipped entirely. Each
                    // glyph is drawn at its bitmap's own pixel size rather than stretched to
                    // Font_Hor.
                    if (baseBitmaps.ContainsKey(c))
                    {
                        BitmapSource characterImg = baseBitmaps[c];
                        if (characterImg != null)
                        {
                            // 根据指定的颜色重新渲染字符
                            BitmapSource coloredBitmap = ColorizeBitmap(characterImg, textColor);
                            if (coloredBitmap != null)
                            {
                                dc.DrawImage(coloredBitmap, new Rect(
                                    x, y, coloredBitmap.PixelWidth, coloredBitmap.PixelHeight));
                            }
                            
                            // 优先使用着色后图像的宽度，否则使用字体宽度加字符间距
                            x += coloredBitmap?.PixelWidth ?? fontWidth + charSpacing;
                        }
                    }
                }
                
                // 下移到下一行，加上行间距
                y += fontHeight + lineSpacing;
            }

            // 恢复转换和裁剪
            dc.Pop();
            // The two Pops remove the transform and then the clip, in reverse order of pushing, so
            // later drawing such as the mask is neither shifted nor clipped.
            dc.Pop();
        }

        /// <summary>
        /// 绘制滚动的静态文本 (Type 20)
        /// </summary>
        private void DrawScrollText(DrawingContext dc)
        {
            // 根据是否启用实时预览选择合适的绘制方式
            if (GlobalParameters.GetIntParam(GlobalParamType.PreviewInRealtime) == (int)RunMode.RUN)
            {
                // 启用实时预览时，使用完整的滚动绘制逻辑
                DrawScrollingText(dc);
            }
            else
            {
                // 如果不实时预览，使用静态文本绘制
                DrawBasicText0(dc);
            }
        }


        /// <summary>
        /// 获取等比例缩放后的尺寸
        /// </summary>
        private System.Windows.Size GetScaledSize(int originalWidth, int originalHeight, int maxWidth, int maxHeight)
        {
            // 计算缩放比例
            double scaleX = (double)maxWidth / originalWidth;
            double scaleY = (double)maxHeight / originalHeight;
            
            // 选择较小的缩放比例以确保等比例缩放
            double scale = Math.Min(scaleX, scaleY);
            
            // 计算缩放后的尺寸
            return new System.Windows.Size((int)(originalWidth * scale), (int)(originalHeight * scale));
        }


        /// <summary>
        /// 绘制不滚动的静态文本 (Type 17)
        /// </summary>
        private void DrawBasicText(DrawingContext dc)
        {
            if (string.IsNullOrEmpty(this._currentText))
                return;
            string text = this._currentText;
            // Len_Text is applied again here, so the wrap limits below can rely on at most
            // Len_Text characters.
            if (text.Length > Attr.Extends.Len_Text)
            {
                text = text.Substring(0, Attr.Extends.Len_Text);
            }

            // 确保字体文件存在
            string fontFilePath = IconLibrary.GetFontFilePathById(Attr.Extends.Font1_ID);
            if (string.IsNullOrEmpty(fontFilePath) || !File.Exists(fontFilePath))
                return;

            // 获取字符渲染图像源，传递字体大小参数
            var baseBitmaps = FontLibraryReader.GetCharacterBitmaps(text, fontFilePath, 
                Attr.Extends.Font_Hor, Attr.Extends.Font_Ver);
            if (baseBitmaps == null || baseBitmaps.Count == 0)
                return;

            // 获取文字颜色
            int color888 = Utility.Rgb565To888(Attr.Extends.Color & 0xFFFFFF);
            System.Windows.Media.Color textColor = System.Windows.Media.Color.FromRgb(
                (byte)((color888 >> 16) & 0xFF),
                (byte)((color888 >> 8) & 0xFF),
                (byte)(color888 & 0xFF)
            );

            // 使用Font_Hor和Font_Ver作为实际目标渲染尺寸
            int fontWidth = Attr.Extends.Font_Hor;
            int fontHeight = Attr.Extends.Font_Ver;

            // 将文本按换行符分割成行
            string[] lines = text.Split('\n');
            // The same wrapping rule runs twice. The first pass only totals the height so
            // ALN2_Mode 1 can centre the text vertically, and the second pass draws. Both passes
            // must break rows at the same places, or the centring no longer matches the drawn
            // text.
            double totalHeight = 0;
            int totalLines = 0;

            // 遍历所有行计算总高度
            foreach (string line in lines)
            {
                if (string.IsNullOrEmpty(line))
                {
                    // 空行也占用高度
                    totalHeight += fontHeight;
                    continue;
                }

                int currentCharIndex = 0;
                int lineCount = 0;

                // 计算当前行需要多少行
                while (currentCharIndex < line.Length)
                {
                    double currentLineWidthTemp = 0;
                    int charsInCurrentLine = 0;

                    // 计算当前行可以放多少个字符
                    for (int i = currentCharIndex; i < line.Length; i++)
                    {
                        // Greedy wrap: the first character of a row costs Font_Hor and each
                        // further one Font_Hor plus HOR_Dis. A character that would pass
                        // Geometry.Width starts a new row. Example: with width 100, Font_Hor 16
                        // and HOR_Dis 4 the costs run 16, 36, 56, 76, 96; a sixth character would
                        // reach 116, so rows hold 5 characters.
                        double scaledWidth = fontWidth + (i > currentCharIndex ? Attr.Extends.HOR_Dis : 0);

                        // 检查是否需要换行 - 只有当字符数至少为1且放不下时才强制换行
                        if (currentLineWidthTemp + scaledWidth > Geometry.Width && charsInCurrentLine > 0)
                        {
                            // The charsInCurrentLine > 0 guard always accepts the first character.
                            // A glyph wider than the box therefore still gets a row, and
                            // currentCharIndex always advances.
                            break;
                        }

                        currentLineWidthTemp += scaledWidth;
                        charsInCurrentLine++;

                        // 检查是否达到最大字符数
                        if (charsInCurrentLine >= line.Length - currentCharIndex ||
                            charsInCurrentLine >= Attr.Extends.Len_Text - currentCharIndex)
                        {
                            // A row also ends at the end of the source line, or once it would
                            // reach Len_Text counted from currentCharIndex. Both limits use
                            // indexes within this source line.
                            break;
                        }
                    }

                    // 如果没有找到任何字符，至少添加一个
                    if (charsInCurrentLine == 0)
                    {
                        charsInCurrentLine = 1;
                    }

                    // 更新当前字符索引
                    currentCharIndex += charsInCurrentLine;

                    // 计算行高
                    double currentLineHeight = fontHeight;
                    // Rows after the first within one source line add VER_Dis, while a new source
                    // line starts without it. Three wrapped rows at Font_Ver 24 and VER_Dis 4
                    // total 24 + 28 + 28 = 80.
                    if (lineCount > 0)
                    {
                        currentLineHeight += Attr.Extends.VER_Dis;
                    }

                    totalHeight += currentLineHeight;
                    lineCount++;
                }

                totalLines++;
            }

            // 计算垂直对齐起始位置
            double startY = 0;
            // Only ALN2_Mode 1 centres vertically: a box 100 high with text 80 high gives startY
            // 10. Text taller than the box gives a negative startY, so its first rows begin above
            // the top edge.
            if (Attr.Extends.ALN2_Mode == 1 && totalHeight > 0)
            {
                startY =
                    (Geometry.Height - totalHeight) / 2;
            }

            double y = startY;

            // 绘制每一行
            foreach (string line in lines)
            {
                // An empty source line moves down by Font_Ver only, without VER_Dis, exactly as in
                // the measuring pass.
                if (string.IsNullOrEmpty(line))
                {
                    y += fontHeight;
                    continue;
                }

                // Drawing of a source line stops once the next row would start below
                // Geometry.Height minus Font_Ver and VER_Dis. Later non-empty source lines then
                // stop at the same check at once, while empty ones only move y.
                int currentCharIndex = 0;
                int lineCount = 0;

                // 绘制当前行的所有字符，可能需要分多行
                while (currentCharIndex < line.Length)
                {
                    // 检查是否超出视图边界
                    if (y > Geometry.Height - fontHeight - Attr.Extends.VER_Dis)
                        break;

                    // 计算当前行可以放多少个字符
                    double currentLineWidth = 0;
                    int charsInCurrentLine = 0;

                    // The same wrap rule as the measuring pass, so row breaks and the total height
                    // agree.
                    for (int i = currentCharIndex; i < line.Length; i++)
                    {
                        // 使用固定字符宽度
                        double charWidth = fontWidth + (i > currentCharIndex ? Attr.Extends.HOR_Dis : 0);

                        // 只有当字符数至少为1时才检查换行
                        if (currentLineWidth + charWidth > Geometry.Width && charsInCurrentLine > 0)
                        {
                            break;
                        }

                        currentLineWidth += charWidth;
                        charsInCurrentLine++;

                        // 检查是否达到最大字符数
                        if (charsInCurrentLine >= line.Length - currentCharIndex ||
                            charsInCurrentLine >= Attr.Extends.Len_Text - currentCharIndex)
                        {
                            break;
                        }
                    }

                    // 如果没有找到任何字符，至少添加一个
                    if (charsInCurrentLine == 0)
                    {
                        charsInCurrentLine = 1;
                    }

                    string currentLine = line.Substring(currentCharIndex, charsInCurrentLine);
                    currentCharIndex += charsInCurrentLine;

                    // 非首段时加上行间距
                    if (lineCount > 0)
                    {
                        y += Attr.Extends.VER_Dis;
                    }

                    // 计算当前段的宽度用于对齐
                    double currentVisualLineWidth = 0;
                    foreach (char c in currentLine)
                    {
                        // The alignment width counts HOR_Dis after every character, including the
                        // last, so it is one HOR_Dis wider than the wrap width. Five characters at
                        // 16 plus 4 measure 100 here, where wrapping counted 96.
                        currentVisualLineWidth += fontWidth + Attr.Extends.HOR_Dis;
                    }

                    // 计算水平对齐起始位置
                    double startX = 0;
                    // ALN1_Mode 1 right-aligns, 2 and 3 centre, and any other value starts at x =
                    // 0. Math.Max keeps a row wider than the box from starting left of it.
                    if (Attr.Extends.ALN1_Mode == 1)
                    {
                        // 右对齐
                        startX = Math.Max(0, Geometry.Width - currentVisualLineWidth);
                    }
                    else if (Attr.Extends.ALN1_Mode == 2 || Attr.Extends.ALN1_Mode == 3)
                    {
                        // 居中对齐
                        startX = Math.Max(0, (Geometry.Width - currentVisualLineWidth) / 2);
                    }

                    double x = startX;

                    foreach (char c in currentLine)
                    {
                        // A character with no glyph draws nothing and does not advance x, so the
                        // rest of the row closes up.
                        if (baseBitmaps.ContainsKey(c) && baseBitmaps[c] != null)
                        {
                            // 根据指定的颜色重新渲染字符
                            BitmapSource coloredBitmap = ColorizeBitmap(baseBitmaps[c], textColor);

                            if (coloredBitmap != null)
                            {
                                // Each glyph is stretched into a Font_Hor by Font_Ver cell,
                                // whatever its bitmap size.
                                dc.DrawImage(coloredBitmap,
                                    new Rect(x, y, fontWidth, fontHeight));
                            }

                            // 增加字符间距
                            x += fontWidth + Attr.Extends.HOR_Dis;
                        }
                    }

                    // 移动到下一行
                    y += fontHeight;
                    lineCount++;
                }
            }
        }

        /// <summary>
        /// 彩色化位图
        /// </summary>
        /// <param name="source">原始位图</param>
        /// <param name="targetColor">目标颜色</param>
        /// <returns>彩色化后的位图</returns>
        private BitmapSource ColorizeBitmap(BitmapSource source, System.Windows.Media.Color targetColor)
        {
            // Recolors a glyph. Pixels whose luminance exceeds 10 take the target RGB and keep
            // their alpha; all others become fully transparent, so the source colors decide only
            // the shape. Any exception returns null.
            try
            {
                // 转换为Pbgra32格式，支持透明度和颜色修改
                FormatConvertedBitmap convertedBitmap = new FormatConvertedBitmap(
                    source, PixelFormats.Pbgra32, null, 0);

                // 获取位图尺寸
                int width = convertedBitmap.PixelWidth;
                int height = convertedBitmap.PixelHeight;
                // Pbgra32 uses 4 bytes per pixel, so a row is width × 4 bytes with no padding; a
                // glyph 16 pixels wide has 64-byte rows.
                int stride = width * 4; // 每像素4字节

                // 读取原始像素
                byte[] pixels = new byte[height * stride];
                convertedBitmap.CopyPixels(pixels, stride, 0);

                // 修改像素颜色
                for (int i = 0; i < pixels.Length; i += 4)
                {
                    // 读取原始像素的A, R, G, B值
                    byte blue = pixels[i];
                    // Luminance uses the weights 0.299, 0.587 and 0.114. A pixel with red 20 and
                    // no green or blue gives 5.98 and turns transparent, while white gives 255 and
                    // takes the target color.
                    byte green = pixels[i + 1];
                    byte red = pixels[i + 2];
                    byte alpha = pixels[i + 3];

                    // 计算像素的亮度（0-255）
                    double brightness = 0.299 * red + 0.587 * green + 0.114 * blue;

                    // 只有当原始像素有一定亮度时才设置为目标颜色
                    if (brightness > 10)
                    {
                        // 设置为目标颜色，但保持原始alpha值
                        pixels[i] = targetColor.B;     // Blue
                        pixels[i + 1] = targetColor.G; // Green
                        pixels[i + 2] = targetColor.R; // Red
                        // 不修改alpha值，保持原始形状和透明度
                    }
                    else
                    {
                        // 设置为透明
                        pixels[i] = 0;     // Blue
                        pixels[i + 1] = 0; // Green
                        pixels[i + 2] = 0; // Red
                        pixels[i + 3] = 0; // Alpha
                    }
                }

                // 创建新的位图
                BitmapSource coloredBitmap = BitmapSource.Create(
                    width, height, 96, 96, PixelFormats.Pbgra32, null, pixels, stride);

                // Freezing makes the bitmap immutable, which WPF requires before an object can be
                // used from another thread, and it spares DrawImage from tracking changes.
                coloredBitmap.Freeze();
                return coloredBitmap;
            }
            catch (Exception)
            {
                // 如果发生错误，返回null
                return null;
            }
        }

        /// <summary>
        /// 将字符位图保存到桌面以便调试
        /// </summary>
        /// <param name="characterBitmaps">字符位图字典</param>
        private void SaveBitmapsToDesktop(Dictionary<char, BitmapSource> characterBitmaps)
        {
            try
            {
                // 创建保存目录
                string desktopPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "FontDebug");
                if (!Directory.Exists(desktopPath))
                {
                    Directory.CreateDirectory(desktopPath);
                }

                foreach (var kvp in characterBitmaps)
                {
                    char character = kvp.Key;
                    BitmapSource bitmap = kvp.Value;

                    if (bitmap != null)
                    {
                        string fileName = $"char_{(int)character}_{character}.png";
                        string filePath = Path.Combine(desktopPath, fileName);

                        using (var fileStream = new FileStream(filePath, FileMode.Create))
                        {
                            System.Windows.Media.Imaging.PngBitmapEncoder encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                            encoder.Frames.Add(BitmapFrame.Create(bitmap));
                            encoder.Save(fileStream);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 绘制字符取模显示的文本 (Type 22)
        /// </summary>
        private void DrawGrayscaleText(DrawingContext dc)
        {
            // Handles every Text_Type other than 0 in RUN mode. It wraps using cell sizes scaled
            // by Sc_Ratio, draws each glyph at its bitmap's own pixel size, and always starts at
            // the top. Horizontal alignment follows ALN0_Mode rather than ALN1_Mode.
            if (string.IsNullOrEmpty(this._currentText))
                return;
            string text = this._currentText;
            if (text.Length > Attr.Extends.Len_Text)
            {
                text = text.Substring(0, Attr.Extends.Len_Text);
            }

            // 确保字体文件存在
            string fontFilePath = IconLibrary.GetFontFilePathById(Attr.Extends.Font1_ID);
            if (string.IsNullOrEmpty(fontFilePath) || !File.Exists(fontFilePath))
                return;

            // 解析字体文件名
            string fontName = Path.GetFileNameWithoutExtension(fontFilePath);
            string[] parts = fontName.Split('_');

            // 使用Font_Hor和Font_Ver作为实际目标渲染尺寸
            int fontWidth = Attr.Extends.Font_Hor;
            int fontHeight = Attr.Extends.Font_Ver;

            // 获取字符渲染图像源 - 传递字体大小参数
            var characterBitmaps = FontLibraryReader.GetCharacterBitmaps(text, fontFilePath,
                (ushort)fontWidth, (ushort)fontHeight);

            if (characterBitmaps == null || characterBitmaps.Count == 0)
                return;

            // 获取文字颜色
            int color888 = Utility.Rgb565To888(Attr.Extends.Color & 0xFFFFFF);
            System.Windows.Media.Color textColor = System.Windows.Media.Color.FromRgb(
                (byte)((color888 >> 16) & 0xFF),
                (byte)((color888 >> 8) & 0xFF),
                (byte)(color888 & 0xFF)
            );

            // 基字符尺寸
            double baseCharWidth = fontWidth;
            double baseLineHeight = fontHeight;

            // 获取缩放比例
            double scaleFactor = Attr.Extends.Sc_Ratio / 100.0;

            // 应用缩放比例到字符尺寸
            double charWidth = baseCharWidth * scaleFactor;
            // Sc_Ratio is a percentage: 150 turns a 16 by 24 cell into 24 by 36. The wrapping and
            // the row pitch below use these scaled sizes.
            double lineHeight = baseLineHeight * scaleFactor;

            // 将文本按换行符分割成行
            string[] lines = text.Split('\n');

            // 计算总高度
            double totalHeight = 0;
            int totalLines = 0;

            // 遍历所有行计算总高度
            foreach (string line in lines)
            {
                if (string.IsNullOrEmpty(line))
                {
                    totalHeight += lineHeight;
                    continue;
                }

                int currentCharIndex = 0;
                int lineCount = 0;

                // 计算当前行需要多少行
                while (currentCharIndex < line.Length)
                {
                    double currentLineWidth = 0;
                    int charsInCurrentLine = 0;

                    // 计算当前行可以放多少个字符
                    for (int i = currentCharIndex; i < line.Length; i++)
                    {
                        // The same greedy wrap as DrawBasicText, with the scaled width. At
                        // Sc_Ratio 150, Font_Hor 16, HOR_Dis 2 and width 100 the costs run 24, 50,
                        // 76, 102, so rows hold 3 characters.
                        double nextCharWidth = charWidth + (i > currentCharIndex ? Attr.Extends.HOR_Dis : 0);
                        if (currentLineWidth + nextCharWidth > Geometry.Width && charsInCurrentLine > 0)
                        {
                            break;
                        }

                        currentLineWidth += nextCharWidth;
                        charsInCurrentLine++;

                        if (charsInCurrentLine >= line.Length - currentCharIndex ||
                            charsInCurrentLine >= Attr.Extends.Len_Text - currentCharIndex)
                        {
                            break;
                        }
                    }

                    // 如果没有找到任何字符，至少添加一个
                    if (charsInCurrentLine == 0)
                    {
                        charsInCurrentLine = 1;
                    }

                    // 更新当前字符索引
                    currentCharIndex += charsInCurrentLine;

                    // 计算行高
                    double currentLineHeight = lineHeight;
                    if (lineCount > 0)
                    {
                        currentLineHeight += Attr.Extends.VER_Dis;
                    }

                    totalHeight += currentLineHeight;
                    lineCount++;
                }

                totalLines++;
            }

            // 起始位置
            double startY = 0;

            // 计算初始垂直位置
            double y = startY;

            // 绘制每一行
            foreach (string line in lines)
            {
                if (string.IsNullOrEmpty(line))
                {
                    y += lineHeight;
                    continue;
                }

                // Rows stop once y would pass Geometry.Height minus the scaled line height and
                // VER_Dis.
                int currentCharIndex = 0;
                int lineCount = 0;

                // 处理很长的文本行，分割成适合显示宽度的多行
                while (currentCharIndex < line.Length)
                {
                    // 检查是否超出视图边界
                    if (y > Geometry.Height - lineHeight - Attr.Extends.VER_Dis)
                        break;

                    // 计算当前行能够放多少个字符
                    double currentLineWidth = 0;
                    int charsInCurrentLine = 0;

                    for (int i = currentCharIndex; i < line.Length; i++)
                    {
                        double nextCharWidth = charWidth + (i > currentCharIndex ? Attr.Extends.HOR_Dis : 0);
                        if (currentLineWidth + nextCharWidth > Geometry.Width && charsInCurrentLine > 0)
                        {
                            break;
                        }

                        currentLineWidth += nextCharWidth;
                        charsInCurrentLine++;

                        if (charsInCurrentLine >= line.Length - currentCharIndex ||
                            charsInCurrentLine >= Attr.Extends.Len_Text - currentCharIndex)
                        {
                            break;
                        }
                    }

                    // 如果没有找到任何字符，至少添加一个
                    if (charsInCurrentLine == 0)
                    {
                        charsInCurrentLine = 1;
                    }

                    string currentLine = line.Substring(currentCharIndex, charsInCurrentLine);
                    currentCharIndex += charsInCurrentLine;

                    // 非首段时加上行间距
                    if (lineCount > 0)
                    {
                        y += Attr.Extends.VER_Dis;
                    }

                    // 计算当前行的宽度用于对齐
                    double currentVisualLineWidth = 0;
                    foreach (char c in currentLine)
                    {
                        currentVisualLineWidth += charWidth + Attr.Extends.HOR_Dis;
                    }

                    // 计算水平对齐起始位置
                    double startX = 0;
                    // ALN0_Mode 1 right-aligns and 2 centres; here 3 falls through to x = 0,
                    // unlike ALN1_Mode in DrawBasicText.
                    if (Attr.Extends.ALN0_Mode == 1)
                    {
                        // 右对齐
                        startX = Math.Max(0, Geometry.Width - currentVisualLineWidth);
                    }
                    else if (Attr.Extends.ALN0_Mode == 2)
                    {
                        // 居中对齐
                        startX = Math.Max(0, (Geometry.Width - currentVisualLineWidth) / 2);
                    }

                    double x = startX;

                    foreach (char c in currentLine)
                    {
                        // 从字典中获取字符位图
                        BitmapSource characterImg = null;
                        // Characters absent from the dictionary leave characterImg null and are
                        // skipped without moving x.
                        if (characterBitmaps.ContainsKey(c))
                        {
                            characterImg = characterBitmaps[c];
                        }

                        // 正常绘制字符
                        if (characterImg != null)
                        {
                            // 使用字符专属图像，应用指定颜色
                            BitmapSource coloredImg = ColorizeBitmap(characterImg, textColor);

                            // Glyphs are drawn at their pixel size, and x moves by that width plus
                            // HOR_Dis. Drawn spacing therefore follows the bitmaps, while row
                            // breaks follow the scaled cell width.
                            if (coloredImg != null)
                            {
                                // 绘制图像字符
                                dc.DrawImage(coloredImg,
                                    new Rect(x, y, coloredImg.PixelWidth, coloredImg.PixelHeight));
                            }

                            // 更新X位置，严格遵循字体间距要求
                            x += coloredImg.PixelWidth + Attr.Extends.HOR_Dis;
                        }
                    }

                    // 移动到下一行
                    y += lineHeight;
                    lineCount++;
                }
            }
        }

        /// <summary>
        /// 绘制不滚动的静态文本 (Type 17) - 使用字体文件进行字符绘制（预览模式）
        /// </summary>
        private void DrawBasicText0(DrawingContext dc)
        {
            // Draws non-scrolling text outside RUN mode, and scrolling text too, since
            // DrawScrollText routes here. Instead of fixed bitmap cells it measures each character
            // with GetTextSize and draws it with DrawText at size Font_Hor.
            if (string.IsNullOrEmpty(_currentText))
                return;            

            // 获取BGRAColor并转换为888格式
            int color888 = Utility.Rgb565To888(Attr.Extends.Color & 0xFFFFFF);
            string text0 = this._currentText;
            if (text0.Length > Attr.Extends.Len_Text)
            {
                text0 = text0.Substring(0, Attr.Extends.Len_Text);
            }
            // 获取字体信息
            int fontSize = Attr.Extends.Font_Hor;
            // 确保字体大小合理
            if (fontSize < 4) fontSize = 4;
            System.Windows.FlowDirection flowDirection = FlowDirection.LeftToRight;

            // 计算实际字符高度
            int baseCharHeight = 0;
            // Font_Hor is used as the font size, raised to at least 4. The row height is the
            // taller of the two sample characters measured here, so mixed text gets a uniform
            // pitch; if both measure 0, the font size itself is used.
            GetTextSize("中", fontSize, out _, out baseCharHeight);
            GetTextSize("A", fontSize, out _, out int charHeight);
            if (charHeight > baseCharHeight) baseCharHeight = charHeight;

            // 使用实际计算的文本高度作为行高参考
            if (baseCharHeight == 0)
                baseCharHeight = fontSize;

            // 重新计算总高度以实现垂直居中
            string[] lines = text0.Split('\n');
            double totalHeight = 0;
            int totalLines = 0;

            foreach (string line in lines)
            {
                if (string.IsNullOrEmpty(line))
                {
                    totalHeight += baseCharHeight;
                    continue;
                }

                int currentCharIndex = 0;
                int lineCount = 0;

                while (currentCharIndex < line.Length)
                {
                    double currentLineWidth = 0;
                    int charsInCurrentLine = 0;

                    for (int i = currentCharIndex; i < line.Length; i++)
                    {
                        char c = line[i];
                        // Wrapping uses each character's measured width, so narrow characters pack
                        // more per row than in the fixed-cell bitmap paths. The first character of
                        // a row still adds no HOR_Dis.
                        GetTextSize(c.ToString(), fontSize, out int charWidth, out _);

                        double nextCharWidth = charWidth + (i > currentCharIndex ? Attr.Extends.HOR_Dis : 0);
                        if (currentLineWidth + nextCharWidth > Geometry.Width && charsInCurrentLine > 0)
                        {
                            break;
                        }

                        currentLineWidth += nextCharWidth;
                        charsInCurrentLine++;

                        if (charsInCurrentLine >= line.Length - currentCharIndex ||
                            charsInCurrentLine >= Attr.Extends.Len_Text - currentCharIndex)
                        {
                            break;
                        }
                    }

                    if (charsInCurrentLine == 0)
                    {
                        charsInCurrentLine = 1;
                    }

                    currentCharIndex += charsInCurrentLine;

                    double currentLineHeight = baseCharHeight;
                    if (lineCount > 0)
                    {
                        currentLineHeight += Attr.Extends.VER_Dis;
                    }

                    totalHeight += currentLineHeight;
                    lineCount++;
                }

                totalLines++;
            }

            // 计算垂直对齐起始位置
            double startY = 0;
            // The same rule as DrawBasicText: ALN2_Mode 1 centres using the height totalled above,
            // and text taller than the box starts above it.
            if (Attr.Extends.ALN2_Mode == 1 && totalHeight > 0) // 垂直居中
            {
                startY = (Geometry.Height - totalHeight) / 2;
            }

            double y = startY;

            foreach (string line in lines)
            {
                if (string.IsNullOrEmpty(line))
                {
                    y += baseCharHeight;
                    continue;
                }

                // 逐行绘制并应用换行
                int currentCharIndex = 0;
                // Rows stop once y would pass Geometry.Height minus baseCharHeight and VER_Dis, as
                // in DrawBasicText.
                int lineCount = 0;

                // 处理很长的文本行，分割成适合显示宽度的多行
                while (currentCharIndex < line.Length)
                {
                    // 检查是否超出视图边界
                    if (y > Geometry.Height - baseCharHeight - Attr.Extends.VER_Dis)
                        break;

                    // 计算当前行能够放多少个字符
                    double currentLineWidth = 0;
                    int charsInCurrentLine = 0;

                    for (int i = currentCharIndex; i < line.Length; i++)
                    {
                        char c = line[i];
                        GetTextSize(c.ToString(), fontSize, out int charWidth, out _);

                        double nextCharWidth = charWidth + (i > currentCharIndex ? Attr.Extends.HOR_Dis : 0);
                        if (currentLineWidth + nextCharWidth > Geometry.Width && charsInCurrentLine > 0)
                        {
                            break;
                        }

                        currentLineWidth += nextCharWidth;
                        charsInCurrentLine++;

                        if (charsInCurrentLine >= line.Length - currentCharIndex ||
                            charsInCurrentLine >= Attr.Extends.Len_Text - currentCharIndex)
                        {
                            break;
                        }
                    }

                    // 如果没有找到任何字符，至少添加一个
                    if (charsInCurrentLine == 0)
                    {
                        charsInCurrentLine = 1;
                    }

                    string currentLine = line.Substring(currentCharIndex, charsInCurrentLine);
                    currentCharIndex += charsInCurrentLine;

                    // 非首段时加上行间距
                    if (lineCount > 0)
                    {
                        y += Attr.Extends.VER_Dis;
                    }

                    // 计算当前段的宽度用于对齐
                    double currentVisualLineWidth = 0;
                    for (int i = 0; i < currentLine.Length; i++)
                    {
                        string currentChar = currentLine.Substring(i, 1);
                        GetTextSize(currentChar, fontSize, out int currentCharWidth, out int currentCharHeight);
                        // As in DrawBasicText, the alignment width adds HOR_Dis after every
                        // character, including the last.
                        currentVisualLineWidth += currentCharWidth + Attr.Extends.HOR_Dis;
                    }

                    // 计算水平对齐起始位置
                    double startX = 0;
                    if (Attr.Extends.ALN1_Mode == 1) // 右对齐
                    {
                        startX = Math.Max(0, Geometry.Width - currentVisualLineWidth);
                    }
                    else if (Attr.Extends.ALN1_Mode == 2 || Attr.Extends.ALN1_Mode == 3) // 居中
                    {
                        startX = Math.Max(0, (Geometry.Width - currentVisualLineWidth) / 2);
                    }

                    double x = startX;

                    // 逐个绘制当前行的字符
                    for (int i = 0; i < currentLine.Length; i++)
                    {
                        string singleChar = currentLine.Substring(i, 1);
                        GetTextSize(singleChar, fontSize, out int charWidth, out int singleCharHeight);
                        // Each character is drawn on its own at the current x, so HOR_Dis can be
                        // placed between characters. x then moves by the measured width plus
                        // HOR_Dis.
                        DrawText(dc, new Point(x, y), color888, singleChar, fontSize, flowDirection, Attr.Extends.Font1_ID);

                        x += charWidth + Attr.Extends.HOR_Dis;
                    }

                    // 移动到下一行
                    if (currentLine.Length > 0)
                    {
                        // The row pitch is the larger of the first character's height and
                        // baseCharHeight, so a row is never shorter than the sample height.
                        GetTextSize(currentLine[0].ToString(), fontSize, out _, out int standardCharHeight);
                        y += Math.Max(standardCharHeight, baseCharHeight);
                    }
                    else
                    {
                        y += baseCharHeight;
                    }
                    lineCount++;
                }
            }
        }

        /// <summary>
        /// 绘制字符取模显示的文本 (Type 22) - 字体缩小版本（预览模式）
        /// </summary>
        private void DrawGrayscaleText0(DrawingContext dc)
        {
            // Draws a non-zero Text_Type outside RUN mode. Text is laid out at a fixed base size
            // of 16 times Sc_Ratio, and each row is drawn under a ScaleTransform, so the glyphs
            // are enlarged or shrunk rather than rendered at another size.
            if (string.IsNullOrEmpty(_currentText))
                return;

            // 获取BGRAColor并转换为888格式
            int color888 = Utility.Rgb565To888(Attr.Extends.Color & 0xFFFFFF);

            string text0 = this._currentText;
            if (text0.Length > Attr.Extends.Len_Text)
            {
                text0 = text0.Substring(0, Attr.Extends.Len_Text);
            }
            // 字符取模(模式22)使用固定字号
            int fontSize = 16;
            // 获取缩放比例
            double scaleFactor = Attr.Extends.Sc_Ratio / 100.0;

            // 计算实际字符高度
            GetTextSize("中", fontSize, out _, out int baseCharHeight);
            // The same sample-character row height as DrawBasicText0, but measured at size 16 and
            // multiplied by the scale wherever it is used.
            GetTextSize("A", fontSize, out _, out int charHeight);
            if (charHeight > baseCharHeight) baseCharHeight = charHeight;

            // 使用实际计算的文本高度作为行高参考
            if (baseCharHeight == 0)
                baseCharHeight = fontSize;

            // 计算总高度
            string[] lines = text0.Split('\n');
            double totalHeight = 0;
            int totalLines = 0;

            // 遍历所有行计算总高度
            foreach (string line in lines)
            {
                if (string.IsNullOrEmpty(line))
                {
                    totalHeight += baseCharHeight * scaleFactor;
                    continue;
                }

                int currentCharIndex = 0;
                int lineCount = 0;

                // 计算当前行需要多少行
                while (currentCharIndex < line.Length)
                {
                    double currentLineWidth = 0;
                    int charsInCurrentLine = 0;

                    // 计算当前行可以放多少个字符
                    for (int i = currentCharIndex; i < line.Length; i++)
                    {
                        char c = line[i];
                        // 获取字符实际尺寸 - 使用基础字体尺寸
                        GetTextSize(c.ToString(), fontSize, out int charWidth, out _);

                        // 应用缩放比例
                        double scaledCharWidth = charWidth * scaleFactor;

                        // Widths are measured at size 16 and then scaled, while HOR_Dis is added
                        // unscaled, so spacing stays in output pixels. A character 10 wide at
                        // Sc_Ratio 200 costs 20, plus HOR_Dis for every character after the first.
                        double nextCharWidth = scaledCharWidth + (i > currentCharIndex ? Attr.Extends.HOR_Dis : 0);
                        if (currentLineWidth + nextCharWidth > Geometry.Width && charsInCurrentLine > 0)
                        {
                            break;
                        }

                        currentLineWidth += nextCharWidth;
                        charsInCurrentLine++;

                        if (charsInCurrentLine >= line.Length - currentCharIndex ||
                            charsInCurrentLine >= Attr.Extends.Len_Text - currentCharIndex)
                        {
                            break;
                        }
                    }

                    // 如果没有找到任何字符，至少添加一个
                    if (charsInCurrentLine == 0)
                    {
                        charsInCurrentLine = 1;
                    }

                    // 更新当前字符索引
                    currentCharIndex += charsInCurrentLine;

                    // 计算行高 - 应用缩放比例
                    double currentLineHeight = baseCharHeight * scaleFactor;
                    if (lineCount > 0)
                    {
                        currentLineHeight += Attr.Extends.VER_Dis;
                    }

                    totalHeight += currentLineHeight;
                    lineCount++;
                }

                totalLines++;
            }

            // 起始位置
            double startY = 0;

            double y = startY;

            // 将文本按换行符分割成行
            foreach (string line in lines)
            {
                if (string.IsNullOrEmpty(line))
                {
                    y += baseCharHeight * scaleFactor;
                    continue;
                }

                // 逐行绘制并应用换行
                int currentCharIndex = 0;
                // Rows stop once y would pass Geometry.Height minus the scaled base height and
                // VER_Dis.
                int lineCount = 0;

                // 处理很长的文本行，分割成适合显示宽度的多行
                while (currentCharIndex < line.Length)
                {
                    // 检查是否超出视图边界
                    if (y > Geometry.Height - baseCharHeight * scaleFactor - Attr.Extends.VER_Dis)
                        break;

                    // 计算当前行能够放多少个字符
                    double currentLineWidth = 0;
                    int charsInCurrentLine = 0;

                    for (int i = currentCharIndex; i < line.Length; i++)
                    {
                        char c = line[i];
                        // 获取字符实际尺寸 - 使用基础字体尺寸
                        GetTextSize(c.ToString(), fontSize, out int charWidth, out _);

                        // 应用缩放比例
                        double scaledCharWidth = charWidth * scaleFactor;

                        double nextCharWidth = scaledCharWidth + (i > currentCharIndex ? Attr.Extends.HOR_Dis : 0);
                        if (currentLineWidth + nextCharWidth > Geometry.Width && charsInCurrentLine > 0)
                        {
                            break;
                        }

                        currentLineWidth += nextCharWidth;
                        charsInCurrentLine++;

                        if (charsInCurrentLine >= line.Length - currentCharIndex ||
                            charsInCurrentLine >= Attr.Extends.Len_Text - currentCharIndex)
                        {
                            break;
                        }
                    }

                    // 如果没有找到任何字符，至少添加一个
                    if (charsInCurrentLine == 0)
                    {
                        charsInCurrentLine = 1;
                    }

                    string currentLine = line.Substring(currentCharIndex, charsInCurrentLine);
                    currentCharIndex += charsInCurrentLine;

                    // 非首段时加上行间距
                    if (lineCount > 0)
                    {
                        y += Attr.Extends.VER_Dis;
                    }

                    // 计算当前行的尺寸用于对齐
                    double currentVisualLineWidth = 0;
                    for (int i = 0; i < currentLine.Length; i++)
                    {
                        string currentChar = currentLine.Substring(i, 1);
                        // 获取字符实际尺寸 - 使用基础字体尺寸
                        GetTextSize(currentChar, fontSize, out int currentCharWidth, out _);

                        // 应用缩放比例
                        currentVisualLineWidth += currentCharWidth * scaleFactor;
                        currentVisualLineWidth += Attr.Extends.HOR_Dis;
                    }

                    // 计算水平对齐起始位置
                    double startX = 0;
                    // The same ALN0_Mode mapping as DrawGrayscaleText: 1 right-aligns, 2 centres,
                    // and any other value starts at 0.
                    if (Attr.Extends.ALN0_Mode == 1) // 右对齐
                    {
                        startX = Math.Max(0, Geometry.Width - currentVisualLineWidth);
                    }
                    else if (Attr.Extends.ALN0_Mode == 2) // 居中
                    {
                        startX = Math.Max(0, (Geometry.Width - currentVisualLineWidth) / 2);
                    }

                    // 应用缩放变换
                    dc.PushTransform(new System.Windows.Media.ScaleTransform(scaleFactor, scaleFactor));

                    // 调整绘制位置以补偿缩放
                    double drawX = startX / scaleFactor;
                    // The transform multiplies every coordinate by scaleFactor, so positions are
                    // divided by it first. At Sc_Ratio 200 a start of (40, 30) is drawn at (20,
                    // 15) and lands back at (40, 30).
                    double drawY = y / scaleFactor;

                    // 逐个绘制当前行的字符
                    for (int i = 0; i < currentLine.Length; i++)
                    {
                        string singleChar = currentLine.Substring(i, 1);

                        // 使用实际字体宽度
                        GetTextSize(singleChar, fontSize, out int actualCharWidth, out _);

                        DrawText(dc, new Point(drawX, drawY), color888, singleChar, fontSize,
                            System.Windows.FlowDirection.LeftToRight, Attr.Extends.Font1_ID);

                        // x advances in unscaled units: the measured width, which the transform
                        // scales, plus HOR_Dis divided by the scale, which appears as exactly
                        // HOR_Dis pixels. At scale 2, HOR_Dis 4 adds 2 here and 4 on screen.
                        drawX += actualCharWidth + Attr.Extends.HOR_Dis / scaleFactor;
                    }

                    // 移除缩放变换
                    dc.Pop();

                    // 移动到下一行 - 应用缩放比例
                    if (currentLine.Length > 0)
                    {
                        // The transform is popped before y moves, so y stays in output pixels. The
                        // row pitch is the larger measured height multiplied by the scale.
                        GetTextSize(currentLine[0].ToString(), fontSize, out _, out int standardCharHeight);
                        y += Math.Max(standardCharHeight, baseCharHeight) * scaleFactor;
                    }
                    else
                    {
                        // 如果当前行为空，使用默认基础行高
                        y += baseCharHeight * scaleFactor;
                    }
                    lineCount++;
                }
            }
        }

        /// <summary>
        /// 处理地址值变化
        /// </summary>
        public override void OnAddressValueChanged(DeviceAddressEventArgs eventArgs)
        {
            // Only a change at an address inside this widget's window refreshes the text and
            // requests a redraw. Changes at any other address are ignored.
            ushort address = (ushort)eventArgs.Address;

            // 检查地址是否在本组件的地址范围内 (使用计算后的地址长度)
            if (IsAddressInRange(address, Attr.Extends.VP, CalculateAddrLen()))
            {
                // 更新文本内容
                UpdateTextFromAddress();
                
                // 刷新显示
                InvalidateVisual();
            }
        }

        /// <summary>
        /// 检查地址是否在指定范围内
        /// </summary>
        private bool IsAddressInRange(ushort address, ushort startAddress, int length)
        {
            // A half-open range: with VP 4096 and length 20, addresses 4096 to 4115 match and 4116
            // does not. The sum is computed as int, so a window near 65535 does not wrap around to
            // low addresses.
            return address >= startAddress && address < startAddress + length;
        }

        /// <summary>
        /// 绘制文本框背景
        /// </summary>
        /// <param name="dc">绘图上下文</param>
        /// <returns>执行结果，0为成功，其他值为失败</returns>
        public override int DrawBackground(DrawingContext dc)
        {
            // Draws nothing and reports success, so the widget paints no background of its own.
            return 0;
        }

        /// <summary>
        /// 返回文本框显示模式
        /// </summary>
        /// <returns>文本显示模式</returns>
        public override int ReturnMode()
        {
            // Reports Text_Type, the same value OnRender and Generate use to choose the display
            // type.
            return Attr.Extends.Text_Type;
        }

        /// <summary>
        /// 计算文本框对应虚拟地址区域大小
        /// </summary>
        /// <returns>文本占用地址空间的大小</returns>
        public override int CalculateAddrLen()
        {
            // 取文本长度，最大为512
            return Math.Min(Attr.Extends.Len_Text, (ushort)512);
        }

        /// <summary>
        /// 生成组件对应的DGUS文件
        /// </summary>
        /// <param name="pageId">组件所在界面的ID</param>
        /// <param name="buildTools">文件构建工具</param>
        /// <returns>生成文件结果，0为成功，其他值为失败</returns>
        public override int Generate(int pageId, FileBuildTools buildTools)
        {
            // 根据文本类型生成不同的内容
            if (Attr.Extends.Text_Type == 0 && Attr.Extends.Scroll_EN == 0)
            {
                // Type 17: 静态文本，不滚动
                GenerateBasicText(pageId, buildTools);
            }
            else if (Attr.Extends.Text_Type == 0)
            {
                // Type 20: 静态文本，滚动
                GenerateScrollText(pageId, buildTools);
            }
            else
            {
                // Type 22: 基于字符的图像
                GenerateGrayscaleText(pageId, buildTools);
            }
            
            // 生成变量初始化文件
            GenerateVariableInitFile(pageId, buildTools.VariableInitBuilder);
            // Every method called above returns 0 on every path, so success is reported
            // unconditionally.
            return 0;
        }
        
        /// <summary>
        /// 生成DGUS文本框(Type 17)信息
        /// </summary>
        /// <param name="pageId">组件所在界面的ID</param>
        /// <param name="buildTools">DGUS文件构建工具</param>
        /// <returns>生成文件的结果，0为成功，其他值为失败</returns>
        public int GenerateBasicText(int pageId, FileBuildTools buildTools)
        {
            // Builds one descriptor for non-scrolling static text: position, color, background
            // box, Len_Text, both font IDs and sizes, and a packed mode byte. The descriptor is
            // then added to DisplayVariableBuilder.
            DisplayVariableInfo display = new DisplayVariableInfo();
            display.PageId = (ushort)pageId;
            display.Mode = DisplayVariableInfo.Mode_Text; // 文本显示
            display.Type = (byte)VPType.StringDisplay; /* 普通显示文本, 文本VP值最大可支持255**/
            display.SP = Attr.Extends.SP;
            display.LenDsc = (ushort)13; // 描述项长度
            display.VP = Attr.Extends.VP;
            // With ALN1_Mode 3, the stored display X is the right edge, X + Width, while the
            // background box fields keep the left edge. X 40 with Width 200 writes 240.
            if (Attr.Extends.ALN1_Mode == 3)
            {
                ByteArrayHelper.WriteUInt16(ref display.Description, 0,
                    (ushort)(Geometry.X + Geometry.Width)); // 显示X坐标  // (x,y)左上角为原点，如果右对齐，显示坐标应为(x+width,y)
                ByteArrayHelper.WriteUInt16(ref display.Description, 2,
                    (ushort)(Geometry.Y)); // 显示Y坐标
            }
            else
            {
                ByteArrayHelper.WriteUInt16(ref display.Description, 0,
                    (ushort)Geometry.X); // 显示X坐标
                ByteArrayHelper.WriteUInt16(ref display.Description, 2,
                    (ushort)Geometry.Y); // 显示Y坐标
            }
            
            // Fields are placed by byte offset in Description: two-byte values from offset 0 to
            // 14, then single bytes from 16 on.
            ByteArrayHelper.WriteUInt16(ref display.Description, 4, Attr.Extends.Color); // 显示颜色15bit(0~14)
            ByteArrayHelper.WriteUInt16(ref display.Description, 6, (ushort)Geometry.X); // 背景X坐标
            ByteArrayHelper.WriteUInt16(ref display.Description, 8, (ushort)Geometry.Y); // 背景Y坐标
            ByteArrayHelper.WriteUInt16(ref display.Description, 10,
                (ushort)(Geometry.X + Geometry.Width)); // 背景Xend坐标
            ByteArrayHelper.WriteUInt16(ref display.Description, 12,
                (ushort)(Geometry.Y + Geometry.Height)); // 背景Yend坐标
            ByteArrayHelper.WriteUInt16(ref display.Description, 14, Attr.Extends.Len_Text); // 文本长度  
            ByteArrayHelper.WriteByte(ref display.Description, 16, (byte)Attr.Extends.Font0_ID); // 字库0(GUI国标字库)
            // Each font byte is paired with a FileIdRecord carrying the same offset and font ID,
            // so the builder knows which Description bytes hold font references.
            display.FileIdRecords.Add(new FileIdRecord(FileIdType.FontFile, 16, 0xFF, Attr.Extends.Font0_ID));
            ByteArrayHelper.WriteByte(ref display.Description, 17, (byte)Attr.Extends.Font1_ID); // 字库1(最大248种)
            display.FileIdRecords.Add(new FileIdRecord(FileIdType.FontFile, 17, 0xFF, (int)Attr.Extends.Font1_ID));
            ByteArrayHelper.WriteByte(ref display.Description, 18, (byte)Attr.Extends.Font_Hor); // 字符水平点阵2~127
            ByteArrayHelper.WriteByte(ref display.Description, 19, (byte)Attr.Extends.Font_Ver); // 字符垂直点阵2~127

            // 判断是否存在文字间距，若存在则打开文字间距开关
            byte baseMethod = 0b0000_0000;
            // Bit 7 of the mode byte is set when either spacing value is positive.
            if (Attr.Extends.HOR_Dis > 0 || Attr.Extends.VER_Dis > 0)
            {
                baseMethod |= 0x80; // 仅在有间距时设置文字间距启用位
            }

            // Packing example: HOR_Dis 2, ALN1_Mode 2, ALN2_Mode 1 and Encode_Mode 4 give 0x80 |
            // 0x40 | 0x10 | 0x04 = 0xD4. The masks keep each field from spilling into its
            // neighbour's bits.
            baseMethod |= (byte)((Attr.Extends.ALN1_Mode & 0x03) << 5); // 设置水平对齐模式
            baseMethod |= (byte)((Attr.Extends.ALN2_Mode & 0x01) << 4); // 设置垂直对齐模式
            baseMethod |= (byte)(Attr.Extends.Encode_Mode & 0x0F); // 设置显示编码模式
            ByteArrayHelper.WriteByte(ref display.Description, 20,
                baseMethod); // 基本方式描述:bit7=文字间距启用,bit6-5=水平对齐,bit4=垂直对齐,bit3-0=显示编码模式
            ByteArrayHelper.WriteByte(ref display.Description, 21,
                (byte)Attr.Extends.HOR_Dis); // 水平间距:范围0~128,0为固定间距，默认为字符像素宽度的1/2
            ByteArrayHelper.WriteByte(ref display.Description, 22,
                (byte)Attr.Extends.VER_Dis); // 垂直间距:范围0~128,0为固定间距，默认为字符像素宽度的1/2
            ByteArrayHelper.WriteByte(ref display.Description, 23, 0); // 预留
            // Adding the descriptor is the only output here; the initial text value is written
            // separately by GenerateVariableInitFile.
            buildTools.DisplayVariableBuilder.Add(display);
            return 0;
        }

        /// <summary>
        /// 生成DGUS滚动文本框(Type 20)信息
        /// </summary>
        /// <param name="pageId">组件所在界面的ID</param>
        /// <param name="buildTools">DGUS文件构建工具</param>
        /// <returns>生成文件的结果，0为成功，其他值为失败</returns>
        public int GenerateScrollText(int pageId, FileBuildTools buildTools)
        {
            // Builds the scrolling descriptor (0x14, type 20) with a different layout from
            // GenerateBasicText. Scroll settings occupy bytes 0 to 3, then come color and box,
            // fonts at 14 and 15, sizes at 16 and 17, the mode byte at 18 and HOR_Dis at 19.
            DisplayVariableInfo display = new DisplayVariableInfo();
            display.PageId = (ushort)pageId;
            display.Mode = DisplayVariableInfo.Mode_Text; // 文本显示
            display.Type = 0x14; // 滚动静态文本 Type 20
            display.SP = Attr.Extends.SP; 
            display.LenDsc = (ushort)12; // 描述项长度12字节
            display.VP = Attr.Extends.VP; 
            
            // 描述项0：滚动方式: 0=水平滚动, 2=垂直滚动
            byte scrollMode = 0;
            // Scroll_Mode 0 stays horizontal; any positive value is written as 2.
            if (Attr.Extends.Scroll_Mode > 0)
                scrollMode = 2;
            ByteArrayHelper.WriteByte(ref display.Description, 0, scrollMode);
            
            // 描述项1：滚动偏移量，每次滚动的距离（像素）
            ByteArrayHelper.WriteByte(ref display.Description, 1, (byte)Attr.Extends.Rolling_Dis);
            
            // 描述项2：对齐方式
            byte alignMode = 0;
            if (scrollMode == 0) // 水平滚动
            {
                alignMode = (byte)Attr.Extends.ALN0_Mode;
            }
            else // 垂直滚动
            {
                // The vertical branch reduces to ALN0_Mode & 0x0F, while the horizontal branch
                // writes ALN0_Mode unmasked.
                alignMode = (byte)((Attr.Extends.ALN0_Mode & 0x0F) | 0x00);
                alignMode = (byte)((alignMode | 0x00) & 0xFF);
            }
            ByteArrayHelper.WriteByte(ref display.Description, 2, alignMode);
            
            // 描述项3：滚动控制模式
            ByteArrayHelper.WriteByte(ref display.Description, 3, (byte)Attr.Extends.Run_Control);
            
            // 描述项4：字符颜色
            ByteArrayHelper.WriteUInt16(ref display.Description, 4, Attr.Extends.Color); // 显示颜色15bit(0~14)
            
            // 描述项6：区域X坐标
            ByteArrayHelper.WriteUInt16(ref display.Description, 6, (ushort)Geometry.X); // 背景X坐标
            
            // 描述项8：区域Y坐标
            ByteArrayHelper.WriteUInt16(ref display.Description, 8, (ushort)Geometry.Y); // 背景Y坐标
            
            // 描述项10：区域Xend坐标
            ByteArrayHelper.WriteUInt16(ref display.Description, 10, (ushort)(Geometry.X + Geometry.Width)); // 背景Xend坐标
            
            // 描述项12：区域Yend坐标
            ByteArrayHelper.WriteUInt16(ref display.Description, 12, (ushort)(Geometry.Y + Geometry.Height)); // 背景Yend坐标
            
            // 描述项14：字库0(GUI国标字库)
            ByteArrayHelper.WriteByte(ref display.Description, 14, (byte)Attr.Extends.Font0_ID);
            display.FileIdRecords.Add(new FileIdRecord(FileIdType.FontFile, 14, 0xFF, Attr.Extends.Font0_ID));
            
            // 描述项15：字库1(默认宋体_24)
            ByteArrayHelper.WriteByte(ref display.Description, 15, (byte)Attr.Extends.Font1_ID);
            display.FileIdRecords.Add(new FileIdRecord(FileIdType.FontFile, 15, 0xFF, (int)Attr.Extends.Font1_ID));
            
            // 描述项16：字符宽度px
            ByteArrayHelper.WriteByte(ref display.Description, 16, (byte)Attr.Extends.Font_Hor); // 字符水平点阵2~127
            
            // 描述项17：字符高度px
            ByteArrayHelper.WriteByte(ref display.Description, 17, (byte)Attr.Extends.Font_Ver); // 字符垂直点阵2~127
            
            // 描述项18：显示编码模式（bit[7]：位置调整指令标志位，bit[6:0]：显示编码模式）
            byte baseMethod = 0b0000_0000;
            // Unlike GenerateBasicText, bit 7 is set here only when both spacing values are zero.
            if (Attr.Extends.HOR_Dis == 0 && Attr.Extends.VER_Dis == 0)
            {
                baseMethod |= 0x80; // 1000_0000，默认值
            }
            
            // Encode_Mode fills bits 0 to 6: no spacing with Encode_Mode 2 gives 0x82, and spacing
            // with Encode_Mode 2 gives 0x02.
            baseMethod = (byte)((baseMethod | (Attr.Extends.Encode_Mode & 0x7F)) & 0xFF); // 设置显示编码模式（低7位）
            
            ByteArrayHelper.WriteByte(ref display.Description, 18, baseMethod); 
            
            // 描述项19：水平间距px
            ByteArrayHelper.WriteByte(ref display.Description, 19, (byte)Attr.Extends.HOR_Dis); // 水平间距:范围0~128,0为固定间距，默认为字符像素宽度的1/2
            
            // 描述项20：单字附加偏移model
            ByteArrayHelper.WriteByte(ref display.Description, 20, (byte)7);
            
            // 描述项21,22,23 预留
            ByteArrayHelper.WriteByte(ref display.Description, 21, (byte)0);
            ByteArrayHelper.WriteByte(ref display.Description, 22, (byte)0);
            ByteArrayHelper.WriteByte(ref display.Description, 23, (byte)0);
            
            buildTools.DisplayVariableBuilder.Add(display);
            return 0;
        }

        /// <summary>
        /// 生成灰度文本信息
        /// </summary>
        /// <param name="pageId">组件所在界面的ID</param>
        /// <param name="buildTools">DGUS文件构建工具</param>
        /// <returns>生成文件的结果，0为成功，其他值为失败</returns>
        public int GenerateGrayscaleText(int pageId, FileBuildTools buildTools)
        {
            // Builds the 0x16 (type 22) descriptor: position, color, background box, Len_Text,
            // Font1_ID as a two-byte field, and a byte that combines the spacing flag with an
            // encoded Sc_Ratio.
            DisplayVariableInfo display = new DisplayVariableInfo();
            display.PageId = (ushort)pageId;
            display.Mode = DisplayVariableInfo.Mode_Text; // 文本显示
            display.Type = 0x16; /* 字符取模显示 Type 22 */
            display.SP = Attr.Extends.SP; 
            display.LenDsc = (ushort)13; // 描述项长度13字节
            display.VP = Attr.Extends.VP;  // 显示图标的指定地址
            ByteArrayHelper.WriteUInt16(ref display.Description, 0, (ushort)Geometry.X); // 显示X坐标
            ByteArrayHelper.WriteUInt16(ref display.Description, 2, (ushort)Geometry.Y); // 显示Y坐标
            ByteArrayHelper.WriteUInt16(ref display.Description, 4, Attr.Extends.Color); // 显示颜色15bit(0~14)
            ByteArrayHelper.WriteUInt16(ref display.Description, 6, 0); // 预留
            ByteArrayHelper.WriteUInt16(ref display.Description, 8, (ushort)Geometry.X); // 背景X坐标
            ByteArrayHelper.WriteUInt16(ref display.Description, 10, (ushort)Geometry.Y); // 背景Y坐标
            ByteArrayHelper.WriteUInt16(ref display.Description, 12, (ushort)(Geometry.X + Geometry.Width)); // 背景Xend坐标
            ByteArrayHelper.WriteUInt16(ref display.Description, 14, (ushort)(Geometry.Y + Geometry.Height)); // 背景Yend坐标
            ByteArrayHelper.WriteUInt16(ref display.Description, 16, Attr.Extends.Len_Text); // 文本长度  
            ByteArrayHelper.WriteUInt16(ref display.Description, 18, Attr.Extends.Font1_ID);
            // Font1_ID takes two bytes here, and its FileIdRecord carries 0xFFFF where the
            // one-byte font fields use 0xFF.
            display.FileIdRecords.Add(new FileIdRecord(FileIdType.FontFile, 18, 0xFFFF, (int)Attr.Extends.Font1_ID));
            //描述项20：是否启用间距 & 缩放点阵
            byte baseMethod = 0b0000_0000;
            if (Attr.Extends.HOR_Dis > 0 || Attr.Extends.VER_Dis > 0)
                baseMethod |= 0x80;  // 有间距时设置最高位为1

            // 将缩放比例从25%-800%映射到4-127
            double scale = Attr.Extends.Sc_Ratio;

            // 确保缩放比例在合理范围内
            if (scale < 25) scale = 25;
            // Sc_Ratio is clamped to 25 to 800 and mapped linearly onto 4 to 128: 25 gives 4, 100
            // gives 16, 200 gives 32 and 800 gives 128, which the next clamp lowers to 127.
            if (scale > 800) scale = 800;

            // 25%对应4，800%超出后截为127
            scale = (scale - 25) / (800 - 25) * 124 + 4;

            // 确保最终值在4-127范围内
            if (scale < 4) scale = 4;
            if (scale > 127) scale = 127;

            // The cast drops the fraction: Sc_Ratio 110 maps to 17.6 and is stored as 17.
            byte scaleValue = (byte)scale;
            // The 0x7F mask keeps the scale out of bit 7, which holds the spacing flag.
            baseMethod |= (byte)(scaleValue & 0x7F);
            
            // 描述项20：基本方式描述，包括间距启用和缩放比例
            ByteArrayHelper.WriteByte(ref display.Description, 20, baseMethod); 
            // 描述项21：文字间距，范围0~128，0为固定间距
            ByteArrayHelper.WriteByte(ref display.Description, 21, (byte)Attr.Extends.HOR_Dis); 
            // 描述项22：垂直间距
            ByteArrayHelper.WriteByte(ref display.Description, 22, (byte)(Attr.Extends.VER_Dis)); // 垂直间距:范围0~128,0为固定间距，默认为字符像素宽度的1/2
            
            // 描述项23：对齐方式(ALN0_Mode)
            ByteArrayHelper.WriteByte(ref display.Description, 23, (byte)Attr.Extends.ALN0_Mode);
            
            buildTools.DisplayVariableBuilder.Add(display);
            return 0;
        }

        /// <summary>
        /// 生成变量初始化文件
        /// </summary>
        /// <param name="pageId">页面ID</param>
        /// <param name="viBuilder">变量初始化构建器</param>
        /// <returns>生成文件的结果，0为成功，其他值为失败</returns>
        private int GenerateVariableInitFile(int pageId, VariableInitFileBuilder viBuilder)
        {
            // 如果VP为0，表示不需要初始化文件
            if (Attr.Extends.VP == 0)
                return 0;

            // 准备要写入的文本
            ushort encodeMode = Attr.Extends.Encode_Mode;
            
            // 如果是变量文本显示(Text_Type=1)，强制使用UTF-16编码(Unicode)
            if (Attr.Extends.Text_Type == 1)
            {
                encodeMode = 1; // 1=UTF-16
            }
            
            // 根据编码格式对文本进行编码
            byte[] encodedText = null;
            // SV is encoded as in EncodeText, including the pair swap for mode 5. Any exception,
            // for instance a null SV, leaves encodedText null, and an encode mode outside 0 to 5
            // also leaves it null; in both cases nothing is written.
            try
            {
                System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

                switch (encodeMode)
                {
                    case 0: // GUI国标字库
                        encodedText = System.Text.Encoding.Default.GetBytes(Attr.Extends.SV);
                        break;
                    case 1: // UTF-16
                        encodedText = System.Text.Encoding.GetEncoding("GB2312").GetBytes(Attr.Extends.SV);
                        break;
                    case 2: // GBK
                        encodedText = System.Text.Encoding.GetEncoding("GBK").GetBytes(Attr.Extends.SV);
                        break;
                    case 3: // BIG5
                        encodedText = System.Text.Encoding.GetEncoding("BIG5").GetBytes(Attr.Extends.SV);
                        break;
                    case 4: // SHIFT_JIS
                        encodedText = System.Text.Encoding.GetEncoding("Shift-JIS").GetBytes(Attr.Extends.SV);
                        break;
                    case 5: // UNICODE(UCS-2, UTF-16BE)
                        // Unicode需要交换字节顺序
                        encodedText = System.Text.Encoding.GetEncoding("UNICODE").GetBytes(Attr.Extends.SV);
                        // GetEncoding("UNICODE") yields little-endian UTF-16, so swapping each
                        // pair stores big-endian pairs, as EncodeText does.
                        for (int i = 0; i < encodedText.Length; i += 2)
                        {
                            byte temp = encodedText[i];
                            encodedText[i] = encodedText[i + 1];
                            encodedText[i + 1] = temp;
                        }
                        break;
                }
            }
            catch (Exception)
            {
                // 编码失败时返回null
                encodedText = null;
            }

            // As in EncodeText, the data here is padded or cut to Len_Text characters.
            if (encodedText != null)
            {
                // Len_Text 10 gives 10 bytes in mode 0 and 20 in the other modes. Zero padding
                // ends the text for ReadTextFromVP, which stops at a 00 byte or 00 00 pair.
                Array.Resize(ref encodedText, Attr.Extends.Len_Text * (encodeMode == 0 ? 1 : 2));
                // 滚动文本(Type 20)的字符串位于滚动偏移量之后
                if (Attr.Extends.Text_Type == 0 && Attr.Extends.Scroll_EN != 0)
                {
                    // VP为奇数时不写入
                    if (Attr.Extends.VP % 2 != 0)
                        return 0;
                    // The string goes to VP + 3, the address UpdateTextFromAddress reads for
                    // scrolling text.
                    viBuilder.WriteArray((ushort)(Attr.Extends.VP + 3), ref encodedText);
                }
                else
                {
                    // Type 17 和 Type 22 字符串直接从VP开始
                    viBuilder.WriteArray(Attr.Extends.VP, ref encodedText);
                }
            }

            return 0;
        }

        public static readonly string s_widname = "StaticText";
    }
}
