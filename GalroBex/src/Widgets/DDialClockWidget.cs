/*
 * Draws an analogue clock from four configured images (dial, hour, minute and second hand) and
 * exports it as a clock display variable for the device build. Initial parses the JSON attributes
 * and loads the images at sizes derived from the widget geometry. OnRender rotates each hand image
 * about a shared pivot using the current local time. A one-second timer, started only in one app
 * mode, keeps the preview moving. Generate writes the pivot, the icon ids and the per-hand pivot
 * offsets into a fixed-offset descriptor and registers the hand images with the icon library
 * builder.
 */
using System;
using System.Windows;
using System.Windows.Media;
using VeldeZa.Tools;
using DGUSIconLibrary;
using DGUSUtility.Common;
using DGUSUtility.Tools;
using GalroBex.Attribute;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Threading;

namespace GalroBex.Widgets
{
    /// <summary>
    /// Clock widget
    /// </summary>
    public class DDialClockWidget : DWidget
    {
        public static readonly String s_widname = "DialClock";

        /// <summary>
        /// Degrees per unit on a 12-hour dial: 30 per hour, 6 per minute and 6 per second.
        /// </summary>
        private const double AnglePerHour   = 360.0 /  12.0; // 360 / 12    = 30.000000
        private const double AnglePerMinute = 360.0 /  60.0; // 360 / 60    =  6.000000
        private const double AnglePerSecond = 360.0 /  60.0; // 360 / 60    =  6.000000

        /// <summary>
        /// attributes
        /// </summary>
        private DDialClockWidgetAttr Attr;

        /// <summary>
        /// The same value is passed to every GetIconAndFilterBackground call, so all four images
        /// load with one background filter setting.
        /// </summary>
        private const Byte Filter = 0x3F;
        /// <summary>
        /// Each icon source holds the configured icon name, the URL resolved for a given pixel
        /// size, and the loaded image; a null ImageData means that part is neither drawn nor
        /// exported.
        /// </summary>
        private DWidgetIconSource IconDial;
        private DWidgetIconSource IconHour;
        private DWidgetIconSource IconMinute;
        private DWidgetIconSource IconSecond;

        // 用于实时更新时间的计时器
        private DispatcherTimer timer;
        /// <summary>
        /// 构造 ClockWidget 对象
        /// </summary>
        /// <param name="type"></param>
        /// <param name="jsonObject"></param>
        public static DWidget Create(String type, JObject jsonObject)
        {
            // Returns null instead of a half-built widget when attribute parsing or image loading
            // throws.
            DDialClockWidget widget = new(type, jsonObject);
            if (widget.Initial() != 0)
            {
                return null;
            }
            return widget;
        }

        /// <summary>
        /// 构造 ClockWidget 对象
        /// </summary>
        /// <param name="type"></param>
        /// <param name="jsonObj"></param>
        public DDialClockWidget(String type, JObject jsonObj)
                : base(type, jsonObj)
        {
            this.Classification = DWidgetClassification.Display;

            // Each tick only invalidates the visual, so the hands move once per second, in
            // whole-second steps.
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds( 1000 );
            timer.Tick += new EventHandler(TimerTick);
        }

        /// <summary>
        /// 初始化 DialClockWidget
        /// </summary>
        public override Int32 Initial()
        {
            // The timer is stopped before re-reading attributes so that, if the app mode no longer
            // matches, a re-initialised widget does not keep ticking.
            timer.Stop();
            try
            {
                // The whole JSON object is parsed again on every call, and any exception here, in
                // base initialisation or in image loading ends in -1.
                this.Attr = JsonConvert.DeserializeObject<DDialClockWidgetAttr>(this.JsonObject.ToString());
                base.Initial(this.Attr.Base, this.Attr.Extends.ND );
                this.InitImage();
                // The timer runs only when the AppMode parameter equals 1; in any other mode the
                // clock repaints only on address changes or other invalidations.
                if (GlobalParameters.GetIntParam(GlobalParamType.AppMode, 0 ) == 1)
                {
                    timer.Start();
                }
                return 0;
            }
            catch (Exception ex)
            {
                return -1;
            }
        }

