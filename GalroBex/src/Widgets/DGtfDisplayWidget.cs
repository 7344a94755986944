/*
 * Shows a text variable drawn with glyphs from a GTF font file, both as a preview on screen and as
 * a display-variable record for the build. Create builds the widget and calls Initial, which fills
 * Attr from the JSON. OnAddressValueChanged, OnRender and Generate all read Attr, so Initial must
 * succeed first. When an address in the widget's 128-address window changes, the widget redraws.
 * OnRender then reads bytes from VP, loads the font chosen by Icon_Lib and Font_ID, and draws each
 * glyph cropped from the font's JPEG sheet. Generate packs the same settings into a byte
 * description for the builder.
 */
using DGUSUtility.Tools;
using DGUSUtility.Common;
using GalroBex.Attribute;
using VeldeZa.Tools;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Drawing;
using DGUSIconLibrary;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Collections.Generic;
using System.IO;
namespace GalroBex.Widgets
{
    public class DGtfDisplayWidget : DWidget
    {
        public static readonly string s_widname = "GtfDisplay";

        private Attribute.DGtfDisplayWidgetAttr Attr;

        public static DWidget Create(string type, JObject jsonObject)
        {
            var widget = new DGtfDisplayWidget(type, jsonObject);
            // Any nonzero result from Initial gives null, so a caller never gets a widget whose
            // Attr failed to load.
            if (widget.Initial() != 0)
            {
                return null;
            }
            return widget;
        }

        public DGtfDisplayWidget(string type, JObject jsonObj)
            : base(type, jsonObj)
        {
            Classification = DWidgetClassification.Display;
        }

        public override int Initial()
        {
            try
            {
                // Every exception while parsing or applying the attributes, including a missing
                // Base or Extends, ends up as -1.
                Attr = JsonConvert.DeserializeObject<DGtfDisplayWidgetAttr>(this.JsonObject.ToString());
                Initial(Attr.Base, Attr.Extends.ND);
                return 0;
            }
            catch (Exception e)
            {
                return -1;
            }
        }

        public override void OnAddressValueChanged(VeldeZa.Tools.DeviceAddressEventArgs eventArgs)
        {
            ushort address = (ushort)eventArgs.Address;
            // The window is VP through VP+CalculateAddrLen()-1. For VP=0x1000 that is 0x1000 to
            // 0x107F; addresses outside it are ignored.
            if (IsAddressInRange(address, Attr.Extends.VP, CalculateAddrLen()))
            {
                this.InvalidateVisual();
                return;
            }
        }

        private bool IsAddressInRange(ushort address, ushort startAddress, int length)
        {
            // startAddress + length is an int sum, so the end does not wrap: for VP=0xFFF0 the
            // bound is 0x10070.
            return address >= startAddress && address < startAddress + length;
        }

