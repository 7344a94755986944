/*
 * Loads one page from its JSON file into a JsonHelper, then builds a background and one canvas
 * widget for each entry of the "Widgets" array, keeping a DCoreWidgetNode for each in _nodes in
 * layer order. Adding, deleting and layer moves change the _nodes list, the JSON "Widgets" array
 * and the canvas together, so SavePage and GetPageData always write the edited document. After
 * every layer move, Panel z-indexes are renumbered from the _nodes order. A widget is shown only
 * when the bit numbered by its Classification is set in the display's NodeFilterCode. Initial must
 * run first, because the other methods read _jsonHelper.Root, Display and ScreenCanvas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VeldeZa.Tools;
using DGUSUtility.Common;
using DGUSUtility.Json;
using GalroBex.Widgets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DGUSCore.Core
{
    /// <summary>
    /// 通用页面类，所有页面的加载，保存，反序列化都由这里负责，外层不再关心具体的字段
    /// </summary>
    public class DCorePageImpl : DCorePage
    {
        /// <summary>
        /// Set by InitBackground; it stays null if that fails, and GetPageRect then falls back to
        /// the screen size.
        /// </summary>
        protected DCoreBackground Background { get; set; }

        /// <summary>
        /// Holds the parsed page document; its Root is what SavePage and GetPageData serialise, so
        /// page edits must be written into it.
        /// </summary>
        private readonly JsonHelper _jsonHelper = new JsonHelper();
        /// <summary>
        /// Widget nodes ordered bottom to top; index i gets z-index i + 1, and hit testing walks
        /// the list backwards.
        /// </summary>
        private readonly List<DCoreWidgetNode> _nodes = new List<DCoreWidgetNode>();

        /// <summary>
        /// 初始化背景
        /// </summary>
        /// <param name="jsonObject"></param>
        /// <returns></returns>
        protected int InitBackground(JObject jsonObject)
        {
            // Any exception while reading the key or building the background becomes -1; Initial
            // ignores this result, so the widgets still load.
            try
            {
                var bkString = jsonObject.Value<string>("Background");

                // Skip normal background for special pages
                if (Utility.IsKeyboardPageId(PageId) || Utility.IsUICFontPageId(PageId) || Utility.IsSlideIconPageId(PageId))
                {
                    // Keyboard, UIC font and slide-icon pages get a zero-sized background rect
                    // instead of a full-screen one.
                    Background = new DCoreBackground(new Rect(0, 0, 0, 0),
                        bkString, Display.CoreService.Project.ProjectDir);
                }
                else
                {
                    Background = new DCoreBackground(new Rect(0, 0, Display.CoreService.ScreenWidth(), Display.CoreService.ScreenHeight()),
                        bkString, Display.CoreService.Project.ProjectDir);
                }
                
                Canvas.SetLeft(Background, 0);
                Canvas.SetTop(Background, 0);
                // The background is added before any widget, so it is the first canvas child.
                ScreenCanvas.Children.Add(Background);

                return 0;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// 初始化控件
        /// </summary>
        /// <param name="jsonObject"></param>
        /// <returns></returns>
        private int InitWidget(JObject jsonObject)
        {
            var widget = DWidgetFactory.CreateWidget(jsonObject);
            if (widget == null)
            {
                // The factory gave no widget, so nothing is added to the canvas or to _nodes.
                return -1;
            }

            widget.Handlers += Display.OnWidgetEvent;

            widget.AddressController = Display.AddressController;

            // Bit test on the filter mask: Classification 3 gives 1 << 3 = 8; NodeFilterCode 5
            // (binary 101) & 8 = 0 hides the widget, while 12 & 8 = 8 leaves it as it is.
            if ((Display.CoreService.NodeFilterCode & (1 << (int) widget.Classification)) == 0)
            {
                widget.Visibility = Visibility.Hidden;
            }

            // Places the widget on the canvas at the X and Y of its Geometry.
            Canvas.SetLeft(widget, widget.Geometry.X);
            Canvas.SetTop(widget, widget.Geometry.Y);
            ScreenCanvas.Children.Add(widget);

            // The node is appended last, making it the top layer; AddNode relies on this when it
            // takes _nodes.Last().
            var node = new DCoreWidgetNode(this, widget);
            _nodes.Add(node);

            return 0;
        }

        /// <summary>
        /// 初始化页面
        /// </summary>
        /// <param name="display"></param>
        /// <param name="url"></param>
        /// <param name="canvas"></param>
        /// <returns></returns>
        public override int Initial(DCoreDisplay display, string url, Canvas canvas)
        {
            // Base initialisation runs before anything below reads Url, Display or ScreenCanvas.
            base.Initial(display, url, canvas);

            string jsonText;
            if (!PageFileBackupHelper.TryLoadWithBackup(Url, out jsonText, false))
            {
                // If the file and its backup cannot be loaded, the page has neither background nor
                // widgets.
                return -1;
            }
            _jsonHelper.InitFromText(jsonText);
            if (!_jsonHelper.Valid)
            {
                return -1;
            }

            // 初始化背景
            InitBackground(_jsonHelper.Root);

            // 初始化控件
            var widgets = (JArray) _jsonHelper.Root["Widgets"];
            // Failures from InitWidget are ignored, so an entry the factory rejects stays in the
            // JSON and is saved back, but it has no node.
            foreach (var widget in widgets)
            {
                InitWidget((JObject) widget);
            }

            return 0;
        }


        public override void OnAddressValueChanged( DeviceAddressEventArgs eventArgs)
        {
            foreach (var visualNode in _nodes)
            {
                // Every node gets the event in layer order, hidden widgets included.
                visualNode.Widget.OnAddressValueChanged( eventArgs);
            }
        }

        public override void OnFilterCodeChanged(int filterCode)
        {
            foreach (var visualNode in _nodes)
            {
                    var visibility = Visibility.Visible;
                    // Same bit test as in InitWidget, read from
                    // Display.CoreService.NodeFilterCode; unlike InitWidget, this also makes
                    // matching widgets visible again.
                    if ((Display.CoreService.NodeFilterCode & (1 << (int) visualNode.Widget.Classification)) == 0)
                    {
                        visibility = Visibility.Hidden;
                    }
                    visualNode.Widget.Visibility = visibility;

            }
        }

        #region 对象操作接口

        /// <summary>
        /// 获取页面大小区域
        /// </summary>
        /// <returns></returns>
        public override Rect GetPageRect()
        {
            if (Background == null)
            {
                return new Rect(0, 0, Display.CoreService.ScreenWidth(), Display.CoreService.ScreenHeight());
            }

            return new Rect(0, 0, Background.Width, Background.Height);
        }

        /// <summary>
        /// Only keyboard and UIC font pages accept a parameter, and only "Filter_Set" (an exact,
        /// case-sensitive match); it is written into the root JSON and so is saved with the page.
        /// </summary>
        public override int SetCurrPageParamInt(string param, int value)
        {
            if (Utility.IsKeyboardPageId(PageId))
            {
                if (param.Equals("Filter_Set"))
                {
                    _jsonHelper.Root[param] = value;

                    return 0;
                }
                return -1;
            }

            if (Utility.IsUICFontPageId(PageId))
            {
                if (param.Equals("Filter_Set"))
                {
                    _jsonHelper.Root[param] = value;

                    return 0;
                }
                return -1;
            }

            return -1;
        }


        public override int GetCurrPageParamInt(string param)
        {

            try
            {
                // Reads any top-level key of the page JSON; any exception while reading or
                // converting gives 0, so 0 cannot be told apart from a failed read.
                return  _jsonHelper.Root.Value<int>(param);
            }
            catch (Exception )
            {
                return 0;
            }
        }

        public override int SavePage(string url)
        {
            var saveTargetUrl = url;
            // A null or empty url saves over the page's own file.
            if (string.IsNullOrEmpty(saveTargetUrl))
            {
                saveTargetUrl = Url;
            }

            var jsonUIString = _jsonHelper.Root.ToString();

            // Write errors are not caught here and go to the caller.
            File.WriteAllText(saveTargetUrl, jsonUIString);

            return 0;
        }

        public override int GetPageData(out string data)
        {
            var jsonUIString = _jsonHelper.Root.ToString();
            if (string.IsNullOrEmpty(jsonUIString))
            {
                data = null;
                return -1;
            }

            data = jsonUIString;
            return 0;
        }

        public override DCoreWidgetNode GetTopNodeByPos(int x, int y)
        {
            // Scans from the top layer down and returns the first visible node whose Geometry
            // contains the point; Rect.Contains includes the edges, so (30,30) hits a widget at
            // (10,10) that is 20 by 20.
            for (var i = _nodes.Count - 1; i >= 0; i--)
            {
                if (_nodes[i].Widget.Visibility == Visibility.Hidden)
                {
                    continue;
                }

                var rc = _nodes[i].Widget.Geometry;
                if (rc.Contains(x, y))
                {
                    return _nodes[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Collects visible nodes whose whole Geometry lies inside rc, in bottom-to-top order;
        /// widgets that only partly overlap rc are left out.
        /// </summary>
        public override List<DCoreWidgetNode> GetNodesByRect(Rect rc)
        {
            var list = new List<DCoreWidgetNode>();

            foreach (var node in _nodes)
            {
                if (node.Widget.Visibility == Visibility.Hidden)
                {
                    continue;
                }

                if (!rc.Contains(node.Widget.Geometry))
                {
                    continue;
                }

                list.Add(node);
            }

            return list;
        }

        public override int SetNodePosition(DCoreWidgetNode node, Rect rect)
        {
            node.Widget.SetRect(rect);
            // The canvas attached Left and Top are what place the widget on screen, so they are
            // set along with SetRect.
            Canvas.SetLeft(node.Widget, rect.X);
            Canvas.SetTop(node.Widget, rect.Y);

            return 0;
        }

        public override string GetNodeType(DCoreWidgetNode node)
        {
            return node.Widget.Type;
        }

        public override string GetNodeString(DCoreWidgetNode node)
        {
            return node.Widget.JsonObject.ToString();
        }

        public override string GetNodeExtends(DCoreWidgetNode node)
        {
            // The cast gives null when "Extends" is missing, and the method then returns null; a
            // value that is not an object makes the cast throw.
            var extends = (JObject) node.Widget.JsonObject["Extends"];
            if (extends != null)
            {
                return extends.ToString();
            }

            return null;
        }

        public override int SetNodeExtends(DCoreWidgetNode node, string extends)
        {
            return node.Widget.SetExtendsString(extends);
        }

        /// <summary>
        /// Returns 0 whether or not the node was found.
        /// </summary>
        public override int DeleteNode(DCoreWidgetNode node)
        {
            var found = false;

            foreach (var visualNode in _nodes)
            {
                if (node != visualNode)
                {
                    continue;
                }
                found = true;

                // The loop breaks right after Remove, because the foreach would throw on its next
                // step once the list has changed.
                _nodes.Remove(visualNode);
                break;
            }

            if (found)
            {

                var jsonObject = node.Widget.JsonObject;

                var widgets = (JArray) _jsonHelper.Root["Widgets"];

                // JArray removes by instance, so this only matches when the widget's JsonObject is
                // the entry in the array itself.
                widgets.Remove(jsonObject);

                ScreenCanvas.Children.Remove(node.Widget);
            }

            return 0;
        }

        /// <summary>
        /// Parses the widget JSON, overwrites its geometry, builds the widget and only then appends
        /// the JSON, so a widget that fails to build never reaches the saved page; any exception
        /// returns -1 with node left null.
        /// </summary>
        public override int AddNode(string data, Rect rect, out DCoreWidgetNode node)
        {
            node = null;

            try
            {
                var jsonObject = JObject.Parse(data);

                if (jsonObject == null)
                {
                    return -1;
                }

                // The cast throws if "Base" is not an object; the catch below turns that into -1.
                var baseInfo = (JObject) jsonObject["Base"];
                if (baseInfo == null)
                {
                    return -1;
                }

                // Casting truncates the coordinates, so an X of 10.7 is stored as 10.
                baseInfo["X"] = (int) rect.X;
                baseInfo["Y"] = (int) rect.Y;
                baseInfo["W"] = (int) rect.Width;
                baseInfo["H"] = (int) rect.Height;

                // Other pages take a new project-wide control ID; keyboard and UIC font pages keep
                // the ID given in data.
                if (!Utility.IsKeyboardPageId(PageId) && !Utility.IsUICFontPageId(PageId))
                {
                    var widgetId = Display.CoreService.Project.GetNextControlID();
                    baseInfo["ID"] = widgetId;
                }

                var result = InitWidget(jsonObject);
                if (result != 0)
                {
                    return result;
                }
                node = _nodes.Last();

                
                    var widgets = (JArray) _jsonHelper.Root["Widgets"];
                    widgets.Add(jsonObject);

            }
            catch (Exception )
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Moves the node down to just below the nearest overlapping node beneath it. With
        /// [A,B,C,D], if D's Rect meets A and C, position ends at 2 and the list becomes [A,B,D,C].
        /// </summary>
        public override int LayerDown(DCoreWidgetNode node)
        {
            //查找
            var position = -1;

            var bFound = false;
            for (var i = 0; i < _nodes.Count; i++)
            {
                if (node == _nodes[i])
                {
                    bFound = true;
                    break;
                }

                //查找所有相交的控件
                if (node.Rect.IntersectsWith(_nodes[i].Rect))
                {
                    position = i;
                }
            }

            //没找到或者本身在最下方就退出
            if (!bFound || position < 0)
            {
                // The node is not in the list, or no node below it overlaps it.
                return 0;
            }

            var jsonObject = node.Widget.JsonObject;
            _nodes.Remove(node);
            // Position is below the node's old index, so removing the node first does not shift
            // the target.
            _nodes.Insert(position, node);

            var widgets = (JArray) _jsonHelper.Root["Widgets"];

            widgets.Remove(jsonObject);

            widgets.Insert(position, jsonObject);

        
            ScreenCanvas.Children.Remove(node.Widget);
            ScreenCanvas.Children.Insert(position, node.Widget);

            //设置图层编号
            for (var i = 0; i < _nodes.Count; i++)
            {
                // Draw order comes from these z-indexes, which follow the _nodes order; starting
                // at 1 keeps every widget above any child left at z-index 0.
                Panel.SetZIndex(_nodes[i].Widget, i + 1);
            }

            return 0;
        }

        /// <summary>
        /// Moves the node up to just above the first overlapping node above it. With [A,B,C,D], if
        /// A meets C at index 2, removing A gives [B,C,D] and inserting at 2 gives [B,C,A,D].
        /// </summary>
        public override int LayerUp(DCoreWidgetNode node)
        {
            //查找
            var position = -1;
            var bFound = false;

            for (var i = 0; i < _nodes.Count; i++)
            {
                if (node == _nodes[i])
                {
                    bFound = true;
                    continue;
                }

                // Only nodes that come after the node itself are candidates.
                if (!bFound)
                {
                    continue;
                }

                //查找所有相交的控件
                if (!node.Rect.IntersectsWith(_nodes[i].Rect))
                {
                    continue;
                }

                position = i;
                break;
            }

            //没找到或者本身在最上方就退出
            if (!bFound || position < 0)
            {
                return 0;
            }

            var jsonObject = node.Widget.JsonObject;
            _nodes.Remove(node);
            // Because the node was removed from below position, inserting at position puts it just
            // after the overlapping node.
            _nodes.Insert(position, node);

            var widgets = (JArray) _jsonHelper.Root["Widgets"];

            widgets.Remove(jsonObject);

            widgets.Insert(position, jsonObject);

            ScreenCanvas.Children.Remove(node.Widget);
            ScreenCanvas.Children.Insert(position, node.Widget);

            //设置图层编号
            for (var i = 0; i < _nodes.Count; i++)
            {
                Panel.SetZIndex(_nodes[i].Widget, i + 1);
            }

            return 0;
        }

        /// <summary>
        /// Moves the node to index 0 in all three orders, whatever it overlaps; if it is missing or
        /// already at the bottom, nothing changes.
        /// </summary>
        public override int LayerBottom(DCoreWidgetNode node)
        {
            if (!_nodes.Contains(node))
            {
                return 0;
            }

            var index = _nodes.IndexOf(node);
            var bottomIndex = 0;
            if (index == bottomIndex)
            {
                return 0;
            }

            var jsonObject = node.Widget.JsonObject;
            _nodes.RemoveAt(index);
            _nodes.Insert(bottomIndex, node);

            var widgets = (JArray) _jsonHelper.Root["Widgets"];


            // Removal is by object, so it does not rely on the JSON array having the same order as
            // the node list.
            widgets.Remove(jsonObject);
      
            widgets.Insert(bottomIndex, jsonObject);

            ScreenCanvas.Children.Remove(node.Widget);
            ScreenCanvas.Children.Insert(bottomIndex, node.Widget);

            //设置图层编号
            for (var i = 0; i < _nodes.Count; i++)
            {
                Panel.SetZIndex(_nodes[i].Widget, i + 1);
            }

            return 0;
        }

        /// <summary>
        /// Moves the node to the end of all three orders, making it the top layer; if it is missing
        /// or already on top, nothing changes.
        /// </summary>
        public override int LayerTop(DCoreWidgetNode node)
        {
            if (!_nodes.Contains(node))
            {
                return 0;
            }

            var index = _nodes.IndexOf(node);
            var topIndex = (_nodes.Count - 1);
            if (index == topIndex)
            {
                return 0;
            }

            var jsonObject = node.Widget.JsonObject;
            _nodes.RemoveAt(index);
            _nodes.Add(node);

            var widgets = (JArray) _jsonHelper.Root["Widgets"];
         

            widgets.Remove(jsonObject);
        
            widgets.Add(jsonObject);

            ScreenCanvas.Children.Remove(node.Widget);
            ScreenCanvas.Children.Add(node.Widget);

            //设置图层编号
            for (var i = 0; i < _nodes.Count; i++)
            {
                Panel.SetZIndex(_nodes[i].Widget, i + 1);
            }

            return 0;
        }

        public override int LockNode(DCoreWidgetNode node, bool locked)
        {
            node.Widget.SetLocked(locked);
            return 0;
        }


        #endregion
    }
}
