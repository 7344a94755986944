/*
 * Builds a WPF control that paints a page background, either as a solid colour parsed from a
 * string starting with "#" or as an image fetched from the icon library. The constructor makes
 * that choice once and sizes the control. OnRender then fills the full Width by Height area with
 * the chosen colour or image. DrawBackground lets a caller paint the same content into its own
 * DrawingContext.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DGUSIconLibrary;

namespace DGUSCore.Core
{
    public class DCoreBackground : Control
    {
        private Color backColor;
        private BitmapSource backImage;
        private readonly string projDir;

        public DCoreBackground(Rect rect, string bkGround, string projectDir)
        {
            Width = rect.Width;
            Height = rect.Height;
            BkGround = bkGround;
            projDir = projectDir;
            backImage = null;
            // This default colour stays in use when the "#" text does not parse as hex, or when
            // neither branch gives an image.
            backColor = Color.FromRgb(204, 217, 241);
            if (!string.IsNullOrEmpty(BkGround) && bkGround.StartsWith("#"))
            {
                // Only the low 24 bits are used as red, green and blue. For example, "#FF8000"
                // parses to 0xFF8000, which gives R=255, G=128 and B=0. Text that is not valid hex
                // leaves the default colour.
                if (int.TryParse(bkGround.Substring(1), System.Globalization.NumberStyles.HexNumber, null, out int value))
                {
                    backColor = Color.FromRgb((byte)((value >> 16) & 0xff), (byte)((value >> 8) & 0xff), (byte)(value & 0xff));
                }
            }
            else
            {
                // This branch also runs for a null or empty BkGround. The icon is requested at the
                // rect size, which may be zero.
                backImage = IconLibrary.GetIcon(BkGround, (int)Width, (int)Height);
            }
            if (backImage != null)
            {
                // A zero-sized rect means the control takes its size from the image's pixel
                // dimensions.
                if (Width == 0 || Height == 0)
                {
                    Width = backImage.PixelWidth;
                    Height = backImage.PixelHeight;
                }
            }
        }

        public string BkGround { get; set; }

        public void DrawBackground(DrawingContext dc)
        {
            OnRender(dc);
        }

        protected override void OnRender(DrawingContext dc)
        {
            if (backImage != null)
            {
                dc.DrawImage(backImage, new Rect(0, 0, Width, Height));
            }
            else
            {
                Brush brush = new SolidColorBrush(backColor);
                dc.DrawRectangle(brush, null, new Rect(0, 0, Width, Height));
            }
        }
    }
}
