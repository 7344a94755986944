/*
 * Maintains widget, font, keyboard, UIC font and slide icon page data for an open project, working
 * directly on the per-page JSON files that GetPageUrlById locates. Two repair passes rewrite page
 * files in place, filling zero or missing widget IDs and missing VP_Dp and VP_Located values.
 * GetWidgetAddrList and GetWidgetFontList fill the shared PageWidgetInfos cache through
 * CollectAllWidgets, read it, then clear it before returning. System variables come from an
 * embedded JSON resource that is loaded once behind a Lazy and re-translated when the selected
 * language changes. Keyboards, UIC fonts and slide icon pages each take a free ID from their own
 * range, write a page file, add an entry to a sorted ProjectInfo list and save the project; import
 * and export move page JSON plus a background JPEG through UICPageImportAndExport with a key.
 */
using VeldeZa.Tools;
using DGUSUtility.Common;
using DGUSUtility.Json;
using DGUSUtility.Tools;
using GalroBex.Widgets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Resources;
using static DGUSUtility.Common.Utility;
using static GalroBex.Widgets.DWidget;

namespace DGUSCore.Core
{
    public partial class DCoreProject
    {
        public static readonly string s_proSuffix = "dxpro";
        public static readonly string s_proVersion = "V8.4.1";

        /// <summary>
        /// These file names are static readonly fields rather than const, so other assemblies read
        /// their values at run time instead of copying them in when they compile.
        /// </summary>
        public static readonly string BACK_GROUND_ICL = "_PageFile.icl";
        public static readonly string ICON_ICL = "_IconFile.icl";

        public static readonly string TOUCH_CONFIG_BIN = "_TouchFile.bin";
        public static readonly string DISPLAY_VARIABLE_BIN = "_ShowFile.bin";
        public static readonly string VARIABLE_INIT_BIN = "_ConfigFile.bin";
        public static readonly string CONFIG_FILE_BIN = "ConfigFile.bin";
        public static readonly string DATA_SAMPLING_SETTINGS_BIN = "DataSamplingSettings.bin";
        public static readonly string SERIAL_PORT_SETTINGS_BIN = "SerialPortSettings.bin";
        public static readonly string SPECIAL_CONFIGS_JSON = "SpecialConfigs.json";
        public static readonly string CUSTOM_ADDRESSES_JSON = "CustomAddresses.json";
        public static readonly string MONITOR_CONFIG_BIN = "MonitorConfig.bin";
        public static readonly string OPERATIONSETTINGS_PORT = "OperationSettings_Port";

        /// <summary>
        /// Gives every widget whose Base.ID is missing or 0 a fresh ID from GetNextControlID, on
        /// both normal and slide icon pages, and rewrites a page file only when at least one ID
        /// changed. Example: widgets with IDs 5, 0 and no ID keep 5 and get two new IDs, and the
        /// file is written once. Keyboard and UIC font pages are not in either list and so are not
        /// visited.
        /// </summary>
        public void SetWidgetAddr()
        {
            if (!this.Opened)
            {
                return;
            }

            DPageInfo pageInfo;
            string pageUrl;
            JToken widgetItem;
            uint widgetId;
            bool bChanged;

            foreach (DPageInfo info in ProjectInfo.Pages.Concat(ProjectInfo.SlideIconPages))
            {
                pageInfo = info;
                // Pages whose file path cannot be resolved are skipped without a log entry.
                pageUrl = GetPageUrlById(pageInfo.Id);
                if (!string.IsNullOrEmpty(pageUrl))
                {
                    try
                    {
                        bChanged = false;

                        JObject obj = JObject.Parse(File.ReadAllText(pageUrl));
                        // A page with no Widgets array, or a widget with no Base object, throws
                        // inside the try; the catch below logs it and moves on to the next page,
                        // so one bad page does not stop the pass.
                        JArray array = obj["Widgets"] as JArray;
                        foreach (var item in array)
                        {
                            widgetItem = item["Base"];
                            // A missing ID token yields null and falls back to 0, so an absent ID
                            // and a zero ID are handled alike; a value that cannot convert to uint
                            // throws and abandons the rest of that page.
                            widgetId = widgetItem["ID"]?.ToObject<uint>() ?? 0;
                            if (widgetId == 0)
                            {
                                widgetItem["ID"] = GetNextControlID();
                                bChanged = true;
                            }
                        }

                        // Writing only on change leaves untouched page files exactly as they were,
                        // because re-serialising the JObject can change their formatting.
                        if (bChanged)
                        {
                            File.WriteAllText(pageUrl, obj.ToString());
                        }
                    }
                    catch (Exception)
                    {
                        Logger.Debug("Parse page data error!");
                    }
                }
            }
        }

