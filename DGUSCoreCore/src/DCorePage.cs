/*
 * Base class for every page shown on a display. Initial stores the display, the URL and the canvas
 * to draw into. Every other member is an overridable hook whose base version does nothing and
 * reports that it is not supported: -1 for status results, null for lookups, 0 for
 * GetCurrPageParamInt and an empty rect for GetPageRect. DCoreDisplay forwards its page queries to
 * these hooks. The node editing hooks act on DCoreWidgetNode objects obtained from
 * GetTopNodeByPos, GetNodesByRect or AddNode.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using VeldeZa.Tools;
using DGUSIconLibrary;
using DGUSUtility.Common;
using GalroBex.Extra;
using GalroBex.Widgets;
using Newtonsoft.Json.Linq;

namespace DGUSCore.Core
{
    public abstract class DCorePage
    {
        public DCoreDisplay Display { get; private set; }

        public string Url { get; private set; }

        /// <summary>
        /// PageId is settable because DCoreDisplay renames the current page through
        /// OnPageIdChanged.
        /// </summary>
        public int PageId { get; set; }

        public Canvas ScreenCanvas { get; set; }

        public virtual int Initial(DCoreDisplay display, string url, Canvas canvas)
        {
            Display = display;
            Url = url;
            // A dialog passes its own page canvas here so the page renders inside the popup. A
            // null canvas targets the display's canvas.
            ScreenCanvas = canvas != null ? canvas : Display.Canvas;
            return 0;
        }
        public virtual int Destroy()
        {
            return 0;
        }

        public virtual void OnAddressValueChanged(DeviceAddressEventArgs eventArgs)
        {
        }

        public virtual void OnFilterCodeChanged(int filterCode)
        {

        }
        /// <summary>
        /// DCoreDisplay.GetCurrPageRect returns this empty rect as is whenever a page exists.
        /// </summary>
        public virtual Rect GetPageRect()
        {
            return new Rect(0, 0, 0, 0);
        }

        public virtual int SetCurrPageParamInt(string param, int value)
        {
            return -1;
        }

        /// <summary>
        /// The default of 0 cannot be told apart from a real value of zero.
        /// </summary>
        public virtual int GetCurrPageParamInt(string param)
        {
            return 0;
        }

        public virtual int SavePage(string url)
        {
            return -1;
        }

        public virtual int GetPageData(out string data)
        {
            data = null;
            return -1;
        }

        public virtual DCoreWidgetNode GetTopNodeByPos(int x, int y)
        {
            return null;
        }

        public virtual List<DCoreWidgetNode> GetNodesByRect(Rect rc)
        {
            return null;
        }

        public virtual int SetNodePosition(DCoreWidgetNode node, Rect rect)
        {
            return -1;
        }

        public virtual string GetNodeType(DCoreWidgetNode node)
        {
            return null;
        }

        public virtual string GetNodeString(DCoreWidgetNode node)
        {
            return null;
        }

        public virtual string GetNodeExtends(DCoreWidgetNode node)
        {
            return null;
        }

        public virtual int SetNodeExtends(DCoreWidgetNode node, string extends)
        {
            return -1;
        }

        public virtual int DeleteNode(DCoreWidgetNode node)
        {
            return -1;
        }

        /// <summary>
        /// The node is always set, and it is null on the -1 result.
        /// </summary>
        public virtual int AddNode(string data, Rect rect, out DCoreWidgetNode node)
        {
            node = null;
            return -1;
        }

        public virtual int LayerDown(DCoreWidgetNode node)
        {
            return -1;
        }

        public virtual int LayerUp(DCoreWidgetNode node)
        {
            return -1;
        }

        public virtual int LayerBottom(DCoreWidgetNode node)
        {
            return -1;
        }

        public virtual int LayerTop(DCoreWidgetNode node)
        {
            return -1;
        }

        public virtual int LockNode(DCoreWidgetNode node, bool locked)
        {
            return -1;
        }
    }
}
