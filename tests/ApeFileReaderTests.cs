/*
 * Checks ApeFileReader against audio encoded by the jmac tool. Full and seeked reads must match
 * the source PCM byte for byte. Fields from an appended APEv2 footer must appear in TrackInfo and
 * FileInfo. Each tested level, channel count, bit depth and special frame kind must decode
 * exactly. Encode writes a WAV and converts it in a temporary folder, and AppendApeTag then
 * extends that file in place, so tagging must come after encoding.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace PureAudioPlayer.Tests
{
    public class ApeFileReaderTests
    {
        /// <summary>
        /// Returns the path of the new .ape file. The level is appended to the jmac command, so
        /// level 2 gives "c2", and the source WAV is always 44100 Hz.
        /// </summary>
        private static string Encode(byte[] pcm, int channels, int bits, int level)
        {
            var dir = Tool.TempDir();
            var ape = Path.Combine(dir, "a.ape");
            Tool.Run("jmac", "c" + level, Tool.WriteWav(Path.Combine(dir, "a.wav"), pcm, 44100, channels, bits), ape);
            return ape;
        }

        /// <summary>An APEv2 tag with a footer only, at the end of the file</summary>
        private static void AppendApeTag(string path, params string[] keyValues)
        {
            var items = new MemoryStream();
            var writer = new BinaryWriter(items);
            // Arguments come as key, value pairs. Each item is a 32-bit value length, 32-bit flags
            // of 0, a null-terminated ASCII key, then the UTF-8 value, all little-endian as
            // BinaryWriter writes them.
            for (var i = 0; i < keyValues.Length; i += 2)
            {
                var value = Encoding.UTF8.GetBytes(keyValues[i + 1]);
                writer.Write(value.Length);
                writer.Write(0);
                writer.Write(Encoding.ASCII.GetBytes(keyValues[i] + "\0"));
                writer.Write(value);
            }
            writer.Write(Encoding.ASCII.GetBytes("APETAGEX"));
            writer.Write(2000);
            // By this point the stream also holds the 12 bytes of preamble and version, so this
            // gives the item bytes plus the 32-byte footer. For example, 100 item bytes give 112 +
            // 32 - 12 = 132.
            writer.Write((int)items.Length + 32 - 12);
            writer.Write(keyValues.Length / 2);
            // The flags and reserved bytes finish the footer at 8 + 4 + 4 + 4 + 12 = 32 bytes.
            writer.Write(new byte[12]);
            using (var file = new FileStream(path, FileMode.Append))
                file.Write(items.ToArray());
        }

        /// <summary>
        /// Asserts that a single Read call fills the whole requested count, not just part of it.
        /// </summary>
        private static byte[] Read(ApeFileReader reader, int count)
        {
            var buffer = new byte[count];
            Assert.Equal(count, reader.Read(buffer, 0, count));
            return buffer;
        }

        [Fact]
        public void ReadsSeeksAndTags()
        {
            // Two frames of 73728 blocks; the second starts off a word boundary
            var pcm = Tool.Signal(44100, 2, 16, 80000);
            var ape = Encode(pcm, 2, 16, 2);
            AppendApeTag(ape, "Title", "Song", "Album", "Disc", "Year", "2001", "Track", "3/9");
            // ffmpeg's decode of the tagged file serves as an outside check that the encoding
            // itself is lossless.
            Assert.Equal(pcm, Tool.Run("ffmpeg", "-v", "error", "-i", ape, "-f", "s16le", "-"));

            using (var reader = new ApeFileReader(ape))
            {
                Assert.Equal(pcm.Length, reader.Length);
                Assert.Equal(pcm, Tool.ReadAll(reader));

                // Each stereo 16-bit frame is 4 bytes, so this lands 3 bytes into frame 75000,
                // which lies in the second APE frame. The expected data begins at 75000 * 4, so
                // the odd offset is rounded down to the frame start.
                reader.Position = 75000 * 4 + 3;
                Assert.Equal(pcm.Skip(75000 * 4).ToArray(), Tool.ReadAll(reader));
                reader.Position = 1000 * 4;
                Assert.Equal(pcm.Skip(1000 * 4).Take(4000).ToArray(), Read(reader, 4000));

                Assert.Equal("Song", reader.TrackInfo.Title);
                // "3/9" splits into track number 3 and a track count of 9, while Album fills
                // FileInfo.Title.
                Assert.Equal(3, reader.TrackInfo.Number);
                Assert.Equal(9, reader.TrackCount);
                Assert.Equal("Disc", reader.FileInfo.Title);
                Assert.Equal(2001, reader.FileInfo.Year);
                // Level 2 is reported by name, not by number.
                Assert.Equal("Normal", reader.SourceInfo["Compression Level"]);
            }
        }

        /// <summary>
        /// Each level's filters, mono and stereo, 16 and 24 bit, and the special frames:
        /// kind 1 both channels the same (pseudo-stereo), kind 2 silence
        /// </summary>
        [Theory]
        [InlineData(1, 2, 16, 0)]
        [InlineData(3, 1, 16, 0)]
        [InlineData(4, 2, 16, 0)]
        [InlineData(5, 2, 24, 0)]
        [InlineData(2, 1, 24, 0)]
        [InlineData(3, 2, 16, 1)]
        [InlineData(2, 2, 16, 2)]
        public void DecodesBitExact(int level, int channels, int bits, int kind)
        {
            var frames = 10000;
            var pcm = Tool.Signal(44100, kind == 1 ? 1 : channels, bits, frames);
            if (kind == 1)
                pcm = Enumerable.Range(0, frames).SelectMany(i => pcm.Skip(i * 2).Take(2).Concat(pcm.Skip(i * 2).Take(2))).ToArray();
            // Kind 2 keeps the length but zeroes every byte.
            if (kind == 2)
                pcm = new byte[pcm.Length];

            using (var reader = new ApeFileReader(Encode(pcm, channels, bits, level)))
                Assert.Equal(pcm, Tool.ReadAll(reader));
        }
    }
}
