using BitMiracle.LibJpeg.Classic;
using DGUSUtility.Common;
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DGUSUtility.Tools
{
    /// <summary>
    /// JPEG encoding for the device files, done with the managed LibJpeg.NET codec (Classic API)
    /// so that the chroma sampling factors of each component can be set.
    /// </summary>
    public static class JpegHelper
    {
        /// <summary>
        /// Encodes the bitmap as a baseline JPEG with 4:4:4 sampling (no chroma subsampling). An
        /// alpha channel is dropped, so transparent pixels keep their colour values.
        /// </summary>
        public static byte[] ConvertToJpeg444(BitmapSource source, int quality)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            int width = source.PixelWidth;
            int height = source.PixelHeight;

            BitmapSource bitmap = source;
            if (bitmap.Format != PixelFormats.Bgr24 && bitmap.Format != PixelFormats.Bgra32)
            {
                bitmap = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            }
            int bytesPerPixel = bitmap.Format == PixelFormats.Bgr24 ? 3 : 4;
            int stride = width * bytesPerPixel;
            byte[] pixels = new byte[stride * height];
            bitmap.CopyPixels(pixels, stride, 0);

            byte[] rgb = new byte[width * height * 3];
            for (int i = 0, j = 0; j < rgb.Length; i += bytesPerPixel, j += 3)
            {
                rgb[j] = pixels[i + 2];
                rgb[j + 1] = pixels[i + 1];
                rgb[j + 2] = pixels[i];
            }

            return Encode(rgb, width, height, quality, 1, 1);
        }

        /// <summary>
        /// Decodes the JPEG file bytes in data and re-encodes them as a baseline JPEG at the given
        /// quality and chroma subsampling. Throws when data cannot be decoded.
        /// </summary>
        public static byte[] ConvertToJpeg(byte[] data, int quality, TurboJpegWrapper.TJSubsamplingOption subsampling)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            jpeg_decompress_struct dinfo = new jpeg_decompress_struct(new jpeg_error_mgr());
            try
            {
                using (MemoryStream input = new MemoryStream(data))
                {
                    dinfo.jpeg_stdio_src(input);
                    dinfo.jpeg_read_header(true);
                    // LibJpeg.NET's grey-to-RGB conversion alters G and B, so a grey image is
                    // decoded as grey and copied into all three channels here.
                    bool gray = dinfo.Jpeg_color_space == J_COLOR_SPACE.JCS_GRAYSCALE;
                    dinfo.Out_color_space = gray ? J_COLOR_SPACE.JCS_GRAYSCALE : J_COLOR_SPACE.JCS_RGB;
                    dinfo.jpeg_start_decompress();

                    int width = dinfo.Output_width;
                    int height = dinfo.Output_height;
                    int stride = width * 3;
                    byte[] rgb = new byte[stride * height];
                    byte[][] row = new byte[1][] { new byte[width * dinfo.Output_components] };
                    while (dinfo.Output_scanline < height)
                    {
                        int y = dinfo.Output_scanline;
                        dinfo.jpeg_read_scanlines(row, 1);
                        if (gray)
                        {
                            for (int x = 0, i = y * stride; x < width; x++, i += 3)
                            {
                                rgb[i] = rgb[i + 1] = rgb[i + 2] = row[0][x];
                            }
                        }
                        else
                        {
                            Buffer.BlockCopy(row[0], 0, rgb, y * stride, stride);
                        }
                    }
                    dinfo.jpeg_finish_decompress();

                    // The Y sampling factors select the subsampling; Cb and Cr stay at 1x1.
                    switch (subsampling)
                    {
                        case TurboJpegWrapper.TJSubsamplingOption.Chrominance420:
                            return Encode(rgb, width, height, quality, 2, 2);
                        case TurboJpegWrapper.TJSubsamplingOption.Chrominance411:
                            return Encode(rgb, width, height, quality, 4, 1);
                        default:
                            return Encode(rgb, width, height, quality, 1, 1);
                    }
                }
            }
            finally
            {
                dinfo.jpeg_destroy();
            }
        }

        /// <summary>
        /// Reads the whole file into rawData. Returns 0 on success, -1 when the path is empty, the
        /// file is missing or reading fails (rawData is then left unchanged).
        /// </summary>
        public static int GetJpegRawData(string path, ref byte[] rawData)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return -1;
            }

            try
            {
                rawData = File.ReadAllBytes(path);
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Encodes the image file as a 4:4:4 JPEG at the IconQuality setting (default 75) for a
        /// keyboard (UIC) file. headerLength is the number of bytes up to and including the SOS
        /// segment; every byte after it in data is XORed with (byte)ff. Returns 0, or -1 when the
        /// file is missing or cannot be decoded or encoded (data is then null, the rest 0).
        /// </summary>
        public static int GetUICJpegInfo(string image, int ff, out ushort width, out ushort height, out ushort headerLength, out byte[] data)
        {
            width = 0;
            height = 0;
            headerLength = 0;
            data = null;

            if (string.IsNullOrEmpty(image) || !File.Exists(image))
            {
                return -1;
            }

            try
            {
                BitmapImage bitmap = new BitmapImage();
                using (FileStream stream = File.OpenRead(image))
                {
                    bitmap.BeginInit();
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = stream;
                    bitmap.EndInit();
                }
                bitmap.Freeze();

                int quality = GlobalParameters.GetIntParam(GlobalParamType.IconQuality, 75);
                byte[] jpeg = ConvertToJpeg444(bitmap, quality);

                // Walks the marker segments after SOI up to SOS; the scan data follows it.
                int sosEnd = -1;
                int pos = 2;
                while (pos + 3 < jpeg.Length && jpeg[pos] == 0xFF)
                {
                    int length = (jpeg[pos + 2] << 8) | jpeg[pos + 3];
                    if (jpeg[pos + 1] == 0xDA)
                    {
                        sosEnd = pos + 2 + length;
                        break;
                    }
                    pos += 2 + length;
                }
                if (sosEnd < 0 || sosEnd > jpeg.Length || sosEnd > ushort.MaxValue)
                {
                    return -1;
                }

                for (int i = sosEnd; i < jpeg.Length; i++)
                {
                    jpeg[i] ^= (byte)ff;
                }

                width = (ushort)bitmap.PixelWidth;
                height = (ushort)bitmap.PixelHeight;
                headerLength = (ushort)sosEnd;
                data = jpeg;
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Encodes interleaved RGB pixels as a baseline JPEG with Huffman tables from the standard.
        /// hSamp and vSamp are the sampling factors of Y; Cb and Cr use 1x1.
        /// </summary>
        private static byte[] Encode(byte[] rgb, int width, int height, int quality, int hSamp, int vSamp)
        {
            jpeg_compress_struct cinfo = new jpeg_compress_struct(new jpeg_error_mgr());
            try
            {
                using (MemoryStream output = new MemoryStream())
                {
                    cinfo.jpeg_stdio_dest(output);
                    cinfo.Image_width = width;
                    cinfo.Image_height = height;
                    cinfo.Input_components = 3;
                    cinfo.In_color_space = J_COLOR_SPACE.JCS_RGB;
                    cinfo.jpeg_set_defaults();
                    cinfo.jpeg_set_quality(quality, true);
                    // Plain box-filter downsampling, as in libjpeg-turbo. The DCT-scaled default
                    // would need a 16x8 forward DCT for 4x1 sampling, which LibJpeg.NET lacks.
                    cinfo.do_fancy_downsampling = false;

                    cinfo.Component_info[0].H_samp_factor = hSamp;
                    cinfo.Component_info[0].V_samp_factor = vSamp;
                    for (int i = 1; i < cinfo.Num_components; i++)
                    {
                        cinfo.Component_info[i].H_samp_factor = 1;
                        cinfo.Component_info[i].V_samp_factor = 1;
                    }

                    cinfo.jpeg_start_compress(true);
                    int stride = width * 3;
                    byte[][] row = new byte[1][] { new byte[stride] };
                    while (cinfo.Next_scanline < height)
                    {
                        Buffer.BlockCopy(rgb, cinfo.Next_scanline * stride, row[0], 0, stride);
                        cinfo.jpeg_write_scanlines(row, 1);
                    }
                    cinfo.jpeg_finish_compress();

                    return output.ToArray();
                }
            }
            finally
            {
                cinfo.jpeg_destroy();
            }
        }
    }
}