        /// <summary>
        /// The dial is requested at the full widget size, and each hand at its width and height
        /// fractions of that size; for example, a widget 200 wide with Icon1_Width 0.1 asks for a
        /// 20-pixel-wide hour hand.
        /// </summary>
        private void InitImage()
        {
            this.IconDial   = new DWidgetIconSource() { Icon = this.Attr.Extends.Icon_Dial  , RealUrl = IconLibrary.GetIconUrl(this.Attr.Extends.Icon_Dial  , (Int32)this.Geometry.Width                              , (Int32)this.Geometry.Height                              ) , ImageData = null};
            this.IconDial.ImageData = IconLibrary.GetIconAndFilterBackground(this.IconDial.RealUrl, Filter);

            this.IconHour   = new DWidgetIconSource() { Icon = this.Attr.Extends.Icon_Hour  , RealUrl = IconLibrary.GetIconUrl(this.Attr.Extends.Icon_Hour  , (Int32)(this.Geometry.Width*this.Attr.Extends.Icon1_Width)         , (Int32)(this.Geometry.Height*this.Attr.Extends.Icon1_Height)          ) , ImageData = null};
            this.IconHour.ImageData = IconLibrary.GetIconAndFilterBackground(this.IconHour.RealUrl, Filter);

            this.IconMinute = new DWidgetIconSource() { Icon = this.Attr.Extends.Icon_Minute, RealUrl = IconLibrary.GetIconUrl(this.Attr.Extends.Icon_Minute, (Int32)(this.Geometry.Width*this.Attr.Extends.Icon2_Width)         , (Int32)(this.Geometry.Height*this.Attr.Extends.Icon2_Height)          ) , ImageData = null};
            this.IconMinute.ImageData = IconLibrary.GetIconAndFilterBackground(this.IconMinute.RealUrl, Filter);

            this.IconSecond = new DWidgetIconSource() { Icon = this.Attr.Extends.Icon_Second, RealUrl = IconLibrary.GetIconUrl(this.Attr.Extends.Icon_Second, (Int32)(this.Geometry.Width*this.Attr.Extends.Icon3_Width)         , (Int32)(this.Geometry.Height*this.Attr.Extends.Icon3_Height)          ) , ImageData = null};
            this.IconSecond.ImageData = IconLibrary.GetIconAndFilterBackground(this.IconSecond.RealUrl, Filter);
        }

        /// <summary>
        /// Keeps the loaded images in step with the current geometry: the URL is recomputed and the
        /// image reloaded only when the URL changes, for example after a resize. Parts whose image
        /// was null are skipped and are not retried here.
        /// </summary>
        private void ReinitImage()
        {
            if (this.IconDial.ImageData != null)
            {
                String url = IconLibrary.GetIconUrl(this.IconDial.Icon, (Int32)this.Geometry.Width, (Int32)this.Geometry.Height);
                if (url != this.IconDial.RealUrl)
                {
                    this.IconDial.RealUrl   = url;
                    this.IconDial.ImageData = IconLibrary.GetIconAndFilterBackground(this.IconDial.RealUrl, Filter);
                }
            }

            if (this.IconHour.ImageData != null)
            {
                String url = IconLibrary.GetIconUrl(this.IconHour.Icon, (Int32)(this.Geometry.Width* this.Attr.Extends.Icon1_Width), (Int32)(this.Geometry.Height* this.Attr.Extends.Icon1_Height));
                if (url != this.IconHour.RealUrl)
                {
                    this.IconHour.RealUrl   = url;
                    this.IconHour.ImageData = IconLibrary.GetIconAndFilterBackground(this.IconHour.RealUrl, Filter);
                }
            }

            if (this.IconMinute.ImageData != null)
            {
                String url = IconLibrary.GetIconUrl(this.IconMinute.Icon, (Int32)(this.Geometry.Width* this.Attr.Extends.Icon2_Width), (Int32)(this.Geometry.Height* this.Attr.Extends.Icon2_Height));
                if (url != this.IconMinute.RealUrl)
                {
                    this.IconMinute.RealUrl   = url;
                    this.IconMinute.ImageData = IconLibrary.GetIconAndFilterBackground(this.IconMinute.RealUrl, Filter);
                }
            }

            if (this.IconSecond.ImageData != null)
            {
                String url = IconLibrary.GetIconUrl(this.IconSecond.Icon, (Int32)(this.Geometry.Width* this.Attr.Extends.Icon3_Width), (Int32)(this.Geometry.Height* this.Attr.Extends.Icon3_Height));
                if (url != this.IconSecond.RealUrl)
                {
                    this.IconSecond.RealUrl   = url;
                    this.IconSecond.ImageData = IconLibrary.GetIconAndFilterBackground(this.IconSecond.RealUrl, Filter);
                }
            }
        }

