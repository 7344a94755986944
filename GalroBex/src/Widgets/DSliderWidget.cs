/*
 * Implements a slider widget: it deserializes its settings from JSON, lets the user drag a handle
 * with the mouse and keeps its value in step with a device address. Initial must run first (Create
 * calls it). It turns the begin and end settings into an ordered Minimum/Maximum pair plus a
 * reversed flag and loads the groove and handle images that every draw and build step reads. At
 * run time, mouse handlers map the pointer to Value and write it to the address, and OnRender
 * reads the address back before drawing. Generate emits build records: a slider or pre-rendered
 * icon display variable, a touch entry and an initial variable value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VeldeZa;
using VeldeZa.Tools;
using DGUSIconLibrary;
using DGUSUtility.Common;
using DGUSUtility.Tools;
using GalroBex.Attribute;

namespace GalroBex.Widgets
{
    public class DSliderWidget : DWidget
    {
        /// <summary>
        /// Widget type name kept in a static field.
        /// </summary>
        public static readonly string s_widname = "Slider";

        /// <summary>
        /// Settings deserialized in Initial; nearly every other method reads Attr.Extends, so they
        /// all need Initial to have succeeded first.
        /// </summary>
        DSliderWidgetAttr Attr;

        /// <summary>
        /// Groove image together with its settings icon, resolved URL and loaded bitmap; ImageData
        /// null means no groove is drawn.
        /// </summary>
        private DWidgetIconSource GrooveIcon;

        /// <summary>
        /// Handle image, loaded with background filtering driven by Filter_Set; ImageData null
        /// means no handle is drawn and the build records fall back to zero sizes.
        /// </summary>
        private DWidgetIconSource HandleIcon;

        /// <summary>
        /// Icon file id read from the builder in GenerateDisplayVariableByDefault; stays 0 when
        /// there is no handle image.
        /// </summary>
        private int IconLibId;

        /// <summary>
        /// Id that the icon builder returns for the handle image; stays 0 when there is no handle
        /// image.
        /// </summary>
        private int HandleIconId;

        /// <summary>
        /// Scale set by DrawGroove in thumbnail mode and reused by DrawHandle, so the groove must
        /// be drawn before the handle; OnRender resets it to 1 each frame.
        /// </summary>
        private double ScalingFactor;

        /// <summary>
        /// True when V_Begin &gt; V_End. Value is then kept in the ascending Minimum..Maximum range
        /// and mirrored as V_Begin + V_End - x whenever it is read from or written to the address.
        /// </summary>
        private bool _isReversed;

  
        /// <summary>
        /// Factory: returns null instead of a half-built widget when Initial reports failure.
        /// </summary>
        public static DWidget Create(string type, JObject jsonObject)
        {
            DSliderWidget theWidget = new DSliderWidget(type, jsonObject);
            if(theWidget.Initial() != 0)
            {
                return null;
            }
            return theWidget;
        }

        /// <summary>
        /// Sets safe defaults (0..100, value 50) so the properties hold sane values before Initial
        /// replaces them from the JSON.
        /// </summary>
        public DSliderWidget(string type, JObject jsonObj)
            : base(type, jsonObj)
        {
            Classification = DWidgetClassification.Touch;
            Capture = false;
            Minimum = 0;
            Maximum = 100;
            Value = 50;
        }

        /// <summary>
        /// True between left-button down and up; OnMouseMove only updates the value while it is
        /// set.
        /// </summary>
        public bool Capture
        {
            get;
            private set;
        }

        /// <summary>
        /// Current position, always clamped to Minimum..Maximum after Initial, mouse input or an
        /// address read.
        /// </summary>
        public int Value
        {
            get;
            private set;
        }

        public int Minimum
        {
            get;
            private set;
        }

        public int Maximum
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns 0 on success and -1 if anything throws, for example malformed JSON or missing
        /// Extends, which makes Create return null.
        /// </summary>
        public override int Initial()
        {
            base.Initial();
            try
            {
                Attr = JsonConvert.DeserializeObject<DSliderWidgetAttr>(JsonObject.ToString());

                Initial(Attr.Base, Attr.Extends.ND);

                // Orders the range so Minimum <= Maximum. For example, V_Begin 100 and V_End 0
                // gives Minimum 0, Maximum 100 and _isReversed true.
                if (Attr.Extends.V_Begin <= Attr.Extends.V_End)
                {
                    Minimum = Attr.Extends.V_Begin;
                    Maximum = Attr.Extends.V_End;
                    _isReversed = false;
                }
                else
                {
                    Minimum = Attr.Extends.V_End;
                    Maximum = Attr.Extends.V_Begin;
                    _isReversed = true;
                }
                // Widens an empty range by one (begin = end = 5 gives 5..6) so the divisions by
                // Maximum - Minimum in DrawHandle never divide by zero.
                if (Maximum == Minimum)
                {
                    Maximum = Minimum + 1;
                }

                // Icon_Value is in the begin/end domain, so a reversed range mirrors it. With
                // begin 100, end 0 and Icon_Value 30, Value becomes 70, which puts the handle 30%
                // of the way from the begin end.
                int value = Attr.Extends.Icon_Value;
                if (_isReversed)
                {
                    value = Attr.Extends.V_Begin + Attr.Extends.V_End - value;
                }
                Value = value;
                if(Value < Minimum)
                {
                    Value= Minimum;
                }
                if(Value > Maximum)
                {
                    Value = Maximum;
                }

                InitImage();

                return 0;
            }
            catch (System.Exception)
            {
                return -1;
            }
        }


         /// <summary>
         /// Loads both images at sizes derived from the widget geometry. The handle is sized by the
         /// Icon_Width and Icon_Height factors: width 200 with Icon_Width 0.1 asks for a 20 px wide
         /// icon.
         /// </summary>
         private void InitImage()
        {
            GrooveIcon = new DWidgetIconSource()
            {
                Icon = Attr.Extends.Groove_Icon,
                RealUrl = IconLibrary.GetIconUrl(Attr.Extends.Groove_Icon, (int)Geometry.Width, (int)Geometry.Height),
                ImageData = null,
            };
            GrooveIcon.ImageData = IconLibrary.GetIcon(GrooveIcon.RealUrl);

            HandleIcon = new DWidgetIconSource()
            {
                Icon = Attr.Extends.Handle_Icon,
                RealUrl = IconLibrary.GetIconUrl(Attr.Extends.Handle_Icon, (int)(Geometry.Width * Attr.Extends.Icon_Width), (int)(Geometry.Height * Attr.Extends.Icon_Height)),
                ImageData = null
            };
            HandleIcon.ImageData = IconLibrary.GetIconAndFilterBackground(HandleIcon.RealUrl,(byte)Attr.Extends.Filter_Set);

        }
        /// <summary>
        /// Reloads an image only when the size-dependent URL has changed, such as after a resize.
        /// An image that failed to load (null) is never retried here.
        /// </summary>
        private void ReinitImage()
        {
            if (GrooveIcon.ImageData != null)
            {
                string url = IconLibrary.GetIconUrl(GrooveIcon.Icon, (int)Geometry.Width, (int)Geometry.Height);
                if (url != GrooveIcon.RealUrl)
                {
                    GrooveIcon.RealUrl = url;
                    GrooveIcon.ImageData = IconLibrary.GetIcon(GrooveIcon.RealUrl);
                }
            }
            if (HandleIcon.ImageData != null)
            {
                string url = IconLibrary.GetIconUrl(HandleIcon.Icon, (int)(Geometry.Width * Attr.Extends.Icon_Width), (int)(Geometry.Height * Attr.Extends.Icon_Height));
                if (url != HandleIcon.RealUrl)
                {
                    HandleIcon.RealUrl = url;
                    HandleIcon.ImageData = IconLibrary.GetIconAndFilterBackground(HandleIcon.RealUrl,(byte)Attr.Extends.Filter_Set);
                }
            }

        }

        /// <summary>
        /// Focus and mouse capture make later moves and the release reach this widget even when the
        /// pointer leaves it; the press itself also moves the handle.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);

            Focus();
            Capture = true;
            CaptureMouse();
            SetValueFromMouse((int)e.GetPosition(this).X, (int)e.GetPosition(this).Y);
        }

        protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (Capture)
            {
                SetValueFromMouse((int)e.GetPosition(this).X, (int)e.GetPosition(this).Y);
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            Capture = false;
            ReleaseMouseCapture();
            SetValueFromMouse((int)e.GetPosition(this).X, (int)e.GetPosition(this).Y);
        }

        /// <summary>
        /// Maps the pointer to a value with a 5 px margin at each end. Slide_Mode 0 uses x across
        /// the width, and any other mode uses y down the height. Example: width 110, range 0..100,
        /// x 55 gives (55-5)/100 = 0.5, so Value becomes 50. The address is written only when the
        /// value actually changes, but the widget is redrawn every time.
        /// </summary>
        private void SetValueFromMouse(int x, int y)
        {
            int newValue = 0;
            if (Attr.Extends.Slide_Mode == 0)
            {
                double percent = ((double)(x - 5) / (Geometry.Width - 10));
                // Clamps the fraction so a pointer dragged past either end, which capture allows,
                // pins the value to that end.
                percent = Math.Max(0, Math.Min(1, percent));
                newValue = (int)(percent * (Maximum - Minimum))+Minimum;
            }
            else
            {
                double percent = ((double)(y - 5) / (Geometry.Height - 10));
                percent = Math.Max(0, Math.Min(1, percent));
                newValue = (int)(percent * (Maximum - Minimum))+Minimum;
            }

            newValue = Math.Max(Minimum, Math.Min(Maximum, newValue));
            if (newValue != Value)
            {
                Value = newValue;
                SetAddressValue();
            }

            InvalidateVisual();
        }

        /// <summary>
        /// Writes Value back in the begin/end domain, mirroring it for a reversed range. Mode 0
        /// writes a 16-bit value, modes 1 and 2 truncate to a byte for WriteWORDH or WriteWORDL,
        /// and any other mode writes nothing. Nothing happens without an AddressController.
        /// </summary>
        private void SetAddressValue()
        {
            if (AddressController != null)
            {
                int value = Value;
                if (_isReversed)
                {
                    value = Attr.Extends.V_Begin + Attr.Extends.V_End - value;
                }
                if (Attr.Extends.VP_Mode == 0)
                {
                    AddressController.WriteInt16(Attr.Extends.VP, (short)value);
                }
                else if (Attr.Extends.VP_Mode == 1)
                {
                    AddressController.WriteWORDH(Attr.Extends.VP, (byte)value);
                }
                else if (Attr.Extends.VP_Mode == 2)
                {
                    AddressController.WriteWORDL(Attr.Extends.VP, (byte)value);
                }
            }
        }

        /// <summary>
        /// Reverse of SetAddressValue: it reads by VP_Mode, unmirrors a reversed range and clamps
        /// into Minimum..Maximum. An unknown mode reads as 0, which then clamps to Minimum.
        /// </summary>
        private void GetAddressValue()
        {
            if (AddressController != null)
            {
                int value = 0;
                if (Attr.Extends.VP_Mode == 0)
                {
                    value = AddressController.ReadInt16(Attr.Extends.VP);
                }
                else if (Attr.Extends.VP_Mode == 1)
                {
                    value = AddressController.ReadWORDH(Attr.Extends.VP);
                }
                else if (Attr.Extends.VP_Mode == 2)
                {
                    value = AddressController.ReadWORDL(Attr.Extends.VP);
                }
               
                if (_isReversed)
                {
                    Value = Attr.Extends.V_Begin + Attr.Extends.V_End - value;
                }
                else
                {
                    Value = value;
                }
                if (Value < Minimum)
                {
                    Value = Minimum;
                }
                if (Value > Maximum)
                {
                    Value = Maximum;
                }
            }
        }

        /// <summary>
        /// Only requests a redraw; the new value is picked up when OnRender calls GetAddressValue.
        /// </summary>
        public override void OnAddressValueChanged(DeviceAddressEventArgs eventArgs)
        {
             ushort vp = (ushort)eventArgs.Address;
             if (IsAddressInRange(vp, Attr.Extends.VP, CalculateAddrLen()))
             {
                 InvalidateVisual();
                 return;
             }
        }

        /// <summary>
        /// Half-open range [start, start + length). The ushort and int operands are promoted to
        /// int, so start + length cannot wrap at 65535.
        /// </summary>
        private bool IsAddressInRange(ushort address, ushort startAddress, int length)
        {
            return address >= startAddress && address < (startAddress + length);
        }

        /// <summary>
        /// Order matters: reset the scale, refresh images for the current size, pull the value from
        /// the address, then draw the groove before the handle so the handle uses the groove's
        /// scale and sits on top.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            ScalingFactor = 1;
            ReinitImage();
            GetAddressValue();
            DrawGroove(dc);
            DrawHandle(dc);
            DrawDefaultMask(dc);
        }

        /// <summary>
        /// Draws the groove into the page background only in Display_Mode 0. In icon mode the
        /// groove is baked into each generated frame instead.
        /// </summary>
        public override int DrawBackground(DrawingContext dc)
        {
            if (Attr.Extends.Display_Mode == 0)
            {
                DrawGroove(dc);
            }

            return 1;
        }

        /// <summary>
        /// The slider occupies a single address word at VP.
        /// </summary>
        public override int CalculateAddrLen()
        {
            return 1;
        }

        /// <summary>
        /// Display_Mode 0 emits a native slider display variable and 1 emits pre-rendered icon
        /// frames; other modes emit no display variable. The touch entry and initial value are
        /// emitted in every case.
        /// </summary>
        public override int Generate(int pageId,FileBuildTools buildTools)
        {
            if (Attr.Extends.Display_Mode == 0)
            {
                GenerateDisplayVariableByDefault(pageId, buildTools);
            }
            else if (Attr.Extends.Display_Mode == 1)
            {
                GenerateDisplayVariableByIconMode(pageId, buildTools);
            }
            GenerateTouchConfig(pageId,buildTools.TouchConfigBuilder);
            GenerateVariableInitFile(pageId, buildTools.VariableInitBuilder);
            return 0;
        }

        /// <summary>
        /// Builds the touch entry for the slider. With Use_Voice_ID set, the voice id is packed
        /// above bit 10 of PageId: voice 3 on page 5 gives (3&lt;&lt;10)|5 = 3077. With
        /// Use_Keying_KV set, the touch rectangle is replaced by marker values: KV 4 gives Xs
        /// 0xFF03, Xe 0xFF04, Ys 0, Ye 1. Auto_Up picks TPCode 0xFD03 or 0xFE03.
        /// </summary>
        private int GenerateTouchConfig(int pageId,TouchConfigFileBuilder tcBuilder)
        {
            TouchCommand cmd = new TouchCommand()
            {
                PageId = Attr.Extends.Use_Voice_ID == 0 ? (ushort)pageId:(ushort)((Attr.Extends.Voice_ID<<10) | pageId),
                Xs = (int)(Attr.Extends.Use_Keying_KV == 0? (ushort)Geometry.X: (ushort)(0xFF00 | (Attr.Extends.Keying_KV - 1))),
                Ys = (int)(Attr.Extends.Use_Keying_KV == 0? (ushort)Geometry.Y: 0),
                Xe = (int)(Attr.Extends.Use_Keying_KV == 0? (ushort)Geometry.Right: (ushort)(0xFF00 | Attr.Extends.Keying_KV)),
                Ye = (int)(Attr.Extends.Use_Keying_KV == 0? (ushort)Geometry.Bottom: 1),
                NextPage = 0xFF00,
                PicOn=0xFF00,
                TPCode = Attr.Extends.Auto_Up ==0?(ushort)0xFD03:(ushort)0xFE03,
                TPFun = new byte[16],
            };

            //TPFun
            ByteArrayHelper.WriteByte(ref cmd.TPFun, 0, 0xFE);
            // TPFun layout: byte 0 is 0xFE, bytes 1-2 hold VP, and byte 3 packs VP_Mode in the
            // high nibble and Slide_Mode in the low nibble (VP_Mode 1, Slide_Mode 1 gives 0x11).
            // It then holds the four coordinates and the begin and end values as 16-bit fields.
            ByteArrayHelper.WriteUInt16(ref cmd.TPFun, 1, Attr.Extends.VP);
            ByteArrayHelper.WriteByte(ref cmd.TPFun, 3, (byte)(((Attr.Extends.VP_Mode << 4) & 0xF0) | (Attr.Extends.Slide_Mode & 0x0F)));
            // These reuse the possibly key-coded coordinates already stored in cmd, so TPFun
            // always matches the command header.
            ByteArrayHelper.WriteUInt16(ref cmd.TPFun, 4, (ushort)cmd.Xs);
            ByteArrayHelper.WriteUInt16(ref cmd.TPFun, 6, (ushort)cmd.Ys);
            ByteArrayHelper.WriteUInt16(ref cmd.TPFun, 8, (ushort)cmd.Xe);
            ByteArrayHelper.WriteUInt16(ref cmd.TPFun, 10, (ushort)cmd.Ye);
            ByteArrayHelper.WriteUInt16(ref cmd.TPFun, 12, (ushort)Attr.Extends.V_Begin);
            ByteArrayHelper.WriteUInt16(ref cmd.TPFun, 14, (ushort)Attr.Extends.V_End);

            tcBuilder.Add(cmd);

            return 0;
        }

        /// <summary>
        /// Emits a native slider record. The handle image is added to the icon file only if it
        /// loaded; otherwise both ids stay 0. Description holds begin and end, the slide axis start
        /// and end, the handle icon id, the cross-axis position, a half-size offset, mode bytes,
        /// the icon file id, gamma values and the filter level.
        /// </summary>
        private int GenerateDisplayVariableByDefault(int pageId, FileBuildTools buildTools)
        {
            IconLibId = 0;
            HandleIconId = 0;
            if (HandleIcon.ImageData != null)
            {
                IconLibId = buildTools.IconICLBuilder.FileId;
                HandleIconId = buildTools.IconICLBuilder.AddFile(HandleIcon.RealUrl);
            }

            DisplayVariableInfo info = new DisplayVariableInfo();
            info.PageId = (ushort)pageId;
            info.Mode = (byte)DGUSDisplayVariableOption.Mode.Overlay;
            info.Type = (byte)DGUSDisplayVariableOption.Type.Slider;
            info.SP = Attr.Extends.SP;
            info.LenDsc = (ushort)0x0C;
            info.VP = Attr.Extends.VP;

            // The raw V_Begin and V_End are written unordered, so the reversed direction stays
            // encoded in the record.
            ByteArrayHelper.WriteUInt16(ref info.Description, 0, (ushort)Attr.Extends.V_Begin);
            ByteArrayHelper.WriteUInt16(ref info.Description, 2, (ushort)Attr.Extends.V_End);
            ByteArrayHelper.WriteUInt16(ref info.Description, 4, Attr.Extends.Slide_Mode == 0? (ushort)Geometry.X: (ushort)Geometry.Y);
            ByteArrayHelper.WriteUInt16(ref info.Description, 6, Attr.Extends.Slide_Mode==0? (ushort)(Geometry.X + Geometry.Width): (ushort)(Geometry.Y + Geometry.Height));
            ushort iconId = (ushort)HandleIconId;
            ByteArrayHelper.WriteUInt16(ref info.Description, 8, iconId);
            // Registers the icon id written at offset 8 with the info record, alongside the raw
            // bytes.
            info.IconIdRecords.Add(new IconIdRecord(8, 0xFFFFu, iconId));
            // Offset 10 holds the handle's position across the slide axis, centered when the
            // widget is larger than the handle. Example: horizontal, Y 100, height 40 and handle
            // height 20 give 100 + 10 = 110.
            if (Attr.Extends.Slide_Mode == 0)
            {
                if (HandleIcon.ImageData != null)
                {
                    if (Geometry.Height > HandleIcon.ImageData.PixelHeight)
                    {
                        ByteArrayHelper.WriteUInt16(ref info.Description, 10, (ushort)(Geometry.Y + ((Geometry.Height - HandleIcon.ImageData.PixelHeight) / 2)));
                    }
                    else
                    {
                        ByteArrayHelper.WriteUInt16(ref info.Description, 10, (ushort)(Geometry.Y));
                    }
                }
                else
                {
                    ByteArrayHelper.WriteUInt16(ref info.Description, 10, (ushort)(Geometry.Y));
                }
            }
            else
            {
                if (HandleIcon.ImageData != null)
                {
                    if (Geometry.Width > HandleIcon.ImageData.PixelWidth)
                    {
                        ByteArrayHelper.WriteUInt16(ref info.Description, 10, (ushort)(Geometry.X + ((Geometry.Width - HandleIcon.ImageData.PixelWidth) / 2)));
                    }
                    else
                    {
                        ByteArrayHelper.WriteUInt16(ref info.Description, 10, (ushort)(Geometry.X));
                    }
                }
                else
                {
                    ByteArrayHelper.WriteUInt16(ref info.Description, 10, (ushort)(Geometry.X));
                }
            }

            if (HandleIcon.ImageData == null)
            {
                ByteArrayHelper.WriteByte(ref info.Description, 12, 0);
            }
            else
            {
                // Half the handle size along the slide axis plus X_Adj, truncated to a byte; for
                // example, a 20 px wide handle with X_Adj 2 gives 12.
                ByteArrayHelper.WriteByte(ref info.Description, 12, Attr.Extends.Slide_Mode==0 ? (byte)(HandleIcon.ImageData.PixelWidth / 2+Attr.Extends.X_Adj) : (byte)(HandleIcon.ImageData.PixelHeight / 2+Attr.Extends.X_Adj));
            }

            ByteArrayHelper.WriteByte(ref info.Description, 13,(byte)Attr.Extends.Slide_Mode);
            ByteArrayHelper.WriteByte(ref info.Description, 14,(byte)IconLibId);
            info.FileIdRecords.Add(new FileIdRecord(FileIdType.Icon, 14, 0xFFu, IconLibId));
            // Flag is 1 only when Filter_Set is 0; the filter level itself goes to offset 20,
            // capped at 63.
            ByteArrayHelper.WriteByte(ref info.Description, 15, Attr.Extends.Filter_Set == 0 ? (byte)1 : (byte)0);
            ByteArrayHelper.WriteByte(ref info.Description, 16, (byte)Attr.Extends.VP_Mode);
            ByteArrayHelper.WriteByte(ref info.Description, 17, (byte)Attr.Extends.Layer_Mode);
            ByteArrayHelper.WriteByte(ref info.Description, 18, (byte)Attr.Extends.ICON_Gamma);
            ByteArrayHelper.WriteByte(ref info.Description, 19, (byte)Attr.Extends.PIC_Gamma);
            int filter = Attr.Extends.Filter_Set;
            if (filter > 63)
            {
                filter = 63;
            }
            ByteArrayHelper.WriteByte(ref info.Description, 20, (byte)filter);
            buildTools.DisplayVariableBuilder.Add(info);

            return 0;
        }

    
         /// <summary>
         /// Icon mode: one image per value step is rendered and added as a group, and the record
         /// maps the begin..end range onto icons iconStart..iconEnd. Example: range 0..100 with
         /// Value_DIS 10 gives 11 frames, so iconEnd = iconStart + 10.
         /// </summary>
         private int GenerateDisplayVariableByIconMode(int pageId, FileBuildTools buildTools)
        {
            List<byte[]> icons = GenerateIcons(buildTools.BackgroundImage);
            int iclId = buildTools.IconICLBuilder.FileId;
            int iconStartId;
            buildTools.IconICLBuilder.AddGroupFile(icons, out iconStartId);

            DisplayVariableInfo info = new DisplayVariableInfo();
            info.PageId = (ushort)pageId;
            info.Mode = (byte)DGUSDisplayVariableOption.Mode.Overlay;
            info.Type = (byte)DGUSDisplayVariableOption.Type.Icon;
            info.SP = Attr.Extends.SP;
            info.LenDsc = (ushort)0x0A;
            info.VP = Attr.Extends.VP;
            ByteArrayHelper.WriteUInt16(ref info.Description, 0, (ushort)Geometry.X);
            ByteArrayHelper.WriteUInt16(ref info.Description, 2, (ushort)Geometry.Y);
            ByteArrayHelper.WriteUInt16(ref info.Description, 4, (ushort)Attr.Extends.V_Begin);
            ByteArrayHelper.WriteUInt16(ref info.Description, 6, (ushort)Attr.Extends.V_End);
            ushort iconStart = (ushort)iconStartId;
            ByteArrayHelper.WriteUInt16(ref info.Description, 8, iconStart);
            info.IconIdRecords.Add(new IconIdRecord(8, 0xFFFFu, iconStart));
            ushort iconEnd = (ushort)(iconStartId + icons.Count - 1);
            ByteArrayHelper.WriteUInt16(ref info.Description, 10, iconEnd);
            info.IconIdRecords.Add(new IconIdRecord(10, 0xFFFFu, iconEnd));
            // Icon file id at offset 12, registered with the info record like the icon ids above;
            // bytes 13-16 are fixed values.
            ByteArrayHelper.WriteByte(ref info.Description, 12, (byte)iclId);
            info.FileIdRecords.Add(new FileIdRecord(FileIdType.Icon, 12, 0xFFu, iclId));
            ByteArrayHelper.WriteByte(ref info.Description, 13, (byte)1);
            ByteArrayHelper.WriteByte(ref info.Description, 14, (byte)0);
            ByteArrayHelper.WriteByte(ref info.Description, 15, (byte)0);
            ByteArrayHelper.WriteByte(ref info.Description, 16, (byte)0);
            int filter = Attr.Extends.Filter_Set;
            if (filter > 63)
            {
                filter = 63;
            }
            ByteArrayHelper.WriteByte(ref info.Description, 17, (byte)filter);
            buildTools.DisplayVariableBuilder.Add(info);

            return 0;
        }

        /// <summary>
        /// Renders each frame over the page background so the JPEG carries the real backdrop behind
        /// the widget. Value itself serves as the loop counter, so DrawHandle places the handle for
        /// that step. The step is forced to at least 1 so the loop always advances, and the range
        /// is walked in ascending order whatever the direction.
        /// </summary>
        private List<byte[]> GenerateIcons(BitmapSource BackgroundImage)
        {
            List<byte[]> icons = new List<byte[]>();
            int dif = Attr.Extends.Value_DIS;
            if (dif < 1)
            {
                dif = 1;
            }
            int max = Math.Max(Attr.Extends.V_End,Attr.Extends.V_Begin);
            int min = Math.Min(Attr.Extends.V_End, Attr.Extends.V_Begin);
            for(Value = min;  Value <= max; Value += dif)
            {
                DrawingVisual drawVisual = new DrawingVisual();
                using (DrawingContext dc = drawVisual.RenderOpen())
                {
                    //绘制背景
                    dc.DrawImage(BackgroundImage, new Rect(0, 0, BackgroundImage.PixelWidth, BackgroundImage.PixelHeight));
                    //绘制自身
                    dc.PushTransform(new TranslateTransform(Geometry.X, Geometry.Y));
                    DrawGroove(dc);
                    DrawHandle(dc);
                    dc.Pop();
                }

                // Renders the whole page at 96 DPI and then crops it to the widget rectangle, so
                // each stored icon is exactly the widget's size.
                RenderTargetBitmap rtbitmap = new RenderTargetBitmap(BackgroundImage.PixelWidth, BackgroundImage.PixelHeight, 96, 96, PixelFormats.Pbgra32);
                rtbitmap.Render(drawVisual);
                CroppedBitmap cropBmp = new CroppedBitmap(rtbitmap, new Int32Rect((int)Geometry.X, (int)Geometry.Y, (int)Geometry.Width, (int)Geometry.Height));
                // Quality comes from the global JPEG_QUALITY parameter, which defaults to 75.
                int jpegQuality = GlobalParameters.GetIntParam(GlobalParamType.JPEG_QUALITY, 75);
                byte[] image = JpegHelper.ConvertToJpeg444(cropBmp, jpegQuality);
                icons.Add(image);
            }

            return icons;
        }
    
        /// <summary>
        /// Stores the configured start value for VP in the form chosen by VP_Mode. Nothing is
        /// written when VP is 0 or the mode is unknown. Icon_Value is already in the begin/end
        /// domain, so no mirroring is needed.
        /// </summary>
        private int GenerateVariableInitFile(int pageId,VariableInitFileBuilder viBuilder)
        {
            if(Attr.Extends.VP==0)
            {
                return 0;
            }

              if(Attr.Extends.VP_Mode==0)
            {
                viBuilder.WriteInt16(Attr.Extends.VP, (short)Attr.Extends.Icon_Value);
            }
            else if(Attr.Extends.VP_Mode==1)
            {
                viBuilder.WriteWORDH(Attr.Extends.VP,(byte) Attr.Extends.Icon_Value);
            }
            else if(Attr.Extends.VP_Mode==2)
            {
                viBuilder.WriteWORDL(Attr.Extends.VP, (byte)Attr.Extends.Icon_Value);
            }

            return 0;
        }

        /// <summary>
        /// Stretches the groove along the slide axis and centers it across it. For a horizontal
        /// slider it fills the width at the image's pixel height and is clipped to the widget
        /// height. In thumbnail mode the height is scaled by the width ratio: a 200 px groove in a
        /// 50 px wide widget gives ScalingFactor 0.25.
        /// </summary>
        private void DrawGroove(DrawingContext dc)
        {
            if (GrooveIcon.ImageData != null)
            {
                Rect r = new Rect();
                if (Attr.Extends.Slide_Mode == 0)
                {
                    r.X = 0;
                    r.Width = Geometry.Width;
                    r.Height = GrooveIcon.ImageData.PixelHeight;
                    if (DisplayMode == DWidgetDisplayMode.Thumbnail)
                    {
                        ScalingFactor = Geometry.Width / GrooveIcon.ImageData.PixelWidth;
                        r.Height = GrooveIcon.ImageData.PixelHeight * ScalingFactor;
                    }
                    if (r.Height >= Geometry.Height)
                    {
                        r.Y = 0;
                        r.Height = Geometry.Height;
                    }
                    else
                    {
                        r.Y = (Geometry.Height - r.Height) / 2;
                    }
                }
                else
                {
                    r.Y = 0;
                    r.Height = Geometry.Height;
                    r.Width = GrooveIcon.ImageData.PixelWidth;
                    // Vertical counterpart: the ratio comes from the height, and the width is
                    // scaled and centered.
                    if (DisplayMode == DWidgetDisplayMode.Thumbnail)
                    {
                        ScalingFactor = Geometry.Height / GrooveIcon.ImageData.PixelHeight;
                        r.Width = GrooveIcon.ImageData.PixelWidth * ScalingFactor;
                    }
                    if (r.Width >= Geometry.Width)
                    {
                        r.X = 0;
                        r.Width = Geometry.Width;
                    }
                    else
                    {
                        r.X = (Geometry.Width - r.Width) / 2;
                    }

                }


                dc.DrawImage(GrooveIcon.ImageData, r);
            }
        }

        /// <summary>
        /// Places the handle along the slide axis in proportion to Value and centers it across.
        /// Example: range 0..100, Value 25, width 200 and handle width 20 give X = 0.25 * 180 = 45,
        /// minus X_Adj. The handle is shrunk to fit the widget, and the cross-axis clamps keep it
        /// inside.
        /// </summary>
        private void DrawHandle(DrawingContext dc)
        {
            if (HandleIcon.ImageData != null)
            {
                Rect r = new Rect();
                r.Width = HandleIcon.ImageData.PixelWidth;
                r.Height = HandleIcon.ImageData.PixelHeight;
                if (DisplayMode == DWidgetDisplayMode.Thumbnail)
                {
                    // Uses the scale DrawGroove just computed; if there is no groove image, this
                    // is the value OnRender reset (1), or whatever the last computation left when
                    // called from GenerateIcons.
                    r.Width *= ScalingFactor;
                    r.Height *= ScalingFactor;
                }
                if (r.Width > Geometry.Width)
                {
                    r.Width = Geometry.Width;
                }
                if (r.Height > Geometry.Height)
                {
                    r.Height = Geometry.Height;
                }


                double percent = 0;
                if (Attr.Extends.Slide_Mode == 0)
                {
                    percent = (double)(Value - Minimum) / (Maximum - Minimum);
                    percent = Math.Max(0, Math.Min(1, percent));
                    r.X = percent * (Geometry.Width - r.Width);
                    // X_Adj shifts the handle back along the axis and is not clamped, so the
                    // handle can be drawn partly outside the widget.
                    r.X -=Attr.Extends.X_Adj;
                    r.Y = (Geometry.Height - r.Height) / 2;
                    if (r.Y < 0)
                    {
                        r.Y = 0;
                    }
                    if (r.Y + r.Height > Geometry.Height)
                    {
                        r.Y = (Geometry.Height - r.Height);
                    }

                }
                else
                {
                    percent = (double)(Value - Minimum) / (Maximum - Minimum);
                    percent = Math.Max(0, Math.Min(1, percent));
                    r.Y = percent * (Geometry.Height - r.Height);
                    r.Y-=Attr.Extends.X_Adj;
                    r.X = (Geometry.Width - r.Width) / 2;
                    if (r.X < 0)
                    {
                        r.X = 0;
                    }
                    if (r.X + r.Width > Geometry.Width)
                    {
                        r.X = (Geometry.Width - r.Width);
                    }

                }

                dc.DrawImage(HandleIcon.ImageData, r);
            }
        }
    }
}
