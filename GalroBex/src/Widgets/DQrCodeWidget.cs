/*
 * Shows a QR-code widget in the editor preview and writes its settings into the device build.
 * Create builds the widget and calls Initial, which fills Attr from the JSON. The other members
 * all read Attr, so Create returns null when Initial fails. OnRender shrinks the module size until
 * the code fits the screen, encodes a fixed text as a BMP and draws it. Generate adds a
 * display-variable record and, when SV is set, its initial bytes at VP.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VeldeZa.Tools;
using DGUSUtility.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GalroBex.Attribute;
using DGUSUtility.Tools;
using Net.Codecrete.QrCodeGenerator;

namespace GalroBex.Widgets
{
    public class DQrCodeWidget : DWidget
    {
        /// <summary>
        /// Stays null until Initial succeeds.
        /// </summary>
        private DQrCodeWidgetAttr Attr;
        public static readonly string s_widname = "QrCode";

        public static new DWidget Create(string type, JObject jsonObject)
        {
            DQrCodeWidget widget = new DQrCodeWidget(type, jsonObject);
            // A nonzero result means the JSON could not be read, so the caller gets null rather
            // than a widget without attributes.
            if (widget.Initial() != 0)
            {
                return null;
            }
            return widget;
        }

        public DQrCodeWidget(string type, JObject jsonObj) : base(type, jsonObj)
        {
            Classification = DWidgetClassification.Display;
        }

        public override int Initial()
        {
            try
            {
                // Any exception here, including a null Base or Extends reaching the next call, is
                // caught and turned into -1.
                Attr = JsonConvert.DeserializeObject<DQrCodeWidgetAttr>(JsonObject.ToString());
                Initial(Attr.Base, Attr.Extends.ND);
                return 0;
            }
            catch (Exception e)
            {
                return -1;
            }
        }

        private int CalculateAdjustedUnitPixels()
        {
            // When the screen parameters are not set, the size falls back to 800x480.
            int lcdWidth = GlobalParameters.GetIntParam(GlobalParamType.ScreenDefWidthParam, 800);
            int lcdHeight = GlobalParameters.GetIntParam(GlobalParamType.ScreenDefHeightParam, 480);

            // baseSize is the side of the QR code in modules used for sizing: 73 when Fix_Mode is
            // 1, otherwise 45.
            int baseSize = Attr.Extends.Fix_Mode == 1 ? 73 : 45;
            
            int maxModuleSize = Attr.Extends.Unit_Pixels;

            // Check if the QR code fits within the LCD dimensions
            int actualWidth = (int)Geometry.X + baseSize * maxModuleSize;
            int actualHeight = (int)Geometry.Y + baseSize * maxModuleSize;

            int effectiveMaxWidth = lcdWidth - 5; // Adjust for border margins
            int effectiveMaxHeight = lcdHeight - (baseSize + 5);

            // Reduce unitPixels until the QR code fits within the LCD
            while (maxModuleSize > 1 && (actualWidth > effectiveMaxWidth || actualHeight > effectiveMaxHeight))
            {
                maxModuleSize--;
                actualWidth = (int)Geometry.X + baseSize * maxModuleSize;
                actualHeight = (int)Geometry.Y + baseSize * maxModuleSize;
            }

            // A Unit_Pixels of 1 or less skips the loop and is returned unchanged.
            return maxModuleSize;
        }

		protected override void OnRender(DrawingContext dc)
		{
			BitmapSource bitmapSource = null;
            int maxModuleSize = CalculateAdjustedUnitPixels();

			try
			{
				QrCode qr = QrCode.EncodeText("https://www.vendor.example/", QrCode.Ecc.High);


                // Generate QR code data in BMP format
                int backColor = Utility.Rgb565To888((int)(Attr.Extends.Color0 & 0xFFFFFF)); // Background color, e.g., 0xFFFFFF for white
                int frontColor = Utility.Rgb565To888((int)(Attr.Extends.Color1 & 0xFFFFFF)); // Foreground color, e.g., 0x000000 for black
                if (Attr.Extends.Display_Mode == 0)
                {
                    frontColor = 0x000000;
                    backColor = 0xFFFFFF;
                }

				// The bitmap has a one-module border and maxModuleSize pixels per module.
				byte[] qrCodeData = qr.ToBmpBitmap(1, maxModuleSize, frontColor, backColor);

				if (qrCodeData == null)
					return;

				using (MemoryStream mstream = new MemoryStream(qrCodeData))
				{
					BitmapImage image = new BitmapImage();
					image.BeginInit();
					image.StreamSource = mstream;
					// OnLoad decodes the image during EndInit, so the stream can be disposed when
					// the using block ends.
					image.CacheOption = BitmapCacheOption.OnLoad;
					image.EndInit();
					bitmapSource = image;
				}
			}
			catch (Exception ex)
			{
				// On any encoding or decoding failure no image is drawn, but the mask below still
				// is.
				bitmapSource = null;
			}

			// Draw the BitmapSource
			if (bitmapSource != null)
			{
				if (DisplayMode == DWidgetDisplayMode.Thumbnail)
				{
					// Scale to fit thumbnail dimensions
					dc.DrawImage(bitmapSource, new Rect(0, 0, Geometry.Width, Geometry.Height));
				}
				else
				{
					// Draw with original size
					int baseSize = Attr.Extends.Fix_Mode == 1 ? 73 : 45;
                    // The image is stretched into a square of baseSize times maxModuleSize pixels,
                    // the same size CalculateAdjustedUnitPixels checked against the screen.
                    dc.DrawImage(bitmapSource, new Rect(0, 0, baseSize * maxModuleSize, baseSize * maxModuleSize));
				}
			}

			// Draw the default mask
			DrawDefaultMask(dc);
		}

		public override int DrawBackground(DrawingContext dc)
        {
            // Draws nothing, so the widget has no background of its own.
            return 0;
        }

        public override int CalculateAddrLen()
        {
            return 259;
        }

        public override void OnAddressValueChanged(DeviceAddressEventArgs eventArgs)
        {
            ushort OnChangeAddr = (ushort)eventArgs.Address;
            // A redraw happens only for addresses in the range VP up to, but not including,
            // VP+259.
            if (IsAddressInRange(OnChangeAddr, Attr.Extends.VP, CalculateAddrLen()))
            {
                // Refresh the widget display based on the updated address value
                InvalidateVisual();
            }
        }

        private bool IsAddressInRange(ushort address, ushort startAddress, int length)
        {
            // startAddress + length is computed as int, so the upper bound does not wrap at 65535.
            return address >= startAddress && address < (startAddress + length);
        }
        public override int Generate(int pageId, FileBuildTools buildTools)
        {
            DisplayVariableInfo disInfo = new DisplayVariableInfo();
            disInfo.PageId    = (ushort)pageId;
            disInfo.Mode      = (byte)DGUSDisplayVariableOption.Mode.Overlay;
            disInfo.Type      = 0x25;
            disInfo.SP        = Attr.Extends.SP;
            disInfo.LenDsc    = 8;
            disInfo.VP        = Attr.Extends.VP;

            // Layout: bytes 0-3 hold the position and bytes 4-5 the configured Unit_Pixels, not
            // the size used in the preview. Byte 6 holds Fix_Mode, byte 7 the mode flags and bytes
            // 8-11 the two raw colors.
            ByteArrayHelper.WriteUInt16(ref disInfo.Description, 0, (ushort)Geometry.X);
            ByteArrayHelper.WriteUInt16(ref disInfo.Description, 2, (ushort)Geometry.Y);
            ByteArrayHelper.WriteUInt16(ref disInfo.Description, 4, Attr.Extends.Unit_Pixels);
            ByteArrayHelper.WriteByte(ref disInfo.Description, 6, (byte)Attr.Extends.Fix_Mode);
            // Display_Mode 0 leaves the high bit clear and any other value sets 0x80. Rev adds
            // nothing, since it is zero.
            byte mode = (byte)(Attr.Extends.Display_Mode == 0 ? 0x00 : 0x80);
            byte Rev = 0x00;
            ByteArrayHelper.WriteByte(ref disInfo.Description, 7, (byte)(mode | Rev));
            ByteArrayHelper.WriteUInt16(ref disInfo.Description, 8, (ushort)Attr.Extends.Color0);
            ByteArrayHelper.WriteUInt16(ref disInfo.Description, 10, (ushort)Attr.Extends.Color1);

            buildTools.DisplayVariableBuilder.Add(disInfo);

            // Without SV, only the descriptor record is written.
            if (string.IsNullOrEmpty(Attr.Extends.SV))
            {
                return 0;
            }
            byte[] text = null;
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            try
            {
                text = System.Text.Encoding.Default.GetBytes(Attr.Extends.SV);
            }
            catch (Exception)
            {
                // If encoding fails, text stays null and no initial data is written for VP.
                text = null;
            }
            if (text != null)
            {
                buildTools.VariableInitBuilder.WriteArray(Attr.Extends.VP, ref text);
            }
            return 0;
        }
    }
}
