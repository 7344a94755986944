/*
 * Holds the record kept for each ID run the allocator hands out or reserves, with inclusive start
 * and end IDs, and the list that gathers those records so conflict checks and the highest-used-ID
 * query can work from them.
 */
using System.Collections.Generic;

namespace VeldeZa.Tools
{
    /// <summary>
    /// 文件ID分配器类
    /// </summary>
    public partial class FileIdAllocator
    {
        /// <summary>
        /// 文件ID段记录
        /// </summary>
        private class FileIdRange
        {
            public int StartId { get; set; }           // 起始ID
            public int EndId { get; set; }             // 结束ID（含）
            public string FileName { get; set; }       // 文件名
            public string FileType { get; set; }       // 文件类型
            public bool IsSystemFile { get; set; }     // 是否为系统文件（永久占用）
            public int OriginalId { get; set; } = -1;  // 原始ID（用于字体映射）

            /// <summary>
            /// 检查是否与另一个ID段范围有重叠
            /// </summary>
            public bool Overlaps(FileIdRange other)
            {
                // Both ends are inclusive, so runs 3-5 and 5-7 overlap at ID 5, while runs 3-5 and
                // 6-7 do not.
                return StartId <= other.EndId && EndId >= other.StartId;
            }

            public override string ToString()
            {
                return $"{StartId}-{EndId} : {FileName} ({FileType})";
            }
        }

        // 存储文件ID段记录的列表
        private readonly List<FileIdRange> _fileIdRanges = new List<FileIdRange>();
    }
}
