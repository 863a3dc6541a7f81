/*
 * Opens a FLAC file and reads its Vorbis comment block into album details, single-track details, a
 * track count and any embedded cue sheet. All of this is done once in the constructor and stored
 * in read-only fields. The FileInfo and TrackInfo properties stay null when no matching tags are
 * found. The class also reports the size of the audio data and passes a byte rate on to the
 * underlying stream when that stream accepts one.
 */
using NAudio.Flac;
using System;
using System.Linq;

namespace PureAudioPlayer
{
    public sealed class FlacFileReader : FlacReader, IMetaInfo, ICueInfo, IDataSize, IBytesPerSecond
    {
        private readonly FlacMetadataVorbisComment _vorbis;
        private readonly FileInfo _fileInfo;
        private readonly TrackInfo _trackInfo;
        private readonly byte _trackCount;
        private readonly string[] _cue;

        public FlacFileReader(string fileName)
            : base(new CachedFileStream(fileName), fileName, FlacPreScanMethodMode.Async)
        {
            _vorbis = Metadata.FirstOrDefault(p => p.MetaDataType == FlacMetaDataType.VORBIS_COMMENT)
                as FlacMetadataVorbisComment;

            if (_vorbis != null && _vorbis.Comments.Count > 0)
            {
                FileInfo info = new FileInfo();
                string date;

                string keyForDate = null;

                // YEAR is checked after DATE, so YEAR wins when both are present.
                if (_vorbis.Comments.ContainsKey("DATE")) { keyForDate = "DATE"; }
                if (_vorbis.Comments.ContainsKey("YEAR")) { keyForDate = "YEAR"; }

                if (keyForDate != null)
                {
                    date = _vorbis.Comments[keyForDate];
                    // The year is read from the first four characters, or else the last four.
                    // "2003-05-01" gives 2003 from the start; "05.01.2003" fails at the start
                    // ("05.0") and gives 2003 from the end.
                    if (date != null
                        && date.Length >= 4
                        && !short.TryParse(date.Substring(0, 4), out info.Year))
                    {
                        short.TryParse(date.Substring(date.Length - 4, 4), out info.Year);
                    }
                }

                if (_vorbis.Comments.ContainsKey("ALBUM")) { info.Title = _vorbis.Comments["ALBUM"]; }
                // ALBUMTITLE overrides ALBUM, and ALBUMARTIST overrides ARTIST for the album. The
                // track performer still reads ARTIST.
                if (_vorbis.Comments.ContainsKey("ALBUMTITLE")) { info.Title = _vorbis.Comments["ALBUMTITLE"]; }
                if (_vorbis.Comments.ContainsKey("ARTIST")) { info.Artist = _vorbis.Comments["ARTIST"]; }
                if (_vorbis.Comments.ContainsKey("ALBUMARTIST")) { info.Artist = _vorbis.Comments["ALBUMARTIST"]; }

                byte disk;
                byte disks;

                // A disk label such as "1/2" is only set when both numbers parse and the total is
                // above one, so single-disc releases have no label.
                if (_vorbis.Comments.ContainsKey("DISCNUMBER")
                    && _vorbis.Comments.ContainsKey("DISCTOTAL")
                    && byte.TryParse(_vorbis.Comments["DISCNUMBER"], out disk)
                    && byte.TryParse(_vorbis.Comments["DISCTOTAL"], out disks)
                    && disks > 1)
                {
                    info.Disk = disk.ToString() + '/' + disks.ToString();
                }

                // Album details are published only if at least one field was found; otherwise
                // FileInfo stays null.
                if (info.Year > 0 || info.Title != null || info.Artist != null)
                {
                    _fileInfo = info;
                }

                TrackInfo track = new TrackInfo();

                if (_vorbis.Comments.ContainsKey("TRACKNUMBER")) { byte.TryParse(_vorbis.Comments["TRACKNUMBER"], out track.Number); }
                if (_vorbis.Comments.ContainsKey("TITLE")) { track.Title = _vorbis.Comments["TITLE"]; }
                if (_vorbis.Comments.ContainsKey("ARTIST")) { track.Performer = _vorbis.Comments["ARTIST"]; }

                if (track.Number > 0 || track.Title != null || track.Performer != null)
                {
                    _trackInfo = track;
                }

                if (_vorbis.Comments.ContainsKey("TRACKTOTAL"))
                {
                    byte.TryParse(_vorbis.Comments["TRACKTOTAL"], out _trackCount);
                }

                if (_vorbis.Comments.ContainsKey("CUESHEET"))
                {
                    // Split on '\n' only; CueFileReader trims any remaining '\r' from each line.
                    _cue = _vorbis.Comments["CUESHEET"].Split('\n');
                }
            }

            // Without a parsable TRACKTOTAL, the file counts as one track.
            if (_trackCount < 1)
            {
                _trackCount = 1;
            }
        }

        public FileInfo FileInfo
        {
            get { return _fileInfo; }
        }

        public TrackInfo TrackInfo
        {
            get { return _trackInfo; }
        }

        public TrackInfo[] TracksInfo => new TrackInfo[] { _trackInfo };
      
        public byte TrackCount
        {
            get { return _trackCount; }
        }

        public string[] CueInfo => _cue;

        /// <summary>
        /// Counts the bytes from where the audio frames begin to the end of the stream, excluding
        /// metadata blocks.
        /// </summary>
        public long DataSize => _stream.Length - _dataStartPosition;

        public void SetBytesPerSecond(int bytesPerSecond)
        {
            if (_stream is IBytesPerSecond)
            {
                (_stream as IBytesPerSecond).SetBytesPerSecond(bytesPerSecond);
            }
        }
    }
}