        /// <summary>
        /// Fills Extends.VP_Dp from Extends.VP and sets Extends.VP_Located to 1 wherever either
        /// value is missing or 0, using the same read, modify and write-if-changed pattern as
        /// SetWidgetAddr over normal and slide icon pages. Example: Extends {VP: 4096} becomes {VP:
        /// 4096, VP_Dp: 4096, VP_Located: 1}, and the page file is rewritten.
        /// </summary>
        public void SetWidgetVP_Dp()
        {
            if (!Opened)
            {
                return;
            }

            JToken widgetItem;
            uint vp;
            bool bChanged;

            foreach (DPageInfo info in ProjectInfo.Pages.Concat(ProjectInfo.SlideIconPages))
            {
                string pageUrl = GetPageUrlById(info.Id);
                if (!string.IsNullOrEmpty(pageUrl))
                {
                    try
                    {
                        bChanged = false;

                        JObject obj = JObject.Parse(File.ReadAllText(pageUrl));
                        JArray array = obj["Widgets"] as JArray;
                        foreach (var item in array)
                        {
                            widgetItem = item["Extends"];
                            // VP_Dp receives VP's JSON token as it is, so it takes VP's exact
                            // value; a VP_Dp already holding 0 counts as unset and is overwritten
                            // as well.
                            vp = widgetItem["VP_Dp"]?.ToObject<uint>() ?? 0;
                            if (vp == 0)
                            {
                                widgetItem["VP_Dp"] = widgetItem["VP"];
                                bChanged = true;
                            }
                            // Only a missing or zero VP_Located is set, so an existing non-zero
                            // value such as 2 is kept.
                            vp = widgetItem["VP_Located"]?.ToObject<uint>() ?? 0;
                            if (vp == 0)
                            {
                                widgetItem["VP_Located"] = 1;
                                bChanged = true;
                            }
                        }

                        if (bChanged)
                        {
                            File.WriteAllText(pageUrl, obj.ToString());
                        }
                    }
                    catch (Exception)
                    {
                        Logger.Debug("Parse page data error!");
                    }
                }
            }
        }

        /// <summary>
        /// Holds one page's parsed JSON root and its widgets while the widget and font lists are
        /// being built. PageId is derived from the file name rather than stored, so PageUrl must
        /// end in a numeric file name. Example: a PageUrl ending in 0012.json gives PageId 12,
        /// while a non-numeric name makes uint.Parse throw FormatException whenever PageId is read.
        /// </summary>
        public class PageWidgetInfo
        {
            public string PageUrl { get; set; }
            public uint PageId
            {
                get
                {
                    return GetPageIdFromUrl(this.PageUrl);
                }
            }

            public JObject Root { get; set; }
            /// <summary>
            /// Starts as an empty list, so widgets can be added without a null check.
            /// </summary>
            public List<DWidget> Widgets { get; set; } = new List<DWidget>();

            private static uint GetPageIdFromUrl(string pageUrl)
            {
                return uint.Parse(Path.GetFileNameWithoutExtension(pageUrl));
            }
        }

        /// <summary>
        /// Builds one address row per widget across all pages gathered by CollectAllWidgets. ND
        /// reads ID-Name, or ID followed by a dash and the Type when the name is empty; example:
        /// widget 7 named Start gives 7-Start. When filterForJump is false and
        /// CommunicationProtocol is 1, widgets with VP_Located 0 are left out; when filterForJump
        /// is true every widget is listed whatever the protocol. Returns null when no project is
        /// open.
        /// </summary>
        public List<DWidgetAddrInfo> GetWidgetAddrList(bool filterForJump)
        {
            if (!this.Opened)
            {
                return null;
            }

            // Fills PageWidgetInfos, which the loops below read and the end of this method clears.
            CollectAllWidgets(this.PageWidgetInfos);

            // Read once before the loops; it only takes effect when filterForJump is false.
            bool filterByVPLocated = this.ProjectInfo.CommunicationProtocol == 1;

            List<DWidgetAddrInfo> addrList = new List<DWidgetAddrInfo>();
            foreach (var pageInfo in this.PageWidgetInfos)
            {
                foreach (var widget in pageInfo.Widgets)
                {
                    if (!filterForJump)
                    {
                        if (filterByVPLocated && widget.VP_Located == 0)
                        {
                            continue;
                        }
                    }

                    // The VP column is filled only when the widget has a VP and a positive address
                    // length, otherwise it is an empty string. SP and KV are passed to
                    // DecimalStringTo0XX4 even when null, leaving that case to the converter.
                    bool hasVP = widget.VP.HasValue && widget.AddrLen > 0;
                    DWidgetAddrInfo addrEntry = new DWidgetAddrInfo
                    {
                        PageId = (int)pageInfo.PageId,
                        ND = $"{widget.ID}{(string.IsNullOrEmpty(widget.Name) ? $"-{widget.Type}" : "-" + widget.Name)}",
                        VP = hasVP ? Utility.DecimalStringTo0XX4(widget.VP.ToString()) : string.Empty,
                        SP = Utility.DecimalStringTo0XX4(widget.SP?.ToString()),
                        KV = Utility.DecimalStringTo0XX4(widget.KV?.ToString()),
                        Type = widget.Type,
                        IsSelected = false,
                        ID = widget.ID,
                        Classification = widget.Classification.ToString()
                    };

                    addrList.Add(addrEntry);
                }
            }

            // Clearing drops the parsed page roots and widgets held for this call once the rows
            // have been copied out.
            this.PageWidgetInfos.Clear();

            return addrList;
        }

