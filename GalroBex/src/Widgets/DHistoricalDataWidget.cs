/*
 * Renders a configurable data table with a header row, a fixed text column and typed numeric
 * columns, and turns the same layout into device display-variable entries. Initial deserializes
 * the attributes, then sets up font data and column types before the data matrix, because run-mode
 * reading needs both. OnRender rebuilds the matrix on every draw, then paints backgrounds, cell
 * text with page numbers, and grid lines in that order. CalculateAddrLen, CalculateCellAddress,
 * CalculatePageInfoStartAddress and Generate each walk one address layout (row 0, three page-info
 * words, then the data rows) and must stay in step.
 */
using VeldeZa.Tools;
using DGUSUtility.Common;
using DGUSUtility.Tools;
using GalroBex.Attribute;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FormattedText = System.Windows.Media.FormattedText;

namespace GalroBex.Widgets
{
    /// <summary>
    /// Display widget whose table has Line + 1 rows and Column + 2 columns. Row 0 is the header,
    /// column 1 holds fixed text in every row, and the remaining cells are numeric variables.
    /// Nearly every member reads Attr, so Initial must have returned 0 before rendering or
    /// generation runs.
    /// </summary>
    public class DHistoricalDataWidget : DWidget
    {
        public static readonly string s_widname = "HistoricalData";
        /// <summary>
        /// Attributes deserialized by Initial. The field stays null if deserialization throws, and
        /// in that case Create discards the widget.
        /// </summary>
        private DHistoricalDataWidgetAttr Attr;
        /// <summary>
        /// Cell text indexed [row, column] and sized by CalculateTotalRows and
        /// CalculateTotalColumns. InitializeDataArray replaces it with a fresh array on every call,
        /// so values never carry over from one render to the next.
        /// </summary>
        private string[,] _currentData;
        /// <summary>
        /// Character size and encoding name. Width and height set the glyph size for static text,
        /// and half the width gives the smaller size used for numbers and page labels (see
        /// CalculateAdjustedFontSize).
        /// </summary>
        private FontInfo _fontInfo;
        /// <summary>
        /// Parsed Data_Type entries. Entry k applies to table column k + 2, because columns 0 and 1
        /// have fixed types. Its length is the number of tokens parsed, which can differ from
        /// Column.
        /// </summary>
        private byte[] _columnDataTypes;
        /// <summary>
        /// Factory entry point. It builds the widget and returns null when Initial reports failure,
        /// so callers must check for null before using the result.
        /// </summary>
        public static DWidget Create(string type, JObject jsonObject)
        {
            DHistoricalDataWidget seriesWidget = new DHistoricalDataWidget(type, jsonObject);
            if (seriesWidget.Initial() != 0)
            {
                return null;
            }
            return seriesWidget;
        }
        /// <summary>
        /// Font file path, resolved lazily in OnRender from Font_ID whenever it is empty or the
        /// file no longer exists. The glyph-drawing paths fall back to a system typeface when it
        /// cannot be used.
        /// </summary>
        private string fontPath = "";
        // 添加静态变量用于缓存已着色的图片数据
        private static readonly Dictionary<string, BitmapSource> _coloredBitmapCache = new Dictionary<string, System.Windows.Media.Imaging.BitmapSource>();
        // 添加线程安全保护
        private static readonly object _cacheLock = new object();

        /// <summary>
        /// Only records the display classification. Attribute parsing is deferred to Initial, so
        /// the object is not usable for drawing or generation until Initial succeeds.
        /// </summary>
        public DHistoricalDataWidget(string type, JObject jsonObj)
            : base(type, jsonObj)
        {
            Classification = DWidgetClassification.Display;
        }

        /// <summary>
        /// Returns 0 on success and -1 when the JSON cannot be deserialized into the attribute
        /// type; any exception from deserialization counts as failure.
        /// </summary>
        public override int Initial()
        {
            try
            {
                Attr = JsonConvert.DeserializeObject<DHistoricalDataWidgetAttr>(JsonObject.ToString());
            }
            catch (Exception)
            {
                return -1;
            }

            // Base setup comes first. The font, column-type and data-matrix steps that follow all
            // read Attr. The matrix must come last because run-mode reading uses the font encoding
            // and the parsed column types.
            base.Initial(Attr.Base, Attr.Extends.ND);

            // 初始化字体信息
            InitializeFontInfo();

            // 初始化列数据类型数组
            InitializeColumnDataTypes();

            // 初始化数据矩阵
            InitializeDataArray();

            return 0;
        }

        // 初始化列数据类型数组
        private void InitializeColumnDataTypes()
        {
            // 解析Data_Type字段
            _columnDataTypes = ParseColumnDataTypes();
        }

        // 解析列数据类型
        private byte[] ParseColumnDataTypes()
        {
            // With no Data_Type text, every data column defaults to type 0.
            // CalculateTotalColumns() - 2 equals Column, so Column = 3 gives three zero entries.
            if (string.IsNullOrWhiteSpace(Attr.Extends.Data_Type))
            {
                // 如果未设置取数格式，使用默认值（全部为整数类型0）
                int totalColumns = CalculateTotalColumns() - 2; // 不包括第0列和第1列（静态文字）
                byte[] defaultTypes = new byte[totalColumns];
                for (int i = 0; i < totalColumns; i++)
                {
                    defaultTypes[i] = 0; // 默认为有符号整数
                }
                return defaultTypes;
            }

            try
            {
                // 按照分号或冒号分割取数格式
                var typeStrings = Attr.Extends.Data_Type.Split(new[] { ';', '；', '：', ':' });

                // 转换为byte数组
                return typeStrings.Select(s =>
                {
                    if (byte.TryParse(s.Trim(), out byte type))
                    {
                        return type;
                    }
                    return (byte)0; // 默认值
                }).ToArray();
            }
            catch (Exception)
            {
                // 出错时返回默认值
                int totalColumns = CalculateTotalColumns() - 2;
                byte[] defaultTypes = new byte[totalColumns];
                for (int i = 0; i < totalColumns; i++)
                {
                    defaultTypes[i] = 0;
                }
                return defaultTypes;
            }
        }

        // 获取指定列的数据类型
        private byte GetColumnDataType(int columnIndex)
        {
            // 在配置范围内时返回对应列的数据类型
            if (_columnDataTypes != null && columnIndex >= 2 &&
                columnIndex < _columnDataTypes.Length + 2)
            {
                // Only columns 2 through Length + 1 take a configured type. With Set_Data_Type 1
                // every in-range column uses entry 0, but the range still follows the parsed
                // length. So Data_Type "7" makes only column 2 a float, while columns 3 and up
                // fall to 0.
                if (Attr.Extends.Set_Data_Type == 1) // 统一类型模式
                {
                    return _columnDataTypes[0]; // 统一使用第一列的类型
                }
                else
                {
                    // Example: with Data_Type "0;7", column 3 reads entry 1 and gets type 7.
                    return _columnDataTypes[columnIndex - 2]; // 第0、1列为固定文字，从第2列开始
                }
            }
            // Column 0 always gets type 1, which takes two address units and is read as a 32-bit
            // signed value. Column 1 gets 0, but it is static text in every row, so its type never
            // reaches a layout. Columns past the parsed list also get 0.
            return columnIndex == 0 ? (byte)1 : (byte)0; // 固定列类型
        }
        /// <summary>
        /// 根据数据类型计算对应的地址长度
        /// </summary>
        /// <param name="dataType">数据类型</param>
        /// <returns>地址长度</returns>
        private int CalculateAddressLengthForDataType(byte dataType)
        {
            // Gives the address units a variable of each configured type occupies: 1 for types 0,
            // 2, 3, 5 and unknown codes, 2 for types 1, 6 and 7, and 4 for type 4. Every layout
            // walk uses this table, so changing it moves all later cell addresses.
            switch (dataType)
            {
                case 0:
                case 2:
                case 3:
                case 5:
                    return 1;

                case 1:
                case 6:
                case 7:
                    return 2;

                case 4:
                    return 4;
                default:
                    return 1; // 默认返回1
            }
        }

        private int RDataType(byte dataType)
        {
            // Maps a configured type to the code used to read, format and emit the value. Types 3
            // and 5 become 5, types 0 and 2 become 0, types 1, 4, 6 and 7 are kept, and anything
            // else becomes 5. So configured 2 reads like type 0, and configured 3 reads like type
            // 5.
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
            // Width, height and encoding come straight from the attributes. A zero width replaces
            // all three with 24, 24 and "ASCII", discarding any configured height or encoding. A
            // zero height with a nonzero width is kept as it is.
            _fontInfo = new FontInfo();

            // 优先使用XML中明确定义的字符宽高和编码
            _fontInfo.CharWidth = Attr.Extends.Font_Hor;
            _fontInfo.CharHeight = Attr.Extends.Font_Ver;
            _fontInfo.Encoding = Attr.Extends.Encode_Mode;
            if (_fontInfo.CharWidth == 0)
            {
                _fontInfo.CharWidth = 24; // 默认宽度
                _fontInfo.CharHeight = 24; // 默认高度
                _fontInfo.Encoding = "ASCII"; // 默认编码
            }
        }

        // 从字体文件名解析字体信息
        private FontInfo ParseFontInfo(string fileName)
        {
            // Takes its values from the end of the name, so extra underscores in the leading part
            // do not shift them. "Lib_1_2_16_32_GBK" gives width 16, height 32 and encoding "GBK".
            // Null, empty or short names return FontInfo with its initial values, and a
            // non-numeric size part leaves that field unchanged.
            FontInfo info = new FontInfo();

            if (string.IsNullOrEmpty(fileName))
            {
                return info;
            }

            // 按照下划线分割文件名
            var parts = fileName.Split('_');

            // 字库文件名由下划线“_”进行分割，各部分为：字库名_对应ID_转换后ID_字符宽度_字符高度_编码格式
            if (parts.Length >= 6)
            {
                // 设置字符宽高 (倒数第3和倒数第2部分)
                if (int.TryParse(parts[parts.Length - 3], out int width))
                {
                    info.CharWidth = width;
                }

                if (int.TryParse(parts[parts.Length - 2], out int height))
                {
                    info.CharHeight = height;
                }

                // 设置编码 (最后一部分)
                string encoding = parts[parts.Length - 1];
                info.Encoding = encoding;
            }

            return info;
        }

        // 初始化数据矩阵，用于存储表格数据
        private void InitializeDataArray()
        {
            // Allocates a fresh matrix, then fills it from device addresses in run mode or with
            // design-time titles otherwise. OnRender calls this on every draw, so run-mode text
            // always shows the latest values read.
            int totalRows = CalculateTotalRows();
            int totalColumns = CalculateTotalColumns();

            _currentData = new string[totalRows, totalColumns];

            // 如果处于运行模式，尝试从地址读取数据
            if (GlobalParameters.GetIntParam(GlobalParamType.BELVATIX_MODE, 0) == (int)RunMode.RUN)
            {
                // 运行模式下，尝试从地址读取数据
                UpdateDataFromAddress();
            }
            else
            {
                // 设计模式下，初始化表头和空数据
                InitializeTitlesForDesignMode(totalRows, totalColumns);
            }
        }

        // 设计模式下初始化表头
        private void InitializeTitlesForDesignMode(int totalRows, int totalColumns)
        {
            // 初始化表头 (第一行)
            if (Attr.Extends.Set_Title == 1)
            {
                // Titles fill row 0 from left to right, and columns beyond the title list get an
                // empty string. Title "A;B" with four columns gives "A", "B", "", "".
                string[] titles = ParseTitles();
                for (int col = 0; col < totalColumns; col++)
                {
                    _currentData[0, col] = col < titles.Length ? titles[col] : "";
                }
            }

            // 初始化其他行为空
            int startRow = Attr.Extends.Set_Title == 1 ? 1 : 0;
            // Every remaining cell is cleared. Without a title row, row 0 is cleared as well.
            for (int row = startRow; row < totalRows; row++)
            {
                for (int col = 0; col < totalColumns; col++)
                {
                    _currentData[row, col] = string.Empty;
                }
            }
        }


        // 获取指定列的水平对齐方式
        private byte GetColumnHorizontalAlign(int col)
        {
            // 如果列数超过对齐模式数组长度，使用默认居中
            byte[] colAligns = ParseColumnAligns();
            // ALN_Mode is parsed again on each call. Only the low two bits count, so 6 acts like
            // 2. Values follow TextAlignment: 0 is left, 1 right, 2 center. Columns with no entry,
            // including every column when ParseColumnAligns returns empty, are centered.
            if (colAligns.Length > col)
            {
                return (byte)(colAligns[col] & 0x03);
            }
            return (byte)TextAlignment.Center; // 默认居中
        }

        // 计算总列数
        private int CalculateTotalColumns()
        {
            // 列数 + 2
            return Attr.Extends.Column + 2;
        }

        // 计算总行数
        private int CalculateTotalRows()
        {
            // 行数 + 1 (第一行也用作表头)
            return Attr.Extends.Line + 1;
        }

        // 计算列宽
        private double[] CalculateColumnWidths(int totalColumns)
        {
            // Splits Geometry.Width among all columns, including the two fixed ones, in proportion
            // to their ratios, so the widths add up to the full width. A width of 300 with ratios
            // 1, 2, 1, 1 gives 60, 120, 60 and 60.
            double[] columnWidths = new double[totalColumns];
            double totalWidth = Geometry.Width;

            // 解析宽度比例
            double[] ratios = ParseWidthRatios(totalColumns);

            // 计算总比例
            double totalRatio = ratios.Sum();

            // 根据比例分配宽度
            for (int i = 0; i < totalColumns; i++)
            {
                columnWidths[i] = (ratios[i] / totalRatio) * totalWidth;
            }

            return columnWidths;
        }

