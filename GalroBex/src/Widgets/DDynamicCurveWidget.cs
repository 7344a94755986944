/*
 * Keeps up to 2048 sixteen-bit samples for each of eight channels in ring buffers, fills them from
 * a device address window, and draws the configured channel as a polyline or as dots. An address
 * change that overlaps 0x0300–0x037F is read back and handed to OnSystemAreaWritten. That method
 * looks for the start word 0x5AA5 at 0x0310, parses the curve blocks at 0x0312 into the buffer,
 * clears the start word and requests a redraw. OnRender draws the live buffer when the DesignMode
 * parameter is 1, and a sine preview with axes otherwise. Drawing and Generate read Attr, which
 * only a successful Initial sets.
 */
using GalroBex.Attribute;
using GalroBex.Widgets;

using VeldeZa;
using VeldeZa.Tools;

using DGUSUtility.Common;
using DGUSUtility.Tools;


using Newtonsoft.Json.Linq;

using System;
using System.Windows.Media;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Windows;

namespace GalroBex.Widgets
{
    public class DDynamicCurveWidget : DWidget
    {
        public static readonly string s_widname = "DynamicCurve";
        private DDynamicCurveWidgetAttr Attr;

        // 每通道 2048 个采样
        private const int BUF_SZ = 2048;          // ushort 数
        /// <summary>
        /// Eight channel buffers, indexed 0–7, which matches the ch &gt; 7 rejection in
        /// ParseCurveBlocks; the constructor allocates each one once, and they are never resized.
        /// </summary>
        private readonly ushort[][] _buf = new ushort[8][];
        /// <summary>
        /// _head is the index the next sample is written to. _cnt saturates at BUF_SZ, and together
        /// they locate the oldest sample.
        /// </summary>
        private readonly int[] _head = new int[8];      // 写指针
        private readonly int[] _cnt = new int[8];      // 当前条数

        /// <summary>
        /// Returns null when Initial fails, so a caller never receives a widget whose Attr is
        /// unset.
        /// </summary>
        public static DWidget Create(string type, JObject jsonObject)
        {
            DDynamicCurveWidget new_widget = new DDynamicCurveWidget(type, jsonObject);
            if (new_widget.Initial() != 0)
                return null;
            return new_widget;
        }

        public DDynamicCurveWidget(string type, JObject jsonObj) : base(type, jsonObj)
        {
            Classification = DWidgetClassification.Display;
            // 预分配 8 条曲线缓冲区
            for (int i = 0; i < 8; i++)
                _buf[i] = new ushort[BUF_SZ];
        }


        public override int Initial()
        {
            try
            {
                // Deserializes the whole JSON object. Any exception, whether malformed JSON or a
                // missing Base or Extends that throws on the next line, is turned into -1.
                Attr = JsonConvert.DeserializeObject<DDynamicCurveWidgetAttr>(JsonObject.ToString());
                Initial(Attr.Base, Attr.Extends.ND);
                return 0;
            }
            catch
            {
                return -1;
            }
        }

        // -------------------- 2. 运行态渲染 --------------------
        protected override void OnRender(DrawingContext dc)
        {
            DrawDefaultMask(dc);
            
            // A DesignMode value of 1 draws the sampled data; any other value, including the
            // default 0, draws the static preview.
            if (GlobalParameters.GetIntParam(GlobalParamType.DesignMode, 0) == 1)
            {
                // Clips to a rectangle that starts one pixel in from the widget's local origin, so
                // points scaled beyond the widget are cut off.
                dc.PushClip(new RectangleGeometry(new Rect(1, 1, (ushort)Geometry.Width - 1, (ushort)Geometry.Height - 1)));
                    DrawRuntimeCurve(dc, Attr.Extends.CHANEL);
                dc.Pop();
            }
            else
            {
                DrawPreviewAxesAndCurve(dc);
            }
           
        }


