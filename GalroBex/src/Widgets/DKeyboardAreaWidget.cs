/*
 * Draws a captioned outline for the keyboard area kind chosen by Attr.Extends.Type and contributes
 * nothing to the build. Create returns null when Initial fails. Initial runs the base initializer,
 * deserializes the attributes and passes their base part on with an empty second argument. Types 1
 * to 3 draw an outline with a fixed caption. Types 4 and 5 add a translucent fill and caption the
 * area with Key in hex, and any other type draws nothing.
 */
using System.Windows;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VeldeZa.Tools;
using GalroBex.Attribute;

namespace GalroBex.Widgets
{
    public class DKeyboardAreaWidget : DWidget
    {
        public static readonly string s_widname = "KeyboardArea";

        /// <summary>
        /// Set by Initial; OnRender reads Extends.Type and Extends.Key from it.
        /// </summary>
        DKeyboardAreaWidgetAttr Attr;

        public static DWidget Create(string type, JObject jsonObject)
        {
            DKeyboardAreaWidget widget = new DKeyboardAreaWidget(type, jsonObject);
            // Initial returns -1 on any exception during deserialization, so bad JSON yields null.
            if (widget.Initial() != 0)
            {
                return null;
            }
            return widget;
        }

        public DKeyboardAreaWidget(string type, JObject jsonObj) : base(type, jsonObj)
        {
            Classification = DWidgetClassification.Touch;
        }

        public override int Initial()
        {
            // The base initializer runs before deserialization, unlike in DKeyBackWidget, which
            // does not call it.
            base.Initial();
            try
            {
                Attr = JsonConvert.DeserializeObject<DKeyboardAreaWidgetAttr>(JsonObject.ToString());
                Initial(Attr.Base, string.Empty);
                return 0;
            }
            catch (System.Exception)
            {
                return -1;
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Insetting by half a pixel and shrinking by one keeps a 1-pixel pen on pixel centers
            // inside the widget: a 100 by 40 widget gets a rectangle from (0.5, 0.5) to (99.5,
            // 39.5).
            Rect rect = new Rect(
                0.5, 0.5,
                Geometry.Width - 1, Geometry.Height - 1);
            if (Attr.Extends.Type == 1)
            {
                SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(248, 7, 26));
                Pen pen = new Pen(brush, 1);
                FormattedText text = new FormattedText("Keyboard Area", System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), 12, brush, 96);
                // The caption origin sits text.Height minus 2 above the top edge, so the label is
                // drawn above the widget. With 16-pixel-high text it starts at y -13.5, and the
                // tick line runs from y -9.5 down to the top edge at 0.5.
                Point textOrigin = new Point(rect.X + 1, rect.Y - text.Height + 2);
                dc.DrawLine(pen, new Point(rect.X, rect.Y - text.Height + 6), new Point(rect.X, rect.Y));
                dc.DrawRectangle(null, pen, rect);
                dc.DrawText(text, textOrigin);
            }
            else if (Attr.Extends.Type == 2)
            {
                SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(4, 123, 105));
                Pen pen = new Pen(brush, 1);
                FormattedText text = new FormattedText("Active Area", System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), 12, brush, 96);
                Point textOrigin = new Point(rect.X + 1, rect.Y - text.Height + 2);
                dc.DrawLine(pen, new Point(rect.X, rect.Y - text.Height + 6), new Point(rect.X, rect.Y));
                dc.DrawRectangle(null, pen, rect);
                dc.DrawText(text, textOrigin);
            }
            else if (Attr.Extends.Type == 3)
            {
                SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(237, 188, 18));
                Pen pen = new Pen(brush, 1);
                FormattedText text = new FormattedText("Input Area", System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), 12, brush, 96);
                Point textOrigin = new Point(rect.X + 1, rect.Y - text.Height + 2);
                dc.DrawLine(pen, new Point(rect.X, rect.Y - text.Height + 6), new Point(rect.X, rect.Y));
                dc.DrawRectangle(null, pen, rect);
                dc.DrawText(text, textOrigin);
            }
            else if (Attr.Extends.Type == 4)
            {
                SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(255, 0, 128));
                Pen pen = new Pen(brush, 1);
                // Alpha 50 of 255 makes the fill a faint tint of the outline color, drawn under
                // the same outline.
                SolidColorBrush back = new SolidColorBrush(Color.FromArgb(50, 255, 0, 128));
                // The caption shows Key as at least two uppercase hex digits, so Key 10 shows 0A.
                FormattedText text = new FormattedText(Attr.Extends.Key.ToString("X2"), System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), 12, brush, 96);
                Point textOrigin = new Point(rect.X + 1, rect.Y - text.Height + 2);
                dc.DrawLine(pen, new Point(rect.X, rect.Y - text.Height + 6), new Point(rect.X, rect.Y));
                dc.DrawRectangle(back, pen, rect);
                dc.DrawText(text, textOrigin);
            }
            else if (Attr.Extends.Type == 5)
            {
                SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(6, 249, 194));
                Pen pen = new Pen(brush, 1);
                SolidColorBrush back = new SolidColorBrush(Color.FromArgb(50, 6, 249, 194));
                FormattedText text = new FormattedText(Attr.Extends.Key.ToString("X2"), System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), 12, brush, 96);
                Point textOrigin = new Point(rect.X + 1, rect.Y - text.Height + 2);
                dc.DrawLine(pen, new Point(rect.X, rect.Y - text.Height + 6), new Point(rect.X, rect.Y));
                dc.DrawRectangle(back, pen, rect);
                dc.DrawText(text, textOrigin);
            }
        }

        /// <summary>
        /// This widget has no background image, so it always returns 0, the same value
        /// DKeyBackWidget returns when it drew nothing.
        /// </summary>
        public override int DrawBackground(DrawingContext dc)
        {
            return 0;
        }

        public override int CalculateAddrLen()
        {
            return 0;
        }

        /// <summary>
        /// Adds no touch command to buildTools and returns 0. Together with the zero address
        /// length, the widget adds nothing to the build.
        /// </summary>
        public override int Generate(int pageId, FileBuildTools buildTools)
        {
            return 0;
        }
    }
}
