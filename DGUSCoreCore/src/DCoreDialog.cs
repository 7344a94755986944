/*
 * Shows a page as a popup over a display's canvas. Initial notes how many children the canvas
 * already has and adds a transparent full-canvas mask. It then builds the page that the subclass
 * returns from CreatePopupPage into a canvas the size of the display. That page canvas is shown
 * through a clipping canvas the size of the crop rect, placed at DisplayPoint. Destroy removes
 * every canvas child added since Initial, so the mask, the popup and anything a subclass adds
 * later all go together.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DGUSCore.Core
{
    public class DCoreDialog
    {
        public DCoreDisplay Display { get; private set; }
        public string Url { get; private set; }
        public int PageId { get; set; }
        public Point DisplayPoint { get; set; }
        public Rect CropRect { get; set; }

        private DCorePage _page;
        private Canvas _pageCanvas;
        private Canvas _popupCanvas;
        private int _elemStartId;

        /// <summary>
        /// Returns 0 on success, or the page's nonzero code. On failure the mask is already on the
        /// canvas, so callers call Destroy to remove it.
        /// </summary>
        public virtual int Initial(DCoreDisplay display, int pageId, string pageUrl, Point point, Rect rect)
        {
            Display = display;
            PageId = pageId;
            Url = pageUrl;
            DisplayPoint = point;
            CropRect = rect;
            // Everything at or after this index counts as part of the dialog. Destroy relies on no
            // earlier child being removed in the meantime.
            _elemStartId = Display.Canvas.Children.Count;
            MakeMaskImage();
            _pageCanvas = new Canvas { Background = Brushes.Transparent, IsHitTestVisible = true, Width = Display.Canvas.ActualWidth, Height = Display.Canvas.ActualHeight };
            // Subclasses supply the page here. PageId is already assigned, so an override can read
            // it.
            _page = CreatePopupPage();
            int ret = _page.Initial(Display, pageUrl, _pageCanvas);
            if (ret != 0)
            {
                return ret;
            }
            // The page canvas is shifted by minus the crop origin inside a clipped canvas. For a
            // rect from (100,50) to (300,250), the popup is 200 by 200, the page shifts by
            // (-100,-50), and only that region shows at DisplayPoint.
            _popupCanvas = new Canvas { Background = Brushes.Transparent, IsHitTestVisible = true, ClipToBounds = true, Width = rect.Width, Height = rect.Height };
            _popupCanvas.Children.Add(_pageCanvas);
            Canvas.SetLeft(_pageCanvas, -rect.Left);
            Canvas.SetTop(_pageCanvas, -rect.Top);
            Display.Canvas.Children.Add(_popupCanvas);
            Canvas.SetLeft(_popupCanvas, DisplayPoint.X);
            Canvas.SetTop(_popupCanvas, DisplayPoint.Y);
            return 0;
        }

        public virtual void Destroy()
        {
            // A count of zero or less means nothing above the start index remains, so nothing is
            // removed.
            int cnt = Display.Canvas.Children.Count - _elemStartId;
            if (cnt > 0)
            {
                Display.Canvas.Children.RemoveRange(_elemStartId, cnt);
            }
        }

        public virtual DCorePage CreatePopupPage()
        {
            return null;
        }

        /// <summary>
        /// Fills the whole canvas with a fully transparent rectangle rendered into a bitmap. The
        /// Image is added even when its size is zero.
        /// </summary>
        protected int MakeMaskImage()
        {
            Image image = new Image
            {
                Width = Display.Canvas.ActualWidth,
                Height = Display.Canvas.ActualHeight
            };
            DrawingVisual drawingVisual = new DrawingVisual();
            using (DrawingContext drawingContext = drawingVisual.RenderOpen())
            {
                drawingContext.DrawRectangle(new SolidColorBrush(Color.FromArgb(0, 255, 255, 255)), null, new Rect(0, 0, image.Width, image.Height));
            }
            // Size is truncated to whole pixels; a zero-sized canvas before layout gives a
            // zero-sized mask with no bitmap.
            int pixelWidth = (int)image.Width;
            int pixelHeight = (int)image.Height;
            if (pixelWidth > 0 && pixelHeight > 0)
            {
                RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, 96, 96, PixelFormats.Pbgra32);
                renderTargetBitmap.Render(drawingVisual);
                image.Source = renderTargetBitmap;
            }
            Display.Canvas.Children.Add(image);
            Canvas.SetLeft(image, 0);
            Canvas.SetTop(image, 0);
            return 0;
        }
    }
}