        // 解析宽度比例
        private double[] ParseWidthRatios(int totalColumns)
        {
            // Ratios apply only when Width_Ratio has text and Set_Width_Ratio is nonzero.
            // Otherwise every column gets 1.0, which means equal widths.
            if (string.IsNullOrEmpty(Attr.Extends.Width_Ratio) || Attr.Extends.Set_Width_Ratio == 0)
            {
                // 如果没有设置宽度比例或者宽度比例设置为默认值，则平均分配
                double[] defaultRatios = new double[totalColumns];
                for (int i = 0; i < totalColumns; i++)
                {
                    defaultRatios[i] = 1.0;
                }
                return defaultRatios;
            }

            try
            {
                // Uses the same separators as Data_Type. Tokens are matched to columns by
                // position: missing or non-numeric tokens become 1.0, and extra tokens are
                // ignored. So "2;1" with four columns gives 2, 1, 1, 1. Parsing follows the
                // current culture's number format.
                string[] ratioStrings = Attr.Extends.Width_Ratio.Split(new[] { ';', '；', '：', ':' });
                double[] ratios = new double[totalColumns];

                for (int i = 0; i < totalColumns; i++)
                {
                    if (i < ratioStrings.Length && double.TryParse(ratioStrings[i], out double r))
                    {
                        ratios[i] = r;
                    }
                    else
                    {
                        ratios[i] = 1.0;
                    }
                }

                return ratios;
            }
            catch
            {
                // 出错时返回平均分配
                double[] defaultRatios = new double[totalColumns];
                for (int i = 0; i < totalColumns; i++)
                {
                    defaultRatios[i] = 1.0;
                }
                return defaultRatios;
            }
        }


        // 计算行高
        private double CalculateRowHeight(int totalRows)
        {
            // 如果设置了表头，则第一行也参与行高计算
            if (Attr.Extends.Set_Title == 1)
            {
                return Geometry.Height / Math.Max(totalRows, 1);
            }

            // 如果没有设置表头，则第一行高度为0，数据行平均分配剩余高度
            if (totalRows <= 1)
            {
                return Geometry.Height; // 只有表头的情况
            }
            return Geometry.Height / (totalRows - 1); // 数据行数为总行数减1
        }
        // 计算指定行的高度
        private double GetRowHeight(int rowIndex, int totalRows)
        {
            // Without a title, row 0 is zero high. That lets CalculateCellY start the data at the
            // top, and lets the background, grid and static-cell generation skip row 0.
            if (Attr.Extends.Set_Title == 1)
            {
                // 如果设置了表头，每行高度相等
                return CalculateRowHeight(totalRows);
            }
            else
            {
                // 如果没有设置表头，第一行高度为0，其他行高度相等
                if (rowIndex == 0)
                {
                    return 0;
                }
                else
                {
                    return CalculateRowHeight(totalRows);
                }
            }
        }

        // 解析表头
        private string[] ParseTitles()
        {
            // Titles split only on ASCII or full-width semicolons, so colons stay inside a title,
            // unlike in the other lists. An empty Title yields an empty array.
            if (string.IsNullOrEmpty(Attr.Extends.Title))
            {
                return new string[0];
            }

            return Attr.Extends.Title.Split(new[] { '；', ';' });
        }

        /// <summary>
        /// Each render resolves the font path if needed and rebuilds the data matrix. It then draws
        /// the background, the cell texts with page numbers, the grid and border, and finally the
        /// base placeholder mask. The grid comes after the text so its lines stay on top.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            // 确保有字体路径
            if (string.IsNullOrEmpty(fontPath) || !System.IO.File.Exists(fontPath))
            {
                // Looks up the font file for Font_ID in the icon library. The result is kept in
                // fontPath and checked again on later renders.
                fontPath = DGUSIconLibrary.IconLibrary.GetFontFilePathById(Attr.Extends.Font_ID);
            }

            // 重新初始化数据矩阵（运行模式下从地址读取数据）
            InitializeDataArray();

            // 先绘制整个表格背景
            DrawBackground1(dc);

            // 绘制所有单元格文字
            DrawAllCellTexts(dc);

            // 显示网格和边框
            DrawGridAndBorder(dc);

            // 绘制默认的占位框
            DrawDefaultMask(dc);
        }
        /// <summary>
        /// 获取可见的行数（页码信息地址后的偏移值+1）
        /// </summary>
        /// <returns>可见行数</returns>
        private int GetVisibleRowRange()
        {
            int totalRows = CalculateTotalRows();

            // 只有在运行模式且有地址控制器时才读取
            if (GlobalParameters.GetIntParam(GlobalParamType.BELVATIX_MODE, 0) == (int)RunMode.RUN && AddressController != null)
            {
                // In run mode with a controller, the third page-info word holds the number of data
                // rows to show, and 1 is added for the header row: a stored 4 gives 5 rows. A
                // page-info address of 0 falls through to the default. Callers clip the result to
                // the table's row count.
                ushort pageInfoAddress = CalculatePageInfoStartAddress();
                if (pageInfoAddress > 0)
                {
                    return AddressController.ReadWORD((ushort)(pageInfoAddress + 2)) + 1;
                }
            }
            // Default, which covers all of design mode: the text passes draw only row 0.
            return 1;
        }

        /// <summary>
        /// Paints the whole area in Background_Color, the header row in Title_BC when a title is
        /// set, then each data row with alternating colors, and finally the page-info slash. Rows
        /// of zero height are skipped.
        /// </summary>
        private void DrawBackground1(DrawingContext dc)
        {
            int totalRows = CalculateTotalRows();
            int totalColumns = CalculateTotalColumns();
            double[] columnWidths = CalculateColumnWidths(totalColumns);


            // 绘制整体背景色
            Color backgroundColor = ConvertColor(Attr.Extends.Background_Color);
            dc.DrawRectangle(
                new SolidColorBrush(backgroundColor),
                null,
                new Rect(0, 0, Geometry.Width, Geometry.Height));

            // 绘制表头行背景色（如果设置了表头）
            int startRow = 1;
            if (Attr.Extends.Set_Title == 1)
            {
                double cellY = 0;
                double rowHeight = GetRowHeight(0, totalRows);
                if (rowHeight > 0)
                {
                    Color headerBackgroundColor = ConvertColor(Attr.Extends.Title_BC);

                    for (int col = 0; col < totalColumns; col++)
                    {
                        double cellX = CalculateCellX(col, columnWidths);
                        double cellWidth = columnWidths[col];

                        dc.DrawRectangle(
                            new SolidColorBrush(headerBackgroundColor),
                            null,
                            new Rect(cellX, cellY, cellWidth, rowHeight));
                    }
                }
            }

            // 分行绘制背景（处理隔行换色）
            int dataStartRow = startRow;
            for (int i = 0; i < Attr.Extends.Line; i++)
            {
                int row = dataStartRow + i;
                double rowHeight = GetRowHeight(row, totalRows);
                if (rowHeight <= 0)
                {
                    continue;
                }

                // 确定当前行的背景色
                ushort currentBackgroundColor = Attr.Extends.Background_Color;
                if (Attr.Extends.Set_BC2 == 1 && (i % 2 == 1))
                {
                    currentBackgroundColor = Attr.Extends.Background_Color2;
                }

                Color rowBackgroundColor = ConvertColor(currentBackgroundColor);
                double cellY = CalculateCellY(row, totalRows);

                for (int col = 0; col < totalColumns; col++)
                {
                    double cellX = CalculateCellX(col, columnWidths);
                    double cellWidth = columnWidths[col];

                    dc.DrawRectangle(
                        new SolidColorBrush(rowBackgroundColor),
                        null,
                        new Rect(cellX, cellY, cellWidth, rowHeight));
                }
            }
            if (Attr.Extends.Page_Display == 1)
            {
                DrawPageInfoSlashOnBackground(dc);
            }
        }

        /// <summary>
        /// Draws a one-pixel line in Text_Color between the two page-number boxes, with f from
        /// CalculateAdjustedFontSize. It runs from (W − 6f, −10) to (W − 5f, −f − 10). With W 400
        /// and f 12 that is (328, −10) to (340, −22), above the widget's top edge since both y
        /// values are negative.
        /// </summary>
        private void DrawPageInfoSlashOnBackground(DrawingContext dc)
        {
            try
            {
                if (Attr.Extends.Page_Display == 0)
                {
                    return;
                }

                // 计算调整后的字体大小（绘制时计算）
                int adjustedFontSize = CalculateAdjustedFontSize();
                // 计算斜杠显示控件的位置和大小
                double slashWidth = adjustedFontSize;
                double slashHeight = adjustedFontSize * 5;
                double slashX = Geometry.Width - adjustedFontSize * 11;
                double slashY = -adjustedFontSize - 10;

                // 计算左侧页码显示控件的位置和大小
                double leftPageX = Geometry.Width - adjustedFontSize * 5;
                double leftPageY = -adjustedFontSize - 10;

                // 设置斜杠显示控件结尾坐标为(左边第一个+字号*5, 上边+字号)
                double slashEndX = slashX + slashHeight;
                double slashEndY = slashY + slashWidth;

                // 设置左侧页码显示控件起始坐标为(底图宽度 - 5 * 字号, 上边 - 字号 - 10)
                double leftPageStartX = leftPageX;
                double leftPageStartY = leftPageY;

                // 斜杠起点取结尾坐标
                double slashStartX = slashEndX;
                double slashStartY = slashEndY;

                // 绘制斜杠分隔线
                Pen slashPen = new Pen(new SolidColorBrush(ConvertColor(Attr.Extends.Text_Color)), 1);
                dc.DrawLine(slashPen,
                    new Point(slashStartX, slashStartY),
                    new Point(leftPageStartX, leftPageStartY));
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// 绘制展示表格页面显示控件
        /// </summary>
        /// <param name="dc">绘制上下文</param>
        private void DrawPageInfoControls(DrawingContext dc)
        {
            if (Attr.Extends.Page_Display == 0)
            {
                return;
            }

            // 获取页码信息
            string leftPageText = "1"; // 左侧页码
            string rightPageText = "10"; // 右侧页码

            // 从地址读取页码信息
            if (GlobalParameters.GetIntParam(GlobalParamType.BELVATIX_MODE, 0) == (int)RunMode.RUN && AddressController != null)
            {
                ushort pageInfoStartAddress = CalculatePageInfoStartAddress();
                if (pageInfoStartAddress > 0)
                {
                    // 读取左侧页码
                    object leftPageValue = AddressController.ReadUInt16(pageInfoStartAddress);
                    if (leftPageValue != null)
                    {
                        // Formatted as type 0 with column -1, which makes FormatValueForCell size
                        // the field as five times the widget's FontSize instead of a column width.
                        // A value wider than that keeps only its lowest digits.
                        leftPageText = FormatValueForCell(leftPageValue, 0, -1, -1);
                    }

                    // 读取右侧页码
                    object rightPageValue = AddressController.ReadUInt16((ushort)(pageInfoStartAddress + 1));
                    if (rightPageValue != null)
                    {
                        rightPageText = FormatValueForCell(rightPageValue, 0, -1, -1);
                    }
                }
            }

            // 计算调整后的字体大小（绘制时计算）
            int adjustedFontSize = CalculateAdjustedFontSize();

            // 斜杠位置（左侧页码在此处显示）
            double slashWidth = adjustedFontSize;       // Width为字号大小
            double slashHeight = adjustedFontSize * 5;  // Height为5倍字号
            double slashX = Geometry.Width - adjustedFontSize * 11;
            double slashY = -adjustedFontSize - 10;

            // 页码显示控件的宽高及右侧位置
            double width = adjustedFontSize * 5;       // Width为5倍字号
            double height = adjustedFontSize;  // Height为字号大小
            double rightPageX = Geometry.Width - adjustedFontSize * 5;
            double rightPageY = -adjustedFontSize - 10;

            // 根据是否有字库来决定使用哪种绘制方式
            if (GlobalParameters.GetIntParam(GlobalParamType.BELVATIX_MODE, 0) == (int)RunMode.RUN && !string.IsNullOrEmpty(fontPath) && System.IO.File.Exists(fontPath))
            {
                // 绘制左侧页码显示控件（左对齐）
                DrawPageInfoControlWithFont(dc, leftPageText, slashX, slashY, width, height, 0, fontPath);

                // 绘制右侧页码显示控件（右对齐）
                DrawPageInfoControlWithFont(dc, rightPageText, rightPageX, rightPageY,
                    width, height, 1, fontPath);
            }
            else
            {
                // 绘制左侧页码显示控件（左对齐）
                DrawPageInfoControlFallback(dc, leftPageText, slashX, slashY, width, height, 0);

                // 绘制右侧页码显示控件（右对齐）
                DrawPageInfoControlFallback(dc, rightPageText, rightPageX, rightPageY,
                    width, height, 1);
            }
        }



        /// <summary>
        /// 使用字体文件绘制展示表格页面显示控件
        /// </summary>
        /// <param name="dc">绘制上下文</param>
        /// <param name="text">文本</param>
        /// <param name="x">X坐标</param>
        /// <param name="y">Y坐标</param>
        /// <param name="width">宽度</param>
        /// <param name="height">高度</param>
        /// <param name="type">类型 (0: 左对齐, 1: 右对齐, 其他: 居中对齐)</param>
        /// <param name="fontPath">字体文件路径</param>
        private void DrawPageInfoControlWithFont(DrawingContext dc, string text, double x, double y, double width, double height, int type, string fontPath)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            // 获取文字颜色
            ushort textColor = Attr.Extends.Text_Color;

            // 使用绘制时计算的字体大小
            int fontSize = CalculateAdjustedFontSize();

            // 获取字符位图
            var characterBitmaps = VeldeZa.Tools.FontLibraryReader.GetCharacterBitmaps(text, fontPath, (ushort)fontSize, (ushort)fontSize);

            // Glyphs come from the font file at f by f pixels, f being the adjusted size. If none
            // are returned, the label is drawn with the system typeface instead.
            if (characterBitmaps == null || characterBitmaps.Count == 0)
            {
                // 如果无法从字体文件获取位图，则使用系统字体作为备选
                DrawPageInfoControlFallback(dc, text, x, y, width, height, type);
                return;
            }

            // 转换颜色
            int colorValue = Utility.Rgb565To888(textColor);
            byte r = (byte)((colorValue >> 16) & 0xFF);
            byte g = (byte)((colorValue >> 8) & 0xFF);
            byte b = (byte)(colorValue & 0xFF);
            Color targetColor = Color.FromRgb(r, g, b);

            // 使用字体的实际字符宽度和高度
            int charWidth = fontSize;
            int charHeight = fontSize;

            // 计算对齐方式
            int hAlign = (int)TextAlignment.Center; // 默认居中
            // Type 0 maps to left, 1 to right and anything else to center, using TextAlignment's
            // values 0, 1 and 2, which the position code below tests.
            if (type == 0)
            {
                hAlign = (int)TextAlignment.Left; // 左对齐
            }
            else if (type == 1)
            {
                hAlign = (int)TextAlignment.Right; // 右对齐
            }
            else if (type == 2)
            {
                hAlign = (int)TextAlignment.Center; // 居中对齐
            }

            // 计算总文本宽度用于对齐
            double totalTextWidth = 0;
            foreach (char c in text)
            {
                totalTextWidth += charWidth; // 字符间没有间距
            }
            // Every glyph advances exactly f, so the text is its length times f wide. For "10"
            // with f 12 in a 60-wide box, right alignment starts at x + 36 and centering at x +
            // 18.
            double textX = x; // 默认左对齐
            if (hAlign == 1) // 右对齐
            {
                textX = x + width - totalTextWidth;
            }
            else if (hAlign == 2) // 居中
            {
                textX = x + (width - totalTextWidth) / 2;
            }
            // 垂直居中
            double textY = y + (height - charHeight) / 2;
            // 从左到右依次绘制每个字符
            double currentX = textX;

            foreach (char character in text)
            {
                // Characters with no glyph in the returned set are skipped and do not advance the
                // pen, so the rest of the text closes up. A glyph whose colorizing returns null
                // still advances, leaving a blank space.
                if (characterBitmaps.TryGetValue(character, out BitmapSource source) && source != null)
                {
                    // 应用颜色变换
                    BitmapSource coloredBitmap = ColorizeBitmap(source, targetColor, fontPath, character, charWidth, charHeight);

                    if (coloredBitmap != null)
                    {
                        // 绘制字符
                        dc.DrawImage(coloredBitmap, new System.Windows.Rect(currentX, textY, charWidth, charHeight));
                    }
                    // 移动到下一个字符位置
                    currentX += charWidth;
                }
            }
        }

        /// <summary>
        /// 使用系统字体在展示表格页面绘制页面显示控件（传统方式）
        /// </summary>
        /// <param name="dc">绘制上下文</param>
        /// <param name="text">文本</param>
        /// <param name="x">X坐标</param>
        /// <param name="y">Y坐标</param>
        /// <param name="width">宽度</param>
        /// <param name="height">高度</param>
        /// <param name="type">类型 (0: 左对齐, 1: 右对齐)</param>
        private void DrawPageInfoControlFallback(DrawingContext dc, string text, double x, double y, double width, double height, int type)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            // 获取文字颜色
            ushort textColor = Attr.Extends.Text_Color;

            // 转换颜色
            int colorValue = Utility.Rgb565To888(textColor);
            // The packed value from Rgb565To888 is split with red in bits 16–23, green in bits
            // 8–15 and blue in bits 0–7.
            byte r = (byte)((colorValue >> 16) & 0xFF);
            byte g = (byte)((colorValue >> 8) & 0xFF);
            byte b = (byte)(colorValue & 0xFF);
            Color textRenderColor = Color.FromRgb(r, g, b);

            // 使用绘制时计算的字体大小
            int fontSize = CalculateAdjustedFontSize();

            // 计算总文本宽度用于对齐
            Typeface typeface = new Typeface("Microsoft YaHei");
            // Drawn with a named system typeface at the adjusted size f in Text_Color. Type 1
            // right-aligns using the measured width. Any other type, center included, stays at x.
            // The text is centered vertically in the box using its measured height.
            FormattedText tempFormattedText = new FormattedText(
                text,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                fontSize,
                new SolidColorBrush(textRenderColor),
                1.0);

            // 水平对齐
            double textX = x;
            if (type == 0) // 左对齐
            {
                textX = x;
            }
            else if (type == 1) // 右对齐
            {
                textX = x + width - tempFormattedText.Width;
            }
            // 垂直对齐
            double textY = y + (height - tempFormattedText.Height) / 2;
            // 绘制文本
            dc.DrawText(tempFormattedText, new System.Windows.Point(textX, textY));
        }

