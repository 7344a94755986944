/*
 * Renders one fixed-size bitmap per dropdown menu entry and can also write it to disk. Chained
 * setters change instance fields, and each generation call reads them at that moment, so configure
 * first and generate afterwards. GenerateMenuItem validates the settings, then stacks a
 * background, the text, an optional arrow strip on the right and an optional border onto a WPF
 * Canvas. It renders the canvas to a frozen bitmap, encodes bytes in the chosen format and saves a
 * file when a name is given. Text comes from a system font through a TextBlock, or from
 * per-character glyph bitmaps that are recoloured pixel by pixel. The batch methods repeat this
 * for indexes 0 through the stored count minus one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using DGUSUtility.Tools;
using DGUSUtility.Common;

namespace VeldeZa.Tools
{
    /// <summary>
    /// 下拉菜单图标生成器 - 简化版API
    /// 提供流畅的链式调用接口，自动处理常见场景
    /// </summary>
    public class DropdownMenuGenerator
    {
        // ========== 常量定义 ==========
        private static readonly Color DROPDOWN_ARROW_BG = Color.FromRgb(220, 220, 220); // #DCDCDC - 下拉箭头区域背景
        /// <summary>
        /// Width in pixels of the strip kept free on the right when the style is WithDropdownArrow.
        /// For a 200-pixel icon the text area shrinks to 180 and the strip spans x 180 to 200.
        /// </summary>
        private const int DROPDOWN_ARROW_WIDTH = 20;

        // ========== 配置参数 ==========
        private int _width;
        private int _height;
        private bool _showBorder = true;
        private int _borderThickness = 1;
        private Color _borderColor = Color.FromRgb(220, 220, 220); // 默认边框颜色为浅灰色 #DCDCDC
        private Color _backgroundColor;
        private Color _textColor;
        private List<string> _menuItems;
        /// <summary>
        /// Number of images the batch methods produce. It is reset to the list length whenever a
        /// list is assigned, but SetTotalCount can change it on its own. Indexes past the end of
        /// the list render with empty text.
        /// </summary>
        private int _totalCount;
        /// <summary>
        /// Both margins stay 0 until SetTextMargin is called, because InitializeDefaults does not
        /// set them. Only Left and Right alignment read them.
        /// </summary>
        private int _textMarginLeft;
        private int _textMarginRight;
        private HorizontalTextAlignment _textAlignment;
        private TextRenderMode _renderMode;
        private DropdownStyle _dropdownStyle;
        private string _outputFolder;
        private DropdownImageFormat _imageFormat;

        // 字体相关参数
        private FontFamily _fontFamily;
        private double _fontSize;
        /// <summary>
        /// Stays null until UseFontLibrary sets it. ValidateParameters rejects font-library mode
        /// without ASCII while it is empty.
        /// </summary>
        private string _fontLibraryPath;
        /// <summary>
        /// Chooses between the built-in ASCII glyph set, sized by _asciiDotMatrix, and the external
        /// file at _fontLibraryPath. It only matters while _renderMode is FontLibrary.
        /// </summary>
        private bool _useAsciiFont;
        private ushort _asciiDotMatrix;

        /// <summary>
        /// 创建下拉菜单生成器实例
        /// </summary>
        public DropdownMenuGenerator()
        {
            // Fields without an initializer, such as the margins and _fontLibraryPath, keep their
            // language defaults after this call.
            InitializeDefaults();
        }

        /// <summary>
        /// 创建下拉菜单生成器实例并指定参数
        /// </summary>
        /// <param name="width">图标宽度</param>
        /// <param name="height">图标高度</param>
        /// <param name="menuItems">菜单文本列表</param>
        public DropdownMenuGenerator(int width, int height, List<string> menuItems)
        {
            // Defaults run first, so the three arguments override them while every other setting
            // keeps its default value.
            InitializeDefaults();
            _width = width;
            _height = height;
            // A null list becomes an empty one, so _totalCount is 0 and batch generation returns
            // an empty list.
            _menuItems = menuItems ?? new List<string>();
            _totalCount = _menuItems.Count;
        }

        /// <summary>
        /// 初始化默认参数
        /// </summary>
        private void InitializeDefaults()
        {
            _width = 200;
            _height = 40;
            _menuItems = new List<string>();
            _totalCount = 0;
            _backgroundColor = Colors.White;
            _textColor = Colors.Black;
            _textAlignment = HorizontalTextAlignment.Left;
            _renderMode = TextRenderMode.SystemFont;
            _dropdownStyle = DropdownStyle.Normal;
            // The working directory is read once, here at construction, so changing the directory
            // later does not move the output.
            _outputFolder = Environment.CurrentDirectory;
            _imageFormat = DropdownImageFormat.PNG;
            _fontFamily = new FontFamily("Arial");
            _fontSize = 14;
            _useAsciiFont = false;
            _asciiDotMatrix = 12;
        }

        /// <summary>
        /// 设置图标尺寸
        /// </summary>
        /// <param name="width">宽度</param>
        /// <param name="height">高度</param>
        /// <returns>当前实例，支持链式调用</returns>
        public DropdownMenuGenerator SetSize(int width, int height)
        {
            // No range check happens here. A zero or negative size is only rejected by
            // ValidateParameters when an image is generated.
            _width = width;
            _height = height;
            return this;
        }

        /// <summary>
        /// 设置菜单文本列表
        /// </summary>
        /// <param name="menuItems">菜单文本列表</param>
        /// <returns>当前实例，支持链式调用</returns>
        public DropdownMenuGenerator SetMenuItems(List<string> menuItems)
        {
            _menuItems = menuItems ?? new List<string>();
            // Assigning a list resets the count and discards any earlier SetTotalCount, so call
            // SetTotalCount after this if the two must differ.
            _totalCount = _menuItems.Count;
            return this;
        }

        /// <summary>
        /// 设置背景颜色（使用Color结构）
        /// </summary>
        /// <param name="color">背景颜色</param>
        /// <returns>当前实例，支持链式调用</returns>
        public DropdownMenuGenerator SetBackgroundColor(Color color)
        {
            _backgroundColor = color;
            return this;
        }

        /// <summary>
        /// 设置背景颜色（使用RGB值）
        /// </summary>
        /// <param name="r">红色分量 (0-255)</param>
        /// <param name="g">绿色分量 (0-255)</param>
        /// <param name="b">蓝色分量 (0-255)</param>
        /// <returns>当前实例，支持链式调用</returns>
        public DropdownMenuGenerator SetBackgroundColor(byte r, byte g, byte b)
        {
            _backgroundColor = Color.FromRgb(r, g, b);
            return this;
        }

        /// <summary>
        /// 设置文本颜色（使用Color结构）
        /// </summary>
        /// <param name="color">文本颜色</param>
        /// <returns>当前实例，支持链式调用</returns>
        public DropdownMenuGenerator SetTextColor(Color color)
        {
            _textColor = color;
            return this;
        }

        /// <summary>
        /// 设置文本颜色（使用RGB值）
        /// </summary>
        /// <param name="r">红色分量 (0-255)</param>
        /// <param name="g">绿色分量 (0-255)</param>
        /// <param name="b">蓝色分量 (0-255)</param>
        /// <returns>当前实例，支持链式调用</returns>
        public DropdownMenuGenerator SetTextColor(byte r, byte g, byte b)
        {
            _textColor = Color.FromRgb(r, g, b);
            return this;
        }

        /// <summary>
        /// 设置总数
        /// </summary>
        /// <param name="count">总数</param>
        /// <returns>当前实例，支持链式调用</returns>
        public DropdownMenuGenerator SetTotalCount(int count)
        {
            // Negative counts clamp to 0; for example, -3 becomes 0 and the batch methods return
            // an empty list.
            _totalCount = Math.Max(count, 0);
            return this;
        }

        /// <summary>
        /// 设置文本对齐方式
        /// </summary>
        /// <param name="alignment">对齐方式</param>
        /// <returns>当前实例，支持链式调用</returns>
        public DropdownMenuGenerator SetTextAlignment(HorizontalTextAlignment alignment)
        {
            _textAlignment = alignment;
            return this;
        }

        /// <summary>
        /// 设置下拉菜单样式
        /// </summary>
        /// <param name="style">下拉菜单样式</param>
        /// <returns>当前实例，支持链式调用</returns>
        public DropdownMenuGenerator SetDropdownStyle(DropdownStyle style)
        {
            _dropdownStyle = style;
            return this;
        }

        /// <summary>
        /// 设置输出文件夹
        /// </summary>
        /// <param name="folder">输出文件夹路径</param>
        /// <returns>当前实例，支持链式调用</returns>
        public DropdownMenuGenerator SetOutputFolder(string folder)
        {
            // The folder is neither checked nor created here. Only GenerateAllMenuItems creates
            // it, so saving through GenerateMenuItem into a missing folder fails when the file
            // stream opens.
            _outputFolder = folder;
            return this;
        }

        /// <summary>
        /// 设置图片格式
        /// </summary>
        /// <param name="format">图片格式</param>
        /// <returns>当前实例，支持链式调用</returns>
        public DropdownMenuGenerator SetImageFormat(DropdownImageFormat format)
        {
            _imageFormat = format;
            return this;
        }

        /// <summary>
        /// 设置文本左边距和右边距
        /// </summary>
        /// <param name="left">左边距（像素）</param>
        /// <param name="right">右边距（像素）</param>
        /// <returns>当前实例，支持链式调用</returns>
        public DropdownMenuGenerator SetTextMargin(int left, int right)
        {
            // Neither value is validated. Both are pixel offsets that CalculateTextX applies from
            // the edges of the text area.
            _textMarginLeft = left;
            _textMarginRight = right;
            return this;
        }

        /// <summary>
        /// 设置边框显示和厚度
        /// </summary>
        /// <param name="show">是否显示边框</param>
        /// <param name="thickness">边框厚度（像素，默认2）</param>
        /// <param name="color">边框颜色（默认浅灰色）</param>
        /// <returns>当前实例，支持链式调用</returns>
        public DropdownMenuGenerator SetBorder(bool show, int thickness = 2, Color? color = null)
        {
            _showBorder = show;
            // Leaving out thickness sets 2, while a generator that never calls SetBorder keeps the
            // field's initial value of 1. A null color leaves the current border color unchanged.
            _borderThickness = thickness;
            if (color.HasValue)
            {
                _borderColor = color.Value;
            }
            return this;
        }

        /// <summary>
        /// 设置边框颜色（使用RGB值）
        /// </summary>
        /// <param name="r">红色分量 (0-255)</param>
        /// <param name="g">绿色分量 (0-255)</param>
        /// <param name="b">蓝色分量 (0-255)</param>
        /// <returns>当前实例，支持链式调用</returns>
        public DropdownMenuGenerator SetBorderColor(byte r, byte g, byte b)
        {
            _borderColor = Color.FromRgb(r, g, b);
            return this;
        }

        /// <summary>
        /// 使用系统字体渲染
        /// </summary>
        /// <param name="fontFamily">字体家族</param>
        /// <param name="fontSize">字体大小</param>
        /// <returns>当前实例，支持链式调用</returns>
        public DropdownMenuGenerator UseSystemFont(string fontFamily, double fontSize)
        {
            // Switching to system fonts leaves the font-library fields untouched; drawing ignores
            // them until a library mode is chosen again.
            _renderMode = TextRenderMode.SystemFont;
            _fontFamily = new FontFamily(fontFamily);
            _fontSize = fontSize;
            return this;
        }

        /// <summary>
        /// 使用内嵌ASCII字库渲染
        /// </summary>
        /// <param name="dotMatrix">ASCII字库点阵尺寸</param>
        /// <returns>当前实例，支持链式调用</returns>
        public DropdownMenuGenerator UseAsciiFont(ushort dotMatrix = 12)
        {
            // Setting the ASCII flag and clearing the path together keeps the mode consistent.
            // UseFontLibrary turns the flag back off, so whichever of the two methods is called
            // last decides the glyph source.
            _renderMode = TextRenderMode.FontLibrary;
            _useAsciiFont = true;
            _asciiDotMatrix = dotMatrix;
            // 清除普通字库路径，强制使用ASCII字库
            _fontLibraryPath = null;
            return this;
        }

        /// <summary>
        /// 使用普通中文字库渲染
        /// </summary>
        /// <param name="fontLibraryPath">普通字库文件路径</param>
        /// <returns>当前实例，支持链式调用</returns>
        public DropdownMenuGenerator UseFontLibrary(string fontLibraryPath)
        {
            _renderMode = TextRenderMode.FontLibrary;
            _useAsciiFont = false;
            // The path is not checked here. A missing file still passes validation, but no text is
            // drawn because DrawFontLibraryText returns early.
            _fontLibraryPath = fontLibraryPath;
            return this;
        }

        /// <summary>
        /// 使用字库文件渲染文本（已废弃，请使用 UseFontLibrary 或 UseAsciiFont）
        /// </summary>
        /// <param name="fontLibraryPath">字库文件路径</param>
        /// <param name="dotMatrixX">X轴点阵尺寸</param>
        /// <param name="dotMatrixY">Y轴点阵尺寸</param>
        /// <returns>当前实例，支持链式调用</returns>
        [Obsolete("此方法已过时。对于普通字库请使用 UseFontLibrary(fontLibraryPath)，对于ASCII字库请使用 UseAsciiFont(dotMatrix)")]
        public DropdownMenuGenerator UseFontLibrary(string fontLibraryPath, ushort dotMatrixX, ushort dotMatrixY)
        {
            // 自动检测是否为ASCII字库文件
            if (System.IO.Path.GetFileName(fontLibraryPath).StartsWith("0_FENTAVIO_ASC", StringComparison.OrdinalIgnoreCase))
            {
                // A file name that starts with the fixed prefix, compared case-insensitively,
                // routes to the built-in ASCII set with dotMatrixX as its dot-matrix size. Any
                // other path is treated as an external library.
                return UseAsciiFont(dotMatrixX);
            }
            return UseFontLibrary(fontLibraryPath);
        }

        /// <summary>
        /// 生成指定菜单项的图标
        /// </summary>
        /// <param name="index">菜单项索引（从0开始）</param>
        /// <param name="filename">文件名（不含扩展名），如果为null则不保存文件</param>
        /// <returns>生成的图片对象</returns>
        public DropdownImageResult GenerateMenuItem(int index, string filename = null)
        {
            // 参数校验
            ValidateParameters();
            
            // 获取指定索引的菜单文本
            string text = index < _menuItems.Count ? _menuItems[index] : string.Empty;
            
            // 创建画布
            var canvas = new Canvas { Width = _width, Height = _height };

            // 绘制背景
            var background = new Rectangle
            {
                Width = _width,
                Height = _height,
                Fill = new SolidColorBrush(_backgroundColor)
            };
            // The background is added first, so every later child paints over it.
            Canvas.SetLeft(background, 0);
            Canvas.SetTop(background, 0);
            canvas.Children.Add(background);

            // 计算文本区域宽度（如果有下拉栏，需要留出空间）
            int textAreaWidth = _width;
            // With WithDropdownArrow the text is aligned inside the width minus the strip, for
            // example 200 - 20 = 180. Right and Center alignment then measure against 180.
            if (_dropdownStyle == DropdownStyle.WithDropdownArrow)
            {
                textAreaWidth = _width - DROPDOWN_ARROW_WIDTH;
            }

            // 绘制文本
            if (!string.IsNullOrEmpty(text))
            {
                // Empty text skips drawing and gives a plain background image; this includes any
                // index past the end of the list.
                if (_renderMode == TextRenderMode.SystemFont)
                {
                    DrawSystemFontText(canvas, text, textAreaWidth);
                }
                else // FontLibrary
                {
                    DrawFontLibraryText(canvas, text, textAreaWidth);
                }
            }

            // 如果需要，绘制下拉栏
            if (_dropdownStyle == DropdownStyle.WithDropdownArrow)
            {
                // The strip is added after the text, so any text that runs past the text area is
                // painted over by the strip's background.
                DrawDropdownArrow(canvas, textAreaWidth);
            }

            // 绘制边框
            if (_showBorder)
            {
                // The border is added last, so it sits on top of both the text and the strip.
                DrawBorder(canvas);
            }

            // 渲染为位图
            var bitmap = RenderCanvasToBitmap(canvas);

            // 创建结果对象
            var result = new DropdownImageResult
            {
                Index = index,
                Text = text,
                ImageSource = bitmap,
                Format = _imageFormat,
                Filename = filename,
                ImageBytes = ConvertBitmapToBytes(bitmap, _imageFormat)
            };

            // 如果提供了文件名，则保存文件
            if (!string.IsNullOrEmpty(filename))
            {
                // ImageBytes is already encoded above whatever the filename is. Saving encodes the
                // bitmap a second time, separately, for the file.
                SaveImage(bitmap, filename);
            }

            return result;
        }

        /// <summary>
        /// 生成所有菜单项的图标
        /// </summary>
        /// <param name="filenamePrefix">文件名前缀，默认为"menu_item_"</param>
        /// <returns>所有生成图片的列表</returns>
        public List<DropdownImageResult> GenerateAllMenuItems(string filenamePrefix = "menu_item_")
        {
            // 确保输出文件夹存在
            if (!Directory.Exists(_outputFolder))
            {
                // Only this batch save path creates the output folder; a folder that already
                // exists is left as it is.
                Directory.CreateDirectory(_outputFolder);
            }

            var results = new List<DropdownImageResult>();
            
            for (int i = 0; i < _totalCount; i++)
            {
                // With the default prefix, index 3 becomes "menu_item_3", and SaveImage appends
                // the extension to give for example "menu_item_3.png".
                string filename = $"{filenamePrefix}{i}";
                var result = GenerateMenuItem(i, filename);
                results.Add(result);
            }

            return results;
        }

        /// <summary>
        /// 获取指定索引的菜单项图片（仅返回图片数据和文字信息）
        /// </summary>
        /// <param name="index">菜单项索引（从0开始）</param>
        /// <returns>生成的图片对象（包含图片数据和文字信息）</returns>
        public DropdownImageResult GetMenuItemImage(int index)
        {
            // A null filename skips the save step, so nothing is written to the output folder.
            return GenerateMenuItem(index, null);
        }

        /// <summary>
        /// 获取所有菜单项的图片（仅返回图片数据和文字信息）
        /// </summary>
        /// <returns>所有生成图片的列表（包含图片数据和文字信息）</returns>
        public List<DropdownImageResult> GetAllMenuItemImages()
        {
            var results = new List<DropdownImageResult>();
            
            // Uses the same count rule as GenerateAllMenuItems, but creates no folder because
            // nothing is written to disk.
            for (int i = 0; i < _totalCount; i++)
            {
                var result = GenerateMenuItem(i, null);
                results.Add(result);
            }

            return results;
        }

        /// <summary>
        /// 校验参数
        /// </summary>
        private void ValidateParameters()
        {
            // Both checks run at the start of every generation, before any WPF objects are
            // created.
            if (_width <= 0 || _height <= 0)
            {
                throw new InvalidOperationException("图标尺寸必须大于0。请使用 SetSize() 方法设置宽度和高度。");
            }

            // The ASCII set needs no path, so only external-library mode requires one. Whether the
            // file exists is not checked here.
            if (_renderMode == TextRenderMode.FontLibrary && !_useAsciiFont && string.IsNullOrEmpty(_fontLibraryPath))
            {
                throw new InvalidOperationException("字库渲染模式下必须指定字库文件。请使用 UseFontLibrary() 或 UseAsciiFont() 方法。");
            }
        }

        /// <summary>
        /// 绘制系统字体文本
        /// </summary>
        private void DrawSystemFontText(Canvas canvas, string text, int textAreaWidth)
        {
            var textBlock = new TextBlock
            {
                Text = text,
                FontFamily = _fontFamily,
                FontSize = _fontSize,
                Foreground = new SolidColorBrush(_textColor)
            };

            // 测量文本尺寸
            textBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // After an unbounded Measure, DesiredSize is the text's natural size, independent of
            // the canvas size.
            var textSize = textBlock.DesiredSize;

            // 计算文本位置
            double x = CalculateTextX(textSize.Width, textAreaWidth);
            // Centres the text vertically; for example, a height of 40 with a text height of 18
            // gives y = 11. Text taller than the icon gets a negative top and falls partly outside
            // the rendered bitmap.
            double y = (_height - textSize.Height) / 2;

            Canvas.SetLeft(textBlock, x);
            Canvas.SetTop(textBlock, y);
            canvas.Children.Add(textBlock);
        }

        /// <summary>
        /// 绘制字库文本
        /// </summary>
        private void DrawFontLibraryText(Canvas canvas, string text, int textAreaWidth)
        {
            // Any exception inside this block is swallowed. The image then has no text, but the
            // rest of it is still drawn and rendered.
            try
            {
                System.Collections.Generic.Dictionary<char, System.Windows.Media.Imaging.BitmapSource> charBitmaps;

                // 根据模式选择数据源
                if (_useAsciiFont)
                {
                    // 使用内嵌ASCII字库
                    charBitmaps = FontLibraryReader.GetCharacterBitmaps(text, _asciiDotMatrix);
                }
                else
                {
                    // 使用外部字库文件
                    if (string.IsNullOrEmpty(_fontLibraryPath) || !File.Exists(_fontLibraryPath))
                    {
                        // A missing or unset library file silently produces no text instead of
                        // raising an error.
                        return;
                    }
                    charBitmaps = FontLibraryReader.GetCharacterBitmaps(text, _fontLibraryPath);
                }

                // With no glyphs at all there is no text to draw. This check also protects the Max
                // call below, which would throw on an empty collection.
                if (charBitmaps == null || charBitmaps.Count == 0)
                {
                    return;
                }

                // 首先计算总宽度
                int totalWidth = 0;
                // The dictionary holds one entry per distinct character, so the sum walks the
                // text and adds a repeated character's width each time it appears.
                foreach (char ch in text)
                {
                    if (charBitmaps.ContainsKey(ch) && charBitmaps[ch] != null)
                    {
                        totalWidth += charBitmaps[ch].PixelWidth;
                    }
                }

                // 计算起始X位置
                double x = CalculateTextX(totalWidth, textAreaWidth);
                
                // 计算垂直居中位置
                int maxHeight = charBitmaps.Values.Max(b => b?.PixelHeight ?? 0);
                // maxHeight is taken over every glyph in the dictionary, so all characters share
                // one top. For example, a height of 40 with 16-pixel glyphs gives y = 12.
                double y = (_height - maxHeight) / 2.0;

                // 绘制每个字符
                double currentX = x;
                foreach (char ch in text)
                {
                    // Characters without a glyph are skipped and take no space, matching the width
                    // sum computed above.
                    if (charBitmaps.ContainsKey(ch) && charBitmaps[ch] != null)
                    {
                        var originalBitmap = charBitmaps[ch];

                        // 应用颜色到字符
                        var coloredBitmap = ApplyColorToFontBitmap(originalBitmap, _textColor, _backgroundColor);

                        // 创建Image控件显示字符
                        var charImage = new System.Windows.Controls.Image
                        {
                            Source = coloredBitmap,
                            Width = coloredBitmap.PixelWidth,
                            Height = coloredBitmap.PixelHeight
                        };

                        Canvas.SetLeft(charImage, currentX);
                        Canvas.SetTop(charImage, y);
                        canvas.Children.Add(charImage);

                        // Glyphs are placed edge to edge with no spacing, advancing by each
                        // bitmap's pixel width.
                        currentX += coloredBitmap.PixelWidth;
                    }
                }
            }
            catch (Exception)
            {
                // 字库渲染失败时回退到空白
            }
        }

        /// <summary>
        /// 计算文本X坐标
        /// </summary>
        private double CalculateTextX(double textWidth, int textAreaWidth)
        {
            // Right alignment subtracts the right margin from the edge of the text area; Center
            // ignores both margins. For example, with an area of 180, text of 60 and a right
            // margin of 4, Right gives 116 and Center gives 60. Text wider than the area produces
            // a negative x.
            switch (_textAlignment)
            {
                case HorizontalTextAlignment.Left:
                    return _textMarginLeft;
                case HorizontalTextAlignment.Right:
                    return textAreaWidth - textWidth - _textMarginRight;
                case HorizontalTextAlignment.Center:
                    return (textAreaWidth - textWidth) / 2;
                default:
                    // Any enum value not listed falls back to Left alignment.
                    return _textMarginLeft;
            }
        }

        /// <summary>
        /// 应用颜色到字体位图
        /// </summary>
        /// <param name="source">原始位图</param>
        /// <param name="textColor">文本颜色</param>
        /// <param name="backgroundColor">背景颜色</param>
        /// <returns>着色后的位图</returns>
        private BitmapSource ApplyColorToFontBitmap(BitmapSource source, Color textColor, Color backgroundColor)
        {
            int width = source.PixelWidth;
            int height = source.PixelHeight;

            // 创建新的位图
            var coloredBitmap = new WriteableBitmap(
                width, height,
                96, 96,
                PixelFormats.Bgra32,
                null);

            // Stride is the number of bytes per row. A 12-pixel-wide glyph gives 48 bytes per row,
            // and the buffer holds 48 times the height in bytes.
            int stride = width * 4; // BGRA: 4 bytes per pixel
            byte[] pixels = new byte[height * stride];

            // 复制源位图数据
            source.CopyPixels(pixels, stride, 0);

            // 应用颜色（根据灰度值：浅色→文本颜色，深色→背景颜色）
            for (int i = 0; i < pixels.Length; i += 4)
            {
                byte b = pixels[i];
                byte g = pixels[i + 1];
                byte r = pixels[i + 2];
                // Gray is the integer-divided channel average scaled to 0–1. For example, r 200, g
                // 100, b 0 gives 300 / 3 = 100, and 100 / 255 ≈ 0.39. Light source pixels move
                // toward the text color and dark ones toward the background.
                byte a = pixels[i + 3];

                // 计算灰度值 (0-1)
                double gray = ((r + g + b) / 3) / 255.0;

                // 根据灰度混合颜色
                byte blendedR = (byte)(backgroundColor.R + (textColor.R - backgroundColor.R) * gray);
                // Each channel blends linearly from the background at gray 0 to the text color at
                // gray 1. With a white background, black text and gray 0.5, the result is 255 + (0
                // - 255) × 0.5 = 127.5, truncated to 127. Because gray stays within 0–1, the
                // result stays within the byte range.
                byte blendedG = (byte)(backgroundColor.G + (textColor.G - backgroundColor.G) * gray);
                byte blendedB = (byte)(backgroundColor.B + (textColor.B - backgroundColor.B) * gray);

                // BGRA32: Blue, Green, Red, Alpha
                pixels[i] = blendedB;      // Blue
                pixels[i + 1] = blendedG;  // Green
                pixels[i + 2] = blendedR;  // Red
                // The output is fully opaque, so a glyph's empty pixels carry _backgroundColor
                // instead of transparency.
                pixels[i + 3] = 255;       // Alpha (不透明)
            }

            // 写入像素数据
            coloredBitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, stride, 0);
            // Freezing makes the bitmap immutable before it becomes the source of an Image control
            // on the canvas.
            coloredBitmap.Freeze();

            return coloredBitmap;
        }

        /// <summary>
        /// 绘制下拉栏箭头
        /// </summary>
        private void DrawDropdownArrow(Canvas canvas, int textAreaWidth)
        {
            // 下拉栏背景
            var dropdownBg = new Rectangle
            {
                Width = DROPDOWN_ARROW_WIDTH,
                Height = _height,
                Fill = new SolidColorBrush(DROPDOWN_ARROW_BG)
            };
            // The strip starts exactly where the text area ends, so it fills the rightmost 20
            // pixels of the icon.
            Canvas.SetLeft(dropdownBg, textAreaWidth);
            Canvas.SetTop(dropdownBg, 0);
            canvas.Children.Add(dropdownBg);

            // 绘制下拉箭头三角形
            DrawTriangle(canvas, textAreaWidth);
        }

        /// <summary>
        /// 绘制深灰色三角形下拉箭头
        /// </summary>
        private void DrawTriangle(Canvas canvas, int textAreaWidth)
        {
            double triangleBase = 8; // 底边长度 8 像素
            double triangleHeight = 6; // 高度 6 像素

            // 计算三角形顶点（从左到右：左顶、右顶、底）
            double centerX = textAreaWidth + DROPDOWN_ARROW_WIDTH / 2.0;
            double centerY = _height / 2.0;

            var left = new Point(centerX - triangleBase / 2, centerY - triangleHeight / 2);
            var right = new Point(centerX + triangleBase / 2, centerY - triangleHeight / 2);
            var bottom = new Point(centerX, centerY + triangleHeight / 2);

            // 使用深灰色（近黑），让三角形在灰色箭头区域中清晰可见
            Color arrowColor = Color.FromRgb(70, 70, 70);  // 深灰色

            // Because StrokeThickness is 0, only the fill shows.
            var triangle = new Polygon
            {
                Points = new PointCollection { left, right, bottom },
                Fill = new SolidColorBrush(arrowColor),
                // 无边框，保持三角形清晰
                Stroke = new SolidColorBrush(arrowColor),
                StrokeThickness = 0
            };

            canvas.Children.Add(triangle);
        }

        /// <summary>
        /// 绘制矩形边框
        /// </summary>
        private void DrawBorder(Canvas canvas)
        {
            var border = new Rectangle
            {
                Width = _width,
                Height = _height,
                Stroke = new SolidColorBrush(_borderColor),
                StrokeThickness = _borderThickness,
                Fill = null  // 只绘制边框，不覆盖背景
            };

            Canvas.SetLeft(border, 0);
            Canvas.SetTop(border, 0);
            canvas.Children.Add(border);
        }

        /// <summary>
        /// 将Canvas渲染为BitmapSource
        /// </summary>
        private BitmapSource RenderCanvasToBitmap(Canvas canvas)
        {
            // 设置Canvas大小并测量
            canvas.Measure(new Size(_width, _height));
            // The canvas never sits in a window, so Measure and Arrange must run here to lay out
            // its children before Render draws them.
            canvas.Arrange(new Rect(0, 0, _width, _height));
            canvas.UpdateLayout();

            // 创建渲染目标位图
            var renderBitmap = new RenderTargetBitmap(
                _width, _height,
                96, 96,
                PixelFormats.Pbgra32);

            // 渲染Canvas
            renderBitmap.Render(canvas);
            // At 96 DPI one WPF unit equals one pixel, so the bitmap is exactly _width by _height.
            // Freezing makes it immutable before it is shared through the result object.
            renderBitmap.Freeze();

            return renderBitmap;
        }

        /// <summary>
        /// 将BitmapSource转换为字节数组
        /// </summary>
        private byte[] ConvertBitmapToBytes(BitmapSource bitmap, DropdownImageFormat format)
        {
            // JPEG 格式特殊处理
            if (format == DropdownImageFormat.JPEG)
            {
                // 从全局参数读取压缩质量
                int quality = GlobalParameters.GetIntParam(GlobalParamType.Image, 75);
                // JPEG skips the WPF encoder and uses JpegHelper, with the quality read from
                // GlobalParameters and 75 passed as the fallback argument.
                return JpegHelper.ConvertToJpeg444(bitmap, quality);
            }

            // 其他格式使用 WPF 编码器
            var encoder = GetEncoder(format);
            // Each call builds a fresh encoder holding a single frame. The memory stream is then
            // copied out as the returned array.
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// 保存图像到文件
        /// </summary>
        private void SaveImage(BitmapSource bitmap, string filename)
        {
            string extension = GetFileExtension(_imageFormat);
            // The file name is the caller's name plus the extension for the current format, joined
            // to _outputFolder.
            string filePath = System.IO.Path.Combine(_outputFolder, filename + extension);

            // JPEG 格式特殊处理
            if (_imageFormat == DropdownImageFormat.JPEG)
            {
                // 从全局参数读取压缩质量
                int quality = GlobalParameters.GetIntParam(GlobalParamType.Image, 75);
                var jpegBytes = JpegHelper.ConvertToJpeg444(bitmap, quality);
                // WriteAllBytes replaces any existing file that has the same name.
                File.WriteAllBytes(filePath, jpegBytes);
                return;
            }

            // 其他格式使用 WPF 编码器
            var encoder = GetEncoder(_imageFormat);
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // FileMode.Create also overwrites an existing file of the same name.
            using (var stream = new FileStream(filePath, FileMode.Create))
            {
                encoder.Save(stream);
            }
        }

        /// <summary>
        /// 获取指定格式的编码器
        /// </summary>
        private BitmapEncoder GetEncoder(DropdownImageFormat format)
        {
            // Unknown formats fall back to PNG, matching GetFileExtension so that the file content
            // and its extension agree.
            switch (format)
            {
                case DropdownImageFormat.PNG:
                    return new PngBitmapEncoder();
                case DropdownImageFormat.JPEG:
                    return new JpegBitmapEncoder { QualityLevel = 95 };
                case DropdownImageFormat.BMP:
                    return new BmpBitmapEncoder();
                case DropdownImageFormat.GIF:
                    return new GifBitmapEncoder();
                case DropdownImageFormat.TIFF:
                    return new TiffBitmapEncoder();
                default:
                    return new PngBitmapEncoder();
            }
        }

        /// <summary>
        /// 获取指定格式的文件扩展名
        /// </summary>
        private string GetFileExtension(DropdownImageFormat format)
        {
            switch (format)
            {
                case DropdownImageFormat.PNG:
                    return ".png";
                case DropdownImageFormat.JPEG:
                    return ".jpg";
                case DropdownImageFormat.BMP:
                    return ".bmp";
                case DropdownImageFormat.GIF:
                    return ".gif";
                case DropdownImageFormat.TIFF:
                    return ".tiff";
                default:
                    return ".png";
            }
        }
    }

}
