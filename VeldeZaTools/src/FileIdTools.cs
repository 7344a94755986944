using DGUSUtility.Common;
using System;
using System.IO;
using System.Security.Cryptography;

namespace VeldeZa.Tools
{
    /// <summary>
    /// 文件构建工具集合，保存各类文件构建器与分配器
    /// </summary>
    public class FileBuildTools
    {
        /// <summary>
        /// Nothing in this file reads or writes MaxID; its meaning depends on the code that fills
        /// it.
        /// </summary>
        public int MaxID { get; set; }
        public System.Windows.Media.Imaging.BitmapSource BackgroundImage { get; set; }

        /// <summary>
        /// 获取或设置背景ICL构建器
        /// </summary>
        public IclFileBuilder BkgroundICLBuilder { get; set; }
        /// <summary>
        /// 获取或设置图标ICL构建器
        /// </summary>
        public IclFileBuilder IconICLBuilder { get; set; }

        /// <summary>
        /// 获取或设置触摸配置文件构建器
        /// </summary>
        public TouchConfigFileBuilder TouchConfigBuilder { get; set; }

        /// <summary>
        /// 获取或设置显示变量文件构建器
        /// </summary>
        public DisplayVariableFileBuilder DisplayVariableBuilder { get; set; }

        /// <summary>
        /// 获取或设置变量初始化文件构建器
        /// </summary>
        public VariableInitFileBuilder VariableInitBuilder { get; set; }

        /// <summary>
        /// 获取或设置ID分配器
        /// </summary>
        public FileIdAllocator IdAllocator { get; set; }

        /// <summary>
        /// 获取或设置地址分配器
        /// </summary>
        public AddressAllocator AddrAllocator { get; set; }
        
        /// <summary>
        /// 获取或设置多语言图标缓存
        /// </summary>
        public MultiLanguageIconCache MultiLangIconCache { get; set; }
        
        /// <summary>
        /// 获取或设置多语言配置
        /// </summary>
        public MultiLanguageConfig MultiLanguageConfig { get; set; }
    }

    /// <summary>
    /// 文件ID重定位记录，用于ICL文件中的ID重定位表
    /// </summary>
    public class FileIdRecord
    {
        /// <summary>
        /// 创建文件ID类型的重定位记录
        /// </summary>
        /// <param name="type">文件ID类型</param>
        /// <param name="offset">在ICL文件中的偏移地址</param>
        /// <param name="mask">ID掩码</param>
        /// <param name="orgId">请求的原始ID</param>
        public FileIdRecord(FileIdType type, int offset, uint mask, int orgId)
        {
            // This constructor leaves FilePath null, so only records built from a file path carry
            // one.
            Type = type;
            Offset = offset;
            Mask = mask;
            OriginalId = orgId;
        }

        /// <summary>
        /// 创建文件路径类型的重定位记录
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <param name="offset">在ICL文件中的偏移地址</param>
        /// <param name="mask">ID掩码</param>
        public FileIdRecord(string filePath, int offset, uint mask)
        {
            // OriginalId stays 0 here. For FilePath records, the ID is identified by FilePath, not
            // by OriginalId.
            Type = FileIdType.FilePath;
            Offset = offset;
            Mask = mask;
            FilePath = filePath;
        }

        /// <summary>
        /// 获取或设置文件ID类型
        /// </summary>
        public FileIdType Type { get; set; }

        /// <summary>
        /// 获取或设置在ICL文件中的偏移地址
        /// </summary>
        public int Offset { get; set; }

        /// <summary>
        /// 获取或设置ID掩码
        /// </summary>
        public uint Mask { get; set; }

        /// <summary>
        /// 获取或设置请求的原始ID
        /// </summary>
        public int OriginalId { get; set; }

        /// <summary>
        /// 获取或设置文件路径（仅用于文件路径类型）
        /// </summary>
        public string FilePath { get; set; }
    }