        /// <summary>
        /// Returns the address just after row 0, where the three page-info words start. Row 0 cells
        /// are all static, so this is VP + (Column + 2) × Len_Title: VP 0x1000, Column 3 and
        /// Len_Title 8 give 0x1000 + 40 = 0x1028. The loop returns as soon as row 0 is summed. The
        /// ushort sums wrap past 0xFFFF.
        /// </summary>
        private ushort CalculatePageInfoStartAddress()
        {
            int totalRows = CalculateTotalRows();
            int totalColumns = CalculateTotalColumns();
            ushort currentAddress = Attr.Extends.VP;

            // 跳过第0行的全部字段，得到页码信息的起始地址
            for (int row = 0; row <= 1; row++)
            {
                for (int col = 0; col < totalColumns; col++)
                {
                    if (IsStaticCell(row, col))
                    {
                        // 跳过静态文字
                        currentAddress += (ushort)GetStaticCellLength(row, col);
                    }
                    else
                    {
                        // 跳过变量
                        byte dataType = GetColumnDataType(col);
                        int addrLength = CalculateAddressLengthForDataType(dataType);
                        currentAddress += (ushort)addrLength;
                    }
                }
                if (row == 0)
                {
                    return currentAddress;
                }
            }

            return Attr.Extends.VP; // 默认返回起始地址
        }


        /// <summary>
        /// 计算行的Y坐标
        /// </summary>
        /// <param name="row">行索引</param>
        /// <returns>Y坐标</returns>
        private double CalculateCellY(int row, int totalRows)
        {
            // A row's top edge is the sum of all earlier row heights, so a hidden header row adds
            // 0. With 20-high rows and a title, row 3 starts at 60. The cost grows with the row
            // index, and callers invoke this once per cell.
            double cellY = 0;
            for (int i = 0; i < row; i++)
            {
                cellY += GetRowHeight(i, totalRows);
            }
            return cellY;
        }
        /// <summary>
        /// 绘制所有单元格文字（根据运行模式使用不同方式）
        /// </summary>
        private void DrawAllCellTexts(DrawingContext dc)
        {
            // The run-mode path draws glyphs from the font file, while design mode uses the system
            // typeface. The uniform row height is computed here for the fallback path.
            int totalRows = CalculateTotalRows();
            int totalColumns = CalculateTotalColumns();
            double[] columnWidths = CalculateColumnWidths(totalColumns);
            double rowHeight = CalculateRowHeight(totalRows);

            // 根据全局参数决定使用哪种绘制方式
            if (GlobalParameters.GetIntParam(GlobalParamType.BELVATIX_MODE, 0) == (int)RunMode.RUN)
            {
                // 运行模式下，使用字库绘制方式
                DrawAllCellTextsWithFont(dc, totalRows, totalColumns, columnWidths, rowHeight);
            }
            else
            {
                // 设计模式下，使用传统的文字绘制方式
                DrawAllCellTextsFallback(dc, totalRows, totalColumns, columnWidths, rowHeight);
            }

            // Page numbers are drawn in both modes. In design mode they show the placeholders "1"
            // and "10".
            DrawPageInfoControls(dc);
        }

        /// <summary>
        /// 使用字体文件逐个字符绘制所有单元格文字
        /// </summary>
        /// <param name="dc">绘制上下文</param>
        /// <param name="totalRows">总行数</param>
        /// <param name="totalColumns">总列数</param>
        /// <param name="columnWidths">列宽数组</param>
        /// <param name="rowHeight">行高</param>
        private void DrawAllCellTextsWithFont(DrawingContext dc, int totalRows, int totalColumns, double[] columnWidths, double rowHeight)
        {
            // 获取字体文件路径
            if (string.IsNullOrEmpty(fontPath) || !System.IO.File.Exists(fontPath))
            {
                // 回退到系统字体绘制
                DrawAllCellTextsFallback(dc, totalRows, totalColumns, columnWidths, rowHeight);
                return;
            }

            // 解析对齐模式
            byte[] colAligns = ParseColumnAligns();
            // 获取可见行数
            totalRows = Math.Min(GetVisibleRowRange(), totalRows);
            // The row count is clipped to the visible count from the third page-info word, so rows
            // beyond it show only their background. Static cells (row 0 and column 1) are drawn
            // with a length limit of Len_Title or 16 characters. All other cells go through the
            // numeric path.
            int row = 0;
            // 绘制全部数据行文字
            for (; row < totalRows; row++)
            {
                for (int col = 0; col < totalColumns; col++)
                {
                    if (IsStaticCell(row, col))
                    {
                        // 绘制静态文字
                        DrawCellTextWithFont(dc, row, col, columnWidths, rowHeight, fontPath, colAligns, (ushort)GetStaticCellLength(row, col));
                    }
                    else
                    {
                        // 绘制变量数据
                        DrawBasicVariableCellWithFont(dc, row, col, columnWidths, rowHeight, fontPath, colAligns);
                    }
                }
            }
        }
        /// <summary>
        /// 绘制单元格基本变量数据（使用字库）
        /// </summary>
        private void DrawBasicVariableCellWithFont(DrawingContext dc, int row, int col, double[] columnWidths, double rowHeight, string fontPath, byte[] colAlign)
        {
            // Numeric cells use the adjusted size f for glyphs, not the configured character size.
            // They draw a single line with no wrapping or truncation, and an empty value draws
            // nothing.
            string text = _currentData[row, col];
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            // 计算单元格位置和大小
            double cellX = CalculateCellX(col, columnWidths);
            double cellY = CalculateCellY(row, CalculateTotalRows());
            double cellWidth = columnWidths[col];
            double cellHeight = GetRowHeight(row, CalculateTotalRows());

            // 获取当前列的数据类型并判断单个字符是否足够
            byte dataType = GetColumnDataType(col);
            // CalculateMaxCharactersInCell returns 0 when not even one character slot of f + 1
            // pixels fits, and the cell is then left blank.
            int maxCharacters = CalculateMaxCharactersInCell(cellWidth, dataType);

            if (maxCharacters <= 0)
            {
                // 单个字符宽度超过单元格宽度，不绘制
                return;
            }

            // 获取文字颜色
            ushort textColor = Attr.Extends.Text_Color;
            // 使用绘制时计算的字体大小
            int fontSize = CalculateAdjustedFontSize();
            // 获取字符位图 - 使用调整后的字体大小
            var characterBitmaps = VeldeZa.Tools.FontLibraryReader.GetCharacterBitmaps(text, fontPath, (ushort)fontSize, (ushort)fontSize);

            // With no glyphs available, the cell is drawn with the system typeface at the same
            // position and size.
            if (characterBitmaps == null || characterBitmaps.Count == 0)
            {
                // 如果无法从字体文件获取位图，则使用系统字体作为备选
                DrawBasicVariableCellFallback(dc, text, row, col, cellX, cellY, cellWidth, cellHeight, textColor);
                return;
            }

            // 转换颜色
            int colorValue = Utility.Rgb565To888(textColor);
            byte r = (byte)((colorValue >> 16) & 0xFF);
            byte g = (byte)((colorValue >> 8) & 0xFF);
            byte b = (byte)(colorValue & 0xFF);
            Color targetColor = Color.FromRgb(r, g, b);

            // 使用调整后的字体尺寸
            int charWidth = fontSize;
            int charHeight = fontSize;


            // 计算对齐方式
            int hAlign = (int)TextAlignment.Center;
            // Alignment comes per column and defaults to center. Values are masked to two bits,
            // and only 1 (right) and 2 (center) move the text, so 0 and 3 both left-align.
            if (colAlign.Length > col)
            {
                hAlign = colAlign[col] & 0x03;
            }

            // 计算总文本宽度用于对齐
            double totalTextWidth = 0;
            foreach (char c in text)
            {
                totalTextWidth += charWidth; // 字符间没有间距
            }
            // 水平对齐
            double textX = cellX; // 左对齐
            // The text is its length times f wide. "123" with f 12 in a 60-wide cell starts at
            // cellX + 24 when right-aligned and at cellX + 12 when centered. Text wider than the
            // cell starts left of cellX.
            if (hAlign == 1) // 右对齐
            {
                textX = cellX + cellWidth - totalTextWidth;
            }
            else if (hAlign == 2) // 居中
            {
                textX = cellX + (cellWidth - totalTextWidth) / 2;
            }
            // 垂直对齐
            double textY = cellY + (cellHeight - charHeight) / 2;
            // 从左到右依次绘制每个字符
            double currentX = textX;

            foreach (char character in text)
            {
                if (characterBitmaps.TryGetValue(character, out BitmapSource source) && source != null)
                {
                    // 应用颜色变换
                    BitmapSource coloredBitmap = ColorizeBitmap(source, targetColor, fontPath, character, charWidth, charHeight);

                    if (coloredBitmap != null)
                    {
                        // 绘制字符
                        dc.DrawImage(coloredBitmap, new System.Windows.Rect(currentX, textY, charWidth, charHeight));
                    }
                    // 移动到下一个字符位置
                    currentX += charWidth; // 字符间没有间距
                }
            }
        }


        /// <summary>
        /// 使用字体文件绘制单个单元格文字（支持换行和高度溢出检查）
        /// </summary>

