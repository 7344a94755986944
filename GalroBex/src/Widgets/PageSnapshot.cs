/*
 * Renders pages described by JSON files under ProjectDir/Pages into bitmaps. Normal and long pages
 * layer a background (a PNG from the Out folder, else an IconLibrary image, else a fill) under
 * each visible widget built by DWidgetFactory. Everything is wrapped in VisualHost on an
 * off-screen Canvas that is laid out by hand and rendered to a RenderTargetBitmap. CaptureRegion
 * renders normal pages on the UI thread, keeps them per page ID in a lock-guarded cache and crops
 * from them; ClearCache must run when page data changes, or stale renders are reused.
 * CaptureWheelIconsOnly instead crops widget-sized slices from the bare background.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Newtonsoft.Json.Linq;
using DGUSIconLibrary;
using DGUSUtility.Common;

namespace GalroBex.Widgets
{
    /// <summary>
    /// 页面快照工具 - 用于获取页面的完整渲染图片
    /// </summary>
    public static class PageSnapshot
    {
        /// <summary>
        /// 直接从磁盘加载并渲染长页面，不依赖 _pageCache
        /// 用于上下文菜单抓取背景图
        /// </summary>
        public static RenderTargetBitmap LoadAndRenderLongPage(int pageId)
        {
            pageId += 3000; // 长页面偏移 +3000（例如 1001 → 4001）
            // The same four-digit name selects both Pages/<id>.json and Out/<id>.png below.
            string pageIdStr = pageId.ToString("D4"); // 4位：4001
            
            string projectDir = DWidgetFactory.ProjectDir;
            // Without a project directory there is nothing to load, so the method returns null
            // before touching the file system. It does the same when the page JSON is missing.
            if (string.IsNullOrEmpty(projectDir)) return null;

            string jsonPath = Path.Combine(projectDir, "Pages", pageIdStr + ".json");
            if (!File.Exists(jsonPath)) return null;

            try
            {
                // 1. 构建背景
                string outPngPath = Path.Combine(projectDir, "Out", pageIdStr + ".png");
                BitmapSource bgBitmap = null;

                // A rendered PNG in Out takes priority. A load failure leaves bgBitmap null, so
                // the icon-library and white fallbacks below still apply.
                if (File.Exists(outPngPath)) 
                {
                    try 
                    {
                        bgBitmap = LoadImageFromFile(outPngPath);
                    }
                    catch (Exception) { }
                }

                // 读配置
                string jsonContent = File.ReadAllText(jsonPath);
                JObject json = JObject.Parse(jsonContent);
                JArray widgetsArray = json["Widgets"] as JArray;
                
                // 如果没有 Out 背景图或加载失败，才使用图标库
                string bgSetting = json["Background"]?.Value<string>() ?? string.Empty;
                // A value starting with "#" is a colour, not an icon name, so it is not looked up.
                // Unlike in LoadAndRenderPage, such a colour is not drawn here, and the page falls
                // through to the white fill.
                if (bgBitmap == null && !string.IsNullOrEmpty(bgSetting) && !bgSetting.StartsWith("#"))
                {
                    bgBitmap = IconLibrary.GetIcon(bgSetting);
                }
                
                // The fill is one screen wide and two screens tall, for example 800×960 with the
                // default 800×480, and stands in as the long page's size when no image exists.
                if (bgBitmap == null)
                {
                    // 创建白底，强制清除透明背景
                    bgBitmap = CreateSolidColorBitmap(GlobalParameters.GetIntParam(GlobalParamType.ScreenWidth, 800), GlobalParameters.GetIntParam(GlobalParamType.ScreenHeight, 480) * 2, Colors.White);
                }

                // 获取长页面尺寸
                int pageWidth = bgBitmap.PixelWidth;
                int pageHeight = bgBitmap.PixelHeight;
                
                // 2. 创建画布4001（长页面）
                Canvas snapshotCanvas = new Canvas();
                snapshotCanvas.Width = pageWidth; 
                snapshotCanvas.Height = pageHeight;
                snapshotCanvas.Background = Brushes.Transparent;

                // 3. 在 4001 上渲染背景
                DrawingVisual bgVisual = new DrawingVisual();
                using (DrawingContext dc = bgVisual.RenderOpen())
                {
                    // The image is drawn at its pixel size in device-independent units. With the
                    // 96 DPI render target below, one unit is one pixel, so nothing is rescaled.
                    dc.DrawImage(bgBitmap, new Rect(0, 0, pageWidth, pageHeight));
                }
                // VisualHost has no Canvas position set, so its content is drawn from the canvas
                // origin. It carries the visual but performs no layout of its own.
                snapshotCanvas.Children.Add(new VisualHost(bgVisual));

                // 4. 在 4001 上渲染所有控件
                if (widgetsArray != null)
                {
                    foreach (var item in widgetsArray)
                    {
                        try
                        {
                            // Each array entry is re-serialised to text and parsed again by the
                            // string overload, so a bad entry yields null and is skipped rather
                            // than aborting the loop. The try/catch covers exceptions from layout.
                            var widget = DWidgetFactory.CreateWidget(item.ToString());
                            // Widgets whose Visibility is Hidden or Collapsed are left out of the
                            // image.
                            if (widget == null || ShouldSkipWidget(widget)) continue;
                            
                            // 这里的控件坐标是 4000 系列的绝对坐标
                            widget.DisplayMode = DWidgetDisplayMode.Thumbnail;
                            widget.Measure(new Size(pageWidth, pageHeight));
                            widget.Arrange(new Rect(widget.Geometry.X, widget.Geometry.Y, widget.Geometry.Width, widget.Geometry.Height));
                            
                            // Widgets are added after the background, so they paint on top of it,
                            // in Widgets array order. Later entries cover earlier ones where they
                            // overlap.
                            snapshotCanvas.Children.Add(new VisualHost(widget));
                        }
                        catch (Exception) { }
                    }
                }
                
                // 5. 确保整个大复合体完全布局
                snapshotCanvas.Measure(new Size(pageWidth, pageHeight));
                snapshotCanvas.Arrange(new Rect(0, 0, pageWidth, pageHeight));

                // 6. 在内存里面渲染
                RenderTargetBitmap rtb = new RenderTargetBitmap(
                    pageWidth, 
                    pageHeight, 
                    96, 96, 
                    PixelFormats.Pbgra32);
                rtb.Render(snapshotCanvas);
                
                // The result is neither frozen nor stored in _pageCache; each call reloads
                // everything from disk.
                return rtb;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// 仅抓取图标的独立位图（GuiData_Wheel专用）
        /// </summary>
        public static Dictionary<string, BitmapSource> CaptureWheelIconsOnly(int pageId)
        {
            // This single empty dictionary is returned on every failure path, so callers get an
            // empty result rather than null.
            var emptyResult = new Dictionary<string, BitmapSource>();

            // Boot Page 逻辑：GuiData_Wheel 接口通报的是卡片源 ID (1000+)，但底图在 2000+
            pageId += 2000; 

            // For example, a reported ID of 1005 becomes 3005 and is looked up as Pages/3005.json.
            string pageIdStr = pageId.ToString("D4");
            string projectDir = DWidgetFactory.ProjectDir;
            if (string.IsNullOrEmpty(projectDir)) return emptyResult;

            string jsonPath = Path.Combine(projectDir, "Pages", pageIdStr + ".json");
            if (!File.Exists(jsonPath)) return emptyResult;

            try
            {
                string jsonContent = File.ReadAllText(jsonPath);
                JObject json = JObject.Parse(jsonContent);
                JArray widgetsArray = json["Widgets"] as JArray;
                
                // 1. 获取全原图底图 (Background)
                BitmapSource fullBgBitmap = null;
                string bgSetting = json["Background"]?.Value<string>() ?? string.Empty;
                // Only an icon-library background is used here; the Out PNG is not consulted. A
                // colour, a missing setting or an icon that cannot be found all end with the empty
                // result.
                if (!string.IsNullOrEmpty(bgSetting) && !bgSetting.StartsWith("#"))
                {
                    fullBgBitmap = IconLibrary.GetIcon(bgSetting);
                }
                
                if (fullBgBitmap == null) return emptyResult;

                // 将全屏底图冻结保存（方便后续切片获取纯背景）
                RenderTargetBitmap fullRTB = new RenderTargetBitmap(
                    fullBgBitmap.PixelWidth, 
                    fullBgBitmap.PixelHeight, 
                    96, 96, 
                    PixelFormats.Pbgra32);
                DrawingVisual dv = new DrawingVisual();
                using (DrawingContext dc = dv.RenderOpen())
                {
                    dc.DrawImage(fullBgBitmap, new Rect(0, 0, fullBgBitmap.PixelWidth, fullBgBitmap.PixelHeight));
                }
                fullRTB.Render(dv);
                fullRTB.Freeze();

                var croppedIcons = new Dictionary<string, BitmapSource>();

                // 2. 遍历所有控件，提取每一个的原始切片
                if (widgetsArray != null)
                {
                    foreach (var item in widgetsArray)
                    {
                        var baseJson = item["Base"];
                        // Missing Base fields default to 0, and a zero or negative width or height
                        // skips the widget.
                        int x = baseJson?["X"]?.Value<int>() ?? 0;
                        int y = baseJson?["Y"]?.Value<int>() ?? 0;
                        int w = baseJson?["W"]?.Value<int>() ?? 0;
                        int h = baseJson?["H"]?.Value<int>() ?? 0;

                        if (w > 0 && h > 0)
                        {
                            var extendsJson = item["Extends"];
                            if (extendsJson != null)
                            {
                                // Both Font_Id and KV must be present and non-negative; -1 marks a
                                // missing value, so widgets lacking either produce no slice.
                                int fontId = extendsJson["Font_Id"]?.Value<int>() ?? -1;
                                int kv = extendsJson["KV"]?.Value<int>() ?? -1;
                                if (fontId >= 0 && kv >= 0)
                                {
                                    // The key joins the two numbers with an underscore; for
                                    // example, Font_Id 3 and KV 12 give "3_12".
                                    string iconKey = $"{fontId}_{kv}";
                                    // 直接从全原图中提取切片，保留原始尺寸和原始背景
                                    Int32Rect cropRect = new Int32Rect(x, y, w, h);
                                    CroppedBitmap cropped = new CroppedBitmap(fullRTB, cropRect);
                                    cropped.Freeze();
                                    // Indexer assignment means a later widget with the same font
                                    // and KV replaces the earlier slice instead of throwing.
                                    croppedIcons[iconKey] = cropped;
                                }
                            }
                        }
                    }
                }

                // Reached only if the whole loop succeeds. An exception anywhere, including from a
                // crop, goes to the catch and discards every slice collected so far.
                return croppedIcons;
            }
            catch (Exception) { return emptyResult; }
        }
        
        /// <summary>
        /// 从文件加载图片（不锁定文件）
        /// </summary>
        private static BitmapSource LoadImageFromFile(string filePath)
        {
            // Any failure, such as a missing or undecodable file, gives null rather than an
            // exception, so callers only need to test the result for null.
            try
            {
                // 使用OnLoad缓存选项，这样图片会被读取到内存后关闭文件
                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad; // 关键：OnLoad会立即读取并关闭文件
                bitmapImage.UriSource = new Uri(filePath);
                bitmapImage.EndInit();
                // Freezing makes the decoded image read-only, so it can be used across threads and
                // drawn repeatedly.
                bitmapImage.Freeze();
                return bitmapImage;
            }
            catch (Exception) { return null; }
        }
        
        /// <summary>
        /// 创建纯色背景位图
        /// </summary>
        private static BitmapSource CreateSolidColorBitmap(int width, int height, System.Windows.Media.Color color)
        {
            DrawingVisual drawingVisual = new DrawingVisual();
            using (DrawingContext dc = drawingVisual.RenderOpen())
            {
                dc.DrawRectangle(new SolidColorBrush(color), null, new Rect(0, 0, width, height));
            }
            
            // The bitmap is width×height pixels at 96 DPI, matching the rectangle drawn above one
            // to one, and is frozen before it is returned.
            RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(drawingVisual);
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// 从指定页面裁剪特定区域的图像（用于动态图标捕获）
        /// </summary>
        /// <param name="pageId">页面ID</param>
        /// <param name="region">要裁剪的区域</param>
        /// <returns>裁剪后的BitmapSource</returns>
        public static BitmapSource CaptureRegion(int pageId, Int32Rect region)
        {
            // 必须在UI线程执行
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                // Called off the UI thread, the method re-invokes itself synchronously on the
                // dispatcher and returns that result. The Canvas and widget rendering below
                // therefore runs on the dispatcher thread in both cases.
                return Application.Current.Dispatcher.Invoke(() => CaptureRegion(pageId, region));
            }

            // 统一使用LoadAndRenderPage方法，确保加载的是已经渲染好的png+控件组合
            RenderTargetBitmap bitmap;
            // The lock covers lookup, rendering and insertion together, so callers asking for the
            // same uncached page render it once. A failed render returns null without being
            // cached, so a later call tries again.
            lock (_cacheLock)
            {
                if (!_pageCache.TryGetValue(pageId, out bitmap))
                {
                    // 直接渲染/加载，由下面的LoadAndRenderPage处理逻辑
                    bitmap = LoadAndRenderPage(pageId);
                    if (bitmap == null) return null;
                    _pageCache[pageId] = bitmap;
                }
            }

            // 校验区域范围
            region.X = Math.Max(0, region.X);
            region.Y = Math.Max(0, region.Y);
            region.Width = Math.Min(region.Width, bitmap.PixelWidth - region.X);
            region.Height = Math.Min(region.Height, bitmap.PixelHeight - region.Y);

            // A region starting at or beyond the right or bottom edge has no width or height left
            // and yields null.
            if (region.Width <= 0 || region.Height <= 0) return null;

            // 裁剪指定区域
            CroppedBitmap cropped = new CroppedBitmap(bitmap, region);
            cropped.Freeze();
            return cropped;
        }

        /// <summary>
        /// 加载并渲染页面（包括背景和所有控件）
        /// </summary>
        private static RenderTargetBitmap LoadAndRenderPage(int pageId)
        {
            // "D3" pads to at least three digits, so page 5 reads Pages/005.json and Out/005.png,
            // while 1001 stays "1001".
            string pageIdStr = pageId.ToString("D3");
            string projectDir = DWidgetFactory.ProjectDir;
            if (string.IsNullOrEmpty(projectDir)) return null;

            string jsonPath = Path.Combine(projectDir, "Pages", pageIdStr + ".json");
            if (!File.Exists(jsonPath)) return null;

            try
            {
                string jsonContent = File.ReadAllText(jsonPath);
                JObject json = JObject.Parse(jsonContent);
                
                JArray widgetsArray = json["Widgets"] as JArray;
                string bgSetting = json["Background"]?.Value<string>() ?? string.Empty;
                
                // 获取屏幕尺寸
                int width = GlobalParameters.GetIntParam(GlobalParamType.ScreenWidth, 800);
                int height = GlobalParameters.GetIntParam(GlobalParamType.ScreenHeight, 480);
                
                // 1. 创建画布
                Canvas snapshotCanvas = new Canvas();
                snapshotCanvas.Width = width;
                snapshotCanvas.Height = height;
                snapshotCanvas.Background = Brushes.Transparent;
                
                // 2. 先渲染背景
                DrawingVisual backgroundVisual = new DrawingVisual();
                using (DrawingContext dc = backgroundVisual.RenderOpen())
                {
                    // 优先从 Out 目录读取实际背景图
                    string outPngPath = Path.Combine(projectDir, "Out", pageIdStr + ".png");
                    BitmapSource bgBitmap = null;
                    if (File.Exists(outPngPath))
                    {
                        try
                        {
                            bgBitmap = LoadImageFromFile(outPngPath);
                        }
                        catch (Exception) { bgBitmap = null; }
                    }

                    // Background priority is: the Out PNG, then a "#" colour, then an icon scaled
                    // to the screen, then white when the icon is missing or no Background is set.
                    if (bgBitmap != null)
                    {
                        // 使用实际背景图
                        dc.DrawImage(bgBitmap, new Rect(0, 0, width, height));
                    }
                    else if (!string.IsNullOrEmpty(bgSetting))
                    {
                        // 尝试从图标库获取背景
                        if (bgSetting.StartsWith("#"))
                        {
                            // 颜色值
                            var color = (System.Windows.Media.Color)ColorConverter.ConvertFromString(bgSetting);
                            SolidColorBrush brush = new SolidColorBrush(color);
                            dc.DrawRectangle(brush, null, new Rect(0, 0, width, height));
                        }
                        else
                        {
                            // 图标ID
                            BitmapSource bgBitmapFromIcon = IconLibrary.GetIcon(bgSetting, width, height);
                            if (bgBitmapFromIcon != null)
                            {
                                dc.DrawImage(bgBitmapFromIcon, new Rect(0, 0, width, height));
                            }
                            else
                            {
                                // 图标加载失败，使用白色背景
                                SolidColorBrush brush = System.Windows.Media.Brushes.White;
                                dc.DrawRectangle(brush, null, new Rect(0, 0, width, height));
                            }
                        }
                    }
                    else
                    {
                        // 默认白色背景
                        SolidColorBrush brush = System.Windows.Media.Brushes.White;
                        dc.DrawRectangle(brush, null, new Rect(0, 0, width, height));
                    }
                }
                
                snapshotCanvas.Children.Add(new VisualHost(backgroundVisual));
                
                // 3. 渲染所有控件
                foreach (var item in widgetsArray)
                {
                    try
                    {
                        // Each widget goes through the same build, skip, thumbnail layout and wrap
                        // steps as in LoadAndRenderLongPage, here measured against the screen
                        // size.
                        var widget = DWidgetFactory.CreateWidget(item.ToString());
                        if (widget == null || ShouldSkipWidget(widget))
                            continue;
                        
                        widget.DisplayMode = DWidgetDisplayMode.Thumbnail;
                        widget.Measure(new System.Windows.Size(width, height));
                        widget.Arrange(new System.Windows.Rect(
                            widget.Geometry.X, 
                            widget.Geometry.Y, 
                            widget.Geometry.Width, 
                            widget.Geometry.Height));
                        
                        snapshotCanvas.Children.Add(new VisualHost(widget));
                    }
                    catch (Exception) { }
                }
                
                // 4. 刷新布局
                snapshotCanvas.Measure(new Size(width, height));
                snapshotCanvas.Arrange(new Rect(0, 0, width, height));

                RenderTargetBitmap rtb = new RenderTargetBitmap(
                    width, 
                    height, 
                    96, 96, 
                    PixelFormats.Pbgra32);
                
                // The render is returned unfrozen; CaptureRegion stores it in _pageCache and
                // freezes only the crops cut from it.
                rtb.Render(snapshotCanvas);
                return rtb;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// 判断是否应该跳过控件（如不可见的控件）
        /// </summary>
        private static bool ShouldSkipWidget(DWidget widget)
        {
            // 跳过不可见的控件
            if (widget.Visibility != Visibility.Visible) return true;
            
            // Every widget that is Visible is drawn; nothing besides visibility is checked.
            return false;
        }

        /// <summary>
        /// 清除页面缓存（页面数据变化时调用）
        /// </summary>
        public static void ClearCache(int? pageId = null)
        {
            // With a page ID, only that entry is dropped, and a missing entry is ignored; with no
            // argument, every cached page is discarded. Keys are the IDs passed to CaptureRegion,
            // so the same numbers must be used here.
            lock (_cacheLock)
            {
                if (pageId.HasValue)
                {
                    if (_pageCache.ContainsKey(pageId.Value))
                        _pageCache.Remove(pageId.Value);
                }
                else
                {
                    _pageCache.Clear();
                }
            }
        }

        /// <summary>
        /// Maps a page ID to its full render from LoadAndRenderPage. Entries stay until ClearCache
        /// removes them.
        /// </summary>
        private static Dictionary<int, RenderTargetBitmap> _pageCache = new Dictionary<int, RenderTargetBitmap>();
        /// <summary>
        /// Guards every read and write of _pageCache.
        /// </summary>
        private static object _cacheLock = new object();

        /// <summary>
        /// 内部类：用于包装Visual对象
        /// </summary>
        public class VisualHost : FrameworkElement
        {
            /// <summary>
            /// Holding the visual in a VisualCollection owned by this element makes it a visual
            /// child, so rendering the host also renders it.
            /// </summary>
            private VisualCollection _children;

            public VisualHost(Visual visual)
            {
                _children = new VisualCollection(this);
                _children.Add(visual);
            }

            /// <summary>
            /// These two overrides expose the wrapped visual to WPF's tree walk; without them the
            /// child would not be drawn.
            /// </summary>
            protected override int VisualChildrenCount => _children.Count;

            protected override Visual GetVisualChild(int index)
            {
                return _children[index];
            }
        }

        /// <summary>
        /// Hosts one UIElement as both visual and logical child. Unlike VisualHost, it passes
        /// layout through, measuring the child with the available size and arranging it to fill the
        /// final size.
        /// </summary>
        public class UIElementHost : FrameworkElement
        {
            private UIElement _child;
            public UIElementHost(UIElement child)
            {
                _child = child;
                AddVisualChild(child);
                AddLogicalChild(child);
            }

            protected override int VisualChildrenCount => 1;

            protected override Visual GetVisualChild(int index) => _child;

            protected override Size MeasureOverride(Size availableSize)
            {
                // The child's desired size is reported as the host's own, so a parent panel sizes
                // the host to its content.
                _child.Measure(availableSize);
                return _child.DesiredSize;
            }

            protected override Size ArrangeOverride(Size finalSize)
            {
                // The child is placed at the host's origin and given the whole final size.
                _child.Arrange(new Rect(finalSize));
                return finalSize;
            }
        }
    }
}
