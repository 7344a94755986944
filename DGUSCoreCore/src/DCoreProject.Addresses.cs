/*
 * Assigns VP and SP addresses to the project's widgets and writes the results out as a C header
 * and PLC mapping records. AllocateAddresses is the entry point: it reserves the curve buffers and
 * merges in virtual monitor widgets. In non-PLC mode it then places each physical widget directly.
 * In PLC mode it gives exclusive addresses to widgets with a non-zero VP_Located and packs
 * VP_Located 0 widgets into one shared read/write block. AllocateWidgetVP and GetWidgetSP resolve
 * single addresses through the AddressAllocator, sharing the _rootAllocatedVp cache so widgets
 * bound to one root get one VP. The mapping records built during allocation feed
 * GenerateAddressHeader; the remaining members load custom addresses and system config, detect
 * touch overlaps and list PLC mappings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using VeldeZa.Tools;
using DGUSUtility.Common;
using GalroBex.Widgets;

namespace DGUSCore.Core
{
    public partial class DCoreProject
    {
        // --- Helper Methods ---
        private void AllocateAddresses(
                List<DWidget> widgets,
                AddressAllocator allocator)
        {
            // Reset the binding caches for each call so VP addresses are not shared across pages.
            _rootAllocatedVp.Clear();
            _cycleRootOverride.Clear();

            // Each dynamic curve channel reserves 2048 addresses starting at 4096 plus channel
            // times 2048, so channel 0 takes 4096 to 6143 and channel 1 takes 6144 to 8191.
            // Marking these before anything else keeps later allocations out of the curve buffers;
            // the ushort cast wraps to 0 from channel 30 upward.
            foreach (var curve in this.dynamicCurveGroup)
            {
                var vpAdd = (ushort)(4096 + curve.CHANEL * 2 * 1024);
                allocator.MarkOccupied(vpAdd, 2 * 1024);
            }
            // Merge physical widgets with virtual widgets created from MonitorConfig
            var allWidgetsForAllocation = widgets
                .Concat(CreateVirtualWidgetsFromMonitorConfig())
                .ToList();

            // Only protocol 1 counts as PLC mode here, whereas GetPlcAddressMappings below
            // excludes only protocol 0.
            bool isPlc = ProjectInfo.CommunicationProtocol == 1;
            bool isAuto = ProjectInfo.Auto;

            // Lookup for binding resolution
            var idToWidget = allWidgetsForAllocation.ToDictionary(w => (long)w.ID, w => w);

            // Non-PLC mode walks only the physical widgets list; the virtual monitor widgets take
            // part only through the binding lookup above.
            if (!isPlc)
            {
                foreach (var widget in widgets)
                {

                    if (isAuto)
                    {
                        // Auto mode lets the allocator choose, with forceHmi making VP_Dp the
                        // preferred address whatever VP_Located says.
                        ushort vp = AllocateWidgetVP(widget, allocator, idToWidget, forceHmi: true);
                        ushort sp = GetWidgetSP(widget, allocator);
                        widget.SetAddresses(vp, sp, vp);
                    }
                    else
                    {
                        // Manual mode takes the configured VP_Dp as is and only reserves its
                        // AddrLen range, so later automatic allocations avoid it.
                        ushort vp = widget.VP_Dp;
                        ushort sp = GetWidgetSP(widget, allocator);
                        allocator.MarkOccupied(vp, widget.AddrLen);
                        widget.SetAddresses(vp, sp, vp);
                    }
                }
                return;
            }

            // --- PLC Mode ---

            // 1. Separate widgets: those at an HMI address (VP_Located 1) get their own address;
            // those at a PLC address (VP_Located 0), the virtual monitor widgets among them,
            // share the PLC slots.
            var plcWidgets = allWidgetsForAllocation.Where(w => w.VP_Located != 0).ToList();
            // Both lists draw from the merged list, so virtual widgets can land in either, and
            // every non-zero VP_Located value goes to the exclusive list.
            var sharedWidgets = allWidgetsForAllocation.Where(w => w.VP_Located == 0).ToList();

            // 2. Handle PLC Widgets (exclusively assigned addresses)
            foreach (var plc in plcWidgets)
            {
                if (isAuto)
                {
                    // Unlike non-PLC mode, forceHmi stays false here, so VP_Dp is preferred only
                    // when VP_Located is 1 and VP otherwise.
                    ushort vp = AllocateWidgetVP(plc, allocator, idToWidget);
                    ushort sp = GetWidgetSP(plc, allocator);
                    plc.SetAddresses(vp, sp, vp);
                }
                else
                {
                    ushort vp = plc.VP_Dp;
                    ushort sp = GetWidgetSP(plc, allocator);
                    allocator.MarkOccupied(vp, plc.AddrLen);
                    plc.SetAddresses(vp, sp, vp);
                }
            }

            // 3. Handle PLC_Shared Widgets (Dynamic Round-Robin Allocation)
            if (sharedWidgets.Count > 0)
            {
                GetPlcAddressLen();
                // Widgets pointing at the same device, register type and PLC address collapse into
                // one group that shares one slot; sorting by device, type, then address fixes the
                // slot order.
                var uniqueSharedGroups = sharedWidgets
                    .GroupBy(w => new { w.Device_ID, w.VP_Data_Type, w.VP_Dp })
                    .Select(g => new
                    {
                        g.Key.Device_ID,
                        g.Key.VP_Data_Type,
                        g.Key.VP_Dp,
                        // 使用该组件实际使用的地址长度
                        Length = g.Max(w => w.AddrLen),
                        Widgets = g.ToList()
                    })
                    .OrderBy(u => u.Device_ID)
                    .ThenBy(u => u.VP_Data_Type)
                    .ThenBy(u => u.VP_Dp)
                    .ToList();

                // Sum of all group lengths; the ushort cast wraps if it exceeds 65535.
                ushort totalNeeded = (ushort)uniqueSharedGroups.Sum(u => u.Length);

                if (totalNeeded > 0)
                {
                    // Allocate Continuous Block
                    // Total Size = 2 * totalNeeded (Read Block + Write Block)
                    ushort blockBase = allocator.AllocateContinuousBlock((ushort)(totalNeeded * 2));
                    ushort readBlockBase = blockBase;
                    // The write half starts right after the read half. Example: groups of length 2
                    // and 4 give totalNeeded 6 and a 12-address block; with blockBase 0x2000 the
                    // read slots are 0x2000 and 0x2002 and the write slots 0x2006 and 0x2008.
                    ushort writeBlockBase = (ushort)(blockBase + totalNeeded);


                    ushort currentOffset = 0;
                    foreach (var group in uniqueSharedGroups)
                    {
                        ushort currentReadVP = (ushort)(readBlockBase + currentOffset);
                        ushort currentWriteVP = (ushort)(writeBlockBase + currentOffset);

                        foreach (var widget in group.Widgets)
                        {
                            // Every widget in the group is widened to the group's maximum length,
                            // changing AddrLen on the widget objects themselves.
                            widget.AddrLen = group.Length;
                            ushort sp = GetWidgetSP(widget, allocator);

                            // 变量组件使用读VP
                            if (widget.Classification == DWidgetClassification.Display)
                            {
                                // Display widgets show PLC data and so point at the read half.
                                // All other shared widgets point at the write half.
                                widget.SetAddresses(currentReadVP, sp, null);
                            }
                            else
                            {
                                // 其余组件使用写VP
                                widget.SetAddresses(currentWriteVP, sp, null);
                            }

                            // Both halves are passed regardless of classification, so monitor and
                            // sampling configs can refer to this group's read and write slots.
                            UpdateMonitorConfigWithAllocatedAddress(widget, currentReadVP, currentWriteVP);

                            UpdateDataSamplingWithAllocatedAddress(widget, currentReadVP, currentWriteVP);
                        }

                        // One record per group; GenerateAddressHeader later finds it by device,
                        // PLC address and data type.
                        UpdatePlcMappingRecord(group.Device_ID, group.VP_Data_Type, group.VP_Dp, group.Length, currentReadVP, currentWriteVP);
                        // Offsets advance the same way in both halves, so a group's write VP
                        // always equals its read VP plus totalNeeded.
                        currentOffset += group.Length;
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the VP address for a widget.
        /// CRITICAL: Widgets bound to the same data ID (e.g., indicator chain for power state) MUST share the same VP.
        /// </summary>
        private ushort AllocateWidgetVP(DWidget widget, AddressAllocator allocator, Dictionary<long, DWidget> idToWidget, bool forceHmi = false, bool forceCompact = false)
        {
            // IconOverlay widgets each use their own VP allocation
            if (widget.Type == "IconOverlay")
            {
                // For IconOverlay, use the widget's own VP property if set
                if (widget.VP.HasValue)
                {
                    // An IconOverlay with an explicit VP skips root resolution and the shared
                    // cache, allocating under its own BoundID and ID; without a VP it falls
                    // through to the root path below.
                    return allocator.Allocate(widget.BoundID, widget.ID, widget.AddrLen, widget.VP.Value, true, false);
                }
            }

            // Follow the chain to the ultimate root binding
            long root;
            // A stored override root for this widget skips the chain walk.
            if (_cycleRootOverride.TryGetValue(widget.ID, out long overrideRoot))
            {
                root = overrideRoot;
            }
            else
            {
                // A new visited set is created for each walk, so nothing recorded by
                // FindBindingRoot carries over between widgets.
                var visited = new HashSet<long>();
                root = FindBindingRoot(widget, idToWidget, visited);
            }

            // A negative root is tried first in the cache and then as a system variable; only when
            // both fail does the widget allocate under its own ID.
            if (root < 0)
            {
                // Check addresses already resolved for this root
                if (_rootAllocatedVp.TryGetValue(root, out ushort mcVp))
                {
                    return mcVp;
                }
                // Try resolve as system variable
                var systemVpValue = GetSystemVariableAddress(root);
                if (systemVpValue.HasValue)
                {
                    _rootAllocatedVp[root] = systemVpValue.Value;
                    // The system address is also cached under the widget's own ID, in the same
                    // dictionary that holds root IDs.
                    _rootAllocatedVp[widget.ID] = systemVpValue.Value;
                    return systemVpValue.Value;
                }

                // Fallback for negative trigger IDs (leaf widget is the trigger source)
                root = (long)widget.ID;
            }

            // If an address has already been allocated for this specific root data ID, return it
            if (_rootAllocatedVp.TryGetValue(root, out ushort allocatedVp))
            {
                return allocatedVp;
            }

            // Determine the maximum area needed across the entire binding chain
            ushort maxLen = GetMaxLengthOnChain(root, idToWidget);
            // The widget's own length is saved so the temporary widening below can be undone.
            ushort originalLen = widget.AddrLen;

            // Enlarge widget.AddrLen temporarily so the allocator reserves enough space
            widget.AddrLen = maxLen;

            // Determine preferred address
            ushort preferredVP = (forceHmi || widget.VP_Located == 1) ? widget.VP_Dp : (widget.VP ?? 0);

            // Allocate using the ultimate root ID as the LinkKey
            ushort vp = allocator.Allocate(0, (uint)root, maxLen, preferredVP, false, forceCompact);

            // Restore original length mapping
            widget.AddrLen = originalLen;

            // A zero result is not cached, so the next widget on the same root tries allocation
            // again instead of inheriting 0.
            if (vp != 0)
            {
                _rootAllocatedVp[root] = vp;
            }

            return vp;
        }

        private ushort GetWidgetSP(DWidget widget, AddressAllocator allocator)
        {
            ushort sp = 0;
            // Automatic SP allocation needs Auto_SP to be exactly 1 and a configured SP, which is
            // passed as the preferred start of a 16-address reservation.
            if (widget.Auto_SP.HasValue && widget.SP.HasValue && widget.Auto_SP.Value == 1)
            {
                sp = allocator.Allocate(0, widget.ID, 16, widget.SP.Value, true, false);
            }
            // A zero from the allocator, or no automatic allocation at all, falls back to the
            // configured SP; 0xFFFF stands for no SP, and the header skips it.
            if (sp == 0) sp = widget.SP ?? 0xFFFF;
            return sp;
        }
        #region PLC Address

        private void UpdatePlcMappingRecord(ushort deviceId, ushort dataType, ushort vpDp, ushort len, ushort vpRead, ushort vpWrite)
        {
            // Upsert keyed on device, data type and PLC address; an existing record is kept and
            // only its length and both VPs are overwritten.
            var record = _PlcAddressMapping.FirstOrDefault(m =>
                m.Device_ID == deviceId &&
                m.VP_Data_Type == dataType &&
                m.VP_Dp == vpDp);

            if (record == null)
            {
                record = new PlcAddressMapping
                {
                    Device_ID = deviceId,
                    VP_Data_Type = dataType,
                    VP_Dp = vpDp
                };
                _PlcAddressMapping.Add(record);
            }

            record.AddressLen = len;
            record.VP = vpRead;
            record.VP_Write = vpWrite;
        }
        #endregion

        /// <summary>
        /// Finds the VP address for a source widget by its bound ID (source_id) via system variables or custom addresses file
        /// </summary>
        /// <param name="boundID">The source ID used for binding (e.g. temperature variable ID)</param>
        /// <returns>The VP address if found, otherwise null</returns>
        private ushort? FindVPByBoundID(long boundID)
        {
            // Reload custom addresses from JSON when flagged for update
            if (_customAddressUpdateFlag)
                LoadCustomAddresses();

            // 1. Check system variables
            var sysVar = GetSystemVariables().FirstOrDefault(v => v.ID == boundID);
            // System variables take precedence over custom addresses with the same ID.
            if (sysVar != null && !string.IsNullOrEmpty(sysVar.VP))
            {
                // Every "0x" is removed before hex parsing, so "0x1A00" parses to 6656; a value
                // that fails to parse falls through to the custom list.
                if (ushort.TryParse(sysVar.VP.Replace("0x", ""), System.Globalization.NumberStyles.HexNumber, null, out ushort addr))
                    return addr;
            }

            // 2. Check custom addresses
            var custom = _cachedCustomAddresses.FirstOrDefault(c => c.ID == boundID);
            if (custom != null && !string.IsNullOrEmpty(custom.Address))
            {
                if (ushort.TryParse(custom.Address.Replace("0x", ""), System.Globalization.NumberStyles.HexNumber, null, out ushort addr))
                    return addr;
            }

            // Null means neither source holds a parsable address for the ID.
            return null;
        }

        /// <summary>
        /// Load and reads pre-allocated custom VP addresses saved in the custom addresses file
        /// </summary>
        private void LoadCustomAddresses()
        {
            // The flag is cleared first and set again only on a read or parse failure, so a
            // missing file is not retried but a broken one is reloaded on the next lookup.
            _customAddressUpdateFlag = false;
            string jsonPath = Path.Combine(ProjectDir, "Configs", CUSTOM_ADDRESSES_JSON);
            if (!File.Exists(jsonPath))
            {
                _cachedCustomAddresses = new List<CustomAddressItem>();
                return;
            }

            try
            {
                string json = File.ReadAllText(jsonPath);
                // A file that deserializes to null, such as the literal null, still leaves an
                // empty list.
                _cachedCustomAddresses = Newtonsoft.Json.JsonConvert.DeserializeObject<List<CustomAddressItem>>(json) ?? new List<CustomAddressItem>();
                Logger.Info($"Successfully loaded {_cachedCustomAddresses.Count} custom addresses");
            }
            catch (Exception ex)
            {
                _customAddressUpdateFlag = true;
                Logger.Error($"Failed to read custom address file: {ex.Message}");
                _cachedCustomAddresses = new List<CustomAddressItem>();
            }
        }

        private void SaveWidgetsBackToFiles(List<PageWidgetInfo> collections)
        {
            foreach (var info in collections)
            {
                // Each page's JSON tree overwrites the file at its PageUrl, indented.
                File.WriteAllText(info.PageUrl, info.Root.ToString(Formatting.Indented));
            }
        }

        public void GenerateAddressHeader(List<PageWidgetInfo> collections, string fentavioSetDir)
        {
            string headerPath = Path.Combine(fentavioSetDir, "VP.h");
            using (var writer = new StreamWriter(headerPath))
            {
                // The include guard lets the generated header be included more than once.
                writer.WriteLine("#ifndef VP_H");
                writer.WriteLine("#define VP_H\n");
                writer.WriteLine($"// Auto-generated on {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                if (ProjectInfo.CommunicationProtocol == 1)
                {
                    writer.WriteLine("// Protocol: PLC Mode (Read/Write Separated, Sorted by DeviceID)");
                }
                // Widgets from all pages are flattened and regrouped by page ID, in ascending page
                // order.
                foreach (var pageGroup in collections
                    .SelectMany(page => page.Widgets.Select(widget => new { PageId = page.PageId, Widget = widget }))
                    .GroupBy(x => x.PageId)
                    .OrderBy(g => g.Key))
                {
                    var pageId = pageGroup.Key;
                    // Page IDs above 1000 are renumbered after the highest real page ID: page 1003
                    // with pages up to 12 becomes 15, and with no pages it becomes 3.
                    if (pageGroup.Key > 1000)
                    {
                        int maxReal = 0;
                        if (ProjectInfo.Pages != null && ProjectInfo.Pages.Count > 0)
                            maxReal = ProjectInfo.Pages.Max(p => p.Id);
                        pageId = (uint)(pageGroup.Key % 1000 + maxReal);
                    }
                    writer.WriteLine($"\n// Page {pageGroup.Key} => Display ID: {pageId}");
                    foreach (var widgetInfo in pageGroup.Select(x => x.Widget).OrderBy(w => w.ID))
                    {
                        // Whitespace is stripped from the name, falling back to Type and then
                        // "Unknown", so it can form part of a macro name.
                        string widgetName = Regex.Replace(!string.IsNullOrEmpty(widgetInfo.Name) ? widgetInfo.Name : (widgetInfo.Type ?? "Unknown"), @"\s+", "");
                        // Shared PLC widgets are described through their mapping record, matched
                        // on device, PLC address and data type.
                        if (widgetInfo.VP_Located == 0 && ProjectInfo.CommunicationProtocol == 1)
                        {
                            var plcMap = _PlcAddressMapping.FirstOrDefault(m =>
                                m.Device_ID == widgetInfo.Device_ID &&
                                m.VP_Dp == widgetInfo.VP_Dp &&
                                m.VP_Data_Type == widgetInfo.VP_Data_Type);

                            if (plcMap != null)
                            {
                                // Codes 0, 1, 3 and 4 map to register prefixes; any other code
                                // prints Unknown.
                                string regType = widgetInfo.VP_Data_Type switch { 0 => "0x", 1 => "1x", 3 => "3x", 4 => "4x", _ => "Unknown" };
                                writer.WriteLine($"// [PLC Dev:{widgetInfo.Device_ID}] Original: {regType}-0x{widgetInfo.VP_Dp:X4}, Read_VP: 0x{plcMap.VP:X4}, Write_VP: 0x{plcMap.VP_Write:X4}, Len: {plcMap.AddressLen}");
                                // The macro is emitted only when the group got a VP other than 0
                                // or 0xFFFF, but it prints the widget's own VP, which is the read
                                // or write slot depending on its classification.
                                if (plcMap.VP != 0 && plcMap.VP != 0xFFFF)
                                    writer.WriteLine($"#define VP_{pageId}_{widgetInfo.ID}_{widgetName} (0x{widgetInfo.VP:X4})");
                            }
                            else
                            {
                                // Without a mapping record a warning comment is written, and the
                                // widget's VP is still defined if it is set and non-zero.
                                writer.WriteLine($"// [PLC Warning] Mapping not found for Dev:{widgetInfo.Device_ID} Addr:0x{widgetInfo.VP_Dp:X4}");
                                if (widgetInfo.VP != null && widgetInfo.VP != 0)
                                    writer.WriteLine($"#define VP_{pageId}_{widgetInfo.ID}_{widgetName} (0x{widgetInfo.VP.Value:X4})");
                            }
                        }
                        else if (widgetInfo.VP != null && widgetInfo.VP != 0 && widgetInfo.VP != 0xFFFF)
                        {
                            // Other widgets get a VP macro only when VP is set and is neither 0
                            // nor 0xFFFF.
                            writer.WriteLine($"#define VP_{pageId}_{widgetInfo.ID}_{widgetName} (0x{widgetInfo.VP.Value:X4})");
                        }

                        // SP macros honour the same 0xFFFF sentinel that GetWidgetSP falls back
                        // to.
                        if (widgetInfo.SP != null && widgetInfo.SP != 0xFFFF)
                            writer.WriteLine($"#define SP_{pageId}_{widgetInfo.ID}_{widgetName} (0x{widgetInfo.SP.Value:X4})");
                    }
                }

                // Add virtual widget address mappings
                if (_virtualWidgetAddresses.Count > 0)
                {
                    writer.WriteLine("\n// =========================================================");
                    writer.WriteLine("// Virtual Widget Address Mappings");
                    writer.WriteLine("// =========================================================");

                    // Keys pack the device ID into bits 24 to 31, the data type into bits 16 to 23
                    // and the PLC address into bits 0 to 15; 0x01030010 decodes to device 1, type
                    // 3 (printed as 4x here) and address 0x0010.
                    foreach (var kvp in _virtualWidgetAddresses.OrderBy(x => x.Key).ToList())
                    {
                        uint addressAndType = kvp.Key;
                        var (readVp, writeVp) = kvp.Value;

                        // 解析设备号、数据类型和地址
                        int deviceId = (int)(addressAndType >> 24) & 0xFF;
                        int iType = (int)(addressAndType >> 16) & 0xFF;
                        int addr = (int)(addressAndType & 0xFFFF);

                        // 数据类型转字符串
                        string dataType = iType switch
                        {
                            0 => "0x",  // DataTypCoil
                            1 => "1x",  // DataTypInputCoil
                            2 => "3x",  // DataTypInputReg
                            3 => "4x",  // DataTypHoldReg
                            _ => "Unknown"
                        };

                        // 输出格式: PLC_Dev{设备}_{类型}_Addr{地址} Read_VP Write_VP
                        writer.WriteLine($"#define PLC_Dev{deviceId}_{dataType}_Addr{addr:X4} Read_VP: 0x{readVp:X4} Write_VP: 0x{writeVp:X4}");
                        // A blank line separates each mapping.
                        writer.WriteLine();
                    }
                }

                writer.WriteLine("\n#endif // VP_H");
            }
            Logger.Info($"Address header file generated: {headerPath}");
        }

        public SystemFileIdsConfig LoadSystemConfig()
        {
            string configPath = Path.Combine(ProjectDir, "Configs", "SystemConfig.json");
            // A missing file yields the built-in defaults below.
            if (!File.Exists(configPath))
            {
                return new SystemFileIdsConfig
                {
                    BackgroundIclId = 0x0020,
                    IconIclId = 0x002A,
                    TouchConfigBinId = 0x000D,
                    DisplayVariableBinId = 0x000E,
                    VariableInitBinId = 0x0016,
                    IconQuality = 75,
                    CpuType = 0,
                    BackgroundIclFileName = "PageFile",
                    IconIclFileName = "IconFile",
                    MergeIclFiles = false,
                    MergedIclFileName = "MergedFile",
                    UseIndependentAnimationIcl = true,
                    AnimationIclId = 51,
                    AnimationIclFileName = "AnimationFile",
                    AutoAssignAnimationIclId = false,
                    FlashSizeMb = 16
                };
            }
            try
            {
                // Deserialization returns null when the file holds the literal null.
                return JsonConvert.DeserializeObject<SystemFileIdsConfig>(File.ReadAllText(configPath));
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to load system config: {ex.Message}");
                // A read or parse failure returns a default-constructed config, not the built-in
                // defaults used for a missing file.
                return new SystemFileIdsConfig();
            }
        }

        private Dictionary<int, List<Tuple<uint, uint>>> CheckOverlappingWidgets(List<PageWidgetInfo> collections)
        {
            var overlappingWidgets = new Dictionary<int, List<Tuple<uint, uint>>>();

            foreach (var pageInfo in collections)
            {
                // Only Touch-classified widgets are checked, matched by the enum's string name.
                var widgets = pageInfo.Widgets.Where(w => w.Classification.ToString() == "Touch").ToList();
                var overlaps = new List<Tuple<uint, uint>>();

                for (int i = 0; i < widgets.Count; i++)
                {
                    var w1 = widgets[i];
                    Rect rect1 = w1.Geometry;

                    // Starting j at i + 1 tests each unordered pair once, so n touch widgets take
                    // n(n-1)/2 checks.
                    for (int j = i + 1; j < widgets.Count; j++)
                    {
                        var w2 = widgets[j];
                        Rect rect2 = w2.Geometry;

                        if (rect1.IntersectsWith(rect2))
                        {
                            overlaps.Add(new Tuple<uint, uint>(w1.ID, w2.ID));
                        }
                    }
                }

                if (overlaps.Count > 0)
                {
                    // Only pages with at least one overlap appear in the result, keyed by page ID.
                    overlappingWidgets[(int)pageInfo.PageId] = overlaps;
                }
            }

            return overlappingWidgets;
        }
        private List<DWidget> GetAllDropdownMenuWidgets(List<PageWidgetInfo> collections)
        {
            // The returned list is the dropdownMenus field itself, cleared on every call, so a
            // caller still holding it sees it emptied and refilled by the next call.
            dropdownMenus.Clear();
            foreach (var pageInfo in collections)
            {
                foreach (var widget in pageInfo.Widgets)
                {
                    if (widget.Type == "DropdownMenu")
                        dropdownMenus.Add(widget);
                }
            }
            return dropdownMenus;
        }

        public List<PlcAddressMapping> GetPlcAddressMappings()
        {
            List<PlcAddressMapping> plcMappings = new List<PlcAddressMapping>();

            // An empty list is returned when the project is not open or the protocol is 0.
            if (!this.Opened) return plcMappings;
            if (ProjectInfo.CommunicationProtocol == 0) return plcMappings;

            // CollectAllWidgets is run against PageWidgetInfos before the loop reads it.
            CollectAllWidgets(PageWidgetInfos);

            try
            {
                foreach (var pageInfo in PageWidgetInfos)
                {
                    foreach (var widget in pageInfo.Widgets)
                    {
                        // Only shared PLC widgets that have a length and an assigned VP are
                        // listed.
                        if (widget.VP_Located == 0 && widget.AddrLen > 0)
                        {
                            if (widget.VP != null)
                            {

                                plcMappings.Add(new PlcAddressMapping
                                {
                                    VP = widget.VP.Value,
                                    VP_Dp = widget.VP_Dp,
                                    VP_Data_Type = widget.VP_Data_Type,
                                    AddressLen = widget.AddrLen,
                                    PageId = (int)pageInfo.PageId,
                                    Id = widget.ID
                                });
                            }
                        }
                    }
                }
            }
            finally
            {
                // PageWidgetInfos is cleared even if the loop throws, so it does not stay filled
                // after this call.
                PageWidgetInfos.Clear();
            }

            // The result is sorted by VP in ascending order.
            return plcMappings.OrderBy(m => m.VP).ToList();
        }




    }
}