        /// <summary>
        /// Private grouping of the file and address indexes, read and write VPs, device ID and data
        /// type values kept together for one data sampling entry.
        /// </summary>
        private class DataSamplingAllocationInfo
        {
            public int FileIndex { get; set; }
            public int AddressIndex { get; set; }
            public ushort ReadVP { get; set; }
            public ushort WriteVP { get; set; }
            public int DeviceID { get; set; }
            public int DataType { get; set; }
            public ushort OriginalAddress { get; set; }
            public string DataTypes { get; set; }
        }

        /// <summary>
        /// 获取当前项目中控件使用的所有字体
        /// </summary>
        /// <returns>字体信息列表，包含字体ID、字体文件路径及使用该字体的控件</returns>
        public List<DWidgetFontInfo> GetWidgetFontList()
        {
            if (!this.Opened)
            {
                return null;
            }
            // A widget can name fonts under any of these three Extends keys, for example separate
            // fonts in Font0_ID and Font1_ID, and every one found is collected.
            const string KEY_Font0_ID = "Font0_ID";
            const string KEY_Font1_ID = "Font1_ID";
            const string KEY_Font_ID = "Font_ID";
            CollectAllWidgets(this.PageWidgetInfos);

            // 使用字典收集字体信息，避免重复
            Dictionary<long, DWidgetFontInfo> fontDict = new Dictionary<long, DWidgetFontInfo>();

            foreach (PageWidgetInfo pageInfo in PageWidgetInfos)
            {
                foreach (DWidget widget in pageInfo.Widgets)
                {
                    // Font_ID is checked first, then Font0_ID and Font1_ID; the order only affects
                    // which font entry a widget is added to first.
                    string[] keys = new string[] { KEY_Font_ID, KEY_Font0_ID, KEY_Font1_ID };

                    // Widgets with no Extends value, or whose Extends is not a JSON object,
                    // contribute no fonts.
                    if (!(widget.JsonObject["Extends"] is JObject ext))
                    {
                        continue;
                    }

                    // One address entry is built per widget and shared by every font that widget
                    // uses, so the same object can appear in several fonts' UsedByWidgets lists.
                    bool hasVP = widget.VP.HasValue && widget.AddrLen > 0;
                    DWidgetAddrInfo addrEntry = new DWidgetAddrInfo
                    {
                        PageId = (int)pageInfo.PageId,
                        ND = $"{widget.ID}{(string.IsNullOrEmpty(widget.Name) ? $"-{widget.Type}" : "-" + widget.Name)}",
                        VP = hasVP ? Utility.DecimalStringTo0XX4(widget.VP.ToString()) : string.Empty,
                        SP = Utility.DecimalStringTo0XX4(widget.SP?.ToString()),
                        KV = Utility.DecimalStringTo0XX4(widget.KV?.ToString()),
                        Type = widget.Type,
                        ID = widget.ID,
                        IsSelected = false
                    };

                    foreach (string key in keys)
                    {
                        if (ext.TryGetValue(key, out JToken extValue))
                        {
                            if (extValue == null || extValue.Type == JTokenType.Null)
                            {
                                continue;
                            }

                            // The token's text is parsed, so both a JSON number 3 and a string "3"
                            // give font 3, while a non-numeric value such as "abc" is skipped.
                            if (!int.TryParse(extValue.ToString(), out int fontId))
                            {
                                continue;
                            }

                            // 获取字体文件路径
                            string fontPath = DGUSIconLibrary.IconLibrary.GetFontFilePathById(fontId, null);

                            // 添加字体信息
                            if (false == fontDict.ContainsKey(fontId))
                            {
                                // The first key hit for a font ID creates its entry, so the stored
                                // FilePath comes from that first lookup.
                                fontDict[fontId] = new DWidgetFontInfo
                                {
                                    ID = fontId,
                                    FilePath = fontPath,
                                    UsedByWidgets = new List<DWidgetAddrInfo>()
                                };
                            }

                            // 添加字体使用信息
                            bool isDuplicate = fontDict[fontId].UsedByWidgets.Any(w =>
                                w.ID == addrEntry.ID);

                            // Duplicates are judged by widget ID. Example: a widget 15 with
                            // Font0_ID 2 and Font1_ID 2 is added to font 2's list only once.
                            if (!isDuplicate)
                            {
                                fontDict[fontId].UsedByWidgets.Add(addrEntry);
                            }
                        }
                    }
                }
            }

            // 清理缓存
            this.PageWidgetInfos.Clear();

            // 转换为列表并按ID排序
            return fontDict.Values.OrderBy(f => f.ID).ToList();
        }

