/*
 * Defines a touch widget that represents a numeric value as a pointer rotated around a dial
 * centre, and that turns presses or drags inside a ring-shaped area into a new value. Initial
 * deserialises the widget's JSON into Attr and loads the dial and pointer images, then mouse
 * handlers map each touch point to an angle, the angle to a value, and write that value to the
 * device address VP. OnRender reads the value back from the address and draws the dial with the
 * pointer rotated to match. When a page is built, Generate writes a display descriptor and a touch
 * command with the same centre, ring radii, angle range and value range.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using VeldeZa.Tools;
using DGUSUtility.Common;
using DGUSUtility.Tools;
using GalroBex.Attribute;
using DGUSIconLibrary;

namespace GalroBex.Widgets
{
    /// <summary>
    /// Touch-classified widget. Angles in the attributes are read as half-degree units and divided
    /// by two wherever they are turned into degrees.
    /// </summary>
    public class DArcSlideBarWidget : DWidget
    {
        public static readonly string s_widname = "ArcSlideBar";
        /// <summary>
        /// Filled by Initial from the widget's JSON; almost every other method reads it, so none of
        /// them may run before Initial has succeeded.
        /// </summary>
        private DArcSlideBarWidgetAttr Attr;

        /// <summary>
        /// Dial image scaled to the full widget size, and pointer image scaled by the Icon_Width
        /// and Icon_Height fractions; both are created in InitImage and reloaded by ReinitImage
        /// when the size changes.
        /// </summary>
        private DWidgetIconSource DialIcon;
        private DWidgetIconSource PointIcon;

        /// <summary>
        /// True from left-button press until release, so mouse moves update the value only during a
        /// drag.
        /// </summary>
        public bool Capture { get; private set; } = false;




        /// <summary>
        /// Factory that returns null instead of a half-built widget when Initial reports a non-zero
        /// result.
        /// </summary>
        public static DWidget Create(string type, JObject jsonObject)
        {
            DArcSlideBarWidget widget = new DArcSlideBarWidget(type, jsonObject);
            if (widget.Initial() != 0)
            {
                return null;
            }
            return widget;
        }

        public DArcSlideBarWidget(string type, JObject jsonObj) : base(type, jsonObj)
        {
            Classification = DWidgetClassification.Touch;
        }

        /// <summary>
        /// Current value in the widget's value range; starts as PIcon_V and is read back from the
        /// VP address on each render.
        /// </summary>
        public int Value { get; private set; }

        /// <summary>
        /// Points outside the ring or outside the angle range are ignored, so dragging off the arc
        /// leaves the last value in place.
        /// </summary>
        void SetValueFromPoint(Point point)
        {
            bool inTouchArea;
            int curValue;
            CheckPointValue(point, out inTouchArea, out curValue);

            if (false == inTouchArea)
            {
                return;
            }

            Value = curValue;
            SetAddressValue();
            InvalidateVisual();
        }

        /// <summary>
        /// With no address controller the value stays local to this object and the next render
        /// keeps it.
        /// </summary>
        void SetAddressValue()
        {
            if (null != AddressController)
            {
                AddressController.WriteWORD((int)Attr.Extends.VP, (UInt16)Value);
            }
        }

        /// <summary>
        /// Overwrites Value with the word stored at VP, which is how a value written by the device
        /// or by SetAddressValue reaches the display.
        /// </summary>
        void GetAddressValue()
        {
            if (null != AddressController)
            {
                Value = AddressController.ReadWORD((int)Attr.Extends.VP);
            }
        }
        /// <summary>
        /// Takes focus, sets the value at the press point, then captures the mouse so later move
        /// and release events still arrive when the pointer leaves the widget.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Focus();
            SetValueFromPoint(e.GetPosition(this));
            Capture = true;
            CaptureMouse();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (Capture)
            {
                SetValueFromPoint(e.GetPosition(this));
            }
        }


        /// <summary>
        /// Releases the capture before applying the release point, so the final position becomes
        /// the value as the drag ends.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            if (Capture)
            {
                Capture = false;
                ReleaseMouseCapture();
                SetValueFromPoint(e.GetPosition(this));
            }
        }

        /// <summary>
        /// Returns 0 on success and -1 if deserialising, base initialisation or image loading
        /// throws for any reason.
        /// </summary>
        public override int Initial()
        {
            try
            {
                Attr = JsonConvert.DeserializeObject<DArcSlideBarWidgetAttr>(JsonObject.ToString());

                // Base initialisation has to come before InitImage, which reads Geometry for the
                // image sizes.
                Initial(Attr.Base, Attr.Extends.ND);

                InitImage();

                Value = Attr.Extends.PIcon_V;

                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Each image URL is built for the pixel size it will be drawn at, and the loaded image has
        /// its background filtered using Filter_Set.
        /// </summary>
        void InitImage()
        {
            DialIcon = new DWidgetIconSource()
            {
                Icon = Attr.Extends.Icon_Dial,
                RealUrl = IconLibrary.GetIconUrl(Attr.Extends.Icon_Dial, (int)Geometry.Width, (int)Geometry.Height),
                ImageData = null
            };
            DialIcon.ImageData = IconLibrary.GetIconAndFilterBackground(DialIcon.RealUrl, (byte)Attr.Extends.Filter_Set);

            // The pointer size is the widget size times fractional factors; for a 200x200 widget
            // with Icon_Width 0.1 and Icon_Height 0.5 the pointer is requested at 20x100.
            PointIcon = new DWidgetIconSource()
            {
                Icon = Attr.Extends.P_Icon,
                RealUrl = IconLibrary.GetIconUrl(Attr.Extends.P_Icon, 
                (int)(Geometry.Width*Attr.Extends.Icon_Width), (int)(Geometry.Height * Attr.Extends.Icon_Height) ),
                ImageData = null
            };
            PointIcon.ImageData = IconLibrary.GetIconAndFilterBackground(PointIcon.RealUrl, (byte)Attr.Extends.Filter_Set);

        }

        /// <summary>
        /// Called on every render. An image is reloaded only if it loaded before and the URL for
        /// the current size differs, so a resize reloads it while an unchanged size costs only a
        /// URL lookup; an image that came back null is not retried here.
        /// </summary>
        void ReinitImage()
        {
            if (null != DialIcon.ImageData)
            {
                string url = IconLibrary.GetIconUrl(DialIcon.Icon, (int)Geometry.Width, (int)Geometry.Height);

                if (url != DialIcon.RealUrl)
                {
                    DialIcon.RealUrl = url;
                    DialIcon.ImageData = IconLibrary.GetIconAndFilterBackground(DialIcon.RealUrl, (byte)Attr.Extends.Filter_Set);
                }
            }

            if (null != PointIcon.ImageData)
            {
                string url = IconLibrary.GetIconUrl(PointIcon.Icon, (int)( Geometry.Width * Attr.Extends.Icon_Width ), (int)( Geometry.Height * Attr.Extends.Icon_Height ));

                if (url != PointIcon.RealUrl)
                {
                    PointIcon.RealUrl = url;
                    PointIcon.ImageData = IconLibrary.GetIconAndFilterBackground(PointIcon.RealUrl, (byte)Attr.Extends.Filter_Set);
                }
            }
        }
        /// <summary>
        /// Gives the distance and angle of a point from the dial centre, with 0 degrees straight up
        /// and the angle growing clockwise over [0, 360).
        /// </summary>
        void CalculateAngleAndRadius(Point point, out double angle, out double radius)
        {
            // The centre is a fraction of the widget size, rounded to whole pixels; the same
            // formula is used for rendering, the touch area and the generated output so they
            // agree.
            double XC = Math.Round(Geometry.Width * Attr.Extends.Icon_DialXC);
            double YC = Math.Round(Geometry.Height * Attr.Extends.Icon_DialYC);

            double offsetX = point.X - XC;
            double offsetY = point.Y - YC;

            // Atan2 on screen coordinates, where Y grows downward, gives 0 degrees to the right
            // and grows clockwise.
            radius = Math.Sqrt(Math.Pow(point.X - XC, 2) + Math.Pow(point.Y - YC, 2));
            angle = Math.Atan2(offsetY, offsetX) * 180 / Math.PI;

            if (angle < 0)
            {
                angle += 360;
            }
            // Adding 90 moves zero to the top: a point straight above the centre gives Atan2 -90,
            // which becomes 270 and then 360, wrapped to 0; a point to the right gives 0 and
            // becomes 90.
            angle += 90;
            if (angle >= 360)
            {
                angle -= 360;
            }
        }

        /// <summary>
        /// Turns a point into a value by linear interpolation over the arc from AL_Begain to
        /// AL_End, and reports whether the point hit the touch ring at all.
        /// </summary>
        void CheckPointValue(Point point, out bool inTouchArea, out int curValue)
        {
            inTouchArea = false;
            curValue = 0;

            double angle;
            double radius;
            CalculateAngleAndRadius(point, out angle, out radius);
            
            // When the end angle is below the start the arc crosses 0 degrees, so the end is moved
            // up by 360 to keep the range increasing; AL_Begain 540 and AL_End 180 become 270 to
            // 450 degrees.
            double AL_Begin_360 = Attr.Extends.AL_Begain / 2.0;
            double AL_End_360 = Attr.Extends.AL_End / 2.0;
            if (AL_End_360 < AL_Begin_360)
            {
                AL_End_360 += 360;
            }

            // The radius is checked first, so a point inside R0 or beyond R1 never gets a value
            // even at a matching angle.
            if (radius < Attr.Extends.R0 || radius > Attr.Extends.R1)
            {
                return;
            }

            // Example with the arc 270 to 450 and values 0 to 100: a touch at 315 degrees gives
            // Per 25 and a value of 25.
            if (( angle >= AL_Begin_360) && (angle <= AL_End_360))
            {
                inTouchArea = true;
                var Per = (angle - AL_Begin_360) * 100 / (AL_End_360 - AL_Begin_360);
                curValue = (int)Math.Round((Attr.Extends.V_Begain + (Attr.Extends.V_End - Attr.Extends.V_Begain) * Per / 100));
            }
            else if ((angle+360 >= AL_Begin_360) && (angle+360 <= AL_End_360))
            {
                // This branch covers arcs that wrap past 360: a touch straight up has angle 0,
                // tested as 360, which gives Per 50 and a value of 50 for the range above.
                inTouchArea = true;
                var Per = (angle + 360 - AL_Begin_360) * 100 / (AL_End_360 - AL_Begin_360);
                curValue = (int)Math.Round((Attr.Extends.V_Begain + (Attr.Extends.V_End - Attr.Extends.V_Begain) * Per / 100));
            }
        }
        /// <summary>
        /// The address length is 1, so only a change at exactly VP triggers a redraw; the new value
        /// itself is read inside OnRender.
        /// </summary>
        public override void OnAddressValueChanged(DeviceAddressEventArgs eventArgs)
        {
            UInt16 address = (UInt16)eventArgs.Address;
            if (IsAddressInRange(address, Attr.Extends.VP, CalculateAddrLen()))
            {
                InvalidateVisual();
                return;
            }
        }

        /// <summary>
        /// Half-open range: start is included, start plus length is excluded.
        /// </summary>
        bool IsAddressInRange(UInt16 address, ushort startAddress, int length)
        {
            return (address >= startAddress) && (address < startAddress+length);
        }
        /// <summary>
        /// Refreshes the images and the value on every pass, so the drawing always follows the
        /// current size and address contents.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            ReinitImage();
            GetAddressValue();
            if(null != DialIcon.ImageData)
            {
                dc.DrawImage(DialIcon.ImageData, new Rect(0, 0, Geometry.Width, Geometry.Height));
            }

            double AL_Begin_360 = Attr.Extends.AL_Begain / 2.0;
            double AL_End_360 = Attr.Extends.AL_End / 2.0;
            if (AL_End_360 < AL_Begin_360)
            {
                AL_End_360 += 360;
            }

            // Equal start and end values would divide by zero below, so the pointer is not drawn
            // in that case.
            if(Attr.Extends.V_Begain != Attr.Extends.V_End)
            {
                double Begain = Attr.Extends.V_Begain;
                double End = Attr.Extends.V_End;
                // The percentage is truncated to an integer, so the pointer moves in whole-percent
                // steps; a value outside the value range gives a Per outside 0 to 100 and no
                // pointer is drawn.
                int Per = (int)((Value - Begain) * 100 / (End - Begain));

                if ( (Per >=0 )&& (Per <= 100))
                {

                    // Example: Per 25 on the arc 270 to 450 gives a rotation of 315 degrees.
                    double PointRotation = AL_Begin_360 + (AL_End_360 - AL_Begin_360) * Per / 100;
                    if (null != PointIcon.ImageData)
                    {
                        double XC = Math.Round(Geometry.Width * Attr.Extends.Icon_DialXC);
                        double YC = Math.Round(Geometry.Height * Attr.Extends.Icon_DialYC);

                        // Rotating around the dial centre and then drawing the pointer unrotated
                        // lets the transform swing it onto the arc; Pop removes the rotation so
                        // later drawing is not affected.
                        dc.PushTransform(new RotateTransform(PointRotation , XC, YC));

                        // PIcon_XC and PIcon_YC are fractions of the pointer image that mark its
                        // pivot, and that pivot is placed on the dial centre.
                        Rect PointRect = new Rect(XC - Math.Round(PointIcon.ImageData.PixelWidth * Attr.Extends.PIcon_XC),
                                                 YC - Math.Round(PointIcon.ImageData.PixelHeight * Attr.Extends.PIcon_YC),
                                                 PointIcon.ImageData.PixelWidth, 
                                                 PointIcon.ImageData.PixelHeight);
                        dc.DrawImage(PointIcon.ImageData, PointRect);
                        dc.Pop();
                    }
                }
            }

            // The touch-area outline is drawn when the ShowTouchArea parameter is 0, which is also
            // its default.
            if (0 == GlobalParameters.GetIntParam(GlobalParamType.ShowTouchArea, 0))
            {
                DrawTouchArea(dc);
            }
            DrawDefaultMask(dc);
        }

        /// <summary>
        /// Outlines the ring used by CheckPointValue: the outer radius R1 in red and the inner
        /// radius R0 in blue, both around the dial centre.
        /// </summary>
        void DrawTouchArea(DrawingContext dc)
        {
            double XC = Math.Round(Geometry.Width * Attr.Extends.Icon_DialXC);
            double YC = Math.Round(Geometry.Height * Attr.Extends.Icon_DialYC);

            Pen AreaPen = new Pen(Brushes.Red, 1);
            Pen borderPen = new Pen(Brushes.Blue, 1);
            Pen textPen = new Pen(Brushes.Green, 1);

            dc.DrawEllipse(null, AreaPen, new Point(XC, YC), Attr.Extends.R1, Attr.Extends.R1);
            dc.DrawEllipse(null, borderPen, new Point(XC, YC), Attr.Extends.R0, Attr.Extends.R0);
            dc.DrawText(null, new Point(XC - 80, YC - Attr.Extends.R1 - 20));
        }

        /// <summary>
        /// The dial goes into the page background only in Display_Mode 0; in mode 1 it is part of
        /// every pre-rendered frame.
        /// </summary>
        public override int DrawBackground(DrawingContext dc)
        {
            if(Attr.Extends.Display_Mode == 0)
            {
                if(null != DialIcon.ImageData){
                    dc.DrawImage(DialIcon.ImageData, new Rect(0, 0, Geometry.Width, Geometry.Height));
                }
            }
            return 0;
        }

        /// <summary>
        /// The widget uses one word, at VP.
        /// </summary>
        public override int CalculateAddrLen()
        {
            return 1;
        }

        /// <summary>
        /// Display_Mode 0 emits an angle-display descriptor and mode 1 a series of pre-rendered
        /// frames; any other mode emits no display part, but the touch command is always added.
        /// </summary>
        public override int Generate(int pageId, FileBuildTools buildTools)
        {
            if (0 == Attr.Extends.Display_Mode)
            {
                GenerateIconRotationByDefault(pageId, buildTools);
            }
            else if (1 == Attr.Extends.Display_Mode)
            {
                GenerateIconRotationByIconMode(pageId, buildTools);
            }

            GenerateRotationAdjustment(pageId, buildTools);

            return 0;
        }


        /// <summary>
        /// Builds a 12-word descriptor for the pointer-rotation display; offsets below are in bytes
        /// within Description.
        /// </summary>
        private void GenerateIconRotationByDefault(int pageId, FileBuildTools buildTools)
        {
            DisplayVariableInfo displayVariable = new DisplayVariableInfo();
            displayVariable.PageId = (UInt16)pageId;
            displayVariable.Mode = 0x5A;
            displayVariable.Type = 0x05;        // 角度显示方式
            displayVariable.SP = Attr.Extends.SP;
            displayVariable.LenDsc = 12;
            displayVariable.VP = Attr.Extends.VP;

            // 0xFFFF is written when there is no pointer image to add to the icon library.
            int iclIconId = 0xFFFF;
            if (null != PointIcon.ImageData)
            {
                iclIconId = buildTools.IconICLBuilder.AddFile(PointIcon.RealUrl);
            }
            UInt16 iconId = (UInt16)iclIconId;

            ByteArrayHelper.WriteUInt16(ref displayVariable.Description, 0, iconId);
            // Records where the icon id sits in the descriptor and its mask next to the id itself.
            displayVariable.IconIdRecords.Add(new IconIdRecord(offset: 0, mask: 0xFFFF, originalId: iconId));

            // The pivot offset inside the pointer image, the same one OnRender uses.
            UInt16 iconX = 0;
            UInt16 iconY = 0;
            if (null != PointIcon.ImageData)
            {
                iconX = (UInt16)Math.Round(PointIcon.ImageData.PixelWidth * Attr.Extends.PIcon_XC);
                iconY = (UInt16)Math.Round(PointIcon.ImageData.PixelHeight * Attr.Extends.PIcon_YC);
            }

            ByteArrayHelper.WriteUInt16(ref displayVariable.Description, 2, iconX);
            ByteArrayHelper.WriteUInt16(ref displayVariable.Description, 4, iconY);

            // Unlike OnRender, the centre here is in page coordinates, so the widget's X and Y are
            // added.
            double XC = Geometry.X + Math.Round(Geometry.Width * Attr.Extends.Icon_DialXC);
            double YC = Geometry.Y + Math.Round(Geometry.Height * Attr.Extends.Icon_DialYC);
            ByteArrayHelper.WriteUInt16(ref displayVariable.Description, 6, (UInt16)XC);
            ByteArrayHelper.WriteUInt16(ref displayVariable.Description, 8, (UInt16)YC);

            ByteArrayHelper.WriteUInt16(ref displayVariable.Description, 10, (UInt16)Attr.Extends.V_Begain);
            ByteArrayHelper.WriteUInt16(ref displayVariable.Description, 12, (UInt16)Attr.Extends.V_End);

            // The angles are written raw, in half-degree units, not divided by two as in the
            // preview.
            ByteArrayHelper.WriteUInt16(ref displayVariable.Description, 14, (UInt16)Attr.Extends.AL_Begain);
            ByteArrayHelper.WriteUInt16(ref displayVariable.Description, 16, (UInt16)Attr.Extends.AL_End);
            ByteArrayHelper.WriteByte(ref displayVariable.Description, 18, (byte)Attr.Extends.VP_Mode);

            ByteArrayHelper.WriteByte(ref displayVariable.Description, 19, (byte)buildTools.IconICLBuilder.FileId);
            displayVariable.FileIdRecords.Add(new FileIdRecord(FileIdType.ICL, 19, 0xFF, buildTools.IconICLBuilder.FileId));

            // Byte 20 is 1 only when Filter_Set is 0, and the filter level in byte 21 is capped at
            // 0x3F to fit the field.
            ByteArrayHelper.WriteByte(ref displayVariable.Description, 20, (byte)((Attr.Extends.Filter_Set == 0) ? 1 : 0));
            int filterSet = Attr.Extends.Filter_Set;
            if (filterSet > 0x3F) { filterSet = 0x3F; }
            ByteArrayHelper.WriteByte(ref displayVariable.Description, 21, (byte)filterSet);

            buildTools.DisplayVariableBuilder.Add(displayVariable);

            // The start value PIcon_V is written to VP as the address's initial contents, matching
            // the value Initial sets for the preview.
            buildTools.VariableInitBuilder.WriteWORD((int)Attr.Extends.VP, (UInt16)Attr.Extends.PIcon_V);
        }

        /// <summary>
        /// Builds an icon-animation descriptor: one image per angle step, shown by the value
        /// between V_Begain and V_End.
        /// </summary>
        private int GenerateIconRotationByIconMode(int pageId, FileBuildTools buildTools)
        {
            List<byte[]> imageDatas = GenerateIcons(buildTools.BackgroundImage);

            // The file id is read before the frames are added and then written into the
            // descriptor.
            int fileId = buildTools.IconICLBuilder.FileId;

            int beginIconId;
            // The frames are stored as a consecutive group, so frame n has id beginIconId plus n.
            buildTools.IconICLBuilder.AddGroupFile(imageDatas, out beginIconId);


            DisplayVariableInfo displayVariable = new DisplayVariableInfo();
            displayVariable.PageId = (UInt16)pageId;
            displayVariable.Mode = 0x5A;
            displayVariable.Type = 0x00;     // Icon动画显示方式
            displayVariable.SP = Attr.Extends.SP;
            displayVariable.LenDsc = 10;
            displayVariable.VP = Attr.Extends.VP;

            ByteArrayHelper.WriteUInt16(ref displayVariable.Description, 0, (UInt16)Geometry.X);
            ByteArrayHelper.WriteUInt16(ref displayVariable.Description, 2, (UInt16)Geometry.Y);
            ByteArrayHelper.WriteUInt16(ref displayVariable.Description, 4, (UInt16)(Attr.Extends.V_Begain));
            ByteArrayHelper.WriteUInt16(ref displayVariable.Description, 6, (UInt16)(Attr.Extends.V_End));

            UInt16 iconBeginId = (UInt16)beginIconId;
            ByteArrayHelper.WriteUInt16(ref displayVariable.Description, 8, iconBeginId);
            displayVariable.IconIdRecords.Add(new IconIdRecord(offset: 8, mask: 0xFFFF, originalId: iconBeginId));

            // Example: 37 frames starting at id 100 give an end id of 136.
            UInt16 iconEndId = (UInt16)(beginIconId + imageDatas.Count - 1);
            ByteArrayHelper.WriteUInt16(ref displayVariable.Description, 10, iconEndId);
            displayVariable.IconIdRecords.Add(new IconIdRecord(offset: 10, mask: 0xFFFF, originalId: iconEndId));

            ByteArrayHelper.WriteByte(ref displayVariable.Description, 12, (byte)fileId);
            displayVariable.FileIdRecords.Add(new FileIdRecord(FileIdType.ICL, 12, 0xFF, fileId));

            // Bytes 13 to 17 follow the same filter rule as the angle mode: a flag that is 1 only
            // when Filter_Set is 0, three zero bytes, then the level capped at 0x3F.
            ByteArrayHelper.WriteByte(ref displayVariable.Description, 13, (byte)((Attr.Extends.Filter_Set == 0) ? 1 : 0));

            ByteArrayHelper.WriteByte(ref displayVariable.Description, 14, (byte)0);
            ByteArrayHelper.WriteByte(ref displayVariable.Description, 15, (byte)0);
            ByteArrayHelper.WriteByte(ref displayVariable.Description, 16, (byte)0);
            int filterSet = Attr.Extends.Filter_Set;
            if (filterSet > 0x3F) { filterSet = 0x3F; }
            ByteArrayHelper.WriteByte(ref displayVariable.Description, 17, (byte)filterSet);

            buildTools.DisplayVariableBuilder.Add(displayVariable);

            buildTools.VariableInitBuilder.WriteWORD((int)Attr.Extends.VP, (UInt16)Attr.Extends.PIcon_V);
            return 0;
        }

        /// <summary>
        /// Each frame holds the widget's part of the page background, the dial, and the pointer
        /// rotated to one angle step, rendered like OnRender does, then JPEG-encoded.
        /// </summary>
        private List<byte[]> GenerateIcons(BitmapSource BackgroundImage)
        {
            List<byte[]> Images = new List<byte[]>();

            // Cropping to the widget's rectangle gives each frame its own part of the page, so the
            // frames can replace that area whole.
            CroppedBitmap croppedBitmap = new CroppedBitmap(BackgroundImage, new Int32Rect((int)Geometry.X, (int)Geometry.Y, (int)Geometry.Width, (int)Geometry.Height));

            double AL_Begin_360 = Attr.Extends.AL_Begain / 2.0;
            double AL_End_360 = Attr.Extends.AL_End / 2.0;
            if (AL_End_360 < AL_Begin_360)
            {
                AL_End_360 += 360;
            }

            // The step comes from AL_DIS in half-degree units, with at least 0.5 degrees so the
            // loop always moves forward, including when AL_DIS is 0.
            double AL_DIS = Attr.Extends.AL_DIS / 2.0;
            if (AL_DIS < 0.5)
            {
                AL_DIS = 0.5;
            }

            // The small tolerance keeps the last angle in spite of rounding as the step is added
            // up; the arc 270 to 450 at a 5-degree step gives 37 frames, the last one at 450.
            for (double a = AL_Begin_360; a < AL_End_360 + 0.000001; a += AL_DIS)
            {
                DrawingVisual drawingVisual = new DrawingVisual();
                using (DrawingContext dc = drawingVisual.RenderOpen())
                {
                    dc.DrawImage(croppedBitmap, new Rect(0, 0, (int)Geometry.Width, (int)Geometry.Height));

                    if (null != DialIcon.ImageData)
                    {
                        dc.DrawImage(DialIcon.ImageData, new Rect(0, 0, (int)Geometry.Width, (int)Geometry.Height));
                    }	

                    if (null != PointIcon.ImageData)
                    {
                        double XC = Math.Round(Geometry.Width * Attr.Extends.Icon_DialXC);
                        double YC = Math.Round(Geometry.Height * Attr.Extends.Icon_DialYC);

                        dc.PushTransform(new RotateTransform(a, XC, YC));

                        Rect PointRect = new Rect(XC - Math.Round(PointIcon.ImageData.PixelWidth * Attr.Extends.PIcon_XC),
                                                 YC - Math.Round(PointIcon.ImageData.PixelHeight * Attr.Extends.PIcon_YC),
                                                 PointIcon.ImageData.PixelWidth,
                                                 PointIcon.ImageData.PixelHeight);
                        dc.DrawImage(PointIcon.ImageData, PointRect);
                        dc.Pop();
                    }
                }

                // Rendered at 96 DPI so one device-independent unit maps to one pixel and the
                // frame matches the widget size.
                RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap((int)Geometry.Width, (int)Geometry.Height, 96, 96, PixelFormats.Pbgra32);
                renderTargetBitmap.Render(drawingVisual);

                // JPEG quality comes from the global parameters, with 75 when it is not set.
                var jpegQuality = GlobalParameters.GetIntParam(GlobalParamType.JpegDefaultQuality, 75);
                var imageData = JpegHelper.ConvertToJpeg444(renderTargetBitmap, jpegQuality);
                Images.Add(imageData);
            }

            return Images;
        }

        /// <summary>
        /// Adds the touch command the device uses to turn a touch into a value, carrying the same
        /// centre, radii, angles and values as the preview.
        /// </summary>
        private void GenerateRotationAdjustment(int pageId, FileBuildTools buildTools)
        {
            TouchCommand touchCommand = new TouchCommand();

            // With a voice enabled, its id is shifted into the bits above bit 10 and combined with
            // the page id.
            touchCommand.PageId = (ushort)( (Attr.Extends.Use_Voice_ID == 0) ? pageId : (Attr.Extends.Voice_ID<<10)|pageId);

            // With keying enabled the rectangle is replaced by codes built from Keying_KV: Xs
            // holds 0xFF00 with KV minus 1, Xe holds 0xFF00 with KV, and Ys and Ye become 0 and 1.
            touchCommand.Xs = (int)((Attr.Extends.Use_Keying_KV == 0) ? (ushort)Geometry.X : (ushort)(0xFF00 | (Attr.Extends.Keying_KV - 1)));
            touchCommand.Ys = (int)((Attr.Extends.Use_Keying_KV == 0) ? (ushort)Geometry.Y : 0x0000);
            touchCommand.Xe = (int)((Attr.Extends.Use_Keying_KV == 0) ? (ushort)Geometry.Right : (ushort)(0xFF00 | Attr.Extends.Keying_KV));
            touchCommand.Ye = (int)((Attr.Extends.Use_Keying_KV == 0) ? (ushort)Geometry.Bottom : 0x0001);

            touchCommand.NextPage = 0xFF00;
            touchCommand.PicOn = 0xFF00;
            touchCommand.TPCode = 0xFE09;
            // Fixed 32-byte buffer; the writes below fill bytes 0 to 20 and leave the rest zero.
            touchCommand.TPFun = new byte[32];

            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 0, 0xFE);
            ByteArrayHelper.WriteUInt16(ref touchCommand.TPFun, 1, Attr.Extends.VP);
            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 3, (byte)Attr.Extends.VP_Mode);

            // The centre in page coordinates, computed the same way as in the angle-display
            // descriptor.
            double XC = Geometry.X + Math.Round(Geometry.Width * Attr.Extends.Icon_DialXC);
            double YC = Geometry.Y + Math.Round(Geometry.Height * Attr.Extends.Icon_DialYC);
            ByteArrayHelper.WriteUInt16(ref touchCommand.TPFun, 4, (UInt16)XC);
            ByteArrayHelper.WriteUInt16(ref touchCommand.TPFun, 6, (UInt16)YC);
            ByteArrayHelper.WriteUInt16(ref touchCommand.TPFun, 8, (UInt16)Attr.Extends.R0);
            ByteArrayHelper.WriteUInt16(ref touchCommand.TPFun, 10, (UInt16)Attr.Extends.R1);
            // The start angle and value go at bytes 12 and 14, and the end angle and value after
            // the second 0xFE byte at 17 and 19, all raw as in the descriptors.
            ByteArrayHelper.WriteUInt16(ref touchCommand.TPFun, 12, (UInt16)Attr.Extends.AL_Begain);
            ByteArrayHelper.WriteUInt16(ref touchCommand.TPFun, 14, (UInt16)Attr.Extends.V_Begain);
            ByteArrayHelper.WriteByte(ref touchCommand.TPFun, 16, 0xFE);
            ByteArrayHelper.WriteUInt16(ref touchCommand.TPFun, 17, (UInt16)Attr.Extends.AL_End);
            ByteArrayHelper.WriteUInt16(ref touchCommand.TPFun, 19, (UInt16)Attr.Extends.V_End);

            buildTools.TouchConfigBuilder.Add(touchCommand);

        }
    }
}
