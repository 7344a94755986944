/*
 * Compiles an opened project into device files. CompileProject checks that the project is open,
 * prepares the Out and FENTAVIO_SET folders and copies system settings into global parameters. It
 * then collects page widgets, allocates their addresses and writes sampling and header output
 * before clearing the widget cache. One FileBuildTools instance goes through boot animation, page,
 * keyboard, UIC font, slide icon page and config compilation; its builders are then saved as ICL,
 * touch, display variable and variable init files, with file IDs from its IdAllocator. Special
 * instruction configs from page JSON files and a JSON config file pass through
 * _specialInstructionAllocator into the variable init image, which CompileConfigFile also fills
 * with slices of config files at fixed word addresses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VeldeZa.Tools;
using GalroBex.Widgets;
using GalroBex.Attribute;
using DGUSUtility.Common;
using DGUSUtility.Json;

namespace DGUSCore.Core
{
    public partial class DCoreProject
    {
        /// <summary>
        /// 编译项目，根据项目设置输出文件
        /// </summary>
        /// <returns></returns>
        public int CompileProject()
        {
            // 项目未打开
            if (!Opened)
            {
                // A closed project fails with -1 before any cache, global parameter or folder is
                // changed, so output from an earlier compile stays on disk untouched.
                Logger.Error("Project not opened, compilation failed!");
                return -1;
            }
            
            // 清除DataSamplingAllocator缓存
            _virtualWidgetAddresses.Clear();
            // Both collections are emptied at the start of every compile, so entries from an
            // earlier call on the same project object do not carry over into this run's
            // allocation.
            _dataSamplingAllocations.Clear();
            
            // 获取系统配置
            SystemFileIdsConfig sysCfg = LoadSystemConfig();

            // Set global parameters and save to pic folder
            GlobalParameters.SetIntParam(GlobalParamType.jpg_save_pram, sysCfg.IconQuality);

            // Set CPU type global parameters
            GlobalParameters.SetIntParam(GlobalParamType.CPU_Type, sysCfg.CpuType);

            // Set skip compression option
            GlobalParameters.SetIntParam(GlobalParamType.Skip_Compression, sysCfg.SkipCompression ? 1 : 0);
            
            // Set chroma subsampling mode
            GlobalParameters.SetIntParam(GlobalParamType.Chroma_Subsampling, sysCfg.ChromaSubsampling);

            // 如果有自定义地址更新标记，重新加载自定义地址配置
            if(_customAddressUpdateFlag)
            {
                // The reload only runs when _customAddressUpdateFlag is set, and it comes before
                // widget collection and address allocation in this method.
                Logger.Info(@"Detected custom address update flag, reloading custom address configuration...");
                LoadCustomAddresses();
            }
            
            // 创建输出文件目录 
            string outPath = ProjectDir + @"\Out";
            // A missing Out folder is created; an existing one keeps all its files except .jpg
            // files, which are deleted in every subfolder.
            if (!Directory.Exists(outPath))
            {
                Logger.Debug(@"Create Out directory.");
                Directory.CreateDirectory(outPath);
            }
            else
            {
                // A failure while deleting is only logged and the compile goes on, unlike
                // FENTAVIO_SET below; .jpg files deleted before the failure stay deleted.
                try 
                {
                    // Clear all jpg files from outPath directory
                    string[] jpgFiles = Directory.GetFiles(outPath, "*.jpg", SearchOption.AllDirectories);
                    foreach (string jpgFile in jpgFiles)
                    {
                        File.Delete(jpgFile);
                    }
                    Logger.Error(@"Clear OutDir directory.");
                }
                catch (Exception)
                {
                    Logger.Error(@"Clear OutDir directory fail.");
                }
            }

            // 创建FENTAVIO_SET文件夹
            string setPath = ProjectDir + @"\FENTAVIO_SET";
            // Every file saved later in this method (ICL, touch config, display variable and
            // variable init files) is written into this folder, so an existing one is emptied
            // first.
            if (!Directory.Exists(setPath))
            {
                Logger.Debug(@"Create FENTAVIO_SET directory.");
                Directory.CreateDirectory(setPath);
            }
            else
            {
                // 清空目录中的文件
                try 
                {
                    Utility.ClearDirectory(setPath);
                    Logger.Error(@"Clear FENTAVIO_SET directory.");
                }
                catch (Exception)
                {
                    Logger.Error(@"Clear FENTAVIO_SET directory fail.");
                    // Unlike the Out folder, a FENTAVIO_SET folder that cannot be cleared aborts
                    // the compile, because stale files would be packaged with the new ones.
                    return -1;
                }
            }

            
            // 创建Build工具
            FileBuildTools buildTools = new FileBuildTools()
            {
                BkgroundICLBuilder = new IclFileBuilder(1000, 0x00),
                IconICLBuilder = new IclFileBuilder(1000, 0x00),
                TouchConfigBuilder = new TouchConfigFileBuilder(),
                DisplayVariableBuilder = new DisplayVariableFileBuilder(),
                VariableInitBuilder = new VariableInitFileBuilder(),
                IdAllocator = new FileIdAllocator(flashSize: 512, config: sysCfg),
                AddrAllocator = new AddressAllocator(),
                MultiLangIconCache = new MultiLanguageIconCache(),
                MultiLanguageConfig = new MultiLanguageConfig()
            };

            // 图标文件中ID始终是42
            buildTools.IconICLBuilder.FileId = 42;

            // 多语言图标缓存对象 
            buildTools.MultiLangIconCache.Initial(buildTools.MultiLanguageConfig.GetLanguageCount());


            // 一次性收集所有页面的控件，减少后续遍历次数
            int collectResult = CollectAllWidgets(PageWidgetInfos);
            // A nonzero code from widget collection is handed back to the caller unchanged, so the
            // caller sees the code the collector produced.
            if(collectResult != 0)
            {
                // On any failure, the FENTAVIO_SET folder is emptied so the device never receives a
                // partial build.
                ClearFentavioSetDirectory();
                return collectResult;
            }

            GetPlcAddressLen();

            // 收集所有下拉菜单控件 - 移到地址分配之前
            dropdownMenus = GetAllDropdownMenuWidgets(PageWidgetInfos);

            // 检查并报告重叠控件情况（仅警告）
            var overlap = CheckOverlappingWidgets(PageWidgetInfos);
            // Overlaps are reported as warnings only and the compile continues; each entry maps a
            // page to the pairs of controls found overlapping on it.
            if (overlap.Count > 0)
            {
                Logger.Warn("Compilation warning: touch controls overlap detected on the following pages:");
                foreach (var kvp in overlap)
                {
                    Logger.Warn($"  Page {kvp.Key}:");
                    foreach (var pair in kvp.Value)
                    {
                        Logger.Warn($"    Control {pair.Item1} overlaps with control {pair.Item2}");
                    }
                }
            }

            List<DWidget> allDWidgets = new List<DWidget>();
            // AllocateAddresses adds the virtual widgets from the monitor configuration itself,
            // after the sorted page widgets.
            allDWidgets = GroupAndSortWidgets(PageWidgetInfos).ToList();
            // Addresses are assigned in the grouped and sorted order. Writing widgets back to
            // files and generating the header both read PageWidgetInfos after this call, so they
            // must stay after allocation.
            AllocateAddresses(allDWidgets, buildTools.AddrAllocator);
            
            // 保存更新后的控件到文件
            SaveWidgetsBackToFiles(PageWidgetInfos);
            
            // 生成数据采集Binary文件
            GenerateDataSamplingBinaryFile();
            
            // 生成地址头文件（在地址分配完成后）
            GenerateAddressHeader(PageWidgetInfos, setPath);
            
            // 清空页面控件信息缓存
            PageWidgetInfos.Clear();

            // 收集历史数据控件的配置数据
            CollectSpecialWidgetConfigs();
            
            

            // 将PlcMapping.bin数据写入串口操作设置文件
            WritePlcMappingsToOperationSettings();


            // 收集特殊控件指令（如历史数据控件）
            CollectAndAddSpecialInstructions();

            // 分配特殊指令ID和VP地址
            GenerateSpecialInstructions(buildTools);

            // IconOffsetID starts at 0 on every compile. It is read later, when icon IDs are
            // shifted for a merged ICL file and when the merge configuration goes to the display
            // variable builder.
            IconOffsetID = 0;
            // MaxID takes the highest page Id, not the page count; e.g. pages with Ids 0, 1 and 5
            // give MaxID 5. With a null or empty page list, MaxID keeps whatever value it already
            // has.
            if (ProjectInfo.Pages != null && ProjectInfo.Pages.Count > 0)
            {
                //FileID从页面个数开始计数，在这个基础上进行偏移
                buildTools.MaxID = ProjectInfo.Pages.Max(p => p.Id);
            }

            // 解析动画
            Logger.Debug(@"Start compile boot animation...");
            // Boot animation comes first, then pages, keyboards, UIC fonts, slide icon pages and
            // config files, all writing into the one buildTools instance; the first nonzero result
            // stops the compile.
            int res = CompileBootAnimation(buildTools);
            if (res != 0)
            {
                ClearFentavioSetDirectory();
                return res;
            }

            // 解析页面
            Logger.Debug(@"Start compile pages...");
            // Pages are compiled in the order of ProjectInfo.Pages; a failing page stops the loop,
            // so no later page, keyboard or font is compiled.
            foreach (DPageInfo page in ProjectInfo.Pages)
            {
                res = CompilePage(page, buildTools);
                if (res != 0)
                {
                    ClearFentavioSetDirectory();
                    return res;
                }
            }


            // 解析键盘文件
            Logger.Debug(@"Start compile keyboards...");
            // Keyboards use the same failure rule as pages: the first nonzero result clears
            // FENTAVIO_SET and is returned.
            foreach (DPageInfo page in ProjectInfo.Keyboards)
            {
                res = CompileKeyboard(page, buildTools);
                if (res != 0)
                {
                    ClearFentavioSetDirectory();
                    return res;
                }
            }

            // 编译UIC字体
            Logger.Debug(@"Start compile UIC fonts...");
            // UIC fonts are compiled here; their file IDs are allocated further down, after all
            // builders have been saved.
            foreach (DPageInfo uicFont in ProjectInfo.UICFonts)
            {
                res = CompileUICFont(uicFont, buildTools);
                if (res != 0)
                {
                    ClearFentavioSetDirectory();
                    return res;
                }
            }

            // 编译图片浏览页面
            Logger.Debug(@"Start compile slide icon pages...");
            // Slide icon pages are compiled last among the page kinds, just before the config
            // files.
            foreach (DPageInfo slideIconPage in ProjectInfo.SlideIconPages)
            {
                res = CompileSlideIconPage(slideIconPage, buildTools);
                if (res != 0)
                {
                    ClearFentavioSetDirectory();
                    return res;
                }
            }

            // 解析配置文件
            Logger.Debug(@"Start compile configs...");
            // CompileConfigFile writes its blocks into buildTools.VariableInitBuilder, which is
            // saved further down, so it must run before that save.
            res = CompileConfigFile(buildTools);
            if (res != 0)
            {
                ClearFentavioSetDirectory();
                return res;
            }


            // Font files in the Fonts folder get original IDs from their names; only .bin and .HZK
            // files whose names start with a digit are kept.
            string fontsDir = Path.Combine(ProjectDir, @"Fonts");
            if (Directory.Exists(fontsDir))
            {
                // Files are ordered by the number before the first underscore, and a name with
                // leading digits but no underscore sorts as 0; e.g. 12_A.bin sorts as 12, while
                // 7A.HZK sorts as 0 and comes first.
                string[] allFontFiles = Directory.GetFiles(fontsDir, @"*.bin")
                                            .Concat(Directory.GetFiles(fontsDir, @"*.HZK"))
                                            .Where(f => Regex.IsMatch(Path.GetFileNameWithoutExtension(f), @"^\d+.*"))
                                            .OrderBy(f =>
                                            {
                                                var m = Regex.Match(Path.GetFileNameWithoutExtension(f), @"^(\d+)_");
                                                return m.Success ? int.Parse(m.Groups[1].Value) : 0;
                                            })
                                            .ToArray();

                for (int i = 0; i < allFontFiles.Length; i++)
                {
                    // The ID is the leading digits whether or not an underscore follows, so 7A.HZK
                    // yields 7; digits above 65535 fail TryParse and that file is skipped.
                    var match = Regex.Match(Path.GetFileName(allFontFiles[i]), @"^\d+");
                    if (match.Success && ushort.TryParse(match.Value, out ushort fileId))
                    {
                        buildTools.IdAllocator.AddFontOriginalId(fileId, allFontFiles[i]);
                    }
                }
            }

            if (buildTools.MultiLangIconCache.Images != null)
            {
                // Multi-language icons are appended after the highest ID already in the icon ICL;
                // e.g. a maximum ID of 120 puts the first image at 121 and the following ones at
                // 122, 123 and on.
                int NextId = buildTools.IconICLBuilder.GetMaxId() + 1;

                int currentId = NextId;
                // Groups are walked in order and currentId grows by one per image, so images of
                // one group sit next to each other and the next group follows straight after.
                foreach (List<byte[]> imgGroup in buildTools.MultiLangIconCache.Images)
                {
                    foreach (byte[] img in imgGroup)
                    {
                        buildTools.IconICLBuilder.AddFile((ushort)currentId++, img);
                    }
                }

                // The display variable builder receives the first appended ID, NextId, not the
                // last one.
                buildTools.DisplayVariableBuilder.ResetMultiLangIconId(NextId);
                // The interval reported by the icon cache is stored as one word in the variable
                // init image, cast to ushort.
                buildTools.VariableInitBuilder.WriteWORD(32765, (ushort)buildTools.MultiLangIconCache.GetGroupInterval());
            }




            // ICL文件名重命名
            if (sysCfg.MergeIclFiles)
            {
                // 合并ICL文件模式
                Logger.Info(@"Merge ICL files enabled. Background and icon files will be merged.");
                
                // The merged builder takes 0xffff as its first argument instead of the 1000 used
                // for the separate builders, and uses the background ICL's file ID.
                IclFileBuilder mergedIclBuilder = new IclFileBuilder(0xffff, 0x00);
                mergedIclBuilder.FileId = (int)sysCfg.BackgroundIclId;
                
                // Background icons keep their own IDs; each icon adds its in-memory data when
                // present, otherwise its path, and an icon with neither is left out.
                foreach (var bkgIcon in buildTools.BkgroundICLBuilder.Icons)
                {
                    if (bkgIcon.IconData != null)
                    {
                        mergedIclBuilder.AddFile(bkgIcon.IconId, bkgIcon.IconData);
                    }
                    else if (!string.IsNullOrEmpty(bkgIcon.IconPath))
                    {
                        mergedIclBuilder.AddFile(bkgIcon.IconId, bkgIcon.IconPath);
                    }
                }
                
                foreach (var iconIcon in buildTools.IconICLBuilder.Icons)
                {
                    // Icon IDs are shifted by IconOffsetID before being added; e.g. icon 10 with
                    // an offset of 500 is stored as 510 in the merged file.
                    ushort newIconId = (ushort)(iconIcon.IconId + IconOffsetID);
                    if (iconIcon.IconData != null)
                    {
                        mergedIclBuilder.AddFile(newIconId, iconIcon.IconData);
                    }
                    else if (!string.IsNullOrEmpty(iconIcon.IconPath))
                    {
                        mergedIclBuilder.AddFile(newIconId, iconIcon.IconPath);
                    }
                }
                
                // The name is <BackgroundIclId>_<MergedIclFileName>.icl inside FENTAVIO_SET; e.g.
                // ID 32 with name Merged gives 32_Merged.icl.
                string mergedIclFile = ProjectDir + @"\FENTAVIO_SET\" + sysCfg.BackgroundIclId.ToString() + @"_" + sysCfg.MergedIclFileName + @".icl";
                mergedIclBuilder.Save(mergedIclFile);
                
                // 设置DisplayVariableBuilder的合并模式配置
                DisplayVariableFileBuilder.IclMergeConfig mergeConfig = new DisplayVariableFileBuilder.IclMergeConfig
                {
                    MergeIclFiles = true,
                    IconOffsetID = IconOffsetID,
                    BackgroundIclId = sysCfg.BackgroundIclId,
                    IconIclId = sysCfg.IconIclId
                };
                // The mode set here matches the file just written: one merged ICL, with the same
                // IconOffsetID that was added to the icon IDs above.
                buildTools.DisplayVariableBuilder.SetIclMergeConfig(mergeConfig);
                
                // 只设置背景图文件ID，因为合并模式下两个图标使用同一个文件
                buildTools.IdAllocator.SetPageIclFile(mergedIclFile);
                
                Logger.Info(@"Merged ICL file generated: " + mergedIclFile);
            }
            else
            {
                // 原有逻辑：生成两个独立的ICL文件
                buildTools.DisplayVariableBuilder.SetIclMergeConfig(new DisplayVariableFileBuilder.IclMergeConfig
                {
                    MergeIclFiles = false
                });
                
                // Separate mode saves two files, named
                // <BackgroundIclId>_<BackgroundIclFileName>.icl and
                // <IconIclId>_<IconIclFileName>.icl.
                string fileBkg = ProjectDir + @"\FENTAVIO_SET\" + sysCfg.BackgroundIclId.ToString() + @"_" + sysCfg.BackgroundIclFileName + @".icl";
                buildTools.BkgroundICLBuilder.Save(fileBkg);
                // Both ICL files are registered with the ID allocator before RenameIclFiles runs
                // below.
                buildTools.IdAllocator.SetPageIclFile(fileBkg);

                string fileIcon = ProjectDir + @"\FENTAVIO_SET\" + sysCfg.IconIclId.ToString() + @"_" + sysCfg.IconIclFileName + @".icl";
                buildTools.IconICLBuilder.Save(fileIcon);
                buildTools.IdAllocator.SetIconIclFile(fileIcon);
            }

            // 生成特殊配置文件
            // 触控配置文件
            string fileTPD = ProjectDir + @"\FENTAVIO_SET\" + sysCfg.TouchConfigBinId.ToString() + TOUCH_CONFIG_BIN;
            // The touch config's file IDs are reset from the allocator only now, after every page,
            // keyboard and ICL file has gone through it, and just before saving.
            buildTools.TouchConfigBuilder.ResetFileId(buildTools.IdAllocator);          // 重置FileID
            buildTools.TouchConfigBuilder.Save(fileTPD);
            
            // 显示变量文件
            string fileDVA = ProjectDir + @"\FENTAVIO_SET\" + sysCfg.DisplayVariableBinId.ToString() + DISPLAY_VARIABLE_BIN;
            // The display variable file follows the same order as the touch config: reset file IDs
            // from the allocator, then save.
            buildTools.DisplayVariableBuilder.ResetFileId(buildTools.IdAllocator);      // 重置FileID
            buildTools.DisplayVariableBuilder.Save(fileDVA);

            // 变量设置文件
            string fileVAR = ProjectDir + @"\FENTAVIO_SET\" + sysCfg.VariableInitBinId.ToString() + VARIABLE_INIT_BIN;
            // The variable init image is saved after special instructions, config blocks and the
            // multi-language interval were written into it; it gets no ResetFileId call here.
            buildTools.VariableInitBuilder.Save(fileVAR);

            // 执行转换
            buildTools.IdAllocator.RenameIclFiles();

            // 字体文件FileID分配
            var fontsRefSettingPath = Path.Combine(ProjectDir, "Fonts", "FontsRefSetting.json");

            if (File.Exists(fontsRefSettingPath))
            {
                var json = File.ReadAllText(fontsRefSettingPath);
                // A JSON text of null deserializes to null, which the loop below treats as an
                // empty list.
                var refs = JsonConvert.DeserializeObject<List<FontReferenceItem>>(json);
                foreach (var item in refs ?? new List<FontReferenceItem>())
                {
                    // A negative result means the font ID could not be allocated. The compile
                    // stops and the output folder is cleared.
                    res = buildTools.IdAllocator.GetAllocatedId(FileIdType.FONT_FILE, item.Id, item.FilePath);
                    if (res < 0)
                    {
                        ClearFentavioSetDirectory();
                        return res;
                    }
                }
            }

            // UIC字体文件FileID分配: no widget record names an icon font, so each compiled UIC font
            // is allocated here and lands as <id*8>_IconFont.UIC.
            foreach (DPageInfo uicFont in ProjectInfo.UICFonts)
            {
                // Each UIC font Id is reduced modulo 1000 before allocation; e.g. Id 1003 is
                // allocated as 3. A negative result clears FENTAVIO_SET and is returned.
                res = buildTools.IdAllocator.GetAllocatedId(FileIdType.UICFont, uicFont.Id % 1000, null);
                if (res < 0)
                {
                    ClearFentavioSetDirectory();
                    return res;
                }
            }


            // 字体文件Id重名，这里会导致打包后无法使用（100之外的字体ID，高4位代表文件号，低12位代表字库号）
            buildTools.IdAllocator.RenameUnusedFile();

            // 打印文件ID分配信息
            buildTools.IdAllocator.PrintIdAllocateInfo();

            var flashSizeMb = sysCfg.FlashSizeMb;
            // The highest allowed file ID is four per megabyte minus one; e.g. a 16 MB flash
            // allows up to 63, so a highest used ID of 64 fails the compile.
            int maxFileId = flashSizeMb * 4 - 1;
            int maxIdVal = buildTools.IdAllocator.GetMaxUsedId();
            if (maxIdVal > maxFileId)
            {
                var errMsg = $"Compilation error: required file ID exceeds FLASH capacity! Max ID = {maxIdVal}, allowed max ID = {maxFileId}, current FLASH size = {flashSizeMb} MB.";
                Logger.Error(ConsoleColors.Red + errMsg + ConsoleColors.Reset);
                // All files are already saved at this point, so clearing FENTAVIO_SET is what
                // keeps an oversized build from being left in place.
                ClearFentavioSetDirectory();
                return -1;
            }
            


            // Zero is returned only after every step above has passed and all output files were
            // saved.
            return 0;
        }


        #region 特殊控件配置收集

        /// <summary>
        /// 收集和添加特殊指令（如历史数据控件）
        /// </summary>
        private void CollectAndAddSpecialInstructions()
        {
            // 收集所有特殊控件配置
            var specialConfigs = CollectSpecialWidgetConfigs();
            
            // 添加到分配器
            foreach (var config in specialConfigs)
            {
                // Each widget config is added under its page ID. JSON configs are added afterwards
                // into the same allocator, which GenerateSpecialInstructions later allocates from
                // and then resets.
                int uniqueId = config.GetHashCode(); // 临时ID，分配时会重新分配
                _specialInstructionAllocator.AddConfig(config.PageId, uniqueId, config);
            }
            
            // 从JSON配置文件加载特殊指令（如T="200"的BatchModbus）
            LoadSpecialInstructionsFromJson();
            
            // 只有在启用PLC时才显示控件统计信息
            if (IsPlcEnabled)
            {
                // The second number sums configs over every page in the allocator at this point,
                // so it includes the widget configs added above as well as those from the JSON
                // file.
                Logger.Info($"Collected {specialConfigs.Count} special control configurations and {_specialInstructionAllocator.GetAllPageIds().Sum(pageId => _specialInstructionAllocator.GetPageConfigs(pageId).Count)} JSON configuration instructions");
            }
        }

        /// <summary>
        /// 从JSON配置文件加载特殊指令（如T="200"的BatchModbus）
        /// </summary>
        private void LoadSpecialInstructionsFromJson()
        {
            // A missing file, a null configs list or any exception while reading or parsing ends
            // loading without a log; configs added before an exception stay in the allocator.
            var jsonFilePath = Path.Combine(ProjectDir, "Configs", SPECIAL_CONFIGS_JSON);
            if (!File.Exists(jsonFilePath))
            {
                return; // 文件不存在，静默返回
            }

            try
            {
                var jsonContent = File.ReadAllText(jsonFilePath);
                var specialInstructions = JsonConvert.DeserializeObject<SpecialInstructionsJson>(jsonContent);
                
                if (specialInstructions?.configs == null)
                {
                    return; // 没有配置，静默返回
                }

                int loadedCount = 0;

                // 加载BatchModbus特殊指令（现在状态直接存储在每个config的status属性中）
                foreach (var config in specialInstructions.configs)
                {
                    // Only entries whose cmdID equals BatchModbus are loaded; entries of any other
                    // command ID are passed over.
                    if (config.cmdID == (int)SpecialInstructionType.BatchModbus) // BatchModbus指令
                    {
                        // VP is the entry's monitoringAddress cast to ushort, and the whole JSON
                        // entry is kept as ConfigData.
                        var batchModbusConfig = new BatchModbusInstructionConfig
                        {
                            PageId = config.pageID,
                            ConfigData = config,
                            VP = (ushort)config.monitoringAddress
                        };
                        
                        // E.g. index 2 with a NextID of 1000 gives a unique ID of 1002.
                        int uniqueId = config.index + (int)ProjectInfo.NextID; // 使用JSON中的索引 + 项目NextID作为唯一ID
                        if (_specialInstructionAllocator.AddConfig(config.pageID, uniqueId, batchModbusConfig))
                        {
                            loadedCount++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// 生成特殊指令并写入配置文件
        /// </summary>
        /// <param name="buildTools">构建工具</param>
        private void GenerateSpecialInstructions(FileBuildTools buildTools)
        {
            // 分配和生成特殊指令
            bool success = _specialInstructionAllocator.AllocateAndGenerate(buildTools.VariableInitBuilder);
            
            // A failure is logged only when PLC is enabled. Either way the allocator is reset and
            // the compile carries on, and the variable init builder keeps whatever
            // AllocateAndGenerate wrote into it.
            if (!success)
            {
                if (IsPlcEnabled)
                {
                    Logger.Error(ConsoleColors.Red + "Special instruction configuration allocation failed" + ConsoleColors.Reset);
                }
            }
            else
            {
                // 获取分配统计
                var stats = _specialInstructionAllocator.GetStats();
            }
            
            // 重置分配器
            _specialInstructionAllocator.Reset();
        }

        /// <summary>
        /// 收集所有特殊控件配置
        /// </summary>
        /// <returns>特殊控件配置列表</returns>
        private List<SpecialInstructionConfigBase> CollectSpecialWidgetConfigs()
        {
            // Widgets are read from each page's JSON file on disk, not from PageWidgetInfos, which
            // CompileProject has already cleared before this runs.
            var configs = new List<SpecialInstructionConfigBase>();
            
            // 遍历所有页面
            foreach (var page in ProjectInfo.Pages)
            {
                CollectSpecialWidgetsFromPage(page.Id, configs);
            }
            
            // 遍历所有图片浏览页面
            foreach (var page in ProjectInfo.SlideIconPages)
            {
                CollectSpecialWidgetsFromPage(page.Id, configs);
            }
            
            return configs;
        }

        /// <summary>
        /// 从单个页面收集特殊控件配置
        /// </summary>
        /// <param name="pageId">页面ID</param>
        /// <param name="configs">配置列表</param>
        private void CollectSpecialWidgetsFromPage(int pageId, List<SpecialInstructionConfigBase> configs)
        {
            // A missing file, an invalid JSON document or a missing Widgets array each leave the
            // page without configs and without any log.
            string pageUrl = GetPageUrlById(pageId);
            if (!File.Exists(pageUrl))
            {
                return;
            }

            try
            {
                var helper = new JsonHelper();
                helper.InitFromFile(pageUrl);
                if (!helper.Valid)
                {
                    return;
                }

                JArray widgetArray = helper.Root["Widgets"] as JArray;
                if (widgetArray == null)
                {
                    return;
                }

                // The foreach casts each entry to JObject, so a non-object entry throws, lands in
                // the catch and drops the rest of that page.
                foreach (JObject widgetObj in widgetArray)
                {
                    // Null-conditional access yields null when Base or Type is absent, and such a
                    // widget matches neither type below.
                    string type = widgetObj["Base"]?["Type"]?.ToString();
                    
                    if (type == "HistoricalData")
                    {
                        // 历史数据控件
                        var histAttr = JsonConvert.DeserializeObject<DHistoricalDataWidgetAttr>(widgetObj.ToString());
                        // Widgets whose Extends is null are skipped; the config's VP is copied
                        // from Extends.
                        if (histAttr?.Extends != null)
                        {
                            configs.Add(new HistoricalDataInstructionConfig
                            {
                                PageId = pageId,
                                Attr = histAttr,
                                VP = histAttr.Extends.VP
                            });
                        }
                    }
                    else if (type == "AlarmDisplay")
                    {
                        // 报警显示控件
                        var alarmAttr = JsonConvert.DeserializeObject<DAlarmDisplayWidgetAttr>(widgetObj.ToString());
                        if (alarmAttr?.Extends != null)
                        {
                            configs.Add(new AlarmDisplayInstructionConfig
                            {
                                PageId = pageId,
                                Attr = alarmAttr,
                                VP = alarmAttr.Extends.VP
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged only with PLC enabled; configs already added for this page
                // stay in the list.
                if (IsPlcEnabled)
                {
                    Logger.Error(ConsoleColors.Red + $"Failed to collect special controls for page {pageId}: {ex.Message}" + ConsoleColors.Reset);
                }
            }
        }

        #endregion

        #region 私有方法（简化版本）

        /// <summary>
        /// 编译配置文件
        /// </summary>
        /// <param name="buildTools">构建工具</param>
        /// <returns>0-成功，非0-失败</returns>
        private int CompileConfigFile(FileBuildTools buildTools)
        {
            // 编译串口配置文件 (写入37296)
            string serialPortPath = Path.Combine(ProjectDir, "Configs\\" + SERIAL_PORT_SETTINGS_BIN);
            // Serial port settings take up to 128 bytes from byte 96 of the file; e.g. a 160-byte
            // file copies 64 bytes, and a file of 96 bytes or less copies nothing without error.
            if (File.Exists(serialPortPath))
            {
                try
                {
                    byte[] serialPortData = File.ReadAllBytes(serialPortPath);
                    
                    // 固定起始地址96, 长度128字节
                    const int sourceStartAddr = 96;
                    const int totalPortSettingSize = 128;

                    int source_offset = sourceStartAddr;
                    int actualCopySize = totalPortSettingSize;
                    if (source_offset + actualCopySize > serialPortData.Length)
                    {
                        actualCopySize = serialPortData.Length - source_offset;
                        if (actualCopySize <= 0)
                        {
                            actualCopySize = 0;
                        }
                    }
                    
                    if (actualCopySize > 0)
                    {
                        byte[] serialPortSettingData = new byte[actualCopySize];
                        Array.Copy(serialPortData, source_offset, serialPortSettingData, 0, actualCopySize);
                        
                        // The serial-port settings block is placed at a fixed byte offset of the
                        // image, 0x18000 (98304); the image is written by word address, half of it.
                        int targetOffset = 98304; // 0x18000
                        buildTools.VariableInitBuilder.WriteArray(targetOffset / 2, ref serialPortSettingData);
                    }
                }
                catch (Exception ex)
                {
                    if (IsPlcEnabled)
                    {
                        Logger.Error(ConsoleColors.Red + $"Failed to process SerialPortSettings.bin file: {ex.Message}" + ConsoleColors.Reset);
                    }
                    // Only an exception while reading or copying fails the config compile; a short
                    // file does not.
                    return -1;
                }
            }

            // 编译数据采样设置 (写入37408)
            string dataSamplingPath = Path.Combine(ProjectDir, "Configs\\" + DATA_SAMPLING_SETTINGS_BIN);
            // Same scheme as the serial port block: up to 1280 bytes starting at
            // DataSamplingHeaderSize, and a file too short to reach that offset copies nothing
            // without error.
            if (File.Exists(dataSamplingPath))
            {
                try
                {
                    byte[] dataSamplingData = File.ReadAllBytes(dataSamplingPath);
                    
                    // 固定起始地址256, 长度1280字节
                    const int sourceStartAddr = DataSamplingHeaderSize;
                    const int totalSize = 1280;
                    
                    int source_offset = sourceStartAddr;
                    int actualCopySize = totalSize;
                    if (source_offset + actualCopySize > dataSamplingData.Length)
                    {
                        actualCopySize = dataSamplingData.Length - source_offset;
                        if (actualCopySize <= 0)
                        {
                            actualCopySize = 0;
                        }
                    }
                    
                    if (actualCopySize > 0)
                    {
                        byte[] dataSamplingSettingData = new byte[actualCopySize];
                        Array.Copy(dataSamplingData, source_offset, dataSamplingSettingData, 0, actualCopySize);
                        
                        // 0x18080 is 128 bytes past the serial block at 0x18000, the most that
                        // block can fill; halved, it is word 49216.
                        int targetOffset = 98432; // 0x18080
                        buildTools.VariableInitBuilder.WriteArray(targetOffset / 2, ref dataSamplingSettingData);
                    }
                }
                catch (Exception ex)
                {
                    if (IsPlcEnabled)
                    {
                        Logger.Error(ConsoleColors.Red + $"Failed to process DataSamplingSettings.bin file: {ex.Message}" + ConsoleColors.Reset);
                    }
                    return -1;
                }
            }

            // MonitorConfig.bin is first rebuilt from JSON files; a failure there only warns, and
            // the block below then uses whatever file is on disk at that path.
            string monitorConfigPath = Path.Combine(ProjectDir, "Configs\\" + MONITOR_CONFIG_BIN);
            
            // 编译监控配置文件
            try 
            {
                // 只有在启用PLC时才显示监控配置信息
                if (IsPlcEnabled)
                {
                    Logger.Info("Starting to generate monitoring configuration file...");
                }
                var monitorBuilder = new MonitorBinaryBuilder();
                // The JSON generation is given IDs 1 to 8, while the write loop below counts
                // database IDs from 0 to MonitorDatabaseCount - 1.
                var databaseIds = new List<int>() { 1, 2, 3, 4, 5, 6, 7, 8 };
                int result = monitorBuilder.GenerateBinaryFromJsonFiles(monitorConfigPath, databaseIds);
                if (result != 0 && IsPlcEnabled)
                {
                    Logger.Warn("Failed to generate MonitorConfig.bin file or JSON file not found");
                }
            }
            catch (Exception ex)
            {
                if (IsPlcEnabled)
                {
                    Logger.Error($"Failed to generate MonitorConfig.bin file: {ex.Message}");
                }
            }
            
            // 编译监控配置文件
            if (File.Exists(monitorConfigPath))
            {
                try 
                {
                    // 只有在启用PLC时才显示监控配置信息
                    if (IsPlcEnabled)
                    {
                        Logger.Info("Starting to process monitoring configuration file...");
                    }
                    var monitorBuilder = new MonitorBinaryBuilder();
                    // LoadFromFile returning 0 means success; a failed database write only warns
                    // and the loop goes on to the next one.
                    if (monitorBuilder.LoadFromFile(monitorConfigPath) == 0)
                    {
                        // 生成8个数据库的监控配置到配置文件22
                        for (int databaseId = 0; databaseId < MonitorDatabaseCount; databaseId++)
                        {
                            int result = monitorBuilder.WriteToVariableInitFile(buildTools.VariableInitBuilder, databaseId);
                            if (result != 0 && IsPlcEnabled)
                            {
                                Logger.Warn($"Failed to write monitoring configuration for database {databaseId} to configuration file 22");
                            }
                        }
                        
                        // 只有在启用PLC时才显示监控配置信息
                        if (IsPlcEnabled)
                        {
                            Logger.Info($"Monitoring configuration file processing completed");
                        }
                    }
                    else if (IsPlcEnabled)
                    {
                        Logger.Warn("Failed to load MonitorConfig.bin file");
                    }
                }
                catch (Exception ex)
                {
                    if (IsPlcEnabled)
                    {
                        Logger.Error($"Failed to process MonitorConfig.bin file: {ex.Message}");
                    }
                    // An exception while loading or writing returns -1, unlike a failed rebuild
                    // above, which only logs.
                    return -1;
                }
            }
            else
            {
                if (IsPlcEnabled)
                {
                    Logger.Info($"MonitorConfig.bin file does not exist, skipping monitoring configuration processing");
                }
            }
            


            // 编译串口操作设置配置文件（支持多控制器）
            for(int controllerId = 2; controllerId <= 5; controllerId++)
            {
                // Controllers 2 to 5 each read their own JSON file named from
                // OPERATIONSETTINGS_PORT plus the number, so controller 3 reads the name ending in
                // 3.json; a missing file is skipped.
                string operationSettingsPath = Path.Combine(ProjectDir, "Configs\\" + OPERATIONSETTINGS_PORT + $"{controllerId}.json");
                if(File.Exists(operationSettingsPath))
                {
                    try 
                    {
                        // 只有在启用PLC时才显示操作设置信息
                        if (IsPlcEnabled)
                        {
                            Logger.Info($"Starting to process serial port {controllerId} operation settings configuration file...");
                        }
                        var operationBuilder = new OperationSettingsBinaryBuilder();
                        
                        // 直接从JSON文件加载完整配置（包括已选择的COM和串口指令）
                        var fullConfig = operationBuilder.LoadFromJsonFile(operationSettingsPath);
                        // A null config or a failed write only warns; only an exception returns -1
                        // for that controller.
                        if (fullConfig != null)
                        {
                            // 写入配置文件（一个json文件逻辑上对应一个串口）
                            int result = operationBuilder.WriteToVariableInitFile(buildTools.VariableInitBuilder, fullConfig, controllerId);
                            if (result != 0 && IsPlcEnabled)
                            {
                                Logger.Warn($"Failed to write serial port {controllerId} operation settings to configuration file 22");
                            }
                        }
                        else if (IsPlcEnabled)
                        {
                            Logger.Warn($"Failed to load OperationSettings_Port{controllerId}.json file");
                        }
                        
                        // 只有在启用PLC时才显示操作设置信息
                        if (IsPlcEnabled)
                        {
                            Logger.Info($"Serial port {controllerId} operation settings configuration file processing completed");
                        }
                    }
                    catch (Exception ex)
                    {
                        if (IsPlcEnabled)
                        {
                            Logger.Error($"Failed to process OperationSettings_Port{controllerId}.json file: {ex.Message}");
                        }
                        return -1;
                    }
                }
            }

            // 编译PLC寄存器映射配置 (写入到0x18680)
            string plcMappingPath = Path.Combine(ProjectDir, "Configs\\PlcMapping.bin");
            // Up to the first 32 bytes of PlcMapping.bin go to byte 99968, which is word 49984; an
            // empty file writes nothing.
            if (File.Exists(plcMappingPath))
            {
                try
                {
                    byte[] plcMappingData = File.ReadAllBytes(plcMappingPath);
                    
                    // 取前32个字节（8个通道 × 4字节）
                    int actualSize = Math.Min(plcMappingData.Length, 32);
                    if (actualSize > 0)
                    {
                        byte[] plcMappingSettingData = new byte[actualSize];
                        Array.Copy(plcMappingData, 0, plcMappingSettingData, 0, actualSize);
                        
                        int targetOffset = 99968; // 0x18680 (98304 + 1536 = 99840 + 128 = 99968)
                        buildTools.VariableInitBuilder.WriteArray(targetOffset / 2, ref plcMappingSettingData);
                    }
                }
                catch (Exception ex)
                {
                    if (IsPlcEnabled)
                    {
                        Logger.Error($"{ConsoleColors.Red}处理PlcMapping.bin文件失败: {ex.Message}{ConsoleColors.Reset}");
                    }
                    return -1;
                }
            }

            // 编译参数配置文件
            string configFilePath = Path.Combine(ProjectDir, "Configs\\" + CONFIG_FILE_BIN);
            // A missing parameter file ends with success; this is the last block, so returning
            // here skips nothing else.
            if (!File.Exists(configFilePath))
            {
                // 配置文件不存在, 不需要添加
                return 0;
            }

            try
            {
                byte[] rawData = File.ReadAllBytes(configFilePath);
                
                // 固定起始地址2048, 大小512字节
                const int sourceStartAddr = 2048;
                const int totalConfigSize = 512;

                // 检查原始数据是否有足够大小
                int source_offset = sourceStartAddr;
                int actualCopySize = totalConfigSize;
                // Unlike the blocks above, a file that does not reach past byte 2048 is an error:
                // a 2048-byte file gives a size of 0 and returns -1, while a 2100-byte file copies
                // 52 bytes.
                if (source_offset + actualCopySize > rawData.Length)
                {
                    // 如果原始文件不够大，则按实际大小拷贝
                    actualCopySize = rawData.Length - source_offset;
                }

                if (actualCopySize <= 0)
                {
                    Logger.Error($"File size error. {configFilePath}");
                    return -1;
                }

                // 从原始文件拷贝数据
                byte[] configData = new byte[actualCopySize];
                Array.Copy(rawData, source_offset, configData, 0, actualCopySize);

                // 写入置变量文件，从1024开始
                buildTools.VariableInitBuilder.WriteArray(1024, ref configData);
            }
            catch (Exception ex)
            {
                Logger.Error($"Compile config file fail. {ex.Message}");
                return -1;
            }

            // Zero means every config file that exists was copied in without an exception.
            return 0;
        }

        #endregion
    }
}
