using System;
using System.IO;
using BitMiracle.LibJpeg.Classic;
using Xunit;

namespace DGUS.Tests.VeldeZaTools
{
    /// <summary>
    /// A fresh folder under the system temp folder, deleted with everything in it on Dispose.
    /// </summary>
    internal sealed class TempDir : IDisposable
    {
        public TempDir()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dgus-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; }

        public string File(string name) => System.IO.Path.Combine(Path, name);

        public void Dispose() => Directory.Delete(Path, true);
    }

    internal static class TestData
    {
        /// <summary>
        /// A baseline JPEG of an 8x8 RGB gradient.
        /// </summary>
        public static byte[] TinyJpeg()
        {
            var cinfo = new jpeg_compress_struct(new jpeg_error_mgr());
            using (var output = new MemoryStream())
            {
                cinfo.jpeg_stdio_dest(output);
                cinfo.Image_width = 8;
                cinfo.Image_height = 8;
                cinfo.Input_components = 3;
                cinfo.In_color_space = J_COLOR_SPACE.JCS_RGB;
                cinfo.jpeg_set_defaults();
                cinfo.jpeg_start_compress(true);
                byte[][] row = { new byte[24] };
                while (cinfo.Next_scanline < 8)
                {
                    for (int i = 0; i < 24; i++) row[0][i] = (byte)(cinfo.Next_scanline * 30 + i * 8);
                    cinfo.jpeg_write_scanlines(row, 1);
                }
                cinfo.jpeg_finish_compress();
                return output.ToArray();
            }
        }

        /// <summary>
        /// Offset of the first scan data byte: just past the start-of-scan (FF DA) segment.
        /// </summary>
        public static int SosEnd(byte[] jpeg)
        {
            int sos = 0;
            while (!(jpeg[sos] == 0xFF && jpeg[sos + 1] == 0xDA)) sos++;
            return sos + 2 + BE16(jpeg, sos + 2);
        }

        public static int BE16(byte[] data, int pos) => data[pos] << 8 | data[pos + 1];

        public static long BE32(byte[] data, int pos) => (long)BE16(data, pos) << 16 | (long)BE16(data, pos + 2);
    }

    /// <summary>
    /// Tests that set the process-wide project folder (GlobalParameters) run one at a time.
    /// </summary>
    [CollectionDefinition("GlobalParameters")]
    public class GlobalParametersCollection
    {
    }
}