        /// <summary>
        /// Runs on the dispatcher thread, so invalidating the visual directly is allowed.
        /// </summary>
        private void TimerTick(Object? sender, EventArgs e)
        {
            this.InvalidateVisual();
        }

        /// <summary>
        /// ReinitImage runs first so that a geometry change is picked up before anything is drawn
        /// with stale pixel sizes.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            this.ReinitImage();

            // Reading the clock once gives all three hands the same instant.
            var now = DateTime.Now;

            // Hours run from 0 to 23 and the minutes add half a degree each. At 10:30 this gives
            // 300 + 15 = 315 degrees; at 14:30 it gives 435, which rotates the same as 75.
            var hourAngle = now.Hour * AnglePerHour + now.Minute * AnglePerMinute / 12;
            // minuteAngle is the minute hand's angle: 6 per minute plus 6/60 per
            // second. At 10:30 that is 60 + 3 = 63 degrees.
            var minuteAngle = now.Minute * AnglePerMinute + now.Second * AnglePerSecond / 60;
            // secondAngle is the second hand's angle. It moves in whole 6-degree
            // steps.
            var secondAngle = now.Second * AnglePerSecond;

            // The dial is drawn first so that the hands paint over it.
            if (this.IconDial.ImageData != null)
            {
                dc.DrawImage( this.IconDial.ImageData, new Rect(0,0,this.Geometry.Width,this.Geometry.Height));
            }

            // The rotation pivot is a fraction of the widget size in widget-local coordinates,
            // rounded to whole pixels; for example, width 200 with Icon_DialXC 0.5 gives 100.
            var xc = Math.Round(this.Geometry.Width*this.Attr.Extends.Icon_DialXC);
            var yc = Math.Round(this.Geometry.Height*this.Attr.Extends.Icon_DialYC);

            if (this.IconHour.ImageData != null)
            {
                // The hand image is offset so that its own pivot point, a fraction of its pixel
                // size, lands on (xc, yc) before rotation. With xc 100, PixelWidth 20 and
                // Icon_HourXC 0.5, the left edge is at 90.
                dc.PushTransform(new RotateTransform(hourAngle, xc, yc));
                Rect r = new Rect( xc - Math.Round(this.IconHour.ImageData.PixelWidth*this.Attr.Extends.Icon_HourXC), yc - Math.Round(this.IconHour.ImageData.PixelHeight*this.Attr.Extends.Icon_HourYC), this.IconHour.ImageData.PixelWidth, this.IconHour.ImageData.PixelHeight);
                dc.DrawImage(IconHour.ImageData, r);
                // Each PushTransform must be matched by a Pop, or the rotation would also apply to
                // the later hands and to the mask.
                dc.Pop();
            }

            if (this.IconMinute.ImageData != null)
            {
                dc.PushTransform(new RotateTransform(minuteAngle, xc, yc));
                Rect r = new Rect( xc - Math.Round(this.IconMinute.ImageData.PixelWidth*this.Attr.Extends.Icon_MinuteXC), yc - Math.Round(this.IconMinute.ImageData.PixelHeight*this.Attr.Extends.Icon_MinuteYC), this.IconMinute.ImageData.PixelWidth, this.IconMinute.ImageData.PixelHeight);
                dc.DrawImage(IconMinute.ImageData, r);
                dc.Pop();
            }

