/*
 * Round-trip tests for the ALAC, AAC and CAF readers. Each builds PCM in memory, has ffmpeg encode
 * it from a 44.1 kHz WAV, opens the result with M4AFileReader or CafFileReader and compares the
 * decoded bytes. The comparison covers the whole stream and again the tail after a seek to two
 * thirds of the length. Lossy AAC is instead compared with ffmpeg's own decoding, M4A tags are
 * checked against the -metadata values given to ffmpeg, and a truncated CAF is read with a time
 * limit.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using NAudio.Wave;
using Xunit;

namespace PureAudioPlayer.Tests
{
    /// <summary>
    /// ALAC in M4A and CAF, M4A tags, AAC through Media Foundation, CAF LPCM: against the PCM ffmpeg was given
    /// </summary>
    public class AlacTests
    {
        // Encodes PCM with ffmpeg; gives the file
        private static string Encode(byte[] pcm, int channels, int bits, string ext, params string[] args)
        {
            var dir = Tool.TempDir();
            // Every input is written as a 44.1 kHz WAV, so all encoded files carry that rate.
            var wav = Tool.WriteWav(Path.Combine(dir, "in.wav"), pcm, 44100, channels, bits);
            var file = Path.Combine(dir, "out." + ext);
            // The extra arguments sit between the input and the output file, so they apply to the
            // output.
            Tool.Run("ffmpeg", new[] { "-v", "error", "-i", wav }.Concat(args).Append(file).ToArray());
            return file;
        }

        /// <summary>
        /// 24-bit input is encoded from 32-bit planar samples and other depths from 16-bit planar.
        /// Options are split on spaces with empty parts dropped, so "" adds nothing.
        /// </summary>
        private static string[] Alac(int bits, string options = "") =>
            new[] { "-c:a", "alac", "-sample_fmt", bits == 24 ? "s32p" : "s16p" }
                .Concat(options.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToArray();

        // The whole stream, then its end again after seeking back
        private static void AssertReads(byte[] pcm, WaveStream reader)
        {
            using (reader)
            {
                Assert.Equal(pcm, Tool.ReadAll(reader, 12000));
                // The tail is compared from wherever the reader actually landed, not from the
                // requested offset. The assertion only rules out a seek back to the start. For
                // 9000 stereo 16-bit frames, 36000 / 3 * 2 requests byte 24000.
                reader.Position = reader.Length / 3 * 2;
                Assert.True(reader.Position > 0);
                Assert.Equal(pcm.Skip((int)reader.Position).ToArray(), Tool.ReadAll(reader, 12000));
            }
        }

        // 16-bit stereo: a sine in both channels plus one noise scaled per channel, and a spike every 1000 frames
        private static byte[] Stereo(double left, double right, double step, double amplitude = 20000)
        {
            // 9000 frames of 2 channels at 2 bytes each.
            var pcm = new byte[9000 * 4];
            // The fixed seed makes the noise, and so the encoded file, the same on every run.
            var random = new Random(3);
            for (var i = 0; i < 9000; i++)
            {
                var noise = random.NextDouble() - 0.5;
                for (var c = 0; c < 2; c++)
                    BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(4 * i + 2 * c),
                        (short)(i % 1000 == 999 ? 30000 : amplitude * Math.Sin(i * step) + (c == 0 ? left : right) * noise));
            }
            return pcm;
        }

        [Theory]
        [InlineData("m4a", 1, 16, 9000)]
        [InlineData("m4a", 2, 16, 9000)]
        [InlineData("m4a", 1, 24, 9000)]
        [InlineData("m4a", 2, 24, 9000)]
        [InlineData("caf", 1, 16, 8192)]
        [InlineData("caf", 2, 16, 8192)]
        [InlineData("caf", 1, 24, 8192)]
        [InlineData("caf", 2, 24, 8192)]
        public void DecodesAlac(string ext, int channels, int bits, int frames)
        {
            var pcm = Tool.Signal(44100, channels, bits, frames);
            var file = Encode(pcm, channels, bits, ext, Alac(bits));
            var reader = ext == "caf" ? (WaveStream)new CafFileReader(file) : new M4AFileReader(file);
            // The readers must report the file's real depth, so 24-bit ALAC is expected to report
            // 24.
            var source = reader is CafFileReader caf ? caf.SourceWaveFormat : ((M4AFileReader)reader).SourceWaveFormat;
            Assert.Equal(bits, source.BitsPerSample);
            AssertReads(pcm, reader);
        }

        // Stereo mixing (left/side, right/side, mid/side), predictor orders, verbatim frames, zero runs and escapes
        [Theory]
        [InlineData("left", "")]
        [InlineData("right", "")]
        [InlineData("mid", "")]
        [InlineData("quiet", "")]
        [InlineData("signal", "-min_prediction_order 1 -max_prediction_order 1")]
        [InlineData("signal", "-min_prediction_order 30 -max_prediction_order 30")]
        [InlineData("noise", "")]
        public void DecodesAlacFeatures(string signal, string options)
        {
            var bits = signal == "noise" ? 24 : 16;
            // "left" has no noise on the left channel; "right" mirrors it. "mid" uses opposite
            // noise of ±3000 on a fast sine. "quiet" has no sine and noise of at most ±2, so
            // samples are -1, 0 or 1 apart from the spikes. "noise" gives 9000 stereo 24-bit
            // frames of zeros, filled at random below.
            var pcm = signal switch
            {
                "left" => Stereo(0, 300, 0.05),
                "right" => Stereo(300, 0, 0.05),
                "mid" => Stereo(3000, -3000, 1.3),
                "quiet" => Stereo(4, 4, 0, 0),
                "signal" => Tool.Signal(44100, 2, 16, 9000),
                _ => new byte[9000 * 6]
            };
            // Only the "noise" case gets random bytes; the other signals fill an empty throwaway
            // array, so pcm stays as built.
            new Random(5).NextBytes(signal == "noise" ? pcm : new byte[0]);
            AssertReads(pcm, new M4AFileReader(Encode(pcm, 2, bits, "m4a", Alac(bits, options))));
        }

        [Fact]
        public void ReadsM4aTags()
        {
            var pcm = Tool.Signal(44100, 1, 16, 2000);
            var file = Encode(pcm, 1, 16, "m4a", Alac(16, "-metadata title=T -metadata artist=A -metadata album_artist=B " +
                "-metadata album=C -metadata date=2021 -metadata track=3/9 -metadata disc=1/2"));
            using (var reader = new M4AFileReader(file))
            {
                // The test expects track "3/9" to split into a track number of 3 and a track count
                // of 9.
                Assert.Equal(("T", "A", (byte)3, (byte)9), (reader.TrackInfo.Title, reader.TrackInfo.Performer, reader.TrackInfo.Number, reader.TrackCount));
                // The test expects album to come back as FileInfo.Title, album_artist as Artist
                // and date as a short Year, while disc stays the text "1/2".
                Assert.Equal(("C", "B", (short)2021, "1/2"), (reader.FileInfo.Title, reader.FileInfo.Artist, reader.FileInfo.Year, reader.FileInfo.Disk));
            }
        }

        [Fact]
        public void PlaysAacThroughMediaFoundation()
        {
            // AAC does not return the input exactly, so the expected bytes are ffmpeg's own
            // decoding of the same file to 16-bit little-endian PCM.
            var file = Encode(Tool.Signal(44100, 2, 16, 9000), 2, 16, "m4a", "-c:a", "aac");
            using (var reader = new M4AFileReader(file))
                Assert.Equal(Tool.Run("ffmpeg", "-v", "error", "-i", file, "-f", "s16le", "-"), Tool.ReadAll(reader, 12000));
        }

        [Theory]
        [InlineData("pcm_s16le", 16)]
        [InlineData("pcm_s24be", 24)]
        public void ReadsCafLpcm(string codec, int bits)
        {
            var pcm = Tool.Signal(44100, 2, bits, 3000);
            // For pcm_s24be the file holds big-endian samples, yet the output must equal the
            // little-endian input, so the reader has to swap the byte order.
            AssertReads(pcm, new CafFileReader(Encode(pcm, 2, bits, "caf", "-c:a", codec)));
        }

        // a little-endian CAF cut short plays what it holds, then ends
        [Fact]
        public void ReadsCafLpcmCutShort()
        {
            var pcm = Tool.Signal(44100, 2, 16, 3000);
            var file = Encode(pcm, 2, 16, "caf", "-c:a", "pcm_s16le");
            // Cuts 1200 bytes, which is 300 stereo 16-bit frames, off the end of the file. The
            // expected audio loses the same bytes, which holds only while the audio data is the
            // file's last part.
            File.WriteAllBytes(file, File.ReadAllBytes(file).SkipLast(1200).ToArray());
            // Reading runs in a task with a 10-second wait, so a reader that loops at the cut end
            // fails the test instead of hanging it.
            var read = System.Threading.Tasks.Task.Run(() => Tool.ReadAll(new CafFileReader(file), 12000));
            Assert.True(read.Wait(10000));
            Assert.Equal(pcm.SkipLast(1200), read.Result);
        }
    }
}
