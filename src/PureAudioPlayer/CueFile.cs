/*
 * Holds a cue sheet's file name and its track list. CueTrackInfo adds no members to TrackInfo.
 * Tracks starts as an empty list that only code inside this assembly can replace.
 */
using System.Collections.Generic;


namespace PureAudioPlayer
{
        public sealed class CueTrackInfo : TrackInfo
        {
        }


        public sealed class CueFile
        {
                private readonly string _fileName;
                private          IList<CueTrackInfo> _tracks = new List<CueTrackInfo>(16);

                public CueFile(string filename)
                {
                        _fileName = filename;
                }

                public IList<CueTrackInfo> Tracks
                {
                        get { return _tracks; }
                        internal set { _tracks = value; }
                }

                public string FileName { get { return _fileName; } }

        }
}
