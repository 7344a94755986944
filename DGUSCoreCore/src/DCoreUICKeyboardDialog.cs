/*
 * Keyboard dialog sized from the keyboard preview stored in its page file. Initial rejects
 * non-keyboard page Ids and builds a DKeyboardPreviewWidget from the file only to measure it. It
 * then passes a rect of that size at the origin to the base dialog in place of the caller's rect.
 */
using System;
using System.IO;
using System.Windows;
using DGUSUtility.Common;
using GalroBex.Extra;

namespace DGUSCore.Core
{
    public class DCoreUICKeyboardDialog : DCoreDialog
    {
        public override int Initial(DCoreDisplay display, int pageId, string pageUrl, Point point, Rect rect)
        {
            if (!Utility.IsKeyboardPageId(pageId))
            {
                return -1;
            }

            Rect r;

            // Any exception while reading the file or building the widget, such as a missing file,
            // ends in -1.
            try
            {
                var content = File.ReadAllText(pageUrl);
                if (string.IsNullOrEmpty(content))
                {
                    return -1;
                }

                DKeyboardPreviewWidget widget = new DKeyboardPreviewWidget();
                var ret = widget.Initial(content);
                if (ret != (int)DCoreError.E_CORE_SUCCESSD)
                {
                    return ret;
                }

                r = new Rect(0, 0, widget.Geometry.Width, widget.Geometry.Height);
            }
            catch (Exception ex)
            {
                return -1;
            }

            return base.Initial(display, pageId, pageUrl, point, r);
        }

        /// <summary>
        /// The popup is a DCoreKeyboardPreview for the same page Id, placed at 0,0.
        /// </summary>
        public override DCorePage CreatePopupPage()
        {
            DCoreKeyboardPreview preview = new DCoreKeyboardPreview();
            preview.PageId = PageId;
            preview.SetPosition(0, 0);
            return preview;
        }
    }
}
