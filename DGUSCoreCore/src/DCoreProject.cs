// Project Management API
using System;
using System.IO;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using GalroBex.Widgets;
using DGUSUtility.Common;
using DGUSUtility.Json;
using VeldeZa.Tools;
using System.Text.RegularExpressions;

namespace DGUSCore.Core {
    public partial class DCoreProject {
        /*Project Data*/
        DProjectInfo ProjectInfo;
        /// <summary>
        /// Starts true; SetCustomAddressUpdateFlag overwrites it.
        /// </summary>
        bool _customAddressUpdateFlag = true;

        List<CustomAddressItem> _cachedCustomAddresses = new List<CustomAddressItem>();
        List<PlcAddressMapping> _PlcAddressMapping = new List<PlcAddressMapping>();

        /// <summary>
        /// Created once in the constructor, so it exists before any project is opened.
        /// </summary>
        SpecialInstructionAllocator _specialInstructionAllocator;

        Dictionary<long, ushort> _rootAllocatedVp = new();
        /// <summary>
        /// FindBindingRoot fills this map. Each widget ID found in a binding cycle maps to the
        /// smallest ID in that cycle. Entries are overwritten, not cleared, when a later cycle
        /// covers the same IDs.
        /// </summary>
        Dictionary<long, long> _cycleRootOverride = new();
        public string ProjectFile { get; private set; }
        public string ProjectDir { get; private set; }
        public int CurrPageId { get; set; }
        public bool Opened { get; private set; }

        public int ScreenWidth {
            get {
                // CloseProject sets ProjectInfo to null, so this guard keeps reads before opening
                // or after closing from dereferencing it; both sizes report 0 then.
                if(!Opened) return 0;
                return ProjectInfo.Width;
            }
        }

        public int ScreenHeight {
            get {
                if (!Opened) return 0;
                return ProjectInfo.Height;
            }
        }

        public string Version { get; private set; }
        public ushort IconOffsetID { get; set; }

        List<DWidget> dynamicCurveGroup = new List<DWidget>();
        /// <summary>
        /// Only the allocator is created here; ProjectInfo stays null until NewProject or
        /// OpenProject succeeds.
        /// </summary>
        public DCoreProject()
        {
            Opened = false;
            _specialInstructionAllocator = new SpecialInstructionAllocator();
        }

        /// <summary>
        /// Always returns 0, so the int result carries no error information.
        /// </summary>
        public int SetCustomAddressUpdateFlag(bool flag)
        {
            _customAddressUpdateFlag = flag;
            return 0;
        }

        /// <summary>
        /// ProjectFile is set before validation; a failed open restores the previous paths and
        /// project data. Returns 0 on success and -1 on a missing directory or unreadable file.
        /// </summary>
        public int OpenProject(string projFile) {            
            // The previous paths and data are captured first so every failure branch below can put
            // them back.
            string oldFile = this.ProjectFile;
            string oldDir = this.ProjectDir;
            DProjectInfo oldInfo = this.ProjectInfo;
            this.ProjectFile = projFile;
            DirectoryInfo dir = Directory.GetParent(projFile);
            // ProjectDir has not been changed yet at this point, so only ProjectFile needs
            // restoring.
            if(!dir.Exists) { this.ProjectFile = oldFile; return -1; }
            this.ProjectDir = dir.FullName;
            // LoadProject reads from the ProjectFile assigned above, which is why the path must be
            // set before the load rather than after it.
            if(this.LoadProject() != 0) {
                this.ProjectFile = oldFile;
                this.ProjectDir = oldDir;
                this.ProjectInfo = oldInfo;
                return -1;
            }

            // Opened is set before the global size parameters are pushed, because ScreenWidth and
            // ScreenHeight return 0 while it is false.
            Opened = true;
            DWidgetFactory.ProjectDir = ProjectDir;
            GlobalParameters.SetParam(GlobalParamType.ProjectDir, ProjectDir);
            GlobalParameters.SetIntParam(GlobalParamType.ScreenWidth, ScreenWidth);
            GlobalParameters.SetIntParam(GlobalParamType.ScreenHeight, ScreenHeight);
            SystemFileIdsConfig config = LoadSystemConfig();
            GlobalParameters.SetIntParam(GlobalParamType.PicQuality, (int)config.IconQuality);
            GlobalParameters.SetIntParam(GlobalParamType.CpuType, (int)config.CpuType);

            // An existing project opened here may lack these folders. Only Pages and Images are
            // created here, while NewProject also creates Fonts, Configs and Language.
            string pageDir = ProjectDir + "\\Pages";
            if(!Directory.Exists(pageDir))
                Directory.CreateDirectory(pageDir);

            string imageDir = ProjectDir + "\\Images";
            if(!Directory.Exists(imageDir))
                Directory.CreateDirectory(imageDir);
                        
            LoadCustomAddresses();

            // Migrations run against the version read from the file, before it is overwritten. A
            // project stamped V8.0.9 runs SetWidgetAddr and then SetWidgetVP_Dp; one stamped
            // V8.2.0 runs only SetWidgetVP_Dp.
            if (IsVersionLower(ProjectInfo.Version, "V8.1.4")) {
                SetWidgetAddr();
            }

            if (IsVersionLower(ProjectInfo.Version, "V8.2.8"))
            {
                SetWidgetVP_Dp();
            }
            // The file is re-stamped and saved even when no migration ran, so the next open
            // compares s_proVersion instead of the old version; the SaveProject result is not
            // checked.
            ProjectInfo.Version = s_proVersion;
            SaveProject();
            return 0;
        }

