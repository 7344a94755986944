using System.Collections.Generic;

namespace DGUSUtility.Common
{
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
    }

    /// <summary>
    /// Process-wide store of settings keyed by the integer value of GlobalParamType. Values are
    /// kept as strings, so typed access goes through parse and format helpers.
    /// </summary>
    public class GlobalParameters
    {
        private Dictionary<int, string> ParamMap = new Dictionary<int, string>();

        public GlobalParameters()
        {

        }

        private static GlobalParameters Instance = null;

        private static readonly object locker = new object();

        /// <summary>
        /// Returns defaultVal when the setting is unset, empty or not a valid int. For example, a
        /// stored "abc" gives defaultVal and a stored "800" gives 800.
        /// </summary>
        public static int GetIntParam(GlobalParamType type, int defaultVal)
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

        public static void SetIntParam(GlobalParamType type, int val)
        {
            GlobalParameters inst = GetInstance();
            inst.Set(type, val.ToString());
        }

        /// <summary>
        /// An empty string counts as unset here, so storing "" cannot override defaultVal.
        /// </summary>
        public static string GetParam(GlobalParamType type, string defaultVal)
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
        /// Creation happens under the lock so that concurrent first calls share one instance.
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

        /// <summary>
        /// The map is locked because settings may be read and written from more than one thread.
        /// </summary>
        private void Set(GlobalParamType type, string val)
        {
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