        private void DrawCellTextWithFont(DrawingContext dc, int row, int col, double[] columnWidths, double rowHeight, string fontPath, byte[] colAlign, ushort len)
        {
            // Draws static text (header cells and column 1) with glyphs at the configured
            // character width and height. It wraps at newlines and at the cell width and centers
            // the block vertically. The text is first cut to len characters.
            string text = _currentData[row, col];
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            if (text.Length > len)
            {
                text = text.Substring(0, len);
            }

            // 计算单元格位置和大小
            double cellX = CalculateCellX(col, columnWidths);
            double cellY = CalculateCellY(row, CalculateTotalRows());
            double cellWidth = columnWidths[col];
            double cellHeight = GetRowHeight(row, CalculateTotalRows());

            // 检查字符宽度是否足够显示一个字符
            int fontSize = _fontInfo.CharWidth;
            // The cell must be at least one full character width wide; narrower cells stay blank.
            if (cellWidth < fontSize)
            {
                // 字符宽度不足，不显示任何内容
                return;
            }
            // 获取文字颜色
            ushort textColor = Attr.Extends.Text_Color;
            // Header cells use Title_Color only when the title row is enabled. Otherwise row 0
            // uses Text_Color.
            if (row == 0 && Attr.Extends.Set_Title == 1)
            {
                textColor = Attr.Extends.Title_Color;
            }
            // 获取字符位图
            var characterBitmaps = VeldeZa.Tools.FontLibraryReader.GetCharacterBitmaps(text, fontPath, (ushort)_fontInfo.CharWidth, (ushort)_fontInfo.CharHeight);

            // Without glyphs, the system-typeface fallback draws the same text in the same cell,
            // with the static length limit and the column alignment.
            if (characterBitmaps == null || characterBitmaps.Count == 0)
            {
                // 如果无法从字体文件获取位图，则使用系统字体作为备选
                DrawTextInCellFallback(dc, text, cellX, cellY, cellWidth, cellHeight, textColor, (ushort)GetStaticCellLength(row, col), GetColumnHorizontalAlign(col));
                return;
            }

            // 转换颜色
            int colorValue = Utility.Rgb565To888(textColor);
            byte r = (byte)((colorValue >> 16) & 0xFF);
            byte g = (byte)((colorValue >> 8) & 0xFF);
            byte b = (byte)(colorValue & 0xFF);
            Color targetColor = Color.FromRgb(r, g, b);

            int charHeight = _fontInfo.CharHeight;

            // 获取对齐方式
            byte hAlign = GetColumnHorizontalAlign(col);

            // 将文本按换行符分割
            string[] lines = text.Split('\n');

            // 计算总行数，用于垂直居中
            double totalTextHeight = 0;
            int actualLineCount = 0;

            // 计算实际需要的行数和高度
            foreach (string lineText in lines)
            {
                // The first pass only measures. Each source line adds one character height when
                // empty, and one height per wrapped segment otherwise. The total is used to center
                // the block.
                if (string.IsNullOrEmpty(lineText))
                {
                    totalTextHeight += charHeight;
                    continue;
                }

                // 计算当前行在单元格宽度下需要的换行数
                int charIndex = 0;
                int wrapCount = 0;
                double lineHeight = 0;

                while (charIndex < lineText.Length)
                {
                    double currentLineWidth = 0;
                    int charsInCurrentLine = 0;

                    // Greedy wrapping in which every character is exactly fontSize wide with no
                    // spacing. With a cell width of 50, fontSize 16 and "ABCDEFG", three
                    // characters fill 48 and a fourth would reach 64. The segments are therefore
                    // 3, 3 and 1 characters, three heights in total.
                    for (int i = charIndex; i < lineText.Length; i++)
                    {
                        double charWidth = fontSize;
                        double characterSpacing = 0;
                        double charAdvance = charWidth + characterSpacing;

                        // The charsInCurrentLine > 0 guard puts at least one character in each
                        // segment, even one wider than the cell, so the loop always moves forward.
                        if (currentLineWidth + charAdvance > cellWidth &&
                            charsInCurrentLine > 0)
                        {
                            break;
                        }
                        currentLineWidth += charAdvance;
                        // A segment also ends at the end of the source line, or once its length
                        // reaches len minus the segment's start index within that line.
                        charsInCurrentLine++;

                        // 检查长度限制
                        if (charsInCurrentLine >= lineText.Length - charIndex ||
                            charsInCurrentLine >= len - charIndex)
                        {
                            break;
                        }
                    }

                    // 确保至少有一个字符被处理
                    if (charsInCurrentLine == 0)
                    {
                        charsInCurrentLine = 1;
                    }

                    charIndex += charsInCurrentLine;

                    double actualLineHeight = charHeight;
                    if (wrapCount > 0)
                    {
                        actualLineHeight += 0; // 行间距为0
                    }

                    lineHeight += actualLineHeight;
                    wrapCount++;
                }

                totalTextHeight += lineHeight;
                actualLineCount++;
            }

            // 垂直对齐 - 垂直居中
            double startOffset = 0;
            // The offset is half the spare height. It becomes negative when the measured text is
            // taller than the cell, which starts the block above the cell top.
            if (totalTextHeight > 0)
            {
                startOffset = (cellHeight - totalTextHeight) / 2;
            }

            double currentY = cellY + startOffset;
            // 逐行逐字符绘制
            foreach (string lineText in lines)
            {
                if (string.IsNullOrEmpty(lineText))
                {
                    currentY += charHeight;
                    continue;
                }

                // 重新计算当前行的换行
                int charIndex = 0;
                int wrapCount = 0;

                while (charIndex < lineText.Length)
                {
                    // 检查当前行是否会溢出单元格高度
                    if (currentY > cellY + cellHeight - charHeight - 0) // 行间距为0
                    {
                        // 如果即将溢出单元格高度，停止绘制该行
                        break;
                    }

                    // 重新计算分行信息用于绘制
                    double currentLineWidthCalc = 0;
                    int charsInCurrentLineCalc = 0;

                    // Repeats the first pass's split exactly, so the drawn segments match the
                    // measured ones.
                    for (int i = charIndex; i < lineText.Length; i++)
                    {
                        double charWidth = fontSize;
                        double characterSpacing = 0;
                        double charAdvance = charWidth + characterSpacing;

                        if (currentLineWidthCalc + charAdvance > cellWidth &&
                            charsInCurrentLineCalc > 0)
                        {
                            break;
                        }
                        currentLineWidthCalc += charAdvance;
                        charsInCurrentLineCalc++;

                        // 检查长度限制
                        if (charsInCurrentLineCalc >= lineText.Length - charIndex ||
                            charsInCurrentLineCalc >= len - charIndex)
                        {
                            break;
                        }
                    }

                    if (charsInCurrentLineCalc == 0)
                    {
                        charsInCurrentLineCalc = 1;
                    }

                    string lineToDraw = lineText.Substring(charIndex, charsInCurrentLineCalc);
                    charIndex += charsInCurrentLineCalc;

                    // 计算当前行的水平对齐
                    double lineWidth = 0;
                    foreach (char c in lineToDraw)
                    {
                        double charWidth = fontSize;
                        lineWidth += charWidth; // 字符间没有间距
                    }

                    double textX = cellX;
                    // The segment is its length times fontSize wide. Alignment values work as in
                    // the other glyph paths, so 0 and 3 left-align.
                    if (hAlign == 1) // 右对齐
                    {
                        textX = cellX + cellWidth - lineWidth;
                    }
                    else if (hAlign == 2) // 居中
                    {
                        textX = cellX + (cellWidth - lineWidth) / 2;
                    }

                    // 从左到右依次绘制当前行的每个字符
                    double currentX = textX;
                    foreach (char character in lineToDraw)
                    {
                        // Glyphs are placed at fontSize by charHeight. Characters missing from the
                        // glyph set are neither drawn nor advanced past.
                        if (characterBitmaps.TryGetValue(character, out BitmapSource source) && source != null)
                        {
                            // 应用颜色变换
                            BitmapSource coloredBitmap = ColorizeBitmap(source, targetColor, fontPath, character, fontSize, charHeight);

                            if (coloredBitmap != null)
                            {
                                // 绘制字符
                                dc.DrawImage(coloredBitmap, new System.Windows.Rect(currentX, currentY, fontSize, charHeight));
                            }

                            // 移动到下一个字符位置
                            currentX += fontSize; // 字符间没有间距
                        }
                    }

                    // 移动到下一行
                    currentY += charHeight;
                    wrapCount++;
                }
            }
        }

        // 系统字体绘制方式作为备选方案
        private void DrawTextInCellFallback(DrawingContext dc, string text, double cellX, double cellY,
            double cellWidth, double cellHeight, ushort textColor, ushort len, byte hAlign = (byte)TextAlignment.Center)
        {
            // Same wrap-and-center algorithm as the glyph version, but measured with FormattedText
            // in a system typeface. Its em size is the configured character width, or 24 if font
            // info is missing. hAlign defaults to center.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            // 长度限制
            if (text.Length > len)
            {
                text = text.Substring(0, len);
            }

            // 转换颜色值
            int colorValue = Utility.Rgb565To888(textColor);
            byte r = (byte)((colorValue >> 16) & 0xFF);
            byte g = (byte)((colorValue >> 8) & 0xFF);
            byte b = (byte)(colorValue & 0xFF);
            Color textRenderColor = Color.FromRgb(r, g, b);

            // 检查字符宽度是否足够显示一个字符
            int fontSize = _fontInfo?.CharWidth ?? 24;
            // Cells narrower than that size stay blank.
            if (cellWidth < fontSize)
            {
                // 字符宽度不足，不显示任何内容
                return;
            }
            // 创建文本对象
            Typeface typeface = new Typeface("Microsoft YaHei");

            // 将文本按换行符分割
            string[] lines = text.Split('\n');

            // 计算总行数，用于垂直居中
            double totalTextHeight = 0;
            int actualLineCount = 0;

            // 计算实际需要的行数和高度
            foreach (string lineText in lines)
            {
                // An empty source line still takes up the height of a single space.
                if (string.IsNullOrEmpty(lineText))
                {
                    // 空行仍然占用高度
                    FormattedText emptyText = new FormattedText(
                        " ",
                        CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight,
                        typeface,
                        fontSize,
                        new SolidColorBrush(textRenderColor),
                        1.0);
                    totalTextHeight += emptyText.Height;
                    continue;
                }

                // 计算当前行在单元格宽度下需要的换行数
                int charIndex = 0;
                int wrapCount = 0;
                double lineHeight = 0;

                while (charIndex < lineText.Length)
                {
                    double currentLineWidth = 0;
                    int charsInCurrentLine = 0;

                    // Each character is measured on its own, so a segment's width is the sum of
                    // the individual character widths.
                    for (int i = charIndex; i < lineText.Length; i++)
                    {
                        FormattedText charText = new FormattedText(
                            lineText[i].ToString(),
                            CultureInfo.CurrentCulture,
                            FlowDirection.LeftToRight,
                            typeface,
                            fontSize,
                            new SolidColorBrush(textRenderColor),
                            1.0);

                        double characterSpacing = 0;
                        double charActualWidth = charText.Width + characterSpacing;

                        if (currentLineWidth + charActualWidth > cellWidth && charsInCurrentLine > 0)
                        {
                            break;
                        }

                        currentLineWidth += charActualWidth;
                        charsInCurrentLine++;

                        // 检查长度限制
                        if (charsInCurrentLine >= lineText.Length - charIndex ||
                            charsInCurrentLine >= len - charIndex)
                        {
                            break;
                        }
                    }

                    if (charsInCurrentLine == 0)
                    {
                        charsInCurrentLine = 1;
                    }

                    charIndex += charsInCurrentLine;

                    // 计算这一行的高度（基于当前行的第一个字符）
                    FormattedText lineCharText = new FormattedText(
                        lineText.Length > 0 ? lineText[0].ToString() : " ",
                        CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight,
                        typeface,
                        fontSize,
                        new SolidColorBrush(textRenderColor),
                        1.0);

                    // Every wrapped segment's height is taken from the source line's first
                    // character, not from the segment itself.
                    double actualLineHeight = lineCharText.Height;
                    // 除第一行外，其他行需要加上行间距
                    if (wrapCount > 0)
                    {
                        actualLineHeight += 0; // 行间距为0
                    }

                    lineHeight += actualLineHeight;
                    wrapCount++;
                }

                totalTextHeight += lineHeight;
                actualLineCount++;
            }

            // 垂直对齐 - 垂直居中
            double startOffset = (cellHeight - totalTextHeight) / 2;

            // Starts half the spare height down, which is negative when the text is taller than
            // the cell.
            double currentY = cellY + startOffset;
            // 逐行绘制
            foreach (string lineText in lines)
            {
                if (string.IsNullOrEmpty(lineText))
                {
                    // 空行也需要占用高度
                    FormattedText emptyText = new FormattedText(
                        " ",
                        CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight,
                        typeface,
                        fontSize,
                        new SolidColorBrush(textRenderColor),
                        1.0);
                    currentY += emptyText.Height;
                    continue;
                }

                // 重新计算当前行的换行
                int charIndex = 0;
                int wrapCount = 0;
                while (charIndex < lineText.Length)
                {
                    // 检查当前行是否会溢出单元格高度
                    FormattedText lineFirstChar = new FormattedText(
                        lineText.Length > 0 ? lineText[0].ToString() : " ",
                        CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight,
                        typeface,
                        fontSize,
                        new SolidColorBrush(textRenderColor),
                        1.0);

                    // Stops drawing the current source line once a segment starting at currentY
                    // would pass the cell bottom, using the first character's height for the test.
                    if (currentY > cellY + cellHeight - lineFirstChar.Height - 0) // 行间距为0
                    {
                        // 如果即将溢出单元格高度，停止绘制该行
                        break;
                    }

                    // 重新计算分行信息用于绘制
                    double currentLineWidthCalc = 0;
                    int charsInCurrentLineCalc = 0;

                    for (int i = charIndex; i < lineText.Length; i++)
                    {
                        FormattedText charText = new FormattedText(
                            lineText[i].ToString(),
                            CultureInfo.CurrentCulture,
                            FlowDirection.LeftToRight,
                            typeface,
                            fontSize,
                            new SolidColorBrush(textRenderColor),
                            1.0);

                        double characterSpacing = 0;
                        double charActualWidth = charText.Width + characterSpacing;

                        if (currentLineWidthCalc + charActualWidth > cellWidth && charsInCurrentLineCalc > 0)
                        {
                            break;
                        }

                        currentLineWidthCalc += charActualWidth;
                        charsInCurrentLineCalc++;

                        // 检查长度限制
                        if (charsInCurrentLineCalc >= lineText.Length - charIndex ||
                            charsInCurrentLineCalc >= len - charIndex)
                        {
                            break;
                        }
                    }

                    if (charsInCurrentLineCalc == 0)
                    {
                        charsInCurrentLineCalc = 1;
                    }

                    string lineToDraw = lineText.Substring(charIndex, charsInCurrentLineCalc);
                    charIndex += charsInCurrentLineCalc;

                    // 创建当前行的文本对象
                    FormattedText lineFormattedText = new FormattedText(
                        lineToDraw,
                        CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight,
                        typeface,
                        fontSize,
                        new SolidColorBrush(textRenderColor),
                        1.0);

                    // 水平对齐
                    double lineXPosition = cellX;
                    // Alignment measures the segment as one FormattedText, whose width can differ
                    // slightly from the per-character sum used to split it.
                    if (hAlign == 1)
                    {
                        lineXPosition = cellX + cellWidth - lineFormattedText.Width;
                    }
                    else if (hAlign == 2)
                    {
                        lineXPosition = cellX + (cellWidth - lineFormattedText.Width) / 2;
                    }
                    // 绘制当前行
                    dc.DrawText(lineFormattedText, new System.Windows.Point(lineXPosition, currentY));

                    // 计算行高
                    double actualLineHeight = lineFormattedText.Height;
                    // Moves down by the drawn segment's own height, which the first pass
                    // approximated with the first character's height.
                    currentY += actualLineHeight;
                    wrapCount++;
                }
            }

        }


