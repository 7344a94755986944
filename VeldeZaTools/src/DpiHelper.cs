/*
 * Wraps Win32 DPI calls and WPF values to find the display scale and to convert points and
 * rectangles between physical and logical pixels. Conversions divide or multiply by a scale
 * factor, where 96 DPI equals 1.0.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace VeldeZa.Tools
{
    /// <summary>
    /// DPI真实数值获取和处理工具类
    /// </summary>
    public static partial class DpiHelper
    {
        // 常量定义
        private const int MONITOR_DEFAULTTONEAREST = 2;
        /// <summary>
        /// This is the Win32 pseudo-handle value for per-monitor-v2 awareness and is passed as an
        /// IntPtr.
        /// </summary>
        private const int DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = -4;

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        [DllImport("shcore.dll")]
        private static extern int GetDpiForMonitor(IntPtr hMonitor, MonitorDpiType dpiType, out uint dpiX, out uint dpiY);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr dpiFlag);

        [DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

        /// <summary>
        /// 设置进程DPI感知
        /// </summary>
        public static void SetProcessDpiAwareness()
        {
            // If the call throws, for example because the entry point is missing on an older
            // Windows version, the process keeps its default DPI awareness. The boolean result is
            // not inspected.
            try
            {
                SetProcessDpiAwarenessContext(new IntPtr(DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2));
            }
            catch (Exception)
            {
                // 如果设置失败，继续使用默认设置
            }
        }

        /// <summary>
        /// 获取系统DPI值
        /// </summary>
        /// <returns>系统DPI值</returns>
        public static double GetSystemDpi()
        {
            // Reads the non-public static DpiX property of SystemParameters by reflection and
            // falls back to 96 when that property is not found.
            var dpiXProperty = typeof(SystemParameters).GetProperty("DpiX", 
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            
            if (dpiXProperty != null)
            {
                return (int)dpiXProperty.GetValue(null, null);
            }
            
            return 96.0;
        }

        /// <summary>
        /// 获取DPI缩放比例
        /// </summary>
        /// <param name="window">窗口实例</param>
        /// <returns>缩放比例</returns>
        public static double GetDpiScaleFactor(Window window)
        {
            // A monitor at 144 DPI gives a factor of 1.5.
            return GetMonitorDpi(window) / 96.0;
        }

        /// <summary>
        /// 将物理像素转换为逻辑像素
        /// </summary>
        /// <param name="physical">物理坐标</param>
        /// <param name="dpiScale">DPI缩放比例</param>
        /// <returns>逻辑坐标</returns>
        public static Point PhysicalToLogical(Point physical, double dpiScale)
        {
            // With scale 1.5, physical (300, 150) becomes logical (200, 100).
            return new Point(physical.X / dpiScale, physical.Y / dpiScale);
        }

        /// <summary>
        /// 将逻辑像素转换为物理像素
        /// </summary>
        /// <param name="logical">逻辑坐标</param>
        /// <param name="dpiScale">DPI缩放比例</param>
        /// <returns>物理坐标</returns>
        public static Point LogicalToPhysical(Point logical, double dpiScale)
        {
            // With scale 1.5, logical (200, 100) becomes physical (300, 150).
            return new Point(logical.X * dpiScale, logical.Y * dpiScale);
        }

        /// <summary>
        /// 将物理像素矩形转换为逻辑像素矩形
        /// </summary>
        /// <param name="physical">物理矩形</param>
        /// <param name="dpiScale">DPI缩放比例</param>
        /// <returns>逻辑矩形</returns>
        public static Rect PhysicalToLogical(Rect physical, double dpiScale)
        {
            // Position and size are divided by the same factor, so a 300 x 150 physical rectangle
            // at scale 1.5 becomes 200 x 100.
            return new Rect(
                physical.X / dpiScale,
                physical.Y / dpiScale,
                physical.Width / dpiScale,
                physical.Height / dpiScale);
        }

        /// <summary>
        /// DPI类型枚举
        /// </summary>
        enum MonitorDpiType
        {
            /// <summary>
            /// These values select which DPI GetDpiForMonitor reports: effective (scaled), angular
            /// or raw.
            /// </summary>
            MDT_EFFECTIVE_DPI = 0,
            MDT_ANGULAR_DPI = 1,
            MDT_RAW_DPI = 2
        }

        /// <summary>
        /// 矩形结构
        /// </summary>
        struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        /// <summary>
        /// 显示器信息结构
        /// </summary>
        struct MONITORINFO
        {
            /// <summary>
            /// Win32 requires cbSize to hold the size of this struct before it is passed to
            /// GetMonitorInfo.
            /// </summary>
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }
    }
}
