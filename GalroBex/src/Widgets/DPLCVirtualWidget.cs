/*
 * A display widget that only parses its base attributes from JSON and reserves a two-word address
 * range. It draws nothing, reports no background by returning 0 from DrawBackground, and Generate
 * returns 0 without adding anything to buildTools.
 */
using VeldeZa.Tools;
using GalroBex.Attribute;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Windows;
using System.Windows.Media;

namespace GalroBex.Widgets
{
    public class DPLCVirtualWidget : DWidget
    {
        public static readonly string s_widname = "PLC";

        private DPLCVirtualWidgetAttr Attr;

        /// <summary>
        /// Returns null when attribute parsing fails, so callers must check for null.
        /// </summary>
        public static DWidget Create(string type, JObject jsonObject)
        {
            DPLCVirtualWidget dPLCVirtualWidget = new DPLCVirtualWidget(type, jsonObject);
            if (dPLCVirtualWidget.Initial() != 0)
            {
                return null;
            }
            return dPLCVirtualWidget;
        }

        public DPLCVirtualWidget(string type, JObject jsonObj) : base(type, jsonObj)
        {
            Classification = DWidgetClassification.Display;
        }

        public override int Initial()
        {
            base.Initial();
            try
            {
                Attr = JsonConvert.DeserializeObject<DPLCVirtualWidgetAttr>(JsonObject.ToString());
                // Passes an empty string where the base Initial receives the ND attribute in other
                // widgets.
                Initial(Attr.Base, string.Empty);
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
        }

        /// <summary>
        /// 绘制背景
        /// </summary>
        public override int DrawBackground(DrawingContext dc)
        {
            return 0;
        }

        /// <summary>
        /// 返回地址长度
        /// </summary>
        public override int CalculateAddrLen()
        {
            // Reserves two words at the widget's address.
            return 2;
        }

        /// <summary>
        /// 生成文件
        /// </summary>
        public override int Generate(int pageId, FileBuildTools buildTools)
        {
            return 0;
        }
    }
}
