/*
 * Checks WavPackFileReader against the wavpack and wvunpack tools: Encode writes a Tool.Signal
 * WAV, packs it with the given options and keeps wvunpack's raw decode as the expected bytes, and
 * CheckDecode compares the reader's whole output and a read after a seek with them. Tests cover
 * tags and an embedded cue sheet, an ID3v2 tag in front of the audio, a range of encoder modes,
 * depths and channel counts, and DSD from a DFF file the test writes with its own modulator.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace PureAudioPlayer.Tests
{
    public class WavPackTests
    {
        // encodes a signal with wavpack, gives the file and what wvunpack decodes of it
        private static (string, byte[]) Encode(string dir, int channels, int bits, bool isFloat, params string[] args)
        {
            var wav = Tool.WriteWav(Path.Combine(dir, "in.wav"), Tool.Signal(44100, channels, bits, 30000, isFloat), 44100, channels, bits, isFloat);
            var wv = Path.Combine(dir, "out.wv");
            Tool.Run("wavpack", new[] { "-q", "-y" }.Concat(args).Concat(new[] { wav, "-o", wv }).ToArray());
            // -r gives raw samples with no header, written to standard output, so the bytes
            // compare directly with the reader's output.
            return (wv, Tool.Run("wvunpack", "-q", "-r", "-y", wv, "-o", "-"));
        }

        // whole decode, then a read after a seek into the second block
        private static void CheckDecode(WavPackFileReader reader, byte[] expected)
        {
            Assert.Equal(expected, Tool.ReadAll(reader));
            var frame = reader.WaveFormat.BlockAlign;
            // Frame 27001 of 30000, so 2999 frames remain and the first 1000 of them are compared.
            reader.Position = 27001L * frame;
            Assert.Equal(expected.Skip(27001 * frame).Take(1000 * frame), Tool.ReadAll(reader).Take(1000 * frame));
        }

        [Fact]
        public void ReadsTagsAndCueDecodesAndSeeks()
        {
            var dir = Tool.TempDir();
            var cue = "FILE \"a.wav\" WAVE\n  TRACK 01 AUDIO\n    INDEX 01 00:00:00";
            var (wv, pcm) = Encode(dir, 2, 16, false, "-w", "Title=Sine", "-w", "Cuesheet=" + cue);
            using (var reader = new WavPackFileReader(wv))
            {
                Assert.Equal(new NAudio.Wave.WaveFormat(44100, 16, 2), reader.WaveFormat);
                // The default encoder mode is reported as normal.
                Assert.Equal("normal", reader.SourceInfo["Compression Level"]);
                Assert.Equal("Sine", reader.TrackInfo.Title);
                Assert.Equal(cue.Split('\n'), reader.CueInfo);
                CheckDecode(reader, pcm);
            }

            // an ID3v2 tag before the audio and no APE tag
            var tagged = Path.Combine(dir, "id3.wv");
            // An ID3v2.3 TIT2 frame: the id, a big-endian size of 5 (an encoding byte of 0 plus
            // Sine), two flag bytes, then the text, 15 bytes in all.
            var frame = new byte[] { (byte)'T', (byte)'I', (byte)'T', (byte)'2', 0, 0, 0, 5, 0, 0, 0 }.Concat(Encoding.ASCII.GetBytes("Sine")).ToArray();
            // Header ID3, version 3.0, no flags and a size of 15; below 128 the synchsafe size
            // bytes equal the plain value.
            var header = new byte[] { (byte)'I', (byte)'D', (byte)'3', 3, 0, 0, 0, 0, 0, (byte)frame.Length };
            // Re-encodes without tags into the same out.wv; Signal is seeded, so the decode still
            // equals the pcm kept from the first file.
            var (plain, _) = Encode(dir, 2, 16, false);
            File.WriteAllBytes(tagged, header.Concat(frame).Concat(File.ReadAllBytes(plain)).ToArray());
            using (var reader = new WavPackFileReader(tagged))
            {
                Assert.Equal("Sine", reader.TrackInfo.Title);
                Assert.Equal(pcm, Tool.ReadAll(reader));
            }
        }

        // decorrelation terms (-f: 17, 18; -hhx3: the rest), hybrid lossy (against wvunpack's values), depths, float,
        // more channels (the first two, of a stereo block or of two mono blocks)
        [Theory]
        [InlineData(2, 16, false, "-f")]
        [InlineData(2, 16, false, "-hhx3")]
        [InlineData(2, 16, false, "-b3")]
        [InlineData(1, 8, false, "-hh")]
        [InlineData(1, 16, false, "-b3")]
        [InlineData(2, 24, false, "-x")]
        [InlineData(2, 32, false, "-h")]
        [InlineData(2, 32, false, "-b4")]
        [InlineData(2, 32, true, "-x")]
        [InlineData(2, 32, true, "-b4")]
        [InlineData(4, 16, false, "-h")]
        [InlineData(3, 16, false, "--channel-order=FC,LFE,BC")]
        public void Modes(int channels, int bits, bool isFloat, string mode)
        {
            var (wv, pcm) = Encode(Tool.TempDir(), channels, bits, isFloat, mode);
            int size = bits / 8, frame = size * channels;
            // Keeps the first two channels of each frame: with 4 channels of 16 bits, that is 4 of
            // every 8 bytes, while mono keeps everything.
            var expected = Enumerable.Range(0, pcm.Length / frame).SelectMany(i => pcm.Skip(i * frame).Take(size * Math.Min(2, channels))).ToArray();
            using (var reader = new WavPackFileReader(wv))
            {
                Assert.Equal(isFloat ? NAudio.Wave.WaveFormatEncoding.IeeeFloat : NAudio.Wave.WaveFormatEncoding.Pcm, reader.WaveFormat.Encoding);
                // Only the -b hybrid modes add a format entry.
                Assert.Equal(mode.StartsWith("-b"), reader.SourceInfo.ContainsKey("format"));
                CheckDecode(reader, expected);
            }
        }

        // DSD from a DFF file the test writes: fast and high modes, stereo and mono
        [Theory]
        [InlineData(2, "-f")]
        [InlineData(1, "-f")]
        [InlineData(2, "-h")]
        [InlineData(1, "-h")]
        public void Dsd(int channels, string mode)
        {
            var dir = Tool.TempDir();
            // 30000 bytes per channel, which is 240000 one-bit samples each.
            var dsd = new byte[30000 * channels];
            var state = new double[channels, 4]; // a second-order sigma-delta modulator: f1, f2, e1, e2
            for (int i = 0; i < dsd.Length * 8; i++)
            {
                // Bytes interleave by channel, so byte i/8 belongs to channel (i/8) % channels,
                // and bit i%8 of it is sample n of that channel.
                int c = i / 8 % channels, n = i / 8 / channels * 8 + i % 8;
                double x = 0.18 * Math.Sin(2 * Math.PI * (220 + 110 * c) * n / 2822400) + 0.075 * Math.Sin(2 * Math.PI * 3150 * n / 2822400 + c);
                // The filter mixes its last two values and the last two errors; the output bit y
                // is the sign of input plus filter, and the new error is y minus that sum.
                double f = state[c, 0] - 0.25 * state[c, 1] - state[c, 2] + 0.75 * state[c, 3], v = x + f, y = v >= 0 ? 1 : -1;
                state[c, 1] = state[c, 0];
                state[c, 0] = f;
                state[c, 3] = state[c, 2];
                state[c, 2] = y - v;
                // The earliest sample goes into the high bit.
                dsd[i / 8] |= (byte)(y > 0 ? 0x80 >> (i % 8) : 0);
            }
            // A DFF chunk: a four-character id, the size as 8 bytes reversed to big-endian on a
            // little-endian machine, then the body.
            byte[] Chunk(string id, byte[] body) => Encoding.ASCII.GetBytes(id).Concat(BitConverter.GetBytes((long)body.Length).Reverse()).Concat(body).ToArray();
            var ids = channels == 2 ? "SLFTSRGT" : "C   ";
            // PROP starts with SND and holds the rate 0x2B1100 = 2822400 big-endian, a two-byte
            // channel count with four-character ids, and CMPR: DSD with a counted name of 14
            // bytes, padded to an even length.
            var prop = Encoding.ASCII.GetBytes("SND ").Concat(Chunk("FS  ", new byte[] { 0, 0x2B, 0x11, 0 }))
                .Concat(Chunk("CHNL", new byte[] { 0, (byte)channels }.Concat(Encoding.ASCII.GetBytes(ids)).ToArray()))
                .Concat(Chunk("CMPR", Encoding.ASCII.GetBytes("DSD \x0Enot compressed\0"))).ToArray();
            var dff = Path.Combine(dir, "in.dff");
            // A FRM8 form of type DSD holding the version, the properties and the raw bits.
            File.WriteAllBytes(dff, Chunk("FRM8", Encoding.ASCII.GetBytes("DSD ").Concat(Chunk("FVER", new byte[] { 1, 5, 0, 0 }))
                .Concat(Chunk("PROP", prop)).Concat(Chunk("DSD ", dsd)).ToArray()));
            var wv = Path.Combine(dir, "out.wv");
            Tool.Run("wavpack", "-q", "-y", mode, dff, "-o", wv);
            using (var reader = new WavPackFileReader(wv))
            {
                Assert.Equal(2822400, reader.WaveFormat.SampleRate);
                // The reader gives the DSD bytes under this encoding tag at the one-bit rate, and
                // CheckDecode compares them with the bytes written.
                Assert.Equal(0xFFFA, (int)reader.WaveFormat.Encoding);
                CheckDecode(reader, dsd);
            }
        }
    }
}
