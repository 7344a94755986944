/*
 * Renders and builds a fixed five-column alarm table widget: row 0 is a title row, the configured
 * Line count gives the data rows, and page numbers are drawn just above the table's top edge.
 * Initial deserializes the JSON attributes and reads font metrics from the font file name. Every
 * OnRender rebuilds _currentData, reading cells from device memory in RUN mode or filling titles
 * in design mode, then paints backgrounds, text, grid and page info. Generate emits display
 * descriptors for the device screen, laying cells out in row-major order from VP with three extra
 * words reserved after row 0. CalculateAddrLen, CalculateCellAddress,
 * CalculatePageInfoStartAddress and Generate each repeat that same address walk, so a change to
 * IsStaticCell, GetStaticCellLength or the per-column data types must be made to agree in all of
 * them.
 */
using VeldeZa.Tools;
using DGUSIconLibrary;
using DGUSUtility.Common;
using DGUSUtility.Tools;
using GalroBex.Attribute;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GalroBex.Widgets
{
    /// <summary>
    /// Cell text lives in _currentData indexed [row, column]; geometry is derived on demand from
    /// Geometry and the attributes, so no layout is cached between calls.
    /// </summary>
    public class DAlarmDisplayWidget : DWidget
    {
        public static readonly string s_widname = "AlarmDisplay";

        /// <summary>
        /// Deserialized attributes, set in Initial and read by the layout, drawing, address and
        /// generation methods, so none of them can run before a successful Initial.
        /// </summary>
        private DAlarmDisplayWidgetAttr Attr;
        /// <summary>
        /// Sized [Line + 1, 5] by InitializeDataArray and reallocated on every call to it, which
        /// OnRender makes each time it paints.
        /// </summary>
        private string[,] _currentData; // 当前显示的数据

        // 字体信息缓存
        private FontInfo _fontInfo;

        /// <summary>
        /// 创建报警显示控件
        /// </summary>
        /// <returns></returns>
        public static DWidget Create(string type, JObject jsonObject)
        {
            // Construction itself does no parsing; Initial does, and a nonzero result makes the
            // factory return null instead of a half-built widget.
            DAlarmDisplayWidget widget = new DAlarmDisplayWidget(type, jsonObject);
            if (widget.Initial() != 0)
            {
                return null;
            }
            return widget;
        }

        public DAlarmDisplayWidget(string type, JObject jsonObj)
            : base(type, jsonObj)
        {
            // Marks the widget as a display-only element for the base class.
            Classification = DWidgetClassification.Display;
        }

        /// <summary>
        /// Order matters here: Attr must exist before anything else, and InitializeFontInfo must
        /// run before InitializeDataArray because reading text in RUN mode uses _fontInfo.Encoding
        /// and formatting numbers uses the font size to size the character budget.
        /// </summary>
        public override int Initial()
        {
            try
            {
                // The whole JSON object is deserialized, so both the base geometry section and the
                // Extends table settings come from the same source.
                Attr = JsonConvert.DeserializeObject<DAlarmDisplayWidgetAttr>(JsonObject.ToString());
                Initial(Attr.Base, Attr.Extends.ND);

                // 初始化字体信息
                InitializeFontInfo();

                // 初始化数据数组
                InitializeDataArray();

                return 0;
            }
            catch (Exception)
            {
                // Any failure, such as malformed JSON or a missing Extends section, is swallowed
                // and reported as -1, which Create turns into null.
                return -1;
            }
        }

        /// <summary>
        /// Returns how many 16-bit words a cell of the given type occupies in the address space;
        /// unknown types count as one word. Only types 0 and 5 are used by this table, so every
        /// numeric cell takes one word.
        /// </summary>
        private int CalculateAddressLengthForDataType(byte dataType)
        {
            // 根据数据类型计算地址占用的长度（单位：字）
            switch (dataType)
            {
                case 0: // 有符号短整型
                case 2: // 无符号BYTE高位字节
                case 3: // 无符号BYTE低位字节
                case 5: // 无符号短整型
                    return 1; // 1个字
                case 1: // 有符号长整型
                case 6: // 无符号长整型
                case 7: // 单精度浮点型
                    return 2; // 2个字
                case 4: // 有符号超长整型
                    return 4; // 4个字
                default:
                    return 1;
            }
        }

        private int RDataType(byte dataType)
        {
            switch (dataType)
            {
                case 3:
                case 5:
                    return 5;
                case 1:
                    return 1;
                case 0:
                case 2:
                    return 0;
                case 7:
                    return 7;
                case 4:
                    return 4;
                case 6:
                    return 6;
                default:
                    return 5;
            }
        }

        // 初始化字体信息
        private void InitializeFontInfo()
        {
            // Starts from an empty FontInfo so a missing Font_ID or an unparsable file name leaves
            // CharWidth at 0, which the check below treats as no font info.
            _fontInfo = new FontInfo();

            // 如果设置了Font_ID，尝试从字体库获取字体文件路径
            if (Attr.Extends.Font_ID > 0)
            {
                // 获取字体文件路径
                string fontPath = IconLibrary.GetFontFilePathById(Attr.Extends.Font_ID);

                // A Font_ID that the icon library cannot resolve yields an empty path and keeps
                // the empty FontInfo.
                if (!string.IsNullOrEmpty(fontPath))
                {
                    // 从字体文件名解析信息
                    string fileName = Path.GetFileNameWithoutExtension(fontPath);
                    // The file name, not the font file contents, supplies the glyph size and
                    // encoding.
                    _fontInfo = ParseFontInfo(fileName);
                }
            }

            // 如果没有解析到字体信息，使用默认值
            if (_fontInfo.CharWidth == 0)
            {
                // The fallback replaces all three values, so when the width did not parse any
                // parsed height and encoding are replaced too. The 24 here also gives the adjusted
                // drawing size of 12 used by CalculateAdjustedFontSize.
                _fontInfo.CharWidth = 24;
                _fontInfo.CharHeight = 24;
                _fontInfo.Encoding = "ASCII";
            }
        }

        // 从字体文件名解析信息
        private FontInfo ParseFontInfo(string fileName)
        {
            // Reads the last three underscore-separated fields as width, height and encoding; for
            // example a name ending in _16_32_GBK gives 16 wide, 32 high and GBK.
            var info = new FontInfo();

            if (string.IsNullOrEmpty(fileName))
            {
                return info;
            }

            // 格式：XBF1010延时_24_24_1_24_24_ASCII
            string[] parts = fileName.Split('_');
            // Names with fewer than six fields return the empty FontInfo, so the caller falls back
            // to 24 by 24 ASCII.
            if (parts.Length < 6)
            {
                return info;
            }

            // 倒数第3个部分是宽度
            if (int.TryParse(parts[parts.Length - 3], out int width))
            {
                // A non-numeric field leaves that dimension at 0 instead of throwing.
                info.CharWidth = width;
            }

            // 倒数第2个部分是高度
            if (int.TryParse(parts[parts.Length - 2], out int height))
            {
                info.CharHeight = height;
            }

            // 最后一个部分是编码方式
            string encoding = parts[parts.Length - 1];
            // Kept as raw text; GetEncodeModeFromString later maps it ignoring case, and any
            // unknown name is treated as ASCII.
            info.Encoding = encoding;

            return info;
        }

        /// <summary>
        /// Rebuilds the cell grid from scratch; in RUN mode the device values are read here, so
        /// every paint shows the latest memory.
        /// </summary>
        private void InitializeDataArray()
        {
            int totalRows = CalculateTotalRows();
            int totalColumns = CalculateTotalColumns();
            _currentData = new string[totalRows, totalColumns];

            // 在设计模式下，初始化空数据（不读取真实地址）
            // 在Run模式下，将从真实地址读取数据
            if (GlobalParameters.GetIntParam(GlobalParamType.Mode, 0) == (int)RunMode.RUN)
            {
                // Run模式：从真实地址读取数据
                UpdateDataFromAddress();
            }
            else
            {
                // 设计模式：初始化空数据
                InitializeTitlesForDesignMode(totalRows, totalColumns);
            }
        }

        /// <summary>
        /// Design mode shows only the title texts; data rows are blanked so the designer renders an
        /// empty table.
        /// </summary>
        private void InitializeTitlesForDesignMode(int totalRows, int totalColumns)
        {
            if (Attr.Extends.Set_Title == 1)
            {
                string[] titles = ParseTitles();
                // Titles beyond the fifth are ignored and missing ones become empty strings; a
                // Title of two entries fills only columns 0 and 1.
                for (int i = 0; i < totalColumns; i++)
                {
                    // 确保有足够的标题
                    _currentData[0, i] = i < titles.Length ? titles[i] : "";
                }
            }

            // When the title row is off the loop starts at row 0, so row 0 is blanked too and
            // stays empty.
            for (int i = Attr.Extends.Set_Title == 1 ? 1 : 0; i < totalRows; i++)
            {
                for (int j = 0; j < totalColumns; j++)
                {
                    _currentData[i, j] = string.Empty;
                }
            }
        }

        /// <summary>
        /// 获取列的水平对齐值（0=左对齐, 1=右对齐, 2=居中）
        /// </summary>
        private byte GetColumnHorizontalAlign(int col)
        {
            // Reparses ALN_Mode on every call; an entry value of 6 keeps only bits 1-0 and becomes
            // 2, centred.
            byte[] colAligns = ParseColumnAligns();
            if (colAligns.Length > col)
            {
                // 仅保留低2位作为水平对齐值
                return (byte)(colAligns[col] & 0x03);
            }
            // Columns without an entry, including every column when Set_ALN_Mode is 0, are centred
            // in the preview, while Generate writes 1 for the same columns.
            return 2; // 默认居中
        }

        private int CalculateTotalColumns()
        {
            // The column count is fixed, and IsStaticCell, the address walks and the column-0 data
            // type all assume exactly these five columns.
            return 5; // 固定5列
        }

        private int CalculateTotalRows()
        {
            // One extra row for row 0, which is always laid out and addressed even when Set_Title
            // is off.
            return Attr.Extends.Line + 1;
        }

        /// <summary>
        /// Distributes Geometry.Width in proportion to the ratios: with ratios 3, 3, 2, 2, 1 (sum
        /// 11) and width 330 the columns are 90, 90, 60, 60 and 30 wide.
        /// </summary>
        private double[] CalculateColumnWidths(int totalColumns)
        {
            double[] columnWidths = new double[totalColumns];

            // 固定总宽度為Geometry.Width
            double totalWidth = Geometry.Width;

            // 解析宽度比例
            double[] ratios = ParseWidthRatios(totalColumns);
            double totalRatio = ratios.Sum();

            // 计算每列的实际宽度
            for (int i = 0; i < totalColumns; i++)
            {
                columnWidths[i] = (ratios[i] / totalRatio) * totalWidth;
            }

            return columnWidths;
        }

        /// <summary>
        /// Splits Width_Ratio on ASCII or full-width semicolons and colons; each column takes its
        /// parsed value, and any missing or non-numeric entry becomes 1, so 3;3;2;2 gives 3, 3, 2,
        /// 2, 1 for five columns.
        /// </summary>
        private double[] ParseWidthRatios(int totalColumns)
        {
            // 如果Set_Width_Ratio为0，直接返回默认比例
            if (string.IsNullOrEmpty(Attr.Extends.Width_Ratio) || Attr.Extends.Set_Width_Ratio == 0)
            {
                // The Width_Ratio text is ignored unless Set_Width_Ratio is nonzero; equal ratios
                // give equal columns.
                double[] defaultRatios = new double[totalColumns];
                for (int i = 0; i < totalColumns; i++)
                {
                    defaultRatios[i] = 1.0; // 默认每列1倍
                }
                return defaultRatios;
            }

            try
            {
                // 解析Width_Ratio字符串，格式为"3；3；2；2"
                string[] ratioStrings = Attr.Extends.Width_Ratio.Split(new[] { ';', '；', '：', ':' });
                double[] ratios = new double[totalColumns];

                // 确保解析出的比例数量与列数一致
                for (int i = 0; i < totalColumns; i++)
                {
                    // Entries past the fifth are ignored.
                    if (i < ratioStrings.Length && double.TryParse(ratioStrings[i], out double ratio))
                    {
                        ratios[i] = ratio;
                    }
                    else
                    {
                        // 如果解析失败或者比例数量不足，使用默认值1
                        ratios[i] = 1.0;
                    }
                }

                return ratios;
            }
            catch
            {
                // 解析失败，使用默认比例
                double[] defaultRatios = new double[totalColumns];
                for (int i = 0; i < totalColumns; i++)
                {
                    defaultRatios[i] = 1.0;
                }
                return defaultRatios;
            }
        }

        private double CalculateRowHeight(int totalRows)
        {
            // 计算行高，Set_Title为1多一行标题
            if (Attr.Extends.Set_Title == 1)
            {
                // 有标题行：总数据行数为 totalRows
                return Geometry.Height / Math.Max(totalRows, 1);
            }
            else
            {
                // 无标题行：排除标题行，总数据行数为 totalRows - 1
                return totalRows > 1 ? Geometry.Height / (totalRows - 1) : Geometry.Height;
            }
        }

        /// <summary>
        /// Per-row height used for positioning: row 0 collapses to 0 when the title is off, so
        /// CalculateCellY for row 1 is then 0 and the data rows start at the top edge.
        /// </summary>
        private double GetRowHeight(int rowIndex, int totalRows)
        {
            if (Attr.Extends.Set_Title == 1)
                return CalculateRowHeight(totalRows);

            // 无标题行时，返回0表示不绘制第0行
            if (rowIndex == 0)
                return 0;

            return CalculateRowHeight(totalRows);
        }

        /// <summary>
        /// Returns an empty array for a blank Title; callers treat missing entries as empty titles.
        /// </summary>
        private string[] ParseTitles()
        {
            // 解析Title字符串，格式为"时间；单位名称；报警描述；报警等级"
            if (string.IsNullOrEmpty(Attr.Extends.Title))
            {
                return new string[0];
            }

            // Only semicolons separate titles, unlike the ratio and alignment strings, which also
            // accept colons.
            return Attr.Extends.Title.Split(new[] { '；', ';' });
        }

        /// <summary>
        /// The order is background, text, grid, then the base mask, so grid lines are painted over
        /// cell text and row fills.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            // Repopulating here makes each paint reflect current device memory in RUN mode;
            // OnAddressValueChanged triggers these repaints through InvalidateVisual.
            InitializeDataArray();
            DrawBackground1(dc); // 绘制背景
            DrawAllCellTexts(dc); // 绘制文字
            DrawGridAndBorder(dc); // 绘制网格线和边框
            DrawDefaultMask(dc); // 绘制默认遮罩
        }

        /// <summary>
        /// Returns how many leading rows to draw. Outside RUN mode, without an address controller,
        /// or with a zero page address the result is 1, so only row 0 is drawn.
        /// </summary>
        private int GetVisibleRowRange()
        {
            // 获取表格总范围
            int totalRows = this.CalculateTotalRows();
            if (GlobalParameters.GetIntParam(GlobalParamType.Mode, 0) == (int)RunMode.RUN &&
                this.AddressController != null)
            {
                // 计算页码信息的起始地址
                ushort pageControlsAddress = this.CalculatePageInfoStartAddress();
                if (pageControlsAddress > 0)
                {
                    // 从页码控制地址的第三个字读取 iRow
                    int iRow = this.AddressController.ReadWORD((ushort)(pageControlsAddress + 2)); // 页码控制地址 + 2

                    return iRow + 1; // iRow 为起始行的索引，进入组态屏的iRow初始值为0
                }
            }
            return 1;
        }

        /// <summary>
        /// Paints, in order, the whole-widget fill, the title strip, the data row fills and the
        /// page slash; later fills cover earlier ones.
        /// </summary>
        private void DrawBackground1(DrawingContext dc)
        {
            int totalRows = CalculateTotalRows();
            int totalColumns = CalculateTotalColumns();
            double[] columnWidths = CalculateColumnWidths(totalColumns);

            // 绘制扩展背景色矩形
            Color backgroundColor = ConvertColor(Attr.Extends.Background_Color);
            // Fills the whole widget first so areas outside any row, such as the zero-height title
            // area, still get Background_Color.
            dc.DrawRectangle(new SolidColorBrush(backgroundColor), null,
                new Rect(0, 0, Geometry.Width, Geometry.Height));

            // 如果有标题行，绘制标题背景色
            if (Attr.Extends.Set_Title == 1)
            {
                // With the title on, GetRowHeight returns the shared row height, so this check
                // only skips the strip when Geometry.Height gives a zero height.
                double titleHeight = GetRowHeight(0, totalRows);
                if (titleHeight > 0)
                {
                    Color titleBgColor = ConvertColor(Attr.Extends.Title_BC);
                    for (int i = 0; i < totalColumns; i++)
                    {
                        double cellX = CalculateCellX(i, columnWidths);
                        double cellWidth = columnWidths[i];
                        dc.DrawRectangle(new SolidColorBrush(titleBgColor), null,
                            new Rect(cellX, 0, cellWidth, titleHeight));
                    }
                }
            }

            // 绘制表格行背景色（第0行为标题行）
            int startDataRow = 1;

            // Draws only the Line data rows, rows 1 to Line; the title row was handled above.
            for (int dataRow = 0; dataRow < Attr.Extends.Line; dataRow++)
            {
                int row = startDataRow + dataRow;
                double rowHeight = GetRowHeight(row, totalRows);
                if (rowHeight <= 0)
                    continue;

                // 选择背景色
                ushort bgColor = Attr.Extends.Background_Color;
                // Odd dataRow values are table rows 2, 4 and so on;
                // GenerateRowBackgroundIconVariable gives those same rows the second icon,
                // startIconId + 1, so preview and device agree.
                if (Attr.Extends.Set_BC2 == 1 && dataRow % 2 == 1) // 第2、4行使用BC2
                {
                    bgColor = Attr.Extends.Background_Color2;
                }
                Color rowBgColor = ConvertColor(bgColor);

                double cellY = CalculateCellY(row, totalRows);

                // 绘制当前行的每一列
                for (int col = 0; col < totalColumns; col++)
                {
                    double cellX = CalculateCellX(col, columnWidths);
                    double cellWidth = columnWidths[col];
                    dc.DrawRectangle(new SolidColorBrush(rowBgColor), null,
                        new Rect(cellX, cellY, cellWidth, rowHeight));
                }
            }

            // 绘制分页信息
            if (Attr.Extends.Page_Display == 1)
            {
                // The slash belongs to the background, so DrawBackground also produces it; the
                // numbers themselves come later from DrawPageInfoControls.
                DrawPageInfoSlashOnBackground(dc);
            }
        }

        /// <summary>
        /// Draws a one-pixel diagonal in Text_Color between the current-page box and the total-page
        /// box above the table's top edge.
        /// </summary>
        private void DrawPageInfoSlashOnBackground(DrawingContext dc)
        {
            try
            {
                if (Attr.Extends.Page_Display == 0) return;

                // 计算元素大小
                int fontSize = CalculateAdjustedFontSize();
                double width = fontSize;
                double height = fontSize * 5;

                // 计算右上角位置
                // 左下角坐标
                double x1 = Geometry.Width - (fontSize * 11);
                double y1 = -fontSize - 10;
                // 右上角坐标
                double x2 = Geometry.Width - (fontSize * 5);
                double y2 = -fontSize - 10;

                // 与Draw方法保持一致的坐标计算
                // 左下角坐标
                double slashLeftBottomX = x1 + height;
                // With font size 12 and width 300, x1 is 168 and y1 is -22, so the slash runs from
                // (228, -10), the right and bottom edge of the current-page box, to (240, -22),
                // the left and top edge of the total-page box.
                double slashLeftBottomY = y1 + width;

                // 右上角坐标
                double slashRightTopX = x2;
                double slashRightTopY = y2;

                // 创建画笔
                Brush brush = new SolidColorBrush(ConvertColor(Attr.Extends.Text_Color));
                Pen pen = new Pen(brush, 1);

                // 绘制从左下至右上的斜线
                dc.DrawLine(pen, new Point(slashLeftBottomX, slashLeftBottomY), new Point(slashRightTopX, slashRightTopY));
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Draws current and total page numbers in two boxes above the widget's top edge; outside
        /// RUN mode or without readable addresses it shows 1 and 10.
        /// </summary>
        private void DrawPageInfoControls(DrawingContext dc)
        {
            if (Attr.Extends.Page_Display == 0)
            {
                return;
            }

            // 默认值
            string currentPage = "1";
            string totalPageValue = "10";

            // 读取实时页码信息
            if (GlobalParameters.GetIntParam(GlobalParamType.Mode, 0) == (int)RunMode.RUN
                && this.AddressController != null)
            {
                ushort pageControlsAddress = this.CalculatePageInfoStartAddress();
                if (pageControlsAddress > 0)
                {
                    // 分别读取两个控制地址
                    object currentPageValue = this.AddressController.ReadUInt16(pageControlsAddress);
                    if (currentPageValue != null)
                    {
                        // Formatted as signed short with no column (col -1), so the width is five
                        // times this.FontSize and one character is kept back for a sign; a value
                        // that does not fit is cut to its last digits, and a box with no room
                        // gives empty text, which draws nothing.
                        currentPage = FormatValueForCell(currentPageValue, 0, -1, -1);
                    }

                    object tempTotalPage = this.AddressController.ReadUInt16((ushort)(pageControlsAddress + 1));
                    if (tempTotalPage != null)
                    {
                        totalPageValue = FormatValueForCell(tempTotalPage, 0, -1, -1);
                    }
                }
            }

            // 计算总页数宽度
            int fontSize = CalculateAdjustedFontSize();
            double boxHeight = fontSize;
            // Each page number is placed in a box five font sizes wide (boxWidth) and one font
            // size high (boxHeight). The positions match the descriptors Generate builds for the
            // page cells.
            double boxWidth = fontSize * 5;

            // 计算右上角位置
            double currentPageX = Geometry.Width - (fontSize * 11);
            // Negative Y places both boxes above the widget: with font size 12 they span y = -22
            // to -10, the current page starting at Width - 132 and the total at Width - 60.
            double currentPageY = -fontSize - 10;
            double totalPageX = Geometry.Width - (fontSize * 5);
            double totalPageY = -fontSize - 10;
            
            // 尝试使用字库绘制
            if (GlobalParameters.GetIntParam(GlobalParamType.Mode, 0) == (int)RunMode.RUN)
            {
                // Bitmap glyphs are used only in RUN mode and only when the font file exists;
                // otherwise both numbers fall through to WPF text.
                string fontPath = IconLibrary.GetFontFilePathById(Attr.Extends.Font_ID);
                if (!string.IsNullOrEmpty(fontPath) && File.Exists(fontPath))
                {
                    // 绘制当前页码（左侧，不覆盖斜线）
                    DrawPageInfoControlWithFont(dc, currentPage,
                         currentPageX, currentPageY, boxWidth, boxHeight, 0, fontPath);

                    // 绘制总页数（右侧）
                    DrawPageInfoControlWithFont(dc, totalPageValue,
                        totalPageX, totalPageY, boxWidth, boxHeight, 1, fontPath);
                    return;
                }
            }

            // 备选方案：使用WPF文本元素
            DrawPageInfoControlFallback(dc, currentPage, currentPageX, currentPageY, boxWidth, boxHeight, 0);
            DrawPageInfoControlFallback(dc, totalPageValue,
                totalPageX, totalPageY, boxWidth, boxHeight, 1);
        }

        /// <summary>
        /// Draws page text from font-library glyphs at the adjusted half-width size, left-aligned
        /// for type 0 and right-aligned for type 1, vertically centred in the box.
        /// </summary>
        private void DrawPageInfoControlWithFont(DrawingContext dc, string text, double x, double y,
            double width, double height, int type, string fontPath)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            // 确定文本颜色
            ushort textColor = Attr.Extends.Text_Color;

            // 计算同比例字体大小
            int adjustedFontSize = CalculateAdjustedFontSize();

            // 使用字库FontLibraryReader绘制文本
            Dictionary<char, BitmapSource> characterImages =
                FontLibraryReader.GetCharacterBitmaps(text, fontPath, (ushort)adjustedFontSize, (ushort)adjustedFontSize);

            // No glyphs at all sends the whole text to the WPF fallback; a partial set draws just
            // the characters found.
            if (characterImages == null || characterImages.Count == 0)
            {
                // 回退到WPF文本
                DrawPageInfoControlFallback(dc, text, x, y, width, height, type);
                return;
            }

            // 确定文本颜色
            int rgb = Utility.Rgb565To888(textColor);
            Color color = Color.FromRgb(
                (byte)((rgb >> 16) & 0xFF),
                (byte)((rgb >> 8) & 0xFF),
                (byte)(rgb & 0xFF)
            );

            // 使用同比例字体大小
            int charW = adjustedFontSize;
            int charH = adjustedFontSize;


            // 文本对齐处理：左对齐、右对齐、居中对齐
            // 计算文本总宽度
            double textTotalWidth = 0;
            // Every character is assumed to be one adjusted font size wide: two digits at size 12
            // take 24 pixels.
            foreach (char c in text)
            {
                textTotalWidth += charW;
            }
            // Any type other than 0 or 1 would be centred.
            byte align = 0x02;
            // 左对齐：当前页码
            if (type == 0)
            {
                align = 0;
            }
            // 右对齐：总页数
            else if (type == 1)
            {
                align = 1;
            }
            // 根据对齐方式设置文本起始X坐标
            double textStartX = x;
            if (align == 1) // 右对齐
            {
                // Right alignment: in a 60-pixel box, text 24 pixels wide starts 36 pixels into
                // the box.
                textStartX = x + width - textTotalWidth;
            }
            else if (align == 2) // 居中对齐
            {
                textStartX = x + (width - textTotalWidth) / 2;
            }

            // 垂直居中 - 确保与斜线中点对齐
            double startY = y + (height - charH) / 2; // 使用height计算中点

            // 绘制文本中的每个字符
            double currentX = textStartX;
            // Characters missing from the glyph set are skipped without advancing X, so later
            // glyphs close the gap.
            foreach (char character in text)
            {
                if (characterImages.TryGetValue(character, out BitmapSource finalImage) && finalImage != null)
                {

                    // 着色
                    BitmapSource coloredImage = ColorizeBitmap(finalImage, color);
                    if (coloredImage != null)
                    {
                        dc.DrawImage(coloredImage,
                            new Rect(currentX, startY, charW, charH));
                    }

                    // X advances even when colouring returns null, leaving a blank slot instead of
                    // shifting later glyphs.
                    currentX += charW;
                }
            }
        }

        /// <summary>
        /// WPF text version of the page numbers, drawn at the adjusted size in the Microsoft YaHei
        /// typeface; type 0 starts at the box's left edge and type 1 ends at its right edge.
        /// </summary>
        private void DrawPageInfoControlFallback(DrawingContext dc, string text,
            double x, double y, double width, double height, int type)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            // 确定文本颜色
            ushort textColor = Attr.Extends.Text_Color;

            int rgb = Utility.Rgb565To888(textColor);
            Color color = Color.FromRgb(
                (byte)((rgb >> 16) & 0xFF),
                (byte)((rgb >> 8) & 0xFF),
                (byte)(rgb & 0xFF)
            );

            int adjustedFontSize = CalculateAdjustedFontSize();

            Typeface typeface = new Typeface("Microsoft YaHei");
            FormattedText formattedText = new FormattedText(
                text, CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight,
                typeface, adjustedFontSize, new SolidColorBrush(color), 1.0
            );

            // 水平位置 - 根据上下文Type定义对齐方式
            double textX = x;

            if (type == 0) // 左对齐只有斜线左下端的当前页码和右上端的总页数
            {
                textX = x;
            }
            else if (type == 1) // 右对齐 
            {
                // Uses the measured width, so right alignment holds for proportional digits.
                textX = x + width - formattedText.Width;
            }
            // 垂直居中 - 确保与斜线中点对齐
            double textY = y + (height - formattedText.Height) / 2; // 使用height计算中点

            dc.DrawText(formattedText, new Point(textX, textY));
        }

        /// <summary>
        /// Returns the address of the first reserved page word, which follows the title row: VP
        /// plus five times Len_Title, so VP 0x1000 with Len_Title 8 gives 0x1028.
        /// </summary>
        private ushort CalculatePageInfoStartAddress()
        {
            int totalRows = this.CalculateTotalRows();
            int totalColumns = this.CalculateTotalColumns();
            ushort currentAddress = this.Attr.Extends.VP;

            // 计算表格区域的总地址长度（与Generate方法中的循环一致）
            for (int row = 0; row <= 1; row++)
            {
                for (int col = 0; col < totalColumns; col++)
                {
                    // 检查是否为静态文本
                    if (IsStaticCell(row, col))
                    {
                        currentAddress += (ushort)GetStaticCellLength(row, col);
                    }
                    else
                    {
                        byte dataType = 0;
                        if (col == 0) // 时间列（假设使用时间类型）
                        {
                            dataType = 5; // 无符号短整型
                        }
                        int addressLength = this.CalculateAddressLengthForDataType(dataType);
                        currentAddress += (ushort)addressLength;
                    }
                }

                if (row == 0)
                {
                    // The loop exits after row 0, so row 1 never contributes; all of row 0 is
                    // static, so only Len_Title adds up.
                    return currentAddress; // 返回起始地址
                }
            }

            return this.Attr.Extends.VP;
        }

        /// <summary>
        /// Sums the heights of the rows above, using the zero height of row 0 when the title is
        /// off; with the title on and 40-pixel rows, row 3 starts at 120.
        /// </summary>
        private double CalculateCellY(int row, int totalRows)
        {

            double cellY = 0;
            for (int i = 0; i < row; i++)
            {
                cellY += GetRowHeight(i, totalRows);
            }

            return cellY;
        }

        /// <summary>
        /// RUN-mode text path: falls back wholesale to the WPF version when the font file is
        /// missing, otherwise draws rows 0 through GetVisibleRowRange() - 1 with bitmap glyphs.
        /// </summary>
        private void DrawAllCellTextsWithFont(DrawingContext dc, int totalRows, int totalColumns,
            double[] columnWidths, double rowHeight)
        {
            // 检查字体文件是否存在
            string fontPath = IconLibrary.GetFontFilePathById(Attr.Extends.Font_ID);
            if (string.IsNullOrEmpty(fontPath) || !File.Exists(fontPath))
            {
                DrawAllCellTextsFallback(dc, totalRows, totalColumns, columnWidths, rowHeight);
                return;
            }

            int visibleRows = this.GetVisibleRowRange();
            totalRows = Math.Min(visibleRows, totalRows);

            // 获取对齐模式数组
            byte[] colAligns = ParseColumnAligns();

            // 绘制每一行的每一列
            for (int row = 0; row < totalRows; row++)
            {
                // 绘制表格单元格
                for (int col = 0; col < totalColumns; col++)
                {
                    // 静态文本单元格
                    if (IsStaticCell(row, col))
                    {
                        // Static cells are cut to their word length before drawing; numeric cells
                        // show the already formatted number.
                        DrawCellTextWithFont(dc, row, col, columnWidths, rowHeight, fontPath, colAligns,
                            (ushort)GetStaticCellLength(row, col));
                    }
                    // 基础可变单元格
                    else
                    {
                        DrawBasicVariableCellWithFont(dc, row, col, columnWidths, rowHeight, fontPath, colAligns);
                    }
                }
            }
        }

        /// <summary>
        /// Draws one numeric cell with glyphs at the adjusted size. The character budget only
        /// decides whether anything is drawn; the text was already trimmed by FormatValueForCell.
        /// </summary>
        private void DrawBasicVariableCellWithFont(DrawingContext dc, int row, int col,
            double[] columnWidths, double rowHeight, string fontPath, byte[] colAlign)
        {
            // 基础可变单元格的绘制逻辑
            string text = _currentData[row, col];
            if (string.IsNullOrEmpty(text))
                return;

            // 计算单元格位置和大小
            double cellX = CalculateCellX(col, columnWidths);
            // Position uses the full row count and GetRowHeight, so the cell lands exactly where
            // its background row was filled.
            double cellY = CalculateCellY(row, CalculateTotalRows());
            double cellWidth = columnWidths[col];
            double cellHeight = GetRowHeight(row, CalculateTotalRows());

            // 根据列计算字节长度和对应的数字位数
            byte dataType = 0;
            // Column 0 is type 5 (unsigned word) and column 3 type 0 (signed word), the same
            // choice made in every address walk and in Generate.
            if (col == 0) // 时间列（假设使用时间类型）
            {
                dataType = 5; // 示例类型
            }

            // 计算当前列能容纳的最大字符数
            int maxCharacters = this.CalculateMaxCharactersInCell(cellWidth, dataType);
            // A cell narrower than one adjusted character plus one pixel shows nothing; at size 12
            // that means below 13 pixels.
            if (maxCharacters <= 0)
            {
                return;
            }

            // 确定文本颜色
            ushort textColor = Attr.Extends.Text_Color;

            // 计算同比例字体大小
            int adjustedFontSize = CalculateAdjustedFontSize();

            // Glyphs are requested square at the adjusted size, half the font file's width, so
            // numbers appear smaller than static text, which is drawn at the full CharWidth by
            // CharHeight.
            Dictionary<char, BitmapSource> characterImages =
                FontLibraryReader.GetCharacterBitmaps(text, fontPath, (ushort)adjustedFontSize, (ushort)adjustedFontSize);

            if (characterImages == null || characterImages.Count == 0)
            {
                // 回退到WPF文本
                DrawBasicVariableCellFallback(dc, text, row, col, cellX, cellY, cellWidth, cellHeight, textColor);
                return;
            }

            // 确定文本颜色
            int rgb = Utility.Rgb565To888(textColor);
            Color color = Color.FromRgb(
                (byte)((rgb >> 16) & 0xFF),
                (byte)((rgb >> 8) & 0xFF),
                (byte)(rgb & 0xFF)
            );

            // 使用同比例字体大小
            int charWidth = adjustedFontSize;
            int charHeight = adjustedFontSize;

            // 文本对齐处理：根据列的水平对齐模式设置
            byte align = 2; // 默认居中
            // Without an alignment entry the cell stays centred.
            if (colAlign.Length > col)
            {
                // 仅保留低2位作为水平对齐值（与设计器侧解析逻辑一致）
                align = (byte)(colAlign[col] & 0x03);
            }
            // 计算文本总宽度
            double textTotalWidth = 0;
            foreach (char c in text)
            {
                textTotalWidth += charWidth;
            }

            // 根据对齐方式设置文本起始X坐标
            double textStartX = cellX;
            if (align == 1) // 右对齐
            {
                textStartX = cellX + cellWidth - textTotalWidth;
            }
            else if (align == 2) // 居中对齐
            {
                textStartX = cellX + (cellWidth - textTotalWidth) / 2;  // 考虑文本总宽度计算居中位置
            }

            // 垂直居中
            double startY = cellY + (cellHeight - charHeight) / 2;

            // 绘制文本中的每个字符
            double currentX = textStartX;
            foreach (char character in text)
            {
                if (characterImages.TryGetValue(character, out BitmapSource finalImage) && finalImage != null)
                {
                    // 着色
                    BitmapSource coloredImage = ColorizeBitmap(finalImage, color);
                    if (coloredImage != null)
                    {
                        dc.DrawImage(coloredImage,
                            new Rect(currentX, startY, charWidth, charHeight));
                    }

                    currentX += charWidth;
                }
            }
        }

        /// <summary>
        /// Draws one static text cell with full-size glyphs, wrapping inside the cell. It measures
        /// all wrapped lines first to centre the block vertically, then draws line by line and
        /// stops at the first line that would pass the cell bottom.
        /// </summary>
        private void DrawCellTextWithFont(DrawingContext dc, int row, int col,
            double[] columnWidths, double rowHeight, string fontPath, byte[] colAlign, ushort len)
        {
            string text = _currentData[row, col];
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            // 按照字段长度截断文本
            if (text.Length > len)
            {
                // The word count from GetStaticCellLength is used as a character limit here: a
                // 16-word cell shows at most 16 characters.
                text = text.Substring(0, len);
            }

            // 计算单元格位置和大小
            double cellX = CalculateCellX(col, columnWidths);
            double cellY = CalculateCellY(row, CalculateTotalRows());
            double cellWidth = columnWidths[col];
            double cellHeight = GetRowHeight(row, CalculateTotalRows());

            // 简化的自动换行逻辑
            int charW = _fontInfo.CharWidth;
            // A cell narrower than one glyph draws nothing, so very thin columns stay blank rather
            // than overflowing.
            if (cellWidth < charW)
            {
                return;
            }

            // 确定文本颜色
            ushort textColor = Attr.Extends.Text_Color;
            // Only row 0 with the title on uses Title_Color; with the title off row 0 has zero
            // height.
            if (row == 0 && Attr.Extends.Set_Title == 1)
            {
                textColor = Attr.Extends.Title_Color;
            }

            // Glyphs here are the font file's own size, unlike numeric cells, which use the
            // half-size adjusted value.
            Dictionary<char, BitmapSource> characterImages =
                FontLibraryReader.GetCharacterBitmaps(text, fontPath, (ushort)_fontInfo.CharWidth, (ushort)_fontInfo.CharHeight);


            if (characterImages == null || characterImages.Count == 0)
            {
                // 回退到WPF文本
                DrawTextInCellFallback(dc, text, cellX, cellY, cellWidth, cellHeight, textColor, (ushort)GetStaticCellLength(row, col), GetColumnHorizontalAlign(col));
                return;
            }

            // 确定文本颜色
            int rgb = Utility.Rgb565To888(textColor);
            Color color = Color.FromRgb(
                (byte)((rgb >> 16) & 0xFF),
                (byte)((rgb >> 8) & 0xFF),
                (byte)(rgb & 0xFF)
            );

            // 使用实际字体信息
            int charH = _fontInfo.CharHeight;
            byte align = 2; // 默认居中对齐
            if (colAlign.Length > col)
            {
                // 仅保留低2位作为水平对齐值（与设计器侧解析逻辑一致）
                align = (byte)(colAlign[col] & 0x03);
            }
            // 自动换行处理
            string[] lines = text.Split('\n');
            // First pass: the total height of all wrapped lines, used only for vertical centring.
            double totalTextHeight = 0;
            int actualLineCount = 0;

            // 计算总文本高度
            foreach (string line in lines)
            {
                // An empty segment, as between two consecutive newlines, still takes one glyph
                // height.
                if (string.IsNullOrEmpty(line))
                {
                    totalTextHeight += charH;
                    continue;
                }

                int charIndex = 0;
                int foldingCount = 0;
                double folderHeight = 0;

                // Each iteration takes as many fixed-width glyphs as fit: with cellWidth 100 and
                // charW 24, four glyphs (96 pixels) fit and a fifth would reach 120.
                while (charIndex < line.Length)
                {
                    double currentW = 0;
                    int actualCharsInLine = 0;

                    // 添加字符直到超出单元格宽度
                    for (int i = charIndex; i < line.Length; i++)
                    {
                        double charWidth = charW + (i > charIndex ? 0 : 0);

                        if (currentW + charWidth > cellWidth)
                        {
                            if (actualCharsInLine > 0)
                                break;
                        }

                        currentW += charWidth;
                        actualCharsInLine++;

                        if (actualCharsInLine >= line.Length - charIndex
                            || actualCharsInLine >= len - charIndex)
                            break;
                    }

                    // At least one character is taken per wrapped line, so charIndex always
                    // advances and the loop ends.
                    if (actualCharsInLine == 0)
                    {
                        actualCharsInLine = 1; // 至少绘制一个字符
                    }

                    charIndex += actualCharsInLine;

                    double folderY = charH + (foldingCount > 0 ? 0 : 0); // 行间距
                    folderHeight += folderY;
                    foldingCount++;
                }

                totalTextHeight += folderHeight;
                actualLineCount++;
            }

            // 垂直居中
            double topEdging = 0;
            if (totalTextHeight > 0)
            {
                // A block taller than the cell gives a negative margin: ten characters 24 wide in
                // a 100 by 50 cell wrap into 4, 4 and 2 (72 high), so drawing starts 11 pixels
                // above cellY.
                topEdging = (cellHeight - totalTextHeight) / 2;
            }

            double currentH = cellY + topEdging;
            // 绘制文本，处理自动换行
            foreach (string line in lines)
            {
                if (string.IsNullOrEmpty(line))
                {
                    currentH += charH;
                    continue;
                }

                int charIndex = 0;
                int foldingCount = 0;

                // Continuing that example, lines start at cellY - 11 and cellY + 13; the third
                // would start at cellY + 37, past cellY + 26 (bottom minus one glyph), so only two
                // lines are drawn.
                while (charIndex < line.Length)
                {
                    // 如果超出单元格高度，跳出换行
                    if (currentH > cellY + cellHeight - charH - 0)
                        break;

                    double currentW = 0;
                    int actualCharsInLine = 0;

                    // 计算这一行能放下的字符数
                    for (int i = charIndex; i < line.Length; i++)
                    {
                        double charWidth = charW + (i > charIndex ? 0 : 0);

                        if (currentW + charWidth > cellWidth)
                        {
                            if (actualCharsInLine > 0)
                                break;
                        }

                        currentW += charWidth;
                        actualCharsInLine++;

                        if (actualCharsInLine >= line.Length - charIndex
                            || actualCharsInLine >= len - charIndex)
                            break;
                    }

                    if (actualCharsInLine == 0)
                    {
                        actualCharsInLine = 1; // 至少绘制一个字符
                    }

                    string currentLine = line.Substring(charIndex, actualCharsInLine);
                    charIndex += actualCharsInLine;

                    double folderY = charH + (foldingCount > 0 ? 0 : 0); // 行间距

                    // 根据对齐方式计算X
                    double folderX = cellX;

                    // ========== 计算一行的总宽度（需要预先遍历字符计算）==========
                    double lineTotalWidth = 0;
                    foreach (char c in currentLine)
                    {
                        lineTotalWidth += charW; // 简化计算：所有字符都按固定字宽计算
                    }

                    // Each wrapped line is aligned on its own, so the short last line of a centred
                    // block is centred separately.
                    if (align == 1) // 右对齐
                    {
                        folderX = cellX + cellWidth - lineTotalWidth;
                    }
                    else if (align == 2) // 居中对齐
                    {
                        folderX = cellX + (cellWidth - lineTotalWidth) / 2;
                    }
                    else // 左对齐
                    {
                        folderX = cellX;
                    }

                    // ========== 开始绘制 ==========
                    double startX = folderX;
                    foreach (char character in currentLine)
                    {
                        if (characterImages.TryGetValue(character, out BitmapSource finalImage) && finalImage != null)
                        {
                            // 着色
                            BitmapSource coloredImage = ColorizeBitmap(finalImage, color);
                            if (coloredImage != null)
                            {
                                dc.DrawImage(coloredImage,
                                    new Rect(startX, currentH, charW, charH));
                            }
                            startX += charW;
                        }
                    }

                    currentH += folderY;
                    foldingCount++;
                }
            }
        }

        // 回退方法：当没有字体图标时使用WPF文本
        private void DrawTextInCellFallback(DrawingContext dc, string text,
            double cellX, double cellY, double cellWidth, double cellHeight, ushort textColor, ushort len, byte hAlign = 2)
        {
            // WPF counterpart of DrawCellTextWithFont with the same two-pass wrap, but widths are
            // measured per character with FormattedText at an em size equal to CharWidth in
            // Microsoft YaHei.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            // 按照字段长度截断文本
            if (text.Length > len)
            {
                text = text.Substring(0, len);
            }

            int rgb = Utility.Rgb565To888(textColor);
            Color color = Color.FromRgb(
                (byte)((rgb >> 16) & 0xFF),
                (byte)((rgb >> 8) & 0xFF),
                (byte)(rgb & 0xFF)
            );

            // 获取字体信息用于计算
            int charW = _fontInfo?.CharWidth ?? 24;
            // The glyph width still serves as the minimum cell width, as in the bitmap path, even
            // though the real characters are measured.
            if (cellWidth < charW)
            {
                return;
            }

            Typeface typeface = new Typeface("Microsoft YaHei");

            string[] lines = text.Split('\n');
            double textActualHeight = 0;
            int totalLines = 0;

            foreach (string line in lines)
            {
                if (string.IsNullOrEmpty(line))
                {
                    FormattedText singleChar = new FormattedText(
                        " ", CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight,
                        typeface, charW, new SolidColorBrush(color), 1.0
                    );
                    textActualHeight += singleChar.Height;
                }
                else
                {
                    int charIndex = 0;
                    int foldingCount = 0;
                    double folderHeight = 0;

                    while (charIndex < line.Length)
                    {
                        double currentW = 0;
                        int charCount = 0;

                        for (int i = charIndex; i < line.Length; i++)
                        {
                            // Each character is measured separately, so the running width ignores
                            // kerning between neighbours.
                            FormattedText charText = new FormattedText(
                                line[i].ToString(), CultureInfo.CurrentCulture,
                                System.Windows.FlowDirection.LeftToRight,
                                typeface, charW, new SolidColorBrush(color), 1.0
                            );

                            double charWidth = charText.Width + (i > charIndex ? 0 : 0);

                            if (currentW + charWidth > cellWidth)
                            {
                                if (charCount > 0)
                                    break;
                            }

                            currentW += charWidth;
                            charCount++;

                            if (charCount >= line.Length - charIndex
                                || charCount >= len - charIndex)
                                break;
                        }

                        if (charCount == 0)
                        {
                            charCount = 1;
                        }

                        charIndex += charCount;

                        // Line height is measured from the first character of the whole source
                        // line, not of the wrapped piece, and reused for every wrapped piece of
                        // that line.
                        FormattedText measureText = new FormattedText(
                            line.Length > 0 ? line[0].ToString() : " ",
                            CultureInfo.CurrentCulture,
                            System.Windows.FlowDirection.LeftToRight,
                            typeface, charW, new SolidColorBrush(color), 1.0
                        );

                        double folderY = measureText.Height + (foldingCount > 0 ? 0 : 0);
                        folderHeight += folderY;
                        foldingCount++;
                    }

                    textActualHeight += folderHeight;
                    totalLines++;
                }
            }

            // A block taller than the cell again starts above cellY, as in the bitmap path.
            double topEdging = (cellHeight - textActualHeight) / 2;

            double currentY = cellY + topEdging;

            foreach (string line in lines)
            {
                if (string.IsNullOrEmpty(line))
                {
                    FormattedText singleChar = new FormattedText(
                        " ", CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight,
                        typeface, charW, new SolidColorBrush(color), 1.0
                    );
                    currentY += singleChar.Height;
                }
                else
                {
                    int charIndex = 0;
                    int foldingCount = 0;

                    while (charIndex < line.Length)
                    {
                        FormattedText measureChar = new FormattedText(
                            line.Length > 0 ? line[0].ToString() : " ",
                            CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight,
                            typeface, charW, new SolidColorBrush(color), 1.0
                        );

                        // Stops when the next line's top would be below the cell bottom minus one
                        // line height.
                        if (currentY > cellY + cellHeight - measureChar.Height - 0)
                            break;

                        double currentW = 0;
                        int charCount = 0;

                        for (int i = charIndex; i < line.Length; i++)
                        {
                            FormattedText charText = new FormattedText(
                                line[i].ToString(), CultureInfo.CurrentCulture,
                                System.Windows.FlowDirection.LeftToRight,
                                typeface, charW, new SolidColorBrush(color), 1.0
                            );

                            double charWidth = charText.Width + (i > charIndex ? 0 : 0);

                            if (currentW + charWidth > cellWidth)
                            {
                                if (charCount > 0)
                                    break;
                            }

                            currentW += charWidth;
                            charCount++;

                            if (charCount >= line.Length - charIndex
                                || charCount >= len - charIndex)
                                break;
                        }

                        if (charCount == 0)
                        {
                            charCount = 1;
                        }

                        string actualLine = line.Substring(charIndex, charCount);
                        charIndex += charCount;

                        // Each wrapped piece becomes one FormattedText so alignment uses its
                        // measured width.
                        FormattedText formattedText = new FormattedText(
                            actualLine,
                            CultureInfo.CurrentCulture,
                            System.Windows.FlowDirection.LeftToRight,
                            typeface,
                            charW,
                            new SolidColorBrush(color),
                            1.0
                        );

                        // 计算X坐标（根据水平对齐参数）
                        double textX = cellX;
                        if (hAlign == 1) // 右对齐
                        {
                            textX = cellX + cellWidth - formattedText.Width;
                        }
                        else if (hAlign == 2) // 居中对齐
                        {
                            textX = cellX + (cellWidth - formattedText.Width) / 2;
                        }
                        // 左对齐默认已经是cellX

                        Point textPos = new Point(textX, currentY);
                        dc.DrawText(formattedText, textPos);

                        // Advances by the piece's own height, which can differ from the
                        // first-character height used while measuring.
                        currentY += formattedText.Height;
                        foldingCount++;
                    }
                }
            }
        }

        /// <summary>
        /// Chooses the bitmap-glyph path in RUN mode and WPF text in design mode, then draws the
        /// page numbers, which sit outside the table above its top edge.
        /// </summary>
        private void DrawAllCellTexts(DrawingContext dc)
        {
            int totalRows = CalculateTotalRows();
            int totalColumns = CalculateTotalColumns();
            double[] columnWidths = CalculateColumnWidths(totalColumns);
            double rowHeight = CalculateRowHeight(totalRows);

            // 运行模式使用字库绘制
            if (GlobalParameters.GetIntParam(GlobalParamType.Mode, 0) == (int)RunMode.RUN)
            {
                DrawAllCellTextsWithFont(dc, totalRows, totalColumns, columnWidths, rowHeight);
            }
            else
            {
                DrawAllCellTextsFallback(dc, totalRows, totalColumns, columnWidths, rowHeight);
            }

            // 绘制分页显示
            DrawPageInfoControls(dc);
        }

        /// <summary>
        /// Draws the visible rows with WPF text. Title cells use Title_Color when the title is on.
        /// </summary>
        private void DrawAllCellTextsFallback(DrawingContext dc, int totalRows, int totalColumns,
            double[] columnWidths, double rowHeight)
        {
            // In design mode GetVisibleRowRange returns 1, so the preview shows only the title
            // row.
            int visibleRows = this.GetVisibleRowRange();
            totalRows = Math.Min(visibleRows, totalRows);

            for (int row = 0; row < totalRows; row++)
            {
                for (int col = 0; col < totalColumns; col++)
                {
                    if (IsStaticCell(row, col))
                    {
                        // Static cells pass their word length, so the text is cut to it, and the
                        // column's alignment from ALN_Mode.
                        DrawTextInCellFallback(dc, _currentData[row, col], CalculateCellX(col, columnWidths),
                            CalculateCellY(row, CalculateTotalRows()), columnWidths[col], rowHeight,
                            (row == 0 && Attr.Extends.Set_Title == 1) ? Attr.Extends.Title_Color : Attr.Extends.Text_Color,
                            (ushort)GetStaticCellLength(row, col), GetColumnHorizontalAlign(col));
                    }
                    else
                    {
                        // Numeric cells always use Text_Color; title colouring applies only to
                        // static row-0 cells.
                        DrawBasicVariableCellFallback(dc, _currentData[row, col], row, col, CalculateCellX(col, columnWidths),
                             CalculateCellY(row, CalculateTotalRows()), columnWidths[col], rowHeight, Attr.Extends.Text_Color);
                    }
                }
            }
        }

        /// <summary>
        /// WPF text version of a numeric cell, also used for page numbers when isPageInfo is set;
        /// the text is drawn unwrapped at the adjusted size and centred vertically.
        /// </summary>
        private void DrawBasicVariableCellFallback(DrawingContext dc,
        string text, int row, int col, double cellX, double cellY, double cellWidth, double cellHeight,
        ushort textColor, bool isPageInfo = false, int pageInfoType = 0)
        {
            // 回退方法：使用WPF文本元素绘制基础可变单元格

            // 如果没有数据，使用默认值
            if (string.IsNullOrEmpty(text))
            {
                // Empty page-number text defaults to 1 for the current page and 10 for the total;
                // empty cell text stays empty and draws nothing visible.
                text = isPageInfo ? (pageInfoType == 0 ? "1" : "10") : "";
            }

            // 不显示分页信息时直接返回
            if (isPageInfo && Attr.Extends.Page_Display == 0)
            {
                return;
            }

            // 根据列计算字节长度和对应的数字位数
            byte dataType = 0;
            if (col == 0) // 时间列（假设使用时间类型）
            {
                dataType = 5; // 示例类型
            }

            // 计算当前列能容纳的最大字符数
            int maxCharacters = this.CalculateMaxCharactersInCell(cellWidth, dataType);
            // Page numbers are drawn even when no character fits the box; ordinary cells are
            // skipped.
            if (maxCharacters <= 0 && !isPageInfo)
            {
                return;
            }

            // 确定文本颜色
            int rgb = Utility.Rgb565To888(textColor);
            Color color = Color.FromRgb(
                (byte)((rgb >> 16) & 0xFF),
                (byte)((rgb >> 8) & 0xFF),
                (byte)(rgb & 0xFF)
            );

            // 应用同比例字体大小
            int adjustedFontSize = CalculateAdjustedFontSize();

            // 创建字体和文本
            Typeface typeface = new Typeface("Microsoft YaHei");
            FormattedText formattedText = new FormattedText(
                text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                typeface, adjustedFontSize, new SolidColorBrush(color), 1.0
            );

            // 垂直居中 - 使用与斜线相同的计算方式
            double adjustedTextY = cellY + (cellHeight - formattedText.Height) / 2;

            // 水平位置 - 根据上下文确定对齐方式
            byte align = 2; // 默认居中对齐

            // The page-number alignment mirrors the descriptor alignment written by
            // GenerateBasicVariableCell.
            if (isPageInfo)
            {
                // 分页信息：使用在绘制斜线时定义的对齐方式
                // 当前页码：左对齐 (type=0)
                // 总页数：右对齐 (type=1)
                if (pageInfoType == 0) // 当前页码
                {
                    align = 0; // 左对齐
                }
                else if (pageInfoType == 1) // 总页数
                {
                    align = 1; // 右对齐
                }
                else // 备用情况
                {
                    align = 2; // 默认居中
                }
            }
            else
            {
                // 非分页信息单元格：根据列的水平对齐模式确定
                align = GetColumnHorizontalAlign(col);
            }

            double textX = cellX;
            if (align == 1) // 右对齐
            {
                textX = cellX + cellWidth - formattedText.Width;
            }
            else if (align == 2) // 居中对齐
            {
                textX = cellX + (cellWidth - formattedText.Width) / 2;
            }
            // 左对齐默认已经是cellX

            // 使用文字中心对齐单元格中点
            Point textPos = new Point(textX, adjustedTextY);
            dc.DrawText(formattedText, textPos);
        }

        /// <summary>
        /// Recolours a glyph bitmap: pixels brighter than a luminance of 10 take the target colour
        /// and keep their alpha, all others become fully transparent. Returns a frozen bitmap, or
        /// null on any failure, in which case callers skip that glyph.
        /// </summary>
        private BitmapSource ColorizeBitmap(BitmapSource source, Color targetColor)
        {
            try
            {
                // 转换为预乘Alpha格式（更容易处理）
                FormatConvertedBitmap formatBitmap = new FormatConvertedBitmap(
                    source, PixelFormats.Pbgra32, null, 0);

                // 获取像素数据
                int width = formatBitmap.PixelWidth;
                int height = formatBitmap.PixelHeight;
                // Pbgra32 is four bytes per pixel, so a 24-pixel-wide glyph has a 96-byte stride.
                int stride = width * 4;
                byte[] pixels = new byte[height * stride];

                formatBitmap.CopyPixels(pixels, stride, 0);

                // 遍历所有像素
                for (int i = 0; i < pixels.Length; i += 4)
                {
                    // Bytes are in B, G, R, A order; with weights 0.299, 0.587 and 0.114 a dark
                    // grey of 20, 20, 20 (luminance 20) counts as ink while 8, 8, 8 becomes
                    // transparent.
                    byte b = pixels[i];      // Blue
                    byte g = pixels[i + 1];  // Green
                    byte r = pixels[i + 2];  // Red

                    // 计算灰度值
                    double luminance = 0.299 * r + 0.587 * g + 0.114 * b;

                    // 如果像素较亮（文字区域），改变颜色
                    if (luminance > 10)
                    {
                        // 将文本点设为目标颜色
                        pixels[i] = targetColor.B;     // B
                        pixels[i + 1] = targetColor.G; // G
                        pixels[i + 2] = targetColor.R; // R
                                                       // 保持原来的A（抗锯齿边缘）
                    }
                    else
                    {
                        // 背景色点设为透明
                        pixels[i] = 0;     // B
                        pixels[i + 1] = 0; // G
                        pixels[i + 2] = 0; // R
                        pixels[i + 3] = 0; // A
                    }
                }

                // 创建新的位图
                BitmapSource result = BitmapSource.Create(
                    width, height, 96, 96,
                    PixelFormats.Pbgra32, null,
                    pixels, stride
                );

                // Freezing makes the bitmap read-only, which WPF requires for sharing it across
                // threads.
                result.Freeze();
                return result;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Prefix sum of the widths before col: with widths 90, 90, 60, 60, 30, column 3 starts at
        /// 240.
        /// </summary>
        private double CalculateCellX(int col, double[] columnWidths)
        {
            // 直接使用columnWidths参数计算X坐标
            double cellX = 0;
            for (int i = 0; i < col; i++)
            {
                cellX += columnWidths[i];
            }
            return cellX;
        }

        // 网格绘制方法
        private void DrawGridAndBorder(DrawingContext dc)
        {
            // 如果不显示网格，直接返回
            if (Attr.Extends.Grid_Display == 0)
            {
                // Grid_Display 0 suppresses the outer border as well, not only the inner lines.
                return;
            }

            // 获取网格颜色
            Color gridColor = ConvertColor(Attr.Extends.Grid_Color);
            Color borderColor = ConvertColor(Attr.Extends.Border_Color);

            // 创建画笔
            Pen gridPen = new Pen(new SolidColorBrush(gridColor), 1.0);
            // The border pen is 2 pixels wide; WPF centres strokes on the rectangle edge, so half
            // of it falls outside the widget bounds.
            Pen borderPen = new Pen(new SolidColorBrush(borderColor), 2.0);

            // 绘制整体边框框
            dc.DrawRectangle(
                null,
                borderPen,
                new Rect(0, 0, Geometry.Width, Geometry.Height)
            );

            // 获取表格信息
            int totalRows = CalculateTotalRows();
            int totalColumns = CalculateTotalColumns();
            double[] columnWidths = CalculateColumnWidths(totalColumns);

            // 绘制网格线
            // 垂直线（列分隔线）
            double currentX = 0;
            // Four vertical lines for five columns; the outer edges come from the border
            // rectangle.
            for (int col = 0; col < totalColumns - 1; col++)
            {
                currentX += columnWidths[col];
                dc.DrawLine(
                    gridPen,
                    new Point(currentX, 0),
                    new Point(currentX, Geometry.Height)
                );
            }

            // 水平线（行分隔线）
            double currentY = 0;
            for (int row = 0; row < totalRows - 1; row++)
            {
                // A zero-height row 0 adds nothing and draws no line, so with the title off the
                // first line sits under row 1.
                currentY += GetRowHeight(row, totalRows);

                // 只绘制高度大于0的行
                if (GetRowHeight(row, totalRows) > 0)
                {
                    dc.DrawLine(
                        gridPen,
                        new Point(0, currentY),
                        new Point(Geometry.Width, currentY)
                    );
                }
            }
        }

        // 颜色转换辅助方法
        private Color ConvertColor(ushort color565)
        {
            // Utility.Rgb565To888 returns the colour packed as 0xRRGGBB in an int; the shifts
            // unpack red, green and blue.
            int rgb = Utility.Rgb565To888(color565);
            return Color.FromRgb(
                (byte)((rgb >> 16) & 0xFF),
                (byte)((rgb >> 8) & 0xFF),
                (byte)(rgb & 0xFF)
            );
        }

        /// <summary>
        /// 从地址读取数据
        /// </summary>
        private void UpdateDataFromAddress()
        {
            // Fills _currentData from device memory in row-major order; without an address
            // controller the array keeps its nulls, which the drawing code treats as empty.
            if (this.AddressController == null)
            {
                return;
            }

            int totalRows = CalculateTotalRows();
            int totalColumns = CalculateTotalColumns();

            // 从地址读取每个单元格的数据
            for (int row = 0; row < totalRows; row++)
            {
                for (int col = 0; col < totalColumns; col++)
                {
                    // 计算当前单元格的起始地址
                    ushort cellAddress = CalculateCellAddress(row, col);

                    // 静态文本单元格
                    if (IsStaticCell(row, col))
                    {
                        // Static cells are read as text of their word length: Len_Title in row 0,
                        // Len_Text in column 4, 16 otherwise.
                        string cellText = ReadTextFromAddress(cellAddress, GetStaticCellLength(row, col));
                        _currentData[row, col] = cellText;
                    }
                    // 基础可变单元格
                    else
                    {
                        // 根据列确定数据类型
                        byte dataType = 0;
                        if (col == 0) // 时间列（假设使用时间类型）
                        {
                            dataType = 5; // 示例类型
                        }

                        string formattedValue = ReadFormattedValueFromAddress(cellAddress, dataType, row, col);
                        _currentData[row, col] = formattedValue;
                    }
                }
            }
        }

        /// <summary>
        /// 从地址读取格式化值
        /// </summary>
        private string ReadFormattedValueFromAddress(ushort address, byte dataType, int row, int col)
        {
            // Reads the raw value with the reader matching the mapped type and formats it for its
            // column; a missing controller or any read or format exception yields the text 0.
            if (this.AddressController == null)
            {
                return "0";
            }

            try
            {
                object value = null;
                switch (RDataType(dataType))
                {
                    case 0: // 有符号短整型
                        value = this.AddressController.ReadInt16(address);
                        break;
                    case 1: // 有符号长整型
                        value = this.AddressController.ReadInt32(address);
                        break;
                    case 2: // BYTE高
                        value = this.AddressController.ReadWORDH(address);
                        break;
                    case 3: // BYTE低
                        value = this.AddressController.ReadWORDL(address);
                        break;
                    case 4: // 有符号超长整型
                        value = this.AddressController.ReadInt64(address);
                        break;
                    case 5: // 无符号短整型
                        value = this.AddressController.ReadUInt16(address);
                        break;
                    case 6: // 无符号长整型
                        value = this.AddressController.ReadUInt32(address);
                        break;
                    case 7: // 单精度浮点型
                        value = this.AddressController.ReadFloat(address);
                        break;
                    case 8: // 双精度浮点型
                        value = this.AddressController.ReadDouble(address);
                        break;
                    default:
                        value = 0;
                        break;
                }

                // Formatting receives the original type code, which FormatValueForCell maps again
                // itself.
                return FormatValueForCell(value, dataType, row, col);
            }
            catch (Exception)
            {
                return "0";
            }
        }

        /// <summary>
        /// Turns a raw value into text sized for the cell: the cell width gives a character budget,
        /// the type gives the integer and decimal digit limits, and oversized numbers keep their
        /// last digits. A null value or a cell with no room gives an empty string.
        /// </summary>
        private string FormatValueForCell(object value, byte dataType, int row, int col)
        {
            if (value == null)
            {
                return "";
            }

            // 计算列宽和最大字符数
            double[] columnWidths = CalculateColumnWidths(CalculateTotalColumns());
            double cellWidth = 0;
            if (col < 0)
            {
                // col below 0 marks page numbers, which have no column, so a box five
                // this.FontSize units wide is assumed.
                cellWidth = this.FontSize * 5;
            }
            else
            {
                cellWidth = columnWidths[col];
            }

            int maxCharacters = CalculateMaxCharactersInCell(cellWidth, dataType);
            var (integerDigits, decimalDigits) = CalculateDigitsForDataType(dataType, maxCharacters);

            if (maxCharacters <= 0)
            {
                return "";
            }

            // Mapping happens after the digit counts, which map the type on their own.
            dataType = (byte)this.RDataType(dataType);
            // 格式化数值
            try
            {
                switch (dataType)
                {
                    case 0: // 有符号短整型
                    case 1: // 有符号长整型
                    case 4: // 有符号超长整型
                    case 5: // 无符号短整型
                    case 6: // 无符号长整型
                        // All integer types go through long, which holds every 16- and 32-bit
                        // value of either sign and every signed 64-bit value.
                        long intValue = Convert.ToInt64(value);
                        return FormatIntegerValue(intValue, integerDigits);

                    case 2: // BYTE H
                    case 3: // BYTE L
                        byte byteValue = Convert.ToByte(value);
                        return FormatIntegerValue(byteValue, integerDigits);

                    case 7: // 单精度浮点型
                    case 8: // 双精度浮点型
                        double doubleValue = Convert.ToDouble(value);
                        return FormatFloatValue(doubleValue, integerDigits, decimalDigits);

                    default:
                        return value.ToString();
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Keeps only the last integerDigits characters: 123456 with 5 digits becomes 23456. A
        /// negative value reserves one position for the minus sign, so -12345 with 5 digits becomes
        /// -2345. integerDigits 0 turns trimming off.
        /// </summary>
        private string FormatIntegerValue(long value, int integerDigits)
        {
            string result = value.ToString();

            // 确保不超过最大整数位数
            if (result.Length > integerDigits && integerDigits > 0)
            {
                if (value >= 0)
                {
                    if (result.Length > integerDigits)
                    {
                        result = result.Substring(result.Length - integerDigits);
                    }
                }
                else
                {
                    string absValue = (-value).ToString();
                    if (absValue.Length > integerDigits - 1) // 负数要保留一位给符号
                    {
                        absValue = absValue.Substring(absValue.Length - (integerDigits - 1));
                    }
                    result = "-" + absValue;
                }
            }

            return result;
        }

        /// <summary>
        /// Rounds to decimalDigits places with a 0.00-style pattern, then trims the integer part
        /// from the left: 12345.678 with 3 integer and 2 decimal digits becomes 12345.68 and then
        /// 345.68.
        /// </summary>
        private string FormatFloatValue(double value, int integerDigits, int decimalDigits)
        {
            // 格式化浮点数
            string format = "0";
            if (decimalDigits > 0)
            {
                format += "." + new string('0', decimalDigits);
            }

            string result = value.ToString(format);

            // 检查整数部分是否超过最大长度
            int decimalPartIndex = result.IndexOf('.');
            if (decimalPartIndex >= 0)
            {
                string intPart = result.Substring(0, decimalPartIndex);
                string decPart = result.Substring(decimalPartIndex);

                bool isNegative = intPart.StartsWith("-");
                string intPartWithoutSign = isNegative ? intPart.Substring(1) : intPart;

                if (intPartWithoutSign.Length > integerDigits && integerDigits > 0)
                {
                    intPartWithoutSign = intPartWithoutSign.Substring(intPartWithoutSign.Length - integerDigits);
                    result = (isNegative ? "-" : "") + intPartWithoutSign + decPart;
                }
            }
            else
            {
                // Without a decimal point, as when decimalDigits is 0, the whole string is treated
                // as the integer part.
                string intPart = result;
                bool isNegative = intPart.StartsWith("-");
                string intPartWithoutSign = isNegative ? intPart.Substring(1) : intPart;

                if (intPartWithoutSign.Length > integerDigits && integerDigits > 0)
                {
                    intPartWithoutSign = intPartWithoutSign.Substring(intPartWithoutSign.Length - integerDigits);
                    result = (isNegative ? "-" : "") + intPartWithoutSign;
                }
            }

            return result;
        }

        /// <summary>
        /// 监听地址值变化
        /// </summary>
        public override void OnAddressValueChanged(DeviceAddressEventArgs eventArgs)
        {
            // Repaints when a changed word lies inside this widget's block of CalculateAddrLen
            // words starting at VP; any other address is ignored.
            ushort address = (ushort)eventArgs.Address;

            ushort startAddress = this.Attr.Extends.VP; // 使用Attr.Extends.VP作为起始地址
            int addrLen = this.CalculateAddrLen(); // 使用CalculateAddrLen方法获取总长度

            // 检查地址是否在控件范围内
            if (IsAddressInRange(address, startAddress, addrLen))
            {
                // 地址在范围内，刷新控件
                this.InvalidateVisual();
            }
        }

        /// <summary>
        /// 检查地址是否在指定范围内
        /// </summary>
        private bool IsAddressInRange(ushort address, ushort startAddress, int length)
        {
            // ushort plus int is computed as int, so a block ending past 0xFFFF does not wrap: VP
            // 0xFFF0 with length 151 tests against 65671.
            return address >= startAddress && address < startAddress + length;
        }

        /// <summary>
        /// 从地址读取文本数据
        /// </summary>
        private string ReadTextFromAddress(ushort address, int maxLength)
        {
            // Reads a fixed-length string cell: maxLength units of one byte for ASCII or two bytes
            // for the other modes, decoded with the encoding named in the font file and cut at the
            // first terminator. Returns empty when there is no controller, no data or a decoding
            // failure.
            if (this.AddressController == null)
            {
                return string.Empty;
            }

            // 获取编码方式
            int byteUnit = 1; // 默认ASCII
            ushort encodeMode = this.GetEncodeModeFromString(_fontInfo?.Encoding);

            // 根据编码类型确定字节单位
            switch (encodeMode)
            {
                case 0: // ASCII
                    byteUnit = 1;
                    break;
                case 1: // GB2312
                case 2: // GBK
                case 3: // BIG5
                case 4: // SJIS
                    byteUnit = 2;
                    break;
                case 5: // Unicode
                    byteUnit = 2;
                    break;
                default:
                    byteUnit = 1;
                    break;
            }

            // 计算需要读取的字节数
            int totalBytesNeeded = maxLength * byteUnit;

            // 直接读取字符串数据
            byte[] stringData = this.AddressController.ReadArray(address, totalBytesNeeded);
            if (stringData == null || stringData.Length == 0)
            {
                return string.Empty;
            }

            // On .NET Core the code page encodings such as GB2312, GBK, BIG5 and Shift-JIS are
            // available only after CodePagesEncodingProvider has been registered.
            try
            {
                // 注册编码提供程序
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

                // 创建正确的编码对象
                Encoding encoding = null;
                switch (encodeMode)
                {
                    case 0: // ASCII
                        // ASCII mode decodes with Encoding.Default, whose code page depends on the
                        // runtime.
                        encoding = Encoding.Default;
                        break;
                    case 1: // GB2312
                        encoding = Encoding.GetEncoding("GB2312");
                        break;
                    case 2: // GBK
                        encoding = Encoding.GetEncoding("GBK");
                        break;
                    case 3: // BIG5
                        encoding = Encoding.GetEncoding("BIG5");
                        break;
                    case 4: // SJIS
                        encoding = Encoding.GetEncoding("Shift-JIS");
                        break;
                    case 5: // Unicode
                            // 对于Unicode，需要交换高低字节顺序
                        for (int i = 0; i < stringData.Length; i += 2)
                        {
                            // Device data is swapped pair by pair into the little-endian order
                            // Encoding.Unicode expects; an odd trailing byte is left as is.
                            if (i + 1 < stringData.Length)
                            {
                                byte temp = stringData[i];
                                stringData[i] = stringData[i + 1];
                                stringData[i + 1] = temp;
                            }
                        }
                        encoding = Encoding.Unicode;
                        break;
                    default:
                        encoding = Encoding.Default;
                        break;
                }

                // 计算实际字符串长度（找到第一个终止符）
                int actualByteLength = 0;
                // Single-byte text ends at the first 0x00; without one, all bytes read are
                // decoded.
                if (byteUnit == 1)
                {
                    // 单字节编码
                    for (actualByteLength = 0; actualByteLength < stringData.Length; actualByteLength++)
                    {
                        // 检查是否遇到终止符
                        if (stringData[actualByteLength] == 0x00)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    // 双字节编码
                    for (actualByteLength = 0; actualByteLength < stringData.Length - 1; actualByteLength += 2)
                    {
                        // 读取两个字节组成的值
                        if ((stringData[actualByteLength] == 0x00 && stringData[actualByteLength + 1] == 0x00) ||
                            (stringData[actualByteLength] == 0xFF && stringData[actualByteLength + 1] == 0xFF))
                        {
                            // Double-byte text ends at the first aligned pair that is 0x0000 or
                            // 0xFFFF, checked only at even offsets so a zero half of a character
                            // is not taken for the end.
                            break;
                        }
                    }
                }

                // 解码并返回字符串
                return encoding.GetString(stringData, 0, actualByteLength);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Draws only the backgrounds, with the page slash when enabled, and the grid, without cell
        /// text or page numbers; always returns 0.
        /// </summary>
        public override int DrawBackground(DrawingContext dc)
        {
            DrawBackground1(dc); // 绘制背景
            DrawGridAndBorder(dc); // 绘制网格线和边框
            return 0;
        }

        /// <summary>
        /// 计算控件使用的地址长度（Addr_len）
        /// 静态单元格按设计长度计算，可变单元格按数据类型计算，
        /// 第一行后额外预留3个字用于页码信息
        /// </summary>
        public override int CalculateAddrLen()
        {
            int totalRows = CalculateTotalRows();
            int totalColumns = CalculateTotalColumns();

            int addressLength = 0;

            for (int row = 0; row < totalRows; row++)
            {
                for (int col = 0; col < totalColumns; col++)
                {
                    if (IsStaticCell(row, col))
                    {
                        // 静态文本单元格：使用实际设计长度
                        addressLength += GetStaticCellLength(row, col);
                    }
                    else
                    {
                        // 基础可变单元格
                        byte dataType = 0;
                        if (col == 0) // 时间列
                        {
                            dataType = 0x05; // 示例类型
                        }

                        addressLength += this.CalculateAddressLengthForDataType(dataType);
                    }
                }

                if (row == 0)
                {
                    addressLength += 3; // 标题行后额外地址用于当前页码、总页数与起始行
                }
            }
            return addressLength;
        }

        /// <summary>
        /// Row 0 and columns 1, 2 and 4 hold text; columns 0 and 3 of data rows hold numbers.
        /// Changing this moves every address after the affected cell.
        /// </summary>
        private bool IsStaticCell(int row, int col)
        {
            // 第0行总是静态标题
            if (row == 0) return true;

            // 第1、2、4列固定是静态的
            if (col == 1 || col == 2 || col == 4) return true;
            return false;
        }

        /// <summary>
        /// Returns a length in 16-bit words: Len_Title for row 0, Len_Text for column 4, and 16 for
        /// columns 1 and 2 of data rows.
        /// </summary>
        private int GetStaticCellLength(int row, int col)
        {
            if (row == 0) // 标题行
                return Attr.Extends.Len_Title;

            if (col == 4) // 描述列
                return Attr.Extends.Len_Text;

            return 16;
        }

        /// <summary>
        /// Emits the device description: the two row-background icons first so their start id is
        /// known, then one descriptor per cell with addresses advanced exactly as CalculateAddrLen
        /// counts them, the two page descriptors after row 0, the row-background icon variables,
        /// and finally the title init data. Always returns 0.
        /// </summary>
        public override int Generate(int pageId, FileBuildTools buildTools)
        {
            int totalRows = CalculateTotalRows();
            int totalColumns = CalculateTotalColumns();

            // 添加总表格背景图标
            ushort currentAddress = Attr.Extends.VP;

            List<byte[]> rowBackgroundIcons = GenerateTableRowBackgroundIcons(buildTools);
            int startIconId;
            // startIconId is the id of the first of the two images added as a group;
            // GenerateRowBackgroundIconVariable offsets from it.
            buildTools.IconICLBuilder.AddGroupFile(rowBackgroundIcons, out startIconId);

            ushort pageInfoStartAddress = 0;
            // 生成表格单元格
            for (int row = 0; row < totalRows; row++)
            {
                for (int col = 0; col < totalColumns; col++)
                {
                    if (IsStaticCell(row, col))
                    {
                        // 静态文本单元格
                        this.GenerateStaticTextCell(pageId, buildTools, row, col, currentAddress);
                        // The address advances even when GenerateStaticTextCell skipped a
                        // zero-height cell, so later cells keep the addresses CalculateCellAddress
                        // computes.
                        currentAddress += (ushort)GetStaticCellLength(row, col);
                    }
                    else
                    {
                        // 基础可变单元格
                        byte dataType = 0;
                        if (col == 0) // 时间列（假设使用时间类型）
                        {
                            dataType = 0x05; // 示例类型
                        }
                        int addressLength = this.CalculateAddressLengthForDataType(dataType);
                        this.GenerateBasicVariableCell(pageId, buildTools, row, col, currentAddress, dataType);
                        // Likewise numeric cells too narrow for one glyph produce no descriptor
                        // but still consume their word.
                        currentAddress += (ushort)addressLength;
                    }
                }

                // 如果是第一行，添加分页显示器
                if (row == 0)
                {
                    // The three words after row 0 hold the current page, the total pages and, at
                    // +2, the word GetVisibleRowRange reads and the row icons use as their
                    // variable address.
                    pageInfoStartAddress = currentAddress;
                    currentAddress += 3;
                    // row and col are -1 for page descriptors, so placement comes from
                    // pageInfoType instead of the column layout.
                    this.GenerateBasicVariableCell(pageId, buildTools, -1, -1, pageInfoStartAddress,
                        0, true, 0); // 当前页码地址
                    this.GenerateBasicVariableCell(pageId, buildTools, -1, -1, (ushort)(pageInfoStartAddress + 1),
                        0, true, 1); // 总页数地址
                }
            }

            // 生成行背景图标变量（使用专用地址）
            this.GenerateRowBackgroundIconVariable(pageId, buildTools, (ushort)(pageInfoStartAddress + 2), startIconId);

            // 生成变量初始化文件（表头初始化数据）
            GenerateVariableInitFile(pageId, buildTools.VariableInitBuilder);

            return 0;
        }

        #region 图标生成方法

        #region 对齐方式解析
        /// <summary>
        /// 解析各列的水平对齐设置
        /// </summary>
        private byte[] ParseColumnAligns()
        {
            // Returns the raw per-column alignment codes, or an empty array when alignment is
            // disabled or ALN_Mode is blank; non-numeric entries become 0, left after masking.
            if (Attr.Extends.Set_ALN_Mode == 0)
            {
                // 未设置对齐方式，使用默认值
                return new byte[0];
            }
            if (string.IsNullOrWhiteSpace(Attr.Extends.ALN_Mode))
            {
                return new byte[0];
            }
            // Split accepts ASCII and full-width semicolons and colons, as for width ratios; an
            // empty entry such as the middle of 2;;1 parses as 0.
            return Attr.Extends.ALN_Mode.Split(new[] { ';', '；', '：', ':' })
                .Select(s => { byte v; return byte.TryParse(s, out v) ? v : (byte)0; })
                .ToArray();
        }
        #endregion

        #region 静态单元格生成
        /// <summary>
        /// Builds one string-display descriptor for a text cell. Its VP is the cell's first word,
        /// its text box is the cell rectangle in screen coordinates, and byte 14 holds the cell
        /// length in bytes, words × 2.
        /// </summary>
        private void GenerateStaticTextCell(int pageId, FileBuildTools buildTools,
            int row, int col, ushort cellAddress)
        {
            // 计算单元格位置和大小
            double[] columnWidths = CalculateColumnWidths(CalculateTotalColumns());
            double rowHeight = GetRowHeight(row, CalculateTotalRows());
            // Row 0 with the title off has zero height and gets no descriptor, though Generate
            // still reserves its words.
            if (rowHeight <= 0)
                return;

            double cellX = CalculateCellX(col, columnWidths);
            double cellY = CalculateCellY(row, CalculateTotalRows());
            double cellWidth = columnWidths[col];
            double cellHeight = rowHeight;

            // 确定文本颜色
            ushort textColor = Attr.Extends.Text_Color;
            bool isTitles = (row == 0 && Attr.Extends.Set_Title == 1);

            if (isTitles)
            {
                textColor = Attr.Extends.Title_Color;
            }

            // 创建单元格描述对象
            var cellDesc = new DisplayVariableInfo();
            cellDesc.PageId = (ushort)(pageId);
            cellDesc.Mode = (byte)VPMode.RW_REGISTER; // 按触摸释放
            cellDesc.Type = (byte)VPType.StringDisplay; // 静态文本类型
            cellDesc.SP = 0xFFFF; // TP=1，无预跳转
            cellDesc.LenDsc = 13;
            cellDesc.VP = cellAddress;

            // 填写基础参数
            ByteArrayHelper.WriteUInt16(ref cellDesc.Description, 0, (ushort)(Geometry.X + cellX)); // X坐标
            // Screen coordinates are the widget origin plus the cell offset, truncated to whole
            // pixels by the ushort cast.
            ByteArrayHelper.WriteUInt16(ref cellDesc.Description, 2, (ushort)(Geometry.Y + cellY)); // Y坐标
            ByteArrayHelper.WriteUInt16(ref cellDesc.Description, 4, textColor); // 文字色

            // 触发大小
            ByteArrayHelper.WriteUInt16(ref cellDesc.Description, 6, (ushort)(Geometry.X + cellX));
            ByteArrayHelper.WriteUInt16(ref cellDesc.Description, 8, (ushort)(Geometry.Y + cellY));
            // Offsets 6 to 12 give the text box corners: a 90 by 40 cell at (90, 40) inside a
            // widget at (100, 50) spans (190, 90) to (280, 130).
            ByteArrayHelper.WriteUInt16(ref cellDesc.Description, 10, (ushort)(Geometry.X + cellX + cellWidth));
            ByteArrayHelper.WriteUInt16(ref cellDesc.Description, 12, (ushort)(Geometry.Y + cellY + cellHeight));

            // 背景地址
            ByteArrayHelper.WriteUInt16(ref cellDesc.Description, 14, (ushort)(GetStaticCellLength(row, col) * 2));
            ByteArrayHelper.WriteByte(ref cellDesc.Description, 16, 0x00); // 背景地址高字节（由AddFileId修补）            
            cellDesc.FileIdRecords.Add(new FileIdRecord(FileIdType.VP, 16, 0xFF, 0));

            // 字体ID
            ByteArrayHelper.WriteByte(ref cellDesc.Description, 17, (byte)Attr.Extends.Font_ID);
            cellDesc.FileIdRecords.Add(new FileIdRecord(FileIdType.Font, 17, 0xFF, Attr.Extends.Font_ID));

            // 获取字体信息，使用实际字体大小
            int charWidth = _fontInfo?.CharWidth ?? 24;
            int charHeight = _fontInfo?.CharHeight ?? 24;

            // 点阵宽高
            ByteArrayHelper.WriteByte(ref cellDesc.Description, 18, (byte)charWidth);
            // The dot-matrix size comes from the font file name, 24 by 24 when none was parsed;
            // the byte cast keeps only the low 8 bits of larger values.
            ByteArrayHelper.WriteByte(ref cellDesc.Description, 19, (byte)charHeight);

            // 获取列水平对齐设置
            // Byte 21:
            //   [1 : 0]  00：左缩进, 01：右缩进, 10：两端缩进(和 FENTAVIO DTC 比例字库的缩进方式一致（左右各缩进 1/16 字模点阵宽度）)
            //   [4 : 3]  00：左对齐, 01：右对齐, 10：居中对齐
            //   [6 : 5]  00：上对齐, 01：下对齐, 10：中对齐
            //   [7]      1：自动换行 

            // 构建Byte21值
            byte byte21 = 0x90; // 基础值：10010000

            // 添加水平对齐设置
            byte[] colAligns = ParseColumnAligns();
            byte hAlign = 0x01;
            if (colAligns.Length > col)
            {
                // 仅保留低2位作为水平对齐值（与设计器侧解析逻辑一致）
                hAlign = (byte)(colAligns[col] & 0x03);
            }
            else if (isTitles)
            {
                hAlign = 0x01;
            }
            else
            {
                hAlign = 0x01;
            }
            // hAlign is shifted into bits 5-6: alignment 2 with GBK (mode 2) gives 0x90 | 0x40 |
            // 0x02 = 0xD2, and alignment 1 with ASCII gives 0xB0.
            byte21 = (byte)(byte21 | (hAlign << 5));
            byte21 |= 0x10; // 自动换行
            // 添加编码方式设置
            ushort encodeMode = GetEncodeModeFromString(_fontInfo?.Encoding);
            // The encoding mode fills the low four bits; unknown names map to 0.
            byte21 = (byte)(byte21 | (encodeMode & 0x0F)); // 添加编码方式到低4位
            ByteArrayHelper.WriteByte(ref cellDesc.Description, 20, byte21);

            // 压缩比例、内存字库标志、背景色大小
            ByteArrayHelper.WriteByte(ref cellDesc.Description, 21, 0x00); // 压缩比例
            ByteArrayHelper.WriteByte(ref cellDesc.Description, 22, 0x00); // 没有内存字库
            ByteArrayHelper.WriteByte(ref cellDesc.Description, 23, 0x00); // 背景色大小                       

            buildTools.DisplayVariableBuilder.Add(cellDesc);
        }
        #endregion

        #region 基础可变单元格生成方法
        /// <summary>
        /// 计算背景图片使用的字体大小（确保与绘制时一致）
        /// </summary>
        private int CalculateAdjustedFontSize()
        {
            // 计算同比例字体大小
            int charWidth = (_fontInfo?.CharWidth ?? 24) / 2;
            // Half the font file's character width, never below 4: 24 gives 12 and 6 gives 4.
            // Numeric cells, page numbers and the character budget all use this size, so changing
            // it moves text and changes digit counts.
            int adjustedFontSize = Math.Max(4, charWidth);

            return adjustedFontSize;
        }
        /// <summary>
        /// 计算单元格中能显示的最大字符数
        /// </summary>
        /// <param name="cellWidth"></param>
        /// <param name="dataType"></param>
        /// <returns></returns>
        private int CalculateMaxCharactersInCell(double cellWidth, byte dataType)
        {
            // 基础字体大小
            int adjustedFontSize = CalculateAdjustedFontSize();

            // 根据数据类型调整字符长度
            int specialCharLength = 1; // 基础符号占位（正负号、小数点）

            // 估算每个字符的宽度
            int charWidth = adjustedFontSize + specialCharLength;

            // 如果单元格宽度小于一个字符宽度，返回0
            if (cellWidth < charWidth)
            {
                // Each character is budgeted at the adjusted size plus one pixel; a cell narrower
                // than that holds nothing.
                return 0;
            }

            // 计算完整字符数
            int maxCharacters = (int)Math.Floor(cellWidth / charWidth);

            // 根据数据类型预留特殊字符位置
            dataType = (byte)this.RDataType(dataType);
            // A 100-pixel cell at size 12 holds floor(100 / 13) = 7 characters; signed integer
            // types keep one back for the sign (6) and float types two for sign and point, while
            // type 5 keeps all 7.
            switch (dataType)
            {
                case 0: // 有符号短整型
                case 1: // 有符号长整型
                case 4: // 有符号超长整型
                        // 为负号预留一位
                    maxCharacters = Math.Max(0, maxCharacters - 1);
                    break;

                case 7: // 单精度浮点型
                case 8: // 双精度浮点型
                        // 为负号和小数点预留两位
                    maxCharacters = Math.Max(0, maxCharacters - 2);
                    break;
                    // 其他类型无需预留（无符号类型或字符串）
            }

            return maxCharacters;
        }

        /// <summary>
        /// 根据数据类型和最大字节数计算整数位和小数位数
        /// </summary>
        /// <param name="dataType">数据类型</param>
        /// <param name="maxCharacters">最大字符数</param>
        /// <returns>Item1: 整数位数, Item2: 小数位数</returns>
        private (int integerDigits, int decimalDigits) CalculateDigitsForDataType(byte dataType, int maxCharacters)
        {
            // Splits the character budget into integer and decimal digits, capped at what the type
            // can hold: type 5 with 7 characters gives 5 integer digits, and type 0 with 6 also
            // gives 5.
            if (maxCharacters <= 0)
                return (0, 0);

            int integerDigits = 0;
            int decimalDigits = 0;

            dataType = (byte)this.RDataType(dataType);
            switch (dataType)
            {
                case 0: // 有符号短整型 (signed short, -32,768 to 32,767)
                    integerDigits = Math.Min(5, maxCharacters); // 最多5位数字（32767）
                    decimalDigits = 0; // 整型无小数位
                    break;

                case 1: // 有符号长整型 (signed long, -2,147,483,648 to 2,147,483,647)
                    integerDigits = Math.Min(10, maxCharacters); // 最多10位数字
                    decimalDigits = 0; // 整型无小数位
                    break;

                case 2: // 无符号BYTE高位字节 (unsigned BYTE high byte, 0 to 255)
                    integerDigits = Math.Min(3, maxCharacters); // 最多3位数字（255）
                    decimalDigits = 0; // 整型无小数位
                    break;

                case 3: // 无符号BYTE低位字节 (unsigned BYTE low byte, 0 to 255)
                    integerDigits = Math.Min(3, maxCharacters); // 最多3位数字（255）
                    decimalDigits = 0; // 整型无小数位
                    break;

                case 4: // 有符号超长整型 (signed long long, ~-9.2×10^18 to ~9.2×10^18)
                    integerDigits = Math.Min(19, maxCharacters); // 最多19位数字
                    decimalDigits = 0; // 整型无小数位
                    break;

                case 5: // 无符号短整型 (unsigned short, 0 to 65535)
                    integerDigits = Math.Min(5, maxCharacters); // 最多5位数字（65535）
                    decimalDigits = 0; // 整型无小数位
                    break;

                case 6: // 无符号长整型 (unsigned long, 0 to 4,294,967,295)
                    integerDigits = Math.Min(10, maxCharacters); // 最多10位数字
                    decimalDigits = 0; // 整型无小数位
                    break;

                case 7: // 单精度浮点型 (float, ~-3.4028235E+38 to ~3.4028235E+38)
                    // For floats the budget minus two goes to the integer part, capped at 7, and
                    // what remains after sign and point goes to decimals: 7 characters give 5 and
                    // 0, 10 characters give 7 and 1.
                    if (maxCharacters >= 3) // 至少能容纳整数和小数点各一位
                    {
                        // 为小数预留至少1位，最多6位（float精度限制）
                        integerDigits = Math.Min(7, Math.Max(1, maxCharacters - 2));
                        decimalDigits = Math.Min(6, maxCharacters - integerDigits - 2);
                    }
                    else
                    {
                        // With 1 or 2 characters there is no room for a point, so the value gets 0
                        // or 1 integer digits and no decimals.
                        integerDigits = Math.Min(7, maxCharacters - 1);
                        decimalDigits = 0;
                    }
                    break;

                case 8: // 双精度浮点型 (double, ~-1.7976931348623157E+308 to ~1.7976931348623157E+308)
                    if (maxCharacters >= 3) // 至少能容纳整数和小数点各一位
                    {
                        // 为小数预留至少1位，最多15位（double精度限制）
                        integerDigits = Math.Min(15, Math.Max(1, maxCharacters - 2));
                        decimalDigits = Math.Min(15, maxCharacters - integerDigits - 2);
                    }
                    else
                    {
                        integerDigits = Math.Min(15, maxCharacters - 1);
                        decimalDigits = 0;
                    }
                    break;

                default:
                    integerDigits = Math.Min(5, maxCharacters);
                    decimalDigits = 0;
                    break;
            }

            // 确保整数位不超过可用空间
            integerDigits = Math.Max(0, integerDigits);

            return (integerDigits, decimalDigits);
        }
        /// <summary>
        /// 基础可变单元格生成方法
        /// </summary>
        private void GenerateBasicVariableCell(int pageId, FileBuildTools buildTools,
            int row, int col, ushort cellAddress, byte dataType, bool isPageInfo = false, int pageInfoType = 0)
        {
            // Builds one live numeric descriptor, either for a table cell placed from the column
            // layout or for a page number (isPageInfo) placed in the boxes above the widget as
            // DrawPageInfoControls draws them. For table cells the digit counts come from the same
            // width budget FormatValueForCell uses in the preview.
            double cellX = 0;
            double cellY = 0;
            double cellWidth = 0;
            double cellHeight = 0;
            // 计算单元格位置和大小
            double[] columnWidths = CalculateColumnWidths(CalculateTotalColumns());
            double rowHeight = CalculateRowHeight(CalculateTotalRows());
            if (isPageInfo)
            {
                int adjustedFontSize = CalculateAdjustedFontSize();

                // 计算右上角位置
                switch (pageInfoType)
                {
                    case 0: // 当前页码
                        // With font size 12 and width 300 the current-page box starts at x 168 and
                        // the total at 240, both 60 wide and 12 high at y -22 relative to the
                        // widget.
                        cellX = Geometry.Width - (adjustedFontSize * 11);
                        cellY = -adjustedFontSize - 10;
                        cellWidth = adjustedFontSize * 5;
                        cellHeight = adjustedFontSize;
                        break;
                    case 1: // 总页数
                        cellX = Geometry.Width - (adjustedFontSize * 5);
                        cellY = -adjustedFontSize - 10;
                        cellWidth = adjustedFontSize * 5;
                        cellHeight = adjustedFontSize;
                        break;
                    default:
                        // 备用位置
                        cellX = -300;
                        cellY = 0;
                        cellWidth = 0;
                        cellHeight = 0;
                        break;
                }

                if (Attr.Extends.Page_Display == 0)
                {
                    // With page display off the page descriptors are still emitted, but at x -300
                    // relative to the widget.
                    cellX = -300;
                }
            }
            else
            {
                cellX = CalculateCellX(col, columnWidths);
                cellY = CalculateCellY(row, CalculateTotalRows());
                cellWidth = columnWidths[col];
                cellHeight = rowHeight;
            }

            // 简化的字符容量检查
            int charW = _fontInfo.CharWidth;
            // Table cells narrower than one full-size glyph get no descriptor; page numbers are
            // always emitted.
            if (cellWidth < charW && !isPageInfo)
            {
                return;
            }

            // 确定文本颜色
            ushort textColor = Attr.Extends.Text_Color;

            // 根据列计算字节长度和对应的数字位数
            int maxCharacters = CalculateMaxCharactersInCell(cellWidth, dataType);
            // Page-number boxes are 5 × 12 = 60 pixels, giving floor(60 / 13) = 4 characters,
            // minus one for the signed type, so 3 digits.
            var (integerDigits, decimalDigits) = CalculateDigitsForDataType(dataType, maxCharacters);

            // 创建数据变量描述符
            var cellDesc = new DisplayVariableInfo();
            cellDesc.PageId = (ushort)(pageId);
            cellDesc.Mode = (byte)VPMode.RW_REGISTER; // 按触摸释放
            cellDesc.Type = (byte)VPType.LiveBasicVariableDisplay; // 数据变量显示类型
            cellDesc.SP = 0xFFFF; // TP=1，无预跳转
            cellDesc.LenDsc = 13;
            cellDesc.VP = cellAddress;

            // 计算同比例字体大小
            int charHeight = CalculateAdjustedFontSize();

            // 确定相对于背景中点对准的原点Y坐标
            double adjustedY = cellY + (rowHeight - charHeight) / 3;

            // 若父容器高度小于图标高度
            if (adjustedY < 0 && !isPageInfo)
            {
                // The text top sits one third of the spare row height below the cell top: a
                // 40-pixel row at y 40 with size 12 starts at 40 + 28 / 3, about 49.3. Page
                // numbers may stay negative because they sit above the widget.
                adjustedY = 0;
            }

            // 基础参数
            ByteArrayHelper.WriteUInt16(ref cellDesc.Description, 0, (ushort)(Geometry.X + cellX));
            ByteArrayHelper.WriteUInt16(ref cellDesc.Description, 2, (ushort)(Geometry.Y + adjustedY));
            ByteArrayHelper.WriteUInt16(ref cellDesc.Description, 4, textColor); // 内容字体颜色

            ByteArrayHelper.WriteByte(ref cellDesc.Description, 6, 0x00); // 字库ID（由AddFileId修补）
            // Byte 6 is left 0 and recorded as a VP-type FileIdRecord, the same treatment as byte
            // 16 of text cells.
            cellDesc.FileIdRecords.Add(new FileIdRecord(FileIdType.VP, 6, 0xFF, 0));

            //字体大小参数
            ByteArrayHelper.WriteByte(ref cellDesc.Description, 7, (byte)charHeight);

            // Byte8: 对齐方式和显示格式参数
            byte align = 0;
            if (isPageInfo)
            {
                // 分页信息：使用在绘制斜线时定义的对齐方式
                // 当前页码：左对齐 (type=0)
                // 总页数：右对齐 (type=1)
                if (pageInfoType == 0) // 当前页码
                {
                    align = 0; // 左对齐
                }
                else if (pageInfoType == 1) // 总页数
                {
                    align = 1; // 右对齐
                }
                else // 备用情况
                {
                    align = 2; // 默认居中
                }
            }
            else
            {
                // 非分页信息单元格：按列对齐设置
                byte[] aln = ParseColumnAligns();
                byte align1 = 0x01;
                if (aln.Length > col)
                {
                    // 仅保留低2位作为水平对齐值
                    align1 = (byte)(aln[col] & 0x03);
                }
                // For table cells byte 8 is just the column's two alignment bits, 1 when the
                // column has no entry.
                align = (byte)(align | (align1 & 0x0F));
            }
            ByteArrayHelper.WriteByte(ref cellDesc.Description, 8, align); // 对齐方式

            // 整数的位数
            ByteArrayHelper.WriteByte(ref cellDesc.Description, 9, (byte)integerDigits);

            // 要显示的小数位数
            ByteArrayHelper.WriteByte(ref cellDesc.Description, 10, (byte)decimalDigits);

            // 数据格式 - 映射到DGUS类型
            dataType = (byte)this.RDataType(dataType);
            // Byte 11 receives the mapped type, so column 0 is written as 5 and column 3 and the
            // page numbers as 0.
            ByteArrayHelper.WriteByte(ref cellDesc.Description, 11, dataType);
            ByteArrayHelper.WriteByte(ref cellDesc.Description, 12, 0x00); // 预留

            // 预留字段
            byte[] reserved = new byte[11];
            // Eleven zero bytes fill offsets 13 to 23.
            ByteArrayHelper.WriteArray(ref cellDesc.Description, 13, ref reserved);

            // 将描述符添加到构建器
            buildTools.DisplayVariableBuilder.Add(cellDesc);
        }

        #endregion

        #region 字符集编码方式解析
        /// <summary>
        /// Maps the encoding text from the font file name to the mode number used in byte 20 of
        /// text descriptors and for reading and writing text; matching ignores case, and empty or
        /// unknown names give 0.
        /// </summary>
        private ushort GetEncodeModeFromString(string encoding)
        {
            if (string.IsNullOrEmpty(encoding))
            {
                return 0; // 默认ASCII
            }

            switch (encoding.ToUpper())
            {
                case "ASCII":
                    return 0;
                case "GB2312":
                    return 1;
                case "GBK":
                    return 2;
                case "BIG5":
                    return 3;
                case "SJIS":
                    return 4;
                case "UNICODE":
                    return 5;
                default:
                    return 0; // 默认ASCII
            }
        }
        #endregion

        #region 辅助方法

        /// <summary>
        /// 计算单元格在地址空间中的地址
        /// </summary>
        private ushort CalculateCellAddress(int row, int col)
        {
            // Repeats the Generate walk and returns the first word of cell (row, col): with
            // Len_Title 8, cell (1, 0) is VP + 43 and cell (1, 4) is VP + 43 + 1 + 16 + 16 + 1 =
            // VP + 77. Coordinates outside the table return VP.
            int totalRows = CalculateTotalRows();
            int totalColumns = CalculateTotalColumns();

            ushort currentAddress = this.Attr.Extends.VP; // 基础地址

            for (int r = 0; r < totalRows; r++)
            {
                for (int c = 0; c < totalColumns; c++)
                {
                    // 如果是目标单元格，返回当前地址
                    if (r == row && c == col)
                    {
                        return currentAddress;
                    }

                    // 计算当前单元格的地址长度
                    if (IsStaticCell(r, c))
                    {
                        currentAddress += (ushort)GetStaticCellLength(r, c);
                    }
                    else
                    {
                        // 基础可变单元格
                        byte dataType = 0;
                        if (c == 0) // 时间列（假设使用时间类型）
                        {
                            dataType = 5; // 示例类型
                        }

                        int addressLength = this.CalculateAddressLengthForDataType(dataType);
                        currentAddress += (ushort)addressLength;
                    }
                }

                // 如果是第一行，需要跳过分页信息地址
                if (r == 0)
                {
                    // These three words must be skipped exactly as Generate and CalculateAddrLen
                    // reserve them, or every data-row address would come out three words too low.
                    currentAddress += 3; // 为分页地址信息预留空间
                }
            }

            return this.Attr.Extends.VP; // 默认返回起始地址
        }

        /// <summary>
        /// 生成变量初始化文件（表头初始化数据）
        /// 为只读标题单元格写入初始值，使VP地址区域中包含表头数据
        /// </summary>
        private int GenerateVariableInitFile(int pageId, VariableInitFileBuilder viBuilder)
        {
            // Writes the encoded title texts into the init data at the row-0 cell addresses so the
            // device starts with the header text; does nothing without a builder, with VP 0, or
            // with the title off. Always returns 0.
            if (viBuilder == null || Attr.Extends.VP == 0)
                return 0;

            // 只有设置了标题显示时才初始化
            if (Attr.Extends.Set_Title != 1)
                return 0;

            // 解析标题文本
            string[] titles = ParseTitles();
            int totalColumns = this.CalculateTotalColumns();

            // 确保标题数量与列数一致
            if (titles.Length < totalColumns)
            {
                // Array.Resize pads with null entries, which the IsNullOrEmpty check below skips.
                Array.Resize(ref titles, totalColumns);
                for (int i = titles.Length; i < totalColumns; i++)
                {
                    titles[i] = "";
                }
            }

            // 获取编码方式
            ushort encodeMode = this.GetEncodeModeFromString(_fontInfo?.Encoding);

            // 为每个标题单元格写入数据
            for (int col = 0; col < totalColumns; col++)
            {
                string title = titles[col];
                if (string.IsNullOrEmpty(title))
                    continue;

                // 计算单元格地址（第0行是标题行）
                ushort cellAddress = this.CalculateCellAddress(0, col);

                // 根据编码方式编码文本为字节数组
                byte[] encodedBytes = null;
                try
                {
                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                    switch (encodeMode)
                    {
                        case 0: // ASCII
                            encodedBytes = Encoding.ASCII.GetBytes(title);
                            break;
                        case 1: // GB2312
                            encodedBytes = Encoding.GetEncoding("GB2312").GetBytes(title);
                            break;
                        case 2: // GBK
                            encodedBytes = Encoding.GetEncoding("GBK").GetBytes(title);
                            break;
                        case 3: // BIG5
                            encodedBytes = Encoding.GetEncoding("BIG5").GetBytes(title);
                            break;
                        case 4: // SJIS
                            encodedBytes = Encoding.GetEncoding("Shift-JIS").GetBytes(title);
                            break;
                        case 5: // Unicode
                            // UTF-16 output always has an even length, so the pair swap stays in
                            // bounds; it produces the byte order that ReadTextFromAddress swaps
                            // back.
                            encodedBytes = Encoding.Unicode.GetBytes(title);
                            // 交换高低字节顺序，与ReadTextFromAddress中的交换逻辑逆向
                            for (int i = 0; i < encodedBytes.Length; i += 2)
                            {
                                byte temp = encodedBytes[i];
                                encodedBytes[i] = encodedBytes[i + 1];
                                encodedBytes[i + 1] = temp;
                            }
                            break;
                        default:
                            encodedBytes = Encoding.GetEncoding("GB2312").GetBytes(title);
                            break;
                    }
                }
                catch (Exception)
                {
                    // Any encoding failure falls back to GB2312 bytes.
                    encodedBytes = Encoding.GetEncoding("GB2312").GetBytes(title); // 回退默认GB2312
                }

                // 截断字符数组，确保不超过预期字节长度（Len_Title × 2）
                if (encodedBytes != null)
                {
                    // Titles are cut to the cell's byte size, Len_Title words × 2 bytes, so 16
                    // bytes for Len_Title 8.
                    int maxByteCount = Attr.Extends.Len_Title * 2;
                    if (encodedBytes.Length > maxByteCount)
                    {
                        Array.Resize(ref encodedBytes, maxByteCount);
                    }

                    // 将编码后的字节数组写入初始化文件
                    viBuilder.WriteArray(cellAddress, ref encodedBytes);
                }
            }

            return 0;
        }

        #endregion

        #region 背景图标生成

        /// <summary>
        /// 生成整个表格的行背景图标（斑马纹效果）
        /// 生成2个图标：背景色1与背景色2的数据行背景
        /// </summary>
        private List<byte[]> GenerateTableRowBackgroundIcons(FileBuildTools buildTools)
        {
            // Renders two JPEG images, each Geometry.Width by the data row height: image 0 in
            // Background_Color and image 1 in Background_Color2 when Set_BC2 is 1 (otherwise
            // Background_Color again), with grid lines when enabled.
            List<byte[]> icons = new List<byte[]>();

            int totalRows = CalculateTotalRows();
            int totalColumns = CalculateTotalColumns();
            double[] columnWidths = CalculateColumnWidths(totalColumns);

            // 生成2个图标
            for (int i = 0; i <= 1; i++)
            {
                // 参数设置
                double rowHeight = GetRowHeight(1, totalRows);

                // 创建行背景色图像
                var drawingVisual = new DrawingVisual();
                using (var dc = drawingVisual.RenderOpen())
                {
                    // 选择背景色
                    ushort bgColor = Attr.Extends.Background_Color;
                    if (Attr.Extends.Set_BC2 == 1 && i == 1)
                        bgColor = Attr.Extends.Background_Color2;

                    Color rowBgColor = ConvertColor(bgColor);

                    // 绘制背景色
                    dc.DrawRectangle(
                        new SolidColorBrush(rowBgColor),
                        null,
                        new Rect(0, 0, Geometry.Width, rowHeight)
                    );

                    // 绘制网格边框线（如果启用）
                    if (Attr.Extends.Grid_Display == 1)
                        DrawRowIconGridLines(dc, totalColumns, columnWidths, rowHeight);
                }

                // 渲染为位图
                var bitmap = new RenderTargetBitmap(
                    (int)Geometry.Width,
                    (int)rowHeight,
                    96, 96,
                    PixelFormats.Pbgra32
                );
                // The bitmap size is cast to whole pixels, so a fractional row height is cut down.
                bitmap.Render(drawingVisual);

                // 转换为JPEG 4:4:4
                int jpegQuality = GlobalParameters.GetIntParam(GlobalParamType.DGUSIIPic, 75);
                // JPEG quality comes from the DGUSIIPic global setting, 75 when unset.
                byte[] jpegData = JpegHelper.ConvertToJpeg444(bitmap, jpegQuality);

                icons.Add(jpegData);
            }

            return icons;
        }

        /// <summary>
        /// 为行背景图标绘制网格边框线
        /// </summary>
        private void DrawRowIconGridLines(DrawingContext dc, int totalColumns, double[] columnWidths, double rowHeight)
        {
            // 如果不显示网格，直接返回
            if (Attr.Extends.Grid_Display == 0)
            {
                return;
            }

            // 获取网格颜色
            Color gridColor = ConvertColor(Attr.Extends.Grid_Color);
            Color borderColor = ConvertColor(Attr.Extends.Border_Color);

            // 创建画笔
            Pen gridPen = new Pen(new SolidColorBrush(gridColor), 1.0);
            // Each row image carries its own 2-pixel border plus a 1-pixel bottom line, so stacked
            // row images show a border line at every row edge and the column separators continue
            // down the table.
            Pen borderPen = new Pen(new SolidColorBrush(borderColor), 2.0);

            // 绘制整体边框框
            dc.DrawRectangle(
                null,
                borderPen,
                new Rect(0, 0, Geometry.Width, rowHeight)
            );

            // 垂直线（列分隔线）
            double currentX = 0;
            for (int col = 0; col < totalColumns - 1; col++)
            {
                currentX += columnWidths[col];
                dc.DrawLine(
                    gridPen,
                    new Point(currentX, 0),
                    new Point(currentX, rowHeight)
                );
            }

            // 画底线
            dc.DrawLine(
                gridPen,
                new Point(0, rowHeight),
                new Point(Geometry.Width, rowHeight)
            );
        }

        /// <summary>
        /// 生成行背景图标变量（仅处理数据行 row>=1）
        /// </summary>
        /// <param name="pageId">页面ID</param>
        /// <param name="buildTools">构建工具集</param>
        /// <param name="startAddress">行背景变量地址</param>
        /// <param name="startIconId">行背景图标起始ID</param>
        private void GenerateRowBackgroundIconVariable(int pageId, FileBuildTools buildTools,
            ushort startAddress, int startIconId)
        {
            // Emits one icon-display descriptor per data row at that row's top-left corner, all
            // sharing one VP word, with equal start and end icon ids for each row.
            int totalRows = CalculateTotalRows();

            for (int row = 1; row < totalRows; row++)
            {
                // 计算行的Y坐标
                double cellY = CalculateCellY(row, totalRows);

                // 参数设置
                double drawX = 0;
                double drawY = cellY;

                // 创建图标描述对象
                var iconDesc = new DisplayVariableInfo();
                iconDesc.PageId = (ushort)pageId;
                iconDesc.Mode = (byte)VPMode.RW_REGISTER;          // 按触摸释放
                iconDesc.Type = (byte)VPType.VariableIconDisplay;          // BMP图标显示类型
                iconDesc.SP = 0xFFFF;          // TP=1，无预跳转
                iconDesc.LenDsc = 0x0A;        // 描述长度
                // Every row uses the same address, the page word at +2.
                iconDesc.VP = startAddress;    // 变量地址（用于存储图标ID）

                // 基础参数
                ByteArrayHelper.WriteUInt16(ref iconDesc.Description, 0, (ushort)(Geometry.X + drawX));  // X坐标
                ByteArrayHelper.WriteUInt16(ref iconDesc.Description, 2, (ushort)(Geometry.Y + drawY));  // Y坐标

                // 图标显示参数
                ByteArrayHelper.WriteUInt16(ref iconDesc.Description, 4, 0);          // SIP（起始图标ID）
                // Start and end icon are the same id; odd and even rows take the two row images in
                // turn. The id is recorded for remapping.
                ushort iconId = (ushort)(startIconId + ((row + 1) % 2));
                // Row 1 gets startIconId, the first image, and row 2 startIconId + 1, alternating
                // down the table.
                ByteArrayHelper.WriteUInt16(ref iconDesc.Description, 8, iconId);  // SP=EP（固定ID）
                ByteArrayHelper.WriteUInt16(ref iconDesc.Description, 10, iconId);

                iconDesc.IconIdRecords.Add(new IconIdRecord(8, 0xFFFF, iconId));
                iconDesc.IconIdRecords.Add(new IconIdRecord(10, 0xFFFF, iconId));

                // 绑定图标库
                ByteArrayHelper.WriteByte(ref iconDesc.Description, 12, (byte)buildTools.IconICLBuilder.FileId);
                // Byte 12 is the icon library's file id truncated to a byte, also recorded as an
                // Icon FileIdRecord.
                iconDesc.FileIdRecords.Add(new FileIdRecord(FileIdType.Icon, 12, 0xFF, (int)(byte)buildTools.IconICLBuilder.FileId));
                ByteArrayHelper.WriteByte(ref iconDesc.Description, 13, 0x01);   // 地址扩展标志
                ByteArrayHelper.WriteByte(ref iconDesc.Description, 14, 0x00);   // 帧暂停间隔
                ByteArrayHelper.WriteByte(ref iconDesc.Description, 15, 0x00);   // 帧持续时间
                ByteArrayHelper.WriteByte(ref iconDesc.Description, 16, 0x00);   // 显示区域X
                ByteArrayHelper.WriteByte(ref iconDesc.Description, 17, 0x00);   // 显示区域Y

                // 将描述符添加到构建器
                buildTools.DisplayVariableBuilder.Add(iconDesc);
                // The shared word is initialized to 0 once per row, so the same init entry is
                // written Line times.
                buildTools.VariableInitBuilder.WriteWORD((int)startAddress, 0);
            }
        }
        #endregion
        #endregion
    }
}
