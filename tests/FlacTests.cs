/*
 * Checks FlacFileReader against the flac encoder: each test computes PCM with Tool.Signal, Encode
 * wraps it in an extensible WAV that states the real bit depth and runs flac with the test's
 * options, and Check compares the reader's length, its full decode and a read after a seek with
 * the source bytes. One test maps tags and the cue sheet, one covers depths, channel counts,
 * predictors and kinds of signal, and one builds blocks that each favour a different stereo
 * decorrelation.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace PureAudioPlayer.Tests
{
    public class FlacTests
    {
        private const int Rate = 44100;

        [Fact]
        public void PlaysTaggedTrackAndSeeks()
        {
            var pcm = Tool.Signal(Rate, 2, 16, 10000);
            // The tag keys mix upper and lower case, and the cue sheet value holds a newline so
            // that it comes back as two lines.
            var path = Encode(pcm, 2, 16, 16, "-T", "album=Album", "-T", "ARTIST=Artist", "-T", "ALBUMARTIST=Band",
                "-T", "DATE=2003-05-01", "-T", "TITLE=Song", "-T", "TRACKNUMBER=3", "-T", "TRACKTOTAL=9",
                "-T", "DISCNUMBER=1", "-T", "DISCTOTAL=2", "-T", "CUESHEET=FILE \"a.flac\" WAVE\n  TRACK 01 AUDIO");
            using (var reader = new FlacFileReader(path))
            {
                // FileInfo is the album level: its Title comes from album, its Artist from
                // ALBUMARTIST rather than ARTIST, its Year from the leading 2003 of DATE, and Disk
                // joins DISCNUMBER and DISCTOTAL as 1/2.
                Assert.Equal(("Album", "Band", (short)2003, "1/2"), (reader.FileInfo.Title, reader.FileInfo.Artist, reader.FileInfo.Year, reader.FileInfo.Disk));
                Assert.Equal(((byte)3, "Song", "Artist"), (reader.TrackInfo.Number, reader.TrackInfo.Title, reader.TrackInfo.Performer));
                Assert.Equal(9, reader.TrackCount);
                Assert.Equal(new[] { "FILE \"a.flac\" WAVE", "  TRACK 01 AUDIO" }, reader.CueInfo);
                Assert.Equal(16, reader.SourceWaveFormat.BitsPerSample);
                Check(reader, pcm);
            }
        }

        // Container bits, real bits, channels, signal, flac options: 12 and 20 bits come out shifted up into 16 and 24
        // like flac -d gives them; -0 codes fixed predictors, -8 and -l 32 LPC, noise verbatim, silence constant,
        // wasted: low bits zero
        [Theory]
        [InlineData(8, 8, 1, "signal", "-5")]
        [InlineData(16, 12, 2, "signal", "-5")]
        [InlineData(16, 16, 2, "signal", "-0")]
        [InlineData(16, 16, 6, "signal", "-8")]
        [InlineData(24, 20, 2, "signal", "-5")]
        [InlineData(24, 24, 2, "signal", "--lax -l 32")]
        [InlineData(16, 16, 2, "noise", "-5")]
        [InlineData(16, 16, 2, "silence", "-5")]
        [InlineData(16, 16, 2, "wasted", "-5")]
        public void DecodesBitExact(int container, int bits, int channels, string signal, string options)
        {
            var pcm = Tool.Signal(Rate, channels, container, 10000);
            if (signal == "noise")
                new Random(5).NextBytes(pcm);
            if (signal == "silence")
                Array.Clear(pcm);
            // Clears low bits in each sample's first byte, its least significant one in
            // little-endian order: a 16-bit container with 12 real bits gives the mask 0xFF << 4 =
            // 0xF0, wasted shifts three more for 0xF8, and 8 real bits in 8 shift by 0 and keep
            // the byte whole.
            for (var i = 0; i < pcm.Length; i += container / 8)
                pcm[i] &= (byte)(0xFF << (container - bits + (signal == "wasted" ? 3 : 0)));
            using (var reader = new FlacFileReader(Encode(pcm, channels, container, bits, options.Split(' '))))
            {
                // The reported depth is the real one, 12 or 20, while the bytes keep the container
                // width.
                Assert.Equal(bits, reader.SourceWaveFormat.BitsPerSample);
                Check(reader, pcm);
            }
        }

        // Frames where independent, left/side, right/side and mid/side each code smallest, picked by flac -m;
        // at 32 bits the side channel has 33
        [Theory]
        [InlineData(16)]
        [InlineData(32)]
        public void UndoesEachStereoDecorrelation(int bits)
        {
            const int block = 4096;
            var a = Tool.Signal(Rate, 2, bits, block * 4);
            var pcm = new byte[a.Length];
            var random = new Random(3);
            for (int i = 0, o = 0, n = bits / 8; i < block * 4; i++)
            {
                long p = bits == 16 ? BitConverter.ToInt16(a, o) : BitConverter.ToInt32(a, o), q = bits == 16 ? BitConverter.ToInt16(a, o + n) : BitConverter.ToInt32(a, o + n);
                // A random offset kept small against the signal: at 16 bits the shift of 16 leaves
                // -800 to 799, at 32 bits there is no shift and the full range of 800 << 16 either
                // way stays.
                long e = random.Next(-800 << 16, 800 << 16) >> (32 - bits);
                // Each 4096-frame block shapes the pair differently: block 0 keeps both channels,
                // block 1 puts right near left and block 2 left near right so their difference is
                // only e, and block 3 makes right nearly minus left so their sum is e.
                var (l, r) = (i / block) switch { 0 => (p, q), 1 => (p, p + e), 2 => (p + e, p), _ => (p, e - p) };
                for (var k = 0; k < n * 2; k++)
                    pcm[o++] = (byte)((k < n ? l : r) >> 8 * (k % n));
            }
            // -b makes each flac frame span exactly one of the four shapes.
            using (var reader = new FlacFileReader(Encode(pcm, 2, bits, bits, "-m", "-b", block.ToString())))
                Check(reader, pcm);
        }

        private static void Check(FlacFileReader reader, byte[] pcm)
        {
            Assert.Equal(pcm.Length, reader.Length);
            Assert.Equal(pcm, Tool.ReadAll(reader));
            // Half the data rounded down to whole frames, then seven frames on: with 40000 bytes
            // and BlockAlign 4 that is 20000 + 28 = 20028.
            var middle = pcm.Length / 2 / reader.BlockAlign * reader.BlockAlign + reader.BlockAlign * 7;
            reader.Position = middle;
            Assert.Equal(middle, reader.Position);
            Assert.Equal(pcm.Skip((int)middle).ToArray(), Tool.ReadAll(reader, 1000));
        }

        /// <summary>Encodes PCM with flac from a WAVE_FORMAT_EXTENSIBLE file that gives the real bits</summary>
        private static string Encode(byte[] pcm, int channels, int container, int bits, params string[] options)
        {
            var dir = Tool.TempDir();
            var wav = Path.Combine(dir, "in.wav");
            using (var w = new BinaryWriter(File.Create(wav)))
            {
                w.Write("RIFF"u8);
                // The RIFF size counts what follows it: 4 for WAVE, 8 + 40 for the fmt chunk and 8
                // for the data chunk header, so 60 plus the data.
                w.Write(60 + pcm.Length);
                w.Write("WAVEfmt "u8);
                w.Write(40);
                // A format tag of -2 is 0xFFFE, the extensible tag, whose 22-byte extension
                // carries the valid bits apart from the container width.
                w.Write((short)-2);
                w.Write((short)channels);
                w.Write(Rate);
                w.Write(Rate * channels * container / 8);
                w.Write((short)(channels * container / 8));
                w.Write((short)container);
                w.Write((short)22);
                w.Write((short)bits);
                // The speaker mask is chosen by channel count; any count other than six or two
                // gets 4.
                w.Write(channels == 6 ? 0x3F : channels == 2 ? 3 : 4);
                w.Write(new Guid("00000001-0000-0010-8000-00aa00389b71").ToByteArray());
                w.Write("data"u8);
                w.Write(pcm.Length);
                w.Write(pcm);
            }
            var flac = Path.Combine(dir, "out.flac");
            // Runs silent and overwriting, with the test's options placed before the input file.
            Tool.Run("flac", new[] { "-s", "-f", "-o", flac }.Concat(options).Append(wav).ToArray());
            return flac;
        }
    }
}
