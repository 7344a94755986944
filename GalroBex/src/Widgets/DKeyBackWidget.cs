/*
 * Implements a touch button widget that shows an icon and, when released, writes a configured
 * value to a variable address and can request a page change. Create builds the widget from JSON
 * and returns null if Initial fails. Initial deserializes the attributes and loads an icon sized
 * to the widget geometry. Rendering reloads the icon only when its size-dependent URL changes.
 * Generate encodes the same address, write mode and value into a TouchCommand with a 16-byte
 * function block and adds it to the build's touch configuration.
 */
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VeldeZa.Tools;
using DGUSUtility.Tools;
using GalroBex.Attribute;
using DGUSIconLibrary;
using GalroBex;

namespace GalroBex.Widgets
{
    public class DKeyBackWidget : DWidget
    {
        public static readonly string s_widname = "KeyBack";

        /// <summary>
        /// Set by Initial; every later method reads Attr.Extends, so the widget is only usable
        /// after Initial has returned 0.
        /// </summary>
        DKeyBackWidgetAttr Attr;
        DWidgetIconSource IconSource;

        public static DWidget Create(string type, JObject jsonObject)
        {
            DKeyBackWidget widget = new DKeyBackWidget(type, jsonObject);
            // Initial turns any exception into -1, so malformed JSON yields null rather than a
            // half-built widget.
            if (widget.Initial() != 0)
            {
                return null;
            }
            return widget;
        }

        public DKeyBackWidget(string type, JObject jsonObj) : base(type, jsonObj)
        {
            Classification = DWidgetClassification.Touch;
        }

        public override int Initial()
        {
            try
            {
                Attr = JsonConvert.DeserializeObject<DKeyBackWidgetAttr>(JsonObject.ToString());
                Initial(Attr.Base, Attr.Extends.ND);
                InitImage();
                return 0;
            }
            catch (System.Exception)
            {
                return -1;
            }
        }

        private void InitImage()
        {
            IconSource = new DWidgetIconSource()
            {
                Icon = Attr.Extends.Button_Icon,
                RealUrl = IconLibrary.GetIconUrl(Attr.Extends.Button_Icon, (int)Geometry.Width, (int)Geometry.Height),
                ImageData = null,
            };
            IconSource.ImageData = IconLibrary.GetIcon(IconSource.RealUrl);
        }

        private void ReinitImage()
        {
            // Only an icon that already loaded is refreshed, and it is reloaded only when a resize
            // changes the URL, so repeated renders at one size reuse the same image.
            if (IconSource.ImageData != null)
            {
                var newUrl = IconLibrary.GetIconUrl(IconSource.Icon, (int)Geometry.Width, (int)Geometry.Height);
                if (newUrl != IconSource.RealUrl)
                {
                    IconSource.RealUrl = newUrl;
                    IconSource.ImageData = IconLibrary.GetIcon(IconSource.RealUrl);
                }
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            ReinitImage();
            if (IconSource.ImageData != null)
            {
                dc.DrawImage(IconSource.ImageData, new System.Windows.Rect(0, 0, IconSource.ImageData.PixelWidth, IconSource.ImageData.PixelHeight));
            }
            DrawDefaultMask(dc);
        }

        protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            // 修改变量的值
            SetAddressValue();
            // 跳转屏幕
            if (Attr.Extends.Pic_Next >= 0)
            {
                // A negative Pic_Next means no page change; otherwise the page number is passed as
                // a string with code 1.
                NotifyHandler(1, Attr.Extends.Pic_Next.ToString());
            }
        }

        private void SetAddressValue()
        {
            // 修改变量的值
            if (AddressController != null)
            {
                // VP_Mode 0 writes the whole word, 1 the high byte and 2 the low byte; above 2 it
                // writes bit WriteBit with KV's lowest bit. A negative mode writes nothing. Modes
                // 1 and 2 keep only KV's low byte, so KV 0x1234 writes 0x34.
                if (Attr.Extends.VP_Mode == 0)
                {
                    AddressController.WriteWORD(Attr.Extends.VP, Attr.Extends.KV);
                }
                else if (Attr.Extends.VP_Mode == 1)
                {
                    AddressController.WriteWORDH(Attr.Extends.VP, (byte)Attr.Extends.KV);
                }
                else if (Attr.Extends.VP_Mode == 2)
                {
                    AddressController.WriteWORDL(Attr.Extends.VP, (byte)Attr.Extends.KV);
                }
                else if (Attr.Extends.VP_Mode > 2)
                {
                    AddressController.WriteBit(Attr.Extends.VP, (byte)Attr.Extends.WriteBit, (byte)(Attr.Extends.KV & 0x01));
                }
            }
        }

