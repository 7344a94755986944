/*
 * Shows a value as a needle turning over a dial image, and turns that setup into a
 * display-variable descriptor for the device. Initial deserializes the attributes and loads the
 * dial and pointer icons into DialIcon and PointIcon, which OnRender, DrawBackground and Generate
 * all read, so Initial must succeed first. On screen, the word at VP (or PIcon_V when there is no
 * address controller) is mapped linearly from the V_Begain to V_End range onto an angle between
 * AL_Begain and AL_End, both halved for drawing. Generate emits either a rotating-pointer
 * descriptor or a range of pre-rendered JPEG frames, depending on Display_Mode.
 */
using GalroBex.Attribute;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GalroBex.Widgets
{
    using DGUSUtility.Tools;
    using DGUSUtility.Common;
    using VeldeZa.Tools;
    using DGUSIconLibrary;

    public class DDashboardWidget : DWidget
    {
        DDashboardWidgetAttr Attr;
        public static readonly string s_widname = "Dashboard";

        DWidgetIconSource DialIcon;
        DWidgetIconSource PointIcon;
        /// <summary>
        /// Returns null when Initial fails, so callers must check for null.
        /// </summary>
        public static DWidget Create(string type, JObject jsonObject)
        {
            DDashboardWidget Wid = new DDashboardWidget(type, jsonObject);

            if (Wid.Initial() != 0)
            {
                return null;
            }

            return Wid;
        }

        public DDashboardWidget(string type, JObject jsonObj) : base(type, jsonObj)
        {
            Classification = DWidgetClassification.Display;
        }

        public override int Initial()
        {
            try
            {
                this.Attr = JsonConvert.DeserializeObject<DDashboardWidgetAttr>(this.JsonObject.ToString());
                // A failure at any step, including icon loading, returns -1 so that Create yields
                // null.
                Initial(Attr.Base, Attr.Extends.ND);
                InitImage();
                return 0;
            }
            catch (Exception e)
            {
                return -1;
            }
        }


        private void InitImage()
        {
            this.DialIcon = new DWidgetIconSource()
            {
                Icon = Attr.Extends.Icon_Dial,
                RealUrl = DGUSIconLibrary.IconLibrary.GetIconUrl(Attr.Extends.Icon_Dial, (int)Geometry.Width, (int)Geometry.Height),
                ImageData = null
            };
            // Filter_Set is cast to a byte here; the same attribute drives the filter bytes
            // written by Generate.
            this.DialIcon.ImageData = IconLibrary.GetIconAndFilterBackground(this.DialIcon.RealUrl, (byte)Attr.Extends.Filter_Set);

            // The pointer size is the widget size scaled by Icon_Width and Icon_Height; for
            // example, a 200×160 widget with factors 0.5 and 0.25 requests a 100×40 icon.
            this.PointIcon = new DWidgetIconSource()
            {
                Icon = Attr.Extends.P_Icon,
                RealUrl = IconLibrary.GetIconUrl(Attr.Extends.P_Icon, (int)(Geometry.Width * Attr.Extends.Icon_Width), (int)(Geometry.Height * Attr.Extends.Icon_Height)),
                ImageData = null
            };
            this.PointIcon.ImageData = IconLibrary.GetIconAndFilterBackground(this.PointIcon.RealUrl, (byte)Attr.Extends.Filter_Set);

        }

        /// <summary>
        /// Runs on every render. It rebuilds each icon URL from the current geometry and reloads
        /// only when the URL differs, so a resize picks up a matching image without reloading on
        /// each frame. An icon whose ImageData is null is not retried here.
        /// </summary>
        private void ReinitImage()
        {
            if (this.DialIcon.ImageData != null)
            {
                var Url = IconLibrary.GetIconUrl(this.DialIcon.Icon, (int)Geometry.Width, (int)Geometry.Height);
                if (Url != this.DialIcon.RealUrl)
                {
                    this.DialIcon.RealUrl = Url;
                    this.DialIcon.ImageData = IconLibrary.GetIconAndFilterBackground(this.DialIcon.RealUrl, (byte)Attr.Extends.Filter_Set);
                }
            }


            if (this.PointIcon.ImageData != null)
            {
                var Url = IconLibrary.GetIconUrl(this.PointIcon.Icon,
                    (int)(Geometry.Width * Attr.Extends.Icon_Width), (int)(Geometry.Height * Attr.Extends.Icon_Height)
                    );
                if (Url != this.PointIcon.RealUrl)
                {
                    this.PointIcon.RealUrl = Url;
                    this.PointIcon.ImageData = IconLibrary.GetIconAndFilterBackground(this.PointIcon.RealUrl, (byte)Attr.Extends.Filter_Set);
                }
            }
        }

        public override void OnAddressValueChanged(DeviceAddressEventArgs eventArgs)
        {
            // Only VP itself triggers a redraw, because CalculateAddrLen reports a length of one
            // word.
            ushort Address = (ushort)eventArgs.Address;

            if (IsAddressInRange(Address, Attr.Extends.VP, CalculateAddrLen()))
            {
                InvalidateVisual();
                return;
            }
        }

        private bool IsAddressInRange(ushort address, ushort startAddress, int length)
        {
            // The sum is computed as an int, so a start address near 0xFFFF does not wrap around.
            return address >= startAddress && address < startAddress + length;
        }

        protected override void OnRender(DrawingContext dc)
        {
            ReinitImage();
            if (this.DialIcon.ImageData != null)
            {
                dc.DrawImage(this.DialIcon.ImageData, new Rect(0, 0, Geometry.Width, Geometry.Height));
            }

            // For drawing, the angle attributes are halved; for example, AL_Begain 540 and AL_End
            // 180 give 270 and 90. Because the end is smaller, it becomes 450, a sweep of 180
            // through 0.
            double DialAlBegain = Attr.Extends.AL_Begain / 2.0;
            double DialAlEnd = Attr.Extends.AL_End / 2.0;
            if (DialAlEnd < DialAlBegain)
            {
                DialAlEnd += 360;
            }

            // Equal bounds would make the division below divide by zero, so only the mask is
            // drawn.
            if (Attr.Extends.V_Begain == Attr.Extends.V_End)
            {
                DrawDefaultMask(dc);
                return;
            }
            double VBegain = Attr.Extends.V_Begain;
            double VEnd = Attr.Extends.V_End;
            double VKey = Attr.Extends.PIcon_V;
            
            // Without an address controller, the configured PIcon_V is shown instead of a device
            // value.
            if(this.AddressController != null)
            {
                VKey = this.AddressController.ReadWORD(Attr.Extends.VP);
            }

            // The percentage is truncated to an int, so the needle moves in 1% steps. For example,
            // a range of 0 to 200 with value 50 gives 25, which with the sweep above gives 270 +
            // 180×25/100 = 315. A reversed range also works: 100 to 0 with value 75 gives 25.
            int CurrentPercent = (int)((VKey - VBegain) * 100 / (VEnd - VBegain));
            // A value outside the range draws no needle, only the mask.
            if(CurrentPercent < 0 || CurrentPercent > 100)
            {
                DrawDefaultMask(dc);
                return;
            }


            double Angle = DialAlBegain + (DialAlEnd - DialAlBegain) * CurrentPercent/ 100;

             if(PointIcon.ImageData != null) 
            {
                // The rotation center is the dial point scaled from the widget size. The pointer
                // rectangle is offset so its own pivot (PIcon_XC and PIcon_YC times its pixel
                // size) lands on that center; for example, center X 100 and a 20 px pointer with
                // PIcon_XC 0.5 put its left edge at 90.
                double CenterX = Math.Round(Geometry.Width * Attr.Extends.Icon_DialXC);
                double CenterY = Math.Round(Geometry.Height * Attr.Extends.Icon_DialYC);

                dc.PushTransform(new RotateTransform(Angle, CenterX, CenterY));
                Rect PointIconRect = new Rect(CenterX - Math.Round(PointIcon.ImageData.PixelWidth * Attr.Extends.PIcon_XC),
                                               CenterY - Math.Round(PointIcon.ImageData.PixelHeight * Attr.Extends.PIcon_YC),
                                               PointIcon.ImageData.PixelWidth,
                                               PointIcon.ImageData.PixelHeight);
                dc.DrawImage(this.PointIcon.ImageData, PointIconRect);
                // Pop removes the rotation before the mask is drawn.
                dc.Pop();
            }

            DrawDefaultMask(dc);
        }


        public override int DrawBackground(DrawingContext dc)
        {
            // In mode 0 the dial is drawn into the page background; mode 1 frames already contain
            // the dial, so it is left out here.
            if(Attr.Extends.Display_Mode == 0 && this.DialIcon.ImageData != null)
            {
                dc.DrawImage(this.DialIcon.ImageData, new Rect(0, 0, Geometry.Width, Geometry.Height));
            }
            return 0;
        }
        public override int CalculateAddrLen()
        {
            // The widget occupies a single word at VP.
            return 1;
        }



        public override int Generate(int pageId, FileBuildTools buildTools)
        {
            // Any Display_Mode other than 0 or 1 emits nothing and still returns 0.
            if (Attr.Extends.Display_Mode == 0)
            {
                return GenerateByDefault(pageId, buildTools);
            }
            else if (Attr.Extends.Display_Mode == 1)
            {
                return GenerateByIconMode(pageId, buildTools);
            }
            return 0;
        }

        private int GenerateByDefault(int pageId, FileBuildTools buildTools)
        {
            DisplayVariableInfo Info = new DisplayVariableInfo();
            Info.PageId = (ushort)pageId;
            Info.Mode = 0x5A;
            Info.Type = 0x05;
            Info.SP = Attr.Extends.SP;
            Info.LenDsc = 12;
            Info.VP = Attr.Extends.VP;

            // The icon id stays 0xFFFF when no pointer image loaded. Otherwise the pointer file is
            // added to the icon library, and its id is written at offset 0 and recorded together
            // with that offset.
            int IconId = 0xFFFF;
            if (this.PointIcon.ImageData != null)
            {
                IconId = buildTools.IconICLBuilder.AddFile(this.PointIcon.RealUrl);
            }

            ushort idIconId = (ushort)IconId;
            ByteArrayHelper.WriteUInt16(ref Info.Description, 0, idIconId);
            Info.IconIdRecords.Add(new IconIdRecord(0, 0xFFFF, idIconId));

            ushort PointXC = 0, PointYC = 0;
            if (this.PointIcon.ImageData != null)
            {
                // These are the pivot coordinates inside the pointer image, in pixels, and they
                // are written at offsets 2 and 4.
                PointXC = (ushort)Math.Round(this.PointIcon.ImageData.PixelWidth * Attr.Extends.PIcon_XC);
                PointYC = (ushort)Math.Round(this.PointIcon.ImageData.PixelHeight * Attr.Extends.PIcon_YC);
            }
            ByteArrayHelper.WriteUInt16(ref Info.Description, 2, PointXC);
            ByteArrayHelper.WriteUInt16(ref Info.Description, 4, PointYC);

            // Unlike OnRender, the center here is absolute: the widget position is added to the
            // scaled dial point.
            double CenterX = Geometry.X + Math.Round(Geometry.Width * Attr.Extends.Icon_DialXC);
            double CenterY = Geometry.Y + Math.Round(Geometry.Height * Attr.Extends.Icon_DialYC);

            ByteArrayHelper.WriteUInt16(ref Info.Description, 6, (ushort)CenterX);
            ByteArrayHelper.WriteUInt16(ref Info.Description, 8, (ushort)CenterY);

            ByteArrayHelper.WriteUInt16(ref Info.Description, 10, (ushort)Attr.Extends.V_Begain);
            ByteArrayHelper.WriteUInt16(ref Info.Description, 12, (ushort)Attr.Extends.V_End);

            // The angles go out as the raw attribute values, not the halved values used for
            // drawing.
            ByteArrayHelper.WriteUInt16(ref Info.Description, 14, (ushort)Attr.Extends.AL_Begain);
            ByteArrayHelper.WriteUInt16(ref Info.Description, 16, (ushort)Attr.Extends.AL_End);

            ByteArrayHelper.WriteByte(ref Info.Description, 18, (byte)Attr.Extends.VP_Mode);
            // Byte 19 holds the current icon library file id, registered as a file-id record at
            // that offset.
            ByteArrayHelper.WriteByte(ref Info.Description, 19, (byte)buildTools.IconICLBuilder.FileId);
            Info.FileIdRecords.Add(new FileIdRecord(FileIdType.ICL, 19, 0xFF, buildTools.IconICLBuilder.FileId));

            // Byte 20 is 1 only when Filter_Set is 0. Byte 21 holds Filter_Set capped at 63, so
            // 100 becomes 63.
            ByteArrayHelper.WriteByte(ref Info.Description, 20, (byte)(Attr.Extends.Filter_Set == 0 ? 0x01 : 0x00));
            int filter_set = Attr.Extends.Filter_Set;
            if (filter_set > 63) filter_set = 63;
            ByteArrayHelper.WriteByte(ref Info.Description, 21, (byte)(filter_set));

            // After the descriptor is added, PIcon_V is written as the initial word at VP.
            buildTools.DisplayVariableBuilder.Add(Info);

            //初始化
            buildTools.VariableInitBuilder.WriteWORD(Attr.Extends.VP, Attr.Extends.PIcon_V);
            return 0;
        }

        private int GenerateByIconMode(int pageId, FileBuildTools buildTools)
        {
            // The frames are rendered first and added as one group. StartFileId is read before
            // AddGroupFile, and it is the value stored at offset 12.
            var Icons = GenerateIcons(buildTools.BackgroundImage);
            int StartFileId = buildTools.IconICLBuilder.FileId;
            int StartIconId;

            buildTools.IconICLBuilder.AddGroupFile(Icons, out StartIconId);

            DisplayVariableInfo Info = new DisplayVariableInfo();
            Info.PageId = (ushort)pageId;
            Info.Mode = 0x5A;
            Info.Type = 0x0;
            Info.SP = Attr.Extends.SP;
            Info.LenDsc = 10;
            Info.VP = Attr.Extends.VP;

            ByteArrayHelper.WriteUInt16(ref Info.Description, 0, (ushort)Geometry.X);
            ByteArrayHelper.WriteUInt16(ref Info.Description, 2, (ushort)Geometry.Y);

            ByteArrayHelper.WriteUInt16(ref Info.Description, 4, (ushort)Attr.Extends.V_Begain);
            ByteArrayHelper.WriteUInt16(ref Info.Description, 6, (ushort)Attr.Extends.V_End);

            ushort firstIconId = (ushort)StartIconId;
            ByteArrayHelper.WriteUInt16(ref Info.Description, 8, firstIconId);
            Info.IconIdRecords.Add(new IconIdRecord(8, 0xFFFF, firstIconId));

            // The descriptor carries an inclusive icon range; for example, 37 frames starting at
            // id 100 give 100 to 136.
            ushort lastIconId = (ushort)(StartIconId + Icons.Count - 1);
            ByteArrayHelper.WriteUInt16(ref Info.Description, 10, lastIconId);
            Info.IconIdRecords.Add(new IconIdRecord(10, 0xFFFF, lastIconId));

            ByteArrayHelper.WriteByte(ref Info.Description, 12, (byte)StartFileId);
            Info.FileIdRecords.Add(new FileIdRecord(FileIdType.ICL, 12, 0xFF, StartFileId));

            // Byte 13 is 1 only when Filter_Set is 0, and byte 17 holds Filter_Set capped at 63,
            // as in mode 0.
            ByteArrayHelper.WriteByte(ref Info.Description, 13, (byte)(Attr.Extends.Filter_Set == 0 ? 0x01 : 0x00));

            ByteArrayHelper.WriteByte(ref Info.Description, 14, (byte)0x00); /*INT8U Reserved */
            ByteArrayHelper.WriteByte(ref Info.Description, 15, (byte)0x00); /*INT8U Reserved */
            ByteArrayHelper.WriteByte(ref Info.Description, 16, (byte)0x00); /*INT8U Reserved */

            int filter_set = Attr.Extends.Filter_Set;
            if (filter_set > 63) filter_set = 63;
            ByteArrayHelper.WriteByte(ref Info.Description, 17, (byte)(filter_set));

            // As in mode 0, PIcon_V is then written as the initial word at VP.
            buildTools.DisplayVariableBuilder.Add(Info);

            //初始化
            buildTools.VariableInitBuilder.WriteWORD(Attr.Extends.VP, Attr.Extends.PIcon_V);
            return 0;
        }

        /// <summary>
        /// Produces one JPEG per needle angle. Each frame is the widget-sized crop of the page
        /// background with the dial and the rotated pointer drawn over it. Frames are added in
        /// increasing angle order, so the list lines up with the first-to-last icon range written
        /// by GenerateByIconMode.
        /// </summary>
        private List<byte[]> GenerateIcons(BitmapSource BackgroundImage)
        {
            List<byte[]> retIcons = new List<byte[]>();
            CroppedBitmap CroppedImage = new CroppedBitmap(BackgroundImage, new Int32Rect((int)Geometry.X, (int)Geometry.Y, (int)Geometry.Width, (int)Geometry.Height));
            double AlBegin = Attr.Extends.AL_Begain / 2d;
            double AlEnd = Attr.Extends.AL_End / 2d;
            if(AlEnd < AlBegin)
            {
                AlEnd += 360;
            }

            // AL_DIS is halved like the angles and floored at 0.5, so a zero or negative step
            // cannot loop forever.
            double AlDis = Attr.Extends.AL_DIS / 2.0;

            if(AlDis < 0.5) { AlDis = 0.5; }

            // The small tolerance keeps the end angle despite floating-point drift. For example,
            // AL 0 to 180 with AL_DIS 10 steps from 0 to 90 by 5, giving 19 frames; equal bounds
            // give one frame.
            for (double Angle = AlBegin; Angle < AlEnd + 0.000001; Angle += AlDis)
            {
                DrawingVisual drawingVisual = new DrawingVisual();

                using (DrawingContext dc = drawingVisual.RenderOpen())
                {

                    dc.DrawImage(CroppedImage, new Rect(0, 0, (int)Geometry.Width, (int)Geometry.Height));

                    if (this.DialIcon.ImageData != null)
                    {
                        dc.DrawImage(this.DialIcon.ImageData, new Rect(0, 0, (int)Geometry.Width, (int)Geometry.Height));
                    }

                    if (PointIcon.ImageData != null)
                    {
                        double CenterX = Math.Round(Geometry.Width * Attr.Extends.Icon_DialXC);
                        double CenterY = Math.Round(Geometry.Height * Attr.Extends.Icon_DialYC);

                        dc.PushTransform(new RotateTransform(Angle, CenterX, CenterY));
                        Rect PointIconRect = new Rect(CenterX - Math.Round(PointIcon.ImageData.PixelWidth * Attr.Extends.PIcon_XC),
                                                       CenterY - Math.Round(PointIcon.ImageData.PixelHeight * Attr.Extends.PIcon_YC),
                                                       PointIcon.ImageData.PixelWidth,
                                                       PointIcon.ImageData.PixelHeight);

                        dc.DrawImage(this.PointIcon.ImageData, PointIconRect);
                        dc.Pop();
                    }
                }


                // Each frame is rendered at 96 DPI and the widget size, then encoded with the
                // JpegQuality global parameter, with 75 passed as the default.
                RenderTargetBitmap Target = new RenderTargetBitmap((int)Geometry.Width, (int)Geometry.Height, 96, 96, PixelFormats.Pbgra32);
                Target.Render(drawingVisual);

                int quality = GlobalParameters.GetIntParam(GlobalParamType.JpegQuality, 75);
                var jpegbytes = JpegHelper.ConvertToJpeg444(Target, quality);

                retIcons.Add(jpegbytes);
            }

            return retIcons;
        }
    }
}
