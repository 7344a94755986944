/*
 * Lightweight element that draws one bitmap once, at construction, into a single DrawingVisual;
 * the boot animation uses it for its frames.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace DGUSCore.Core
{
    public class ImageFrame : FrameworkElement
    {
        private readonly DrawingVisual _visual;
        private readonly double _width;
        private readonly double _height;

        public ImageFrame(BitmapSource bitmap)
        {
            // Size comes from pixel counts, so the element is as many device-independent units
            // wide and high as the bitmap has pixels, whatever the bitmap's DPI.
            _width = bitmap.PixelWidth;
            _height = bitmap.PixelHeight;
            Width = _width;
            Height = _height;

            _visual = new DrawingVisual();
            using (DrawingContext dc = _visual.RenderOpen())
            {
                dc.DrawImage(bitmap, new Rect(0, 0, _width, _height));
            }
            // AddVisualChild together with the two overrides below lets WPF render and hit-test
            // the visual. There is exactly one child, at index 0, and any other index throws.
            AddVisualChild(_visual);
        }

        protected override int VisualChildrenCount => 1;
        protected override Visual GetVisualChild(int index)
        {
            if (index == 0)
                return _visual;
            throw new ArgumentOutOfRangeException(nameof(index));
        }
    }
}
