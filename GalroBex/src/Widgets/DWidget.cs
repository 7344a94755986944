/*
 * Defines the base control for editor widgets, backed by a JSON object with a "Base" section
 * (position, size, name, lock, ID) and an "Extends" section (device addresses and options).
 * Initial(baseAttr, name) copies the base values into properties, then reads Extends and asks
 * subclass hooks for the mode, address length and channel, in that order. SetName, SetRect,
 * SetLocked and SetAddresses write changes back into the JSON so it stays in step with the
 * properties. Protected helpers draw the edit-mode mask and text for subclasses. AddIconFile and
 * AddGroupIconFile lay transparent icons over the matching crop of the page background and encode
 * them as JPEG before handing them to the icon builder.
 */
using VeldeZa.Tools;
using DGUSUtility.Common;
using DGUSUtility.Tools;
using GalroBex.Attribute;
using DGUSIconLibrary;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GalroBex.Widgets
{
    public class DWidgetIconSource
    {
        public string Icon;
        public string RealUrl;
        public BitmapSource ImageData;
    }

    /// <summary>
    /// Carries the same three fields as DWidgetIconSource plus a 16-bit Value.
    /// </summary>
    public class DWidgetIconSourceEx
    {
        public UInt16 Value;
        public string Icon;
        public string RealUrl;
        public BitmapSource ImageData;
    }

    /// <summary>
    /// Payload passed to DWidget.Handlers; both values are fixed by the constructor.
    /// </summary>
    public class DWidgetEventArgs : EventArgs
    {
        public int Command { get; private set; }
        public string Param { get; private set; }

        public DWidgetEventArgs(int cmd, string param)
        {
            Command = cmd;
            Param = param;
        }
    }

    public class DWidget : Control
    {
        /// <summary>
        /// Raised only through NotifyHandler, which can drop keyboard-show commands.
        /// </summary>
        public event EventHandler<DWidgetEventArgs> Handlers;

        public UInt32 ID { get; private set; }
        public string Type { get; private set; }
        public string Name { get; private set; }
        /// <summary>
        /// The setter calls InvalidateVisual, so every geometry change done through SetRect or
        /// Initial triggers a redraw.
        /// </summary>
        public Rect Geometry { get{ return _geometry; }private set{ _geometry = value; InvalidateVisual();}}
        public Int64 BoundID { get; private set; }
        public UInt16 Mode { get; set; }
        public UInt16 AddrLen { get; set; }
        /// <summary>
        /// Null when the key is missing from Extends; if Extends itself is missing, these keep
        /// their earlier values.
        /// </summary>
        public UInt16? VP { get; private set; }
        public UInt16? SP { get; private set; }
        /// <summary>
        /// Falls back to VP and then to 0 when Extends has no VP_Dp, and SetAddresses can set it on
        /// its own.
        /// </summary>
        public UInt16 VP_Dp { get; private set; }
        public UInt16 Device_ID { get; private set; }
        public UInt16 VP_Located { get; private set; }
        public UInt16 VP_Data_Type { get; private set; }
        public UInt16? Auto_SP { get; private set; }
        public UInt16? KV { get; private set; }
        public UInt16? CHANEL { get; private set; }
        public bool Locked { get; private set; }
        private Rect _geometry;
        public DWidgetClassification Classification { get; protected set; }
        public DWidgetDisplayMode DisplayMode { get; set; }
        /// <summary>
        /// The backing document: the Set* methods edit it in place, so reading it back gives the
        /// current state of the widget.
        /// </summary>
        public JObject JsonObject { get; private set; }
        public DeviceAddressController AddressController { get; set; }

        /// <summary>
        /// Reads nothing from the JSON; the properties stay at defaults until Initial(baseAttr,
        /// name) is called.
        /// </summary>
        public DWidget(string type, JObject jsonObj)
        {
            Type = type;
            DisplayMode = DWidgetDisplayMode.Default;
            JsonObject = jsonObj;
        }

        public virtual void OnAddressValueChanged(DeviceAddressEventArgs eventArgs) { }

        /// <summary>
        /// Null or empty names are ignored. Without a Base object only the property changes.
        /// </summary>
        public void SetName(string newName)
        {
            if (String.IsNullOrEmpty(newName))
                return;
            if (JsonObject["Base"] is JObject baseToken)
                baseToken["Name"] = newName;
            Name = newName;
        }

        /// <summary>
        /// Requires a Base object, with no check for it as SetName has. The JSON gets truncated
        /// integers while Geometry keeps the exact rect: X 10.7 is stored as 10.
        /// </summary>
        public void SetRect(Rect rect)
        {
            var baseToken = (JObject)JsonObject["Base"];
            baseToken["X"] = (int)rect.X;
            baseToken["Y"] = (int)rect.Y;
            baseToken["W"] = (int)rect.Width;
            baseToken["H"] = (int)rect.Height;
            Geometry = rect;
        }

        /// <summary>
        /// Stored as 1 or 0, matching Initial, which treats only 1 as locked.
        /// </summary>
        public void SetLocked(bool locked)
        {
            var baseToken = (JObject)JsonObject["Base"];
            
            baseToken["Lock"] = locked ? 1 : 0;
            Locked = locked;
        }

        /// <summary>
        /// Missing keys default to 0 or an empty string. A missing Base gives null, and so does any
        /// exception, such as Base not being an object or a value failing conversion.
        /// </summary>
        public DWidgetAttrBase? GetBaseAttributes()
        {
            try
            {
                var baseToken = (JObject)JsonObject["Base"];
                if (baseToken == null)
                {
                    return null;
                }

                return new DWidgetAttrBase
                {
                    X = baseToken["X"]?.Value<double>() ?? 0,
                    Y = baseToken["Y"]?.Value<double>() ?? 0,
                    W = baseToken["W"]?.Value<double>() ?? 0,
                    H = baseToken["H"]?.Value<double>() ?? 0,
                    Type = baseToken["Type"]?.Value<string>() ?? "",
                    Name = baseToken["Name"]?.Value<string>() ?? "",
                    Lock = baseToken["Lock"]?.Value<int>() ?? 0,
                    ID = (baseToken["ID"]?.Value<UInt32>()) ?? 0
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The name argument is used instead of baseAttr.Name. Geometry and ID must be set before
        /// InitializeFromJson so subclass hooks can read them. Always returns 0.
        /// </summary>
        public int Initial(DWidgetAttrBase baseAttr, string name)
        {
            Geometry = new Rect(baseAttr.X, baseAttr.Y, baseAttr.W, baseAttr.H);
            Locked = baseAttr.Lock == 1;
            Name = name;
            ID = baseAttr.ID;
            InitializeFromJson();
            // With DISPLAY_MODE 1, display-class widgets stop receiving mouse input, so clicks go
            // to what lies below them.
            if (Classification == DWidgetClassification.Display && GlobalParameters.GetIntParam(GlobalParamType.DISPLAY_MODE) == 1)
            {
                IsHitTestVisible = false;
            }
            return 0;
        }

        /// <summary>
        /// Reads Extends, then derives Mode, Type, AddrLen and CHANEL. The hooks run after the
        /// address fields are loaded, so overrides can use them.
        /// </summary>
        private void InitializeFromJson()
        {

            if (JsonObject["Extends"] is JObject extends)
            {
                BoundID = extends["Bound_ID"]?.Value<Int64>() ?? 0;
                VP = extends["VP"]?.Value<UInt16>();
                SP = extends["SP"]?.Value<UInt16>();
                Auto_SP = extends["Auto_SP"]?.Value<UInt16>();
                KV = extends["KV"]?.Value<UInt16>();
                // For example, Extends {"VP":4096} with no VP_Dp gives VP_Dp 4096, and with
                // neither key it gives 0.
                VP_Dp = extends["VP_Dp"]?.Value<UInt16?>() ?? VP ?? 0;
                // Device_ID and VP_Located default to 1 when absent, not to 0.
                Device_ID = extends["Device_ID"]?.Value<UInt16>() ?? 1;
                VP_Located = extends["VP_Located"]?.Value<UInt16>() ?? 1;
                VP_Data_Type = extends["VP_Data_Type"]?.Value<UInt16>() ?? 0;
                // Stored values above 1 move up by one: 2 becomes 3 and 5 becomes 6, while 0 and 1
                // stay as they are.
                if (VP_Data_Type > 1)
                {
                    VP_Data_Type++;
                }
            }


            //读取Mode
            Mode = (UInt16)ReturnMode();
            // The renaming only matches the plain base names. A widget already renamed, for
            // example to IconDisplay2, is not renamed again, and Mode values with no case keep the
            // original Type.
            if (Mode != 0)
            {
                //按Mode切换Type
                if (Type == "IconDisplay")
                {
                    switch (Mode)
                    {
                        case 1: Type = "IconDisplay1"; break;
                        case 2: Type = "IconDisplay2"; break;
                        case 3: Type = "IconDisplay3"; break;
                    }
                }
                if (Type == "DigitalVideo")
                {
                    switch (Mode)
                    {
                        case 1: Type = "DigitalVideo1"; break;
                    }
                }
            }
            //计算 AddrLen
            AddrLen = (UInt16)CalculateAddrLen();
            // 计算 CHANEL
            CHANEL = (UInt16)CalculateCHANEL();
        }

        /// <summary>
        /// Replaces the whole Extends object and then calls the parameterless Initial hook, not
        /// InitializeFromJson, so VP, SP and the other address properties change here only if a
        /// subclass override reloads them. Returns 0 on success and -1 when parsing fails,
        /// including text that is valid JSON but not an object.
        /// </summary>
        public int SetExtendsString(string text)
        {
            try
            {
                JObject extendsObj = JObject.Parse(text);
                if (extendsObj != null)
                {
                    JsonObject["Extends"] = extendsObj;
                    Initial();
                    InvalidateVisual();
                    return 0;
                }
            }
            catch (Exception)
            {
                return -1;
            }
            return -1;
        }

        /// <summary>
        /// Hook for subclasses to rebuild their own state from JsonObject; the base does nothing.
        /// </summary>
        public virtual int Initial() { return 0; }

        public virtual int DrawBackground(DrawingContext dc) { return 0; }
        /// <summary>
        /// A null vp or vp_dp leaves that value alone. An SP of null or 0 is ignored, so SP cannot
        /// be reset to 0 through this method. A missing Extends object is created and attached.
        /// </summary>
        public void SetAddresses(UInt16? vp, UInt16? sp, UInt16? vp_dp = null)
        {
            var extends = JsonObject["Extends"] as JObject ?? new JObject();
            //设置 JsonString
            if (vp != null)
            {
                VP = vp;
                extends["VP"] = vp.Value;
            }
            if (sp != null && sp.Value != 0)
            {
                SP = sp;
                extends["SP"] = sp.Value;
            }
            if (vp_dp != null)
            {
                VP_Dp = vp_dp.Value;
                extends["VP_Dp"] = vp_dp.Value;
            }
            JsonObject["Extends"] = extends;
            
        }

        public virtual int CalculateCHANEL() { return 0; }
        public virtual int ReturnMode() { return 0; }

        public virtual int CalculateAddrLen() { return 0; }

        /// <summary>
        /// Build hook for subclasses; the base adds nothing and returns 0.
        /// </summary>
        public virtual int Generate(int pageId, FileBuildTools buildTools) { return 0; }

        /// <summary>
        /// Does nothing without subscribers. Keyboard-show requests are dropped while the keyboard
        /// input controller reports IsStart, so a second keyboard is not opened over the first.
        /// </summary>
        protected void NotifyHandler(int cmd, string param)
        {
            if (Handlers != null)
            {
                if(cmd == (int)EventCommand.CMD_KEYBOARD_SHOW && KeyboardInputController.GetInstance().IsStart)
                {
                    return;
                }
                Handlers(this, new DWidgetEventArgs(cmd, param));
            }
        }

        /// <summary>
        /// In edit mode (DISPLAY_MODE 0), outside thumbnails, draws a translucent fill: blue for
        /// display widgets and yellow for the rest. In DISPLAY_MODE 1 it draws a fully transparent
        /// rectangle; a non-null brush still counts for WPF hit testing, so the widget's whole area
        /// stays clickable.
        /// </summary>
        protected void DrawDefaultMask(DrawingContext dc)
        {
            if (GlobalParameters.GetIntParam(GlobalParamType.DISPLAY_MODE) == 0 && DisplayMode != DWidgetDisplayMode.Thumbnail)
            {
                Color fillColor;
                if (Classification == DWidgetClassification.Display)
                {
                    fillColor = Color.FromArgb(128, 135, 206, 235);
                }
                else
                {
                    fillColor = Color.FromArgb(128, 255, 255, 0);
                }
                // The 0.5 offset puts the 1-pixel pen on pixel centres, and the minus 1 keeps the
                // stroke inside the widget bounds.
                var widgetFence = new Rect(0.5, 0.5, Geometry.Width - 1, Geometry.Height - 1);
                Pen borderPen = new Pen(new SolidColorBrush(Colors.White), 1d);

                dc.DrawRectangle(new SolidColorBrush(fillColor), borderPen, widgetFence);
                if (CanvasDrawingSettings.IsDrawText)
                {
                    // The label is "ID-Name", or "ID-Type" when the name is empty, for example
                    // "7-IconDisplay1".
                    FormattedText widgetIdText = new FormattedText(
                                                                    String.IsNullOrEmpty(Name) ? String.Format("{0}-{1}", ID, Type):String.Format("{0}-{1}", ID, Name),
                                                                    CultureInfo.CurrentCulture,
                                                                    FlowDirection.LeftToRight,
                                                                    new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                                                                    12,
                                                                    new SolidColorBrush(Color.FromArgb(255, 255, 0, 0)),
                                                                    96);
                    // The label sits above the top edge, outside the widget's own bounds, and a
                    // short white tick joins it to the border.
                    Point positionPoint = new Point(widgetFence.X + 1, widgetFence.Y - widgetIdText.Height + 2);
                    dc.DrawLine(borderPen, new Point(widgetFence.X, widgetFence.Y - widgetIdText.Height + 6), new Point(widgetFence.X, widgetFence.Y));
                    dc.DrawText(widgetIdText, positionPoint);
                }
            }
            else if (GlobalParameters.GetIntParam(GlobalParamType.DISPLAY_MODE) == 1)
            {
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(0, 255, 255, 255)), null, new Rect(0, 0, Geometry.Width, Geometry.Height));
            }
        }
        /// <summary>
        /// color is read as 0xRRGGBB, and any higher byte is ignored: 0xFF8000 gives R 255, G 128,
        /// B 0. Returns -1 when emSize is 0 or less.
        /// </summary>
        protected int DrawText(DrawingContext dc, Point point, int color, string text, int emSize, FlowDirection direction, int fontLib)
        {
            if (emSize <= 0)
            {
                return -1;
            }

            byte red = (byte)((color >> 16) & (0xFF));
            byte green = (byte)((color >> 8) & (0xFF));
            byte blue = (byte)((color) & (0xFF));

            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(red, green, blue));

            FormattedText formattedText = new FormattedText(
                                                            text,
                                                            CultureInfo.CurrentCulture,
                                                            direction,
                                                            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                                                            emSize,
                                                            brush,
                                                            96);
            // The glyph bounds start below the top of the line box, so moving up by Top places the
            // visible ink, not the line box, at point.Y.
            Rect textRect = formattedText.BuildGeometry(new Point(0, 0)).Bounds;
            // 获取文本几何形状在垂直方向上的偏移量
            double verticalOffset = textRect.Top;

            // 调整文本位置
            Point adjustedPoint = new Point(point.X, point.Y - verticalOffset);
            dc.DrawText(formattedText, adjustedPoint);

            return 0;
        }

        /// <summary>
        /// Outputs 0 by 0 when emSize is 0 or less. The sizes are truncated to int and use the line
        /// box, not the glyph bounds that DrawText aligns to.
        /// </summary>
        protected void GetTextSize(string text, int emSize, out int width, out int height)
        {
            width = height = 0;

            if (emSize <= 0)
            {
                return;
            }

            FormattedText formattedText = new FormattedText(
                                                            text,
                                                            CultureInfo.CurrentCulture,
                                                            FlowDirection.LeftToRight,
                                                            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                                                            emSize,
                                                            Brushes.White,
                                                            96);
            width = (int)formattedText.Width;
            height = (int)formattedText.Height;
        }

        /// <summary>
        /// Uses the same GetFormattedText settings as DrawSystemText, so the measured size matches
        /// what is drawn. A font size of 0 or less gives 0 by 0.
        /// </summary>
        protected void GetSystemTextSize(string text, string fontFamily, int fontSize, int fontItalic, int fontBold, int underline, out int width, out int height)
        {
            width = height = 0;

            FormattedText? formattedText = GetFormattedText(text, fontFamily, fontSize, fontItalic, fontBold, underline);

            if (formattedText == null)
            {
                return;
            }

            width = (int)formattedText.Width;
            height = (int)formattedText.Height;
        }

        /// <summary>
        /// Any nonzero flag switches its style on, and it applies to the whole string. Returns null
        /// when fontSize is 0 or less.
        /// </summary>
        private FormattedText? GetFormattedText(string text, string fontFamily, int fontSize, int fontItalic, int fontBold, int underline)
        {
            if (fontSize <= 0)
            {
                return null;
            }

            FormattedText formattedText = new FormattedText(
                                                            text,
                                                            CultureInfo.CurrentCulture,
                                                            FlowDirection.LeftToRight,
                                                            new Typeface(new FontFamily(fontFamily), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                                                            fontSize,
                                                            Brushes.Black,
                                                            96);

            if(fontItalic != 0)
            {
                formattedText.SetFontStyle(FontStyles.Italic);
            }
            if (fontBold != 0)
            {
                formattedText.SetFontWeight(FontWeights.Bold);
            }
            if (underline != 0)
            {
                formattedText.SetTextDecorations(TextDecorations.Underline);
            }

            return formattedText;
        }

        /// <summary>
        /// Unlike DrawText, this draws at the point with no glyph-offset adjustment. It uses the
        /// same 0xRRGGBB color decoding and returns -1 when the size is invalid.
        /// </summary>
        protected int DrawSystemText(DrawingContext dc, Point point, int color, string text, string fontFamily, int fontSize, int fontItalic, int fontBold, int underline)
        {
            FormattedText? formattedText = GetFormattedText(text, fontFamily, fontSize, fontItalic, fontBold, underline);
            
            if(formattedText == null)
            {
                return -1;
            }

            byte red = (byte)((color >> 16) & (0xFF));
            byte green = (byte)((color >> 8) & (0xFF));
            byte blue = (byte)((color) & (0xFF));

            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(red, green, blue));

            formattedText.SetForegroundBrush(brush);

            dc.DrawText(formattedText, point);

            return 0;
        }

        /// <summary>
        /// An icon missing from the library, or one with no transparency, is added by path and the
        /// builder's result is returned. A transparent icon is flattened onto the background crop
        /// under the widget, encoded as JPEG and added as a one-entry group, and the index of the
        /// new entry is returned.
        /// </summary>
        public int AddIconFile(string filePath, FileBuildTools buildTools)
        {
            var iconSource = IconLibrary.GetIcon(filePath);
            if (iconSource == null)
            {
                return buildTools.IconICLBuilder.AddFile(filePath);
            }
            if(!BitmapUtility.HasTransparence(iconSource))
            {
                return buildTools.IconICLBuilder.AddFile(filePath);
            }
            // Requires the widget rect to lie inside the background image; nothing here clamps it,
            // unlike AddGroupIconFile.
            var BackgroundImage = new CroppedBitmap(buildTools.BackgroundImage, new Int32Rect((int)Geometry.X, (int)Geometry.Y, (int)Geometry.Width, (int)Geometry.Height));
            var drawingVisual = new DrawingVisual();
            using (var dc = drawingVisual.RenderOpen())
            {
                dc.DrawImage(BackgroundImage, new Rect(0, 0, (int)Geometry.Width, (int)Geometry.Height));
                // The icon is drawn at its pixel size from the top-left corner; anything beyond
                // the widget size is cut off by the widget-sized render target.
                dc.DrawImage(iconSource, new Rect(0, 0, iconSource.PixelWidth, iconSource.PixelHeight));
            }
            var finalBitmap = new RenderTargetBitmap((int)Geometry.Width, (int)Geometry.Height, 96, 96, PixelFormats.Pbgra32);
            finalBitmap.Render(drawingVisual);
            // JPEG quality comes from the global settings, with 75 as the default.
            int quality = GlobalParameters.GetIntParam(GlobalParamType.JPEG_QUALITY, 75);
            var jpegData = JpegHelper.ConvertToJpeg444(finalBitmap, quality);
            List<byte[]> encodedData = new List<byte[]>();
            encodedData.Add(jpegData);
            buildTools.IconICLBuilder.AddGroupFile(encodedData, out int iconLibIndex);
            return iconLibIndex;
        }


        /// <summary>
        /// 全部使用groupfile加载图标
        /// 之后 1ms逻辑 会根据图标大小执行自动拆分
        /// </summary>
        /// <param name="filePaths">图标数组</param>
        /// <param name="buildTools">构建工具</param>
        /// <param name="startIconId">索引</param>
        /// <returns></returns>
        public int AddGroupIconFile(List<string> filePaths, FileBuildTools buildTools, out int startIconId)
        {
            // Each path adds exactly one entry, so list positions match input order. An icon that
            // cannot be loaded adds a null entry and keeps its place.
            startIconId = -1;
            List<byte[]> imageBytes = new List<byte[]>();
            bool hasTransparence = false;
            // 处理每个文件路径
            foreach (string filePath in filePaths)
            {
                var iconSource = IconLibrary.GetIcon(filePath);
                if (iconSource == null)
                {
                    imageBytes.Add(null);
                    continue;
                }
                //检查透明 先抠图
                if (BitmapUtility.HasTransparence(iconSource))
                {
                    hasTransparence = true;
                    // Uses the larger of the widget size and the icon size, then clamps to the
                    // background edge. Example: a 100-wide widget at X 750 on an 800-wide
                    // background with a 120-wide icon gives 120, which is clamped to 50.
                    var _width = (int)Geometry.Width < iconSource.PixelWidth ? iconSource.PixelWidth : (int)Geometry.Width;
                    var _height = (int)Geometry.Height < iconSource.PixelHeight ? iconSource.PixelHeight : (int)Geometry.Height;
                    if ((int)Geometry.X + _width > buildTools.BackgroundImage.PixelWidth)
                    {
                        _width = buildTools.BackgroundImage.PixelWidth - (int)Geometry.X;
                    }
                    if ((int)Geometry.Y + _height > buildTools.BackgroundImage.PixelHeight)
                    {
                        _height = buildTools.BackgroundImage.PixelHeight - (int)Geometry.Y;
                    }
                    var BackgroundImage = new CroppedBitmap(buildTools.BackgroundImage, new Int32Rect((int)Geometry.X, (int)Geometry.Y, _width, _height));
                    var drawingVisual = new DrawingVisual();
                    using (var dc = drawingVisual.RenderOpen())
                    {
                        dc.DrawImage(BackgroundImage, new Rect(0, 0, _width, _height));
                        dc.DrawImage(iconSource, new Rect(0, 0, iconSource.PixelWidth, iconSource.PixelHeight));
                    }
                    // The output keeps the icon's own size, whatever size the background crop has.
                    var finalBitmap = new RenderTargetBitmap(iconSource.PixelWidth, iconSource.PixelHeight, 96, 96, PixelFormats.Pbgra32);
                    finalBitmap.Render(drawingVisual);
                    iconSource = finalBitmap;
                }
                // Each non-null entry is a JPEG, so transparent and opaque icons end up in the
                // same format inside the group.
                int quality = GlobalParameters.GetIntParam(GlobalParamType.JPEG_QUALITY, 75);
                var jpegData = JpegHelper.ConvertToJpeg444(iconSource, quality);
                imageBytes.Add(jpegData);
            }
            if (!hasTransparence)
            {
                //如果没有带透明
                //加载路径导致图标异常 小于64文件大小的可能性
                return buildTools.IconICLBuilder.AddGroupFile(imageBytes, out startIconId);
            }
            return buildTools.IconICLBuilder.AddGroupFile(imageBytes, out startIconId);
        }
    }
}
