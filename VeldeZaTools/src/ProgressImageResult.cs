using System.IO;
using System.Windows.Media.Imaging;

namespace VeldeZa.Tools;

/// <summary>
/// 进度图片生成结果
/// </summary>
public class ProgressImageResult
{
    /// <summary>
    /// 生成的进度值（0-25600）
    /// </summary>
    public double Value { get; set; }

    /// <summary>
    /// 进度百分比（0-1）
    /// </summary>
    public double Progress { get; set; }

    /// <summary>
    /// WPF位图源
    /// </summary>
    public BitmapSource? ImageSource { get; set; }

    /// <summary>
    /// 图片字节数组
    /// </summary>
    public byte[]? ImageBytes { get; set; }

    /// <summary>
    /// 内存流
    /// </summary>
    public MemoryStream? ImageStream { get; set; }

    /// <summary>
    /// 图片格式
    /// </summary>
    public ProgressImageFormat Format { get; set; }

    /// <summary>
    /// 生成的文件名
    /// </summary>
    public string? Filename { get; set; }

    /// <summary>
    /// 释放资源
    /// </summary>
    public void Dispose()
    {
        // Only the stream is released; the BitmapSource and byte array are simply left to the
        // garbage collector. The class does not implement IDisposable, so using statements will
        // not call this method.
        ImageStream?.Dispose();
    }
}