        /// <summary>
        /// Draws the icon without refreshing it or adding the mask; returns 1 when an image was
        /// drawn and 0 otherwise.
        /// </summary>
        public override int DrawBackground(DrawingContext dc)
        {
            if (IconSource.ImageData != null)
            {
                dc.DrawImage(IconSource.ImageData, new System.Windows.Rect(0, 0, IconSource.ImageData.PixelWidth, IconSource.ImageData.PixelHeight));
                return 1;
            }
            return 0;
        }

        public override int CalculateAddrLen()
        {
            return 1;
        }

        public override int Generate(int pageId, FileBuildTools buildTools)
        {
            // With Use_Voice_ID set, Voice_ID goes above bit 9 of PageId: Voice_ID 2 on page 3
            // gives 2051. With Use_Keying_KV set, the rectangle becomes a key code pair: Keying_KV
            // 5 gives Xs 0xFF04, Ys 0, Xe 0xFF05 and Ye 1. A negative Pic_On becomes 0xFF00.
            var tccmd = new TouchCommand()
            {
                PageId = (ushort)(Attr.Extends.Use_Voice_ID == 0 ? pageId : (Attr.Extends.Voice_ID << 10) | pageId),
                Xs = (Attr.Extends.Use_Keying_KV == 0) ? (ushort)Geometry.X : (ushort)(0xFF00 | (Attr.Extends.Keying_KV - 1)),
                Ys = (Attr.Extends.Use_Keying_KV == 0) ? (ushort)Geometry.Y : 0,
                Xe = (Attr.Extends.Use_Keying_KV == 0) ? (ushort)Geometry.Right : (ushort)(0xFF00 | (Attr.Extends.Keying_KV)),
                Ye = (Attr.Extends.Use_Keying_KV == 0) ? (ushort)Geometry.Bottom : 1,
                NextPage = (ushort)Attr.Extends.Pic_Next,
                PicOn = (Attr.Extends.Pic_On >= 0) ? (ushort)Attr.Extends.Pic_On : (ushort)0xFF00,
                TPCode = (Attr.Extends.Auto_Up == 0 ? (ushort)0xFD05 : (ushort)0xFE05),
                TPFun = new byte[16],
            };
            // TPFun layout: byte 0 is 0xFE, bytes 1-2 hold VP, byte 3 the mode, bytes 4-5 KV, byte
            // 6 P_Time cut to a byte, and bytes 7-15 are zero.
            ByteArrayHelper.WriteByte(ref tccmd.TPFun, 0, 0xFE);
            ByteArrayHelper.WriteUInt16(ref tccmd.TPFun, 1, Attr.Extends.VP);
            byte mode = (byte)Attr.Extends.VP_Mode;
            // Bit modes become 0x10 plus WriteBit's low four bits, so WriteBit 3 gives 0x13; modes
            // 0 to 2 pass through unchanged.
            if (mode > 2)
            {
                mode = (byte)(0x10 | (Attr.Extends.WriteBit & 0x0F));
            }
            ByteArrayHelper.WriteByte(ref tccmd.TPFun, 3, mode);
            ByteArrayHelper.WriteUInt16(ref tccmd.TPFun, 4, Attr.Extends.KV);
            ByteArrayHelper.WriteByte(ref tccmd.TPFun, 6, (byte)Attr.Extends.P_Time);
            for (int i = 7; i < tccmd.TPFun.Length; ++i)
            {
                ByteArrayHelper.WriteByte(ref tccmd.TPFun, i, 0);
            }
            // 生成
            buildTools.TouchConfigBuilder.Add(tccmd);
            return 0;
        }

    }
}
