/*
 * Pairs a widget with the page that owns it, so service-level edits can reach that page. Rect
 * reads Widget.Geometry on each access and so follows the widget's current geometry.
 */
using System.Windows;
using GalroBex.Widgets;

namespace DGUSCore.Core
{
    public class DCoreWidgetNode
    {
        public DCoreWidgetNode(DCorePageImpl page, DWidget widget)
        {
            this.Page = page;
            this.Widget = widget;
        }

        public Rect Rect => Widget.Geometry;

        public DCorePageImpl Page { get; set; }

        public DWidget Widget { get; set; }
    }
}