        /// <summary>
        /// 获取系统预定义变量缓存（Lazy初始化）
        /// </summary>
        private static readonly Lazy<ImmutableDictionary<long, DWidgetAddrInfo>> _systemVariablesCache
            = new Lazy<ImmutableDictionary<long, DWidgetAddrInfo>>(() =>
                LoadVariablesFromJson()
                    .Where(v => v.ID < 0)
                    .ToImmutableDictionary(v => v.ID, v => v)
            , LazyThreadSafetyMode.ExecutionAndPublication);

        // 缓存翻译后的变量列表，避免每次调用都重新创建
        private static List<DWidgetAddrInfo>? _translatedVariablesCache = null;
        /// <summary>
        /// Language key that the translated cache was built for; GetSystemVariables compares it
        /// with the current selection to decide whether to rebuild.
        /// </summary>
        private static string? _lastLanguage = null;

        /// <summary>
        /// 获取系统预定义变量（优先从JSON文件加载）
        /// </summary>
        /// <returns>系统变量列表（翻译后）</returns>
        public static List<DWidgetAddrInfo> GetSystemVariables()
        {
            // 检查语言是否变化
            string currentLanguage = GlobalParameters.GetParam(GlobalParamType.SelectedLanguageResourceKey, "Chinese");

            // 如果缓存存在且语言未变，直接返回
            if (_translatedVariablesCache != null && _lastLanguage == currentLanguage)
            {
                // The same list instance is handed out on every call until the language changes,
                // so all callers share it and a change one caller makes to it is seen by the
                // others.
                return _translatedVariablesCache;
            }

            // 从 ImmutableDictionary 获取所有变量
            var rawVariables = _systemVariablesCache.Value.Values.ToList();

            // 创建翻译后的副本（避免修改原始缓存）
            var translatedVariables = new List<DWidgetAddrInfo>(rawVariables.Count);
            // The lazy cache holds only entries with negative IDs. Each one is copied into a new
            // DWidgetAddrInfo so that translating ND never alters the objects kept in the
            // immutable dictionary.
            foreach (var variable in rawVariables)
            {
                translatedVariables.Add(new DWidgetAddrInfo
                {
                    PageId = variable.PageId,
                    ID = variable.ID,
                    VP = variable.VP,
                    SP = variable.SP,
                    KV = variable.KV,
                    Type = variable.Type,
                    IsSelected = variable.IsSelected,
                    ND = GetTranslatedString(variable.ND)  // 使用当前语言
                });
            }

            // 更新缓存
            _translatedVariablesCache = translatedVariables;
            // Only one language is kept. Example: moving from the default Chinese key to another
            // key rebuilds the list for that key, and moving back rebuilds it again.
            _lastLanguage = currentLanguage;

            return _translatedVariablesCache;
        }

        /// <summary>
        /// 获取翻译字符串
        /// </summary>
        private static string GetTranslatedString(string? resourceKey)
        {
            // Null or empty keys are returned as given, since there is nothing to look up.
            if (string.IsNullOrEmpty(resourceKey))
            {
                return resourceKey;
            }

            try
            {
                // Looks the key up in the running WPF application's resources; with no current
                // application, or no resource under that key, the key itself is returned, so
                // untranslated names still show.
                var resource = Application.Current?.TryFindResource(resourceKey);
                return resource?.ToString() ?? resourceKey;
            }
            catch
            {
                // Any lookup failure also falls back to the key, so one bad entry does not break
                // the whole variable list.
                return resourceKey;
            }
        }

