using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VeldeZa.Tools;
using DGUSUtility.Tools;
using GalroBex.Attribute;

namespace GalroBex.Widgets
{
    /// <summary>
    /// Touch widget that lets the user drag out a rectangle inside its area and stores the chosen
    /// region at VP as four words: Xs, Ys, Xe, Ye in page coordinates. With Mode_Move 1 the region
    /// border is drawn.
    /// </summary>
    public class DRegionSelectWidget : DWidget
    {
        public static readonly string s_widname = "RegionSelect";

        /// <summary>
        /// Touch code of the region-select function; the touch mode, sensitivity and border switch
        /// travel in TPFun.
        /// </summary>
        private const ushort RegionSelectTPCode = 0xFE0E;

        private DRegionSelectWidgetAttr Attr;
        private bool _pressed;
        private bool _selecting;
        private Point _startPoint;
        /// <summary>
        /// The rectangle being dragged, in widget coordinates; it is shown instead of the VP
        /// region while the button is held.
        /// </summary>
        private Rect _dragRect;

        /// <summary>
        /// Returns null when Initial fails, so callers must check before use.
        /// </summary>
        public static DWidget Create(string type, JObject jsonObject)
        {
            DRegionSelectWidget widget = new DRegionSelectWidget(type, jsonObject);
            if (widget.Initial() != 0)
            {
                return null;
            }
            return widget;
        }

        public DRegionSelectWidget(string type, JObject jsonObj) : base(type, jsonObj)
        {
            Classification = DWidgetClassification.Touch;
        }

        public override int Initial()
        {
            try
            {
                Attr = JsonConvert.DeserializeObject<DRegionSelectWidgetAttr>(JsonObject.ToString());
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
            if (Attr.Extends.Mode_Move == 1)
            {
                Rect region = Rect.Empty;
                if (_selecting)
                {
                    region = _dragRect;
                }
                else if (AddressController != null)
                {
                    region = ReadRegion();
                }
                if (!region.IsEmpty && region.Width > 0 && region.Height > 0)
                {
                    // The 0.5 offset and the 1-pixel shrink keep the 1-pixel line on whole pixels
                    // inside the selected rectangle.
                    Pen borderPen = new Pen(new SolidColorBrush(Colors.Red), 1d);
                    dc.DrawRectangle(null, borderPen, new Rect(region.X + 0.5, region.Y + 0.5, Math.Max(region.Width - 1, 0), Math.Max(region.Height - 1, 0)));
                }
            }
            DrawDefaultMask(dc);
        }

        /// <summary>
        /// Reads the region stored at VP and turns it into widget coordinates; a stored rectangle
        /// with no area gives Rect.Empty.
        /// </summary>
        private Rect ReadRegion()
        {
            int xs = AddressController.ReadWORD(Attr.Extends.VP);
            int ys = AddressController.ReadWORD(Attr.Extends.VP + 1);
            int xe = AddressController.ReadWORD(Attr.Extends.VP + 2);
            int ye = AddressController.ReadWORD(Attr.Extends.VP + 3);
            if (xe <= xs || ye <= ys)
            {
                return Rect.Empty;
            }
            return new Rect(xs - Geometry.X, ys - Geometry.Y, xe - xs, ye - ys);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            _pressed = true;
            _selecting = false;
            _startPoint = e.GetPosition(this);
            // The mouse is captured so the rectangle keeps following the pointer outside the
            // widget; the corners are clamped to the widget anyway.
            CaptureMouse();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_pressed)
            {
                return;
            }

            Point currentPoint = e.GetPosition(this);
            // A selection starts only once the pointer has moved more than Dis_Move pixels from
            // the press point on either axis; smaller moves count as a plain tap.
            if (!_selecting)
            {
                if (Math.Abs(currentPoint.X - _startPoint.X) <= Attr.Extends.Dis_Move && Math.Abs(currentPoint.Y - _startPoint.Y) <= Attr.Extends.Dis_Move)
                {
                    return;
                }
                _selecting = true;
            }
            UpdateDragRect(currentPoint);
            // Mode 0x02 (valid on press) writes the region while dragging; otherwise only the
            // release writes it.
            if (Attr.Extends.Mode == 2)
            {
                WriteRegion();
            }
            InvalidateVisual();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (!_pressed)
            {
                return;
            }
            _pressed = false;
            ReleaseMouseCapture();
            if (_selecting)
            {
                UpdateDragRect(e.GetPosition(this));
                WriteRegion();
                _selecting = false;
            }
            InvalidateVisual();
        }