        // 16位色转彩色：5位红 + 6位绿 + 5位蓝
        private System.Windows.Media.Color ConvertRGB565ToColor(ushort rgb565)
        {
            // 从16位色中提取红色（高5位，共5位）并转换为0-255范围
            byte r = (byte)((rgb565 >> 11) & 0x1F); // 取高5位 → [0,31]拉伸→[0,255]
            // Green has 6 bits, so its mask is 0x3F, while red and blue use 0x1F.
            byte g = (byte)((rgb565 >> 5) & 0x3F);  // 取中间6位 → [0,63]拉伸→[0,255]
            byte b = (byte)(rgb565 & 0x1F);         // 取低5位 → [0,31]拉伸→[0,255]

            // 拉伸公式：(原始值 * 255) / 原位深上限
            r = (byte)((r * 255) / 0x1F); // 5位→255
            // The product is computed as an int before the cast. Green 32 gives 8160/63 = 129, and
            // a full value of 31 or 63 gives exactly 255.
            g = (byte)((g * 255) / 0x3F); // 6位→255
            b = (byte)((b * 255) / 0x1F); // 5位→255

            return System.Windows.Media.Color.FromRgb(r, g, b);
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The mask is drawn before the mode check, so outside preview mode (WorkModer not 1)
            // the mask is all that appears.
            DrawDefaultMask(dc);
            LogDbg("OnRender", "进入绘制");

            // 只在预览模式绘制
            if (GlobalParameters.GetIntParam(GlobalParamType.WorkModer, 0) != 1) return;
            else LogDbg("OnRender", "进入预览");

            ushort iconLib = Attr.Extends.Icon_Lib;   // GTF 编号
            ushort fontId = Attr.Extends.Font_ID;   // GTF 内字体索引 （可固定 0）
            byte horDis = (byte)Attr.Extends.HOR_Dis;   // 字距
            byte verDis = (byte)Attr.Extends.VER_Dis;   // 行距

            byte bgFilter = (byte)Attr.Extends.Display_Mode_7;//色彩滤除（在预览模式和实机）
            byte align = (byte)Attr.Extends.ALN_Mode;   // 对齐方式
            byte overlay = (byte)Attr.Extends.Display_Mode_5;

            byte[] text = ReadCurrentTextData();
            LogDbg("ReadText", $"读到 {text?.Length ?? -1} 字节");
            // With no controller, an unreadable address or text that starts with a terminator,
            // nothing but the mask is drawn.
            if (text == null || text.Length == 0) return;

            GtfFontInfo gtf = LoadGtfFont(iconLib, fontId);
            LogDbg("LoadGtf", gtf == null ? "加载失败" : $"加载成功，字体含 {gtf.Characters.Length} 字符");
            if (gtf == null) return;
            LogDbg("gtf", $"{gtf}");

            /*-------- 起点与矩形框 --------*/
            double wT = 0;
            double hT = 0;
            // The layout box is in the widget's own coordinates, from (0,0) to the geometry's
            // width and height.
            double wB = Geometry.Width;
            double hB = Geometry.Height;

            //获取文本总宽度
            double textWidth = wB - wT;
            double startX = wT;
            double curY = hT;


            /*-------- 多模式对齐 --------*/
            if (align == 1 || align == 2)   // 居中或右对齐
            {
                // Centred example: box width 100 and text width 40 give startX 30, and right
                // alignment gives 60. Text wider than the box gives a negative startX. Any other
                // align value keeps left alignment at 0.
                double totalW = CalculateTextWidth(text, gtf, horDis, overlay);
                if (align == 1)   // 居中
                    startX = wT + (textWidth - totalW) / 2.0;
                else if (align == 2)                    // 右对齐
                    startX = wB - totalW;
            }
            double penX = startX;
            double penY = curY;

            /*-------- 核心循环绘制 --------*/
            for (int idx = 0; idx < text.Length; idx++)
            {
                byte charId = text[idx];

                // 越界保护
                if (charId >= gtf.Characters.Length) continue;

                GtfCharInfo ch = gtf.Characters[charId];
                if (!ch.IsValid || ch.Width == 0 || ch.Height == 0) continue;
                LogDbg("DrawChar", $"index={idx}  id={charId}  xy={ch.LeftTopX},{ch.LeftTopY}  wh={ch.Width}x{ch.Height}");
                // 合并模式下换行
                if (overlay == 0 && (penX + ch.Width > wB))
                {
                    penX = startX;
                    penY += ch.Height + verDis;
                    if (penY + ch.Height > hB) break;
                }

                // 取 JPEG 子图
                BitmapSource img = LoadCharJpeg(gtf, ch);
                // When the crop or decode fails, the glyph is skipped but its advance still
                // applies.
                if (img != null)
                {
                    dc.DrawImage(img, new Rect(penX, penY, ch.Width, ch.Height));
                }
                // 合并模式下递增横坐标
                if (overlay == 0)
                    penX += ch.Width + horDis;
            }
        }

        // ===================== 实机地址读取 =====================
        private byte[] ReadCurrentTextData()
        {
            // In design mode there is no controller, so nothing is read.
            if (AddressController == null) return null;

            // 读取文本数据
            byte[] raw = AddressController.ReadArray(Attr.Extends.VP, 128);
            if (raw == null || raw.Length == 0) return null;


            // 截断
            List<byte> list = new List<byte>();
            for (int i = 0; i < raw.Length; i++)

            {

                // The loop moves one byte at a time but tests each overlapping little-endian pair.
                // The last byte is never added because it has no partner.
                if (i + 1 >= raw.Length)

                    break;

                ushort word = (ushort)(raw[i] | (raw[i + 1] << 8));
                LogDbg("raw[i]", $"{raw[i]}");
                // Example: bytes 41 42 00 00. Pair 0x4241 keeps 41, pair 0x0042 keeps 42, then
                // 0x0000 stops, giving [41, 42]. A single 00 followed by a nonzero byte is kept.
                if (word == 0xFFFF || word == 0x0000)

                    break;

                list.Add(raw[i]);

            }

            return list.ToArray();

        }

