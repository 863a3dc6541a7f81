/*
 * Holds one track's number, stream positions, start and length times, and text data keyed by
 * SacdIsoTrackDataType. TrackInfo is built on first access from Number, Start, Length and any
 * Title or Performer in Data, and is then cached, so later changes to these values do not reach
 * it.
 */
using System;
using System.Collections.Generic;

namespace PureAudioPlayer.Dsd {
    internal class Track {   
        public Track(int number) {
            _number = number;
        }

        /// <summary>
        /// Number is cast to a byte, so values above 255 wrap, and Title or Performer stay unset
        /// when Data lacks them.
        /// </summary>
        protected TrackInfo CreateTrackInfo()
        {
            var result = new TrackInfo();

            result.Number = (byte) Number;
            result.Start = Start;
            result.Length = Length;

            if (Data.ContainsKey(SacdIsoTrackDataType.Title))
            {
                result.Title = Data[SacdIsoTrackDataType.Title];
            }

            if (Data.ContainsKey(SacdIsoTrackDataType.Performer))
            {
                result.Performer = Data[SacdIsoTrackDataType.Performer];
            }

            return result;
        }

        public IDictionary<SacdIsoTrackDataType, String> Data {
            get { return _data; }
        }

        public long StartPosition {
            get { return _startPosition; }
            set { _startPosition = value; }
        }

        public long LengthPosition {
            get { return _lengthPosition; }
            set { _lengthPosition = value; }
        }

        public TimeSpan Start {
            get { return _start; }
            set { _start = value; }
        }

        public TimeSpan Length {
            get { return _length; }
            set { _length = value; }
        }

        public Int32 Number {
            get { return _number; }
            protected set { _number = value; }
        }

        public TrackInfo TrackInfo {
            get
            {
                // Built once and reused, so set Data and the times before first reading this.
                if (_trackInfo == null)
                {
                    _trackInfo = CreateTrackInfo();
                }

                return _trackInfo;
            }
        }

        private long _startPosition;
        private long _lengthPosition;
        private TimeSpan _start;
        private TimeSpan _length;
        private Int32 _number;
        private TrackInfo _trackInfo;
        /// <summary>
        /// Sized for the two entries that CreateTrackInfo reads.
        /// </summary>
        private readonly IDictionary<SacdIsoTrackDataType, String> _data
            = new Dictionary<SacdIsoTrackDataType, String>(2);
    }
}