    /// <summary>
    /// 文件ID分配信息，记录原始ID、分配的ID与文件大小
    /// </summary>
    public class FileIdAllocateInfo
    {
        /// <summary>
        /// 创建文件ID分配信息实例
        /// </summary>
        /// <param name="type">文件ID类型</param>
        /// <param name="orgId">原始ID</param>
        /// <param name="filePath">文件路径</param>
        public FileIdAllocateInfo(FileIdType type, int orgId, string filePath)
        {
            Type = type;
            OriginalId = orgId;
            // -1 means no ID has been allocated yet; an allocator is expected to overwrite it.
            AllocatedId = -1;
            FilePath = filePath;
            try
            {
                // FileInfo.Length throws FileNotFoundException for a missing file, which the catch
                // below turns into FileSize -1. Other IO errors, such as a missing directory or a
                // bad path, are not caught and reach the caller. The int cast assumes the file is
                // smaller than int.MaxValue bytes.
                FileInfo info = new FileInfo(filePath);
                FileSize = (int)info.Length;
            }
            catch (System.IO.FileNotFoundException)
            {
                // -1 tells a missing file apart from a real zero-byte file, so size checks must
                // treat negative values as unknown.
                FileSize = -1;
                Logger.Error(string.Format("File not found. {0}", filePath));
            }
        }

        /// <summary>
        /// 获取或设置文件ID类型
        /// </summary>
        public FileIdType Type { get; set; }

        /// <summary>
        /// 获取或设置原始ID
        /// </summary>
        public int OriginalId { get; set; }

        /// <summary>
        /// 获取或设置分配的ID
        /// </summary>
        public int AllocatedId { get; set; }

        /// <summary>
        /// 获取或设置文件大小
        /// </summary>
        public int FileSize { get; set; }

        /// <summary>
        /// 获取或设置文件路径
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// 获取或设置新路径
        /// </summary>
        public string NewPath { get; set; }
    }

    /// <summary>
    /// 系统文件ID配置类，用于配置系统文件ID和图标类型等设置
    /// </summary>
    public class SystemFileIdsConfig
    {
        /// <summary>
        /// 获取或设置背景ICL ID
        /// </summary>
        public ushort BackgroundIclId { get; set; } = 32;

        /// <summary>
        /// 获取或设置图标ICL ID
        /// </summary>
        public ushort IconIclId { get; set; } = 42;

        /// <summary>
        /// 获取或设置是否固定图标文件ID
        /// </summary>
        public bool FixedIconFileId { get; set; }

        /// <summary>
        /// 获取或设置触控配置文件ID，默认ID:13
        /// </summary>
        public ushort TouchConfigBinId { get; set; } = 13;

        /// <summary>
        /// 获取或设置变量显示文件ID，默认ID:14
        /// </summary>
        public ushort DisplayVariableBinId { get; set; } = 14;

        /// <summary>
        /// 获取或设置变量初始化文件ID，默认ID:22
        /// </summary>
        public ushort VariableInitBinId { get; set; } = 22;

        /// <summary>
        /// 获取或设置是否合并ICL文件
        /// </summary>
        public bool MergeIclFiles { get; set; }

        /// <summary>
        /// 获取或设置图标质量（JPEG压缩质量）
        /// </summary>
        public ushort IconQuality { get; set; } = 75;

        /// <summary>
        /// 获取或设置CPU类型编号
        /// </summary>
        public ushort CpuType { get; set; }

        /// <summary>
        /// 获取或设置背景ICL文件名（不含后缀）
        /// </summary>
        public string BackgroundIclFileName { get; set; } = "PageFile";

        /// <summary>
        /// 获取或设置图标ICL文件名（不含后缀）
        /// </summary>
        public string IconIclFileName { get; set; } = "IconFile";

        /// <summary>
        /// 获取或设置合并ICL文件名（不含后缀）
        /// </summary>
        public string MergedIclFileName { get; set; } = "MergedFile";

        /// <summary>
        /// 获取或设置运动图标的ICL文件ID
        /// </summary>
        public ushort AnimationIclId { get; set; } = 31;
        
        /// <summary>
        /// 获取或设置是否使用独立的动画ICL文件
        /// </summary>
        public bool UseIndependentAnimationIcl { get; set; } = false;
        
        /// <summary>
        /// 获取或设置运动图标ICL文件名（不含后缀）
        /// </summary>
        public string AnimationIclFileName { get; set; } = "AnimationFile";
        
        /// <summary>
        /// 获取或设置是否自动分配动画ICL ID
        /// </summary>
        public bool AutoAssignAnimationIclId { get; set; } = true;
        
        /// <summary>
        /// 获取或设置是否跳过图像文件压缩
        /// </summary>
        public bool SkipCompression { get; set; }
        
        /// <summary>
        /// 获取或设置Flash存储大小（MB），用于检测文件是否超出存储范围
        /// 默认：16MB
        /// </summary>
        public int FlashSizeMb { get; set; } = 16;
        
        /// <summary>
        /// 获取或设置图像压缩时的YUV色度子采样模式
        /// </summary>
        public int ChromaSubsampling { get; set; }
    }
}