        private void OnSystemAreaWritten(ushort addr, byte[] data)
        {
            // Overlap test between the written range [addr, addr + length) and 0x0300..0x037F. For
            // example, addr 0x02FE with length 4 reaches 0x0302, so it passes.
            if (addr <= 0x037F && addr + data.Length > 0x0300)   // 覆盖任何写入
            {
                CheckStartCommand();
            }
            // Runs for every call, whether or not the start command was found.
            InvalidateVisual();     // 触发 OnRender
        }

        private void CheckStartCommand()
        {
            // The two bytes form a big-endian word, so only bytes 0x5A then 0xA5 trigger parsing.
            byte[] start = AddressController.ReadArray(0x0310, 2);
            if (start.Length < 2) return;
            if ((ushort)((start[0] << 8) | start[1]) == 0x5AA5)      // 魔数
            {
                byte[] cntb = AddressController.ReadArray(0x0311, 1);
                // An empty read gives a block count of 0, so nothing is parsed, but the start word
                // is still cleared.
                byte blockCount = cntb.Length > 0 ? cntb[0] : (byte)0;

                ParseCurveBlocks(blockCount);

                byte[] clr = new byte[2];
                // Clearing the start word means later writes in the window do not parse the same
                // blocks a second time.
                AddressController.WriteArray(0x0310, ref clr);
            }
        }

        /// <summary>
        /// Each block is one channel byte, one count byte, then count big-endian 16-bit samples.
        /// Blocks are read back to back from a fixed 110-byte window, so any data past that window
        /// is ignored.
        /// </summary>
        private void ParseCurveBlocks(byte blockCount)
        {
            // 固定数据区长度
            int fixedLen = 110;
            byte[] fix = AddressController.ReadArray(0x0312, fixedLen);
            // The off + 2 < fix.Length guard stops the loop when fewer than a header plus one byte
            // remain, even if blockCount asks for more.
            for (int off = 0, blk = 0; blk < blockCount && off + 2 < fix.Length; blk++)
            {
                byte ch = fix[off++];
                byte sz = fix[off++];
                // Invalid blocks are skipped by their declared size. With sz 0 nothing is skipped,
                // and the next header follows directly.
                if (ch > 7 || sz == 0)      // 容错
                {
                    off += sz * 2;
                    continue;
                }
                if (ch == Attr.Extends.CHANEL)
                {
                    // The ref locals make the head update below write straight back into
                    // _head[ch].
                    ref ushort[] buf = ref _buf[ch];
                    ref int head = ref _head[ch];
                    for (int i = 0; i < sz && off + 1 < fix.Length; i++)
                    {
                        // High byte first: bytes 0x12 0x34 give 0x1234. The inner guard needs two
                        // bytes left, so a truncated last sample is dropped.
                        ushort v = (ushort)((fix[off++] << 8) | fix[off++]); // 高字节在前
                        // COLOR_NUM：高 4 位颜色索引随数据保存，渲染时再取低 12 位
                        buf[head] = v;
                        // Wraps at 2048, so head 2047 becomes 0. Once _cnt reaches BUF_SZ, each
                        // new sample overwrites the oldest one.
                        head = (head + 1) % BUF_SZ;
                        _cnt[ch] = Math.Min(_cnt[ch] + 1, BUF_SZ);
                    }
                }
                else
                {   // 其余通道丢弃
                    off += sz * 2;
                }
            }
        }

