/*
 * Moves a signed 16-bit value at VP by one for each qualifying pointer move and emits a touch
 * record for the build. It draws only the default mask. The value is cached in _currentValue,
 * refreshed when VP changes; each move whose displacement since the previous event exceeds
 * Sensitivity along the slide axis writes the cached value plus or minus one, clamped to the short
 * range. Generate packs the same slide settings into a touch command with a fixed code.
 */
using VeldeZa.Tools;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DGUSUtility.Common;
using DGUSUtility.Tools;

namespace GalroBex.Widgets
{
    public class DSlideAdjustmentWidget : DWidget
    {
        public static readonly string s_widname = "SlideAdjustment";

        /// <summary>
        /// Set by Initial; if deserialization fails, Create discards the widget, so other members
        /// read it without checks.
        /// </summary>
        private GalroBex.Attribute.DSlideAdjustmentWidgetAttr Attr;
        private bool _capture;
        /// <summary>
        /// Cached word from VP read as signed; it stays 0 until a change at VP arrives.
        /// </summary>
        private short _currentValue;
        /// <summary>
        /// Clamp bounds equal the short range, so the later cast back to short never wraps.
        /// </summary>
        private int _minimum = -32768;
        private int _maximum = 32767;
        private Point _lastPoint;

        public static DWidget Create(String type, JObject jsonObject)
        {
            DSlideAdjustmentWidget widget = new DSlideAdjustmentWidget(type, jsonObject);
            return widget.Initial() == 0 ? widget : null;
        }

        public DSlideAdjustmentWidget(string type, JObject jsonObj) : base(type, jsonObj)
        {
            Classification = DWidgetClassification.Touch;
        }

        public override int Initial()
        {
            try
            {
                Attr = JsonConvert.DeserializeObject<Attribute.DSlideAdjustmentWidgetAttr>(JsonObject.ToString());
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
            DrawDefaultMask(dc);
        }

        /// <summary>
        /// Unlike the scroll wheel, this works in every AppMode and still passes the press to the
        /// base class.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            _capture = true;
            _lastPoint = e.GetPosition(this);
            CaptureMouse();
            base.OnMouseLeftButtonDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!_capture) return;

            Point currentPoint = e.GetPosition(this);
            double deltaX = currentPoint.X - _lastPoint.X;
            double deltaY = currentPoint.Y - _lastPoint.Y;
            _lastPoint = currentPoint;

            // Horizontal mode adds 1 moving right and subtracts 1 moving left; vertical mode adds
            // 1 moving up, since screen y grows downward. Each event changes the value by one at
            // most, so a 30-pixel jump with Sensitivity 5 still moves it by 1.
            if (Attr.Extends.Slide_Mode == 0 && Math.Abs(deltaX) > Attr.Extends.Sensitivity)
            {
                int change = deltaX > 0 ? 1 : -1;
                UpdateValue(change);
            }
            else if (Attr.Extends.Slide_Mode == 1 && Math.Abs(deltaY) > Attr.Extends.Sensitivity)
            {
                int change = deltaY > 0 ? -1 : 1;
                UpdateValue(change);
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            // Mouse capture is taken on press, so a release outside the widget still ends dragging.
            _capture = false;
            ReleaseMouseCapture();
        }

        /// <summary>
        /// Clears the flag when capture ends for any reason, not only on release.
        /// </summary>
        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            _capture = false;
            base.OnLostMouseCapture(e);
        }

        /// <summary>
        /// Clamps before writing: 32767 + 1 stays 32767, and -1 is written as the word 0xFFFF.
        /// </summary>
        private void UpdateValue(int change)
        {
            int newValue = Math.Clamp(_currentValue + change, _minimum, _maximum);

            AddressController.WriteWORD((int)Attr.Extends.VP, (ushort)newValue);

            _currentValue = (short)newValue;
        }

        /// <summary>
        /// Only an exact match on VP refreshes the cache.
        /// </summary>
        public override void OnAddressValueChanged(DeviceAddressEventArgs e)
        {
            if (e.Address == Attr.Extends.VP)
            {
                ushort value = AddressController.ReadWORD((int)Attr.Extends.VP);
                _currentValue = (short)value;
            }
        }

        public override int DrawBackground(DrawingContext dc)
        {
            return 0;
        }

        public override int CalculateAddrLen()
        {
            return 2;
        }

        /// <summary>
        /// Same touch layout as the scroll wheel's, but with one fixed TPCode and no Auto_Up
        /// choice.
        /// </summary>
        public override int Generate(int pageId, FileBuildTools buildTools)
        {
            TouchCommand touchConfig = new TouchCommand();
            touchConfig.PageId = (ushort)(Attr.Extends.Use_Voice_ID == 0 ? pageId : (ushort)(Attr.Extends.Voice_ID << 10 | pageId));
            touchConfig.Xs = (int)(Attr.Extends.Use_Keying_KV == 0 ? (ushort)Geometry.X : (ushort)(0xFF00 | (Attr.Extends.Keying_KV - 1)));

            double extStartY = GlobalParameters.GetIntParam(GlobalParamType.ExtStartY, 480);

            touchConfig.Ys = (int)(Attr.Extends.Use_Keying_KV == 0 ? (ushort)Geometry.Y : 0);
            touchConfig.Xe = (int)(Attr.Extends.Use_Keying_KV == 0 ? (ushort)Geometry.Right : (ushort)(0xFF00 | Attr.Extends.Keying_KV));
            touchConfig.Ye = (int)(Attr.Extends.Use_Keying_KV == 0 ? (ushort)Geometry.Bottom : 1);
            touchConfig.NextPage = 0xFF00;
            touchConfig.PicOn = 0xFF00;
            touchConfig.TPCode = (ushort)0xFE02;
            touchConfig.TPFun = new byte[16];
            ByteArrayHelper.WriteByte(ref touchConfig.TPFun, 0, 0xFE);
            ByteArrayHelper.WriteUInt16(ref touchConfig.TPFun, 1, Attr.Extends.VP);
            ByteArrayHelper.WriteByte(ref touchConfig.TPFun, 3, (byte)Attr.Extends.Slide_Mode);
            ByteArrayHelper.WriteByte(ref touchConfig.TPFun, 4, (byte)Attr.Extends.Sensitivity);
            buildTools.TouchConfigBuilder.Add(touchConfig);

            return 0;
        }
    }
}
