/*
 * Assigns flash file IDs, each covering 262144 bytes, to system files, ICL files, fonts, UIC files
 * and arbitrary files, then renames or copies those files so their names carry the assigned ID.
 * The FileIds byte array marks which IDs are taken and is what AllocId searches, first fit. The
 * _fileIdRanges list records each run with its file name, and PrintIdConflicts and GetMaxUsedId
 * work from that list. Callers first register original IDs with AddOriginalId; GetAllocatedId then
 * allocates on the first request and keeps the result in the per-type maps, so later requests
 * return the same ID. RenameUnusedFile and PrintIdAllocateInfo read those maps afterwards, so they
 * reflect only the requests already made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DGUSUtility.Common;
namespace VeldeZa.Tools
{
    /// <summary>
    /// 文件ID分配器类
    /// </summary>
    public partial class FileIdAllocator
    {
        // 字体文件ID映射表
        private Dictionary<int, FileIdAllocateInfo> FontIdMap = new Dictionary<int, FileIdAllocateInfo>();

        // UIC文件键盘ID映射表
        private Dictionary<int, FileIdAllocateInfo> UICKeyboardIdMap = new Dictionary<int, FileIdAllocateInfo>();

        // UIC文件图标字体ID映射表
        private Dictionary<int, FileIdAllocateInfo> UICFontIdMap = new Dictionary<int, FileIdAllocateInfo>();

        // 文件路径ID映射表
        private Dictionary<string, FileIdAllocateInfo> FilePathIdMap = new Dictionary<string, FileIdAllocateInfo>();

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="flashSize">flash size, MB</param>
        public FileIdAllocator(int flashSize, SystemFileIdsConfig config)
        {
            _config = config;
            IconIclId = config.IconIclId;
            // Four IDs per megabyte, since 4 × 262144 bytes is one megabyte; for example,
            // flashSize 16 gives 64 IDs, but if BackgroundIclId is larger, say 70, the array
            // length becomes 70 instead.
            int idCount = flashSize * 4;
            if (idCount < _config.BackgroundIclId)
                idCount = _config.BackgroundIclId;
            // Each byte is 0 for free and 1 for taken, and AllocId treats any nonzero byte as
            // taken; the three system files are marked before any search, so no later allocation
            // lands on them.
            FileIds = new byte[idCount];

            // 系统文件，永久占用
            AddIdRange(_config.TouchConfigBinId, 1, "TouchFile.bin", "System", true);     // 触摸配置文件
            AddIdRange(_config.DisplayVariableBinId, 1, "ShowFile.bin", "System", true);  // 显示变量文件
            AddIdRange(_config.VariableInitBinId, 1, "ConfigFile.bin", "System", true);   // 变量初始化文件
        }

        /// <summary>
        /// 添加ID段记录
        /// </summary>
        /// <param name="startId">起始ID</param>
        /// <param name="idCount">占用ID数量</param>
        /// <param name="fileName">文件名</param>
        /// <param name="fileType">文件类型</param>
        /// <param name="isSystemFile">是否为系统文件（永久占用）</param>
        /// <param name="originalId"></param>
        private void AddIdRange(int startId, int idCount, string fileName, string fileType, bool isSystemFile = false, int originalId = -1)
        {
            // For example, start 40 with count 3 gives EndId 42, while a count of 0 gives EndId
            // 39, which records a range that marks nothing.
            int endId = startId + idCount - 1;
            var range = new FileIdRange
            {
                StartId = startId,
                EndId = endId,
                FileName = fileName,
                FileType = fileType,
                IsSystemFile = isSystemFile,
                OriginalId = originalId
            };

            // 标记FileIds数组中对应ID为已占用
            for (int i = startId; i <= endId; i++)
            {
                // IDs past the array end are skipped instead of raising, but the range is still
                // recorded whole, so PrintIdConflicts and GetMaxUsedId still see it.
                if (i < FileIds.Length)
                {
                    FileIds[i] = 1;
                }
            }

            // No occupancy check is made, so a file placed over taken IDs is only reported later
            // by PrintIdConflicts.
            _fileIdRanges.Add(range);
        }

        /// <summary>
        /// 设置 UI 背景ICL 文件ID。与主 icl文件 ID 相同。
        /// </summary>
        /// <param name="filePath"></param>
        public void SetPageIclFile(string filePath)
        {
            // The size defaults to 1 byte, so a missing file still reserves one ID.
            int size = 1;
            int id = _config.BackgroundIclId;
            try
            {
                FileInfo iclFile = new FileInfo(filePath);
                // Only FileNotFoundException is caught here; any other error while reading the
                // length reaches the caller.
                size = (int)iclFile.Length;
            }
            catch (FileNotFoundException exception)
            {
                Logger.Error($"SetPageIclFile: File not found. {exception.Message}");
            }

            // Ceiling division by 262144: a file of 262144 bytes needs 1 ID and a file of 262145
            // bytes needs 2.
            int idCount = (size + 262144 - 1) / 262144;
            string fileName;
            if (_config.MergeIclFiles)
                fileName = _config.MergedIclFileName;
            else
                fileName = _config.BackgroundIclFileName;
            // The ID becomes a prefix, e.g. ID 40 with the configured name BackIcl gives
            // 40_BackIcl.icl.
            fileName = $"{id}_{fileName}.icl";
            // The background ICL always takes BackgroundIclId with no search, unlike the icon ICL,
            // which may be searched for.
            AddIdRange(id, idCount, fileName, "Background ICL");
            // The file is not renamed here; RenameIclFiles later renames it using this stored
            // path.
            _backgroundIclActualPath = filePath; // 保存实际文件路径用于后续重命名
            Logger.Info($"Page ICL id: {id}, count: {idCount}, file: {fileName}");
        }

        /// <summary>
        /// 设置 图标ICL文件ID。
        /// 1. 正常情况下，ICL文件ID分配策略的设计是在图标显示文件和其他字体文件，ID分配完成后，一起决定，以便最大限度的优化系统性能。
        /// 2. 但考略到FENTAVIO_SET下面的ICON文件需要先分配ID，所以IconICL文件ID的固定ID的方式，方便先设置并分配固定的ID。
        /// </summary>
        /// <param name="filePath"></param>
        public void SetIconIclFile(string filePath)
        {
            // When ICL files are merged, nothing is recorded or renamed here, and IconIclId keeps
            // the value the constructor copied from the config.
            if (_config.MergeIclFiles)
            {
                Logger.Info("Merge ICL files enabled, skip separate icon ICL file handling.");
                return;
            }

            int size = 1;
            // A dynamic search begins just past the background ICL's fixed ID.
            int minStartId = _config.BackgroundIclId + 1;
            try
            {
                FileInfo iclFile = new FileInfo(filePath);
                size = (int)iclFile.Length;
            }
            catch (FileNotFoundException exception)
            {
                Logger.Error($"SetIconIclFile: File not found. {exception.Message}");
            }

            int idCount = (size + 262144 - 1) / 262144;
            // The fixed branch takes the configured ID even if it is already taken; AddIdRange
            // does not check, so a clash shows up only in PrintIdConflicts.
            if (_config.FixedIconFileId)
            {
                // 使用固定 ID
                IconIclId = _config.IconIclId;
                string fileName = _config.IconIclFileName;
                fileName = $"{IconIclId}_{fileName}.icl";
                AddIdRange(IconIclId, idCount, fileName, "Icon ICL");
                Logger.Info($"Fixed Icon ICL id: {IconIclId}, count: {idCount}, file: {fileName}");
            }
            else
            {
                // 动态分配
                int id = AllocId(minStartId, size);
                // On failure the method returns before renaming, leaving IconIclId unchanged and
                // no range recorded.
                if (id < 0)
                {
                    Logger.Error("Alloc icon icl file id fail.");
                    return;
                }

                IconIclId = id;
                string fileName = _config.IconIclFileName;
                fileName = $"{id}_{fileName}.icl";
                AddIdRange(id, idCount, fileName, "Icon ICL");
                Logger.Info($"Alloc icon icl file id success. id: {id}, file: {fileName}");
            }

            // Both branches reach this rename, which moves the file within its own directory to
            // the ID-prefixed name. _iconIclActualPath is updated only when the rename succeeds;
            // otherwise it keeps its earlier value, and RenameIclFiles skips an empty path.
            try
            {
                string newFileName = $"{IconIclId}_{_config.IconIclFileName}.icl";
                string destinationFile = Path.Combine(Path.GetDirectoryName(filePath), newFileName);
                Utility.RenameFile(filePath, destinationFile);
                _iconIclActualPath = destinationFile; // 保存实际文件路径用于后续重命名
                Logger.Info($"Rename success. {Path.GetFileName(filePath)} ==> {newFileName}");
            }
            catch (Exception exception)
            {
                Logger.Error($"Rename file fail. {exception.Message}");
            }
        }

        /// <summary>
        /// 重命名ICL文件
        /// </summary>
        public void RenameIclFiles()
        {
            // 重命名背景ICL
            if (!string.IsNullOrEmpty(_backgroundIclActualPath) && File.Exists(_backgroundIclActualPath))
            {
                // Each of the three renames has its own try block, so one failure is logged and
                // the remaining files are still processed.
                try
                {
                    string directoryPath = Path.GetDirectoryName(_backgroundIclActualPath);
                    string fileName;

                    if (_config.MergeIclFiles)
                        fileName = _config.MergedIclFileName;
                    else
                        fileName = _config.BackgroundIclFileName;

                    // The target name is rebuilt from the config with the same formula
                    // SetPageIclFile used when it recorded the range.
                    fileName = $"{_config.BackgroundIclId}_{fileName}.icl";
                    string destinationFile = Path.Combine(directoryPath, fileName);
                    Utility.RenameFile(_backgroundIclActualPath, destinationFile);
                    Logger.Info($"Renamed background ICL: {Path.GetFileName(_backgroundIclActualPath)} => {fileName}");
                }
                catch (Exception exception)
                {
                    Logger.Error($"Failed to rename background ICL: {exception.Message}");
                }
            }

            // 重命名图标ICL
            if (!_config.MergeIclFiles && !string.IsNullOrEmpty(_iconIclActualPath) && File.Exists(_iconIclActualPath))
            {
                try
                {
                    string directoryPath = Path.GetDirectoryName(_iconIclActualPath);

                    // 使用标准命名格式
                    string fileName = _config.IconIclFileName;
                    // Uses the current IconIclId, so the name matches whichever fixed or searched
                    // ID SetIconIclFile settled on.
                    fileName = $"{IconIclId}_{fileName}.icl";
                    string destinationFile = Path.Combine(directoryPath, fileName);

                    Utility.RenameFile(_iconIclActualPath, destinationFile);
                    Logger.Info($"Renamed icon ICL: {Path.GetFileName(_iconIclActualPath)} => {fileName}");
                }
                catch (Exception exception)
                {
                    Logger.Error($"Failed to rename icon ICL: {exception.Message}");
                }
            }

            // 重命名动画ICL
            if (!string.IsNullOrEmpty(_animationIclActualPath) && File.Exists(_animationIclActualPath))
            {
                try
                {
                    string directoryPath = Path.GetDirectoryName(_animationIclActualPath);

                    // 使用标准命名格式
                    string fileName = _config.AnimationIclFileName;
                    // _animationIclId is set together with this path by SetAnimationIclFile, so
                    // the name uses the ID given there.
                    fileName = $"{_animationIclId}_{fileName}.icl";
                    string destinationFile = Path.Combine(directoryPath, fileName);

                    Utility.RenameFile(_animationIclActualPath, destinationFile);
                    Logger.Info($"Renamed animation ICL: {Path.GetFileName(_animationIclActualPath)} => {fileName}");
                }
                catch (Exception exception)
                {
                    Logger.Error($"Failed to rename animation ICL: {exception.Message}");
                }
            }
        }

        /// <summary>
        /// 添加ID记录
        /// </summary>
        /// <param name="type">ID类型</param>
        /// <param name="id">原始ID</param>
        /// <param name="filePath">文件路径</param>
        public void AddOriginalId(FileIdType type, int id, string filePath)
        {
            // Types other than these three are ignored, so passing IconFile or FilePath here has
            // no effect; FilePath entries are created on demand by GetPathAllocatedId.
            switch (type)
            {
                case FileIdType.Font:
                    AddFontOriginalId(id, filePath);
                    break;
                case FileIdType.UICKeyboard:
                    AddUICKeyboardOriginalId(id, filePath);
                    break;
                case FileIdType.UICFont:
                    AddUICFontOriginalId(id, filePath);
                    break;
            }
        }

        /// <summary>
        /// 添加文件ID记录
        /// </summary>
        /// <param name="id"></param>
        /// <param name="filePath"></param>
        public void AddFontOriginalId(int id, string filePath)
        {
            // The first registration of an ID wins; a later call with the same ID and another path
            // is dropped.
            if (FontIdMap.ContainsKey(id))
                return;

            FontIdMap[id] = new FileIdAllocateInfo(FileIdType.Font, id, filePath);
        }

        /// <summary>
        /// 添加UIC键盘ID记录
        /// </summary>
        /// <param name="id"></param>
        /// <param name="filePath"></param>
        public void AddUICKeyboardOriginalId(int id, string filePath)
        {
            // Same first-wins rule as for fonts.
            if (UICKeyboardIdMap.ContainsKey(id))
                return;

            UICKeyboardIdMap[id] = new FileIdAllocateInfo(FileIdType.UICKeyboard, id, filePath);
        }

        /// <summary>
        /// 添加UIC字体ID记录
        /// </summary>
        public void AddUICFontOriginalId(int id, string filePath)
        {
            // Same first-wins rule as for fonts.
            if (UICFontIdMap.ContainsKey(id))
                return;

            UICFontIdMap[id] = new FileIdAllocateInfo(FileIdType.UICFont, id, filePath);
        }

        /// <summary>
        /// 分配ID
        /// </summary>
        /// <param name="startId">起始搜索ID</param>
        /// <param name="size">文件大小</param>
        /// <returns>分配的ID，失败返回-1</returns>
        public int AllocId(int startId, int size)
        {
            // The size is in bytes and rounds up to whole 262144-byte IDs; for example, 600000
            // bytes needs 3 IDs. A size of 0 gives 0 IDs, so the first ID at or after startId is
            // returned and nothing is marked.
            int idCount = (size + 262144 - 1) / 262144;
            int id = -1;

            // Any negative start falls back to one past the background ICL ID.
            if (startId < 0)
                startId = _config.BackgroundIclId + 1; // 默认从BackIcl.icl之后开始

            // First fit: the lowest start whose next idCount IDs are all free wins. For example,
            // with 40-41 taken, a search from 40 for 2 IDs rejects 40 and 41 and returns 42 if 42
            // and 43 are free.
            for (int i = startId; i < FileIds.Length; i++)
            {
                // 检查当前ID开始的连续idCount个ID是否都可用
                bool isAvailable = true;
                for (int j = 0; j < idCount; j++)
                {
                    // A run that would pass the end of the array counts as unavailable, so no
                    // allocation reaches beyond the array.
                    if (i + j >= FileIds.Length || FileIds[i + j] > 0)
                    {
                        isAvailable = false;
                        break;
                    }
                }

                // 如果找到可用ID段，标记并返回起始ID
                if (isAvailable)
                {
                    id = i;
                    // Marking here reserves the run at once, so the next AllocId call cannot
                    // return it, even before AddIdRange records a name for it.
                    for (int j = 0; j < idCount; j++)
                    {
                        if (i + j < FileIds.Length)
                            FileIds[i + j] = 1;
                    }
                    break;
                }
            }

            // Returns -1 when no run fits anywhere between startId and the end of the array.
            return id;
        }

        /// <summary>
        /// 获取分配的ID
        /// </summary>
        /// <param name="type">ID类型</param>
        /// <param name="id">原始ID</param>
        /// <param name="filePath">文件路径</param>
        public int GetAllocatedId(FileIdType type, int id, string filePath)
        {
            // The type alone picks the branch; id is not used for IconFile or FilePath, and
            // filePath is used only for FilePath.
            switch (type)
            {
                case FileIdType.Font:
                    // 字体文件ID分配：需要查找连续空闲的ID
                    return GetFontAllocatedId(id);

                case FileIdType.UICKeyboard:
                    // UIC键盘文件ID分配：UIC文件占用八个ID，需要查找连续的八个ID
                    return GetUICKeyboardAllocatedId(id);

                case FileIdType.UICFont:
                    // UIC字体文件ID分配：与UIC键盘文件相同处理 
                    return GetUICFontAllocatedId(id);

                case FileIdType.IconFile:
                    // 点分配Id，然后需要另外进行文件重命名
                    return GetIconIclAllocatedId();

                case FileIdType.FilePath:
                    return GetPathAllocatedId(filePath);

                default:
                    // Unknown types return -1, the same value callers see when an allocation
                    // fails.
                    return -1;
            }
        }

        private int GetIconIclAllocatedId()
        {
            // Returns the configured ID until SetIconIclFile replaces it with a searched one;
            // nothing is allocated or marked here.
            return IconIclId;
        }

        /// <summary>
        /// 获取字体文件分配的ID。
        /// </summary>
        private int GetFontAllocatedId(int id)
        {
            // Font 0 is not given a searched slot. It is recorded at slot 0 and copied under its
            // own name into FENTAVIO_SET.
            if (id == 0) // 0字体，fta需求，0字体文件必须放到合适的位置
            {
                // Font 0 must have been registered through AddFontOriginalId; there is no search,
                // because its slot is ID 0 itself.
                if (!FontIdMap.ContainsKey(id))
                {
                    Logger.Error($"Font id not exists. id: {id}");
                    return -1;
                }

                FileIdAllocateInfo info = FontIdMap[id];
                // 如果这个字体已经被分配，直接返回
                if (info.AllocatedId >= 0)
                    return 0; // 已经分配过， 直接返回

                // 直接拷贝到 FENTAVIO_SET 文件夹
                try
                {
                    // The destination folder is created if missing, and the copy keeps the source
                    // file name and overwrites any existing copy.
                    var path = Path.Combine(GlobalParameters.GetParam(GlobalParamType.excuteFileDir), @"FENTAVIO_SET\");
                    Directory.CreateDirectory(path);
                    string destinationFile = Path.Combine(path, Path.GetFileName(info.FilePath));
                    File.Copy(info.FilePath, destinationFile, true);
                    // AllocatedId is set only after the copy succeeds, so a failed copy leaves
                    // font 0 unallocated and the next request tries again.
                    info.AllocatedId = 0;
                    info.NewPath = destinationFile;

                    int idCount = (info.FileSize + 262144 - 1) / 262144;
                    // Records IDs 0 to idCount-1 and marks them taken in FileIds.
                    AddIdRange(info.AllocatedId, idCount, Path.GetFileName(destinationFile), "Font", false, id);

                    Logger.Info($"Copied 0-font: {Path.GetFileName(info.FilePath)}");
                }
                catch (Exception exception)
                {
                    Logger.Error($"Copy 0-font failed: {exception.Message}");
                    return -1;
                }

                return 0;
            }
            else
            {
                if (!FontIdMap.ContainsKey(id))
                {
                    Logger.Error($"Font id not exists. id: {id}");
                    return -1;
                }

                FileIdAllocateInfo info = FontIdMap[id];
                // 如果这个字体已经被分配，直接返回
                if (info.AllocatedId >= 0)
                    return info.AllocatedId;

                // 分配文件 ID， // 16-39, 4ba到4bb地址中写入的触控文件、通讯协议显示变量和初始值文件的文件ID+图层锁storage，
                // 40+ ICL文件，增加图层锁storage，ICL文件会将BackIcl和DESIGN占用，
                // 32+ 页面字库，
                // 12+ 图标文件，增加图层锁storage，图标文件小于96kB时会将DESIGN占用，大于96kB会将DESIGN和BackIcl占用
                // 9+ OTT文件，使用“DGUS_COMBO.exe“写OTT文件的时候会将DESIGN和BackIcl占用，按A5正常处理
                int id_ = AllocId(_config.BackgroundIclId + 2, info.FileSize); // 字体文件ID分配
                // The font search starts two past the background ICL ID; on failure nothing is
                // marked and -1 is returned, so a later request searches again.
                if (id_ < 0)
                {
                    Logger.Error($"Alloc font id fail. original id: {id}");
                    return -1;
                }

                Logger.Info($"Alloc font id success. {id} ==> {id_}");
                // AllocatedId is stored before copying, so the ID stays assigned and is returned
                // even if the copy below fails with FileNotFoundException.
                info.AllocatedId = id_;
                // 执行文件拷贝到 FENTAVIO_SET 文件夹
                try
                {
                    // The leading digits of the source name are replaced by the new ID, e.g.
                    // 12_MyFont.DZK allocated 45 becomes 45_MyFont.DZK; a name with no leading
                    // digits is kept unchanged.
                    FileInfo file = new FileInfo(info.FilePath);
                    // 正则表达式替换
                    string newFileName = Regex.Replace(Path.GetFileName(info.FilePath), @"^\d+", $"{info.AllocatedId}");
                    // The folder path is built by string concatenation and, unlike the font-0
                    // branch, the folder is not created here.
                    string destinationFile = Path.Combine(GlobalParameters.GetParam(GlobalParamType.excuteFileDir) + @"\FENTAVIO_SET\", newFileName);
                    info.NewPath = destinationFile;
                    // Overwrites any file of the same name; only FileNotFoundException is caught,
                    // so other copy errors reach the caller.
                    file.CopyTo(destinationFile, true);

                    int idCount = (info.FileSize + 262144 - 1) / 262144;
                    AddIdRange(id_, idCount, newFileName, "Font", false, id);

                    Logger.Info($"Copy font success. {Path.GetFileName(info.FilePath)} ==> {newFileName}");
                }
                catch (FileNotFoundException exception)
                {
                    Logger.Error($"Copy font fail. {exception.Message}");
                }

                return info.AllocatedId;
            }
        }

        /// <summary>
        /// 获取UIC键盘文件分配的ID
        /// </summary>
        private int GetUICKeyboardAllocatedId(int id)
        {
            if (!UICKeyboardIdMap.ContainsKey(id))
            {
                Logger.Error($"UIC keyboard id not exists. id: {id}");
                return -1;
            }

            // The stored AllocatedId is the slot index, but callers get that index times eight;
            // for example, slot 17 is returned as 136, both now and on every cached lookup.
            FileIdAllocateInfo info = UICKeyboardIdMap[id];
            // 如果这个文件已经被分配，直接返回
            if (info.AllocatedId >= 0)
                return info.AllocatedId * 8; // FTA工具写入UIC文件地址的时候，是左移三位，所以这里需要返回真正的ID

            // UIC文件占用八个ID，需要从8的整数倍的地址开始
            int id_ = AllocId(16, info.FileSize);
            // The search starts at ID 16, whatever the background ICL ID is; on failure nothing is
            // recorded and -1 is returned.
            if (id_ < 0)
            {
                Logger.Error($"Alloc UIC keyboard id fail. original id: {id}");
                return -1;
            }

            Logger.Info($"Alloc UIC keyboard id success. {id} ==> {id_ * 8}");
            info.AllocatedId = id_;
            try
            {
                FileInfo file = new FileInfo(info.FilePath);
                // The file is renamed in place, not copied, using the multiplied value, so slot 17
                // gives 136_Keyboard.UIC, while the range below records slot 17 itself.
                string newFileName = $"{info.AllocatedId * 8}_Keyboard.UIC";
                string destinationFile = Path.Combine(file.DirectoryName, newFileName);
                Utility.RenameFile(info.FilePath, destinationFile);
                info.NewPath = destinationFile;

                int idCount = (info.FileSize + 262144 - 1) / 262144;
                AddIdRange(id_, idCount, newFileName, "UICKeyboard", false, id);

                Logger.Info($"Rename success. {Path.GetFileName(info.FilePath)} ==> {newFileName}");
            }
            catch (FileNotFoundException exception)
            {
                Logger.Error($"Rename file fail. {exception.Message}");
            }

            return info.AllocatedId * 8;
        }

        /// <summary>
        /// 获取UIC图标字体文件分配的ID
        /// </summary>
        private int GetUICFontAllocatedId(int id)
        {
            if (!UICFontIdMap.ContainsKey(id))
            {
                Logger.Error($"UIC font id not exists. id: {id}");
                return -1;
            }

            // Same scheme as the keyboard files: the slot index is stored, and that index times
            // eight is returned and used in the name ending _IconFont.UIC.
            FileIdAllocateInfo info = UICFontIdMap[id];
            // 如果这个字体已经被分配，直接返回
            if (info.AllocatedId >= 0)
                return info.AllocatedId * 8;

            // UIC文件占用八个ID，需要从8的整数倍的地址开始
            int id_ = AllocId(16, info.FileSize);
            if (id_ < 0)
            {
                Logger.Error($"Alloc UIC font id fail. original id: {id}");
                return -1;
            }
            Logger.Info($"Alloc UIC font id success. {id} ==> {id_ * 8}");
            info.AllocatedId = id_;

            try
            {
                FileInfo file = new FileInfo(info.FilePath);
                string newFileName = $"{info.AllocatedId * 8}_IconFont.UIC";
                string destinationFile = Path.Combine(file.DirectoryName, newFileName);
                Utility.RenameFile(info.FilePath, destinationFile);
                info.NewPath = destinationFile;

                int idCount = (info.FileSize + 262144 - 1) / 262144;
                AddIdRange(id_, idCount, newFileName, "UICFont", false, id);

                Logger.Info($"Rename success. {Path.GetFileName(info.FilePath)} ==> {newFileName}");
            }
            catch (FileNotFoundException exception)
            {
                Logger.Error($"Rename file fail. {exception.Message}");
            }

            return info.AllocatedId * 8;
        }

        private int GetPathAllocatedId(string filePath)
        {
            // 检查是否已经分配过
            if (FilePathIdMap.ContainsKey(filePath))
            {
                // Entries are keyed by the exact path string, so the same file written as a
                // different path string gets a second ID.
                return FilePathIdMap[filePath].AllocatedId;
            }

            // 获取文件大小
            int fileSize = 1;
            try
            {
                FileInfo file = new FileInfo(filePath);
                fileSize = (int)file.Length;
            }
            catch (FileNotFoundException exception)
            {
                Logger.Error($"GetPathAllocatedId: File not found. {exception.Message}");
                // A missing file returns -1 without storing an entry, so a later call tries again.
                return -1;
            }

            // 分配文件 ID， XXB，第二个ICL，PIC文件，不需要考虑系统文件
            int id_ = AllocId(_config.BackgroundIclId + 1, fileSize);
            // The search starts one past the background ICL ID, like the icon ICL's dynamic
            // search.
            if (id_ < 0)
            {
                Logger.Error($"Alloc file id fail. path: {filePath}");
                return -1;
            }

            Logger.Info($"Alloc file id success. {filePath} ==> {id_}");
            // These entries are keyed by path, and the original ID passed is 0.
            FileIdAllocateInfo info = new FileIdAllocateInfo(FileIdType.FilePath, 0, filePath)
            {
                AllocatedId = id_
            };

            // 执行文件拷贝到 FENTAVIO_SET 文件夹
            try
            {
                FileInfo file = new FileInfo(info.FilePath);
                // The copy drops the original base name and keeps only the allocated ID plus the
                // extension, e.g. logo.bin at ID 45 becomes 45.bin.
                string newFileName = Path.GetFileName(info.FilePath);
                // 使用分配的ID加原扩展名作为文件名
                newFileName = $"{info.AllocatedId}{Path.GetExtension(info.FilePath)}";
                string destinationFile = Path.Combine(GlobalParameters.GetParam(GlobalParamType.excuteFileDir) + @"\FENTAVIO_SET\", newFileName);
                info.NewPath = destinationFile;
                file.CopyTo(destinationFile, true);

                int idCount = (fileSize + 262144 - 1) / 262144;
                AddIdRange(id_, idCount, newFileName, "FilePath");

                Logger.Info($"Copy font success. {Path.GetFileName(info.FilePath)} ==> {newFileName}");
            }
            catch (FileNotFoundException exception)
            {
                Logger.Error($"Copy font fail. {exception.Message}");
            }

            // The entry is stored even if the copy failed, so later calls return this ID without
            // retrying the copy.
            FilePathIdMap[filePath] = info;

            return info.AllocatedId;
        }

        /// <summary>
        /// 重命名无引用的文件
        /// </summary>
        public void RenameUnusedFile()
        {
            // 未分配的文件，设计成不拷贝到FENTAVIO_SET文件夹。
            // 只在原始目录重命名

            foreach (var pair in UICKeyboardIdMap)
            {
                // Only the two UIC maps are walked, not fonts or path entries. Entries never
                // requested through GetAllocatedId keep a negative AllocatedId and get an Unused_
                // prefix, e.g. a.UIC becomes Unused_a.UIC, so calling this before allocation
                // renames every registered UIC file.
                FileIdAllocateInfo file = pair.Value;
                if (file.AllocatedId < 0)
                {
                    try
                    {
                        FileInfo fileInfo = new FileInfo(file.FilePath);
                        string newFileName = "Unused_" + Path.GetFileName(file.FilePath);
                        string destinationFile = Path.Combine(fileInfo.DirectoryName, newFileName);
                        // FilePath in the map is not updated, so the entry still holds the old
                        // name after the rename.
                        Utility.RenameFile(file.FilePath, destinationFile);
                        Logger.Info($"Rename success. {Path.GetFileName(file.FilePath)} ==> {newFileName}");

                        // 不执行文件拷贝到 FENTAVIO_SET 文件夹
                    }
                    catch (FileNotFoundException exception)
                    {
                        Logger.Error($"Rename file fail. {exception.Message}");
                    }
                }
            }

            // Same handling for the icon-font UIC files.
            foreach (var pair in UICFontIdMap)
            {
                FileIdAllocateInfo file = pair.Value;
                if (file.AllocatedId < 0)
                {
                    try
                    {
                        FileInfo fileInfo = new FileInfo(file.FilePath);
                        string newFileName = "Unused_" + Path.GetFileName(file.FilePath);
                        string destinationFile = Path.Combine(fileInfo.DirectoryName, newFileName);
                        Utility.RenameFile(file.FilePath, destinationFile);
                        Logger.Info($"Rename success. {Path.GetFileName(file.FilePath)} ==> {newFileName}");

                        // 不执行文件拷贝到 FENTAVIO_SET 文件夹
                    }
                    catch (FileNotFoundException exception)
                    {
                        Logger.Error($"Rename file fail. {exception.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// 打印所有分配的ID
        /// </summary>
        public void PrintIdAllocateInfo()
        {
            Logger.Info("************** ID information ****************");

            // 检查ID冲突
            PrintIdConflicts();

            // System and ICL names are rebuilt from the config and the current IDs, not read from
            // the recorded ranges.
            Logger.Info("===== Details of File ID Allocation =====");
            Logger.Info($"{_config.TouchConfigBinId}_TouchFile.bin");
            Logger.Info($"{_config.DisplayVariableBinId}_ShowFile.bin");
            Logger.Info($"{_config.VariableInitBinId}_ConfigFile.bin");
            if (_config.MergeIclFiles)
                Logger.Info($"{_config.BackgroundIclId}_{_config.MergedIclFileName}.icl");
            else
            {
                Logger.Info($"{_config.BackgroundIclId}_{_config.BackgroundIclFileName}.icl");
                Logger.Info($"{IconIclId}_{_config.IconIclFileName}.icl");
            }

            if (_config.UseIndependentAnimationIcl)
                Logger.Info($"{_animationIclId}_{_config.AnimationIclFileName}.icl");

            foreach (var pair in UICKeyboardIdMap)
            {
                FileIdAllocateInfo file = pair.Value;
                if (file.AllocatedId >= 0)
                {
                    // OriginalId modulo 1000, padded to three digits, e.g. 1023 prints as
                    // Keyboard023 and 5 as Keyboard005.
                    Logger.Info($"{Path.GetFileName(file.NewPath)} <== Keyboard{(file.OriginalId % 1000).ToString("D3")}");
                }
            }

            foreach (var pair in UICFontIdMap)
            {
                FileIdAllocateInfo file = pair.Value;
                if (file.AllocatedId >= 0)
                {
                    Logger.Info($"{Path.GetFileName(file.NewPath)} <== IconFont{(file.OriginalId % 1000).ToString("D3")}");
                }
            }

            // Font and path entries print the new name beside the source name; unallocated entries
            // are skipped.
            foreach (var pair in FontIdMap)
            {
                FileIdAllocateInfo file = pair.Value;
                if (file.AllocatedId >= 0)
                {
                    Logger.Info($"{Path.GetFileName(file.NewPath)} <== {Path.GetFileName(file.FilePath)}");
                }
            }

            foreach (var pair in FilePathIdMap)
            {
                FileIdAllocateInfo file = pair.Value;
                if (file.AllocatedId >= 0)
                {
                    Logger.Info($"{Path.GetFileName(file.NewPath)} <== {Path.GetFileName(file.FilePath)}");
                }
            }
            Logger.Info("************** ID information end ************");
        }

        /// <summary>
        /// 获取最大已占用的ID
        /// </summary>
        /// <returns>最大已占用ID，如果没有占用则返回-1</returns>
        public int GetMaxUsedId()
        {
            if (_fileIdRanges.Count == 0)
                return -1;

            // Reads only the recorded ranges, so IDs marked by MarkIdRangeOccupied or by a bare
            // AllocId call are not counted, while ranges past the array end are.
            return _fileIdRanges.Max(r => r.EndId);
        }

        /// <summary>
        /// 打印ID冲突检查
        /// </summary>
        private void PrintIdConflicts()
        {
            // 按起始ID排序
            var sortedRanges = _fileIdRanges.OrderBy(r => r.StartId).ToList();

            // 检查冲突
            for (int i = 0; i < sortedRanges.Count; i++)
            {
                // After sorting, each later range starts at or after range1's start, so once one
                // starts past range1's end, none after it can overlap; e.g. [40-42] checks [41-41]
                // and [42-45], then stops at [43-44].
                for (int j = i + 1; j < sortedRanges.Count; j++)
                {
                    var range1 = sortedRanges[i];
                    var range2 = sortedRanges[j];

                    // 如果range2的起始ID超过了range1的结束ID，说明不可能再有冲突了
                    if (range2.StartId > range1.EndId)
                        break;

                    // 检查范围是否重叠
                    if (range1.Overlaps(range2))
                    {
                        // The shared part runs from the later start to the earlier end, e.g.
                        // [40-42] and [41-45] overlap on 41-42.
                        int overlapStart = Math.Max(range1.StartId, range2.StartId);
                        int overlapEnd = Math.Min(range1.EndId, range2.EndId);

                        // The \x1b[31m and \x1b[0m sequences are ANSI codes that switch red text
                        // on and off in terminals that honour them.
                        Logger.Error($"\x1b[31mFile ID conflict\x1b[0m");
                        Logger.Error($"\x1b[31mFile 1: {range1.FileName} ({range1.FileType}) occupied range: [{range1.StartId}-{range1.EndId}]\x1b[0m");
                        Logger.Error($"\x1b[31mFile 2: {range2.FileName} ({range2.FileType}) occupied range: [{range2.StartId}-{range2.EndId}]\x1b[0m");
                        Logger.Error($"\x1b[31mOverlap range: {overlapStart}-{overlapEnd}\x1b[0m");
                        Logger.Error($"\x1b[31m------------------------------------\x1b[0m");
                    }
                }
            }
        }
    }
}
