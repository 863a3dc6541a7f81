/*
 * Builds DSDIFF, DSF and SACD ISO files byte by byte around the DSD that a DST-coded fixture
 * decodes to. It checks that DffFileReader, DsfFileReader and SacdIsoReader return that same DSD,
 * move seeks to the positions each format allows, and read ID3, DIIN and SACD text. Dsd decodes
 * the fixture once and is the reference for every test. AssertPcm adds ffmpeg's decode as a second
 * check. Chunk, Be, Le and Id3 are the pieces that WriteDff, WriteDsf and WriteIso put together.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using PureAudioPlayer.Dsd;
using Xunit;

namespace PureAudioPlayer.Tests
{
    /// <summary>
    /// DSF, DFF (DSD, DST) and SACD ISO readers on files written here, with the DSD that the DST fixture decodes to
    /// </summary>
    public class DsdTests
    {
        static readonly string Fixture = Path.Combine(AppContext.BaseDirectory, "dst-2ch-dsd64-0.4s.dff");
        /// <summary>
        /// 2822400 bits per second / 8 / 75 = 4704 bytes per channel per frame; two channels make
        /// 9408.
        /// </summary>
        const int Frame = 9408; // 1/75 s of 2-channel DSD64

        /// <summary>
        /// Decoded on first use and shared by all tests in the class.
        /// </summary>
        static readonly Lazy<byte[]> Dsd = new(() =>
        {
            using var reader = new DffFileReader(Fixture);
            return Tool.ReadAll(reader);
        });

        [Fact]
        public void DffDst()
        {
            // Pins the DST decoder's output to this known SHA-256 hash.
            Assert.Equal("be76172cb54e4c37d46e81f9f73556aae0dd7d27ac533856543bc71d9748a7dc", Convert.ToHexStringLower(SHA256.HashData(Dsd.Value)));

            using var reader = new DffFileReader(Fixture);
            reader.Position = 10 * Frame + 5000; // DSTI: to the frame's start
            Assert.Equal(10 * Frame, reader.Position);
            // Reading on from the snapped position must give the rest of the reference.
            Assert.Equal(Dsd.Value[(10 * Frame)..], Tool.ReadAll(reader));
        }

        [Fact]
        public void DffDstWithoutIndexAndUncodedFrame()
        {
            var frames = DstFrames();
            // Frame 5 is replaced by an uncoded frame: a leading 0 byte, then that frame's DSD
            // copied from the reference.
            frames[5] = [0, .. Dsd.Value.AsSpan(5 * Frame, Frame)]; // DST_coded 0: plain DSD
            // FRTE holds the frame count in 4 bytes and the rate of 75 in 2 bytes. No DSTI chunk
            // is written, so the file has no index.
            var dst = Chunk("DST ", [Chunk("FRTE", Be(frames.Count, 4), Be(75, 2)), .. frames.Select(f => Chunk("DSTF", f))]);
            var path = WriteDff("DST ", dst, Chunk("ID3 ", Id3("TIT2Song", "TPE1Singer", "TALBRecord", "TRCK3/9")));
            using var reader = new DffFileReader(path);
            Assert.Equal(("Song", "Singer", (byte)3, (byte)9), (reader.TrackInfo.Title, reader.TrackInfo.Performer, reader.TrackInfo.Number, reader.TrackCount));
            Assert.Equal("Record", reader.FileInfo.Title);

            var buffer = new byte[50000];
            Assert.Equal(buffer.Length, reader.Read(buffer, 0, buffer.Length));
            reader.Position = 0; // no index: stays where it is
            Assert.Equal(buffer.Length, reader.Position);
            // The whole stream, including the uncoded frame 5, must still equal the reference.
            Assert.Equal(Dsd.Value, buffer.Concat(Tool.ReadAll(reader)).ToArray());
        }

        [Fact]
        public void DffDsd()
        {
            // DIAR and DITI each start with a 4-byte text length. The 3-byte EMID forces a pad
            // byte, which the reader must skip.
            var path = WriteDff("DSD ", Chunk("DSD ", Dsd.Value), Chunk("DIIN", Chunk("EMID", A("odd")), Chunk("DIAR", Be(5, 4), A("Group")), Chunk("DITI", Be(4, 4), A("Tune"))));
            using var reader = new DffFileReader(path);
            Assert.Equal(("Tune", "Group"), (reader.FileInfo.Title, reader.FileInfo.Artist));
            Assert.Equal(Dsd.Value, Tool.ReadAll(reader));
            // Here an odd position moves up to the next even byte: 100001 becomes 100002.
            reader.Position = 100001;
            Assert.Equal(100002, reader.Position);
            Assert.Equal(Dsd.Value[100002..], Tool.ReadAll(reader));
            AssertPcm(path);
        }

        [Fact]
        public void Dsf()
        {
            var path = WriteDsf(Dsd.Value, Id3("TIT2Song", "TPE1Singer", "TALBRecord", "TYER2021", "TRCK2/5"));
            using var reader = new DsfFileReader(path);
            Assert.Equal(("Song", "Singer", (byte)2, (byte)5), (reader.TrackInfo.Title, reader.TrackInfo.Performer, reader.TrackInfo.Number, reader.TrackCount));
            Assert.Equal(("Record", (short)2021), (reader.FileInfo.Title, reader.FileInfo.Year));
            // 282240 DSD bytes are 141120 per channel, which needs 35 blocks of 4096. Two channels
            // give 35 * 8192.
            Assert.Equal(35 * 8192, reader.DataSize);
            Assert.Equal(Dsd.Value, Tool.ReadAll(reader));
            // Here an odd position drops to the even byte below: 150001 becomes 150000.
            reader.Position = 150001;
            Assert.Equal(150000, reader.Position);
            Assert.Equal(Dsd.Value[150000..], Tool.ReadAll(reader));
            AssertPcm(path);
        }

        [Theory]
        [InlineData(2)] // DSD 3 frames in 14 sectors
        [InlineData(3)] // DSD 3 in 16
        [InlineData(0)] // DST
        public void SacdIso(int format)
        {
            var dst = format == 0;
            // The DSD formats cut the reference into 30 frames of 9408 bytes. DST uses the
            // fixture's coded frames.
            var frames = dst ? DstFrames() : Enumerable.Range(0, 30).Select(i => Dsd.Value[(i * Frame)..((i + 1) * Frame)]).ToList();
            using var reader = new SacdIsoReader(WriteIso(frames, format));
            // SourceInfo has a "format" entry only for the DST image.
            Assert.Equal(dst, reader.SourceInfo.ContainsKey("format"));
            Assert.Equal(("Album", "Artist", (short)2024, "2/2"), (reader.FileInfo.Title, reader.FileInfo.Artist, reader.FileInfo.Year, reader.FileInfo.Disk));
            // Each track is 10 frames long, so starts are 0, 10 and 20 in 1/75 s units.
            Assert.Equal(new[] { "1 Title 1 Singer 1 0", "2 Title 2 Singer 2 10", "3 Title 3 Singer 3 20" },
                reader.TracksInfo.Select(t => $"{t.Number} {t.Title} {t.Performer} {Math.Round(t.Start.TotalSeconds * 75)}"));
            Assert.Equal(Dsd.Value, Tool.ReadAll(reader));

            Assert.True(reader.Track(2));
            AssertTrack(reader, 2);
            Assert.True(reader.Next());
            AssertTrack(reader, 3);
            Assert.False(reader.Next());
            Assert.True(reader.Prev());
            AssertTrack(reader, 2);
            Assert.True(reader.Prev());
            AssertTrack(reader, 1);
            Assert.False(reader.Prev());
            reader.Position = 100001; // DSD: to its sector, the frame begun before left out; DST: to the next access point
            // For DSD, position 100001 falls in the sector starting at byte 98784 (49 * 2016, or
            // 56 * 1764). That byte is inside frame 10, so output resumes at frame 11. For DST,
            // the next access point is at frame 20.
            Assert.Equal(Dsd.Value[((dst ? 20 : 11) * Frame)..], Tool.ReadAll(reader));
        }

        /// <summary>
        /// Reads half a frame after a track change. It checks that the bytes are the start of that
        /// track's 10-frame block and that the reader reports the track's number.
        /// </summary>
        static void AssertTrack(SacdIsoReader reader, int number)
        {
            var start = (number - 1) * 10 * Frame;
            var buffer = new byte[Frame / 2];
            Assert.Equal(buffer.Length, reader.Read(buffer, 0, buffer.Length));
            Assert.Equal(Dsd.Value[start..(start + buffer.Length)], buffer);
            Assert.Equal(number, reader.TrackInfo.Number);
        }

        static readonly Lazy<byte[]> FixturePcm = new(() => Pcm(Fixture));

        /// <summary>
        /// Decodes to interleaved signed 16-bit little-endian PCM on standard output.
        /// </summary>
        static byte[] Pcm(string path) => Tool.Run("ffmpeg", "-v", "error", "-i", path, "-f", "s16le", "-");

        /// <summary>ffmpeg hears the fixture's DSD in the file: PCM within 1 of the fixture's, past the first samples</summary>
        static void AssertPcm(string path)
        {
            var pcm = Pcm(path);
            Assert.Equal(FixturePcm.Value.Length, pcm.Length);
            // Starts at byte 64 and steps by one 16-bit sample, allowing a difference of 1 either
            // way.
            for (var i = 64; i < pcm.Length; i += 2)
                Assert.InRange(BitConverter.ToInt16(pcm, i) - BitConverter.ToInt16(FixturePcm.Value, i), -1, 1);
        }

        static byte[] A(string text) => Encoding.ASCII.GetBytes(text);

        /// <summary>
        /// Writes the most significant byte first, so Be(75, 2) gives {0, 75}.
        /// </summary>
        static byte[] Be(long value, int size) => Enumerable.Range(0, size).Select(i => (byte)(value >> (8 * (size - 1 - i)))).ToArray();

        /// <summary>
        /// Takes the first size bytes of BitConverter's output, which are the low-order ones on a
        /// little-endian machine.
        /// </summary>
        static byte[] Le(long value, int size) => BitConverter.GetBytes(value)[..size];

        static string Save(string name, byte[] data)
        {
            var path = Path.Combine(Tool.TempDir(), name);
            File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>A DSDIFF chunk: id, 64-bit big-endian size, data, a pad byte after odd data</summary>
        static byte[] Chunk(string id, params byte[][] parts)
        {
            var data = parts.SelectMany(p => p).ToArray();
            // The size field counts only the data. An odd length such as 3 gets one zero pad byte
            // after it.
            return [.. A(id), .. Be(data.Length, 8), .. data, .. new byte[data.Length & 1]];
        }

        /// <summary>ID3v2.3 tag of Latin-1 text frames, each given as its id and text</summary>
        static byte[] Id3(params string[] frames)
        {
            // The first four characters are the frame id. The size is the text length + 1 for the
            // encoding byte. Two zero flag bytes and encoding 0 (Latin-1) come before the text.
            var body = frames.SelectMany(f => (byte[])[.. A(f[..4]), .. Be(f.Length - 3, 4), 0, 0, 0, .. A(f[4..])]).ToArray();
            // Version 3.0 with no flags. The body length is stored as four 7-bit bytes, so a
            // 200-byte body gives 0, 0, 1, 72.
            return [.. A("ID3"), 3, 0, 0, .. Enumerable.Range(0, 4).Select(i => (byte)((body.Length >> (21 - 7 * i)) & 127)), .. body];
        }

        /// <summary>The fixture's DST frames (the DSTF chunks in its 'DST ' chunk, bytes 126 to 101012)</summary>
        static List<byte[]> DstFrames()
        {
            var file = File.ReadAllBytes(Fixture);
            var frames = new List<byte[]>();
            // Walks the chunks: a 4-byte id, an 8-byte size, the data, and a pad byte after odd
            // data. It keeps only the chunks whose id ends in 'F'.
            for (var p = 126; p < 101012;)
            {
                var size = (int)BinaryPrimitives.ReadInt64BigEndian(file.AsSpan(p + 4));
                if (file[p + 3] == 'F')
                    frames.Add(file[(p + 12)..(p + 12 + size)]);
                p += 12 + size + (size & 1);
            }
            return frames;
        }

        static string WriteDff(string compression, byte[] sound, params byte[][] chunks)
        {
            // The SND properties: a 2822400 Hz rate, two channels labelled SLFT and SRGT, and the
            // compression id followed by a name of length 3.
            var prop = Chunk("PROP", A("SND "), Chunk("FS  ", Be(2822400, 4)), Chunk("CHNL", Be(2, 2), A("SLFTSRGT")),
                Chunk("CMPR", A(compression), [3], A("raw")), Chunk("ABSS", Be(0, 8)));
            // The FRM8 size comes from Chunk, so it covers the form type and every chunk after it.
            return Save("a.dff", Chunk("FRM8", [A("DSD "), Chunk("FVER", Be(0x01050000, 4)), prop, sound, .. chunks]));
        }

        /// <summary>DSF: blocks of 4096 bytes a channel, LSB first, the last block padded; ID3v2 at the end</summary>
        static string WriteDsf(byte[] dsd, byte[] id3)
        {
            // Each channel's bytes are rounded up to whole 4096-byte blocks. Two channels make
            // 8192 bytes per block pair, and the padding stays zero.
            var data = new byte[(dsd.Length / 2 + 4095) / 4096 * 8192];
            for (var i = 0; i < dsd.Length; i++)
            {
                var b = 0;
                for (var bit = 0; bit < 8; bit++)
                    b |= ((dsd[i] >> bit) & 1) << (7 - bit);
                // Byte i belongs to channel i % 2 at per-channel offset i / 2. That offset lies in
                // block pair i / 8192, at place i / 2 % 4096 within its channel's 4096 bytes.
                data[i / 8192 * 8192 + i % 2 * 4096 + i / 2 % 4096] = (byte)b;
            }
            // Header sizes: "DSD " 28, "fmt " 52 and "data" 12, which sum to 92. The fmt fields
            // give 2 channels, 1 bit per sample, per-channel sample count dsd.Length / 2 * 8, and
            // a block size of 4096. The ID3 tag pointer is 92 + data.Length.
            return Save("a.dsf", [.. A("DSD "), .. Le(28, 8), .. Le(92 + data.Length + id3.Length, 8), .. Le(92 + data.Length, 8),
                .. A("fmt "), .. Le(52, 8), .. Le(1, 4), .. Le(0, 4), .. Le(2, 4), .. Le(2, 4), .. Le(2822400, 4), .. Le(1, 4),
                .. Le(dsd.Length / 2 * 8, 8), .. Le(4096, 4), .. Le(0, 4), .. A("data"), .. Le(12 + data.Length, 8), .. data, .. id3]);
        }

        /// <summary>
        /// SACD image of disc 2 of 2 (track offset 3), 2048-byte sectors: master TOC at 510 and its text at 511; the 2-channel area TOC at 540 with
        /// track lists at 541 and 542, for DST the access list at 545 (an entry each 10 frames), track text at 545
        /// (DST: 577); audio sectors from 580: a header byte, packet infos, frame infos (time codes), 2016 (3 in 16:
        /// 1764) bytes of frame data, a padding packet. Tracks of 10 frames each.
        /// </summary>
        static string WriteIso(List<byte[]> frames, int format)
        {
            var (dst, payload) = (format == 0, format == 3 ? 1764 : 2016);
            var audio = frames.SelectMany(f => f).ToArray();
            var starts = new List<int> { 0 };
            foreach (var f in frames)
                starts.Add(starts[^1] + f.Length);
            // The sector count rounds up, so the last sector may hold fewer payload bytes.
            var sectors = (audio.Length + payload - 1) / payload;
            var text = dst ? 577 : 545;
            var image = new byte[(580 + sectors) * 2048];
            // Writes data at the given byte offset within a 2048-byte sector of the image.
            void Put(int sector, int offset, params byte[] data) => data.CopyTo(image, sector * 2048 + offset);
            // Minutes, seconds and frames at 75 per second (4500 per minute), plus a zero byte.
            // Frame 10 gives 0, 0, 10, 0.
            byte[] Time(int frame) => [(byte)(frame / 4500), (byte)(frame / 75 % 60), (byte)(frame % 75), 0];

            Put(510, 0, [.. A("SACDMTOC"), 1, 20, 0, 0, 0, 0, 0, 0, 0, 2, 0, 2, 0, 0, 0, 0, .. A("CAT-1".PadRight(16))]);
            Put(510, 64, Be(540, 4));
            Put(510, 84, Be(text - 539, 2));
            Put(510, 120, [.. Be(2024, 2), 5, 6, 0, 0, 0, 0, 1]);
            Put(511, 0, [.. A("SACDText"), 0, 0, 0, 0, 0, 0, 0, 0, .. Be(64, 2), .. Be(80, 2), .. Be(96, 2)]);
            Put(511, 64, A("Album"));
            Put(511, 80, A("Artist"));
            Put(511, 96, A("Publisher"));

            Put(540, 0, [.. A("TWOCHTOC"), 1, 20, .. Be(text - 539, 2)]);
            Put(540, 20, 4, (byte)format);
            Put(540, 32, 2);
            // The area's audio runs from sector 580 to the last sector used.
            Put(540, 64, [.. Time(frames.Count)[..3], 0, 3, 3, 0, 0, .. Be(580, 4), .. Be(580 + sectors - 1, 4), 1]);
            Put(540, 128, [.. Be(text - 540, 2), 0, 0, 0, (byte)(dst ? 5 : 0)]);
            Put(541, 0, A("SACDTRL1"));
            Put(542, 0, A("SACDTRL2"));
            Put(545, 0, dst ? [.. A("SACD_ACC"), 0, 3, 10] : []);
            Put(text, 0, A("SACDTTxt"));
            for (var t = 0; t < 3; t++)
            {
                // A track starts in the sector holding its first byte: 580 + byte offset /
                // payload.
                Put(541, 8 + 4 * t, Be(580 + starts[10 * t] / payload, 4));
                // The track's sector count runs from the sector of its first byte to the sector of
                // its last byte.
                Put(541, 1028 + 4 * t, Be((starts[10 * t + 10] - 1) / payload - starts[10 * t] / payload + 1, 4));
                Put(542, 8 + 4 * t, Time(10 * t));
                Put(542, 1028 + 4 * t, Time(10));
                // DST only: one 5-byte access entry per track, pointing at the track's start
                // sector.
                Put(545, 16 + 5 * t, dst ? Be(580 + starts[10 * t] / payload, 5) : []);
                Put(text, 8 + 2 * t, Be(64 + 64 * t, 2));
                // Each track's text holds two items, title then performer, each null-terminated.
                Put(text, 64 + 64 * t, [2, 0, 0, 0, 1, 0x20, .. A($"Title {t + 1}"), 0, 0, 2, 0x20, .. A($"Singer {t + 1}"), 0]);
            }

            for (var s = 0; s < sectors; s++)
            {
                var packets = new List<byte[]>();
                var infos = new List<byte[]>();
                // Splits this sector's payload into packets at frame boundaries, so no packet
                // spans two frames.
                for (int p = s * payload, end = Math.Min(p + payload, audio.Length); p < end;)
                {
                    var k = starts.FindLastIndex(x => x <= p);
                    // A packet ends at whichever comes first, the sector's payload end or the next
                    // frame's start.
                    var size = Math.Min(end, starts[k + 1]) - p;
                    // The flag 0x80 marks a packet that begins a frame. Type 2 sits in bits 3 to
                    // 5, and the length takes the low 3 bits plus the next byte.
                    packets.Add([(byte)((p == starts[k] ? 0x80 : 0) | 2 << 3 | size >> 8), (byte)size]);
                    if (p == starts[k])
                        infos.Add(Time(k)[..(dst ? 4 : 3)]);
                    p += size;
                }
                // The header is 1 byte, plus 2 per audio packet, 2 for the padding packet, and the
                // frame infos.
                var header = 1 + 2 * packets.Count + 2 + infos.Sum(i => i.Length);
                // The padding fills the sector to 2048. Short final sectors get more of it.
                var padding = 2048 - header - Math.Min(payload, audio.Length - s * payload);
                // The header byte holds the packet count including padding in its top 3 bits, the
                // frame info count from bit 2, and the DST flag in bit 0. Type 7 marks the padding
                // packet.
                Put(580 + s, 0, [(byte)((packets.Count + 1) << 5 | infos.Count << 2 | (dst ? 1 : 0)), .. packets.SelectMany(x => x),
                    (byte)(7 << 3 | padding >> 8), (byte)padding, .. infos.SelectMany(x => x), .. audio.AsSpan(s * payload, 2048 - header - padding)]);
            }
            return Save("a.iso", image);
        }
    }
}
