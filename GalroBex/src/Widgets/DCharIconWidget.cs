/*
 * Builds a touch-classified widget from its JSON attributes and, in the editor, draws it as a
 * translucent outlined box with a tag showing its font id and key value. It reserves no device
 * addresses, draws nothing into the page background and adds nothing to build output, so it only
 * appears on the design surface.
 */
using GalroBex.Attribute;
using GalroBex.Widgets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Windows;
using System.Windows.Media;
using VeldeZa.Tools;
using DGUSUtility.Tools;
using DGUSIconLibrary;

namespace GalroBex.Widgets
{
    public class DCharIconWidget : DWidget
    {
        public static readonly string s_widname = "CharIcon";
        DCharIconWidgetAttr Attr;
        /// <summary>
        /// Returns null instead of a widget whose Initial reports failure, so callers must check
        /// for null.
        /// </summary>
        public static DWidget Create(string type, JObject jsonObject)
        {
            DCharIconWidget Wid = new DCharIconWidget(type, jsonObject);

            if(Wid.Initial() != 0)
            {
                return null;
            }

            return Wid;
        }
        public DCharIconWidget(string type, JObject jsonObj):base(type, jsonObj)
        {
            Classification = DWidgetClassification.Touch;
        }

        public override int Initial()
        {

            base.Initial();
            try
            {
                // Any deserialization or setup error is caught and reported as -1, which makes
                // Create return null; base.Initial has already run before this point.
                this.Attr = JsonConvert.DeserializeObject<DCharIconWidgetAttr>(this.JsonObject.ToString());
                Initial(this.Attr.Base, string.Empty);
            }catch(Exception e)
            {
                return -1;
            }


            return 0;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The rectangle is inset by half a pixel and shrunk by one so the 1-pixel outline
            // falls on pixel centers and stays inside the widget bounds.
            Rect DrawBackRect = new Rect(0.5, 0.5, Geometry.Width-1, Geometry.Height-1);
            SolidColorBrush IdentifyColor = new SolidColorBrush(Color.FromRgb(0x06, 0xf9, 0xc2));
            Pen outlinePen = new Pen(IdentifyColor, 1);
            SolidColorBrush IdentifyRectBrush = new SolidColorBrush(Color.FromArgb(50, 0x06, 0xf9, 0xc2));
            // The tag is the font id, a hyphen, then the key value as at least two uppercase hex
            // digits; for example, Font_Id 3 and KV 65 give "3-41".
            FormattedText formattedText =new FormattedText(this.Attr.Extends.Font_Id.ToString()+"-"+this.Attr.Extends.KV.ToString("X2"),
                                                                             System.Globalization.CultureInfo.CurrentCulture,
                                                                             FlowDirection.LeftToRight,
                                                                              new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                                                                              12, IdentifyColor,96);
            // The text sits above the box, with its top one text height above the rectangle plus 2
            // px, so it slightly overlaps the top edge. The line drawn next joins the tag to the
            // box's left edge.
            Point TextPoint = new Point(DrawBackRect.X + 1, DrawBackRect.Y - formattedText.Height + 2);

            dc.DrawLine(outlinePen, new Point(DrawBackRect.X, DrawBackRect.Y - formattedText.Height + 6), new Point(DrawBackRect.X, DrawBackRect.Y));
            dc.DrawRectangle(IdentifyRectBrush, outlinePen, DrawBackRect);
            dc.DrawText(formattedText, TextPoint);

        }
        public override int DrawBackground(DrawingContext dc)
        {
            return 0;
        }
        public override int CalculateAddrLen()
        {
            return 0;
        }
        public override int Generate(int pageId, FileBuildTools buildTools)
        {
            return 0;
        }

    }
}