        /// <summary>
        /// Sets the drag rectangle from the press point to the given point, both clamped to the
        /// widget, whatever the drag direction.
        /// </summary>
        private void UpdateDragRect(Point point)
        {
            double x0 = Math.Clamp(Math.Round(_startPoint.X), 0, Geometry.Width);
            double y0 = Math.Clamp(Math.Round(_startPoint.Y), 0, Geometry.Height);
            double x1 = Math.Clamp(Math.Round(point.X), 0, Geometry.Width);
            double y1 = Math.Clamp(Math.Round(point.Y), 0, Geometry.Height);
            _dragRect = new Rect(new Point(x0, y0), new Point(x1, y1));
        }

        /// <summary>
        /// Writes the drag rectangle to VP..VP+3 as Xs, Ys, Xe, Ye in page coordinates.
        /// </summary>
        private void WriteRegion()
        {
            if (AddressController == null)
            {
                return;
            }
            AddressController.WriteWORD(Attr.Extends.VP, (ushort)(Geometry.X + _dragRect.Left));
            AddressController.WriteWORD(Attr.Extends.VP + 1, (ushort)(Geometry.Y + _dragRect.Top));
            AddressController.WriteWORD(Attr.Extends.VP + 2, (ushort)(Geometry.X + _dragRect.Right));
            AddressController.WriteWORD(Attr.Extends.VP + 3, (ushort)(Geometry.Y + _dragRect.Bottom));
        }

        /// <summary>
        /// A write to any of the four region words redraws the border from VP.
        /// </summary>
        public override void OnAddressValueChanged(DeviceAddressEventArgs eventArgs)
        {
            if (eventArgs.Address >= Attr.Extends.VP && eventArgs.Address < Attr.Extends.VP + CalculateAddrLen())
            {
                InvalidateVisual();
            }
        }

        public override int DrawBackground(DrawingContext dc)
        {
            return 0;
        }

        /// <summary>
        /// The region takes four words: Xs, Ys, Xe, Ye.
        /// </summary>
        public override int CalculateAddrLen()
        {
            return 4;
        }

        /// <summary>
        /// Adds one touch command over the widget area. TPFun layout: byte 0 is 0xFE, bytes 1-2
        /// VP, byte 3 the touch mode, byte 4 the sensitivity, byte 5 the border switch, bytes 6-15
        /// zero.
        /// </summary>
        public override int Generate(int pageId, FileBuildTools buildTools)
        {
            TouchCommand touchCommand = new TouchCommand();
            touchCommand.PageId = (ushort)pageId;
            touchCommand.Xs = (ushort)Geometry.X;
            touchCommand.Ys = (ushort)Geometry.Y;
            touchCommand.Xe = (ushort)Geometry.Right;
            touchCommand.Ye = (ushort)Geometry.Bottom;
            touchCommand.NextPage = 0xFF00;
            touchCommand.PicOn = 0xFF00;
            touchCommand.TPCode = RegionSelectTPCode;
            touchCommand.TPFun = new byte[16];
            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 0, 0xFE);
            ByteArrayHelper.WriteUInt16(ref touchCommand.TPFun, 1, Attr.Extends.VP);
            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 3, (byte)Attr.Extends.Mode);
            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 4, (byte)Attr.Extends.Dis_Move);
            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 5, (byte)Attr.Extends.Mode_Move);
            for (int i = 6; i < touchCommand.TPFun.Length; ++i)
            {
                ByteArrayHelper.WriteByte(ref touchCommand.TPFun, i, 0);
            }
            buildTools.TouchConfigBuilder.Add(touchCommand);
            return 0;
        }
    }
}
