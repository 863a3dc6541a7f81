/*
 * Checks the remaining readers and tag parsers with generated files: MP3 files made by ffmpeg from
 * a one-second WAV are compared with ffmpeg's own decode and with their ID3v2 or appended ID3v1
 * tags, a WAV is read in chunks and after forward and backward seeks, a cue sheet is parsed for
 * titles, track lengths and lookups by time, an M3U playlist for its title and paths, and an APE
 * tag built byte by byte for its converted fields. Source supplies the temporary folder, the
 * 16-bit stereo signal and its WAV used by the audio tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using NAudio.Wave;
using PureAudioPlayer.Tag;
using Xunit;

namespace PureAudioPlayer.Tests
{
    public class ReadersTests
    {
        private static (string dir, byte[] pcm, string wav) Source(int frames = 44100)
        {
            var dir = Tool.TempDir();
            var pcm = Tool.Signal(44100, 2, 16, frames);
            return (dir, pcm, Tool.WriteWav(Path.Combine(dir, "in.wav"), pcm, 44100, 2, 16));
        }

        [Fact]
        public void Mp3PlaysWithLengthRateModeAndTags()
        {
            var (dir, _, wav) = Source();
            var vbr = Path.Combine(dir, "vbr.mp3");
            var cbr = Path.Combine(dir, "cbr.mp3");
            // The VBR file gets ID3v2.3 tags, including a track number with a total, 3/9.
            var tags = new[] { "-id3v2_version", "3", "-metadata", "title=Song", "-metadata", "artist=Band", "-metadata", "album=Record",
                               "-metadata", "date=2001", "-metadata", "track=3/9" };
            Tool.Run("ffmpeg", new[] { "-v", "error", "-i", wav, "-c:a", "libmp3lame", "-q:a", "2" }.Concat(tags).Append(vbr).ToArray());
            // The CBR file gets no ID3v2 tag, so its only tag is the ID3v1 block appended next.
            Tool.Run("ffmpeg", "-v", "error", "-i", wav, "-c:a", "libmp3lame", "-b:a", "128k", "-id3v2_version", "0", cbr);
            // A 128-byte ID3v1.1 tag: TAG, then the title at offset 3, artist at 33, album at 63
            // and year at 93, with the zero byte at 125 and the track number at 126 marking the
            // 1.1 layout.
            var id3v1 = new byte[128];
            Encoding.ASCII.GetBytes("TAGOld").CopyTo(id3v1, 0);
            Encoding.ASCII.GetBytes("Oldies").CopyTo(id3v1, 33);
            Encoding.ASCII.GetBytes("Vinyl").CopyTo(id3v1, 63);
            Encoding.ASCII.GetBytes("1977").CopyTo(id3v1, 93);
            id3v1[126] = 5;
            using (var file = new FileStream(cbr, FileMode.Append))
                file.Write(id3v1);

            using (var reader = new MP3FileReader(vbr))
            {
                var expected = Tool.Run("ffmpeg", "-v", "error", "-i", vbr, "-f", "s16le", "-");
                // Only the VBR file reports a format entry, with the value VBR; the CBR file has
                // none, as checked below.
                Assert.Equal("VBR", reader.SourceInfo["format"]);
                // Exactly one second of 16-bit stereo, 176400 bytes; the expected decode is cut to
                // that length in case ffmpeg gives more.
                Assert.Equal(44100 * 4, reader.Length);
                Assert.Equal(expected.Take((int)reader.Length).ToArray(), Tool.ReadAll(reader, 12288));
                // Byte position 40000 is frame 10000, and the next 4000 bytes must match ffmpeg's
                // output from the same point.
                reader.Position = 40000;
                Assert.Equal(expected.Skip(40000).Take(4000).ToArray(), Tool.ReadAll(reader, 12288).Take(4000).ToArray());

                using (var file = File.OpenRead(vbr))
                {
                    var tag = Id3v2Tag.ReadTag(file);
                    // DataSize is the file length less the leading ID3v2 tag.
                    Assert.Equal(file.Length - tag.Length, reader.DataSize);
                    // The parser takes the tag body and its major version; Convert splits the
                    // frames into album-level file info, track info and the track total.
                    new ID3v2Parser(tag.TagData, tag.Version[0]).ParseTag().Convert(out var fileInfo, out var trackInfo, out var count);
                    Assert.Equal(("Record", "Band", (short)2001), (fileInfo.Title, fileInfo.Artist, fileInfo.Year));
                    Assert.Equal(("Song", "Band", (byte)3, (byte)9), (trackInfo.Title, trackInfo.Performer, trackInfo.Number, count));
                }
            }

            using (var reader = new MP3FileReader(cbr))
            {
                Assert.False(reader.SourceInfo.ContainsKey("format"));
                // The CBR length is only held to within 4608 bytes either way, 1152 frames of 4
                // bytes, the sample count of one MP3 frame at this rate.
                Assert.InRange(reader.Length, 44100 * 4 - 4608, 44100 * 4 + 4608);
                using (var file = File.OpenRead(cbr))
                {
                    Assert.Null(Id3v2Tag.ReadTag(file));
                    ID3v1Tag.Read(file).Convert(out var fileInfo, out var trackInfo, out var count);
                    Assert.Equal(("Vinyl", "Oldies", (short)1977), (fileInfo.Title, fileInfo.Artist, fileInfo.Year));
                    // ID3v1 carries no track total, and the expected count is 1.
                    Assert.Equal(("Old", (byte)5, (byte)1), (trackInfo.Title, trackInfo.Number, count));
                    // Here DataSize drops the 128 trailing tag bytes.
                    Assert.Equal(file.Length - 128, reader.DataSize);
                }
            }
        }

        [Fact]
        public void WaveReadsThroughItsCachedStreamAndSeeks()
        {
            // 300000 frames give 1200000 bytes, far more than any single read.
            var (_, pcm, wav) = Source(300000);
            using (var reader = new WaveFileReader(wav))
            {
                // Sets three times the stream's own rate of 176400 bytes per second before
                // reading.
                reader.SetBytesPerSecond(44100 * 4 * 3);
                Assert.Equal(pcm, Tool.ReadAll(reader, 12288));
                // A forward seek to a frame-aligned offset near the end, then the rest in
                // 4096-byte reads.
                reader.Position = 1000004;
                Assert.Equal(pcm.Skip(1000004).ToArray(), Tool.ReadAll(reader, 4096));
                // Then back near the start after reading to the end, so a backward seek is also
                // checked.
                reader.Position = 8;
                Assert.Equal(pcm.Skip(8).Take(100).ToArray(), Tool.ReadAll(reader, 12288).Take(100).ToArray());
            }
        }

        /// <summary>
        /// The date holds two years and the first, 1999, is expected; the doubled single quotes in
        /// the title come back as double quotes; track 2 has an INDEX 00 before its INDEX 01.
        /// </summary>
        private const string Cue = "REM DATE 1999 / 2001\nPERFORMER \"Band\"\nTITLE \"Album ''Live''\"\nFILE \"disc.flac\" WAVE\n" +
                                   "  TRACK 01 AUDIO\n    TITLE \"One\"\n    INDEX 01 00:00:00\n" +
                                   "  TRACK 02 AUDIO\n    TITLE \"Two\"\n    PERFORMER \"Guest\"\n    INDEX 00 01:00:00\n    INDEX 01 01:02:30\n" +
                                   "  TRACK 03 AUDIO\n    TITLE \"Three\"\n    INDEX 01 03:00:00\n";

        [Fact]
        public void CueGivesTracksLengthsAndNavigation()
        {
            var dir = Tool.TempDir();
            File.WriteAllText(Path.Combine(dir, "disc.cue"), Cue);
            // Given the audio path, the reader finds disc.cue written beside it; the five minutes
            // are the whole file's length, which ends the last track.
            var cue = new CueFileReader(Path.Combine(dir, "disc.flac"), TimeSpan.FromMinutes(5));

            Assert.Equal(("Album \"Live\"", "Band", (short)1999), (cue.FileInfo.Title, cue.FileInfo.Artist, cue.FileInfo.Year));
            Assert.Equal(3, cue.TrackCount);
            Assert.Equal(new[] { "One/Band", "Two/Guest", "Three/Band" }, cue.TracksInfo.Select(t => t.Title + "/" + t.Performer));
            // Track starts come from INDEX 01 in minutes:seconds:frames at 75 frames a second, so
            // 01:02:30 is 62.4 s; each length runs to the next start or the five-minute end: 62.4,
            // 180 - 62.4 = 117.6 and 300 - 180 = 120.
            Assert.Equal(new[] { 62.4, 117.6, 120 }, cue.TracksInfo.Select(t => t.Length.TotalSeconds));
            var at = TimeSpan.FromSeconds(100);
            // At 100 s, inside track 2 (62.4 to 180 s), the previous, current and next tracks are
            // 1, 2 and 3.
            Assert.Equal(new byte[] { 1, 2, 3 }, new[] { cue.GetPrevTrackInfo(at), cue.GetTrackInfo(at), cue.GetNextTrackInfo(at) }.Select(t => t.Number));
            // There is no track before the first, and none after the last at 4 minutes.
            Assert.Null(cue.GetPrevTrackInfo(TimeSpan.Zero));
            Assert.Null(cue.GetNextTrackInfo(TimeSpan.FromMinutes(4)));
            // Lookup by number is one-based and gives null past the last track.
            Assert.Equal("Three", cue.GetTrackInfo(3).Title);
            Assert.Null(cue.GetTrackInfo(4));

            File.WriteAllText(Path.Combine(dir, "other.wav.cue"), Cue);
            // A sheet named other.wav.cue whose FILE line names disc.flac is rejected with
            // ArgumentException, while a missing sheet gives FileNotFoundException.
            Assert.Throws<ArgumentException>(() => new CueFileReader(Path.Combine(dir, "other.wav"), TimeSpan.FromMinutes(5)));
            Assert.Throws<FileNotFoundException>(() => new CueFileReader(Path.Combine(dir, "none.wav"), TimeSpan.FromMinutes(5)));
            // The constructor taking lines parses the same text without any file.
            Assert.Equal(3, new CueFileReader(Cue.Split('\n'), TimeSpan.FromMinutes(5)).TrackCount);
        }

        [Fact]
        public void M3uListsFilesBesideIt()
        {
            var dir = Tool.TempDir();
            var m3u = Path.Combine(dir, "list.m3u8");
            // The playlist mixes an #EXTINF line, a relative path, an empty line, an absolute path
            // and a CRLF ending; only the two paths become files, the relative one joined to the
            // playlist's folder.
            File.WriteAllText(m3u, "#EXTM3U\n#PLAYLIST: \"Evening\"\n#EXTINF:10,One\na/one.flac\n\n/music/two.mp3\r\n");
            var reader = new M3UFileReader(m3u);

            // The title comes from #PLAYLIST with its leading space and quotes dropped.
            Assert.Equal("Evening", reader.Title);
            Assert.Equal(new[] { Path.Combine(dir, "a/one.flac"), "/music/two.mp3" }, reader.Files);
            // Is goes by the extension regardless of case.
            Assert.True(M3UFileReader.Is("X.M3U"));
            Assert.False(M3UFileReader.Is("x.cue"));
        }

        /// <summary>
        /// Builds an APEv2 tag with a footer and no header: each item is the value length, the
        /// flags, the key ended by a zero byte and the UTF-8 value; the 32-byte footer holds
        /// APETAGEX, version 2000, the size of items plus footer, the item count, zero flags and
        /// eight reserved bytes.
        /// </summary>
        private static byte[] ApeTagBytes(params (string key, string value, int flags)[] items)
        {
            var body = new MemoryStream();
            var writer = new BinaryWriter(body);
            foreach (var (key, value, flags) in items)
            {
                var data = Encoding.UTF8.GetBytes(value);
                writer.Write(data.Length);
                writer.Write(flags);
                writer.Write(Encoding.ASCII.GetBytes(key + "\0"));
                writer.Write(data);
            }
            var footer = new BinaryWriter(new MemoryStream());
            footer.Write(Encoding.ASCII.GetBytes("APETAGEX"));
            footer.Write(2000);
            footer.Write((int)body.Length + 32);
            footer.Write(items.Length);
            footer.Write(0);
            footer.Write(0L);
            return body.ToArray().Concat(((MemoryStream)footer.BaseStream).ToArray()).ToArray();
        }

        [Fact]
        public void ApeTagAtTheEndConvertsToTags()
        {
            // A hundred zero bytes lie before the tag, so it has to be found from the stream's
            // end.
            var bytes = new byte[100].Concat(ApeTagBytes(("Album", "Record", 0), ("Artist", "Band", 0), ("AlbumArtist", "Various", 0),
                ("Year", "05.05.2003", 0), ("Title", "Song", 0), ("Track", "4/12", 0), ("DiscNumber", "2", 0), ("DiscTotal", "3", 0),
                ("Cuesheet", "FILE \"x.ape\" WAVE\nTRACK 01 AUDIO", 0), ("Cover Art (Front)", "jpeg", 2))).ToArray();
            var tag = ApeTag.ReadTagAtEnd(new MemoryStream(bytes));
            tag.Convert(out var fileInfo, out var trackInfo, out var count, out var cue);

            // AlbumArtist rather than Artist fills the file artist, 05.05.2003 gives the year
            // 2003, and DiscNumber with DiscTotal gives 2/3.
            Assert.Equal(("Record", "Various", (short)2003, "2/3"), (fileInfo.Title, fileInfo.Artist, fileInfo.Year, fileInfo.Disk));
            Assert.Equal(("Song", "Band", (byte)4, (byte)12), (trackInfo.Title, trackInfo.Performer, trackInfo.Number, count));
            Assert.Equal(2, cue.Length);
            // Flags 2 mark the cover item as binary, and the test expects it left out of Data,
            // whose keys are upper case.
            Assert.False(tag.Data.ContainsKey("COVER ART (FRONT)"));

            // Bytes with no APETAGEX footer give null.
            Assert.Null(ApeTag.ReadTagAtEnd(new MemoryStream(new byte[200])));
            ApeTag.ReadTagAtEnd(new MemoryStream(ApeTagBytes(("Title", "Only", 0)))).Convert(out fileInfo, out trackInfo, out count, out cue);
            // With only a title, the track count is 1 and there is neither file info nor a cue
            // sheet.
            Assert.Equal(("Only", (byte)1), (trackInfo.Title, count));
            Assert.Null(fileInfo);
            Assert.Null(cue);
        }
    }
}