        /// <summary>
        ///  使用系统字体在展示表格绘制所有单元格文字（传统方式）
        /// </summary>
        /// <param name="dc">绘制上下文</param>
        /// <param name="totalRows">总行数</param>
        /// <param name="totalColumns">总列数</param>
        /// <param name="columnWidths">列宽数组</param>
        /// <param name="rowHeight">行高</param>
        private void DrawAllCellTextsFallback(DrawingContext dc, int totalRows, int totalColumns, double[] columnWidths, double rowHeight)
        {
            // 获取可见行数
            totalRows = Math.Min(GetVisibleRowRange(), totalRows);
            // 绘制表头和数据行文字
            for (int row = 0; row < totalRows; row++)
            {
                // Rows are clipped to GetVisibleRowRange, which is 1 in design mode, so only the
                // header texts show there. Every cell gets the uniform rowHeight argument rather
                // than GetRowHeight. Static cells use the title color in a titled row 0 and the
                // static length limit.
                for (int col = 0; col < totalColumns; col++)
                {
                    if (IsStaticCell(row, col))
                    {
                        // 绘制静态文字
                        DrawTextInCellFallback(
                            dc,
                            _currentData[row, col],
                            CalculateCellX(col, columnWidths),
                            CalculateCellY(row, CalculateTotalRows()),
                            columnWidths[col],
                            rowHeight,
                            (row == 0 && Attr.Extends.Set_Title == 1) ? Attr.Extends.Title_Color : Attr.Extends.Text_Color,
                            (ushort)GetStaticCellLength(row, col),
                            GetColumnHorizontalAlign(col)
                        );
                    }
                    else
                    {
                        // 绘制变量数据
                        DrawBasicVariableCellFallback(
                            dc,
                            _currentData[row, col],
                            row,
                            col,
                            CalculateCellX(col, columnWidths),
                            CalculateCellY(row, CalculateTotalRows()),
                            columnWidths[col],
                            rowHeight,
                            Attr.Extends.Text_Color
                        );
                    }
                }
            }
        }



        /// <summary>
        /// 绘制单元格基本变量数据（使用系统字体）
        /// </summary>

        private void DrawBasicVariableCellFallback(DrawingContext dc, string text, int row, int col,
             double cellX, double cellY, double cellWidth, double cellHeight, ushort textColor)
        {
            // A null value becomes an empty string, so the cell is still measured but nothing
            // visible is drawn.
            if (string.IsNullOrEmpty(text))
            {
                text = "";
            }
            // 获取当前列的数据类型并判断单个字符是否足够

            byte dataType = GetColumnDataType(col);
            // Skips the cell when not even one character slot fits, the same rule as the glyph
            // path.
            int maxCharacters = CalculateMaxCharactersInCell(cellWidth, dataType);

            if (maxCharacters <= 0)
            {
                // 单个字符宽度超过单元格宽度，不绘制
                return;
            }

            // 转换颜色值
            int colorValue = Utility.Rgb565To888(textColor);
            byte r = (byte)((colorValue >> 16) & 0xFF);
            byte g = (byte)((colorValue >> 8) & 0xFF);
            byte b = (byte)(colorValue & 0xFF);
            Color textRenderColor = Color.FromRgb(r, g, b);

            // 使用绘制时计算的字体大小
            int fontSize = CalculateAdjustedFontSize();

            // 创建文本对象
            Typeface typeface = new Typeface("Microsoft YaHei");
            // The whole value becomes one FormattedText at the adjusted size f, with no wrapping
            // or truncation. It is centered vertically and aligned per column, defaulting to
            // center.
            FormattedText formattedText = new FormattedText(
                text,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                fontSize,
                new SolidColorBrush(textRenderColor),
                1.0);

            // 垂直居中
            double textY = cellY + (cellHeight - formattedText.Height) / 2;

            // 水平对齐
            byte hAlign = GetColumnHorizontalAlign(col);
            double textX = cellX; // 左对齐
            if (hAlign == 1) // 右对齐
            {
                textX = cellX + cellWidth - formattedText.Width;
            }
            else if (hAlign == 2) // 居中
            {
                textX = cellX + (cellWidth - formattedText.Width) / 2;
            }
            // 绘制文本
            dc.DrawText(formattedText, new System.Windows.Point(textX, textY));
        }


        // 彩色化位图以应用字体颜色
        private System.Windows.Media.Imaging.BitmapSource ColorizeBitmap(System.Windows.Media.Imaging.BitmapSource source, Color targetColor,
            string fontPath, char character, int charWidth, int charHeight)
        {
            // 生成缓存键：包含字体路径、字符、尺寸和颜色信息
            string cacheKey = $"{fontPath}|{character}|{charWidth}|{charHeight}|{targetColor.R}|{targetColor.G}|{targetColor.B}";

            // 线程安全地检查缓存
            lock (_cacheLock)
            {
                // Recolored glyphs from every instance are kept in a static dictionary keyed by
                // font path, character, size and RGB, so each character in each color is built
                // once. Lookup and insert take the lock separately: if two threads miss at the
                // same time, both build the bitmap and the later store is kept. This class never
                // removes entries.
                if (_coloredBitmapCache.TryGetValue(cacheKey, out var cachedBitmap))
                {
                    return cachedBitmap;
                }
            }
            try
            {
                // 转换为Pbgra32格式以支持透明度
                FormatConvertedBitmap convertedBitmap = new FormatConvertedBitmap(
                    source,
                    System.Windows.Media.PixelFormats.Pbgra32,
                    null,
                    0);

                // Converting to Pbgra32 gives every pixel four bytes in blue, green, red, alpha
                // order, so the stride is width × 4 and the loop steps by 4.
                int width = convertedBitmap.PixelWidth;
                int height = convertedBitmap.PixelHeight;
                int stride = width * 4; // Pbgra32格式，每像素4字节

                byte[] pixels = new byte[height * stride];
                convertedBitmap.CopyPixels(pixels, stride, 0);

                // 将所有非黑色像素替换为目标颜色
                for (int i = 0; i < pixels.Length; i += 4)
                {
                    byte blue = pixels[i];
                    byte green = pixels[i + 1];
                    byte red = pixels[i + 2];

                    // 计算灰度值
                    double gray = 0.299 * red + 0.587 * green + 0.114 * blue;

                    // Brightness uses the 0.299/0.587/0.114 luma weights. Pixels brighter than 10
                    // take the target color and keep their alpha, and darker ones become fully
                    // transparent. A pixel of (8, 8, 8) scores 8 and is cleared, while white
                    // scores 255 and is recolored.
                    if (gray > 10) // 非黑色部分
                    {
                        // 将非黑色部分替换为目标颜色
                        pixels[i] = targetColor.B;     // Blue
                        pixels[i + 1] = targetColor.G; // Green
                        pixels[i + 2] = targetColor.R; // Red
                    }
                    else // 黑色背景部分
                    {
                        // 设为全透明
                        pixels[i] = 0;   // Blue
                        pixels[i + 1] = 0; // Green
                        pixels[i + 2] = 0; // Red
                        pixels[i + 3] = 0; // Alpha
                    }
                }

                // 创建新的彩色位图
                BitmapSource coloredBitmap = BitmapSource.Create(
                    width,
                    height,
                    96, 96,
                    System.Windows.Media.PixelFormats.Pbgra32,
                    null,
                    pixels,
                    stride);

                // Freezing makes the bitmap immutable, so the shared cache can hand it to any
                // instance on any thread.
                coloredBitmap.Freeze(); // 冻结以提高性能

                // 线程安全地缓存着色后的结果
                lock (_cacheLock)
                {
                    _coloredBitmapCache[cacheKey] = coloredBitmap;
                }

                return coloredBitmap;
            }
            catch (Exception)
            {
                // 如果处理失败，返回null
                return null;
            }
        }

        // 计算指定列的X坐标
        private double CalculateCellX(int col, double[] columnWidths)
        {
            // A column's left edge is the sum of the widths before it: widths 60, 120, 60 put
            // column 2 at 180.
            double cellX = 0;
            for (int i = 0; i < col; i++)
            {
                cellX += columnWidths[i];
            }
            return cellX;
        }

        // 绘制网格和边框
        private void DrawGridAndBorder(DrawingContext dc)
        {
            // Grid, border and row lines are drawn only when Grid_Display is nonzero. The outer
            // border uses Border_Color at 2 pixels, and the inner lines use Grid_Color at 1 pixel.
            if (Attr.Extends.Grid_Display == 0)
            {
                return;
            }

            // 设置画笔颜色
            Color gridColor = ConvertColor(Attr.Extends.Grid_Color);
            Color borderColor = ConvertColor(Attr.Extends.Border_Color);

            Pen gridPen = new Pen(new SolidColorBrush(gridColor), 1);
            Pen borderPen = new Pen(new SolidColorBrush(borderColor), 2);

            // 绘制外边框
            dc.DrawRectangle(null, borderPen, new System.Windows.Rect(0, 0, Geometry.Width, Geometry.Height));

            int totalRows = CalculateTotalRows();
            int totalColumns = CalculateTotalColumns();
            double[] columnWidths = CalculateColumnWidths(totalColumns);

            // 绘制垂直分隔线（仅在列之间）
            double currentX = 0;
            // Vertical lines go only between columns: Column + 1 lines for Column + 2 columns.
            for (int col = 0; col < totalColumns - 1; col++)
            {
                currentX += columnWidths[col];
                dc.DrawLine(gridPen, new System.Windows.Point(currentX, 0), new System.Windows.Point(currentX, Geometry.Height));
            }

            // 绘制水平分隔线（仅在行之间）
            double currentY = 0;
            // A horizontal line goes under each row except the last. A zero-height hidden header
            // adds no offset and gets no line, so nothing is drawn along the top border.
            for (int row = 0; row < totalRows - 1; row++)
            {
                currentY += GetRowHeight(row, totalRows);
                if (GetRowHeight(row, totalRows) > 0)
                {
                    dc.DrawLine(gridPen, new System.Windows.Point(0, currentY), new System.Windows.Point(Geometry.Width, currentY));
                }
            }
        }

        // 颜色转换方法
        private Color ConvertColor(ushort color565)
        {
            // Converts an RGB565 color through Utility.Rgb565To888 and splits the packed result
            // into red, green and blue bytes. The text-drawing methods repeat the same split
            // inline.
            int colorValue = Utility.Rgb565To888(color565);
            byte r = (byte)((colorValue >> 16) & 0xFF);
            byte g = (byte)((colorValue >> 8) & 0xFF);
            byte b = (byte)(colorValue & 0xFF);
            return Color.FromRgb(r, g, b);
        }

        // 从地址读取数据更新到数组中
        private void UpdateDataFromAddress()
        {
            // Without an address controller the matrix stays as freshly allocated, all null, so
            // the text passes draw nothing from it.
            if (AddressController == null)
            {
                return;
            }

            int totalRows = CalculateTotalRows();
            int totalColumns = CalculateTotalColumns();

            for (int row = 0; row < totalRows; row++)
            {
                for (int col = 0; col < totalColumns; col++)
                {
                    // Each cell's address is found by walking the layout from VP, so filling the
                    // table takes time proportional to the square of the cell count. Static cells
                    // are read as text of their static length. All others are read by column type
                    // and formatted to fit the cell.
                    ushort cellAddress = CalculateCellAddress(row, col);
                    if (IsStaticCell(row, col))
                    {
                        // 静态文字单元格
                        string text = ReadTextFromAddress(cellAddress, GetStaticCellLength(row, col));
                        _currentData[row, col] = text;
                    }
                    else
                    {
                        // 变量数据单元格
                        byte dataType = GetColumnDataType(col);
                        string value = ReadFormattedValueFromAddress(cellAddress, dataType, row, col);
                        _currentData[row, col] = value;
                    }
                }
            }
        }

        // 根据数据类型从地址读取并格式化值
        private string ReadFormattedValueFromAddress(ushort address, byte dataType, int row, int col)
        {
            // Without a controller the value shows as "0".
            if (AddressController == null)
            {
                return "0";
            }

            try
            {
                object value = null;

                // Reads by mapped type: types 0, 1, 4, 5, 6 and 7 use ReadInt16, ReadInt32,
                // ReadInt64, ReadUInt16, ReadUInt32 and ReadFloat respectively. Any exception from
                // reading or formatting yields "0".
                switch (RDataType(dataType))
                {
                    case 0: // 有符号整数
                        value = AddressController.ReadInt16(address);
                        break;

                    case 1: // 有符号长整数
                        value = AddressController.ReadInt32(address);
                        break;

                    case 2: // 高字节
                        value = AddressController.ReadWORDH(address);
                        break;

                    case 3: // 低字节
                        value = AddressController.ReadWORDL(address);
                        break;

                    case 4:
                        value = AddressController.ReadInt64(address);
                        break;

                    case 5: // 无符号整数
                        value = AddressController.ReadUInt16(address);
                        break;

                    case 6:
                        value = AddressController.ReadUInt32(address);
                        break;
                    case 7:
                        value = AddressController.ReadFloat(address);
                        break;
                    case 8:
                        value = AddressController.ReadDouble(address);
                        break;
                    default:
                        value = 0;
                        break;
                }

                // 根据列的宽度格式化数值
                return FormatValueForCell(value, dataType, row, col);
            }
            catch (Exception)
            {
                return "0"; // 出错时返回0
            }
        }

