/*
 * Holds the allocator's shared state and a few public helpers for the animation ICL and for
 * callers that place files at IDs they choose themselves. AllocateAnimationIclId searches, records
 * the range, then stores the ID through SetAnimationIclFile. IsIdRangeAvailable and
 * MarkIdRangeOccupied work on the FileIds array directly and record no ranges, and nothing
 * reserves IDs between those two calls.
 */
using DGUSUtility.Common;

namespace VeldeZa.Tools
{
    /// <summary>
    /// 文件ID分配器类
    /// </summary>
    public partial class FileIdAllocator
    {
        private string _animationIclActualPath;
        /// <summary>
        /// Stays -1 until SetAnimationIclFile runs; RenameIclFiles and PrintIdAllocateInfo use it
        /// in the file name.
        /// </summary>
        private int _animationIclId = -1; // 动画 ICL 的实际分配 ID
        private readonly SystemFileIdsConfig _config;
        private byte[] FileIds;
        private int IconIclId;
        private string _backgroundIclActualPath;
        private string _iconIclActualPath;

        public SystemFileIdsConfig Config => _config;

        /// <summary>
        /// 设置动画 ICL 文件
        /// </summary>
        public void SetAnimationIclFile(string filePath, int id)
        {
            // 动画 icl 没有固定id

            _animationIclId = id;
            // Only stores the ID and path; nothing is marked or recorded, so an ID passed in
            // directly is not reserved.
            _animationIclActualPath = filePath;
        }

        /// <summary>
        /// 获取动画 ICL
        /// </summary>
        public int GetAnimationIclId()
        {
            return _animationIclId;
        }

        /// <summary>
        /// 分配动画 ICL ID
        /// </summary>
        public int AllocateAnimationIclId(string filePath, int fileSize, int startId = 16)
        {
            // 动画图标ICL文件ID分配，从startId（默认16）开始查找
            int id = AllocId(startId, fileSize);
            if (id < 0)
            {
                Logger.Error($"Allocate animation ICL file id fail.");
                return -1;
            }

            // 计算文件所占用的ID数量
            int idCount = (fileSize + 262144 - 1) / 262144;
            string fileName = $"{id}_{_config.AnimationIclFileName}.icl";

            // 记录ID分段
            AddIdRange(id, idCount, fileName, "Animation ICL");

            SetAnimationIclFile(filePath, id);
            return id;
        }

        /// <summary>
        /// 添加文件ID段
        /// </summary>
        public void AddFileRange(int startId, int count, string fileName, string fileType)
        {
            AddIdRange(startId, count, fileName, fileType);
        }

        /// <summary>
        /// 检查是否可以在指定位置放置指定大小的文件
        /// </summary>
        public bool IsIdRangeAvailable(int startId, int idCount)
        {
            // 检查是否超出数组范围
            if (startId + idCount > FileIds.Length) return false;

            // 检查是否有 ID 被占用
            for (int i = 0; i < idCount; i++)
            {
                // The length check above returns false first, so for a nonnegative startId this
                // index stays inside the array.
                if (FileIds[startId + i] != 0)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// 标记ID段为已占用
        /// </summary>
        public void MarkIdRangeOccupied(int startId, int idCount)
        {
            for (int i = 0; i < idCount; i++)
            {
                // Marks IDs without recording a range, so PrintIdConflicts and GetMaxUsedId do not
                // see them, and IDs past the array end are silently skipped.
                if (startId + i < FileIds.Length)
                    FileIds[startId + i] = 1;
            }
        }
    }
}