        private void DrawRuntimeCurve(DrawingContext dc, int ch)
        {
            int count = _cnt[ch];
            if (count == 0) return;

            ushort[] buf = _buf[ch];
            // Index of the oldest sample. With head 5 and count 10, tail = (5 - 10 + 2048) % 2048
            // = 2043, and samples run 2043..2047, then 0..4.
            int tail = (_head[ch] - count + BUF_SZ) % BUF_SZ;
            int w = (int)Geometry.Width;
            int h = (int)Geometry.Height;
            double x0 = Geometry.X;
            double y0 = Geometry.Y;
            double x1 = Geometry.Right;
            double y1 = Geometry.Bottom;

            // dx is the horizontal step per sample. MUL_Y is a fixed-point factor in 1/256 units,
            // so MUL_Y 512 gives scaleY 2.0.
            double dx = Attr.Extends.Dis_HOR;           // 间距（像素）
            double scaleY = Attr.Extends.MUL_Y / 256.0;           // 放大系数
            double yc = Attr.Extends.Y_Central;
            double vc = Attr.Extends.VD_Central;
            // ---------- 1. 找 min/max ----------
            ushort vmin = 0xFFFF, vmax = 0;
            for (int k = 0; k < count; k++)
            {
                int idx = (tail + k) % BUF_SZ;
                ushort v = buf[idx];
                // 颜色模式 1：只取低 12 位
                if (Attr.Extends.Color_Mode == 1)
                    v &= 0x0FFF;
                if (v < vmin) vmin = v;
                if (v > vmax) vmax = v;
            }
            // 防止除 0
            if (vmin == vmax) vmax = (ushort)(vmin + 1);

            // ---------- 2. 绘制 ----------
            // 固定色 or 真彩：每点都算颜色
            Pen pen = new Pen(new SolidColorBrush(GetCurveColor()),
                              Attr.Extends.Pixel_Scale + 1); // 粗细 = Pixel_Scale + 1
            // WPF dash lengths are multiples of the pen thickness, so this gives a dash and a gap
            // each four thicknesses long.
            if (Attr.Extends.Line_Mode == 1) // 虚线
                pen.DashStyle = new DashStyle(new double[] { 4, 4 }, 0);

            // Display_Mode 0 draws a connected polyline; any other value draws separate dots.
            if (Attr.Extends.Display_Mode == 0) // 连续折线
            {
                // 用 StreamGeometry 一次 DrawGeometry，速度最快
                StreamGeometry sg = new StreamGeometry();
                using (StreamGeometryContext sc = sg.Open())
                {
                    double x = x0;
                    ushort v0 = buf[tail];
                    if (Attr.Extends.Color_Mode == 1)
                    {
                        v0 &= 0x0FFF;
                        // 真彩：取高 4 位作为索引
                        byte colorIdx = (byte)((buf[tail] >> 12) & 0x0F);
                        pen.Brush = new SolidColorBrush(ReadColorFromTable(colorIdx));
                    }
                    // Y_Central is the screen y at which the value VD_Central lands, and larger
                    // values go up. With yc 200, vc 100, scaleY 2 and v 150: 200 - 100 = 100, then
                    // subtracting Geometry.Y 50 gives 50 in local coordinates.
                    double y = yc - (v0 - vc) * scaleY;

                    // 需要相对 WidthStart/Height
                    x -= Geometry.X;
                    y -= Geometry.Y;
                    sc.BeginFigure(new Point(x, y), isFilled: false, isClosed: false);

                    // Starts at 1 because BeginFigure already placed sample 0.
                    for (int k = 1; k < count; k++)
                    {
                        int idx = (tail + k) % BUF_SZ;
                        ushort v = buf[idx];
                        if (Attr.Extends.Color_Mode == 1)
                        {
                            v &= 0x0FFF;
                            byte colorIdx = (byte)((buf[idx] >> 12) & 0x0F);
                            pen.Brush = new SolidColorBrush(ReadColorFromTable(colorIdx));
                        }
                        x = x0 + k * dx;
                        y = yc - (v - vc) * scaleY;

                        // 需要相对 WidthStart/Height
                        x -= Geometry.X;
                        y -= Geometry.Y;
                        sc.LineTo(new Point(x, y), isStroked: true, isSmoothJoin: false);
                    }
                }
                // A null brush means the geometry is only stroked, never filled.
                dc.DrawGeometry(null, pen, sg);
            }
            else // 离散实心点
            {
                for (int k = 0; k < count; k++)
                {
                    int idx = (tail + k) % BUF_SZ;
                    ushort v = buf[idx];
                    if (Attr.Extends.Color_Mode == 1)
                    {
                        v &= 0x0FFF;
                        byte colorIdx = (byte)((buf[idx] >> 12) & 0x0F);
                        pen.Brush = new SolidColorBrush(ReadColorFromTable(colorIdx));
                    }
                    double x = x0 + k * dx;
                    double y = yc - (v - vc) * scaleY;
                    // 需要相对 WidthStart/Height
                    x -= Geometry.X;
                    y -= Geometry.Y;
                    // The radius equals the pen thickness, Pixel_Scale + 1, so each dot is filled
                    // with the current brush, has no outline, and is 2 * (Pixel_Scale + 1) wide.
                    dc.DrawEllipse(pen.Brush, null, new Point(x, y),
                                   pen.Thickness, pen.Thickness);
                }
            }
        }