        /// <summary>
        /// 从SystemVariables.json文件加载系统预定义变量
        /// </summary>
        /// <returns>系统变量列表</returns>
        public static List<DWidgetAddrInfo> LoadVariablesFromJson()
        {
            // Reads the embedded SystemVariables.json through a pack URI, expects a root object
            // holding a SystemVariables array, and deserialises each element with case-insensitive
            // property names.
            var variables = new List<DWidgetAddrInfo>();

            try
            {
                var resource = Application.GetResourceStream(new Uri("pack://application:,,,/BeltaNor;component/Resources/SystemVariables/SystemVariables.json", UriKind.Absolute));
                // A missing or zero-length resource is turned into an exception so the outer catch
                // returns an empty list.
                if (resource?.Stream == null || resource.Stream.Length == 0)
                {
                    throw new FileNotFoundException($"Resource not found: pack://application:,,,/BeltaNor;component/Resources/SystemVariables/SystemVariables.json");
                }

                using (StreamReader reader = new StreamReader(resource.Stream))
                {
                    string jsonContent = reader.ReadToEnd();

                    using (JsonDocument document = JsonDocument.Parse(jsonContent))
                    {
                        var root = document.RootElement;
                        // GetProperty throws when the key is absent, and EnumerateArray throws
                        // when it is not an array; both end in the outer catch.
                        var systemVariablesElement = root.GetProperty("SystemVariables");

                        foreach (var item in systemVariablesElement.EnumerateArray())
                        {
                            // Each element is deserialised on its own, so one malformed entry is
                            // dropped without losing the rest; an element that deserialises to
                            // null is skipped too.
                            try
                            {
                                var variable = System.Text.Json.JsonSerializer.Deserialize<DWidgetAddrInfo>(item.GetRawText(), new JsonSerializerOptions
                                {
                                    PropertyNameCaseInsensitive = true
                                });

                                if (variable != null)
                                {
                                    variables.Add(variable);
                                }
                            }
                            catch (System.Text.Json.JsonException)
                            {
                                // 忽略解析失败的单个变量条目
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // 加载失败时返回空列表
            }

            // No exception escapes this method; when the resource cannot be read or lacks a
            // SystemVariables array the result is empty.
            return variables;
        }

        #region keyboard

        /// <summary>
        /// Returns the project's own list rather than a copy, so a caller's changes go straight
        /// into ProjectInfo.Keyboards.
        /// </summary>
        public List<DPageInfo> GetKeyboardList()
        {
            if (!this.Opened)
            {
                return null;
            }

            return ProjectInfo.Keyboards;
        }

        /// <summary>
        /// Creates an empty keyboard page whose JSON holds the given background name, Filter_Set 0
        /// and no widgets. A keyboardId of -1 asks GetIdleKeyboardId for a free ID; any other value
        /// is used as given, so the caller is responsible for its range and uniqueness. Returns the
        /// ID used, or -1 when no project is open or no valid ID is available.
        /// </summary>
        public int NewKeyboard(int keyboardId, string title, string bkGround)
        {
            if (!this.Opened)
            {
                return -1;
            }

            int id = keyboardId;
            if (id == -1)
            {
                id = GetIdleKeyboardId();
            }

            if (id < 0)
            {
                return -1;
            }

            var jsonRoot = new
            {
                Background = bkGround,
                Filter_Set = 0,
                Widgets = new object[] { }
            };
            
            string json = JsonConvert.SerializeObject(jsonRoot);

            // The page file is written before the list entry is added, so if the write throws, the
            // keyboard list and the saved project are left unchanged.
            File.WriteAllText(GetPageUrlById(id), json);

            var pageInfo = new DPageInfo();
            pageInfo.Id = id;
            pageInfo.Name = title;

            ProjectInfo.Keyboards.Add(pageInfo);
            // Sorting after the append keeps the list ordered by DPageInfo's own comparison.
            ProjectInfo.Keyboards.Sort();

            SaveProject();

            return id;
        }

        /// <summary>
        /// Packs a keyboard page into one file: the stored page JSON and the raw JPEG of its
        /// background go with key to UICPageImportAndExport.Export, and the output bytes are
        /// written to fileName. The ID must pass IsKeyboardPageId and already be in the keyboard
        /// list. Returns 0 on success and -1 on most failures, but a non-zero code from
        /// JpegHelper.GetJpegRawData is returned unchanged, so callers should treat any non-zero
        /// value as failure.
        /// </summary>
        public int ExportKeyboard(int keyboardId, string key, string fileName)
        {
            if (!this.Opened)
            {
                return -1;
            }
            if (!IsKeyboardPageId(keyboardId))
            {
                return -1;
            }
            if (!KeyboardExists(keyboardId))
            {
                return -1;
            }
            string pageUrl = GetPageUrlById(keyboardId);

            JsonHelper jsonHelper = new JsonHelper();
            jsonHelper.InitFromFile(pageUrl);
            if (!jsonHelper.Valid)
            {
                // Log lines show only the last three digits of the ID; example: 1012 % 1000 = 12,
                // formatted D3 as 012.
                Logger.Error($"Parse failed. keyboard id: {(keyboardId % 1000).ToString("D3")}.");
                return -1;
            }

            byte[] iJpgRaw = null;
            try
            {
                // An empty or missing Background name returns -1 without a log entry.
                string iconName = jsonHelper.Root.Value<string>("Background");
                if (string.IsNullOrEmpty(iconName))
                {
                    return -1;
                }
                // The stored background is only a name; it is resolved to a file for the current
                // screen width and height before its JPEG data is read.
                iconName = DGUSIconLibrary.IconLibrary.GetIconUrl(iconName, this.ScreenWidth, this.ScreenHeight);
                int iret = JpegHelper.GetJpegRawData(iconName, ref iJpgRaw);
                if (iret != 0)
                {
                    return iret;
                }
            }
            catch (Exception e)
            {
                Logger.Error($"Parse failed. keyboard id: {(keyboardId % 1000).ToString("D3")}. Exception: {e.Message}");
                return -1;
            }

            byte[] iBmlRaw = null;
            try
            {
                // The page file is read again as raw bytes, so the export carries the file exactly
                // as stored rather than a re-serialised copy of the JSON.
                iBmlRaw = File.ReadAllBytes(pageUrl);
            }
            catch (Exception e)
            {
                Logger.Error($"Read file failed. keyboard id: {(keyboardId % 1000).ToString("D3")}. Exception: {e.Message}");
                return -1;
            }

            int ret = UICPageImportAndExport.Export(
                1, // 1: Page; 2: UIC font
                iBmlRaw,
                iJpgRaw,
                key,
                out byte[] oRaw);

            if (ret != 0)
            {
                Logger.Error($"Export failed. keyboard id: {(keyboardId % 1000).ToString("D3")}. ret: {ret}");
                return -1;
            }

            try
            {
                File.WriteAllBytes(fileName, oRaw);
            }
            catch (Exception e)
            {
                Logger.Error($"Write file failed. keyboard id: {(keyboardId % 1000).ToString("D3")}. Exception: {e.Message}");
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Decodes fileName with key through UICPageImportAndExport.Import into page JSON and a
        /// JPEG, saves the JPEG as a new background image, points the page at it and adds the
        /// keyboard to the project. A positive keyboardId must be a keyboard page ID not yet in
        /// use; -1 asks for a free ID. The ID is picked only after decoding succeeds, so an
        /// unreadable file or a wrong key leaves the project untouched. Returns the ID used, or -1
        /// on failure.
        /// </summary>
        public int ImportKeyboard(int keyboardId, string title, string key, string fileName)
        {
            if (!this.Opened)
            {
                return -1;
            }
            if (keyboardId > 0 && !IsKeyboardPageId(keyboardId))
            {
                return -1;
            }
            if (keyboardId > 0 && KeyboardExists(keyboardId))
            {
                return -1;
            }
            byte[] iBmlRaw = null;
            try
            {
                iBmlRaw = File.ReadAllBytes(fileName);
            }
            catch (Exception e)
            {
                Logger.Error($"Read file failed. fileName: {fileName}. Exception: {e.Message}");
                return -1;
            }

            int ret = UICPageImportAndExport.Import(
                1, // 1: Page; 2: UIC font
                iBmlRaw,
                key,
                out byte[] iBmlData,
                out byte[] iJpgData);

            if (ret != 0)
            {
                Logger.Error($"Import failed. ret: {ret}");
                return -1;
            }

            int id = keyboardId;
            // 分配ID
            if (id == -1)
            {
                id = GetIdleKeyboardId();
            }
            if (id < 0)
            {
                return -1;
            }

            // Picks the first background name with no existing file for this screen size:
            // keyboardNNN.jpg, then keyboardNNN_1.jpg, keyboardNNN_2.jpg and so on. Example: for
            // ID 1012 with keyboard012.jpg already present, keyboard012_1.jpg is tried next.
            string iconFileName = $"keyboard{(id % 1000).ToString("D3")}.jpg";
            string iconUrl = null;
            for (int i = 0; i < 999; i++)
            {
                if (i > 0)
                {
                    iconFileName = $"keyboard{(id % 1000).ToString("D3")}_{i}.jpg";
                }
                string tmpIconUrl = DGUSIconLibrary.IconLibrary.GetIconUrl(iconFileName, this.ScreenWidth, this.ScreenHeight);
                if (!File.Exists(tmpIconUrl))
                {
                    iconUrl = tmpIconUrl;
                    break;
                }
            }

            try
            {
                // The image is written before the page JSON, so if a later step fails the image
                // file stays on disk while the keyboard is not added.
                File.WriteAllBytes(iconUrl, iJpgData);
            }
            catch (Exception e)
            {
                Logger.Error($"Write file failed. fileName: {iconUrl}. Exception: {e.Message}");
                return -1;
            }

            try
            {
                JsonHelper jsonHelper = new JsonHelper();
                jsonHelper.InitFromText(Encoding.UTF8.GetString(iBmlData));
                if (!jsonHelper.Valid)
                {
                    Logger.Error($"Parse failed.");
                    return -1;
                }
                // Background is set to the bare file name, not the full path, so later readers
                // such as ExportKeyboard resolve it through GetIconUrl for the current screen
                // size.
                jsonHelper.Root["Background"] = iconFileName;
                File.WriteAllText(GetPageUrlById(id), jsonHelper.Root.ToString());
            }
            catch (Exception e)
            {
                Logger.Error($"Import failed. fileName: {iconUrl}. Exception: {e.Message}");
                return -1;
            }
            {
                // The project list changes and the project is saved only after both the image and
                // the page file have been written.
                DPageInfo pageInfo = new DPageInfo();
                pageInfo.Id = id;
                pageInfo.Name = title;
                ProjectInfo.Keyboards.Add(pageInfo);
                ProjectInfo.Keyboards.Sort();
                SaveProject();
            }

            return id;
        }

        #endregion

        #region uic font

        /// <summary>
        /// Linear search of ProjectInfo.UICFonts by ID; returns false when no project is open.
        /// </summary>
        private bool UICFontExists(int id)
        {
            if (!this.Opened)
            {
                return false;
            }

            foreach (var pageInfo in ProjectInfo.UICFonts)
            {
                if (id == pageInfo.Id)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the lowest ID from 2001 to 2999 that no UIC font uses, or -1 when all 999 are
        /// taken. Example: with 2001 and 2002 in use it returns 2003; each candidate costs a full
        /// scan of the list.
        /// </summary>
        private int GetIdleUICFontId()
        {
            if (!this.Opened)
            {
                return -1;
            }

            for (int id = 2001; id <= 2999; id++)
            {
                if (!UICFontExists(id))
                {
                    return id;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns the live ProjectInfo.UICFonts list, not a copy, so a caller's changes affect the
        /// project directly.
        /// </summary>
        public List<DPageInfo> GetUICFontList()
        {
            if (!this.Opened)
            {
                return null;
            }

            return ProjectInfo.UICFonts;
        }

        /// <summary>
        /// Creates an empty UIC font page the same way NewKeyboard does: -1 takes the lowest free
        /// ID from 2001 upward, the page JSON with Background, Filter_Set 0 and no widgets is
        /// written first, and then the entry is added, the list sorted and the project saved. IDs
        /// other than -1 are used as given, without the range and existence checks that
        /// ImportUICFont applies.
        /// </summary>
        public int NewUICFont(int id, string title, string bkGround)
        {
            if (!this.Opened)
            {
                return -1;
            }

            int id2 = id;
            if (id2 == -1)
            {
                id2 = GetIdleUICFontId();
            }

            if (id2 < 0)
            {
                return -1;
            }

            var jsonRoot = new
            {
                Background = bkGround,
                Filter_Set = 0,
                Widgets = new object[] { }
            };

            string json = JsonConvert.SerializeObject(jsonRoot);

            File.WriteAllText(GetPageUrlById(id2), json);

            var pageInfo = new DPageInfo();
            pageInfo.Id = id2;
            pageInfo.Name = title;

            ProjectInfo.UICFonts.Add(pageInfo);
            ProjectInfo.UICFonts.Sort();

            SaveProject();

            return id2;
        }

        /// <summary>
        /// 导出 UIC 字体
        /// </summary>
        public int ExportUICFont(int id, string key, string fileName)
        {
            if (!this.Opened)
            {
                return -1;
            }
            if (!IsUICFontPageId(id))
            {
                return -1;
            }
            if (!UICFontExists(id))
            {
                return -1;
            }
            // Follows the same path as ExportKeyboard, with type 2 passed to Export; the ID must
            // pass IsUICFontPageId and already be listed in UICFonts, and a JpegHelper error code
            // is returned unchanged.
            string pageUrl = GetPageUrlById(id);

            JsonHelper jsonHelper = new JsonHelper();
            jsonHelper.InitFromFile(pageUrl);
            if (!jsonHelper.Valid)
            {
                Logger.Error($"Parse failed. UIC font id: {(id % 1000).ToString("D3")}.");
                return -1;
            }

            byte[] iJpgRaw = null;
            try
            {
                string iconName = jsonHelper.Root.Value<string>("Background");
                if (string.IsNullOrEmpty(iconName))
                {
                    return -1;
                }
                iconName = DGUSIconLibrary.IconLibrary.GetIconUrl(iconName, this.ScreenWidth, this.ScreenHeight);
                int iret = JpegHelper.GetJpegRawData(iconName, ref iJpgRaw);
                if (iret != 0)
                {
                    return iret;
                }
            }
            catch (Exception e)
            {
                Logger.Error($"Parse failed. UIC font id: {(id % 1000).ToString("D3")}. Exception: {e.Message}");
                return -1;
            }

            byte[] iBmlRaw = null;
            try
            {
                iBmlRaw = File.ReadAllBytes(pageUrl);
            }
            catch (Exception e)
            {
                Logger.Error($"Read file failed. UIC font id: {(id % 1000).ToString("D3")}. Exception: {e.Message}");
                return -1;
            }

            int ret = UICPageImportAndExport.Export(
                2, // 1: Page; 2: UIC font
                iBmlRaw,
                iJpgRaw,
                key,
                out byte[] oRaw);

            if (ret != 0)
            {
                Logger.Error($"Export failed. UIC font id: {(id % 1000).ToString("D3")}. ret: {ret}");
                return -1;
            }

            try
            {
                File.WriteAllBytes(fileName, oRaw);
            }
            catch (Exception e)
            {
                Logger.Error($"Write file failed. UIC font id: {(id % 1000).ToString("D3")}. Exception: {e.Message}");
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Imports a UIC font the same way ImportKeyboard imports a keyboard, but decodes with type
        /// 2, names the background iconfontNNN.jpg and adds the entry to UICFonts. Example:
        /// importing with id -1 while 2001 is taken gives ID 2002 and iconfont002.jpg, or
        /// iconfont002_1.jpg if that name already exists.
        /// </summary>
        public int ImportUICFont(int id, string title, string key, string fileName)
        {
            if (!this.Opened)
            {
                return -1;
            }
            if (id > 0 && !IsUICFontPageId(id))
            {
                return -1;
            }
            if (id > 0 && UICFontExists(id))
            {
                return -1;
            }
            byte[] iBmlRaw = null;
            try
            {
                iBmlRaw = File.ReadAllBytes(fileName);
            }
            catch (Exception e)
            {
                Logger.Error($"Read file failed. fileName: {fileName}. Exception: {e.Message}");
                return -1;
            }

            int ret = UICPageImportAndExport.Import(
                2, // 1: Page; 2: UIC font
                iBmlRaw,
                key,
                out byte[] iBmlData,
                out byte[] iJpgData);

            if (ret != 0)
            {
                Logger.Error($"Import failed. ret: {ret}");
                return -1;
            }

            int id2 = id;
            // 分配ID
            if (id2 == -1)
            {
                id2 = GetIdleUICFontId();
            }
            if (id2 < 0)
            {
                return -1;
            }

            // Only the last three digits of the ID go into the file name, so the name does not
            // contain the full ID.
            string iconFileName = $"iconfont{(id2 % 1000).ToString("D3")}.jpg";
            string iconUrl = null;
            for (int i = 0; i < 999; i++)
            {
                if (i > 0)
                {
                    iconFileName = $"iconfont{(id2 % 1000).ToString("D3")}_{i}.jpg";
                }
                string tmpIconUrl = DGUSIconLibrary.IconLibrary.GetIconUrl(iconFileName, this.ScreenWidth, this.ScreenHeight);
                if (!File.Exists(tmpIconUrl))
                {
                    iconUrl = tmpIconUrl;
                    break;
                }
            }

            try
            {
                File.WriteAllBytes(iconUrl, iJpgData);
            }
            catch (Exception e)
            {
                Logger.Error($"Write file failed. fileName: {iconUrl}. Exception: {e.Message}");
                return -1;
            }

            try
            {
                JsonHelper jsonHelper = new JsonHelper();
                jsonHelper.InitFromText(Encoding.UTF8.GetString(iBmlData));
                if (!jsonHelper.Valid)
                {
                    Logger.Error($"Parse failed.");
                    return -1;
                }
                jsonHelper.Root["Background"] = iconFileName;
                File.WriteAllText(GetPageUrlById(id2), jsonHelper.Root.ToString());
            }
            catch (Exception e)
            {
                Logger.Error($"Import failed. fileName: {iconUrl}. Exception: {e.Message}");
                return -1;
            }
            {
                DPageInfo pageInfo = new DPageInfo();
                pageInfo.Id = id2;
                pageInfo.Name = title;
                ProjectInfo.UICFonts.Add(pageInfo);
                ProjectInfo.UICFonts.Sort();
                SaveProject();
            }

            return id2;
        }

        #endregion

        #region slide icon

        /// <summary>
        /// Linear search of ProjectInfo.SlideIconPages by ID; returns false when no project is
        /// open.
        /// </summary>
        private bool SlideIconPageExists(int id)
        {
            if (!this.Opened)
            {
                return false;
            }

            foreach (var pageInfo in ProjectInfo.SlideIconPages)
            {
                if (id == pageInfo.Id)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the lowest ID from 3001 to 3999 that no slide icon page uses, or -1 when the
        /// range is full.
        /// </summary>
        private int GetIdleSlideIconPageId()
        {
            if (!this.Opened)
            {
                return -1;
            }

            for (int id = 3001; id <= 3999; id++)
            {
                if (!SlideIconPageExists(id))
                {
                    return id;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns the live ProjectInfo.SlideIconPages list, not a copy.
        /// </summary>
        public List<DPageInfo> GetSlideIconPageList()
        {
            if (!this.Opened)
            {
                return null;
            }

            return ProjectInfo.SlideIconPages;
        }

        /// <summary>
        /// Creates an empty slide icon page; unlike keyboard and UIC font pages its JSON holds only
        /// Background and an empty Widgets array, with no Filter_Set. Because SetWidgetAddr and
        /// SetWidgetVP_Dp walk SlideIconPages, widgets later added to these pages are covered by
        /// both repair passes.
        /// </summary>
        public int NewSlideIconPage(int id, string title, string bkGround)
        {
            if (!this.Opened)
            {
                return -1;
            }

            int id2 = id;
            if (id2 == -1)
            {
                id2 = GetIdleSlideIconPageId();
            }

            if (id2 < 0)
            {
                return -1;
            }

            var jsonRoot = new
            {
                Background = bkGround,
                Widgets = new object[] { }
            };

            string json = JsonConvert.SerializeObject(jsonRoot);

            // As with the other page kinds, the file is written before the list entry is added and
            // the project is saved, so a failed write leaves the list unchanged.
            File.WriteAllText(GetPageUrlById(id2), json);

            var pageInfo = new DPageInfo();
            pageInfo.Id = id2;
            pageInfo.Name = title;

            ProjectInfo.SlideIconPages.Add(pageInfo);
            ProjectInfo.SlideIconPages.Sort();

            SaveProject();

            return id2;
        }

        #endregion
    }
}
