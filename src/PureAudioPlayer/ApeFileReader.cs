/*
 * WaveStream over Monkey's Audio 3.99+ files. The constructor skips an ID3v2 tag, parses the
 * descriptor and header, and turns the seek table into absolute frame offsets. It also computes
 * the PCM length and reads the APE tag at the end. Read draws decoded bytes from ApeDecoder and
 * calls ReadFrame whenever the decoder is empty. ReadFrame loads the frame at _frame and advances
 * it. Setting Position picks the frame and the block offset inside it, and hands that offset to
 * the decoder's Clear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NAudio.Wave;
using PureAudioPlayer.Ape;
using PureAudioPlayer.Tag;

namespace PureAudioPlayer
{
	/// <summary>
	/// Reader of Monkey's Audio files (3.99 and later): descriptor, header, seek table, frames.
	/// </summary>
	internal sealed class ApeFileReader : WaveStream, IMetaInfo, ICueInfo, IDataSize, ISourceInfo, IBytesPerSecond
	{
		private Stream _stream;
		private ApeDecoder _decoder;

		private readonly WaveFormat _waveFormat;
		private readonly int        _blockAlign;
		private readonly long[]     _seekTable;
		private readonly long       _dataEnd;
		private readonly uint       _blocksPerFrame;
		private readonly uint       _finalFrameBlocks;
		private readonly long       _length;
		private readonly long       _dataSize;
		private          long       _position;
		private          int        _frame;
		private          byte[]     _buffer;

		private readonly FileInfo  _fileInfo;
		private readonly TrackInfo _trackInfo;
		private readonly byte      _trackCount;
		private readonly string[]  _cue;
		private readonly IDictionary<string, string> _sourceInfo = new Dictionary<string, string>(1);

		public ApeFileReader(string fileName)
		{
			_stream = new CachedFileStream(fileName);
			var reader = new BinaryReader(_stream);

			// Seek table entries are relative to the "MAC " descriptor, so start is taken after
			// the tag.
			Id3v2Tag.ReadTag(_stream);
			var start = _stream.Position;

			if(Encoding.ASCII.GetString(reader.ReadBytes(4)) != "MAC ")
				throw new Exception("Not a Monkey's Audio file.");

			var version = reader.ReadUInt16();
			if(version < 3990)
				throw new Exception(string.Format("APE version '{0}' doesn't supported.", version));

			reader.ReadUInt16();
			var descriptorBytes = reader.ReadUInt32();
			var headerBytes = reader.ReadUInt32();
			var seekTableBytes = reader.ReadUInt32();
			var headerDataBytes = reader.ReadUInt32();
			// The data size is two little-endian 32-bit halves, low first.
			_dataSize = reader.ReadUInt32() | ((long)reader.ReadUInt32() << 32);

			_stream.Position = start + descriptorBytes;
			var compressionLevel = (ApeDecoder.CompressionLevel)reader.ReadUInt16();
			var formatFlags = reader.ReadUInt16();
			_blocksPerFrame = reader.ReadUInt32();
			_finalFrameBlocks = reader.ReadUInt32();
			var totalFrames = reader.ReadUInt32();
			var bits = reader.ReadUInt16();
			var channels = reader.ReadUInt16();
			var sampleRate = reader.ReadInt32();

			_stream.Position = start + descriptorBytes + headerBytes;
			_seekTable = new long[totalFrames];
			for(var i = 0; i < totalFrames; i++)
				_seekTable[i] = start + reader.ReadUInt32();

			// Marks where the last frame ends, since no seek entry follows it.
			_dataEnd = start + descriptorBytes + headerBytes + seekTableBytes + headerDataBytes + _dataSize;

			// Format flag bit 12 selects IEEE float output.
			var floating = (formatFlags & (1 << 12)) > 0;
			_blockAlign = channels * bits / 8;
			_waveFormat = floating ? WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels) : new WaveFormat(sampleRate, bits, channels);
			// For example, 3 frames of 73728 blocks with a final 1000 at 16-bit stereo give
			// (2×73728 + 1000) × 4 = 593824 bytes. Zero frames give 0.
			_length = totalFrames == 0 ? 0 : ((totalFrames - 1) * (long)_blocksPerFrame + _finalFrameBlocks) * _blockAlign;
			_decoder = new ApeDecoder(bits, channels, _blockAlign, floating, compressionLevel, version);
			_sourceInfo.Add("Compression Level", compressionLevel.ToString());

			ApeTag.ReadTagAtEnd(_stream).Convert(out _fileInfo, out _trackInfo, out _trackCount, out _cue);
		}

		public override WaveFormat WaveFormat => _waveFormat;
		public override long Length => _length;

		public override long Position
		{
			get { return _position; }
			set
			{
				// Clamps, then rounds down to a whole block. _frame now names the frame holding
				// that block, ready for the next ReadFrame.
				var block = Math.Clamp(value, 0, _length) / _blockAlign;
				_frame = (int)(block / _blocksPerFrame);
				_decoder.Clear((int)(block % _blocksPerFrame));
				_position = block * _blockAlign;
			}
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			// Only whole blocks are returned. A count below one block reads nothing.
			count -= count % _blockAlign;
			var read = 0;
			while(read < count && _position < _length)
			{
				if(!_decoder.Has())
					ReadFrame();

				// The scratch buffer only grows.
				if(_buffer == null || _buffer.Length < count - read)
					_buffer = new byte[count - read];

				var length = _decoder.Get(_buffer, 0, count - read);
				Buffer.BlockCopy(_buffer, 0, buffer, offset + read, length);
				read += length;
				_position += length;
			}
			return read;
		}

		/// <summary>
		/// Read the next frame from its word boundary (counted from the first frame), with room for the decoder to read ahead.
		/// </summary>
		private void ReadFrame()
		{
			var start = _seekTable[_frame];
			var remainder = (int)((start - _seekTable[0]) % 4);
			var last = _frame == _seekTable.Length - 1;
			// Reads from the 4-byte-aligned word start, padded and rounded to a multiple of 4. For
			// example, offset 10 from the first frame (remainder 2) and 100 bytes to the next
			// frame give (100 + 2 + 11) & ~3 = 112 bytes.
			var frame = new byte[((last ? _dataEnd : _seekTable[_frame + 1]) - start + remainder + 11) & ~3];

			_stream.Position = start - remainder;
			// With throwOnEndOfStream false, bytes past the file end stay zero.
			_stream.ReadAtLeast(frame, frame.Length, false);

			// The last frame holds _finalFrameBlocks blocks, the others _blocksPerFrame.
			_decoder.Assign(frame, last ? _finalFrameBlocks : _blocksPerFrame, remainder);
			_frame++;
		}

		public FileInfo FileInfo => _fileInfo;

		public TrackInfo TrackInfo => _trackInfo;

		public TrackInfo[] TracksInfo => null;

		public byte TrackCount => _trackCount;

		public string[] CueInfo => _cue;

		public long DataSize => _dataSize;

		public IDictionary<string, string> SourceInfo => _sourceInfo;

		/// <summary>
		/// Only forwarded if the underlying stream implements IBytesPerSecond.
		/// </summary>
		public void SetBytesPerSecond(int bytesPerSecond)
		{
			(_stream as IBytesPerSecond)?.SetBytesPerSecond(bytesPerSecond);
		}

		/// <summary>
		/// Nulling the fields after disposal makes a repeated Dispose skip them.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			_decoder?.Dispose();
			_decoder = null;
			_stream?.Dispose();
			_stream = null;
			base.Dispose(disposing);
		}
	}
}
