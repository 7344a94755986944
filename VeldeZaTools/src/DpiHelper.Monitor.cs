using System;
using System.Windows;
using System.Windows.Interop;

namespace VeldeZa.Tools
{
    public static partial class DpiHelper
    {
        /// <summary>
        /// Effective DPI of the monitor nearest to the window, or 96 when it cannot be read (for
        /// example on systems whose shcore.dll lacks GetDpiForMonitor).
        /// </summary>
        public static double GetMonitorDpi(Window window)
        {
            try
            {
                IntPtr hwnd = new WindowInteropHelper(window).Handle;
                IntPtr monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
                // GetDpiForMonitor returns S_OK (0) on success.
                if (monitor != IntPtr.Zero
                    && GetDpiForMonitor(monitor, MonitorDpiType.MDT_EFFECTIVE_DPI, out uint dpiX, out uint dpiY) == 0)
                {
                    return dpiX;
                }
            }
            catch (Exception)
            {
                // A missing DLL or entry point falls through to the default.
            }

            return 96.0;
        }
    }
}
