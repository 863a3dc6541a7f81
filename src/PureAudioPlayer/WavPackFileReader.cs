/*
 * Exposes a WavPack stream as an NAudio WaveStream of decoded bytes. The constructor reads any
 * leading ID3v2 tag and opens the WavPack context on the same reader. It builds a source format
 * from the stored bit depth and an output format with whole bytes per sample. Metadata comes from
 * a trailing APE tag or, failing that, the ID3v2 tag. Read unpacks whole sample frames into an int
 * buffer and formats them into the caller's buffer, while Position seeks the context by sample
 * frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NAudio.Wave;
using PureAudioPlayer.Tag;
using WavPack;

namespace PureAudioPlayer
{
	internal sealed class WavPackFileReader : WaveStream, IMetaInfo, ICueInfo, IDataSize, ISourceInfo, IBytesPerSecond
	{
		private Stream       _stream;
		private BinaryReader _reader;

		private readonly WavpackContext      _wpc;
		private readonly WaveFormat          _sourceWaveFormat;
		private readonly WaveFormat          _waveFormat;
		private readonly int                 _channelCount;
		private readonly int                 _blockAlign;
		private readonly int                 _byteps;
		private readonly long                _dataSize;
		private readonly long                _length;
		private          long                _position;
		/// <summary>
		/// Holds one int per channel per sample frame; it is grown when a larger read arrives and
		/// reused otherwise.
		/// </summary>
		private          int[]               _buffer;
		private          bool                _isDsd;
		private readonly FileInfo            _fileInfo;
		private readonly TrackInfo           _trackInfo;
		private readonly byte                _trackCount;
		private readonly string[]            _cue;
		private readonly IDictionary<string, string> _sourceInfo = new Dictionary<string, string>(1);

		public WavPackFileReader(string filename) : this(new CachedFileStream(filename))
		{
		}

		public WavPackFileReader(Stream stream)
		{
			_stream = stream;
			_reader = new BinaryReader(stream);

			var id3v2 = Id3v2Tag.ReadTag(stream);

			_wpc = WavPackUtils.WavpackOpenFileInput(_reader, 8u);
			string error = WavPackUtils.WavpackGetErrorMessage(_wpc);
			if(!String.IsNullOrEmpty(error))
			{
				throw new Exception(error);
			}

			// The tested mode bit marks DSD data, which keeps DSD encoding in both formats.
			_isDsd = (WavPackUtils.WavpackGetMode(_wpc) & 0x10000) > 0;

			int bitsPerSample = WavPackUtils.WavpackGetBitsPerSample(_wpc);
			_byteps = WavPackUtils.WavpackGetBytesPerSample(_wpc);
			int sampleRate = (int)WavPackUtils.WavpackGetSampleRate(_wpc);
			_channelCount = WavPackUtils.WavpackGetNumChannels(_wpc);

			if(WavPackUtils.WavpackGetIsFloat(_wpc))
			{
				_sourceWaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, _channelCount);
			}
			else
			{
				_sourceWaveFormat = WaveFormat.CreateCustomFormat(_isDsd? WaveFormatEncoding.DSD : WaveFormatEncoding.Pcm,
																  sampleRate, _channelCount, sampleRate * _channelCount * bitsPerSample / 8,
																  _channelCount * _byteps, bitsPerSample);
			}

			// The output format uses the reduced channel count, which may differ from the source
			// format's count.
			_channelCount = WavPackUtils.WavpackGetReducedChannels(_wpc);
			if(_isDsd)
			{
				_waveFormat = WaveFormat.CreateCustomFormat(WaveFormatEncoding.DSD, sampleRate, _channelCount, sampleRate * _channelCount * bitsPerSample / 8,
														    _channelCount * _byteps, bitsPerSample);
			}
			else
			{
				// PCM output is padded to whole bytes: a 20-bit stream stored in 3 bytes is
				// declared 24-bit. Stereo at 44100 Hz then gives a 6-byte block and 264,600 bytes
				// per second.
				_waveFormat = WaveFormat.CreateCustomFormat(WavPackUtils.WavpackGetIsFloat(_wpc) ? WaveFormatEncoding.IeeeFloat : WaveFormatEncoding.Pcm, sampleRate, _channelCount,
														    sampleRate * _channelCount * _byteps,
														    _channelCount * _byteps, _byteps * 8);
			}

			_blockAlign = _byteps * _channelCount;
			// Length counts bytes: sample frames times block alignment.
			_length = WavPackUtils.WavpackGetNumSamples(_wpc, false) * _blockAlign;

			// DataSize starts at the file length and loses the APE and ID3v2 tag lengths below.
			_dataSize = stream.Length;
			if(WavPackUtils.WavpackLossy(_wpc))
				_sourceInfo["format"] = "LSY";

			string CompressionLevel = WavPackUtils.WavpackGetCompressionLevel(_wpc);

			if(CompressionLevel != null)
				_sourceInfo.Add("Compression Level", CompressionLevel);

			// ReadTagAtEnd moves to the end of the stream, so the position left by opening is put
			// back for decoding.
			long savedPosition = _stream.Position;
			ApeTag apeTag = ApeTag.ReadTagAtEnd(stream);
			if(apeTag != null)
			{
				apeTag.Convert(out _fileInfo, out _trackInfo, out _trackCount, out _cue);
				_dataSize -= apeTag.Length;
			}
			if(id3v2 != null)
			{
				// ID3v2 metadata is used only when there is no APE tag, but its length is
				// subtracted either way.
				if(apeTag == null)
				{
					ID3Info tag = new ID3v2Parser(id3v2.TagData, id3v2.Version[0]).ParseTag();
					if(tag != null)
						tag.Convert(out _fileInfo, out _trackInfo, out _trackCount);
				}
				_dataSize -= id3v2.Length;
			}
			stream.Position = savedPosition;
		}

		public WaveFormat SourceWaveFormat => _sourceWaveFormat;
		public override WaveFormat WaveFormat => _waveFormat;
		public override long Length => _length;

		public override long Position
		{
			get { return _position; }
			set
			{
				if(value < 0)
					value = 0;

				// Rounds up to a whole sample frame: with a 6-byte block, 13 becomes 18. Clamping
				// to _length keeps the alignment because _length is a block multiple.
				value = (value + _blockAlign - 1) / _blockAlign * _blockAlign; // align
				if(value > _length)
					value = _length;

				WavPackUtils.SetSample(_wpc, value / _blockAlign);
				_position = value;
			}
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			// Stops once the raw stream reaches its end or after Dispose has cleared it.
			if(_stream == null || _stream.Position >= _stream.Length)
				return 0;

			// A count that is not a multiple of the block size drops the remainder.
			int samplesToRead = count / _blockAlign;
			if(_buffer == null || _buffer.Length < samplesToRead * _channelCount)
				_buffer = new int[samplesToRead * _channelCount];

			long samplesUnpacked = WavPackUtils.WavpackUnpackSamples(_wpc, _buffer, samplesToRead);

			int result = (int)(samplesUnpacked * _blockAlign);
			if(result > 0)
			{
				if(!WavPackUtils.WavpackFormatSamples(_buffer, samplesUnpacked * _channelCount, _byteps, buffer, offset, _isDsd))
					result = 0;
			}
			_position += result;
			return result;
		}

		public FileInfo FileInfo => _fileInfo;

		public TrackInfo TrackInfo => _trackInfo;

		public TrackInfo[] TracksInfo => null;

		public byte TrackCount => _trackCount;

		public string[] CueInfo => _cue;

		public long DataSize => _dataSize;

		public IDictionary<string, string> SourceInfo => _sourceInfo;

		public void SetBytesPerSecond(int bytesPerSecond)
		{
			// Forwarded only when the underlying stream implements IBytesPerSecond.
			if(_stream as IBytesPerSecond != null)
				(_stream as IBytesPerSecond).SetBytesPerSecond(bytesPerSecond);
		}

		protected override void Dispose(bool disposing)
		{
			// Clearing the field makes later Read calls return 0.
			_stream?.Dispose();
			_stream = null;
			base.Dispose(disposing);
		}
	}
}
