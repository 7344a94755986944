/*
 * Page that loads its file, with backup fallback, into a DUICFontPreviewWidget and centers that
 * widget on the screen canvas. Returns -1 when no content loads, the widget's own code when its
 * Initial fails, and success otherwise.
 */
using System.Windows;
using System.Windows.Controls;
using DGUSUtility.Common;
using DGUSUtility.Tools;
using GalroBex.Extra;

namespace DGUSCore.Core
{
    public class DCoreUICFontPreview : DCorePage
    {
        private DUICFontPreviewWidget Widget { get; set; }

        public override int Initial(DCoreDisplay display, string url, Canvas canvas)
        {
            base.Initial(display, url, canvas);

            Widget = new DUICFontPreviewWidget();

            if (!PageFileBackupHelper.TryLoadWithBackup(url, out var pageContent))
            {
                return -1;
            }

            var result = Widget.Initial(pageContent);
            if (result != (int)DCoreError.E_CORE_SUCCESSD)
            {
                return result;
            }

            // Centering example: a screen 800 wide and a widget 480 wide give a left of (800 −
            // 480) / 2 = 160.
            Canvas.SetLeft(Widget, (Display.CoreService.ScreenWidth() - Widget.Geometry.Width) / 2);
            Canvas.SetTop(Widget, (Display.CoreService.ScreenHeight() - Widget.Geometry.Height) / 2);
            ScreenCanvas.Children.Add(Widget);

            return (int)DCoreError.E_CORE_SUCCESSD;
        }
    }
}
