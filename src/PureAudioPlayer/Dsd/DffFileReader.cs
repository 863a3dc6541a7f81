/*
 * Reads DSDIFF files, whose outer chunk is FRM8 with form type "DSD ", and serves their audio as
 * raw DSD bytes. The constructor walks the chunk list once. It collects the sample rate, channel
 * count, compression type, audio data bounds, the optional DST frame index and title/artist or ID3
 * tags, then leaves the stream at the start of the audio data. Read takes one of two paths:
 * uncompressed data is copied straight from the stream, while DST data is scanned for frame chunks
 * that are decoded, queued and handed out through the base class overflow. Setting Position moves
 * the stream and drops pending frames so reading resumes at the new place.
 */
using NAudio.Utils;
using NAudio.Wave;
using PureAudioPlayer.Base;
using PureAudioPlayer.Tag;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace PureAudioPlayer.Dsd
{
	internal sealed class DffFileReader : OverflowReader, IMetaInfo, IDataSize, IBytesPerSecond, ISourceInfo
	{
		private Stream _stream;
		private BinaryReaderEx _reader;

		private readonly WaveFormat _waveFormat;

		private readonly long _dataStartPosition;
		private readonly long _dataEndPosition;
		private readonly long _length;
		private long _position;

		/// <summary>
		/// Set when the CMPR chunk names "DST ", and it selects the chunked, decoding read path.
		/// </summary>
		private readonly bool _dst;
		/// <summary>
		/// The last DSTF payload read but not yet decoded; decoding lags one frame behind reading.
		/// </summary>
		private byte[] _frame;

		/// <summary>
		/// Frame offsets from the DSTI chunk, read as 12-byte entries of an 8-byte position and a
		/// 4-byte length; without them, DST seeking does nothing.
		/// </summary>
		private readonly SoundIndex[] _indexes;
		private readonly ushort? _frameRate;
		private readonly DstDecoder _dstDecoder;

		internal struct SoundIndex
		{
			internal ulong Position;
			internal uint Length;
		}

		public DffFileReader(string filename) : this(new CachedFileStream(filename))
		{
		}

		#region ISourceInfo

		/// <summary>
		/// Holds "format" = "DST" for compressed files and stays empty otherwise.
		/// </summary>
		private readonly IDictionary<string, string> _sourceInfo = new Dictionary<string, string>(1);

		#endregion

		/// <summary>
		/// Decoded frames waiting to be copied into the caller's buffer.
		/// </summary>
		private readonly ConcurrentQueue<byte[]> _frames = new ConcurrentQueue<byte[]>();

		public DffFileReader(Stream stream)
		{
			if (stream == null)
				throw new ArgumentNullException();
			if (!stream.CanRead)
				throw new ArgumentException("Stream isn't readable.", nameof(stream));
			_stream = stream;
			_position = 0;
			_length = 0;

			_reader = new BinaryReaderEx(stream);

			// Each chunk header is a 4-byte ID followed by an 8-byte length.
			if (_reader.ReadInt32() != ChunkIdentifier.ChunkIdentifierToInt32("FRM8"))
				throw new Exception("Isn't DSD file!");
			_ /*length*/= _reader.ReadUInt64R();
			if (_reader.ReadInt32() != ChunkIdentifier.ChunkIdentifierToInt32("DSD "))
				throw new Exception("Isn't DSD file!");

			int? sampleRate = null;
			ushort? channelsCount = null;

			long dstSize = 0;
			long dstStart = 0;

			// The loop only continues while a full 12-byte chunk header still fits.
			while (_stream.Position < (_stream.Length - 12))
			{
				var chunkID = System.Text.Encoding.UTF8.GetString(_reader.ReadBytes(4));
				var length = (long)_reader.ReadUInt64R();
				switch (chunkID)
				{
					case "FVER":
						_reader.ReadBytes((int)length);
						break;
					// Only the 4-byte form type is consumed, so the nested FS, CHNL and CMPR
					// chunks are parsed by later passes of this same loop.
					case "PROP":
						var type = _reader.ReadInt32();
						if (type != ChunkIdentifier.ChunkIdentifierToInt32("SND "))
							throw new Exception($"Unknown {chunkID} format '{type}'!");
						break;
					case "FS  ":
						sampleRate = (int)_reader.ReadUInt32R();
						break;
					case "CHNL":
						channelsCount = _reader.ReadUInt16R();
						_stream.Position += length - 2; //index of IDs 4 * channels, not used yet
						break;
					case "CMPR":
						var format = _reader.ReadInt32();
						if (format != ChunkIdentifier.ChunkIdentifierToInt32("DST ") &&
						    format != ChunkIdentifier.ChunkIdentifierToInt32("DSD "))
							throw new Exception($"Unknown type {format} of DSD stream!");
						if (format == ChunkIdentifier.ChunkIdentifierToInt32("DST "))
						{
							_dst = true;
							// Needs FS and CHNL to come before CMPR, since .Value throws
							// otherwise; the second argument is the rate over 44100, e.g. 2822400
							// / 44100 = 64.
							_dstDecoder = new DstDecoder(channelsCount.Value, sampleRate.Value / 44100);
                            _sourceInfo.Add("format", "DST");
						}
						_stream.Position += length - 4; //skip the compression name
						break;
					// Uncompressed audio: only the bounds are recorded and the data is skipped,
					// and Length is the byte length of the chunk.
					case "DSD ":
						_length = length;
						_dataStartPosition = _stream.Position;
						_stream.Position += length;
						_dataEndPosition = _stream.Position;
						break;
					// Not skipped, so the FRTE chunk nested inside it is parsed next.
					case "DST ":
						dstStart = _stream.Position;
						dstSize = length;
						break;
					case "FRTE":
						var frames = _reader.ReadUInt32R();
						_frameRate = _reader.ReadUInt16R();
						// Length is the decoded byte count, e.g. 1000 frames at 75 fps, 2822400 Hz
						// stereo gives 1000 * 352800 * 2 / 75 = 9408000.
						_length = frames * (sampleRate.Value / 8) * channelsCount.Value / _frameRate.Value;
						_dataStartPosition = _stream.Position;
						_dataEndPosition = dstStart + dstSize;
						if (_dataEndPosition == 0)
							throw new Exception("End of the dst data position is unknown!");
						_stream.Position = _dataEndPosition;
						break;
					case "DSTI":
						var count = length / 12;
						var indexes = new List<SoundIndex>();
						while (count-- > 0)
						{
							indexes.Add(new SoundIndex() { Position = _reader.ReadUInt64R(), Length = _reader.ReadUInt32R() });
						}
						_indexes = indexes.ToArray();
						break;
					case "DITI": //title
					case "DIAR": //artist
                        // Text chunks hold a 4-byte count, then the text, padded to an even size.
                        var chunkSize = _reader.ReadInt32R();
                        var v = System.Text.Encoding.UTF8.GetString(_reader.ReadBytes(chunkSize));
                        if (_fileInfo == null)
                            _fileInfo = new FileInfo();
                        if (chunkID == "DITI")
                            _fileInfo.Title = v;
                        else
                            _fileInfo.Artist = v;
                        if ((chunkSize & 1) != 0) //even-sized
                            _reader.ReadByte(); //skip
                        break;
					case "ID3 ":
						// The stream is reset to cur + length afterwards, however many bytes the
						// tag parser consumed.
						var cur = _stream.Position;
						var tag = Id3v2Tag.ReadTag(_stream);
						if (tag != null)
						{
							var info = new ID3v2Parser(tag.TagData, tag.Version[0]).ParseTag();
							if (info != null)
								info.Convert(out _fileInfo, out _trackInfo, out _trackCount);
						}
						_stream.Position = cur + length;
						break;
					// Nothing is consumed, so the title and artist chunks inside it are read by
					// the loop.
					case "DIIN":
						break;
					default:
						// Chunks are padded to an even size, so an odd length skips one more byte.
						_stream.Position += length + (length & 1); //even-sized
						break;
				}
			}

			if (!sampleRate.HasValue || !channelsCount.HasValue)
				throw new Exception("SampleRate or ChannelCount is unknown!");
				
			int bitsInSample = 1;
			// With 1 bit per sample, BlockAlign equals the channel count; for 2822400 Hz stereo
			// that is 705600 bytes per second and a BlockAlign of 2.
			_waveFormat = WaveFormat.CreateCustomFormat(WaveFormatEncoding.DSD, sampleRate.Value, channelsCount.Value, sampleRate.Value * channelsCount.Value * bitsInSample / 8, channelsCount.Value * bitsInSample, bitsInSample);

			_stream.Position = _dataStartPosition;
		}

		public override WaveFormat WaveFormat => _waveFormat;

		public override long Length => _length;

		public override long Position
		{
			get { return _position; }
			set
			{
				if (value < 0)
					value = 0;
				// Rounds the target up to the next whole block, e.g. 3 becomes 4 in stereo.
				value += _waveFormat.BlockAlign - 1;
				if (value >= _length)
				{
					_position = _length;
					if (_dst)
						ClearOverflow();
                    return;
				}

				if (_dst)
				{
                    if (_indexes != null)
                    {
                        int framePeriod = _waveFormat.SampleRate / 8;
                        // Example at 2822400 Hz stereo and 75 fps: 705601 / 2 = 352800, then * 75
                        // / 352800 = frame 75, and _position becomes 75 * 352800 / 75 * 2 =
                        // 705600.
                        long index = value / _waveFormat.Channels * _frameRate.Value / framePeriod; //indexes use DST sample rate
                        _position = ((index * framePeriod) / _frameRate.Value) * _waveFormat.Channels;
                        // Subtracting 12 lands on the chunk header, which ReadChunked expects to
                        // read first.
                        _stream.Position = (long)_indexes[(int)index].Position - 12; //offsets point at the DSTF data
                        ClearOverflow();
                    }
					return;
				}

				// For uncompressed data, the byte offset maps one to one onto the data chunk.
				var v = value / _waveFormat.Channels;
				_position = v * _waveFormat.Channels;
				_stream.Position = _dataStartPosition + (v * _waveFormat.Channels);
			}
		}

        /// <summary>
        /// Also drops the undecoded frame and all queued frames, so audio from before a seek isn't
        /// returned after it.
        /// </summary>
        override protected void ClearOverflow()
        {
            base.ClearOverflow();
            _frame = null;
            while (!_frames.IsEmpty)
            {
                byte[] frame;
                _frames.TryDequeue(out frame);
            }
        }

		public override int Read(byte[] buffer, int offset, int count)
		{
			// Returns 0 after Dispose, or at the end once no overflow bytes remain.
			if (_stream == null || (_position >= _length && !HasOverflow))
				return 0;

			int read;
			if (_dst)
				read = ReadChunked(buffer, offset, count);
			else
				read = ReadRaw(buffer, offset, count);

			return read;
		}

		private int ReadRaw(byte[] buffer, int offset, int count)
		{
			// Clamps the count so reading stops at the end of the DSD chunk.
			var left = _length - _position;
			if (left < count)
				count = (int)left;
			var read = _stream.Read(buffer, offset, count);
			_position += read;
			return read;
		}

		private int ReadChunked(byte[] buffer, int offset, int count)
		{
			// Bytes left over from an earlier frame are written first.
			int read = WriteFromOverflow(buffer, offset, count);
			while (read < count)
			{
				// A new chunk is read only when the queue is empty, so at most one decoded frame
				// waits at a time.
				if (_stream.Position < _dataEndPosition && _frames.Count < 1)
				{
					var chunkName = _reader.ReadBytes(4);
					if (chunkName[0] != 'D' || chunkName[1] != 'S' || chunkName[2] != 'T')
					{
						//Not chunk; align
						_stream.Seek(-3, SeekOrigin.Current);
						continue;
					}
					var length = (long)_reader.ReadUInt64R();
					switch (chunkName[3])
					{
						case (byte)'C':
							_ /*n*/= _reader.ReadUInt32R();
							break;
						case (byte)'F':
							// The previous frame is decoded only when the next one arrives.
							if (_frame != null)
							{
								var bytes = _dstDecoder.Decode(_frame);
								_frames.Enqueue(bytes);
							}

							var size = (int)length;
							_frame = _reader.ReadBytes(size);
							if ((size & 1) != 0) //even-sized
								_reader.ReadByte(); //skip
							break;
						default:
							_stream.Position += length;
							break;
					}
				}

                // At the end of the data, the frame still held is decoded so the last frame isn't
                // lost.
                if (_stream.Position >= _dataEndPosition && _frames.Count == 0 && _frame != null)
                {
                    var bytes = _dstDecoder.Decode(_frame);
                    _frame = null;
                    _frames.Enqueue(bytes);
                }

                if (_frames.Count >= 1)
                {
                    byte[] frame = null;
                    if (_frames.TryDequeue(out frame))
                        read += WriteWithOverflow(frame, buffer, offset + read, count - read);
                }

                // Stops once the data is used up and no overflow remains, even if fewer than count
                // bytes were read.
                if (_stream.Position >= _dataEndPosition && !HasOverflow)
                    break;
			}

			_position += read;
			return read;
		}

		protected override void Dispose(bool disposing)
		{
            // After this, Read returns 0 because _stream is null.
            _stream?.Dispose();
            _stream = null;
			_frame = null;
			base.Dispose(disposing);
		}

		private readonly FileInfo _fileInfo;
		public FileInfo FileInfo => _fileInfo;

		private readonly TrackInfo _trackInfo;
		public TrackInfo TrackInfo => _trackInfo;

		public TrackInfo[] TracksInfo => null;

        private readonly byte _trackCount = 1;
        public byte TrackCount => _trackCount;

        /// <summary>
        /// For DST files, the span runs from the end of the FRTE chunk to the end of the DST chunk.
        /// </summary>
        public long DataSize => _dataEndPosition - _dataStartPosition;

		public void SetBytesPerSecond(int bytesPerSecond)
		{
            // Forwarded only when the stream implements IBytesPerSecond; otherwise the call has no
            // effect.
            if (_stream is IBytesPerSecond)
                ((IBytesPerSecond)_stream).SetBytesPerSecond(bytesPerSecond);
		}

		public IDictionary<string, string> SourceInfo => _sourceInfo;
	}
}
