/*
 * Plays MP3 through a MediaFoundationReader, while an MP3Reader header scan supplies the data
 * size, a VBR marker, any error text and a length. Length is the smaller of the two lengths, and
 * Position and Read keep their own byte cursor inside it, mapping seeks onto the decoder's length
 * proportionally.
 */
using System.Collections.Generic;
using System.IO;
using NAudio.Wave;
using PureAudioPlayer.MP3;

namespace PureAudioPlayer
{
    /// <inheritdoc cref="WaveStream" />
    /// <inheritdoc cref="IDataSize" />
    /// <inheritdoc cref="ISourceInfo" />
    /// <summary>
    /// Reader для MP3
    /// </summary>
    // ReSharper disable once InconsistentNaming
    internal sealed class MP3FileReader : WaveStream, IDataSize, ISourceInfo
    {
        private readonly MediaFoundationReader _mfreader;

        /// <inheritdoc />
        public MP3FileReader(string filename)
        {
            var mp3Header = new MP3Reader(filename);
            _dataSize = mp3Header.DataSize;
            if (mp3Header.VBR == true)
                _sourceInfo.Add("format", "VBR");
            
            if (mp3Header.Error != null)
                _sourceInfo.Add("Error", mp3Header.Error);

            _mfreader = new MediaFoundationReader(filename);

            _waveFormat = _mfreader.WaveFormat;
            // Taking the minimum keeps reads and seeks inside what both sources report.
            _length = mp3Header.Length <= _mfreader.Length ? mp3Header.Length : _mfreader.Length;
        }

        private readonly Dictionary<string, string> _sourceInfo = new Dictionary<string, string>(1);
        /// <inheritdoc cref="ISourceInfo.SourceInfo" />
        public IDictionary<string, string> SourceInfo => _sourceInfo;

        private readonly WaveFormat _waveFormat;
        /// <inheritdoc cref="WaveStream.WaveFormat" />
        public override WaveFormat WaveFormat => _waveFormat;

        private readonly long _dataSize;
        /// <inheritdoc cref="IDataSize.DataSize" />
        public long DataSize => _dataSize;

        private readonly long _length;
        /// <inheritdoc cref="Stream.Length" />
        public override long Length => _length;

        private long _position;
        /// <inheritdoc cref="Stream.Position" />
        public override long Position
        {
            get => _position;
            set
            {
                if (value < 0) value = 0;
                value = (value + WaveFormat.BlockAlign - 1) / WaveFormat.BlockAlign * WaveFormat.BlockAlign;
                if (value > _length)
                    value = _length;
                _position=value;
                // Scales the aligned target to the decoder's length, e.g. Length 1000000, decoder
                // length 1010000 and target 500000 give 505000.
                _mfreader.Position=value*_mfreader.Length / _length;
            }
        }

        /// <inheritdoc cref="WaveStream.Read" />
        public override int Read(byte[] buffer, int offset, int count)
        {
            var len = _length - _position;
            // Clamps count to the bytes left before Length, so reading ends there even when the
            // decoder has more.
            if(len<count)
                count = (int)len;
            var read = _mfreader.Read(buffer, offset, count);
            _position += read;
            return read;
        }
        /// <inheritdoc cref="WaveStream.Dispose(bool)" />
        protected override void Dispose(bool disposing)
        {
            _mfreader?.Dispose();

            base.Dispose(disposing);
        }
    }
}
