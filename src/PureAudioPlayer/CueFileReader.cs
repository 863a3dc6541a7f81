/*
 * Parses a cue sheet into album details and a list of tracks with start times and lengths, then
 * reports which track is playing at a given position. Both constructors pass lines to Parse, which
 * fills the shared _fileInfo and _files, then require exactly one FILE entry and flatten its
 * tracks into _tracks. Each track's length is the gap to the next INDEX 01 start, and the last
 * track runs to the supplied total duration. Position lookups walk _tracks in order and return the
 * previous, current and next entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PureAudioPlayer
{
    public sealed class CueFileReader : IMetaInfo
    {
        public const string Cue = ".cue";
        private readonly CueTrackInfo[] _tracks;
        /// <summary>
        /// Filled by header lines that come before the first FILE entry, and exposed as-is through
        /// the FileInfo property.
        /// </summary>
        private readonly FileInfo _fileInfo = new FileInfo();
        /// <summary>
        /// One entry per FILE line in the sheet; both constructors reject the sheet unless this
        /// ends up with exactly one.
        /// </summary>
        private readonly IList<CueFile> _files = new List<CueFile>(2);

        public CueFileReader(string[] data, TimeSpan total)
        {
            // Parse must run before the count check, because it is what fills _files.
            Parse(data, total);

            if (_files.Count != 1)
            {
                throw new ArgumentException("Must be a one file in cue data.");
            }

            _tracks = _files.SelectMany(p => p.Tracks).ToArray();
        }

        public CueFileReader(string originalFilename, TimeSpan total)
        {
            if (string.IsNullOrWhiteSpace(originalFilename))
            {
                throw new ArgumentNullException(nameof(originalFilename));
            }

            var filename = originalFilename;
            // Tries the name with ".cue" appended first, so "album.flac" is looked up as
            // "album.flac.cue" and then as "album.cue".
            if (!originalFilename.EndsWith(Cue, StringComparison.OrdinalIgnoreCase))
            {
                filename = originalFilename + Cue;
            }

            if (!File.Exists(filename))
            {
                filename = Path.ChangeExtension(originalFilename, Cue);

                if (!File.Exists(filename))
                {
                    throw new FileNotFoundException(filename);
                }
            }

            Parse(File.ReadAllLines(filename), total);

            // The single FILE entry must match the requested name as a suffix, either directly,
            // with ".cue" added, or with both extensions dropped. For example, "disc.flac" matches
            // a FILE of "disc.wav" through the last test.
            if (_files.Count != 1 
                || (!originalFilename.EndsWith(_files[0].FileName) 
                    && !originalFilename.EndsWith(_files[0].FileName + Cue) 
                    && !TrimExtension(originalFilename).EndsWith(TrimExtension(_files[0].FileName))
                   )
               )
            {
                throw new ArgumentException(_files.Count == 1 ? _files[0].FileName : filename);
            }

            _tracks = _files.SelectMany(p => p.Tracks).ToArray();

            // Removes everything from the last dot. A dot at index 0 is kept, so ".cue" is
            // returned unchanged.
            string TrimExtension(string path)
            {
                var ext = path.LastIndexOf('.');

                return ext > 0 ? path.Remove(ext) : path;
            }
        }

        private void Parse(string[] lines, TimeSpan total)
        {
            var trimLineChars = new[] { ' ', '\t', '\r', '\n' };
            var charsQ = new[] { '"', ' ' };

            // Trims carriage returns, so sheets split on '\n' alone, such as an embedded FLAC cue
            // sheet, parse the same as ones read line by line.
            var trimmedLines = lines.Select(p => p.Trim(trimLineChars)).ToArray();

            CueFile file = null;
            CueTrackInfo track = null, previousTrack = null;

            // Stays true until the first FILE line. Until then, TITLE and PERFORMER describe the
            // album rather than a track.
            var skip = true;
            foreach (var line in trimmedLines)
            {
                var sp = line.IndexOf(' ');

                // Lines with no space, including empty ones, carry no command and argument, so
                // they are ignored.
                if (sp < 0) continue;

                if (sp == 4 && line[0] == 'F' && line[1] == 'I' && line[2] == 'L' && line[3] == 'E')
                {
                    // For FILE "disc.wav" WAVE, the text between index 5 and the last space is
                    // "disc.wav" in quotes; the trim then strips the quotes.
                    file = new CueFile(SubstringTillLastSpace(line, 5).Trim(charsQ));
                    _files.Add(file);
                    skip = false;
                    continue;
                }

                if (skip)
                {
                    // For "REM DATE 1999", sp moves from 3 to 8, so the switch sees "REM DATE" and
                    // the year comes from the rest of the line. If DATE is absent, IndexOf gives
                    // -1 and sp returns to 3, so no case matches.
                    if (sp == 3) sp = line.IndexOf("DATE", sp, StringComparison.Ordinal) + 4;

                    switch (line.Substring(0, sp))
                    {
                        case "REM DATE":
                        case "REM  DATE":
                        case "REM   DATE":
                        case "REM    DATE":
                            short.TryParse(line.Substring(sp).Trim(charsQ).Substring(0, 4), out _fileInfo.Year);
                            break;

                        case "TITLE":
                            // A doubled single quote inside a title is turned back into a double
                            // quote.
                            _fileInfo.Title = line.Substring(6).Trim(charsQ).Replace("''", "\"");
                            break;

                        case "PERFORMER":
                            _fileInfo.Artist = line.Substring(10).Trim(charsQ).Replace("''", "\"");
                            break;
                    }

                    continue;
                }

                switch (line.Substring(0, sp))
                {
                    case "TRACK":
                        previousTrack = track;
                        track = new CueTrackInfo();
                        // "TRACK 01 AUDIO" yields "01", so the number comes from the text between
                        // the keyword and the last word.
                        track.Number = Convert.ToByte(SubstringTillLastSpace(line, 6));
                        // Each track first takes the album performer; a PERFORMER line inside the
                        // track replaces it.
                        track.Performer = _fileInfo.Artist;
                        file.Tracks.Add(track);
                        break;

                    case "TITLE":
                        track.Title = line.Substring(6).Trim(charsQ).Replace("''", "\"");
                        break;

                    case "PERFORMER":
                        track.Performer = line.Substring(10).Trim(charsQ).Replace("''", "\"");
                        break;

                    case "INDEX":
                        // Only INDEX 01 sets the start. Other indexes, such as INDEX 00 pregaps,
                        // are skipped.
                        if (Convert.ToByte(SubstringTillLastSpace(line, 6)) == 1)
                        {
                            var start = line.Substring(line.LastIndexOf(' ')).Trim();
                            var m = Convert.ToInt32(start.Substring(0, 2));
                            var s = Convert.ToInt32(start.Substring(3, 2));
                            var f = Convert.ToInt32(start.Substring(6));
                            // Cue times are MM:SS:FF with 75 frames per second. For "03:25:50",
                            // m=3, s=25, f=50, so the frame part adds 50*1000/75 = 666 ms, giving
                            // 3:25.666.
                            track.Start = new TimeSpan(0, 0, m, s, f * 1000 / 75);
                            if (previousTrack != null)
                            {
                                // The previous track's length is only known once the next track's
                                // start is read.
                                previousTrack.Length = track.Start - previousTrack.Start;
                            }
                        }

                        break;
                }
            }

            // The last track runs to the end of the audio. A sheet with a single track gets the
            // whole total.
            if (previousTrack != null)
            {
                track.Length = total - track.Start;
            }
            else
            {
                if (track != null)
                {
                    track.Length = total;
                }
            }
        }

        /// <summary>
        /// Returns the text from a fixed offset up to the last space on the line, which drops the
        /// final word (for example, AUDIO or WAVE). Throws if the last space is at or before the
        /// offset.
        /// </summary>
        private string SubstringTillLastSpace(string input, int from)
        {
            var end = input.LastIndexOf(' ');

            if (end <= from)
            {
                throw new Exception("Unknown end of string: " + input.Substring(from));
            }

            return input.Substring(from, end - from);
        }

        #region Reader

        public FileInfo FileInfo
        {
            get { return _fileInfo; }
        }

        [Obsolete("Use GetTrackInfo", true)]
        public TrackInfo TrackInfo => throw new NotSupportedException();

        /// <summary>
        /// Each CueTrackInfo is returned as its TrackInfo base type.
        /// </summary>
        public TrackInfo[] TracksInfo => _tracks.Select<CueTrackInfo, TrackInfo>(p => p).ToArray();

        public TrackInfo GetPrevTrackInfo(TimeSpan current)
        {
            return GetTrackInfoInternal(current)[0];
        }

        public TrackInfo GetTrackInfo(TimeSpan current)
        {
            return GetTrackInfoInternal(current)[1];
        }

        public TrackInfo GetNextTrackInfo(TimeSpan current)
        {
            return GetTrackInfoInternal(current)[2];
        }

        /// <summary>
        /// Returns [previous, current, next]. It assumes _tracks is ordered by start. With starts
        /// at 0:00, 3:00 and 6:00 and current 4:00, the walk gives [null,t1,t2], then [t1,t2,t3],
        /// and stops at t3, so t2 is current. The first track is taken even if current is before
        /// its start; an empty list gives three nulls.
        /// </summary>
        internal TrackInfo[] GetTrackInfoInternal(TimeSpan current)
        {
            var result = new TrackInfo[3];
            for (int i = 0; i < _tracks.Length; i++)
            {
                var trackInfo = _tracks[i];

                if (i != 0 && current < trackInfo.Start)
                {
                    break;
                }

                result[0] = result[1];
                result[1] = trackInfo;
                result[2] = i + 1 < _tracks.Length ? _tracks[i + 1] : null;
            }

            return result;
        }

        public TrackInfo GetTrackInfo(int number)
        {
            // The number is a 1-based position in _tracks, not the parsed TRACK number.
            return number < 1 || number > _tracks.Length ? null : _tracks[number - 1];
        }

        public byte TrackCount
        {
            // The count wraps above 255; for example, 256 tracks report 0.
            get { return unchecked((byte)_tracks.Length); }
        }
      
        #endregion
    }
}