            if (this.IconSecond.ImageData != null)
            {
                dc.PushTransform(new RotateTransform(secondAngle, xc, yc));
                Rect r = new Rect( xc - Math.Round(this.IconSecond.ImageData.PixelWidth*this.Attr.Extends.Icon_SecondXC), yc - Math.Round(this.IconSecond.ImageData.PixelHeight*this.Attr.Extends.Icon_SecondYC), this.IconSecond.ImageData.PixelWidth, this.IconSecond.ImageData.PixelHeight);
                dc.DrawImage(IconSecond.ImageData, r);
                dc.Pop();
            }

            // The default mask is drawn last so that it sits above the dial and all three hands.
            DrawDefaultMask(dc);
        }

        /// <summary>
        /// Draws only the dial, with no hands, filling the widget rectangle.
        /// </summary>
        public override Int32 DrawBackground(DrawingContext dc)
        {
            if (this.IconDial.ImageData != null)
            {
                dc.DrawImage( this.IconDial.ImageData, new Rect(0,0,this.Geometry.Width,this.Geometry.Height));
            }

            return 0;
        }

        /// <summary>
        /// 计算指针数据列表占用的长度
        /// </summary>
        /// <returns></returns>
        public override Int32 CalculateAddrLen()
        {
            // The widget claims 8 addresses starting at VP; OnAddressValueChanged uses this length
            // to decide whether to repaint.
            return 8;
        }

        public override void OnAddressValueChanged(DeviceAddressEventArgs eventArgs)
        {
            UInt16 curAddr = (UInt16)eventArgs.Address;
            // A write anywhere in [VP, VP+8) triggers a repaint. With VP 0x1000, that means
            // addresses 0x1000 to 0x1007.
            if (this.IsAddressInRange(curAddr, this.Attr.Extends.VP, this.CalculateAddrLen()))
            {
                this.InvalidateVisual();
            }
        }

        private bool IsAddressInRange(UInt16 address, UInt16 startAddress, Int32 length)
        {
            // startAddress + length is evaluated as Int32, so a range near the top of the UInt16
            // space does not wrap around.
            return address >= startAddress && address < startAddress + length;
        }

