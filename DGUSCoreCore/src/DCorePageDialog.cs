/*
 * A dialog that pops up an ordinary DCorePageImpl page, cropped and placed by DCoreDialog.
 * Keyboard and UIC-font page ids are refused. While the keyboard input controller is running, it
 * also puts an input-text display widget on the display canvas at the scan area's start. Destroy
 * tears that widget down before the base removes the dialog's canvas children.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using VeldeZa.Tools;
using DGUSUtility.Common;
using GalroBex.Extra;

namespace DGUSCore.Core
{
    public class DCorePageDialog : DCoreDialog
    {
        private DInputTextDisplayWidget _widget;

        public override int Initial(DCoreDisplay display, int pageId, string pageUrl, Point point, Rect rect)
        {
            // Refused before base.Initial, so nothing has been added to the canvas yet.
            if (Utility.IsKeyboardPageId(pageId) || Utility.IsUICFontPageId(pageId))
            {
                return -1;
            }
            int ret = base.Initial(display, pageId, pageUrl, point, rect);
            if (ret != 0)
            {
                return ret;
            }
            if (KeyboardInputController.GetInstance().IsStart)
            {
                _widget = new DInputTextDisplayWidget();
                ret = _widget.Initial((string)null);
                if (ret != 0)
                {
                    return ret;
                }

                // The scan area start is multiplied by the screenshot resolution and rounded to a
                // whole pixel. For example, 0.25 times 800 gives 200.
                double realX = (ushort)Math.Round(KeyboardInputController.GetInstance().Scan0_Area_XS * GlobalParameters.GetIntParam(GlobalParamType.SCREENSHOT_READY_H_RES));
                double realY = (ushort)Math.Round(KeyboardInputController.GetInstance().Scan0_Area_YS * GlobalParameters.GetIntParam(GlobalParamType.SCREENSHOT_READY_V_RES));

                Canvas.SetLeft(_widget, realX);
                Canvas.SetTop(_widget, realY);
                // The widget is added after base.Initial, so it lies past the start index and the
                // base Destroy also removes it from the canvas.
                Display.Canvas.Children.Add(_widget);
            }
            return 0;
        }

        public override void Destroy()
        {
            if (_widget != null)
            {
                _widget.Destroy();
            }
            base.Destroy();
        }

        /// <summary>
        /// Reads PageId, which the base Initial sets before calling this method.
        /// </summary>
        public override DCorePage CreatePopupPage()
        {
            return new DCorePageImpl
            {
                PageId = PageId
            };
        }
    }
}