        // ===================== GTF 加载 =====================
        private GtfFontInfo LoadGtfFont(ushort gtfId, ushort fontId)
        {
            LogDbg("LoadGtf", $"开始加载 gtfId={gtfId} fontId={fontId}");

            // 1. 通过图标库拿路径
            string gtfPath = DGUSIconLibrary.IconLibrary.GetFontFilePathById(gtfId, "GTF");
            LogDbg("LoadGtf", "IconLibrary 返回路径: " + (gtfPath ?? "<null>"));

            // A missing path or file gives null, and OnRender then draws only the mask.
            if (string.IsNullOrEmpty(gtfPath) || !File.Exists(gtfPath))
            {
                LogDbg("LoadGtf", "文件不存在，返回null");
                return null;
            }
                        

            // 2. 读包
            var gtf = new GtfFile { FileName = gtfPath };
            // Parse returns 0 on success; any other value discards the file.
            int ret = gtf.Parse(null);
            LogDbg("LoadGtf", $"GtfFile.Parse 返回 {ret}");

            if (ret != 0) return null;

            // Font_ID selects an entry in the file's font list and must be below its count.
            if (fontId >= gtf.Fonts.Count)
            {
                LogDbg("LoadGtf", "fontId 越界");
                return null;
            }

            LogDbg("LoadGtf", $"成功拿到字体 fontId={fontId}");
            return gtf.Fonts[fontId];
        }

        private BitmapSource LoadCharJpeg(GtfFontInfo gtf, GtfCharInfo ch)
        {
            if (gtf.JpegData == null) return null;

            int x = ch.LeftTopX, y = ch.LeftTopY;
            int w = ch.Width, h = ch.Height;
            if (w <= 0 || h <= 0) return null;

            try
            {
                // 1. 整包 JPEG → BitmapSource
                BitmapSource whole = LoadJpegFromBytes(gtf.JpegData);
                if (whole == null) return null;

                // 2. 越界双保险
                if (x + w > whole.PixelWidth || y + h > whole.PixelHeight)
                    return null;

                // 3. 子图
                return BitmapUtility.BackgroundFiltering(new CroppedBitmap(whole,
                    new Int32Rect(x, y, w, h)), (byte)(Attr.Extends.Display_Mode_7));
            }
            catch
            {
                return null;
            }
        }
        private BitmapSource LoadJpegFromBytes(byte[] jpeg)
        {
            try
            {
                using (var ms = new System.IO.MemoryStream(jpeg))
                {
                    // OnLoad copies the pixels while decoding, so the frame stays usable after the
                    // stream is disposed.
                    var decoder = new JpegBitmapDecoder(ms,
                        BitmapCreateOptions.None,
                        BitmapCacheOption.OnLoad);
                    return decoder.Frames[0];
                }
            }
            catch { return null; }
        }

        private double CalculateTextWidth(byte[] textData, GtfFontInfo gtf, byte horDis, byte overlay)
        {
            double width = 0;
            int validCount = 0;

            for (int i = 0; i < textData.Length; i++)
            {
                // This applies the same 0x0000 / 0xFFFF pair terminator as ReadCurrentTextData.
                // Glyphs that are out of range or invalid add no width.
                if (i + 1 < textData.Length &&
                   ((textData[i] == 0xFF && textData[i + 1] == 0xFF) ||
                   (textData[i] == 0x00 && textData[i + 1] == 0x00)))
                    break;

                byte id = textData[i];

                if (id < gtf.Characters.Length && gtf.Characters[id].IsValid)
                {
                    width += gtf.Characters[id].Width;
                    validCount++;
                }
            }

            // Example with overlay 0: widths 8, 8 and 10 with horDis 2 give 26 + 2×2 = 30.
            if (overlay == 0)
                if (validCount > 0) width += (validCount - 1) * horDis;

            // Stacked glyphs take the width of the widest one. This second pass has no terminator
            // check. Overlay values other than 0 and 1 return the sum without spacing.
            if (overlay == 1 && validCount > 0)//返回最长字符
            {
                double maxChar = 0;
                for (int i2 = 0; i2 < textData.Length; i2++)
                {
                    byte id2 = textData[i2];
                    if ((id2 < gtf.Characters.Length) && (gtf.Characters[id2].IsValid))
                    {
                        if ((gtf.Characters[id2].Width > maxChar))
                            maxChar = (gtf.Characters[id2].Width);
                    }
                }
                return maxChar;
            }
            return width;
        }

