using System;
using System.IO;
using System.Windows.Media.Imaging;
using DGUSUtility.Common;
using DGUSUtility.Tools;
using NAudio.Wave;
using NLayer;
using OpenCvSharp;

namespace VeldeZa.Tools
{
    /// <summary>
    /// Converts the digital-video widget's media file into the files the display plays.
    /// <para>
    /// Video (.icl): one JPEG per frame, frame n under icon id n, written by IclFileBuilder.
    /// Video is decoded with OpenCV.
    /// </para>
    /// <para>
    /// Audio (.wae): a RIFF/WAVE file: the 44-byte canonical header (format tag 1 = PCM) and then
    /// the interleaved PCM samples, at the source's sample rate and channel count. Format 0 stores
    /// 16-bit signed little-endian samples, any other format 8-bit unsigned samples (silence
    /// 0x80). Muted audio keeps the length, with every sample silent. WAV sources are read with
    /// NAudio and MP3 sources with NLayer; other files have no audio that can be read here, so no
    /// .wae is written for them.
    /// </para>
    /// </summary>
    public static class MediaFileProcessor
    {
        /// <summary>Samples read and written per block.</summary>
        private const int BlockSamples = 16384;

        /// <summary>
        /// Called before each conversion. The decoders open per file and need no process-wide
        /// setup, so there is nothing to do.
        /// </summary>
        public static void Initialize()
        {
        }

        /// <summary>
        /// Writes every frame of the video as a JPEG of the given quality (0-100), scaled to the
        /// given size unless that is empty, into an .icl at dstPath.
        /// </summary>
        public static void ProcessVideoFile(string srcPath, string dstPath, int accuracy, System.Drawing.Size size)
        {
            var builder = new IclFileBuilder(ushort.MaxValue, 0x00);

            using (var capture = new VideoCapture(srcPath))
            using (var frame = new Mat())
            using (var scaled = new Mat())
            {
                if (!capture.IsOpened())
                {
                    throw new IOException($"Cannot open video {srcPath}.");
                }

                var quality = new ImageEncodingParam(ImwriteFlags.JpegQuality, accuracy);
                int frameId = 0;
                // Icon ids are 16-bit; ids stop at 65534 and later frames are dropped.
                while (frameId < ushort.MaxValue && capture.Read(frame) && !frame.Empty())
                {
                    Mat picture = frame;
                    if (!size.IsEmpty && (frame.Width != size.Width || frame.Height != size.Height))
                    {
                        Cv2.Resize(frame, scaled, new OpenCvSharp.Size(size.Width, size.Height), 0, 0, InterpolationFlags.Area);
                        picture = scaled;
                    }

                    Cv2.ImEncode(".jpg", picture, out byte[] jpeg, quality);
                    builder.AddFile((ushort)frameId, jpeg);
                    frameId++;
                }

                if (frameId == 0)
                {
                    throw new InvalidDataException($"No frame could be read from {srcPath}.");
                }
            }

            builder.Save(dstPath);
        }

        /// <summary>
        /// Writes an .icl at dstPath that shows the still image for as long as the media file
        /// plays: the image's JPEG repeated fps times per second of the media (at least once).
        /// </summary>
        public static void ProcessVideoFileFromImage(string srcPath, string dstPath, BitmapSource image, int fps)
        {
            TimeSpan duration = GetDuration(srcPath);
            long frames = Math.Max(1L, (long)Math.Ceiling(duration.TotalSeconds * fps));
            // Ids stop at 65534, as in ProcessVideoFile.
            frames = Math.Min(frames, (long)ushort.MaxValue);

            int quality = GlobalParameters.GetIntParam(GlobalParamType.ICON_JPEG_QUALITY, 75);
            byte[] jpeg = JpegHelper.ConvertToJpeg444(image, quality);

            var builder = new IclFileBuilder(ushort.MaxValue, 0x00);
            for (long i = 0; i < frames; i++)
            {
                builder.AddFile((ushort)i, jpeg);
            }
            builder.Save(dstPath);
        }

        /// <summary>
        /// Converts the audio of a WAV or MP3 file into a .wae at dstPath (see the class comment
        /// for the layout); formatId 0 gives 16-bit samples, any other 8-bit, and a mute value
        /// other than 0 gives silence. Other files give no .wae.
        /// </summary>
        public static void ProcessAudioFile(string srcPath, string dstPath, int formatId, int mute)
        {
            using (IDisposable source = OpenAudio(srcPath, out Func<float[], int> read, out int sampleRate, out int channels, out TimeSpan duration))
            {
                if (source == null)
                {
                    return;
                }

                int bits = formatId == 0 ? 16 : 8;
                using (var writer = new WaveFileWriter(dstPath, new WaveFormat(sampleRate, bits, channels)))
                {
                    float[] samples = new float[BlockSamples * channels];
                    byte[] pcm = new byte[samples.Length * bits / 8];
                    int count;
                    while ((count = read(samples)) > 0)
                    {
                        for (int i = 0; i < count; i++)
                        {
                            float sample = mute != 0 ? 0f : Math.Clamp(samples[i], -1f, 1f);
                            if (bits == 16)
                            {
                                short value = (short)Math.Round(sample * short.MaxValue);
                                pcm[i * 2] = (byte)value;
                                pcm[i * 2 + 1] = (byte)(value >> 8);
                            }
                            else
                            {
                                pcm[i] = (byte)Math.Round(128 + sample * 127);
                            }
                        }
                        writer.Write(pcm, 0, count * bits / 8);
                    }
                }
            }
        }

        /// <summary>
        /// Opens a WAV (NAudio) or MP3 (NLayer) file by its extension for reading interleaved float
        /// samples; read fills the buffer and returns the number of samples read, 0 at the end.
        /// Returns null for any other file.
        /// </summary>
        private static IDisposable OpenAudio(string path, out Func<float[], int> read, out int sampleRate, out int channels, out TimeSpan duration)
        {
            string extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension == ".wav")
            {
                var reader = new WaveFileReader(path);
                ISampleProvider samples = reader.ToSampleProvider();
                read = buffer => samples.Read(buffer);
                sampleRate = reader.WaveFormat.SampleRate;
                channels = reader.WaveFormat.Channels;
                duration = reader.TotalTime;
                return reader;
            }
            if (extension == ".mp3")
            {
                var mpeg = new MpegFile(path);
                read = buffer => mpeg.ReadSamples(buffer, 0, buffer.Length);
                sampleRate = mpeg.SampleRate;
                channels = mpeg.Channels;
                duration = mpeg.Duration;
                return mpeg;
            }

            read = null;
            sampleRate = 0;
            channels = 0;
            duration = TimeSpan.Zero;
            return null;
        }

        /// <summary>
        /// The play time of a WAV or MP3 file, or of a video from its frame count and rate.
        /// </summary>
        private static TimeSpan GetDuration(string path)
        {
            using (IDisposable source = OpenAudio(path, out _, out _, out _, out TimeSpan duration))
            {
                if (source != null)
                {
                    return duration;
                }
            }

            using (var capture = new VideoCapture(path))
            {
                if (!capture.IsOpened() || capture.Fps <= 0)
                {
                    return TimeSpan.Zero;
                }
                return TimeSpan.FromSeconds(capture.FrameCount / capture.Fps);
            }
        }
    }
}
