/*
 * Keeps the canvas text and grid drawing options in static ushort fields and persists them to an
 * INI file beside the executable, under the CanvasSettings section. Each property setter that
 * receives a new value rewrites the file through Save and then raises SettingsChanged. Load fills
 * the fields from the file, key by key, and changes them directly, so it neither writes per field
 * nor raises the event. When the file is missing, Load writes the current values. When reading
 * fails, it resets the fields to defaults and writes them.
 */
using System;
using System.IO;
using DGUSUtility.Common;
using IniParser;
using IniParser.Model;

namespace GalroBex.Widgets
{
    /// <summary>
    /// 全局Canvas绘制设置类
    /// 统一管理文本绘制和网格绘制的开关状态
    /// </summary>
    public static class CanvasDrawingSettings
    {
        #region 私有字段

        /// <summary>
        /// Computed once, when the class is first used, so the file always sits in the executable's
        /// directory.
        /// </summary>
        private static readonly string IniFilePath = Path.Combine(Utility.GetExeDirPath(), "CanvasRenderSettings.ini");
        
        // 默认值
        private static ushort _drawText = 1;        // 默认显示文本
        /// <summary>
        /// The initial values below are repeated in SetDefaults, and the two places must stay in
        /// step.
        /// </summary>
        private static ushort _drawGrid = 0;        // 默认不显示网格
        private static ushort _gridDensity = 20;    // 默认网格密度
        private static ushort _gridOffsetX = 0;     // 默认网格X轴偏移
        private static ushort _gridOffsetY = 0;     // 默认网格Y轴偏移
        private static ushort _gridColor = 33808;   // 默认网格颜色（灰色）

        #endregion

        #region 公共属性

        /// <summary>
        /// 是否绘制文本
        /// </summary>
        public static ushort DrawText
        {
            get => _drawText;
            set
            {
                // Assigning the value already held does nothing, so no file write and no event
                // occur.
                if (_drawText != value)
                {
                    _drawText = value;
                    // The field is updated before this call, so Save writes the new value and
                    // handlers read it.
                    OnSettingsChanged();
                }
            }
        }

        /// <summary>
        /// 是否绘制网格
        /// </summary>
        public static ushort DrawGrid
        {
            get => _drawGrid;
            set
            {
                if (_drawGrid != value)
                {
                    _drawGrid = value;
                    OnSettingsChanged();
                }
            }
        }

        /// <summary>
        /// 网格密度
        /// </summary>
        public static ushort GridDensity
        {
            get => _gridDensity;
            set
            {
                // Zero is ignored without notice: setting 0 leaves the density at its current
                // value, for example 20.
                if (_gridDensity != value && value > 0)
                {
                    _gridDensity = value;
                    OnSettingsChanged();
                }
            }
        }

        /// <summary>
        /// 网格X轴偏移
        /// </summary>
        public static ushort GridOffsetX
        {
            get => _gridOffsetX;
            set
            {
                if (_gridOffsetX != value)
                {
                    _gridOffsetX = value;
                    OnSettingsChanged();
                }
            }
        }

        /// <summary>
        /// 网格Y轴偏移
        /// </summary>
        public static ushort GridOffsetY
        {
            get => _gridOffsetY;
            set
            {
                if (_gridOffsetY != value)
                {
                    _gridOffsetY = value;
                    OnSettingsChanged();
                }
            }
        }

        /// <summary>
        /// 网格颜色
        /// </summary>
        public static ushort GridColor
        {
            get => _gridColor;
            set
            {
                if (_gridColor != value)
                {
                    _gridColor = value;
                    OnSettingsChanged();
                }
            }
        }

        #endregion

        #region 事件

        /// <summary>
        /// 设置变更事件
        /// </summary>
        public static event Action SettingsChanged;

        #endregion

        #region 方法