        public override int DrawBackground(DrawingContext dc)
        {

            // No background is drawn; 0 reports success.
            return 0;
        }

        public override int CalculateAddrLen()
        {
            // The same fixed length sets both the watched address window and the number of bytes
            // read for preview.
            return 128;  
        }
        public override int Generate(int pageId, FileBuildTools buildTools)
        {
            DisplayVariableInfo variableInfo = new DisplayVariableInfo();
            variableInfo.PageId = (ushort)pageId;
            variableInfo.Mode = DisplayVariableInfo.Mode_Text;

            variableInfo.Type = (byte)Attr.Extends.CspID;
            variableInfo.SP = Attr.Extends.SP;
            variableInfo.LenDsc = 11;
            variableInfo.VP = Attr.Extends.VP;

            // 字符库id
            ByteArrayHelper.WriteUInt16(ref variableInfo.Description, 0, Attr.Extends.Icon_Lib);
            ByteArrayHelper.WriteUInt16(ref variableInfo.Description, 2, Attr.Extends.Font_ID);

            // x y

            ushort xT = (ushort)Geometry.X;
            ushort yT = (ushort)Geometry.Y;
            // Right alignment uses the right edge as the anchor x, while y stays at the top.
            if (Attr.Extends.ALN_Mode == 2)
            {
                xT = (ushort)Geometry.Right;
                yT = (ushort)Geometry.Y;
            }
            // Layout: 0 library, 2 font, 4/6 anchor, 8/10 top-left, 12/14 bottom-right, 16/17
            // spacing, 18 mode byte.
            ByteArrayHelper.WriteUInt16(ref variableInfo.Description, 4, xT);
            ByteArrayHelper.WriteUInt16(ref variableInfo.Description, 6, yT);
            ByteArrayHelper.WriteUInt16(ref variableInfo.Description, 8, (ushort)Geometry.X);
            ByteArrayHelper.WriteUInt16(ref variableInfo.Description, 10, (ushort)Geometry.Y);

            ByteArrayHelper.WriteUInt16(ref variableInfo.Description, 12, (ushort)Geometry.Right);
            ByteArrayHelper.WriteUInt16(ref variableInfo.Description, 14, (ushort)Geometry.Bottom);

            ByteArrayHelper.WriteByte(ref variableInfo.Description, 16, (byte)Attr.Extends.HOR_Dis);
            ByteArrayHelper.WriteByte(ref variableInfo.Description, 17, (byte)Attr.Extends.VER_Dis);
            // Bit 7 is set when Display_Mode_7 is 0, bit 6 when Display_Mode_6 is 0, bit 5 when
            // Display_Mode_5 is 1, and the low two bits carry ALN_Mode. Example: modes 7=1, 6=0,
            // 5=1 and ALN 2 give 0x62.
            byte displaymode = 0;
            if ((byte)Attr.Extends.Display_Mode_7 == 0)
                displaymode = (byte)(displaymode | 0b10000000);
            if ((byte)Attr.Extends.Display_Mode_6 == 0)
                displaymode = (byte)(displaymode | 0b01000000);          
            if ((byte)Attr.Extends.Display_Mode_5 == 1)
                displaymode = (byte)(displaymode | 0b00100000);
            displaymode = (byte)(displaymode | ((byte)Attr.Extends.ALN_Mode & 0b00000011));
            ByteArrayHelper.WriteByte(ref variableInfo.Description, 18, displaymode);

            buildTools.DisplayVariableBuilder.Add(variableInfo);
            return 0;
        }
        /// <summary>
        /// The body is empty, so every LogDbg call in the widget does nothing.
        /// </summary>
        private void LogDbg(string tag, string msg)
        {
        }
    }
}
