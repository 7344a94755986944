/*
 * Manages the page files of an open project. Each page is a JSON file under the project's Pages
 * folder, named by its zero-padded ID, holding a Background string and a Widgets array whose
 * entries carry a Base object. The project info keeps separate page lists (Pages, Keyboards,
 * UICFonts, SlideIconPages), and the list is chosen by ID range. Creating, importing, removing,
 * reordering and renaming pages edit both the JSON files and these lists and then call
 * SaveProject. Resolution changes and imports rescale each widget's Base values inside the page
 * JSON. The rest renders slide-icon pages to JPEG for the build, looks up widgets or variables by
 * ID, and gathers multilingual StaticText2 widgets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VeldeZa.Tools;
using DGUSUtility.Common;
using DGUSUtility.Json;
using DGUSIconLibrary;
using GalroBex.Attribute;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.Json;
using System.Collections.Immutable;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DGUSUtility.Tools;
using DGUSUtility;
using GalroBex;
using GalroBex.Widgets;

namespace DGUSCore.Core
{
    public partial class DCoreProject 
    {
        /// <summary>
        /// Renders a slide-icon page (the background plus every widget's background) into one JPEG.
        /// It registers the JPEG in the background ICL and then lets each widget generate its own
        /// output against that image. Returns 0 on success and -1 when the page file is missing,
        /// unparsable or has no size, or when a widget fails to generate.
        /// </summary>
        private int CompileSlideIconPage(DPageInfo pageInfo, FileBuildTools buildTools)
        {
            Logger.Debug(string.Format("Compile slide icon page{0} start.", pageInfo.Id.ToString("D3")));
            // GetPageUrlById returns null while no project is open, so this check also covers a
            // closed project.
            string url = GetPageUrlById(pageInfo.Id);
            if (string.IsNullOrEmpty(url))
            {
                Logger.Error(string.Format("Get url failed. page id: {0}.", pageInfo.Id.ToString("D3")));
                return -1;
            }
            // The page JSON is parsed once here and read twice: first for the background string,
            // then for the widget array.
            JsonHelper jsonHelper = new JsonHelper();
            jsonHelper.InitFromFile(url);
            if (!jsonHelper.Valid)
            {
                Logger.Error(string.Format("Parse failed. page id: {0}.", pageInfo.Id.ToString("D3")));
                return -1;
            }
            // Widgets are kept after drawing because Generate can only run once the finished
            // background JPEG has an ICL ID, which happens after the drawing context closes.
            List<DWidget> widgets = new List<DWidget>();
            DrawingVisual visual = new DrawingVisual();
            
            // These start at the screen size, but the background's own size overwrites them below,
            // so the rendered JPEG always takes the background's dimensions.
            int width = ScreenWidth;
            int height = ScreenHeight;
            // The ICL slot is the page ID's last three digits offset past buildTools.MaxID. For
            // example, page 3005 with MaxID 40 gives 5 + 40 = 45.
            int bImgID = pageInfo.Id % 1000 + buildTools.MaxID;
            using (DrawingContext ctx = visual.RenderOpen())
            {
                // The rect passed to the background is empty. Its Width and Height are read back
                // afterwards and used as the page size.
                string bkGround = jsonHelper.Root.Value<string>("Background");
                DCoreBackground background = new DCoreBackground(new Rect(0, 0, 0, 0), bkGround, ProjectDir);
                background.DrawBackground(ctx);
                width = (int)background.Width;
                height = (int)background.Height;
                // A zero or negative size would make the RenderTargetBitmap below throw, so the
                // page fails here instead.
                if (width <= 0 || height <= 0)
                {
                    Logger.Error(string.Format("Parse failed. page id: {0}.", pageInfo.Id.ToString("D3")));
                    return -1;
                }
                // A bad widget array is logged and fails the page, like a failed page draw.
                try
                {
                    // A missing Widgets key or a non-object entry makes these casts throw, which
                    // the catch turns into a failed page.
                    JArray ja = (JArray)jsonHelper.Root["Widgets"];
                    foreach (JToken jt in ja)
                    {
                        // A widget the factory cannot build is logged and skipped. The page still
                        // compiles without it, and it is neither drawn nor generated.
                        DWidget pWidget = DWidgetFactory.CreateWidget((JObject)jt);
                        if (pWidget == null)
                        {
                            Logger.Error("Create widget fail.");
                            continue;
                        }
                        // Each widget draws in its own coordinates. The translate shifts it to its
                        // geometry position on the page, and Pop restores the transform so offsets
                        // do not add up across widgets.
                        ctx.PushTransform(new TranslateTransform(pWidget.Geometry.X, pWidget.Geometry.Y));
                        pWidget.DrawBackground(ctx);
                        ctx.Pop();
                        widgets.Add(pWidget);
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(string.Format("Draw page{0} failed. Exception: {1}", pageInfo.Id.ToString("D3"), e.Message));
                    return -1;
                }
            }

            // Rendering happens only after the using block has closed the DrawingContext, because
            // a DrawingVisual's content is committed when the context is disposed.
            RenderTargetBitmap target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            target.Render(visual);
            // The JPEG quality comes from a global parameter and falls back to 75 when it is not
            // set.
            int picQuality = GlobalParameters.GetIntParam(GlobalParamType.PhotoCompressionQuality, 75);
            byte[] jpeg444RawData = JpegHelper.ConvertToJpeg444(target, picQuality);
            // Output goes to Out\ under the project dir, named by the three-digit page ID, for
            // example Out\3005.jpg.
            string fileName = ProjectDir + @"\Out\" + pageInfo.Id.ToString("D3") + ".jpg";
            File.WriteAllBytes(fileName, jpeg444RawData);
            // The JPEG must be registered under bImgID before widgets generate, because each
            // widget receives the same bImgID.
            buildTools.BkgroundICLBuilder.AddFile((ushort)bImgID, fileName);
            // The rendered bitmap is shared through buildTools so that widgets generating next can
            // read the composed page image.
            buildTools.BackgroundImage = target;
            try
            {
                // The first widget that throws aborts the rest. Widgets already generated keep
                // their output, and the page returns -1.
                foreach (DWidget widget in widgets)
                {
                    widget.Generate(bImgID, buildTools);
                }
            }
            catch (Exception e)
            {
                Logger.Error(string.Format("Generate widget failed. page id: {0}, Exception: {1}", pageInfo.Id.ToString("D3"), e.Message));
                return -1;
            }
            Logger.Debug(string.Format("Compile slide icon page{0} end.", pageInfo.Id.ToString("D3")));
            return 0;
        }

        #region 修改整个工程分辨率
        // 修改整个工程的分辨率
        //
        // 分辨率修改后，控件的大小和位置也应该跟随变化
        public int ModifyProjectResolution(int width, int height)
        {
            // With no project open, this is treated as a no-op success rather than an error.
            if (!Opened)
            {
                return 0;
            }

            // Same size as now: nothing is rewritten and the project is not saved.
            if (this.ProjectInfo.Width == width && this.ProjectInfo.Height == height)
            {
                return 0;
            }

            // 修改所有页面的控件的大小和位置
            foreach (DPageInfo pageInfo in this.ProjectInfo.Pages)
            {
                // Pages are rescaled before ProjectInfo.Width and Height change, because the old
                // size is read from ProjectInfo here. The per-page return value is not checked, so
                // one page failing does not stop the others.
                this.ModifyPageResolution(
                    pageInfo,
                    this.ProjectInfo.Width, this.ProjectInfo.Height,
                    width, height);
            }

            // The new size is stored only after every page file has been rewritten with it.
            this.ProjectInfo.Width = width;
            this.ProjectInfo.Height = height;
            // The screen size is also published to the global parameters, where other code reads
            // it through GlobalParamType.
            GlobalParameters.SetIntParam(GlobalParamType.ScreenWidth, ScreenWidth);
            GlobalParameters.SetIntParam(GlobalParamType.ScreenHeight, ScreenHeight);

            // The project file is saved once, after all page files and the stored size are
            // updated.
            this.SaveProject();

            return 0;
        }

        /// <summary>
        /// Rewrites one page file with every widget's Base values scaled from the old to the new
        /// resolution. It returns -1 when no project is open, the file cannot be parsed, or
        /// anything throws.
        /// </summary>
        public int ModifyPageResolution(
            DPageInfo pageInfo,
            int oldWidth, int oldHeight,
            int width, int height)
        {
            string url = this.GetPageUrlById(pageInfo.Id);
            if (string.IsNullOrEmpty(url))
            {
                return -1;
            }

            // Any exception, including a missing or non-array Widgets key, returns -1. If the
            // throw happens before the write, the page file keeps its old content.
            try
            {
                JsonHelper jsonHelper = new JsonHelper();
                jsonHelper.InitFromFile(url);
                if (!jsonHelper.Valid)
                {
                    return -1;
                }

                // Each widget is modified in place inside the parsed tree.
                // ModifyWidgetResolution's -1 for a widget with no Base is ignored, and that
                // widget is left unchanged.
                JArray ja = (JArray)jsonHelper.Root["Widgets"];
                foreach (JObject jt in ja)
                {
                    this.ModifyWidgetResolution(
                        jt,
                        oldWidth, oldHeight,
                        width, height);
                }

                // The whole root is written back, so all other page content is kept as parsed.
                string jsonString = jsonHelper.Root.ToString();
                File.WriteAllText(url, jsonString);
            }
            catch (Exception)
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// 修改一个控件的位置和大小，使其在分辨率修改后能够保持相对位置不变
        /// </summary>
        /// <param name="jsonObject"></param>
        /// <param name="oldWidth"></param>
        /// <param name="oldHeight"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        private int ModifyWidgetResolution(
            JObject jsonObject,
            int oldWidth, int oldHeight,
            int width, int height)
        {
            // Scales one widget's Base X and W by the horizontal ratio and Y and H by the vertical
            // ratio. It then clamps W and H so that X + W and Y + H do not pass the new width and
            // height.
            try
            {
                // A widget without a Base object cannot be scaled and reports -1.
                JObject jsonBase = (JObject)jsonObject["Base"];
                if (jsonBase == null)
                {
                    return -1;
                }

                // The Base is deserialized into DWidgetAttrBase only to read the four values as
                // numbers. The results are written back into the original JObject, so its other
                // Base fields are untouched.
                DWidgetAttrBase jbase = JsonConvert.DeserializeObject<DWidgetAttrBase>(jsonBase.ToString());

                // For example, going from 800x480 to 1024x600 gives ratioX = 1.28 and ratioY =
                // 1.25.
                double ratioX = (double)width / oldWidth;
                double ratioY = (double)height / oldHeight;

                // Math.Round uses banker's rounding by default, so exact halves go to the even
                // integer, for example 2.5 becomes 2 and 3.5 becomes 4.
                jbase.X = Math.Round(jbase.X * ratioX);
                jbase.Y = Math.Round(jbase.Y * ratioY);

                jbase.W = Math.Round(jbase.W * ratioX);
                jbase.H = Math.Round(jbase.H * ratioY);

                //保持控件不超出工程设置的分辨率范围
                if(jbase.X + jbase.W > width)
                {
                    // Worked case at 800x480 to 1024x600: X 700 and W 150 become 896 and 192.
                    // Since 896 + 192 = 1088 > 1024, W is cut to 1024 - 896 = 128.
                    jbase.W = width - jbase.X;
                }

                if (jbase.Y + jbase.H > height)
                {
                    jbase.H = height - jbase.Y;
                }

                /* 需要转为int类型，否则会被写成float类型，引起文件解析错误 */
                jsonBase["X"] = (int)jbase.X;
                // Only these four keys are replaced. The casts are safe from fractions because the
                // values were already rounded above.
                jsonBase["Y"] = (int)jbase.Y;
                jsonBase["W"] = (int)jbase.W;
                jsonBase["H"] = (int)jbase.H;

                return 0;
            }
            catch (Exception)
            {
            }

            // Any exception during deserialize or scaling is swallowed and reported as -1, leaving
            // the Base object in whatever state it had reached.
            return -1;
        }
        #endregion

        #region 启动画面操作
        /// <summary>
        /// Replaces the boot animation settings and saves the project right away. It always returns
        /// 0.
        /// </summary>
        public int SetBootAnimation(DBootAnimation animationInfo)
        {
            this.ProjectInfo.BootAnimation = animationInfo;
            this.SaveProject();
            return 0;
        }
        /// <summary>
        /// Hands back the stored boot animation object without a copy. It always returns 0, even
        /// when none has been set.
        /// </summary>
        public int GetBootAnimation(out DBootAnimation animationInfo)
        {
            animationInfo = this.ProjectInfo.BootAnimation;
            return 0;
        }
        #endregion
        #region 页面操作
        /// <summary>
        /// Builds a page path from its ID with no check that the page exists. It returns null when
        /// no project is open, and every caller in this file relies on that null.
        /// </summary>
        public string GetPageUrlById(int pageId)
        {
            if (!Opened)
            {
                return null;
            }
            // The D3 format pads to at least three digits: ID 7 becomes 007.json, while 1005 stays
            // 1005.json.
            return ProjectDir + @"\Pages\" + pageId.ToString("D3") + ".json";
        }

        /// <summary>
        /// Creates an empty page file and registers it in ProjectInfo.Pages. It returns the new ID,
        /// or -1 when not open, when the requested ID is taken, or when no free ID is left.
        /// </summary>
        public int NewPage(int pageId, string title, string bkGround)
        {
            if (!Opened)
            {
                return -1;
            }
            int outId = pageId;
            // A pageId of -1 means the caller wants any free ID. Any other value must not already
            // exist.
            if (pageId != -1 && PageExists(pageId))
            {
                return -1;
            }
            if (outId == -1)
            {
                outId = GetIdlePageId();
            }
            if (outId < 0)
            {
                return -1;
            }

            // The new page holds only the background string and an empty Widgets array. This is
            // the same shape the other methods here read back.
            var json = JsonConvert.SerializeObject(new { Background = bkGround, Widgets = new object[] { } }); ;
            File.WriteAllText(GetPageUrlById(outId), json);

            DPageInfo pageInfo = new DPageInfo();
            pageInfo.Id = outId;
            pageInfo.Name = title;
            // The entry always goes into Pages regardless of ID range, and Sort keeps that list
            // ordered using DPageInfo's own comparison.
            this.ProjectInfo.Pages.Add(pageInfo);
            this.ProjectInfo.Pages.Sort();
            //保存文件
            SaveProject();
            return outId;
        }

        /// <summary>
        /// Deletes the page file and drops the entry from whichever list its ID range selects, then
        /// saves. It always returns 0.
        /// </summary>
        public int RemovePage(int pageId)
        {
            File.Delete(GetPageUrlById(pageId));

            // The list is chosen by ID range in this order: keyboard, UIC font, slide icon, and
            // otherwise Pages.
            if (Utility.IsKeyboardPageId(pageId))
            {
                foreach (DPageInfo pageInfo in this.ProjectInfo.Keyboards)
                {
                    if (pageInfo.Id == pageId)
                    {
                        // The break is required: removing from a List while a foreach is still
                        // running over it would throw on the next step.
                        this.ProjectInfo.Keyboards.Remove(pageInfo);
                        break;
                    }
                }
            }
            else if (Utility.IsUICFontPageId(pageId))
            {
                foreach (DPageInfo pageInfo in this.ProjectInfo.UICFonts)
                {
                    if (pageInfo.Id == pageId)
                    {
                        this.ProjectInfo.UICFonts.Remove(pageInfo);
                        break;
                    }
                }
            }
            else if (Utility.IsSlideIconPageId(pageId))
            {
                foreach (DPageInfo pageInfo in this.ProjectInfo.SlideIconPages)
                {
                    if (pageInfo.Id == pageId)
                    {
                        this.ProjectInfo.SlideIconPages.Remove(pageInfo);
                        break;
                    }
                }
            }
            else
            {
                foreach (DPageInfo pageInfo in this.ProjectInfo.Pages)
                {
                    if (pageInfo.Id == pageId)
                    {
                        this.ProjectInfo.Pages.Remove(pageInfo);
                        break;
                    }
                }
            }
            SaveProject();
            return 0;
        }

        /// <summary>
        /// Packs a page's JSON and its background picture bytes into one export blob using the
        /// given key, then writes it to fileName. It returns 0 on success and -1 or the picture
        /// reader's error code on failure.
        /// </summary>
        public int ExportPage(int pageId
            , string key
            , string fileName
        )
        {
            if (!Opened)
            {
                return -1;
            }
            if (!PageExists(pageId))
            {
                return -1;
            }
            string pageUrl = GetPageUrlById(pageId);
            //读取页面内容
            JsonHelper json = new JsonHelper();
            json.InitFromFile(pageUrl);
            if (!json.Valid)
            {
                Logger.Error(string.Format("Parse failed. page id: {0:D3}", pageId));
                return -1;
            }
            // The current screen size is stored in the exported JSON so that ImportPage can
            // rescale the widgets to the target project's screen. It is only added to the
            // in-memory copy, and the page file itself is not rewritten.
            json.Root["OriginalWidth"] = ScreenWidth;
            json.Root["OriginalHeight"] = ScreenHeight;
            byte[]? picRawData = null;
            string bkGround = json.Root.Value<string>("Background");
            // Only a background naming a picture is packed. Backgrounds starting with "$Sys:" or
            // "#" are exported as text only, and an empty one leaves picRawData null.
            if (!string.IsNullOrEmpty(bkGround) && !bkGround.StartsWith("$Sys:")
                && !string.IsNullOrEmpty(bkGround) && !bkGround.StartsWith("#"))
            {
                try
                {
                    // A non-zero result from the picture reader is returned to the caller as-is,
                    // not mapped to -1.
                    var ret = JpegHelper.GetJpegRawData(IconLibrary.GetIconUrl(bkGround, ScreenWidth, ScreenHeight), ref picRawData);
                    if (ret != 0)
                    {
                        return ret;
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(string.Format("Export page failed. page id: {0:D3}, background: {1}, Exception: {2}", pageId, bkGround, e.Message));
                    return -1;
                }
            }
            byte[]? pageRawData = null;
            try
            {
                // The JSON is written compactly and UTF-8 encoded. ImportPage decodes it again
                // with UTF-8.
                string pageJsonStr = json.Root.ToString(Formatting.None);
                pageRawData = System.Text.Encoding.UTF8.GetBytes(pageJsonStr);
            }
            catch (Exception e)
            {
                Logger.Error(string.Format("Read page file failed. page id: {0:D3}, Exception: {1}", pageId, e.Message));
                return -1;
            }

            // A page with no picture still sends an empty byte array rather than null.
            int ret2 = UICPageImportAndExport.Export(0x0000, pageRawData, picRawData == null ? Array.Empty<Byte>() : picRawData, key, out byte[]? outData);
            if (ret2 != 0)
            {
                Logger.Error(string.Format("Export failed. page id: {0:D3}, ret: {1}", pageId, ret2));
                return -1;
            }
            try
            {
                File.WriteAllBytes(fileName, outData);
            }
            catch (Exception e)
            {
                Logger.Error(string.Format("Write export file failed. page id: {0:D3}, Exception: {1}", pageId, e.Message));
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Unpacks an exported blob with the same key, rescales its widgets to the current screen,
        /// and saves the page's picture into Images. It then writes the page JSON under a new or
        /// given ID and registers it in Pages. It returns the ID used or -1.
        /// </summary>
        public int ImportPage(int pageId
            , string title
            , string key
            , string fileName
        )
        {
            if (!Opened)
            {
                return -1;
            }
            // Only positive IDs are checked for collisions. An ID of -1 is replaced by a free one
            // further down, after the file has been read and decoded.
            if (pageId > 0) //-1 表示使用空闲ID作为页面ID，若是一般页面（1～999），则需要判断页面ID是否已存在
            {
                if (PageExists(pageId))
                {
                    return -1;
                }
            }
            //读文件
            byte[]? rawData = null;
            try
            {
                rawData = File.ReadAllBytes(fileName);
            }
            catch (Exception e)
            {
                Logger.Error("Read import file failed. fileName: " + fileName + ", Exception: " + e.Message);
                return -1;
            }
            // Import yields the page JSON bytes and the picture bytes separately. Any non-zero
            // result aborts before anything is written.
            int ret = UICPageImportAndExport.Import(0x0000, rawData, key,
                out byte[]? pageData, out byte[]? picData);
            if (ret != 0)
            {
                Logger.Error(string.Format("Import failed. ret: {0}", ret));
                return -1;
            }
            int outId = pageId;
            if (outId == -1)
            {
                outId = GetIdlePageId();
            }
            if (outId < 0)
            {
                return -1;
            }
            string? bkGround = null;
            try
            {
                JsonHelper helper = new JsonHelper();
                helper.InitFromText(System.Text.Encoding.UTF8.GetString(pageData));
                if (!helper.Valid)
                {
                    Logger.Error("Parse imported page data failed.");
                    return -1;
                }
                //调整分辨率
                int originalWidth = helper.Root.Value<int>("OriginalWidth");
                int originalHeight = helper.Root.Value<int>("OriginalHeight");
                // Unlike ModifyWidgetResolution, this rescale does not clamp widgets to the new
                // screen edges.
                ModifyPageResolutionFromJson(helper.Root, originalWidth, originalHeight, ScreenWidth, ScreenHeight);

                bkGround = helper.Root.Value<string>("Background");
                // Picture backgrounds are saved as a .jpg in the project's Images folder under the
                // original file name without its path. The background string is then reduced to
                // that bare name.
                if (!string.IsNullOrEmpty(bkGround) && !bkGround.StartsWith("#") && !bkGround.StartsWith("$Sys:"))
                {
                    string name = Path.GetFileNameWithoutExtension(bkGround);
                    //保存图片到图片文件夹
                    string imgUrl = Path.Combine(ProjectDir, "Images", name + ".jpg");
                    // An existing image with the same name is overwritten. When no picture bytes
                    // came with the blob, the name is still rewritten, but no file is written.
                    if (picData != null && picData.Length > 0) 
                        File.WriteAllBytes(imgUrl, picData);
                    //修改页面json的背景图片名字
                    bkGround = name + ".jpg";
                }
                //重新分配ID
                foreach (JToken eachWidget in helper.Root["Widgets"] as JArray)
                {
                    // Every widget that has a Base gets a fresh ID from GetNextControlID, so the
                    // imported page does not reuse the IDs it had in its source project.
                    JToken baseToken = eachWidget["Base"];
                    if (baseToken != null)
                    {
                        baseToken["ID"] = GetNextControlID();
                    }
                }
                // The possibly renamed background is written back before saving, and a null value
                // stays null.
                helper.Root["Background"] = bkGround;
                //保存页面文件
                File.WriteAllText(GetPageUrlById(outId), helper.Root.ToString(Formatting.Indented));
            }
            catch (Exception e)
            {
                Logger.Error("Import page failed. Exception: " + e.Message);
                return -1;
            }
            //加入页面列表
            DPageInfo pageInfo = new DPageInfo();
            // The page is added to the project list only after its file has been written. A
            // failure above therefore leaves the list unchanged.
            pageInfo.Id = outId;
            pageInfo.Name = title;
            this.ProjectInfo.Pages.Add(pageInfo);
            this.ProjectInfo.Pages.Sort();
            //保存文件
            SaveProject();
            return outId;
        }

        /// <summary>
        /// Scales each widget's Base X and W by newW/oldW and Y and H by newH/oldH, rounding to
        /// int, with no clamping. Widgets without a Base are skipped.
        /// </summary>
        private void ModifyPageResolutionFromJson(JObject root, int oldW, int oldH, int newW, int newH)
        {
            JArray widgets = root["Widgets"] as JArray;
            if (widgets == null)
            {
                return; //没有控件默认不修改
            }
            // For example, importing from 480x272 into 800x480 gives ratioX ≈ 1.667 and ratioY ≈
            // 1.765, so an X of 240 becomes 400.
            double ratioX = (double)newW / oldW;
            double ratioY = (double)newH / oldH;
            foreach (JToken eachWidget in widgets)
            {
                JToken baseToken = eachWidget["Base"];
                if (baseToken != null)
                {
                    int x = baseToken.Value<int>("X");
                    int y = baseToken.Value<int>("Y");
                    int w = baseToken.Value<int>("W");
                    int h = baseToken.Value<int>("H");
                    // Rounding here is also banker's rounding. Each value is rounded
                    // independently, so X + W can differ by one from the rounded scaled sum.
                    baseToken["X"] = (int)(Math.Round(x * ratioX));
                    baseToken["Y"] = (int)(Math.Round(y * ratioY));
                    baseToken["W"] = (int)(Math.Round(w * ratioX));
                    baseToken["H"] = (int)(Math.Round(h * ratioY));
                }
            }
        }

        /// <summary>
        /// Exchanges two page IDs inside the project list that matches their ID range, then
        /// re-sorts that list and saves. It returns -1 only if no list matched. Page files are not
        /// touched here, and the move methods rename those themselves.
        /// </summary>
        private int SwapProjectPageId(int id1, int id2)
        {
            List<DPageInfo> list = null;
            if (Utility.IsKeyboardPageId(id1) && Utility.IsKeyboardPageId(id2))
            {
                list = this.ProjectInfo.Keyboards;
            }
            else if (Utility.IsUICFontPageId(id1) && Utility.IsUICFontPageId(id2))
            {
                list = this.ProjectInfo.UICFonts;
            }
            else if (Utility.IsSlideIconPageId(id1) && Utility.IsSlideIconPageId(id2))
            {
                list = this.ProjectInfo.SlideIconPages;
            }
            // This check runs after the chain above, so when both IDs are below 1000 the Pages
            // list is the one used.
            if (id1 < 1000 && id2 < 1000)
            {
                list = this.ProjectInfo.Pages;
            }
            if (list == null)
            {
                return -1;
            }

            // If only one of the two IDs is in the list, that entry simply takes the other ID,
            // which is what a move into an empty slot needs.
            foreach (DPageInfo pageInfo in list)
            {
                if (pageInfo.Id == id1)
                {
                    pageInfo.Id = id2;
                }
                else if (pageInfo.Id == id2)
                {
                    pageInfo.Id = id1;
                }
            }
            // Sorting restores the list order after the swap, so a page that moved one slot
            // earlier is also earlier in the list.
            list.Sort();
            SaveProject();
            return 0;
        }

        /// <summary>
        /// Moves a page one ID earlier within its range, swapping files and list entries with any
        /// page already there. outId1 gets the new ID. outId2 gets the old ID only when another
        /// page was displaced into it, and otherwise stays -1.
        /// </summary>
        public int PageMoveForward(int pageId
            , out int outId1
            , out int outId2)
        {
            outId1 = -1;
            outId2 = -1;
            // The lowest ID allowed for each range: keyboards 1001, UIC fonts 2001, slide icons
            // 3001, and ordinary pages 1.
            int minPageId;
            if(Utility.IsKeyboardPageId(pageId))
            {
                minPageId = 1001;
            }
            else if (Utility.IsUICFontPageId(pageId))
            {
                minPageId = 2001;
            }
            else if (Utility.IsSlideIconPageId(pageId))
            {
                minPageId = 3001;
            }
            else
            {
                minPageId = 1;
            }

            // For example, keyboard 1005 moves to 1004, while keyboard 1001 would give 1000 < 1001
            // and is refused.
            int toPageId = pageId - 1;
            if (toPageId < minPageId)
            {
                //表示页面已达到最前位置
                return -1;
            }
            try
            {
                String srcUrl = GetPageUrlById(pageId);
                String dstUrl = GetPageUrlById(toPageId);
                //进行id交换
                if (!PageExistsEx(toPageId))
                {
                    // An empty target slot needs one rename plus the list ID change.
                    File.Move(srcUrl, dstUrl);
                    //交换id
                    SwapProjectPageId(pageId, toPageId);
                }
                else
                {
                    // Swapping two existing files needs a third name. The target is parked as
                    // .tmp, the source takes its name, and the parked file takes the source's old
                    // name.
                    String temp = dstUrl + ".tmp";
                    File.Move(dstUrl, temp);
                    File.Move(srcUrl, dstUrl);
                    File.Move(temp, srcUrl);
                    //交换
                    SwapProjectPageId(pageId, toPageId);
                    // Tells the caller which ID now holds the displaced page so that both can be
                    // refreshed.
                    outId2 = pageId;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Exception: {0}", ex.Message));
                return -1;
            }
            outId1 = toPageId;
            return 0;
        }

        /// <summary>
        /// Moves a page one ID later within its range, with the same file and ID swapping and the
        /// same out values as PageMoveForward. It also refuses when no page exists anywhere after
        /// the current one.
        /// </summary>
        public int PageMoveBackward(int pageId
            , out int outId1
            , out int outId2)
        {
            outId1 = -1;
            outId2 = -1;
            // The per-range upper limit used both for the edge check and as the end of the scan
            // below.
            int maxPageId;
            if (Utility.IsKeyboardPageId(pageId))
            {
                maxPageId = 1999;
            }
            else if (Utility.IsUICFontPageId(pageId))
            {
                maxPageId = 2999;
            }
            else if (Utility.IsSlideIconPageId(pageId))
            {
                maxPageId = 3023;
            }
            else
            {
                maxPageId = 999;
            }

            // For example, ordinary page 998 gives 999, and 999 >= 999 is refused.
            int toPageId = pageId + 1;
            if (toPageId >= maxPageId)
            {
                //表示页面已达到最后位置
                return -1;
            }
            // The scan from toPageId up to the limit checks for any later page. A page that is
            // already last in its range, with only empty IDs after it, is not moved.
            bool newNotExists = true;
            for (int i = toPageId; i <= maxPageId; i++)
                if (PageExistsEx(i))
                {
                    newNotExists = false;
                    break;
                }
            if (newNotExists)
            {
                return -1;
            }

            try
            {
                String srcUrl = GetPageUrlById(pageId);
                String dstUrl = GetPageUrlById(toPageId);
                //进行id交换
                if (!PageExistsEx(toPageId))
                {
                    File.Move(srcUrl, dstUrl);
                    //交换id
                    SwapProjectPageId(pageId, toPageId);
                }
                else
                {
                    // Same three-step rename through a .tmp file as in PageMoveForward.
                    String temp = dstUrl + ".tmp";
                    File.Move(dstUrl, temp);
                    File.Move(srcUrl, dstUrl);
                    File.Move(temp, srcUrl);
                    //交换
                    SwapProjectPageId(pageId, toPageId);
                    // The displaced page now lives at the original ID.
                    outId2 = pageId;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Exception: {0}", ex.Message));
                return -1;
            }
            outId1 = toPageId;
            return 0;
        }

        /// <summary>
        /// Renames a page found by GetPageInfo and saves the project. The page JSON file is not
        /// changed.
        /// </summary>
        public int SetPageTitle(int pageId, string title)
        {
            DPageInfo pageInfo = this.GetPageInfo(pageId); 
            if (pageInfo == null)
            {
                return - 1;
            }
            pageInfo.Name = title;
            SaveProject();
            return 0;
        }

        /// <summary>
        /// Reads only the Background string from a page file. bkGround stays null on every failure
        /// path, and also when the key is absent.
        /// </summary>
        public int GetPageBackground(int pageId, out string bkGround)
        {
            bkGround = null;
            if (this.GetPageInfo(pageId) == null)
            {
                return -1;
            }
            String url = GetPageUrlById(pageId);
            if (string.IsNullOrEmpty(url))
            {
                Logger.Error(string.Format("Get url failed. page id: {0}.", pageId.ToString("D3")));
                return -1;
            }
            JsonHelper jsonHelper = new JsonHelper();
            jsonHelper.InitFromFile(url);
            if (!jsonHelper.Valid)
            {
                Logger.Error(string.Format("Parse failed. page id: {0}.", pageId.ToString("D3")));
                return -1;
            }
            bkGround = jsonHelper.Root.Value<string>("Background");

            return 0;
        }

        /// <summary>
        /// Rewrites a page file with a new Background string. Unlike the other page edits here, it
        /// does not call SaveProject, because only the page JSON changes.
        /// </summary>
        public int SetPageBackground(int pageId, string bkGround)
        {
            // An empty or null background is refused before the page file is read.
            if(string.IsNullOrEmpty(bkGround))
            {
                return -1;
            }
            if (this.GetPageInfo(pageId) == null)
            {
                return -1;
            }
            String url = GetPageUrlById(pageId);
            if (string.IsNullOrEmpty(url))
            {
                Logger.Error(string.Format("Get url failed. page id: {0}.", pageId.ToString("D3")));
                return -1;
            }
            JsonHelper jsonHelper = new JsonHelper();
            jsonHelper.InitFromFile(url);
            if (!jsonHelper.Valid)
            {
                Logger.Error(string.Format("Parse failed. page id: {0}.", pageId.ToString("D3")));
                return -1;
            }

            // Only this key changes. The rest of the parsed page is written back as it was read.
            jsonHelper.Root["Background"] = bkGround;

            String jsonString = jsonHelper.Root.ToString();
            try
            {
                File.WriteAllText(url, jsonString);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Save page fail. {0}.", ex.Message));
                return -1;
            }
            return 0;
        }
        #endregion

        /// <summary>
        /// Checks whether a keyboard ID is already used by scanning ProjectInfo.Keyboards. It is
        /// false when no project is open.
        /// </summary>
        private bool KeyboardExists(int keyboardId)
        {
            if (!Opened)
            {
                return false;
            }
            foreach(DPageInfo pageInfo in ProjectInfo.Keyboards)
            {
                if (keyboardId == pageInfo.Id)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Finds the lowest unused keyboard ID. It returns -1 when the project is closed or all 999
        /// IDs from 1001 to 1999 are taken.
        /// </summary>
        private int GetIdleKeyboardId()
        {
            if (!Opened)
            {
                return -1;
            }
            for (int i = 1001; i <= 1999; ++i)
            {
                if (!KeyboardExists(i))
                {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// 通过控件ID查询工程中的控件，找到其VP.
        /// </summary>
        /// <param name="targetID"></param>
        /// <returns></returns>
        public ushort? FindTargetVPInProject(long targetID)
        {
            // Only positive IDs are searched. CollectAllWidgets fills the shared PageWidgetInfos
            // list, and it is cleared before a match is returned.
            if (targetID > 0)
            {
                //查找工程中的控件
                CollectAllWidgets(PageWidgetInfos);
                foreach (PageWidgetInfo pageInfos in PageWidgetInfos)
                {
                    foreach (DWidget widget in pageInfos.Widgets)
                    {
                        if (widget.ID == targetID)
                        {
                            var VP = widget.VP;
                            // The VP is copied into a local first because the list that holds the
                            // widget is cleared on the next step.
                            PageWidgetInfos.Clear();
                            return VP;
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// 按类型查找控件名字
        /// </summary>
        /// <param name="targetID"></param>
        /// <returns></returns>
        public string FindTargetDescriptorInProject(long targetID)
        {
            // The cached custom addresses are reloaded first when the update flag is set, so
            // negative IDs see current names.
            if (_customAddressUpdateFlag)
            {
                LoadCustomAddresses();
            }
            // Negative IDs name variables, checked first among the custom addresses and then among
            // the system variables. Positive IDs name widgets, and zero returns null.
            if (targetID < 0)
            {
                //先查找通用变量
                var KeyItem = _cachedCustomAddresses.FirstOrDefault(x => x.ID == targetID);
                // A custom address match is formatted as "ID_Name", for example "-3_Speed".
                if (KeyItem != null)
                {
                    return $"{targetID}_{KeyItem.Name}";
                }
                //查找系统变量
                var sysVar = GetSystemVariables().FirstOrDefault(v => v.ID == targetID);
                // A negative ID that matches neither source gives the text "(Not Found)" rather
                // than null.
                if (sysVar == null)
                {
                    return "(Not Found)";
                }
                else
                {
                    return $"{targetID}_{sysVar.ND}";
                }
            }
            else if (targetID > 0)
            {
                //查找工程中的控件
                CollectAllWidgets(PageWidgetInfos);
                // Widgets are searched page by page in the order CollectAllWidgets produced, and
                // the first ID match wins.
                foreach (PageWidgetInfo pageInfos in PageWidgetInfos)
                {
                    foreach (DWidget widget in pageInfos.Widgets)
                    {
                        if (widget.ID == targetID)
                        {
                            // An unnamed widget falls back to its Type. The result reads
                            // "PageId-ID-name", for example "12-345-StaticText2".
                            string name = !string.IsNullOrEmpty(widget.Name) ? widget.Name : widget.Type;
                            name = $"{pageInfos.PageId}-{widget.ID}-{name}";
                            PageWidgetInfos.Clear();
                            return name;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 遍历所有静态文本控件进行多语言参数生成
        /// </summary>
        /// <returns></returns>
        public List<DWidgetTextInfo>? GetStaticText2TextList()
        {
            // Returns null when no project is open, and otherwise a list that may be empty.
            if (!Opened)
            {
                return null;
            }
            var textList = new List<DWidgetTextInfo>();

            // 处理pages文件夹下和slideIcon文件夹下的json文件
            var pageList = ProjectInfo.Pages.Concat(ProjectInfo.SlideIconPages);
            // Only ordinary pages and slide-icon pages are scanned, so keyboard and UIC font pages
            // are never searched.
            foreach (var info in pageList)
            {
                var path = GetPageUrlById(info.Id);
                if (string.IsNullOrEmpty(path))
                    continue;
                try
                {
                    // Each page is read straight from disk. Any error in one page is logged at
                    // debug level and that page is skipped, but text infos already added from it
                    // stay in the list.
                    var jsonText = File.ReadAllText(path);
                    var jsonObject = JObject.Parse(jsonText);
                    var widgetsList = jsonObject["Widgets"] as JArray;

                    // 遍历控件数组, 获取静态文本2控件需要的参数
                    foreach (var widget in widgetsList!)
                    {
                        // Only widgets whose Base.Type is exactly "StaticText2" and whose
                        // Extends.IsMultilingual equals 1 are collected. Any other widget, or one
                        // missing these keys, is skipped.
                        var basetoken = widget["Base"];
                        var extendstoken = widget["Extends"];
                        if (basetoken?["Type"]?.ToString() != "StaticText2")
                            continue;

                        // 只处理开启多语言的控件
                        if (extendstoken?["IsMultilingual"]?.ToObject<int>() != 1)
                            continue;

                        // This list is built from TextStates with missing values defaulting to 0
                        // and "". When TextStates has entries, it is replaced by the full
                        // deserialization further down.
                        List<DTextStateInfo> states = new List<DTextStateInfo>();
                        var textStates = extendstoken?["TextStates"] as JArray;
                        if (textStates != null)
                        {
                            foreach (var item in textStates)
                            {
                                states.Add(new DTextStateInfo()
                                {
                                    Value = item?["Value"]?.ToObject<ushort>() ?? 0,
                                    Text = item?["Text"]?.ToString() ?? "",
                                });
                            }
                        }

                        var textstr = extendstoken?["Text"]?.ToString();
                        // 没有状态文本时，使用"Text"作为唯一状态
                        if (textStates == null || textStates.Count == 0)
                        {
                            // With no state entries, a non-empty Text becomes one state with Value
                            // 1. If Text is also empty, the widget is skipped at the count check.
                            if (!string.IsNullOrEmpty(textstr))
                            {
                                states = new List<DTextStateInfo>()
                                {
                                    new DTextStateInfo() { Value = 1, Text = textstr }
                                };

                            }
                        }
                        else
                        {
                            if (textStates != null)
                            {
                                // With state entries present, the whole array is deserialized
                                // directly into DTextStateInfo, replacing the list built item by
                                // item above.
                                states = textStates.ToObject<List<DTextStateInfo>>();
                            }
                        }

                        //多语言独有参数
                        if (states.Count == 0)
                            continue;
                        // Missing font settings get defaults: the Font_ID string shown, Font_Hor
                        // 20, and Color and Line_Num 0.
                        var textInfo = new DWidgetTextInfo()
                        {
                            States = states,
                            Font_ID = extendstoken?["Font_ID"]?.ToString() ?? "宋体",
                            Font_Hor = extendstoken?["Font_Hor"]?.ToObject<ushort>() ?? 20,
                            Color = extendstoken?["Color"]?.ToObject<ushort>() ?? 0,
                            Line_Num = extendstoken?["Line_Num"]?.ToObject<ushort>() ?? 0,
                        };
                        textList.Add(textInfo);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Debug($"{info.Id} error: {ex.Message}");
                }
            }
            // Widgets appear in page order (Pages first, then SlideIconPages) and in array order
            // within each page.
            return textList;
        }
    }
}