        /// <summary>
        /// Comparing as System.Version makes each dot-separated part numeric, so V8.1.10 is not
        /// lower than V8.1.4, although a plain string comparison would say it is. Example: "V8.2.3"
        /// becomes "8.2.3", which is lower than "8.2.8". A cleaned string with one component or
        /// none, such as "V8", makes the Version constructor throw, and so does a null input to
        /// Regex.Replace.
        /// </summary>
        private bool IsVersionLower(string currentVersion, string targetVersion)
        {
            // Remove non-numeric and non-period characters
            string cleanCurrentVersion = System.Text.RegularExpressions.Regex.Replace(currentVersion, @"[^\d.]", "");
            string cleanTargetVersion = System.Text.RegularExpressions.Regex.Replace(targetVersion, @"[^\d.]", "");

            // Parse to System.Version
            System.Version currVersion = new System.Version(cleanCurrentVersion);
            // A missing part compares as lower: "8.1" parses with no build number and counts as
            // lower than "8.1.4".
            System.Version targetVer = new System.Version(cleanTargetVersion);

            // Compare the versions
            return currVersion < targetVer;
        }

        /// <summary>
        /// The project file is always named DGUS. plus s_proSuffix inside projDir.
        /// </summary>
        public int NewProject(int width, int height, string projDir) {
            this.ProjectDir = projDir;
            this.ProjectFile = projDir + "\\DGUS." + s_proSuffix;
            if(!Directory.Exists(ProjectDir)) return -1;
            // An existing project file in the folder is opened instead of being overwritten, and
            // width and height are then ignored.
            if(File.Exists(ProjectFile)) {
                return OpenProject(ProjectFile);
            }

            string pageDir = ProjectDir + "\\Pages";
            if(!Directory.Exists(pageDir))
                Directory.CreateDirectory(pageDir);

            string imageDir = ProjectDir + "\\Images";
            if(!Directory.Exists(imageDir))
                Directory.CreateDirectory(imageDir);
            
            string fontDir = ProjectDir + "\\Fonts";
            if(!Directory.Exists(fontDir))
                Directory.CreateDirectory(fontDir);

            // copy default img font
            string destpath = fontDir + "\\0_FENTAVIO_ASC.HZK";
            string srcpath = Utility.GetExeDirPath() + "\\Fonts\\0_FENTAVIO_ASC.HZK";
            if(!File.Exists(destpath))
                File.Copy(srcpath, destpath);

            string confDir = ProjectDir + "\\Configs";
            if(!Directory.Exists(confDir))
                Directory.CreateDirectory(confDir);
            
            string languageDir = ProjectDir + "\\Language";
            if(!Directory.Exists(languageDir))
                Directory.CreateDirectory(languageDir);

            ProjectInfo = new DProjectInfo();
            ProjectInfo.Version = s_proVersion;
            ProjectInfo.Width = width;
            ProjectInfo.Height = height;
            // NextID starts at 1, so the first GetNextControlID call on a new project returns 1.
            ProjectInfo.NextID = 1;
            ProjectInfo.Pages.Clear();
            ProjectInfo.Keyboards.Clear();           
            ProjectInfo.UICFonts.Clear();
            ProjectInfo.Auto = true;
            ProjectInfo.CommunicationProtocol = 0;          
            // The new project is written before Opened is set, so a failed write returns -1 with
            // Opened unchanged. Unlike OpenProject, this path loads no system config and no custom
            // addresses.
            int ret = SaveProject();
            if(ret!=0) return ret;

            this.Opened = true;
            DWidgetFactory.ProjectDir = ProjectDir;
            GlobalParameters.SetParam(GlobalParamType.ProjectDir, ProjectDir);
            GlobalParameters.SetIntParam(GlobalParamType.ScreenWidth, ScreenWidth);
            GlobalParameters.SetIntParam(GlobalParamType.ScreenHeight, ScreenHeight);
            return 0;
        }

