/*
 * A page that previews a keyboard layout. It loads the page file, restoring it from a backup if
 * needed, and builds one DKeyboardPreviewWidget from its XML. The widget is centred on screen, or
 * placed at a position given earlier through SetPosition. Destroy removes only that widget from
 * the canvas.
 */
using System.Windows.Controls;
using VeldeZa.Tools;
using DGUSUtility.Common;
using GalroBex.Extra;
using GalroBex.Widgets;

namespace DGUSCore.Core
{
    public class DCoreKeyboardPreview : DCorePage
    {
        private DKeyboardPreviewWidget Widget { get; set; }

        private bool _setPosition;

        private int Left;

        private int Top;

        /// <summary>
        /// Takes effect only if called before Initial, since the position is read there.
        /// </summary>
        public void SetPosition(int left, int top)
        {
            Left = left; Top = top;
            _setPosition = true;
        }

        public override int Initial(DCoreDisplay display, string url, Canvas canvas)
        {
            // The base call only stores the display, the URL and the target canvas.
            base.Initial(display, url, canvas);
            Widget = new DKeyboardPreviewWidget();

            // A missing or blank file with no usable backup fails with -1, and the widget is then
            // never added to the canvas.
            if (!PageFileBackupHelper.TryLoadWithBackup(url, out var xmlString))
            {
                return -1;
            }

            int ret = Widget.Initial(xmlString);
            if (ret != 0)
            {
                return ret;
            }

            if (!_setPosition)
            {
                // Centred on screen: for a screen 800 wide and a widget 400 wide, the left edge is
                // 200.
                Canvas.SetLeft(Widget, (Display.CoreService.ScreenWidth() - Widget.Geometry.Width) / 2);
                Canvas.SetTop(Widget, (Display.CoreService.ScreenHeight() - Widget.Geometry.Height) / 2);
            }
            else
            {
                Canvas.SetLeft(Widget, Left);
                Canvas.SetTop(Widget, Top);
            }
            ScreenCanvas.Children.Add(Widget);

            return 0;
        }

        public override int Destroy()
        {
            if (Widget != null)
            {
                ScreenCanvas.Children.Remove(Widget);
            }
            return 0;
        }
    }
}
