/*
 * Makes the background of an opaque bitmap transparent, and separately reports whether a bitmap
 * has any non-opaque pixel. The background color is taken from the top-left pixel. Every pixel
 * whose blue, green and red are each within a tolerance of that color is cleared. Both methods
 * scan raw 4-byte pixels row by row and stop at the first alpha below 255.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DGUSUtility.Common
{
    public class BitmapUtility
    {
        /// <summary>
        /// 将需要变成透明的颜色再做成透明（16点阵专用）
        /// </summary>
        /// <param name="source"></param>
        /// <param name="filter">过滤多少，0为全部相同的颜色才能改变， 255全部像素都会改变透明</param>
        /// <returns></returns>
        public static BitmapSource BackgroundFiltering(BitmapSource source, byte filter)
        {
            if (source == null) { return null; }
            int width = source.PixelWidth;
            int height = source.PixelHeight;
            // Pixels are read as Bgra32, other formats converted first, so byte 3 of each pixel is
            // alpha.
            int stride = width * 4;
            byte[] pixelDatas = new byte[height * stride];
            // Only non-Bgra32 sources are wrapped in a converter, so the buffer always holds 4
            // bytes per pixel in B, G, R, A order.
            BitmapSource bgraSource = source.Format == PixelFormats.Bgra32 ? source : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            bgraSource.CopyPixels(pixelDatas, stride, 0);

            //已有透明颜色就直接返回，跳过运算
            for (int row = 0; row < height; row++)
            {
                for (int col = 0; col < width; col++)
                {
                    int start = row * stride + col * 4;
                    byte a = pixelDatas[start + 3];
                    // A pixel that is not fully opaque means the image already has transparency,
                    // so the untouched original source is returned, not a converted copy.
                    if (a < 255)
                    { return source; }
                }
            }
            WriteableBitmap result = new WriteableBitmap(source.PixelWidth, source.PixelHeight, 96, 96, PixelFormats.Bgra32, null);

            //预计算需要过滤的颜色
            Color keyColor = Color.FromArgb(pixelDatas[3], pixelDatas[2], pixelDatas[1], pixelDatas[0]);
            Color transparent = Colors.Transparent;

            // Colors.Transparent is white with zero alpha, so matched pixels become 255, 255, 255,
            // 0 in BGRA order.
            byte[] tranColor = new byte[] { transparent.B, transparent.G, transparent.R, transparent.A, };
            byte[] tranFilter = new byte[] { keyColor.B, keyColor.G, keyColor.R, keyColor.A, };
            for (int row = 0; row < height; row++)
            {
                for (int col = 0; col < width; col++)
                {
                    //循环所有像素，keyColor RGB每个值跟BGRA进行比值
                    int start = row * stride + col * 4;

                    int diff_B = Math.Abs(pixelDatas[start] - tranFilter[0]);
                    int diff_G = Math.Abs(pixelDatas[start + 1] - tranFilter[1]);
                    int diff_R = Math.Abs(pixelDatas[start + 2] - tranFilter[2]);

                    // Alpha is ignored, and each channel must be within filter. For example, with
                    // key B,G,R = 10,20,30 and filter 5, pixel 14,20,33 (diffs 4,0,3) is cleared
                    // but 16,20,30 (diff 6) is kept.
                    if ((diff_B <= filter) && (diff_G <= filter) && (diff_R <= filter))
                    {
                        pixelDatas[start] = tranColor[0];
                        pixelDatas[start + 1] = tranColor[1];
                        pixelDatas[start + 2] = tranColor[2];
                        pixelDatas[start + 3] = tranColor[3];
                    }
                }
            }
            // The edited buffer goes into a new 96-DPI bitmap, so the source's DPI is not carried
            // over.
            result.WritePixels(new System.Windows.Int32Rect(0, 0, width, height), pixelDatas, stride, 0);
            return result;
        }
        /// <summary>
        /// 判断是否有透明色
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static bool HasTransparence( BitmapSource source)
        {
            if (source==null) { return false;}
            int width = source.PixelWidth;
            int height = source.PixelHeight;
            int stride = width * 4;
            byte[] pixelDatas = new byte[height * stride];
            source.CopyPixels(pixelDatas, stride, 0);

            for (int row = 0; row < height; row++)
            {
                for (int col = 0; col < width; col++)
                {
                    int start = row * stride + col * 4;
                    byte a = pixelDatas[start + 3];
                    // Returns on the first non-opaque pixel; a zero-size image falls through to
                    // false.
                    if (a < 255)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