        /// <summary>
        /// Closing an unopened project does nothing and returns 0. Otherwise all project state is
        /// dropped without saving, and CurrPageId is reset to -1.
        /// </summary>
        public int CloseProject() {
            if(!this.Opened) return 0;

            this.Opened = false;
            this.ProjectDir = null;
            this.ProjectFile = null;
            this.ProjectInfo = null;
            this.CurrPageId =  -1;

            return 0;
        }

        /// <summary>
        /// Any read or JSON error returns -1 and leaves ProjectInfo as it was. A file holding the
        /// JSON literal null deserializes to null and also returns -1, with ProjectInfo then null.
        /// </summary>
        public int LoadProject() {
            try {
                string text = File.ReadAllText(ProjectFile);
                this.ProjectInfo = JsonConvert.DeserializeObject<DProjectInfo>(text);                            
            }
            catch(Exception) {
                return -1;
            }

            if(this.ProjectInfo == null)
                return -1;
   
            // Absent page lists are replaced with empty ones so callers can iterate Pages,
            // Keyboards, UICFonts and SlideIconPages without null checks.
            if(this.ProjectInfo.Pages == null)
                this.ProjectInfo.Pages = new List<DPageInfo>();      

            if(this.ProjectInfo.Keyboards == null)
                this.ProjectInfo.Keyboards = new List<DPageInfo>();  

            if(this.ProjectInfo.UICFonts == null)
                this.ProjectInfo.UICFonts = new List<DPageInfo>();      

            if (this.ProjectInfo.SlideIconPages == null)
                this.ProjectInfo.SlideIconPages = new List<DPageInfo>();

            return 0;
        }

