/*
 * Keeps a process-wide table of setting values as strings, keyed by the integer value of a
 * GlobalParamType. The public static Get and Set methods first fetch a single lazily created
 * instance, then read or write its dictionary under a lock. Aliases in the enum share a number
 * with their target, so a value written under one name is read back under any of its aliases. The
 * integer helpers format and parse those strings, and a missing, empty or unparsable value gives
 * the caller's default.
 */
using System.Collections.Generic;

namespace DGUSUtility.Common
{
    /// <summary>
    /// Members count up from RunMode = 1, so ICON_MAX_SIZE is 12. The alias members add no new
    /// keys, because only the cast integer is stored.
    /// </summary>
    public enum GlobalParamType
    {
        RunMode = 1,
        ProjectDir,
        Language,
        ScreenWidth,
        ScreenHeight,
        IconQuality,
        CpuType,
        Plc,
        SkipCompression,
        ChromaSubsampling,
        CurrentPageId,
        ICON_MAX_SIZE,

        // One setting under several names: each name below is the setting it is an alias of.
        // 1 in the mode flag means the project runs in the simulator, 0 that it is edited.
        ViewMode = RunMode,
        Mode = RunMode,
        WorkMode = RunMode,
        WorkModer = RunMode,
        AppMode = RunMode,
        ApplicationMode = RunMode,
        GlobalParamType_MODE = RunMode,
        DesignMode = RunMode,
        EditMode_Type = RunMode,
        IsPreviewing = RunMode,
        GP_PreviewMode = RunMode,
        PreviewInRealtime = RunMode,
        ScreenMode = RunMode,
        DISPLAY_MODE = RunMode,
        camera_mode = RunMode,
        IS_ADDRESS_VALUE_PREVIEW = RunMode,
        BELVATIX_MODE = RunMode,
        DataEncoding = RunMode,
        ShowTouchArea = RunMode,
        DPageSwitch = RunMode,

        ProjectPath = ProjectDir,
        Current_Project_Path = ProjectDir,
        WorkspacePath = ProjectDir,
        WORK_DIR = ProjectDir,
        WorkDisk = ProjectDir,
        excuteFileDir = ProjectDir,

        SelectedLanguageResourceKey = Language,

        Screen_Width = ScreenWidth,
        LCD_Width = ScreenWidth,
        RenderWidth = ScreenWidth,
        ScreenDefWidthParam = ScreenWidth,
        GlobalParamType_HORIZENTAL = ScreenWidth,
        SCREENSHOT_READY_H_RES = ScreenWidth,
        ExtResX = ScreenWidth,

        Screen_Height = ScreenHeight,
        LCD_Height = ScreenHeight,
        RenderHeight = ScreenHeight,
        ScreenDefHeightParam = ScreenHeight,
        GlobalParamType_VERTICAL = ScreenHeight,
        SCREENSHOT_READY_V_RES = ScreenHeight,
        ExtStartY = ScreenHeight,

        JpegQuality = IconQuality,
        JPEG_QUALITY = IconQuality,
        JpgQuality = IconQuality,
        GP_JpegQuality = IconQuality,
        PicQuality = IconQuality,
        PhotoCompressionQuality = IconQuality,
        ICON_JPEG_QUALITY = IconQuality,
        JpegDefaultQuality = IconQuality,
        jpg_save_pram = IconQuality,
        Image = IconQuality,
        DGUSIIPic = IconQuality,
        BELVATIX_ICL_RATIO = IconQuality,

        CPU_Type = CpuType,
        PlcEnabled = Plc,
        Skip_Compression = SkipCompression,
        ICON_JPEG_AUTO_COMPRESS = SkipCompression,
        Chroma_Subsampling = ChromaSubsampling,
        ICON_JPEG_SAMPLING = ChromaSubsampling,
    }

    public class GlobalParameters
    {
        /// <summary>
        /// Values of the mode flag (GlobalParamType.RunMode and its aliases).
        /// </summary>
        public enum ApplicationMode
        {
            Simulator = 1,
        }

        /// <summary>
        /// The key is the enum's integer value, so SetParam(ScreenMode, …) and GetParam(RunMode)
        /// reach the same entry.
        /// </summary>
        private Dictionary<int, string> ParamMap = new Dictionary<int, string>();

        public GlobalParameters()
        {

        }

        private static GlobalParameters Instance = null;

        private static readonly object locker = new object();

        /// <summary>
        /// For example, a stored "42" returns 42, while an unset key, "" or "abc" returns
        /// defaultVal. An unset key can't be told apart from one that holds defaultVal.
        /// </summary>
        public static int GetIntParam(GlobalParamType type, int defaultVal = 0)
        {
            GlobalParameters inst = GetInstance();

            string val = inst.Get(type);
            if (string.IsNullOrEmpty(val))
            {
                return defaultVal;
            }

            int result;
            if (!int.TryParse(val, out result))
            {
                return defaultVal;
            }

            return result;
        }

        /// <summary>
        /// The value is stored as its decimal text, so GetParam on the same key returns that
        /// string.
        /// </summary>
        public static void SetIntParam(GlobalParamType type, int val)
        {
            GlobalParameters inst = GetInstance();
            inst.Set(type, val.ToString());
        }

        /// <summary>
        /// An empty string that was stored reads back as defaultVal, the same as a key that was
        /// never set.
        /// </summary>
        public static string GetParam(GlobalParamType type, string defaultVal = null)
        {
            GlobalParameters inst = GetInstance();

            string val = inst.Get(type);
            if (string.IsNullOrEmpty(val))
            {
                return defaultVal;
            }

            return val;
        }

        public static void SetParam(GlobalParamType type, string val)
        {
            GlobalParameters inst = GetInstance();
            inst.Set(type, val);
        }

        /// <summary>
        /// The lock makes sure that concurrent first calls create only one instance. Every later
        /// call returns that same object.
        /// </summary>
        private static GlobalParameters GetInstance()
        {
            lock (locker)
            {
                if(Instance == null)
                {
                    Instance = new GlobalParameters();
                }
            }
            return Instance;
        }

        private void Set(GlobalParamType type, string val)
        {
            // Dictionary is not safe for concurrent writers, so Set and Get both lock the same map
            // instance.
            lock (ParamMap)
            {
                int key = (int)type;
                ParamMap[key] = val;
            }
        }

        private string Get(GlobalParamType type)
        {
            lock (ParamMap)
            {
                int key = (int)type;
                if (ParamMap.ContainsKey(key))
                {
                    return ParamMap[key];
                }
                else
                {
                    return null;
                }
            }
        }

    }
}