        public override Int32 Generate(Int32 pageId, FileBuildTools buildTools)
        {
            // The descriptor uses fixed byte offsets: 0 and 2 hold the pivot, 4 to 8 the hour
            // hand, 10 to 14 the minute hand and 16 to 20 the second hand (icon id, then pivot x
            // and y inside the image), 22 the icon file id and 23 a zero byte.
            DisplayVariableInfo variableInfo = new DisplayVariableInfo();
            variableInfo.PageId = (UInt16)pageId;
            variableInfo.Mode   = 0x5A;
            variableInfo.Type   = 12+6; // display clock
            variableInfo.SP     = this.Attr.Extends.SP;
            variableInfo.LenDsc = 13;
            variableInfo.VP     = 1;

            // Unlike OnRender, the exported pivot adds Geometry.X and Y, so it is in page
            // coordinates rather than widget-local ones.
            Double xc = this.Geometry.X + Math.Round(this.Geometry.Width*this.Attr.Extends.Icon_DialXC);
            Double yc = this.Geometry.Y + Math.Round(this.Geometry.Height*this.Attr.Extends.Icon_DialYC);
            ByteArrayHelper.WriteUInt16(ref variableInfo.Description, 0, (UInt16)xc );
            ByteArrayHelper.WriteUInt16(ref variableInfo.Description, 2, (UInt16)yc );

            Int32 iconId;
            Int32 xr;
            Int32 yr;

            // A hand without an image is exported with icon id 0xFFFF and zero offsets.
            iconId = 0xFFFF;
            xr = 0;
            yr = 0;
            if (this.IconHour.ImageData != null)
            {
                // Adding the resolved URL to the icon library builder yields the id that the
                // descriptor stores for this hand.
                iconId = buildTools.IconICLBuilder.AddFile(this.IconHour.RealUrl);
                xr     = (UInt16)(Math.Round(this.IconHour.ImageData.PixelWidth*this.Attr.Extends.Icon_HourXC));
                yr     = (UInt16)(Math.Round(this.IconHour.ImageData.PixelHeight*this.Attr.Extends.Icon_HourYC));
            }

            ByteArrayHelper.WriteUInt16(ref variableInfo.Description, 4, (UInt16)iconId);
            {
                UInt16 iconIdValue = (UInt16)iconId;
                ByteArrayHelper.WriteUInt16(ref variableInfo.Description, 4, iconIdValue);
                // Each icon id is also recorded with its descriptor offset, a 0xFFFF mask and its
                // value, alongside the bytes themselves.
                variableInfo.IconIdRecords.Add( new IconIdRecord( 4, 0xFFFF, iconIdValue) );
            }
            ByteArrayHelper.WriteUInt16(ref variableInfo.Description, 6, (UInt16)xr    );
            ByteArrayHelper.WriteUInt16(ref variableInfo.Description, 8, (UInt16)yr    );

            iconId = 0xFFFF;
            xr = 0;
            yr = 0;
            if (this.IconMinute.ImageData != null)
            {
                iconId = buildTools.IconICLBuilder.AddFile(this.IconMinute.RealUrl);
                xr     = (UInt16)(Math.Round(this.IconMinute.ImageData.PixelWidth*this.Attr.Extends.Icon_MinuteXC));
                yr     = (UInt16)(Math.Round(this.IconMinute.ImageData.PixelHeight*this.Attr.Extends.Icon_MinuteYC));
            }
            {
                UInt16 iconIdValue = (UInt16)iconId;
                ByteArrayHelper.WriteUInt16(ref variableInfo.Description, 10, iconIdValue);
                variableInfo.IconIdRecords.Add( new IconIdRecord( 10, 0xFFFF, iconIdValue) );
            }
            ByteArrayHelper.WriteUInt16(ref variableInfo.Description, 12, (UInt16)xr    );
            ByteArrayHelper.WriteUInt16(ref variableInfo.Description, 14, (UInt16)yr    );

            iconId = 0xFFFF;
            xr = 0;
            yr = 0;
            if (this.IconSecond.ImageData != null)
            {
                iconId = buildTools.IconICLBuilder.AddFile(this.IconSecond.RealUrl);
                xr     = (UInt16)(Math.Round(this.IconSecond.ImageData.PixelWidth*this.Attr.Extends.Icon_SecondXC));
                yr     = (UInt16)(Math.Round(this.IconSecond.ImageData.PixelHeight*this.Attr.Extends.Icon_SecondYC));
            }

            {
                UInt16 iconIdValue = (UInt16)iconId;
                ByteArrayHelper.WriteUInt16(ref variableInfo.Description, 16, iconIdValue);
                variableInfo.IconIdRecords.Add( new IconIdRecord( 16, 0xFFFF, iconIdValue) );
            }
            ByteArrayHelper.WriteUInt16(ref variableInfo.Description, 18, (UInt16)xr    );
            ByteArrayHelper.WriteUInt16(ref variableInfo.Description, 20, (UInt16)yr    );

            // The id of the icon library file that receives the hand images goes into one byte at
            // offset 22, with a matching record using mask 0xFF.
            ByteArrayHelper.WriteByte( ref variableInfo.Description, 22, (Byte)buildTools.IconICLBuilder.FileId );
            variableInfo.FileIdRecords.Add( new FileIdRecord( FileIdType.IconIcl, 22, 0xFF, buildTools.IconICLBuilder.FileId ) );
            ByteArrayHelper.WriteByte( ref variableInfo.Description, 23, (Byte)0x00 );

            // The finished descriptor is handed to the display variable builder; this method
            // returns 0 in every path.
            buildTools.DisplayVariableBuilder.Add(variableInfo);

            return 0;
        }
    }
}
