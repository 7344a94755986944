/*
 * Holds a font's ID and file path plus the widgets using it; RefCount counts that list, or is 0
 * when it is null.
 */
using System.Collections.Generic;

namespace DGUSCore.Core
{
    /// <summary>
    /// 描述FontNode的运行时状态与引用信息
    /// </summary>
    public class DWidgetFontInfo
    {
        public int ID { get; set; }
        public string FilePath { get; set; }
        public int RefCount => UsedByWidgets?.Count ?? 0;
        public List<DWidgetAddrInfo> UsedByWidgets { get; set; } = new List<DWidgetAddrInfo>();
    }
}