        /// <summary>
        /// 触发设置变更事件并保存
        /// </summary>
        private static void OnSettingsChanged()
        {
            // The file is written before handlers run. Save swallows its own errors, so the event
            // still fires when the write fails.
            Save();
            SettingsChanged?.Invoke();
        }

        /// <summary>
        /// 加载设置
        /// </summary>
        public static void Load()
        {
            if (!File.Exists(IniFilePath))
            {
                // 如果配置文件不存在，创建默认配置
                Save();
                // On a first run this writes the field initial values and returns without parsing.
                return;
            }

            try
            {
                var iniData = new FileIniDataParser().ReadFile(IniFilePath);
                // If the section is absent, every field keeps its current value.
                var section = iniData["CanvasSettings"];

                if (section != null)
                {
                    // A missing key, or text that is not a whole number from 0 to 65535 such as
                    // "-1" or "70000", fails to parse and leaves that field unchanged. The other
                    // keys are still read.
                    if (ushort.TryParse(section["DrawText"], out ushort drawText))
                    {
                        _drawText = drawText;
                    }
                    if (ushort.TryParse(section["DrawGrid"], out ushort drawGrid))
                    {
                        _drawGrid = drawGrid;
                    }
                    if (ushort.TryParse(section["GridDensity"], out ushort gridDensity))
                    {
                        _gridDensity = gridDensity;
                    }
                    if (ushort.TryParse(section["GridOffsetX"], out ushort gridOffsetX))
                    {
                        _gridOffsetX = gridOffsetX;
                    }
                    if (ushort.TryParse(section["GridOffsetY"], out ushort gridOffsetY))
                    {
                        _gridOffsetY = gridOffsetY;
                    }
            if (ushort.TryParse(section["GridColor"], out ushort gridColor))
            {
                _gridColor = gridColor;
            }
                }
            }
            catch (Exception)
            {
                // 读取失败时使用默认值
                SetDefaults();
                // This rewrites all six keys with defaults, and no SettingsChanged event is raised
                // on this path.
                Save();
            }
        }

        /// <summary>
        /// 保存设置
        /// </summary>
        public static void Save()
        {
            try
            {
                var parser = new FileIniDataParser();
                IniData iniData;

                // The existing file is read first so that its other sections and keys survive.
                // Only the six keys below are replaced.
                if (File.Exists(IniFilePath))
                {
                    iniData = parser.ReadFile(IniFilePath);
                }
                else
                {
                    iniData = new IniData();
                }

                // 更新设置节
                iniData["CanvasSettings"]["DrawText"] = _drawText.ToString();
                iniData["CanvasSettings"]["DrawGrid"] = _drawGrid.ToString();
                iniData["CanvasSettings"]["GridDensity"] = _gridDensity.ToString();
                iniData["CanvasSettings"]["GridOffsetX"] = _gridOffsetX.ToString();
                iniData["CanvasSettings"]["GridOffsetY"] = _gridOffsetY.ToString();
                iniData["CanvasSettings"]["GridColor"] = _gridColor.ToString();

                // Values are stored as decimal text, the same form Load parses back with
                // ushort.TryParse.
                parser.WriteFile(IniFilePath, iniData);
            }
            catch (Exception)
            {
                // 保存失败时忽略异常
            }
        }

        /// <summary>
        /// 设置默认值
        /// </summary>
        private static void SetDefaults()
        {
            // These match the field initializers, so a failed Load leaves the same state as a
            // fresh start.
            _drawText = 1;
            _drawGrid = 0;
            _gridDensity = 20;
            _gridOffsetX = 0;
            _gridOffsetY = 0;
            _gridColor = 33808;
        }

        #endregion

        #region 辅助方法

        /// <summary>
        /// 判断是否应该绘制文本
        /// </summary>
        public static bool IsDrawText => _drawText != 0;

        /// <summary>
        /// 判断是否应该绘制网格
        /// </summary>
        public static bool IsDrawGrid => _drawGrid != 0;

        #endregion
    }
}
