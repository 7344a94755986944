/*
 * Shows a page's background image at its pixel size as a WPF control. Initial must succeed before
 * OnRender draws anything.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DGUSUtility.Json;
using GalroBex.Widgets;
using Newtonsoft.Json.Linq;

namespace GalroBex.Extra
{
    public class DUICFontPreviewWidget : Control
    {
        private Rect _geometry;
        /// <summary>
        /// Setting Geometry triggers a redraw. Initial sets it to the image's full pixel size at
        /// origin (0,0).
        /// </summary>
        public Rect Geometry
        {
            get { return _geometry; }
            private set { _geometry = value; InvalidateVisual(); }
        }
        private BitmapSource BackImage;
        /// <summary>
        /// Returns -1 for invalid JSON, a missing Background, an image of zero size or any loading
        /// exception, and clears BackImage in the last two cases. It returns 0 on success.
        /// </summary>
        public int Initial(string pageData)
        {
            JsonHelper jh = new JsonHelper();
            jh.InitFromText(pageData);
            if (!jh.Valid)
            {
                return -1;
            }

            try
            {
                string backgound = jh.Root.Value<string>("Background");
                if (string.IsNullOrEmpty(backgound))
                {
                    return -1;
                }
                // The image file is looked up under the Images folder of the project directory
                // held by DWidgetFactory.
                string path = DWidgetFactory.ProjectDir + $"\\Images\\{backgound}";
                BackImage = new BitmapImage(new Uri(path, UriKind.RelativeOrAbsolute));

                if (BackImage.Width <= 0 || BackImage.Height <= 0)
                {
                    BackImage = null;
                    return -1;
                }
                Geometry = new System.Windows.Rect(0, 0, BackImage.PixelWidth, BackImage.PixelHeight);
            }
            catch (Exception)
            {
                BackImage = null;
                return -1;
            }
            return 0;
        }
        protected override void OnRender(DrawingContext dc)
        {
            if (BackImage == null)
            {
                return;
            }
            // The image is drawn at its pixel size, matching Geometry, rather than at its
            // device-independent size.
            dc.DrawImage(BackImage, new Rect(0, 0, BackImage.PixelWidth, BackImage.PixelHeight));
        }
    }
}
