/*
 * Turns a project's boot animation and its page, keyboard and font-page JSON descriptions into
 * device resources, all fed into one shared FileBuildTools. CompileBootAnimation encodes the
 * animation frames as JPEG. It then either packs them into a separate ICL file with its own
 * allocated ID, or writes them into the background ICL from IconOffsetID on. After that it adds
 * display-variable entries that play the frames and then point at the lowest non-zero page ID.
 * With no usable animation, a black 8x8 page 0 carrying only that final entry is produced instead.
 * CompilePage renders a page's background, widgets and dropdown items into one screen-sized JPEG,
 * adds it to the background ICL and then lets each widget generate its data. CompileKeyboard and
 * CompileUICFont turn a page's widget areas into .UIC files registered with the ID allocator.
 */
using VeldeZa.Tools;
using DGUSIconLibrary;
using DGUSUtility.Common;
using DGUSUtility.Json;
using DGUSUtility.Tools;
using GalroBex.Attribute;
using GalroBex.Widgets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DGUSCore.Core
{
    /// <summary>
    /// DGUS项目类
    /// </summary>
    public partial class DCoreProject
    {
        /// <summary>
        /// 编译开机动画
        /// </summary>
        /// <param name="buildTools"></param>
        /// <returns></returns>
        private int CompileBootAnimation(FileBuildTools buildTools)
        {
            // 获取系统文件ID配置
            var idConfig = buildTools.IdAllocator.Config;
            
            // 计算图标偏移ID
            int maxSlideId = 0;
            // With no slide icon pages, maxSlideId stays 0 and the offset starts right after
            // buildTools.MaxID.
            if (ProjectInfo.SlideIconPages != null && ProjectInfo.SlideIconPages.Count > 0)
            {
                maxSlideId = ProjectInfo.SlideIconPages.Max(p => p.Id);
            }
            // Only the remainder modulo 1000 of the highest slide ID counts, since % binds tighter
            // than +: MaxID 200 and a highest slide ID of 1005 give 200 + 5 + 1 = 206.
            IconOffsetID = (ushort)(buildTools.MaxID + maxSlideId % 1000 + 1);

            //判断是否设置了开机动画
            if (ProjectInfo.BootAnimation == null ||
                string.IsNullOrEmpty(ProjectInfo.BootAnimation.Animation))
            {
                // A missing animation still yields page 0 with its entry pointing at the first
                // real page, and the method reports success.
                GeneratePage0WhenNoBootAnimation(buildTools);
                return 0;
            }
            //获取开机动画对应图标库名称
            List<string> imagePaths = IconLibrary.GetZipIconPaths(ProjectInfo.BootAnimation.Animation);
            if (imagePaths == null || imagePaths.Count == 0)
            {
                // An animation package that lists no images is treated like no animation at all,
                // apart from this error log.
                Logger.Error("Get Zip icon paths fail. " + ProjectInfo.BootAnimation.Animation + ".");
                GeneratePage0WhenNoBootAnimation(buildTools);
                return 0;
            }

            // Holds the JPEG bytes of each frame that loads, in the order GetZipIconPaths
            // returned. totalDataSize feeds the ICL size estimate below.
            List<byte[]> datums = new List<byte[]>();
            int totalDataSize = 0;
            foreach (var animationPath in imagePaths)
            {

                //获取对应图片
                BitmapSource source = IconLibrary.GetZipIcon(ProjectInfo.BootAnimation.Animation, animationPath);
                if (source == null)
                {
                    Logger.Error("Get Zip icon fail. path: " + animationPath + ".");
                    // A frame that cannot be loaded is dropped, so datums can end up shorter than
                    // imagePaths.
                    continue;
                }
                // Quality is read from the global parameters, with 75 passed in as the default.
                int jpegQuality = GlobalParameters.GetIntParam(GlobalParamType.JpegQuality, 75);
                byte[] datum = JpegHelper.ConvertToJpeg444(source, jpegQuality);
                datums.Add(datum);
                totalDataSize += datum.Length;
            }

            // 检查是否使用独立的动画ICL文件
            bool useIndependentAnimationIcl = idConfig.UseIndependentAnimationIcl;
            
            // In independent mode the list gets one extra 8x8 black JPEG at its end. Its index
            // becomes dummyPictureid, which is used as the last frame and as the page ID of the
            // end entry.
            if (useIndependentAnimationIcl)
            {
                // 独立动画ICL文件模式：在动画图片之后追加一张虚拟图片
                
                int dummyWidth = 8;
                int dummyHeight = 8;
                
                // 创建8x8黑色虚拟图片
                DrawingVisual dummyDrawingVisual = new DrawingVisual();

                using (DrawingContext dummyDc = dummyDrawingVisual.RenderOpen())
                {
                    dummyDc.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 0, 0, 0)), null, new Rect(0, 0, dummyWidth, dummyHeight));
                }

                RenderTargetBitmap dummyBitmap = new RenderTargetBitmap(dummyWidth, dummyHeight, 96, 96, PixelFormats.Pbgra32);
                dummyBitmap.Render(dummyDrawingVisual);
                
                int jpegQuality = GlobalParameters.GetIntParam(GlobalParamType.JpegQuality, 75);
                byte[] dummyDatum = JpegHelper.ConvertToJpeg444(dummyBitmap, jpegQuality);
                datums.Add(dummyDatum);
                totalDataSize += dummyDatum.Length;
            }

            // Only compatibility mode can reach a zero count, because independent mode has just
            // appended the dummy image.
            int picCount = datums.Count;
            if (picCount == 0)
            {
                return -1;
            }

            // Index of the last image in datums; in independent mode this is the dummy image.
            int dummyPictureid = picCount - 1;

            // 计算ICL文件大小
            int variableTableSize = (dummyPictureid + 1) * 4;
            int fileInfoSize = picCount * 10;
            int headerAndFileInfoSize = 16 + variableTableSize;
            // The size estimate is 16 header bytes, plus 4 and 10 bytes per image for the two
            // tables, plus the JPEG data. For example, 3 frames plus the dummy with 10,500 data
            // bytes give 16 + 16 + 40 + 10,500 = 10,572 bytes.
            int iclFileSize = headerAndFileInfoSize + fileInfoSize + totalDataSize;
            
            // 计算所需块数（每块256KB）
            int requiredBlocks = (iclFileSize + 0x40000 - 1) / 0x40000;

            // requiredBlocks above rounds up to whole 0x40000-byte blocks: 10,572 bytes need 1
            // block and 300,000 bytes need 2. minId is the target of the end entries: the smallest
            // non-zero page ID, or 0 when no other page exists.
            ushort minId = (ushort)GetMinPageid();

            if (useIndependentAnimationIcl)
            {
                // 为动画ICL文件分配ID，避免与其他文件冲突
                int animationIclFileId = 0;
                
                // 分配独立的动画ICL文件ID
                if (idConfig.AutoAssignAnimationIclId)
                {
                    // 自动分配未使用的ID
                    animationIclFileId = buildTools.IdAllocator.AllocateAnimationIclId(null, iclFileSize, 16);
                    // A negative ID from the allocator aborts the build before any animation ICL
                    // is written.
                    if (animationIclFileId < 0)
                    {
                        Logger.Error("Failed to allocate animation ICL ID automatically.");
                        return -1;
                    }
                }
                else
                {
                    // 使用配置中指定的动画ICL ID
                    // 检查指定ID的范围是否可用
                    bool isIdAvailable = buildTools.IdAllocator.IsIdRangeAvailable(
                        (int)idConfig.AnimationIclId, requiredBlocks);
                    // The configured ID is used and marked occupied whatever the range check
                    // returns; the check only decides whether an error is logged.
                    if (!isIdAvailable)
                    {
                        Logger.Error(string.Format("Specified animation ICL ID {0} range is not available.", idConfig.AnimationIclId));
                    }
                    animationIclFileId = idConfig.AnimationIclId;
                    // 标记范围为已占用
                    buildTools.IdAllocator.MarkIdRangeOccupied(animationIclFileId, requiredBlocks);
                    // 记录占用信息
                    string animationIclFileName = $"{animationIclFileId}_{idConfig.AnimationIclFileName}.icl";
                    // Registers the range under a name built from the ID and the configured file
                    // name, e.g. ID 40 with name anim gives 40_anim.icl.
                    buildTools.IdAllocator.AddFileRange(animationIclFileId, requiredBlocks, 
                        animationIclFileName, "Animation ICL");
                }
                
                // 创建独立的动画ICL文件
                IclFileBuilder clFile = new IclFileBuilder((ushort)65535, (byte)0);
                clFile.FileId = animationIclFileId;
                
                // 添加动画图片（从ID 0开始）
                for (int i = 0; i < datums.Count; i++)
                {
                    // Images are numbered 0 to picCount - 1 inside this file, and the dummy takes
                    // the last number.
                    clFile.AddFile((ushort)i, datums[i]);
                }
                
                // 保存动画ICL文件
                string outputPath = Path.Combine(ProjectDir + "\\FENTAVIO_SET", "16_anim.icl");
                // The saved name is fixed to 16_anim.icl whatever ID was chosen; the ID reaches
                // the allocator separately in the next call.
                clFile.Save(outputPath);
                
                // 设置动画ICL文件路径到构建工具，以便FileBuildTools能正确处理
                buildTools.IdAllocator.SetAnimationIclFile(outputPath, animationIclFileId);

                // 页面0使用一张8x8黑色虚拟图片作为背景
                int pageWidth = 8;
                int pageHeight = 8;
                DrawingVisual pageDrawingVisual = new DrawingVisual();
                using (DrawingContext pageDc = pageDrawingVisual.RenderOpen())
                {
                    pageDc.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 0, 0, 0)), null, new Rect(0, 0, pageWidth, pageHeight));
                }
                RenderTargetBitmap pageBitmap = new RenderTargetBitmap(pageWidth, pageHeight, 96, 96, PixelFormats.Pbgra32);
                pageBitmap.Render(pageDrawingVisual);
                int pageJpegQuality = GlobalParameters.GetIntParam(GlobalParamType.JpegQuality, 75);
                // Page 0 gets only a black 8x8 background in this mode, because the frames live in
                // the separate ICL.
                byte[] pageDatum = JpegHelper.ConvertToJpeg444(pageBitmap, pageJpegQuality);

                // 添加背景图片0
                buildTools.BkgroundICLBuilder.AddFile(0, pageDatum);

                //boot_animation_start_display_ticks
                DisplayVariableInfo info = new DisplayVariableInfo();
                // Start entry on page 0. Its description holds the first frame index 0 at offset
                // 0, the last frame index (the dummy) at 2, the display time at 4, the animation
                // ICL ID at 5 and zero at 6. DisplayTime and the ICL ID are cast to a byte, so
                // only their low 8 bits are kept.
                info.PageId = 0;//
                info.Mode = 90;//
                info.Type = 4;
                info.SP = ProjectInfo.BootAnimation.SP;
                info.LenDsc = 5;
                info.VP = 0;//
                ByteArrayHelper.WriteUInt16(ref info.Description, 0, 0);
                ByteArrayHelper.WriteUInt16(ref info.Description, 2, (ushort)dummyPictureid);
                ByteArrayHelper.WriteByte(ref info.Description, 4, (byte)ProjectInfo.BootAnimation.DisplayTime);
                // 独立动画ICL文件ID
                ByteArrayHelper.WriteByte(ref info.Description, 5, (byte)animationIclFileId);
                //3~0（移位 ICO ID低24位） 动画暂停标志
                ByteArrayHelper.WriteUInt16(ref info.Description, 6, 0);
                buildTools.DisplayVariableBuilder.Add(info);

                //## boot_animation_end_display_code 结束按键代码
                DisplayVariableInfo infoEnd = new DisplayVariableInfo();
                // The end entry sits on the page whose ID equals the dummy index, e.g. 3 for three
                // frames. Both of its frame fields hold minId, and byte 5 is 0, so no separate ICL
                // is named.
                infoEnd.PageId = (ushort)dummyPictureid;
                infoEnd.Mode = 90;
                infoEnd.Type = 4;
                infoEnd.SP = (ushort)65535;
                infoEnd.LenDsc = 5;
                infoEnd.VP = 0;
                ByteArrayHelper.WriteUInt16(ref infoEnd.Description, 0, minId);
                ByteArrayHelper.WriteUInt16(ref infoEnd.Description, 2, minId);
                ByteArrayHelper.WriteByte(ref infoEnd.Description, 4, (byte)1); // 显示时间1ms用于跳转
                ByteArrayHelper.WriteByte(ref infoEnd.Description, 5, 0);
                ByteArrayHelper.WriteUInt16(ref infoEnd.Description, 6, 0);
                buildTools.DisplayVariableBuilder.Add(infoEnd);
                
                // The logged size is the estimate computed above, in whole kilobytes.
                Logger.Info(string.Format("Independent animation ICL generated: ID={0}, pictures={1}, estimated size={2}KB", animationIclFileId, picCount, iclFileSize / 1024));
            }
            else
            {
                // 兼容模式：动画图片写入背景ICL
                int currentIconOffsetId = IconOffsetID;
                // In compatibility mode the first frame becomes background 0 and the rest take
                // consecutive IDs from IconOffsetID. With IconOffsetID 206 and 5 images, frames 2
                // to 5 land at 206 to 209, textureIdEnd is 209 and IconOffsetID advances to 210
                // for later icons.
                int textureIdStart = currentIconOffsetId;
                // The range is sized from imagePaths, not datums, so frames that failed to load
                // still count toward it.
                int textureIdEnd = textureIdStart + imagePaths.Count - 2;
                IconOffsetID = (ushort)(textureIdEnd + 1);

                // 解决动画只有1张时，把0当图片资源用了
                if (imagePaths.Count == 1)
                {
                    // With a single image, 206 + 1 - 2 gives 205 and IconOffsetID stays 206.
                    // textureIdEnd is then forced to 1, which also skips the end entry below.
                    textureIdEnd = 1;
                }

                bool first = true;
                foreach (var datum in datums)
                {
                    if (first)
                    {
                        //第一个留做背景图片
                        first = false;
                        // Only the first loaded frame takes background ID 0; every later frame
                        // takes the next ID from textureIdStart.
                        buildTools.BkgroundICLBuilder.AddFile(0, datum);
                        //背景图片拷贝到输出文件位置
                        File.WriteAllBytes(ProjectDir + "\\Out" + "\\000.jpg", datum);
                        continue;
                    }
                    buildTools.BkgroundICLBuilder.AddFile((ushort)textureIdStart++, datum);
                }
                //boot_animation_start_display_ticks
                DisplayVariableInfo info = new DisplayVariableInfo();
                info.PageId = 0;//
                info.Mode = 90;//
                info.Type = 4;
                info.SP = ProjectInfo.BootAnimation.SP;
                info.LenDsc = 5;
                info.VP = 0;//
                // The start entry plays background IDs currentIconOffsetId through textureIdEnd,
                // e.g. 206 to 209; byte 5 is 0 because no separate ICL is used.
                ByteArrayHelper.WriteUInt16(ref info.Description, 0, (ushort)currentIconOffsetId);
                ByteArrayHelper.WriteUInt16(ref info.Description, 2, (ushort)textureIdEnd);
                ByteArrayHelper.WriteByte(ref info.Description, 4, (byte)ProjectInfo.BootAnimation.DisplayTime);
                ByteArrayHelper.WriteByte(ref info.Description, 5, 0);
                //3~0（移位 ICO ID低24位） 动画暂停标志
                ByteArrayHelper.WriteUInt16(ref info.Description, 6, (ushort)0);
                buildTools.DisplayVariableBuilder.Add(info);

                //## boot_animation_end_display_code 结束按键代码
                if (textureIdEnd > 1)
                {
                    DisplayVariableInfo infoEnd = new DisplayVariableInfo();
                    // The end entry sits on the page whose ID equals the last frame ID, e.g. 209,
                    // and points at minId. It uses the project's display time, not 1.
                    infoEnd.PageId = (ushort)textureIdEnd;//
                    infoEnd.Mode = 90;//
                    infoEnd.Type = 4;
                    infoEnd.SP = (ushort)65535;
                    infoEnd.LenDsc = 5;//
                    infoEnd.VP = 0;//
                    ByteArrayHelper.WriteUInt16(ref infoEnd.Description, 0, minId);
                    ByteArrayHelper.WriteUInt16(ref infoEnd.Description, 2, minId);//
                    ByteArrayHelper.WriteByte(ref infoEnd.Description, 4, (byte)ProjectInfo.BootAnimation.DisplayTime);
                    ByteArrayHelper.WriteByte(ref infoEnd.Description, 5, 0);
                    ByteArrayHelper.WriteUInt16(ref infoEnd.Description, 6, (ushort)0);
                    buildTools.DisplayVariableBuilder.Add(infoEnd);
                }
            }
            return 0;
        }

        /// <summary>
        /// 获取当前工程最小页面ID
        /// </summary>
        /// <returns></returns>
        public int GetMinPageid()
        {
            // Page 0 is excluded: IDs 0, 5 and 3 give 3, and a project whose only page is 0 falls
            // through to the warning and returns 0.
            List<int> pageIds = ProjectInfo.Pages.Select(p => p.Id).Where(id => id != 0).ToList();
            if (pageIds.Count == 0)
            {
                Logger.Warn("No other pages exist, cannot auto-switch.");
                return 0;
            }
            return pageIds.Min();
        }
        /// <summary>
        /// 没有设置开机动画时生成000
        /// 开机动画格式保持设定值
        /// </summary>
        /// <returns></returns>
        private int GeneratePage0WhenNoBootAnimation(FileBuildTools buildTools)
        {
            //检查是否已经生成了000
            if (PageExists(0))
            {
                // An existing page 0 is left as it is, with no placeholder image and no entry
                // added; the call still returns 0.
                Logger.Warn("Page 0 already exists!");
                return 0;
            }
            ushort minId = (ushort)GetMinPageid();
            int dummyWidth = 8;
            int dummyHeight = 8;
            DrawingVisual drawingVisual = new DrawingVisual();
            using (DrawingContext dc = drawingVisual.RenderOpen())
            {
                dc.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 0, 0, 0)), null, new Rect(0, 0, dummyWidth, dummyHeight));
            }
            RenderTargetBitmap bitmap = new RenderTargetBitmap(dummyWidth, dummyHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(drawingVisual);
            int jpegQuality = GlobalParameters.GetIntParam(GlobalParamType.JpegQuality, 75);
            // Encodes the same 8x8 black placeholder that independent mode uses, stored below as
            // background 0.
            byte[] datum = JpegHelper.ConvertToJpeg444(bitmap, jpegQuality);

            // 添加虚拟图片作为页面0背景
            buildTools.BkgroundICLBuilder.AddFile(0, datum);

            //## boot_animation_end_display_code 结束按键代码
            DisplayVariableInfo infoEnd = new DisplayVariableInfo();
            // A single entry on page 0 with both frame fields set to minId and display time 1, the
            // same layout as the independent-mode end entry.
            infoEnd.PageId = (ushort)0;//
            infoEnd.Mode = 90;//
            infoEnd.Type = 4;
            infoEnd.SP = (ushort)65535;
            infoEnd.LenDsc = 5;//
            infoEnd.VP = 0;//
            ByteArrayHelper.WriteUInt16(ref infoEnd.Description, 0, minId);
            ByteArrayHelper.WriteUInt16(ref infoEnd.Description, 2, minId);//
            ByteArrayHelper.WriteByte(ref infoEnd.Description, 4, (byte)1);
            ByteArrayHelper.WriteByte(ref infoEnd.Description, 5, 0);
            ByteArrayHelper.WriteUInt16(ref infoEnd.Description, 6, (ushort)0);
            buildTools.DisplayVariableBuilder.Add(infoEnd);
            return 0;
        }

        /// <summary>
        /// 生成ICL文件
        /// </summary>
        /// <param name="pageInfo"></param>
        /// <param name="buildTools"></param>
        /// <param name="specifyUrl"></param>
        /// <returns></returns>
        private int CompilePage(DPageInfo pageInfo, FileBuildTools buildTools, string specifyUrl = null)
        {
            Logger.Debug(string.Format("Compile page{0} start.", pageInfo.Id.ToString("D3")));
            // Set before drawing starts and left in place after the method returns, failures
            // included.
            _compilingPageId = pageInfo.Id;
            string url = GetPageUrlById(pageInfo.Id);
            // A caller-supplied URL replaces the one looked up by ID, but the page ID still names
            // the output image and the ICL entry.
            if (specifyUrl != null)
            {
                url = specifyUrl;
            }
            if (string.IsNullOrEmpty(url))
            {
                Logger.Error(string.Format("Get url failed. page id: {0}.", pageInfo.Id.ToString("D3")));
                return -1;
            }
            JsonHelper json = new JsonHelper();
            json.InitFromFile(url);
            if (!json.Valid)
            {
                Logger.Error(string.Format("Parse failed. page id: {0}.", pageInfo.Id.ToString("D3")));
                return -1;
            }

            List<DWidget> widgets = new List<DWidget>();


            DrawingVisual drawingVisual = new DrawingVisual();
            using (DrawingContext dc = drawingVisual.RenderOpen())
            {
                //背景颜色
                string bgPicName = (string)json.Root["Background"];
                // The background always covers the full ScreenWidth by ScreenHeight rectangle and
                // is drawn first, so everything after it paints on top.
                DCoreBackground coreBackground = new DCoreBackground(new Rect(0, 0, ScreenWidth, ScreenHeight), bgPicName, ProjectDir);
                coreBackground.DrawBackground(dc);

                //控件按照顺序绘制和渲染
                try
                {
                    // Any exception here stops the drawing of the remaining widgets and dropdown
                    // items, and the page compile fails without saving an image.
                    foreach (var widgetToken in (JArray)json.Root["Widgets"])
                    {
                        // Widgets are drawn in JSON order, so later ones cover earlier ones. Each
                        // draws in its own coordinates, shifted to its Geometry origin by the
                        // pushed transform. A widget the factory cannot create is skipped and
                        // never generates data.
                        DWidget widget = DWidgetFactory.CreateWidget((JObject)widgetToken);
                        if (widget == null)
                        {
                            Logger.Error("Create widget fail.");
                            continue;
                        }
                        dc.PushTransform(new TranslateTransform(widget.Geometry.X, widget.Geometry.Y));
                        widget.DrawBackground(dc);
                        dc.Pop();
                        widgets.Add(widget);
                    }
                    //生成下拉菜单所有项
                    foreach (var dropdownMenu in dropdownMenus.OfType<DDropdownMenuWidget>().Where(w => IsItemPageBeingCompiled(w)))
                    {
                        List<BitmapSource> items = dropdownMenu.GetItemsImage();
                        for (int i = 0; i < items.Count; i++)
                        {
                            // Item i is drawn i + 1 heights below the menu's top: a menu at Y 100
                            // with height 30 puts item 0 at 130 and item 1 at 160. Each item is
                            // scaled to the menu's width and height.
                            dc.PushTransform(new TranslateTransform(dropdownMenu.Geometry.X, dropdownMenu.Geometry.Y + (i + 1) * dropdownMenu.Geometry.Height));
                            dc.DrawImage(items[i], new Rect(0, 0, dropdownMenu.Geometry.Width, dropdownMenu.Geometry.Height));
                            dc.Pop();
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(string.Format("Draw page{0} failed. Exception: {1}", pageInfo.Id.ToString("D3"), e.Message));
                    return -1;
                }
            }
            //绘制页面内容
            RenderTargetBitmap bitmap = new RenderTargetBitmap(ScreenWidth, ScreenHeight, 96, 96, PixelFormats.Pbgra32);
            // Rendering happens after the using block has closed the DrawingContext, which is when
            // WPF commits the drawn content to the visual.
            bitmap.Render(drawingVisual);
            int jpegQuality = GlobalParameters.GetIntParam(GlobalParamType.JpegQuality, 75);
            byte[] datum = JpegHelper.ConvertToJpeg444(bitmap, jpegQuality);
            // The file name is the ID padded to three digits, e.g. page 7 becomes Out\007.jpg. The
            // ICL entry is then added from this path, not from the bytes.
            string path = ProjectDir + "\\Out" + "\\" + pageInfo.Id.ToString("D3") + ".jpg";
            File.WriteAllBytes(path, datum);
            //将页面添加为ICL
            buildTools.BkgroundICLBuilder.AddFile((ushort)pageInfo.Id, path);
            // BackgroundImage is replaced before the Generate loop, so it holds this page's render
            // while the widgets generate.
            buildTools.BackgroundImage = bitmap;
            //生成文件,并填充图标信息
            try
            {
                // Generate runs only after the page image is saved and added, so a failure here
                // leaves that image in place while the method returns -1.
                foreach (var widget in widgets)
                {
                    // An exception in one widget skips the Generate calls for all the widgets
                    // after it, and the page compile fails.
                    widget.Generate(pageInfo.Id, buildTools);
                }
            }
            catch (Exception e)
            {
                Logger.Error(string.Format("Generate page{0} failed. Exception: {1}", pageInfo.Id.ToString("D3"), e.Message));
                return -1;
            }
            Logger.Debug(string.Format("Compile page{0} end.", pageInfo.Id.ToString("D3")));
            return 0;
        }

        private int CompileKeyboard(DPageInfo keyboardInfo, FileBuildTools buildTools)
        {
            // Logs show the ID modulo 1000, so keyboard 1003 appears as 003. The saved file name
            // uses the full ID.
            Logger.Debug(string.Format("Compile UIC keyboard{0} start.", (keyboardInfo.Id % 1000).ToString("D3")));
            string url = GetPageUrlById(keyboardInfo.Id);
            if (string.IsNullOrEmpty(url))
            {
                Logger.Error(string.Format("Get url failed. keyboard id: {0}.", (keyboardInfo.Id % 1000).ToString("D3")));
                return -1;
            }
            JsonHelper json = new JsonHelper();
            json.InitFromFile(url);
            if (!json.Valid)
            {
                Logger.Error(string.Format("Parse failed. keyboard id: {0}.", (keyboardInfo.Id % 1000).ToString("D3")));
                return -1;
            }
            KeyboardFileBuilder builder = new KeyboardFileBuilder();
            // Any exception in this block, such as a missing Base or Extends object or a bad cast,
            // is logged only at Debug level and returns -1 before anything is saved.
            try
            {
                string bgPicName = (string)json.Root["Background"];
                // A missing background name or image file returns -1 without any log entry.
                if (string.IsNullOrEmpty(bgPicName))
                {
                    return -1;
                }
                builder.Image = ProjectDir + "\\Images\\" + bgPicName;
                if (!File.Exists(builder.Image))
                {
                    return -1;
                }
                // A missing or non-numeric Filter_Set makes the int conversion throw, which the
                // catch turns into -1. The value is cast to a byte and applied to all three
                // filters.
                int filter = (int)json.Root["Filter_Set"];
                builder.BgFilter = (byte)filter;
                builder.ActiveBgFilter = (byte)filter;
                builder.IconBgFilter = (byte)filter;
                foreach (var widgetToken in (JArray)json.Root["Widgets"])
                {
                    // Each widget becomes a rectangle from (X, Y) to (X + W, Y + H), e.g. X 10
                    // with W 50 gives left 10 and right 60. Extends.Type picks its use: 1 sets
                    // TP_Area, 2 TP_Active_Positon, 3 Scan_Text_Position plus InputAlign, 4 adds a
                    // key and 5 an icon. Other types are ignored, and for types 1 to 3 a later
                    // widget overwrites an earlier one.
                    DKeyboardAreaWidgetAttr attribute = JsonConvert.DeserializeObject<DKeyboardAreaWidgetAttr>(widgetToken.ToString());
                    if (attribute.Extends.Type == 1)
                    {
                        builder.TP_Area = new DRect((int)attribute.Base.X, (int)attribute.Base.Y, (int)(attribute.Base.X + attribute.Base.W), (int)(attribute.Base.Y + attribute.Base.H));
                    }
                    else if (attribute.Extends.Type == 2)
                    {
                        builder.TP_Active_Positon = new DRect((int)attribute.Base.X, (int)attribute.Base.Y, (int)(attribute.Base.X + attribute.Base.W), (int)(attribute.Base.Y + attribute.Base.H));
                    }
                    else if (attribute.Extends.Type == 3)
                    {
                        builder.Scan_Text_Position = new DRect((int)attribute.Base.X, (int)attribute.Base.Y, (int)(attribute.Base.X + attribute.Base.W), (int)(attribute.Base.Y + attribute.Base.H));
                        builder.InputAlign = attribute.Extends.Key;
                    }
                    else if (attribute.Extends.Type == 4)
                    {
                        KeyboardKeyInfo key = new KeyboardKeyInfo();
                        key.Rect = new DRect((int)attribute.Base.X, (int)attribute.Base.Y, (int)(attribute.Base.X + attribute.Base.W), (int)(attribute.Base.Y + attribute.Base.H));
                        // Both key codes of a key get the same Extends.Key value.
                        key.Key1 = attribute.Extends.Key;
                        key.Key2 = attribute.Extends.Key;
                        builder.AddKey(key);
                    }
                    else if (attribute.Extends.Type == 5)
                    {
                        KeyboardIconInfo icon = new KeyboardIconInfo();
                        icon.Rect = new DRect((int)attribute.Base.X, (int)attribute.Base.Y, (int)(attribute.Base.X + attribute.Base.W), (int)(attribute.Base.Y + attribute.Base.H));
                        icon.Key = attribute.Extends.Key;
                        builder.AddIcon(icon);
                    }
                }
            }
            catch (Exception e) { Logger.Debug(string.Format("Exception: {0}", e.Message)); return -1; }
            // Saved as FENTAVIO_SET\ plus the full ID and .UIC, e.g. 1003.UIC, while the allocator
            // gets the ID modulo 1000 (3) together with that path.
            string savePath = ProjectDir + "\\FENTAVIO_SET\\" + keyboardInfo.Id.ToString() + ".UIC";
            builder.Save(savePath);
            buildTools.IdAllocator.AddUICKeyboardOriginalId(keyboardInfo.Id % 1000, savePath);
            Logger.Debug(string.Format("Compile UIC keyboard{0} end.", (keyboardInfo.Id % 1000).ToString("D3")));
            return 0;
        }

        private int CompileUICFont(DPageInfo pageInfo, FileBuildTools buildTools)
        {
            Logger.Debug(string.Format("Compile UIC font{0} start.", (pageInfo.Id % 1000).ToString("D3")));
            string url = GetPageUrlById(pageInfo.Id);
            if (string.IsNullOrEmpty(url))
            {
                Logger.Error(string.Format("Get url failed. UIC font id: {0}.", (pageInfo.Id % 1000).ToString("D3")));
                return -1;
            }
            JsonHelper json = new JsonHelper();
            json.InitFromFile(url);
            if (!json.Valid)
            {
                Logger.Error(string.Format("Parse failed. UIC font id: {0}.", (pageInfo.Id % 1000).ToString("D3")));
                return -1;
            }
            UICFontFileBuilder builder = new UICFontFileBuilder();
            // As in CompileKeyboard, an exception here is logged only at Debug level and returns
            // -1 before the file is saved.
            try
            {
                string bgPicName = (string)json.Root["Background"];
                if (string.IsNullOrEmpty(bgPicName))
                {
                    return -1;
                }
                builder.Image = ProjectDir + "\\Images\\" + bgPicName;
                if (!File.Exists(builder.Image))
                {
                    return -1;
                }
                // The filter value is cast to a byte; there is only the one Filter_Set field here.
                int filter = (int)json.Root["Filter_Set"];
                builder.Filter_Set = (byte)filter;
                foreach (var widgetToken in (JArray)json.Root["Widgets"])
                {
                    // Every widget is read as a character icon, with no type check. Its rectangle
                    // spans (X, Y) to (X + W, Y + H) and carries the KV key and Font_Id, and icons
                    // are added in JSON order.
                    DCharIconWidgetAttr attribute = JsonConvert.DeserializeObject<DCharIconWidgetAttr>(widgetToken.ToString());
                    CharIconInfo charIcon = new CharIconInfo();
                    charIcon.Rect = new DRect((int)attribute.Base.X, (int)attribute.Base.Y, (int)(attribute.Base.X + attribute.Base.W), (int)(attribute.Base.Y + attribute.Base.H));
                    charIcon.Key = attribute.Extends.KV;
                    charIcon.FontId = attribute.Extends.Font_Id;
                    builder.Chars.Add(charIcon);
                }
            }
            catch (Exception e) { Logger.Debug(string.Format("Exception: {0}", e.Message)); return -1; }
            // The full ID names the .UIC file and the ID modulo 1000 is registered, the same
            // scheme as keyboards: ID 2005 saves 2005.UIC and registers 5.
            string savePath = ProjectDir + "\\FENTAVIO_SET\\" + pageInfo.Id.ToString() + ".UIC";
            builder.Save(savePath);
            buildTools.IdAllocator.AddUICFontOriginalId(pageInfo.Id % 1000, savePath);
            Logger.Debug(string.Format("Compile UIC font{0} end.", (pageInfo.Id % 1000).ToString("D3")));
            return 0;
        }
    }
}
