/*
 * Writes a small WAV file with NAudio and converts it to a .wae file through ProcessAudioFile. It
 * then checks the RIFF header fields, the data size and the samples byte by byte. A first run with
 * arguments 0, 0 yields 16-bit PCM. A second run with 1, 1 yields 8-bit output filled with
 * silence.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using NAudio.Wave;
using VeldeZa.Tools;
using Xunit;

namespace DGUS.Tests.VeldeZaTools
{
    public class MediaFileProcessorTests
    {
        [Fact]
        public void WavBecomesAPcmWaeWithTheCanonicalHeader()
        {
            using (var dir = new TempDir())
            {
                // 8 kHz mono 16-bit: 99 samples at half scale, then full negative scale.
                short[] source = Enumerable.Repeat((short)16384, 99).Append(short.MinValue).ToArray();
                using (var writer = new WaveFileWriter(dir.File("in.wav"), new WaveFormat(8000, 16, 1)))
                {
                    // Each 16-bit sample is turned into its two bytes in machine order, giving 200
                    // bytes for 100 samples.
                    byte[] pcm = source.SelectMany(BitConverter.GetBytes).ToArray();
                    writer.Write(pcm, 0, pcm.Length);
                }

                // The last two arguments 0, 0 select 16-bit output with sound kept.
                MediaFileProcessor.ProcessAudioFile(dir.File("in.wav"), dir.File("out.wae"), 0, 0);
                byte[] wae = File.ReadAllBytes(dir.File("out.wae"));

                Assert.Equal("RIFF", Encoding.ASCII.GetString(wae, 0, 4));
                Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(wae, 8, 8));
                Assert.Equal(16, BitConverter.ToInt32(wae, 16));            // canonical 16-byte fmt chunk
                Assert.Equal(1, BitConverter.ToInt16(wae, 20));             // PCM
                Assert.Equal(1, BitConverter.ToInt16(wae, 22));             // channels
                Assert.Equal(8000, BitConverter.ToInt32(wae, 24));
                Assert.Equal(16, BitConverter.ToInt16(wae, 34));
                Assert.Equal("data", Encoding.ASCII.GetString(wae, 36, 4));
                // 100 samples at 2 bytes each give a data chunk of 200 bytes.
                Assert.Equal(200, BitConverter.ToInt32(wae, 40));
                // 44-byte canonical header plus the 200 data bytes, with nothing trailing.
                Assert.Equal(44 + 200, wae.Length);
                // A half-scale input of 16384 may come out one lower, so either value passes.
                Assert.InRange(BitConverter.ToInt16(wae, 44), 16383, 16384);
                // The last sample sits at byte 44 + 99 * 2. Full negative scale -32768 comes out
                // as -32767.
                Assert.Equal(-32767, BitConverter.ToInt16(wae, 44 + 99 * 2));

                // Any other format is 8-bit; muted audio keeps its length, all silence.
                MediaFileProcessor.ProcessAudioFile(dir.File("in.wav"), dir.File("mute.wae"), 1, 1);
                byte[] mute = File.ReadAllBytes(dir.File("mute.wae"));
                Assert.Equal(8, BitConverter.ToInt16(mute, 34));
                // 100 one-byte samples, each 0x80, the silent midpoint of unsigned 8-bit PCM.
                Assert.Equal(Enumerable.Repeat((byte)0x80, 100), mute.Skip(mute.Length - 100));
                // The data size field sits just before the last 100 bytes, so it is read from the
                // end rather than at a fixed offset.
                Assert.Equal(100, BitConverter.ToInt32(mute, mute.Length - 104));
            }
        }
    }
}