        // 为单元格格式化数值
        private string FormatValueForCell(object value, byte dataType, int row, int col)
        {
            // A null value formats as an empty string.
            if (value == null)
            {
                return "";
            }

            // 获取列宽并判断数据是否合适
            double[] columnWidths = CalculateColumnWidths(CalculateTotalColumns());
            double cellWidth = 0;

            // A negative column means a page number, whose field is five times the widget's
            // FontSize wide instead of a column width.
            if (col < 0)
            {
                cellWidth = base.FontSize * 5; // 页码显示：使用字号的5倍作为宽度
            }
            else
            {
                cellWidth = columnWidths[col];
            }

            // 计算最大可显示字符数
            int maxCharacters = CalculateMaxCharactersInCell(cellWidth, dataType);

            (int integerDigits, int decimalDigits) = CalculateDigitsForDataType(dataType, maxCharacters);

            // 如果单个字符宽度超过单元格宽度，返回空字符串
            if (maxCharacters <= 0)
            {
                return "";
            }

            // Formatting switches on the mapped type. Integer types keep only their lowest
            // integerDigits digits, and float type 7 is rounded to decimalDigits places.
            // Conversion failures return an empty string. Example: type 1 in an 80-wide cell with
            // f 12 fits 6 characters, 5 after the sign place, so 123456 shows as "23456".
            dataType = (byte)RDataType(dataType);
            // 根据数据类型格式化
            try
            {
                switch (dataType)
                {
                    case 0:
                    case 1:
                    case 4:
                    case 5:
                    case 6:
                        long intValue = Convert.ToInt64(value);
                        return FormatIntegerValue(intValue, integerDigits);

                    case 2:
                    case 3:
                        byte byteValue = Convert.ToByte(value);
                        return FormatIntegerValue(byteValue, integerDigits);

                    case 7:
                    case 8:
                        double doubleValue = Convert.ToDouble(value);
                        return FormatFloatValue(doubleValue, integerDigits, decimalDigits);
                    default:
                        return value.ToString(); // 默认返回原始值
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        // 格式化整数值
        private string FormatIntegerValue(long value, int integerDigits)
        {
            // Keeps only the lowest digits when the text is longer than integerDigits. 123456 with
            // 4 digits gives "3456". For negatives the sign takes one place, so -98765 with 4
            // gives "-765". integerDigits 0 leaves the value unchanged.
            string result = value.ToString();
            if (result.Length > integerDigits && integerDigits > 0)
            {
                // 截取最低位，保留指定位数
                if (value >= 0)
                {
                    // 正数直接截取最低位
                    if (result.Length > integerDigits)
                    {
                        result = result.Substring(result.Length - integerDigits);
                    }
                }
                else
                {
                    // 负数保留符号并截取最低位
                    string absValue = (-value).ToString();
                    if (absValue.Length > (integerDigits - 1))
                    {
                        absValue = absValue.Substring(absValue.Length - (integerDigits - 1));
                    }
                    result = "-" + absValue;
                }
            }
            return result;
        }

        // 格式化浮点数值
        private string FormatFloatValue(double value, int integerDigits, int decimalDigits)
        {
            // 先格式化为包含指定小数位的字符串
            string format = "0";
            // Builds a custom format such as "0.00" for two decimals; with no decimals the value
            // rounds to an integer. Formatting follows the current culture.
            if (decimalDigits > 0)
            {
                format += "." + new string('0', decimalDigits);
            }

            string result = value.ToString(format);

            // 处理位数限制
            int dotIndex = result.IndexOf('.');
            // The integer part is then cut to its lowest integerDigits digits, while the sign and
            // decimals stay. For example, -1234.567 with 3 integer and 2 decimal digits formats as
            // "-1234.57" and becomes "-234.57".
            if (dotIndex >= 0)
            {
                string integerPart = result.Substring(0, dotIndex);
                string decimalPart = result.Substring(dotIndex);

                // 处理符号
                bool isNegative = integerPart.StartsWith("-");
                string absIntegerPart = isNegative ? integerPart.Substring(1) : integerPart;

                // 截取整数部分位数
                if (absIntegerPart.Length > integerDigits && integerDigits > 0)
                {
                    absIntegerPart = absIntegerPart.Substring(absIntegerPart.Length - integerDigits);
                    result = (isNegative ? "-" : "") + absIntegerPart + decimalPart;
                }
            }
            else
            {
                // 没有小数点的情况
                bool isNegative = result.StartsWith("-");
                string absIntegerPart = isNegative ? result.Substring(1) : result;

                if (absIntegerPart.Length > integerDigits && integerDigits > 0)
                {
                    absIntegerPart = absIntegerPart.Substring(absIntegerPart.Length - integerDigits);
                    result = (isNegative ? "-" : "") + absIntegerPart;
                }
            }

            return result;
        }

        /// <summary>
        /// 计算单元格中可以显示的最大字符数
        /// </summary>
        /// <param name="cellWidth">单元格宽度</param>
        /// <param name="dataType">数据类型</param>
        /// <returns>最大可显示字符数</returns>
        private int CalculateMaxCharactersInCell(double cellWidth, byte dataType)
        {
            // 获取字体大小和字符宽度
            int fontSize = CalculateAdjustedFontSize();
            // Each character counts as the adjusted size f plus one pixel. An 80-wide cell with f
            // 12 fits floor(80 / 13) = 6. Mapped types 0, 1 and 4 give one place to a sign,
            // leaving 5. Type 7 gives two places to the sign and decimal point, leaving 4. Types 5
            // and 6 keep all 6.
            int characterSpacing = 1; // 字符间距
            int charUnitWidth = fontSize + characterSpacing;

            // Cells narrower than one character return 0. The drawing and formatting code then
            // draws nothing, and generation writes zero digit counts.
            if (cellWidth < charUnitWidth) return 0;

            int maxCharacters = (int)Math.Floor(cellWidth / charUnitWidth);
            dataType = (byte)RDataType(dataType);

            // 根据数据类型调整可用字符数
            switch (dataType)
            {
                case 0:
                case 1:
                case 4:
                    maxCharacters = Math.Max(0, maxCharacters - 1);
                    break;
                case 7:
                case 8:
                    maxCharacters = Math.Max(0, maxCharacters - 2);
                    break;
            }
            return maxCharacters;
        }

        /// <summary>
        /// 计算数据类型对应的整数位数和小数位数
        /// 根据数据类型和最大字符数分配整数位和小数位，确保两者加起来不超过单行最大字符数
        /// </summary>
        /// <param name="dataType">数据类型</param>
        /// <param name="maxCharacters">单行最大字符量</param>
        /// <returns>整数位数和小数位数的元组</returns>
        private (int integerDigits, int decimalDigits) CalculateDigitsForDataType(byte dataType, int maxCharacters)
        {
            // Splits the available places m into integer and decimal digits, capped by what each
            // type can hold. No room at all returns (0, 0).
            if (maxCharacters <= 0)
            {
                return (0, 0);
            }

            int integerDigits = 0;
            int decimalDigits = 0;

            dataType = (byte)RDataType(dataType);
            switch (dataType)
            {
                // The caps follow the digits each width can hold, for example 5 for the 16-bit
                // types and 10 for the 32-bit ones.
                case 0: // 有符号整数 - 2字节，范围 -32768 到 32767
                    integerDigits = Math.Min(5, maxCharacters); // 最大5位
                    decimalDigits = 0;
                    break;

                case 1: // 有符号长整数 - 4字节
                    integerDigits = Math.Min(10, maxCharacters); // 最大10位
                    decimalDigits = 0;
                    break;

                case 2: // 高字节 - 范围 0-255
                    integerDigits = Math.Min(3, maxCharacters); // 最大3位
                    decimalDigits = 0;
                    break;

                case 3: // 低字节 - 范围 0-255
                    integerDigits = Math.Min(3, maxCharacters); // 最大3位
                    decimalDigits = 0;
                    break;
                case 4:
                    integerDigits = Math.Min(19, maxCharacters); // 最大19位
                    decimalDigits = 0;
                    break;

                case 5: // 无符号整数 - 2字节
                    integerDigits = Math.Min(5, maxCharacters); // 最大5位
                    decimalDigits = 0;
                    break;

                case 6: // 无符号长整数 - 4字节
                    integerDigits = Math.Min(10, maxCharacters); // 最大10位
                    decimalDigits = 0;
                    break;

                // For floats, two places are reserved for the sign and point, then up to 7 integer
                // digits are taken, and only what is left after that goes to decimals. So m = 6
                // gives 4 and 0, m = 10 gives 7 and 1, and m = 12 gives 7 and 3. Decimals stay
                // non-negative because the integer part takes m − 2 until it reaches 7.
                case 7: // IEEE754 浮点数 - 4字节
                    if (maxCharacters >= 3)
                    {
                        integerDigits = Math.Min(7, Math.Max(1, maxCharacters - 2)); // 最多7位整数
                        decimalDigits = Math.Min(6, (maxCharacters - integerDigits - 2)); // 剩余给小数
                    }
                    else
                    {
                        // With fewer than 3 places the float gets m − 1 integer digits and no
                        // decimals, so m = 1 gives 0.
                        integerDigits = Math.Min(7, maxCharacters - 1);
                        decimalDigits = 0;
                    }
                    break;

                case 8: // IEEE754 双精度浮点数 - 8字节
                    if (maxCharacters >= 3)
                    {
                        integerDigits = Math.Min(15, Math.Max(1, maxCharacters - 2));
                        decimalDigits = Math.Min(15, (maxCharacters - integerDigits - 2));
                    }
                    else
                    {
                        integerDigits = Math.Min(15, maxCharacters - 1);
                        decimalDigits = 0;
                    }
                    break;

                default:
                    // 默认处理 - 当作整数处理
                    integerDigits = Math.Min(5, maxCharacters);
                    decimalDigits = 0;
                    break;
            }

            // 确保位数不为负数
            integerDigits = Math.Max(0, integerDigits);
            return (integerDigits, decimalDigits);
        }

        // 监听地址值变化事件
        public override void OnAddressValueChanged(DeviceAddressEventArgs eventArgs)
        {
            // Redraws when the changed address falls in [VP, VP + CalculateAddrLen()). With VP
            // 0x1000 and a length of 82, addresses 0x1000 to 0x1051 trigger InvalidateVisual. The
            // address is cut to 16 bits first, and CalculateAddrLen re-parses the column types on
            // each event.
            ushort changedAddress = (ushort)eventArgs.Address;
            ushort startAddress = Attr.Extends.VP;
            int addrLength = CalculateAddrLen();

            // 检查变化的地址是否在当前组件的地址范围内
            if (IsAddressInRange(changedAddress, startAddress, addrLength))
            {
                // 如果是，则重新绘制以显示新数据
                this.InvalidateVisual();
            }
        }

        private bool IsAddressInRange(ushort address, ushort startAddress, int length)
        {
            // Compared in int arithmetic, so start + length does not wrap at 0xFFFF. The end is
            // exclusive.
            return address >= startAddress && address < startAddress + length;
        }

        // 从地址读取文字
        private string ReadTextFromAddress(ushort address, int maxLength)
        {
            if (AddressController == null)
            {
                return string.Empty;
            }

            // 找到编码对应的字符串长度
            int bytePerCharacter = 1; // 默认每个字符1字节
            // maxLength counts characters. The bytes read are maxLength × 1 for mode 0 and unknown
            // modes, and × 2 for the multi-byte and Unicode modes, so 16 characters in GBK read 32
            // bytes.
            ushort encodeMode = GetEncodeModeFromString(_fontInfo?.Encoding);

            switch (encodeMode)
            {
                case 0:
                    bytePerCharacter = 1;
                    break;

                case 1: // GB2312
                case 2: // GBK
                case 3: // BIG5
                case 4: // SJIS
                    bytePerCharacter = 2;
                    break;
                case 5: // UNICODE
                    bytePerCharacter = 2; // UTF-16 每个字符2字节
                    break;
                default:
                    bytePerCharacter = 1; // 默认每个字符1字节
                    break;
            }

            int byteLen = maxLength * bytePerCharacter;

            // A null or empty read yields an empty string.
            byte[] bytes = AddressController.ReadArray(address, byteLen);
            if (bytes == null || bytes.Length == 0)
            {
                return string.Empty;
            }

            try
            {
                // 确保编码提供程序已注册
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

                // 根据编码模式转换为相应编码的字符串
                Encoding encoding = null;
                switch (encodeMode)
                {
                    case 0: // ASCII
                        // Mode 0 decodes with Encoding.Default, the runtime's default encoding,
                        // rather than a strict ASCII decoder.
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
                    case 5: // UNICODE
                        // 交换每两个字节的顺序，转为小端UTF-16
                        for (int i = 0; i < bytes.Length; i += 2)
                        {
                            if (i + 1 < bytes.Length)
                            {
                                byte tmp = bytes[i];
                                bytes[i] = bytes[i + 1];
                                bytes[i + 1] = tmp;
                            }
                        }
                        // Each byte pair was swapped above, putting big-endian pairs into the
                        // little-endian order Encoding.Unicode expects. An odd trailing byte is
                        // left unswapped.
                        encoding = Encoding.Unicode;
                        break;
                    default:
                        encoding = Encoding.Default; // 默认使用系统编码
                        break;
                }

                // 找到字符串的实际结束位置（处理\0结尾的情况）
                int actualLength = 0;
                // Text ends at the first 0 byte in single-byte modes, or at the first aligned 00
                // 00 or FF FF pair in two-byte modes. With no terminator the whole buffer is used,
                // minus an odd trailing byte in two-byte modes. Decoding errors give an empty
                // string.
                if (bytePerCharacter == 1)
                {
                    // 单字节编码处理
                    for (actualLength = 0; actualLength < bytes.Length; actualLength++)
                    {
                        if (bytes[actualLength] == 0)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    // 双字节编码处理
                    for (actualLength = 0; actualLength < bytes.Length - 1; actualLength += 2)
                    {
                        if ((bytes[actualLength] == 0 && bytes[actualLength + 1] == 0) ||
                            (bytes[actualLength] == 0xFF && bytes[actualLength + 1] == 0xFF)) // 对于某些编码用FF FF结尾
                        {
                            break;
                        }
                    }
                }

                // 使用实际长度转换字符串
                return encoding.GetString(bytes, 0, actualLength);
            }
            catch
            {
                // 如果编码转换失败，返回空字符串
                return string.Empty;
            }

        }

        // 绘制组件
        public override int DrawBackground(DrawingContext dc)
        {
            // Design-surface background: row colors, page slash, grid and border, without any
            // text.
            DrawBackground1(dc);
            DrawGridAndBorder(dc);

            return 0;
        }

        public override int CalculateAddrLen()
        {
            // 重新初始化列数据类型数组以确保使用最新配置
            InitializeColumnDataTypes();

            int totalRows = CalculateTotalRows();
            int totalColumns = CalculateTotalColumns();
            int totalLength = 0;

            for (int row = 0; row < totalRows; row++)
            {
                for (int col = 0; col < totalColumns; col++)
                {
                    if (IsStaticCell(row, col))
                    {
                        // 静态文字单元格 - 按字符数计算
                        totalLength += GetStaticCellLength(row, col);
                    }
                    else
                    {
                        // 变量数据单元格 - 根据数据类型确定地址长度
                        byte dataType = GetColumnDataType(col);
                        int addrLength = CalculateAddressLengthForDataType(dataType);
                        totalLength += addrLength;
                    }
                }

                // 第0行之后有3个页码信息占用的地址
                if (row == 0)
                {
                    totalLength += 3;
                }
            }

            return totalLength;
        }
        // 检查当前单元格是否为静态单元格（第0行或第1列）
        private bool IsStaticCell(int row, int col)
        {
            // Static cells hold text rather than numbers: every cell in row 0, plus column 1 in
            // every row.
            if (row == 0)
            {
                return true;
            }

            // 第1列：文字列
            if (col == 1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Length of a static cell, counted as address units in the layout and as characters by
        /// ReadTextFromAddress. It is Len_Title for row 0 and a fixed 16 for column 1 cells.
        /// </summary>
        private int GetStaticCellLength(int row, int col)
        {
            // 表头行使用表头标题长度
            if (row == 0)
            {
                return Attr.Extends.Len_Title;
            }

            return 16;
        }
        /// <summary>
        /// Emits two row background icons, then one display entry per cell in address order, the
        /// two page-number entries after row 0, a row-icon entry for every data row, and the title
        /// initialization data. The icons are added first because their starting ID goes into the
        /// row-icon entries.
        /// </summary>
        public override int Generate(int pageId, FileBuildTools buildTools)
        {
            int totalRows = CalculateTotalRows();
            int totalColumns = CalculateTotalColumns();

            // 设置地址指针从Attr.Extends.VP开始
            ushort currentAddress = Attr.Extends.VP;

            // 1. 生成行背景图标
            var rowBackgroundIcons = GenerateTableRowBackgroundIcons(buildTools);
            // 2. 添加图标组（获取起始图标ID）
            int startIconId = 0;
            buildTools.IconICLBuilder.AddGroupFile(rowBackgroundIcons, out startIconId);


            // 3. 生成单元格显示变量
            // 用于记录第0行结束后的地址
            ushort lastAddressEndPosition = 0;
            // currentAddress advances exactly as in CalculateCellAddress, so each entry's VP is
            // the address UpdateDataFromAddress reads for that cell.
            for (int row = 0; row < totalRows; row++)
            {
                for (int col = 0; col < totalColumns; col++)
                {
                    if (IsStaticCell(row, col))
                    {
                        // 静态文字单元格 - 使用根据字符数计算的长度
                        GenerateStaticTextCell(pageId, buildTools, row, col, currentAddress);
                        int textLength = GetStaticCellLength(row, col);
                        currentAddress += (ushort)textLength;
                    }
                    else
                    {
                        // 变量数据单元格 - 根据列数据类型确定长度
                        byte dataType = GetColumnDataType(col);
                        int addrLength = CalculateAddressLengthForDataType(dataType);
                        GenerateBasicVariableCell(pageId, buildTools, row, col, currentAddress, dataType);
                        currentAddress += (ushort)addrLength;
                    }
                }

                // 第0行之后有3个页码信息占用的地址
                if (row == 0)
                {
                    // Row 0 ends at the page-info block. Its first word feeds the left page label,
                    // its second the right label, and its third the row-icon entries. Both labels
                    // are emitted as type 0 with row and column -1, which selects the page-label
                    // geometry.
                    lastAddressEndPosition = currentAddress;
                    currentAddress += 3;
                    // 添加左侧页码显示控件
                    GenerateBasicVariableCell(pageId, buildTools, -1, -1, lastAddressEndPosition, 0, true, 0);
                    // 添加右侧页码显示控件
                    GenerateBasicVariableCell(pageId, buildTools, -1, -1, (ushort)(lastAddressEndPosition + 1), 0, true, 1);
                }
            }
            // The row-icon entries use the third page-info word, the same word GetVisibleRowRange
            // reads.
            GenerateRowBackgroundIconVariable(pageId, buildTools, (ushort)(lastAddressEndPosition + 2), startIconId);

            // 变量初始化处理单元格文字
            GenerateVariableInitFile(pageId, buildTools.VariableInitBuilder);

            return 0;
        }

        // 解析列对齐模式
        private byte[] ParseColumnAligns()
        {
            // Alignments apply only when Set_ALN_Mode is 0 and ALN_Mode has text. Otherwise the
            // empty result makes each caller use its own default: center when drawing, right when
            // generating.
            if (Attr.Extends.Set_ALN_Mode != 0)
            {
                return new byte[] { };
            }
            if (string.IsNullOrWhiteSpace(Attr.Extends.ALN_Mode))
            {
                return new byte[] { };
            }

            // 按照分号或冒号分割对齐模式
            var alignStrings = Attr.Extends.ALN_Mode.Split(new[] { ';', '；', '：', ':' });

            // 转换为byte数组，解析失败则为0
            // 0=左对齐, 1=右对齐, 2=居中
            return alignStrings.Select(s =>
            {
                // Uses the same separators as the other lists; a token that is not a byte becomes
                // 0.
                if (byte.TryParse(s, out byte align))
                {
                    return align;
                }
                return (byte)0; // 默认为左对齐
            }).ToArray();
        }

        // 静态文字单元格
        private void GenerateStaticTextCell(int pageId, FileBuildTools buildTools, int row, int col, ushort cellAddress)
        {
            // Builds a string display entry for a static cell at absolute screen coordinates. The
            // zero-height header row of an untitled table produces no entry, though its addresses
            // are still reserved in the layout.
            int totalRows = CalculateTotalRows();
            int totalColumns = CalculateTotalColumns();
            double[] columnWidths = CalculateColumnWidths(totalColumns);
            double rowHeight = GetRowHeight(row, totalRows);

            // 对于高度为0的行（无表头时的第0行），不进行处理
            if (rowHeight <= 0)
            {
                return;
            }

            // 绘制坐标(X,Y)
            double cellX = CalculateCellX(col, columnWidths);
            double cellY = CalculateCellY(row, totalRows);
            double cellWidth = columnWidths[col];
            double cellHeight = rowHeight;

            // 获取字体颜色
            ushort textColor = Attr.Extends.Text_Color;

            // 判断是否为表头行
            bool isHeaderRow = (row == 0 && Attr.Extends.Set_Title == 1);
            if (isHeaderRow)
            {
                textColor = Attr.Extends.Title_Color;
            }

            // 定义数据展示控件
            DisplayVariableInfo displayVariableInfo = new DisplayVariableInfo();
            displayVariableInfo.PageId = (ushort)pageId;
            displayVariableInfo.Mode = (byte)VPMode.RW_REGISTER;
            displayVariableInfo.Type = (byte)VPType.StringDisplay;
            displayVariableInfo.SP = 0xFFFF;
            displayVariableInfo.LenDsc = 13;
            // The entry's VP is the cell address from Generate's walk. Offsets 0 and 2 hold the
            // text origin, 4 the color, and 6 to 12 the box from top-left to bottom-right.
            // Coordinates add Geometry's position and are truncated to ushort, so a cell at (60,
            // 20), 120 by 20, in a widget at (100, 50) gives (160, 70) to (280, 90).
            displayVariableInfo.VP = cellAddress;

            // 地址描述
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 0, (ushort)(Geometry.X + cellX));
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 2, (ushort)(Geometry.Y + cellY));
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 4, textColor);
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 6, (ushort)(Geometry.X + cellX));
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 8, (ushort)(Geometry.Y + cellY));
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 10, (ushort)(Geometry.X + cellX + cellWidth));
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 12, (ushort)(Geometry.Y + cellY + cellHeight));