        /// 从 Color_Value 起每个颜色占 2 字节
        private Color ReadColorFromTable(byte idx)
        {
            // Entry idx is read from Color_Value + idx * 2. With Color_Value 0x1000 and idx 3, the
            // address is 0x1006. The index is at most 15 because it comes from four bits.
            ushort c = AddressController.ReadUInt16((ushort)(Attr.Extends.Color_Value + (idx * 2)));
            return ConvertRGB565ToColor(c);
        }


        /// <summary>
        /// Draws axes through the widget centre with a 10-pixel margin, arrowheads on the right and
        /// top ends, and one full sine period.
        /// </summary>
        private void DrawPreviewAxesAndCurve(DrawingContext dc)
        {
            int width = (int)Geometry.Width;
            int height = (int)Geometry.Height;
            Pen axisPen = new Pen(Brushes.Black, 1);
            Pen curvePen = new Pen(Brushes.Red, 1);

            double centerX = width / 2.0;
            double centerY = height / 2.0;

            // 主坐标轴
            dc.DrawLine(axisPen, new Point(10, centerY), new Point(width - 10, centerY));
            dc.DrawLine(axisPen, new Point(centerX, 10), new Point(centerX, height - 10));

            // 绘制方向箭头
            DrawArrow(dc, axisPen, new Point(width - 10, centerY), new Point(width, centerY));
            DrawArrow(dc, axisPen, new Point(centerX, 10), new Point(centerX, 0));

            // 示例曲线
            List<Point> points = new List<Point>();
            // For a width below 20 the loop adds no points, and no curve is drawn.
            for (double x = 10; x <= width - 10; x += 1)
            {
                // t runs from 0 to 1 across the inner width. With width 220, x = 60 gives t = 0.25
                // and sin = 1, so the peak sits (height - 20) / 4 above centerY.
                double t = (x - 10) / (width - 20);
                double y = centerY - Math.Sin(t * Math.PI * 2) * (height - 20) / 4;
                points.Add(new Point(x, y));
            }

            if (points.Count == 0)
                return;

            PathGeometry curveGeometry = new PathGeometry();
            PathFigure figure = new PathFigure { StartPoint = points[0] };
            for (int i = 1; i < points.Count; i++)
            {
                figure.Segments.Add(new LineSegment(points[i], isStroked: true));
            }
            curveGeometry.Figures.Add(figure);

            dc.DrawGeometry(null, curvePen, curveGeometry);
        }

        private void DrawArrow(DrawingContext dc, Pen pen, Point from, Point to)
        {
            dc.DrawLine(pen, from, to);
            Vector dir = to - from;
            dir.Normalize();
            Vector norm = new Vector(-dir.Y, dir.X); // 法向量

            // The arrowhead lines end 5 pixels back from the tip along the shaft, 3 pixels to
            // either side of it.
            Point p1 = to - dir * 5 + norm * 3;
            Point p2 = to - dir * 5 - norm * 3;

            dc.DrawLine(pen, to, p1);
            dc.DrawLine(pen, to, p2);
        }

        public override void OnAddressValueChanged(DeviceAddressEventArgs e)
        {
            // 0300-037F 写入监听
            if (e.Address <= 0x037F && e.Address + e.Length > 0x0300)
            {
                // Reads back the whole changed range, not just the part inside the window, before
                // forwarding it.
                byte[] data = AddressController.ReadArray(e.Address, e.Length);
                OnSystemAreaWritten((ushort)e.Address, data);
            }
        }

