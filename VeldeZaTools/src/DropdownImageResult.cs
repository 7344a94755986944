using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace VeldeZa.Tools
{
    /// <summary>
    /// 下拉列表图片结果类
    /// 存储图片索引、文本和图片数据
    /// </summary>
    public class DropdownImageResult
    {
        /// <summary>
        /// 图片索引
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// 图片文本（文件名，不含扩展名）
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// 图片数据源
        /// </summary>
        public BitmapSource ImageSource { get; set; }

        /// <summary>
        /// 图片字节数组
        /// </summary>
        public byte[] ImageBytes { get; set; }

        /// <summary>
        /// 图片流
        /// </summary>
        public MemoryStream ImageStream { get; set; }

        /// <summary>
        /// 图片格式
        /// </summary>
        public DropdownImageFormat Format { get; set; }

        /// <summary>
        /// 文件名（含扩展名）
        /// </summary>
        public string Filename { get; set; }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Properties with no stream are allowed, and repeated calls rely on MemoryStream
            // tolerating a second Dispose.
            if (ImageStream != null)
            {
                ImageStream.Dispose();
            }
        }
    }
}