        /// <summary>
        /// Serializes the whole ProjectInfo as indented JSON and overwrites ProjectFile. Any
        /// exception becomes -1, and several callers in this class ignore that result.
        /// </summary>
        public int SaveProject() {
            try {
                string text = JsonConvert.SerializeObject(this.ProjectInfo, Formatting.Indented);
                File.WriteAllText(ProjectFile, text);
            }catch(Exception) {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Returns -100 when no project is open. Pages and Images copy failures abort with that
        /// code, while Fonts, Configs and Language failures are ignored. When openNew is set, the
        /// paths and the project folder settings switch to the copy; ProjectInfo is not reloaded.
        /// </summary>
        public int SaveAsProject(string tarPath, bool openNew){
            int ret=-1;
            if(!Opened)
                return -100;
                
            // A non-zero result from the copy helpers is passed back unchanged to the caller.
            ret = Utility.CopyFileToDir(ProjectFile, tarPath);
            if(ret!=0)
                return ret;

            string sourceDir = Path.Combine(this.ProjectDir, "Pages");
            string destDir = Path.Combine(tarPath, "Pages");
            ret = Utility.CopyDirectory(sourceDir, destDir);
            if(ret!=0)
                return ret;

            sourceDir = Path.Combine(this.ProjectDir, "Images");
            destDir = Path.Combine(tarPath, "Images");
            ret = Utility.CopyDirectory(sourceDir, destDir);
            if(ret!=0)
                return ret;

            sourceDir = Path.Combine(this.ProjectDir, "Fonts");
            destDir = Path.Combine(tarPath, "Fonts" );
            Utility.CopyDirectory(sourceDir, destDir);

            sourceDir = Path.Combine(this.ProjectDir, "Configs");
            destDir = Path.Combine(tarPath, "Configs" );
            Utility.CopyDirectory(sourceDir, destDir);

            sourceDir = Path.Combine(this.ProjectDir, "Language");
            destDir = Path.Combine(tarPath, "Language" );
            Utility.CopyDirectory(sourceDir, destDir);
       
            if(openNew)
            {
                this.ProjectDir = tarPath;
                // Only the directory changes; the project file keeps its current file name inside
                // tarPath.
                this.ProjectFile = Path.Combine(tarPath, Path.GetFileName(ProjectFile));
                DWidgetFactory.ProjectDir = ProjectDir;
                GlobalParameters.SetParam(GlobalParamType.ProjectDir, ProjectDir);
            }

            return 0;
        }

        /// <summary>
        /// Only ordinary pages are considered. Example: IDs 5, 2, 9 give 2. An empty page list
        /// keeps the -1 start value, so -1 means both "not open" and "no pages".
        /// </summary>
        public int GetFirstPageId() {
            if(!Opened) return -1;

            int minId = -1;

            foreach(DPageInfo pageInfo in ProjectInfo.Pages){
                if(minId<0)
                    minId = pageInfo.Id;

                if(minId>pageInfo.Id)
                    minId = pageInfo.Id;
            }

            return minId;
        }
        
        /// <summary>
        /// The live list inside ProjectInfo is returned, so changes made through it become part of
        /// the project and are written by the next SaveProject.
        /// </summary>
        public List<DPageInfo> GetPageList() {
            if(!Opened) return null;
            return ProjectInfo.Pages;
        }
        public DPageInfo GetPageInfo(int pageId){
            if(!Opened) return null;
            List<DPageInfo> pageList = null;

            // The ID alone picks which list is searched, checked in this order: keyboard, UIC
            // font, slide icon, then ordinary pages. An ID in one range is never looked up in
            // another list.
            if(Utility.IsKeyboardPageId(pageId))
                pageList = ProjectInfo.Keyboards;
            else if(Utility.IsUICFontPageId(pageId))
                pageList = ProjectInfo.UICFonts;
            else if(Utility.IsSlideIconPageId(pageId))
                pageList = ProjectInfo.SlideIconPages;
            else
                pageList = ProjectInfo.Pages;

            if(pageList==null)
                return null;

            // Linear search that returns the first entry with a matching ID.
            foreach(DPageInfo pageInfo in pageList){
                if(pageId==pageInfo.Id)
                    return pageInfo;
            }
            return null;
        }

        /// <summary>
        /// Looks only at ordinary pages, unlike PageExistsEx.
        /// </summary>
        bool PageExists(int pageId) {
            if(!Opened) return false;
            foreach(DPageInfo pageInfo in ProjectInfo.Pages) {
                if(pageId==pageInfo.Id) {
                    return true;
                }
            }
            return false;
        }
        
        public List<Dictionary<string, string>> GetAllKeyboardBackgroundImagesWithIds()
        {
            List<Dictionary<string, string>> result = new List<Dictionary<string, string>>();
            if (!Opened) return result;

            // Each keyboard page is read from Pages/<id>.json. A missing file is skipped silently,
            // while a read or parse error shows a message box and moves on to the next page.
            foreach (DPageInfo keyboardPage in ProjectInfo.Keyboards)
            {
                // Construct the path to the keyboard page's JSON file
                string pageJsonPath = Path.Combine(ProjectDir, "Pages", string.Format("{0}.json", keyboardPage.Id));

                if (File.Exists(pageJsonPath))
                {
                    try
                    {
                        // Read and parse the page's JSON file
                        string jsonContent = File.ReadAllText(pageJsonPath);
                        JObject pageObject = JObject.Parse(jsonContent);

                        // Extract the "Background" property, which contains the image path
                        string backgroundImagePath = pageObject.Value<string>("Background");
                        // Pages with no Background value, or an empty one, add no entry, so the
                        // result can be shorter than the keyboard list.
                        if (!string.IsNullOrEmpty(backgroundImagePath))
                        {
                            // Create a dictionary to hold the PageId and BackgroundImagePath
                            Dictionary<string, string> imageInfo = new Dictionary<string, string>
                            {
                                { "PageId", keyboardPage.Id.ToString() },
                                { "BackgroundPath", backgroundImagePath }
                            };
                            result.Add(imageInfo);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(string.Format("Error reading keyboard page {0}: {1}", keyboardPage.Id, ex.Message));
                    }
                }
            }

            return result;
        }

        public List<Dictionary<string, string>> GetAllUICBackgroundImagesWithIds()
        {
            List<Dictionary<string, string>> result = new List<Dictionary<string, string>>();
            if (!Opened) return result;

            // Same scan as the keyboard variant, run over UIC font pages, and it yields the same
            // PageId and BackgroundPath keys.
            foreach (DPageInfo uicFontPage in ProjectInfo.UICFonts)
            {
                // Construct the path to the UIC font page's JSON file
                string pageJsonPath = Path.Combine(ProjectDir, "Pages", string.Format("{0}.json", uicFontPage.Id));

                if (File.Exists(pageJsonPath))
                {
                    try
                    {
                        // Read and parse the page's JSON file
                        string jsonContent = File.ReadAllText(pageJsonPath);
                        JObject pageObject = JObject.Parse(jsonContent);

                        // Extract the "Background" property, which contains the image path
                        string backgroundImagePath = pageObject.Value<string>("Background");
                        if (!string.IsNullOrEmpty(backgroundImagePath))
                        {
                            // Create a dictionary to hold the PageId and BackgroundImagePath
                            Dictionary<string, string> imageInfo = new Dictionary<string, string>
                            {
                                { "PageId", uicFontPage.Id.ToString() },
                                { "BackgroundPath", backgroundImagePath }
                            };
                            result.Add(imageInfo);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(string.Format("Error reading keyboard page {0}: {1}", uicFontPage.Id, ex.Message));
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Checks ordinary, keyboard, UIC font and slide icon pages in that order and stops at the
        /// first match.
        /// </summary>
        public bool PageExistsEx(int pageId) {
            if(PageExists(pageId))
                return true;
            
            if(KeyboardExists(pageId))
                return true;

            if(UICFontExists(pageId))
                return true;

            if (SlideIconPageExists(pageId))
                return true;
            
            return false;
        }

        /// <summary>
        /// Returns the current value and then advances it. It saves right away, so if the save
        /// succeeds an ID is not handed out again after reopening. 0 is the not-open result, and
        /// new projects start at 1.
        /// </summary>
        public uint GetNextControlID() {
            if(!Opened) return 0;
            uint id = ProjectInfo.NextID;
            ProjectInfo.NextID++;
            SaveProject();
            return id;
        }

        public bool GetAuto() {
            if(!Opened) return false;            
            return ProjectInfo.Auto;
        }

        /// <summary>
        /// Returns true once the value is stored, whether or not the save succeeded.
        /// </summary>
        public bool SetAuto(bool Auto) {
            if(!Opened) return false;            
            ProjectInfo.Auto = Auto;
            SaveProject();
            return true;
        }

        /// <summary>
        /// PLC support counts as enabled only when the global PlcEnabled parameter is exactly 1; it
        /// defaults to 0 when unset.
        /// </summary>
        bool IsPlcEnabled => GlobalParameters.GetIntParam(GlobalParamType.PlcEnabled, 0) == 1;

        /// <summary>
        /// The stored protocol is hidden while PLC is disabled: a project saved with protocol 2
        /// reads back 0 until PlcEnabled becomes 1.
        /// </summary>
        public int GetCommunicationProtocol() {
            if(!Opened) return 0;
            if (IsPlcEnabled)
                return ProjectInfo.CommunicationProtocol;
            else
                return 0;
        }

        /// <summary>
        /// Stores and saves the value whatever the PLC setting is.
        /// </summary>
        public bool SetCommunicationProtocol(int CommunicationProtocol) {            
            if(!Opened) return false;            
            ProjectInfo.CommunicationProtocol = CommunicationProtocol;
            SaveProject();
            return true;
        }

        /// <summary>
        /// Returns the lowest unused ordinary page ID from 1 to 998, or -1 when all are taken. Each
        /// candidate rescans the page list.
        /// </summary>
        int GetIdlePageId() {
            if(!Opened) return -1;

            for(int id = 1; id<999; id++) {
                if(!PageExists(id))
                    return id;
            }
            return -1;
        }

        /// <summary>
        /// Only negative bound IDs count as system variables here; zero and positive IDs return
        /// null without a lookup.
        /// </summary>
        ushort? GetSystemVariableAddress(long boundId) {
            if (boundId >= 0)
                return null;
            return FindVPByBoundID(boundId);
        }

        // Find the ultimate root (System variable or negative) starting from widget via BoundID chain.
        long FindBindingRoot(DWidget widget,Dictionary<long, DWidget> idToWidget, HashSet<long> visited)
        {
            // Resolution order: a negative BoundID is returned as the root itself. A BoundID of 0,
            // or one equal to the widget's own ID, makes this widget the root. Reaching an already
            // visited widget means a cycle. Otherwise the walk follows BoundID, and recursion
            // depth grows with the chain length.
            long wId = widget.ID;
            long bound = widget.BoundID;

            // Direct system-variable or negative reference
            if (bound < 0)
                return bound;

            // No binding → treat self as root
            if (bound == 0 || bound == wId)
                return wId;

            // Circular reference → include both self and target in same cycle
            if (visited.Contains(wId))
            {
                // Example: widgets 1→2→3→1. Starting at 1, the walk visits 1, 2 and 3 and reaches
                // 1 again. The loop then collects 1, 2, 3, 1; the smallest is 1, so 1, 2 and 3 all
                // map to 1 in _cycleRootOverride.
                var cycleIds = new List<long>();
                var current = widget;
                // Build cycle until we return to start or hit non-positive bound
                while (true)
                {
                    cycleIds.Add(current.ID);
                    // Collection stops early when a bound target is not in the map, when the next
                    // widget points to a system variable, or when the next widget is the current
                    // one. In those cases the cycle record can be partial.
                    if (!idToWidget.TryGetValue(current.BoundID, out DWidget next))
                        break;
                    // Next is system-variable or self → stop
                    if (next.BoundID < 0 || next.ID == current.ID)
                        break;
                    // Closed back to start
                    if (next.ID == wId)
                    {
                        cycleIds.Add(next.ID);
                        break;
                    }
                    current = next;
                }
                // Collapse entire cycle into the smallest ID
                long cycleRoot = cycleIds.Min();
                // Distinct drops the repeated starting ID. A widget that led into the cycle from
                // outside, such as 5 in 5→1→2→3→1, is not overridden, but it still gets 1 as its
                // returned root.
                foreach (var cid in cycleIds.Distinct())
                    _cycleRootOverride[cid] = cycleRoot;
                return cycleRoot;
            }

            // Normal recursion
            visited.Add(wId);
            // A bound ID with no widget in the map ends the chain at this widget.
            if (!idToWidget.TryGetValue(bound, out var target))
                return wId; // Target missing → self root
            return FindBindingRoot(target, idToWidget, visited);
        }

        // Compute max AddrLen on a chain starting at rootId.
        ushort GetMaxLengthOnChain(long rootId, Dictionary<long, DWidget> idToWidget)
        {
            // Walks from rootId along each widget's own BoundID, toward what the root is bound to
            // rather than back to the widgets bound to it. Since each widget has one BoundID, the
            // queue holds at most one pending ID, and seen stops the walk on a cycle.
            ushort maxLen = 0;
            var queue = new Queue<long>();
            var seen = new HashSet<long>();

            queue.Enqueue(rootId);
            seen.Add(rootId);

            while (queue.Count > 0)
            {
                long cur = queue.Dequeue();

                // Skip system-variable roots (negative IDs)
                if (cur < 0)
                    continue;

                // Negative IDs and IDs missing from the map add nothing, so a root not in the map
                // yields 0. Example: 4 (AddrLen 2) bound to 7 (AddrLen 5) bound to -3 gives 5.
                if (!idToWidget.TryGetValue(cur, out var w))
                    continue;

                // Track chain max
                if (w.AddrLen > maxLen)
                    maxLen = w.AddrLen;

                long nxt = w.BoundID;

                // Schedule unseen children exactly once
                if (nxt > 0 && !seen.Contains(nxt))
                {
                    seen.Add(nxt);
                    queue.Enqueue(nxt);
                }
                else if (nxt < 0 && !seen.Contains(nxt))
                {
                    seen.Add(nxt);
                    queue.Enqueue(nxt);
                }
            }

            return maxLen;
        }



        // Collect All Widgets
        private int CollectAllWidgets(List<PageWidgetInfo> collections)
        {
            // The list is cleared first. A widget the factory cannot build returns -1 at once and
            // leaves the pages collected so far in the list. Only ordinary and slide icon pages
            // are read, not keyboard or UIC font pages. Page files that are missing or fail
            // JsonHelper validation are skipped.
            collections.Clear();
            foreach (DPageInfo pageInfo in ProjectInfo.Pages)
            {
                string pageUrl = GetPageUrlById(pageInfo.Id);
                if (File.Exists(pageUrl))
                {
                    PageWidgetInfo wInfo = new PageWidgetInfo() { PageUrl = pageUrl };
                    JsonHelper jHelper = new JsonHelper();
                    jHelper.InitFromFile(pageUrl);
                    if (jHelper.Valid)
                    {
                        wInfo.Root = jHelper.Root;
                        var jw = jHelper.Root["Widgets"] as JArray;
                        foreach (var jo in jw)
                        {
                            DWidget widget = DWidgetFactory.CreateWidget((JObject)jo);
                            if (widget == null)
                                return -1;
                            // AddrLen is computed here, before grouping, because
                            // GroupAndSortWidgets sorts by it.
                            widget.CalculateAddrLen();
                            wInfo.Widgets.Add(widget);
                        }

                        collections.Add(wInfo);
                    }
                }
            }


            foreach (DPageInfo pageInfo in ProjectInfo.SlideIconPages)
            {
                string pageUrl = GetPageUrlById(pageInfo.Id);
                if (File.Exists(pageUrl))
                {
                    PageWidgetInfo wInfo = new PageWidgetInfo() { PageUrl = pageUrl };
                    JsonHelper jHelper = new JsonHelper();
                    jHelper.InitFromFile(pageUrl);
                    if (jHelper.Valid)
                    {
                        wInfo.Root = jHelper.Root;

                        var jw = jHelper.Root["Widgets"] as JArray;
                        foreach (var jo in jw)
                        {
                            DWidget widget = DWidgetFactory.CreateWidget((JObject)jo);
                            // As with the main pages, a widget the factory cannot build aborts
                            // the collection with -1.
                            if (widget == null)
                                return -1;
                            widget.CalculateAddrLen();
                            wInfo.Widgets.Add(widget);
                        }

                        collections.Add(wInfo);
                    }
                }
            }

            return 0;
        }

        // Grouping and Sorting
        private List<DWidget> GroupAndSortWidgets(List<PageWidgetInfo> collections)
        {
            // A widget counts as a root only when BoundID equals its own ID. A BoundID of 0 places
            // it among the children here, although FindBindingRoot treats 0 as a self root.
            List<DWidget> rootNodes = new List<DWidget>();
            List<DWidget> childNodes = new List<DWidget>();

            foreach (var page in collections)
            {
                foreach (var wi in page.Widgets)
                {
                    if (wi.Type == "DynamicCurve")
                    {
                        // DynamicCurve widgets also stay in the normal grouping below.
                        // dynamicCurveGroup is a field and is not cleared here, so repeated calls
                        // keep appending.
                        dynamicCurveGroup.Add(wi);
                    }

                    if (wi.ID == wi.BoundID)
                    {
                        rootNodes.Add(wi);
                    }
                    else
                    {
                        childNodes.Add(wi);
                    }
                }
            }

            // Sort: Large to Small
            rootNodes.Sort((a, b) => b.AddrLen.CompareTo(a.AddrLen));
            // Both groups are ordered by AddrLen from largest to smallest. List.Sort is unstable,
            // so widgets with equal lengths have no fixed order. Example: roots with lengths 1, 4,
            // 2 come out as 4, 2, 1.
            childNodes.Sort((a, b) => b.AddrLen.CompareTo(a.AddrLen));

            // Merge: Independent nodes first then child nodes
            List<DWidget> allNodes = rootNodes.Concat(childNodes).ToList();
            // All roots come before all children, whatever their lengths.
            return allNodes;
        }

        List<PageWidgetInfo> PageWidgetInfos = new List<PageWidgetInfo>();

        List<DWidget> dropdownMenus = new List<DWidget>();

        // Dictionary to map widget IDs to their VP addresses
        private Dictionary<uint, (ushort ReadVP, ushort WriteVP)> _virtualWidgetAddresses = new Dictionary<uint, (ushort, ushort)>();
        private List<DataSamplingAllocationInfo> _dataSamplingAllocations = new List<DataSamplingAllocationInfo>();
    }
}