        // 预览与运行时取色
        private Color GetCurveColor()
        {
            // Mode 0 uses Color_Value as a fixed RGB565 colour. Otherwise red is only the starting
            // brush, which per-sample table colours replace in mode 1.
            if (Attr.Extends.Color_Mode == 0) // 固定色
                return ConvertRGB565ToColor(Attr.Extends.Color_Value);
            else                               // 真彩根据索引取色表
                return Colors.Red;
        }

        private Color ConvertRGB565ToColor(ushort rgb565)
        {
            // Splits the value into 5 bits of red, 6 of green and 5 of blue.
            byte r = (byte)((rgb565 >> 11) & 0x1F);
            byte g = (byte)((rgb565 >> 5) & 0x3F);
            byte b = (byte)(rgb565 & 0x1F);

            // Integer scaling to 0–255: 0xF800 gives r = 31, which becomes 255, and 0x07E0 gives g
            // = 63, which becomes 255.
            r = (byte)(r * 255 / 31);
            g = (byte)(g * 255 / 63);
            b = (byte)(b * 255 / 31);

            return Color.FromRgb(r, g, b);
        }


        public override int DrawBackground(DrawingContext dc)
        {
            // Reports success without drawing anything.
            return 0;
        }

        public override int CalculateAddrLen()
        {
            return 10;
        }

        public override int CalculateCHANEL()
        {
            return Attr.Extends.CHANEL;
        }

        public override int Generate(int pageId, FileBuildTools buildTools)
        {
            DisplayVariableInfo ci = new DisplayVariableInfo();
            ci.PageId = (ushort)pageId;
            ci.Mode = 0x5a;
            ci.Type = (byte)DataType.DynamicCurveWidget;
            ci.SP = Attr.Extends.SP; // 使用在属性中设置的地址填入
            ci.LenDsc = 11;

            // Bit 7 marks dot display and bit 6 marks table colours.
            byte combinedMode = 0x00;
            if (Attr.Extends.Display_Mode == 1)
            {
                combinedMode |= 0x80; // 设置第7位
            }
            if (Attr.Extends.Color_Mode == 1)
            {
                combinedMode |= 0x40; // 设置第6位
            }

            // Line_Mode goes in the high byte and the flags in the low byte. For example,
            // Line_Mode 1 with dot display and fixed colour gives 0x0180.
            ci.VP = (ushort)((Attr.Extends.Line_Mode << 8) | combinedMode);

            // Words at offsets 0–14 hold X, Y, Right, Bottom, Y_Central, VD_Central, Color_Value
            // and MUL_Y.
            ByteArrayHelper.WriteUInt16(ref ci.Description, 0, (ushort)Geometry.X);
            ByteArrayHelper.WriteUInt16(ref ci.Description, 2, (ushort)Geometry.Y);
            ByteArrayHelper.WriteUInt16(ref ci.Description, 4, (ushort)Geometry.Right);
            ByteArrayHelper.WriteUInt16(ref ci.Description, 6, (ushort)Geometry.Bottom);
            ByteArrayHelper.WriteUInt16(ref ci.Description, 8, Attr.Extends.Y_Central);
            ByteArrayHelper.WriteUInt16(ref ci.Description, 10, Attr.Extends.VD_Central);
            ByteArrayHelper.WriteUInt16(ref ci.Description, 12, Attr.Extends.Color_Value);
            ByteArrayHelper.WriteUInt16(ref ci.Description, 14, Attr.Extends.MUL_Y);
            // Single bytes at 16–18 hold the channel, the horizontal step and the thickness
            // setting, each cut to its low byte. Bytes 19–23 are zeroed.
            ByteArrayHelper.WriteByte(ref ci.Description, 16, (byte)Attr.Extends.CHANEL);
            ByteArrayHelper.WriteByte(ref ci.Description, 17, (byte)Attr.Extends.Dis_HOR);
            ByteArrayHelper.WriteByte(ref ci.Description, 18, (byte)Attr.Extends.Pixel_Scale);
            // 预留5个位置
            for (int i = 0; i < 5; i++)
                ByteArrayHelper.WriteByte(ref ci.Description, 19 + i, 0x00);

            buildTools.DisplayVariableBuilder.Add(ci);
            return 0;
        }

    }
}