            // 文本长度
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 14, (ushort)(GetStaticCellLength(row, col) * 2));
            // 字段6
            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 16, (byte)0);
            // Offset 14, written above, holds the static length times 2, the same Len_Title × 2
            // byte limit used for title initialization data. Each FileIdRecord names the
            // description offset it belongs to (16 here, 17 next) and the value written there.
            displayVariableInfo.FileIdRecords.Add(new FileIdRecord(FileIdType.INSTANT_FONT_, 16, 0xFF, 0));

            // 字体文件ID
            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 17, (byte)Attr.Extends.Font_ID);
            displayVariableInfo.FileIdRecords.Add(new FileIdRecord(FileIdType.INSTANT_FONT_, 17, 0xFF, Attr.Extends.Font_ID));

            // 字符宽度和高度
            int charWidth = _fontInfo?.CharWidth ?? 24;
            // The character size bytes use the configured width and height, or 24 each when font
            // info is missing, truncated to a byte.
            int charHeight = _fontInfo?.CharHeight ?? 24;
            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 18, (byte)charWidth);
            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 19, (byte)charHeight);

            // 扩展参数
            // 位域含义：Bit5-6=对齐模式，Bit4=透明控制，Bit0-3=编码格式
            byte extendParam = 0b10010000; // 基础值

            // 对齐模式 (Bit5-6)
            byte[] colAligns = ParseColumnAligns();
            byte alignMode = (byte)TextAlignment.Right; // 默认右对齐

            if (colAligns.Length > col)
            {
                alignMode = (byte)(colAligns[col] & 0b11); // 0=左对齐, 1=右对齐, 2=居中
            }
            else if (isHeaderRow)
            {
                alignMode = (byte)TextAlignment.Right; // 标题行默认右对齐
            }
            else
            {
                alignMode = (byte)TextAlignment.Right; // 默认右对齐
            }
            // Bits 5–6 take the alignment, bit 4 is set, bit 7 comes from the base value, and bits
            // 0–3 take the encoding mode. Center (2) with GBK (2) gives 0b10010000 | 0b01000000 |
            // 0b0010 = 0xD2. Without a per-column value the alignment is right (1) in every
            // branch.
            extendParam |= (byte)((alignMode & 0b11) << 5); // 左移5位设置到Bit5-Bit6

            // 透明控制 (Bit4)
            extendParam |= (byte)(1 << 4);

            // 编码格式 (Bit0-3)
            ushort encodeMode = GetEncodeModeFromString(_fontInfo?.Encoding);
            extendParam |= (byte)(encodeMode & 0b1111);

            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 20, extendParam);

            // 字体尺寸调整
            byte ratioParam = 0b00000000;
            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 21, ratioParam);

            // 旋转角度调整
            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 22, (byte)0x00);

            // 字间距调整
            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 23, (byte)0x00);

            // 添加到显示变量构建器
            buildTools.DisplayVariableBuilder.Add(displayVariableInfo);
        }

        /// <summary>
        /// 计算调整后的字体大小（原字符宽度的一半，最小为4）
        /// </summary>
        private int CalculateAdjustedFontSize()
        {
            // Half the configured character width by integer division, but at least 4: 24 gives
            // 12, and 7 gives 4. Numbers, page labels and the page slash use this size, while
            // static text uses the full size.
            int originalCharWidth = _fontInfo?.CharWidth ?? 24;
            int adjustedCharWidth = originalCharWidth / 2;
            return Math.Max(4, adjustedCharWidth); // 最小为4
        }

        // 基本变量单元格
        private void GenerateBasicVariableCell(int pageId, FileBuildTools buildTools, int row, int col, ushort cellAddress, byte dataType, bool isPageInfo = false, int pageInfoType = 0)
        {
            // Builds a numeric display entry, either for a data cell or, with isPageInfo set, for
            // one of the two page-number labels. Data cells use the uniform row height from
            // CalculateRowHeight.
            int totalRows = CalculateTotalRows();
            int totalColumns = CalculateTotalColumns();
            double[] columnWidths = CalculateColumnWidths(totalColumns);
            double rowHeight = CalculateRowHeight(totalRows);

            double cellX = 0;
            double cellY = 0;
            double cellWidth = 0;
            double cellHeight = 0;

            // Page labels take the same boxes as DrawPageInfoControls. With W 400 and f 12, the
            // left label is at x 268 and the right at x 340, both at y −22 and 60 by 12, relative
            // to the widget. Any other label type, or Page_Display 0, sets x to −300.
            if (isPageInfo)
            {
                // 计算调整后的字符宽度（生成时计算）
                int adjustedCharWidth = CalculateAdjustedFontSize();

                // 计算页码显示控件的位置和大小
                switch (pageInfoType)
                {
                    case 0: // 左侧页码
                        cellX = Geometry.Width - adjustedCharWidth * 11;
                        cellY = -adjustedCharWidth - 10;
                        cellWidth = adjustedCharWidth * 5;
                        cellHeight = adjustedCharWidth;
                        break;

                    case 1: // 右侧页码
                        cellX = Geometry.Width - adjustedCharWidth * 5;
                        cellY = -adjustedCharWidth - 10;
                        cellWidth = adjustedCharWidth * 5;
                        cellHeight = adjustedCharWidth;
                        break;

                    default:
                        cellX = -300; // 超出屏幕范围
                        break;
                }

                if (Attr.Extends.Page_Display == 0)
                {
                    cellX = -300; // 超出屏幕范围
                }


            }
            else
            {
                // 绘制坐标(X,Y)
                cellX = CalculateCellX(col, columnWidths);
                cellY = CalculateCellY(row, CalculateTotalRows());
                cellWidth = columnWidths[col];
                cellHeight = rowHeight;
            }

            // 检查字符宽度是否足够显示一个字符
            int fontSize = _fontInfo.CharWidth;
            // Data cells narrower than one full configured character width get no entry; page
            // labels are never skipped by this check.
            if (cellWidth < fontSize && !isPageInfo)
            {
                // 字符宽度不足，不显示任何内容
                return;
            }

            // 获取字体颜色
            ushort textColor = Attr.Extends.Text_Color;

            // 计算单个单元格中可以显示的最大字符数
            int maxCharacters = CalculateMaxCharactersInCell(cellWidth, dataType);
            (int integerDigits, int decimalDigits) = CalculateDigitsForDataType(dataType, maxCharacters);
            // 定义数据展示控件
            DisplayVariableInfo displayVariableInfo = new DisplayVariableInfo();
            displayVariableInfo.PageId = (ushort)pageId;
            displayVariableInfo.Mode = (byte)VPMode.RW_REGISTER;
            displayVariableInfo.Type = (byte)VPType.LiveBasicVariableDisplay;
            displayVariableInfo.SP = 0xFFFF;
            displayVariableInfo.LenDsc = 13;
            displayVariableInfo.VP = cellAddress;

            // 计算文字的Y坐标
            int adjustedFontSize = CalculateAdjustedFontSize();
            // The text origin sits one third of the spare height below the cell top: cellY 20,
            // height 30 and f 12 give 20 + 18 / 3 = 26. Data cells are clamped to y ≥ 0, while
            // page labels keep their negative offset.
            double textY = cellY + (cellHeight - adjustedFontSize) / 3d;
            if (textY < 0 && !isPageInfo)
            {
                textY = 0;
            }

            // 地址描述
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 0, (ushort)(Geometry.X + cellX));
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 2, (ushort)(Geometry.Y + textY));
            ByteArrayHelper.WriteUInt16(ref displayVariableInfo.Description, 4, textColor);

            // 字段6
            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 6, (byte)0);
            // Offsets 0 to 4 hold position and color. Offset 6 gets a zero with a file-ID record,
            // and offset 7 the adjusted size f.
            displayVariableInfo.FileIdRecords.Add(new FileIdRecord(FileIdType.INSTANT_FONT_, 6, 0xFF, 0));
            // 字库的高度
            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 7, (byte)adjustedFontSize);

            byte extendParam = 0;
            // Alignment byte: page labels are left (type 0), right (type 1) or center. Data cells
            // use the column setting masked to two bits, defaulting to right.
            if (isPageInfo)
            {
                if (pageInfoType == 0)
                {
                    extendParam = (byte)TextAlignment.Left; // 左对齐
                }
                else if (pageInfoType == 1)
                {
                    extendParam = (byte)TextAlignment.Right; // 右对齐
                }
                else
                {
                    extendParam = (byte)TextAlignment.Center; // 默认居中
                }
            }
            else
            {
                // 对齐模式
                byte[] colAligns = ParseColumnAligns();
                byte hAlign = (byte)TextAlignment.Right; // 默认右对齐

                if (colAligns.Length > col)
                {
                    hAlign = (byte)(colAligns[col] & 0b11); // 0=左对齐, 1=右对齐, 2=居中
                }
                extendParam |= (byte)(hAlign & 0x0F);
            }

            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 8, extendParam);
            // Offsets 9 and 10 carry the integer and decimal digit counts computed for this box
            // width, from the same helpers FormatValueForCell uses. Offset 11 gets the mapped type
            // from RDataType.
            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 9, (byte)integerDigits);
            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 10, (byte)decimalDigits);

            // 映射后的数据类型
            dataType = (byte)RDataType(dataType);
            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 11, dataType);
            ByteArrayHelper.WriteByte(ref displayVariableInfo.Description, 12, (byte)0x00);

            // 字段14~24
            byte[] filed14_23 = new byte[11];

            // The remaining eleven bytes from offset 13 are zero.
            ByteArrayHelper.WriteArray(ref displayVariableInfo.Description, 13, ref filed14_23);

            // 添加到显示变量构建器
            buildTools.DisplayVariableBuilder.Add(displayVariableInfo);
        }

        /// <summary>
        /// 从字体编码字符串转换为编码模式数值
        /// </summary>
        /// <param name="encoding">编码字符串</param>
        /// <returns>对应的编码模式数值</returns>
        private ushort GetEncodeModeFromString(string encoding)
        {
            // Maps the encoding name, ignoring case, to a mode number from 0 to 5; null, empty and
            // unknown names map to 0. The mode sets the byte width and decoder in
            // ReadTextFromAddress, the low nibble of the static cell's extend byte, and the
            // encoding of title initialization data.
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
                    return 0; // 未知编码默认为ASCII
            }
        }

        // 计算指定单元格的地址
        private ushort CalculateCellAddress(int row, int col)
        {
            // Walks cells in row-major order from VP, adding each cell's length until it reaches
            // the target, with three page-info words after row 0. With Column 2, Len_Title 4 and
            // Data_Type "0;7", cell (1, 0) is at VP + 19 and cell (1, 2) at VP + 19 + 2 + 16 = VP
            // + 37. A cell outside the table returns VP.
            int totalRows = CalculateTotalRows();
            int totalColumns = CalculateTotalColumns();
            ushort currentAddress = Attr.Extends.VP;

            for (int r = 0; r < totalRows; r++)
            {
                for (int c = 0; c < totalColumns; c++)
                {
                    if (r == row && c == col)
                    {
                        return currentAddress;
                    }

                    if (IsStaticCell(r, c))
                    {
                        currentAddress += (ushort)GetStaticCellLength(r, c);
                    }
                    else
                    {
                        byte dataType = GetColumnDataType(c);
                        currentAddress += (ushort)CalculateAddressLengthForDataType(dataType);
                    }
                }

                // 第0行之后有3个页码信息占用的地址
                if (r == 0)
                {
                    currentAddress += 3;
                }
            }

            return Attr.Extends.VP; // 未找到时返回起始地址
        }

        // 生成变量初始化文件
        private int GenerateVariableInitFile(int pageId, VariableInitFileBuilder viBuilder)
        {
            // Writes the header titles into the variable initialization data. This happens only
            // when a builder exists, VP is nonzero and the title row is on.
            if (viBuilder == null || Attr.Extends.VP == 0 || Attr.Extends.Set_Title != 1)
            {
                return 0;
            }
            string[] titles = ParseTitles();
            int totalColumns = CalculateTotalColumns();
            // Array.Resize pads the title list with nulls, which the empty check below skips, so a
            // short title list leaves the later header cells unwritten.
            if (titles.Length < totalColumns)
            {
                // 如果标题不足，补空
                System.Array.Resize(ref titles, totalColumns);
                for (int col = titles.Length; col < totalColumns; col++)
                {
                    titles[col] = "";
                }
            }

            // 获取字符串编码
            ushort encodeMode = GetEncodeModeFromString(_fontInfo?.Encoding);

            // 处理表头行
            for (int col = 0; col < totalColumns; col++)
            {
                string title = titles[col];
                if (!string.IsNullOrEmpty(title))
                {
                    // Each title goes to its own header cell address, which for row 0 is VP + col
                    // × Len_Title.
                    ushort cellAddress = CalculateCellAddress(0, col);

                    // 根据编码格式将字符串转换为字节数组
                    byte[] titleBytes = null;
                    try
                    {
                        // 确保编码提供程序已注册，用于处理GB2312、GBK等编码
                        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

                        switch (encodeMode)
                        {
                            case 0: // ASCII
                                // Encoding.ASCII replaces characters outside ASCII with '?'.
                                titleBytes = Encoding.ASCII.GetBytes(title);
                                break;
                            case 1: // GB2312
                                titleBytes = Encoding.GetEncoding("GB2312").GetBytes(title);
                                break;
                            case 2: // GBK
                                titleBytes = Encoding.GetEncoding("GBK").GetBytes(title);
                                break;
                            case 3: // BIG5
                                titleBytes = Encoding.GetEncoding("BIG5").GetBytes(title);
                                break;
                            case 4: // SJIS
                                titleBytes = Encoding.GetEncoding("Shift-JIS").GetBytes(title);
                                break;
                            case 5: // UNICODE
                                // UTF-16 little-endian bytes are swapped in pairs to big-endian,
                                // the reverse of the swap ReadTextFromAddress applies when
                                // reading.
                                titleBytes = Encoding.Unicode.GetBytes(title);
                                // 交换每两个字节的顺序
                                for (int i = 0; i < titleBytes.Length; i += 2)
                                {
                                    byte tmp = titleBytes[i];
                                    titleBytes[i] = titleBytes[i + 1];
                                    titleBytes[i + 1] = tmp;
                                }
                                break;
                            default:
                                // 默认使用GB2312编码
                                titleBytes = Encoding.GetEncoding("GB2312").GetBytes(title);
                                break;
                        }
                    }
                    catch (Exception)
                    {
                        // 如果编码转换失败，使用GB2312作为后备
                        titleBytes = Encoding.GetEncoding("GB2312").GetBytes(title);
                    }

                    if (titleBytes != null)
                    {
                        // 确保标题长度符合表头标题长度设置
                        int maxTitleLength = Attr.Extends.Len_Title * 2;
                        if (titleBytes.Length > maxTitleLength)
                        {
                            System.Array.Resize(ref titleBytes, maxTitleLength);
                        }

                        viBuilder.WriteArray(cellAddress, ref titleBytes);
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// 生成表格行的背景图标
        /// </summary>
        /// <param name="buildTools"></param>
        /// <returns></returns>
        private List<byte[]> GenerateTableRowBackgroundIcons(FileBuildTools buildTools)
        {
            // Renders the two row background images used by the row-icon entries. Image 0 uses
            // Background_Color; image 1 uses Background_Color2 when Set_BC2 is 1 and the same
            // color otherwise. Each is as wide as the widget and as high as data row 1, with grid
            // lines when Grid_Display is 1.
            List<byte[]> listBytes = new List<byte[]>();

            // 计算每个图标的高度，图标的宽度与数据表格的宽度相同
            int totalRows = CalculateTotalRows();
            int totalColumns = CalculateTotalColumns();
            double[] columnWidths = CalculateColumnWidths(totalColumns);
            double rowHeight = GetRowHeight(1, totalRows); // 数据行高度

            // 生成两张行背景图标
            for (int i = 0; i < 2; i++) // 0（偶数行）、1（奇数行）
            {
                var drawingVisual = new DrawingVisual();
                using (var dc = drawingVisual.RenderOpen())
                {
                    // 绘制整体背景色
                    ushort currentBackgroundColor = Attr.Extends.Background_Color;
                    if (Attr.Extends.Set_BC2 == 1 && i == 1)
                    {
                        currentBackgroundColor = Attr.Extends.Background_Color2;
                    }
                    Color backgroundColor = ConvertColor(currentBackgroundColor);
                    dc.DrawRectangle(new SolidColorBrush(backgroundColor), null, new Rect(0, 0, Geometry.Width, rowHeight));

                    // 绘制网格
                    if (Attr.Extends.Grid_Display == 1)
                    {
                        DrawRowIconGridLines(dc, totalColumns, columnWidths, rowHeight);
                    }
                }

                // 将DrawingVisual转换为BitmapSource
                var renderBitmap = new RenderTargetBitmap(
                    (int)Geometry.Width,
                    (int)rowHeight,
                    96, 96,
                    System.Windows.Media.PixelFormats.Pbgra32);

                // The bitmap truncates width and height to whole pixels at 96 DPI. It is then
                // JPEG-encoded with the quality from BELVATIX_ICL_RATIO, or 75 when unset. Its
                // position in the list decides its icon ID.
                renderBitmap.Render(drawingVisual);

                var quality = GlobalParameters.GetIntParam(GlobalParamType.BELVATIX_ICL_RATIO, 75);
                // JPEG编码（444格式）
                byte[] jpegData444 = JpegHelper.ConvertToJpeg444(renderBitmap, quality);
                listBytes.Add(jpegData444);
            }

            return listBytes;
        }

        // 辅助方法：绘制单行图标中的网格线
        private void DrawRowIconGridLines(DrawingContext dc, int totalColumns, double[] columnWidths, double rowHeight)
        {
            // Draws one row's grid: the border, vertical separators at the same x positions as the
            // full table, and a bottom line.
            if (Attr.Extends.Grid_Display == 0)
            {
                return;
            }

            // 设置画笔颜色
            Color gridColor = ConvertColor(Attr.Extends.Grid_Color);
            Color borderColor = ConvertColor(Attr.Extends.Border_Color);

            Pen gridPen = new Pen(new SolidColorBrush(gridColor), 1);
            Pen borderPen = new Pen(new SolidColorBrush(borderColor), 2);

            // 绘制外边框
            dc.DrawRectangle(null, borderPen, new System.Windows.Rect(0, 0, Geometry.Width, rowHeight));

            // 绘制垂直分隔线（仅在列之间）
            double currentX = 0;
            for (int col = 0; col < totalColumns - 1; col++)
            {
                currentX += columnWidths[col];
                dc.DrawLine(gridPen, new System.Windows.Point(currentX, 0), new System.Windows.Point(currentX, rowHeight));
            }

            // 1行的图标只有上下两条边，只需画底边
            double currentY = rowHeight;
            dc.DrawLine(gridPen, new System.Windows.Point(0, currentY), new System.Windows.Point(Geometry.Width, currentY));
        }

        /// <summary>
        /// Adds one icon entry per data row, all bound to the same address and placed at the row's
        /// top-left corner. Row r writes r − 1 at offset 6 and uses icon startIconId + (r + 1) % 2.
        /// So rows 1, 3 and 5 use the first image and rows 2 and 4 the second, matching the
        /// alternation in DrawBackground1.
        /// </summary>
        private void GenerateRowBackgroundIconVariable(int pageId, FileBuildTools buildTools, ushort startAddress, int startIconId)
        {
            int totalRows = CalculateTotalRows();

            for (int row = 1; row < totalRows; row++) // 从第1行开始，因为第0行是表头
            {
                double cellX = 0;
                double cellY = CalculateCellY(row, totalRows);

                DisplayVariableInfo entry = new DisplayVariableInfo();
                entry.PageId = (ushort)pageId;
                entry.Mode = (byte)VPMode.RW_REGISTER;
                entry.Type = (byte)VPType.VariableIconDisplay;
                entry.VP = startAddress;
                entry.LenDsc = 10;
                entry.SP = 0xFFFF;
                ByteArrayHelper.WriteUInt16(ref entry.Description, 0, (ushort)(Geometry.X + cellX));
                ByteArrayHelper.WriteUInt16(ref entry.Description, 2, (ushort)(Geometry.Y + cellY));
                ByteArrayHelper.WriteUInt16(ref entry.Description, 4, (ushort)(0));
                ByteArrayHelper.WriteUInt16(ref entry.Description, 6, (ushort)(row - 1));

                // 奇偶行交替使用两张图标
                ushort iconId = ((ushort)(startIconId + ((row + 1) % 2)));
                ByteArrayHelper.WriteUInt16(ref entry.Description, 8, iconId);
                // Offsets 8 and 10 both get the same icon ID, each with its own IconIdRecord, and
                // offset 12 gets the icon file ID with a FileIdRecord.
                entry.IconIdRecords.Add(new IconIdRecord(8, 0xFFFF, iconId));
                ByteArrayHelper.WriteUInt16(ref entry.Description, 10, iconId);
                entry.IconIdRecords.Add(new IconIdRecord(10, 0xFFFF, iconId));

                ByteArrayHelper.WriteByte(ref entry.Description, 12, (byte)buildTools.IconICLBuilder.FileId);
                entry.FileIdRecords.Add(new FileIdRecord(FileIdType.INSTANT_ICON_, 12, 0xFF, (byte)buildTools.IconICLBuilder.FileId));
                ByteArrayHelper.WriteByte(ref entry.Description, 13, (byte)0x01);
                ByteArrayHelper.WriteByte(ref entry.Description, 14, (byte)0x00);
                ByteArrayHelper.WriteByte(ref entry.Description, 15, (byte)0x00);
                ByteArrayHelper.WriteByte(ref entry.Description, 16, (byte)0x00);
                ByteArrayHelper.WriteByte(ref entry.Description, 17, (byte)0x00);
                buildTools.DisplayVariableBuilder.Add(entry);
            }

            // The shared address starts at 0 in the variable initialization data.
            buildTools.VariableInitBuilder.WriteWORD(startAddress, 0);
        }
    }
}
