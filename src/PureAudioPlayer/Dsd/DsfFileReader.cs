using NAudio.Utils;
using NAudio.Wave;
using PureAudioPlayer.Base;
using PureAudioPlayer.Tag;
using System;
using System.IO;

namespace PureAudioPlayer.Dsd
{
	/// <summary>
	/// Exposes a DSF file as raw DSD bytes: each byte holds eight 1-bit samples of one channel, and
	/// channels alternate byte by byte.
	/// </summary>
	internal sealed class DsfFileReader : WaveStream, IMetaInfo, IDataSize, IBytesPerSecond
	{
		private Stream _stream;
		private readonly BinaryReaderEx _reader;
		private readonly WaveFormat _waveFormat;

		private readonly long _dataStartPosition;
		private readonly long _dataSize;
		private readonly long _length;
		private long _position;

		private readonly bool _lsbFirst;
		private readonly int _blockSize;
		private readonly byte[] _block;
		private long _blockIndex = -1;

		private static readonly byte[] Reversed = new byte[256];

		/// <summary>
		/// Reversed[b] is b with its bit order mirrored, e.g. 0x01 becomes 0x80 and 0x03 becomes
		/// 0xC0. It serves files that store samples LSB first.
		/// </summary>
		static DsfFileReader()
		{
			for (var i = 0; i < 256; i++)
				for (var bit = 0; bit < 8; bit++)
					Reversed[i] |= (byte)(((i >> bit) & 1) << (7 - bit));
		}

		public DsfFileReader(string filename)
		{
			_stream = new CachedFileStream(filename);
			_reader = new BinaryReaderEx(_stream);

			if (_reader.ReadInt32() != ChunkIdentifier.ChunkIdentifierToInt32("DSD "))
				throw new Exception("Isn't DSF file!");
			var fmtPosition = _reader.ReadInt64();
			_reader.ReadInt64(); // file size
			var metadataPosition = _reader.ReadInt64();
			_stream.Position = fmtPosition;
			if (_reader.ReadInt32() != ChunkIdentifier.ChunkIdentifierToInt32("fmt "))
				throw new Exception("Isn't DSF file!");
			var fmtSize = _reader.ReadInt64();
			_reader.ReadBytes(12); // version, format id (DSD raw), channel type
			var channels = _reader.ReadInt32();
			var sampleRate = _reader.ReadInt32();
			_lsbFirst = _reader.ReadInt32() == 1;
			var samples = _reader.ReadInt64();
			var channelBlockSize = _reader.ReadInt32();

			// fmtSize counts the whole chunk including its id and size fields, so this lands on
			// the next chunk.
			_stream.Position = fmtPosition + fmtSize;
			if (_reader.ReadInt32() != ChunkIdentifier.ChunkIdentifierToInt32("data"))
				throw new Exception("Isn't DSF file!");
			// The stored size includes the 4-byte id and the 8-byte size field already read.
			_dataSize = _reader.ReadInt64() - 12;
			_dataStartPosition = _stream.Position;

			_blockSize = channelBlockSize * channels;
			_block = new byte[_blockSize];
			// samples counts bits per channel, rounded up to whole bytes; 10 samples in stereo
			// give 2 * 2 = 4 bytes.
			_length = (samples + 7) / 8 * channels;
			// Bytes per second is sampleRate * channels / 8, e.g. 2822400 Hz stereo gives 705600.
			_waveFormat = WaveFormat.CreateCustomFormat(WaveFormatEncoding.DSD, sampleRate, channels, sampleRate * channels / 8, channels, 1);

			// Zero means no tag; the info fields then keep their defaults and TrackCount stays 1.
			if (metadataPosition > 0)
			{
				_stream.Position = metadataPosition;
				var tag = Id3v2Tag.ReadTag(_stream);
				if (tag != null)
				{
					var info = new ID3v2Parser(tag.TagData, tag.Version[0]).ParseTag();
					if (info != null)
						info.Convert(out _fileInfo, out _trackInfo, out _trackCount);
				}
			}
		}

		public override WaveFormat WaveFormat => _waveFormat;

		public override long Length => _length;

		public override long Position
		{
			get { return _position; }
			// Rounds down to whole frames so channels stay aligned: with 2 channels 7 becomes 6,
			// and negatives clamp to 0.
			set { _position = Math.Clamp(value - value % _waveFormat.Channels, 0, _length); }
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			var read = 0;
			while (_stream != null && read < count && _position < _length)
			{
				var index = _position / _blockSize;
				if (index != _blockIndex)
					ReadBlock(index);
				var inBlock = (int)(_position - index * _blockSize);
				// Stops at the block end and at Length, which may fall inside the last block.
				var size = (int)Math.Min(Math.Min(count - read, _blockSize - inBlock), _length - _position);
				Buffer.BlockCopy(_block, inBlock, buffer, offset + read, size);
				read += size;
				_position += size;
			}
			return read;
		}

		// A block holds channelBlockSize bytes of each channel in turn; out go the channels byte by byte, MSB first
		private void ReadBlock(long index)
		{
			var channels = _waveFormat.Channels;
			var channelBlockSize = _blockSize / channels;
			_stream.Position = _dataStartPosition + index * _blockSize;
			var data = _reader.ReadBytes(_blockSize);
			// Pads a short last block with zeros so the interleave below stays inside data.
			Array.Resize(ref data, _blockSize);
			for (var ch = 0; ch < channels; ch++)
				for (var i = 0; i < channelBlockSize; i++)
				{
					var b = data[ch * channelBlockSize + i];
					// With 2 channels, byte i of channel 1 lands at 2 * i + 1.
					_block[i * channels + ch] = _lsbFirst ? Reversed[b] : b;
				}
			_blockIndex = index;
		}

		protected override void Dispose(bool disposing)
		{
			_stream?.Dispose();
			_stream = null;
			base.Dispose(disposing);
		}

		private readonly FileInfo _fileInfo;
		public FileInfo FileInfo => _fileInfo;

		private readonly TrackInfo _trackInfo;
		public TrackInfo TrackInfo => _trackInfo;

		public TrackInfo[] TracksInfo => null;

		private readonly byte _trackCount = 1;
		public byte TrackCount => _trackCount;

		public long DataSize => _dataSize;

		public void SetBytesPerSecond(int bytesPerSecond)
		{
			if (_stream is IBytesPerSecond)
				((IBytesPerSecond)_stream).SetBytesPerSecond(bytesPerSecond);
		}
	}
}
