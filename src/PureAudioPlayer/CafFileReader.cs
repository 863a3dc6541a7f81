/*
 * Parses a Core Audio Format stream and exposes its audio as PCM or IEEE float through the
 * WaveStream API. The constructor walks every chunk once, taking the format from "desc" (and for
 * ALAC from "kuki"), the ALAC packet table from "pakt", name/value text from "info" and the bounds
 * of the audio from "data", then leaves the stream at the start of the audio. LPCM reads copy
 * bytes straight through, reversing each sample's byte order when the data is big-endian. ALAC
 * reads decode one packet at a time through AlacDecoder and keep whatever does not fit in the
 * OverflowReader buffer. _position counts output bytes, and for ALAC it maps onto packets through
 * the frame offsets in _packets.
 */
using System;
using System.Text;
using NAudio.Utils;
using NAudio.Wave;
using PureAudioPlayer.Alac;
using PureAudioPlayer.Base;

namespace PureAudioPlayer
{
        /// <summary>
        /// IBytesPerSecond only forwards the rate to the underlying stream when that stream
        /// supports it.
        /// </summary>
        internal sealed class CafFileReader: OverflowReader, IWaveProvider, IDataSize, IBytesPerSecond, ISourceInfo
        {
                private System.IO.Stream                       _stream;
                private BinaryReaderEx               _reader;
                private readonly bool                         _isAlac;
                private readonly WaveFormat                  _sourceWaveFormat;
                private readonly WaveFormat                  _waveFormat;
                private readonly long                        _dataStartPosition;
                private readonly long                        _dataEndPosition;
                /// <summary>
                /// Total output bytes: the data chunk size for LPCM, or valid frames times
                /// BlockAlign for ALAC.
                /// </summary>
                private long _length;
                /// <summary>
                /// Output bytes delivered so far, counting decoded bytes for ALAC rather than bytes
                /// of the file.
                /// </summary>
                private          long                        _position;
                private readonly int                         _bytesPerChannel;
                private readonly bool                        _littleEndian;
                /// <summary>
                /// Index of the next ALAC packet to decode; seeking moves it and ReadALAC advances
                /// it.
                /// </summary>
                private int                                  _packet;
                private readonly Packet[]                    _packets;
                private readonly AlacDecoder                 _alacDecoder;

                /// <summary>
                /// Wraps the file in a CachedFileStream; the constructor below keeps that stream
                /// and disposes it in Dispose.
                /// </summary>
                public CafFileReader(string filename): this(new CachedFileStream(filename))
                {
                }

                /// <summary>
                /// Holds the name/value pairs from "info" chunks.
                /// </summary>
                private readonly System.Collections.Generic.IDictionary<string, string> _data       = new System.Collections.Generic.Dictionary<string, string>(16);
                private readonly System.Collections.Generic.IDictionary<string, string> _sourceInfo = new System.Collections.Generic.Dictionary<string, string>(1);

                public CafFileReader(System.IO.Stream stream)
                {
                        if(stream == null)
                        {
                                throw new ArgumentNullException();
                        }

                        if(!stream.CanRead)
                        {
                                throw new ArgumentException("Stream isn't readable.", nameof(stream));
                        }

                        _stream   = stream;
                        _position = 0;
                        _length   = 0;

                        var reader = _reader = new BinaryReaderEx(stream);

                        // The first four bytes must equal the "caff" identifier, or the stream is
                        // refused.
                        if(reader.ReadInt32() != ChunkIdentifier.ChunkIdentifierToInt32("caff"))
                        {
                                throw new Exception("Isn't CAF file!");
                        }

                        var version = reader.ReadUInt16();
                        reader.ReadUInt16(); // flags

                        // Only version 256 is accepted; the flags field read above is not checked.
                        if(version != 256)
                        {
                                throw new Exception($"Unknown CAF file version {version}.");
                        }

                        // Set by "desc" and used by "pakt", so a packet table only gets frame
                        // counts if "desc" came before it.
                        var descFramesPerPacket = 0U;

                        // Loops while at least a full 12-byte chunk header (4-byte type plus
                        // 8-byte size) remains.
                        for(var pos = _stream.Position;  pos < _stream.Length - 12L;  pos = _stream.Position)
                        {
                                var chunkType = Encoding.UTF8.GetString(reader.ReadBytes(4));
                                var chunkSize = reader.ReadInt64R();
                                var chunkPos = _stream.Position;

                                switch(chunkType)
                                {
                                        case "desc": // Audio Description Chunk
                                                // The double sample rate is truncated to an int,
                                                // e.g. 44100.0 becomes 44100.
                                                var sampleRate  = (int)reader.ReadDoubleR();
                                                var formatID    = Encoding.UTF8.GetString(reader.ReadBytes(4)).Trim();
                                                var formatFlags = reader.ReadUInt32R();

                                                var bytesPerPacket = reader.ReadUInt32R();
                                                descFramesPerPacket = reader.ReadUInt32R();
                                                var channels = (int)reader.ReadUInt32R();

                                                var bitsPerChannel = (int)reader.ReadUInt32R();

                                                if(formatID == "lpcm")
                                                {
                                                        _isAlac = false;

                                                        // Flag bit 1 selects float and bit 2 little-endian.
                                                        // Example: 48,000 Hz with 6 bytes per packet gives
                                                        // 288,000 average bytes per second, and BlockAlign 6
                                                        // over 2 channels gives 3 bytes per channel.
                                                        var waveFormatEncoding = (formatFlags & 1) > 0 ? WaveFormatEncoding.IeeeFloat : WaveFormatEncoding.Pcm;
                                                        _waveFormat       = _sourceWaveFormat = WaveFormat.CreateCustomFormat(waveFormatEncoding, sampleRate, channels, sampleRate * (int)bytesPerPacket, (int)bytesPerPacket, bitsPerChannel);
                                                        _bytesPerChannel  = _waveFormat.BlockAlign / _waveFormat.Channels;

                                                        _littleEndian = (formatFlags & 2) != 0;
                                                }
                                                else
                                                {
                                                        // For ALAC no format is built here; the "kuki" chunk
                                                        // supplies it, and any other format ID is refused.
                                                        if(formatID == "alac")
                                                        {
                                                                _isAlac = true;
                                                        }
                                                        else
                                                        {
                                                                throw new Exception($"CAF file {formatID} encoding doesn't supported.");
                                                        }
                                                }
                                                // Dictionary.Add throws on a second "desc" chunk,
                                                // because the "format" key already exists.
                                                _sourceInfo.Add("format", _isAlac ? "ALAC" : "LPCM");
                                                break;
                                        case "kuki": // Magic Cookie Chunk
                                                // The whole cookie goes to the decoder, and both
                                                // formats are then taken from it, replacing anything
                                                // set earlier.
                                                _alacDecoder = new AlacDecoder(reader.ReadBytes((int)chunkSize));
                                                _sourceWaveFormat = _alacDecoder.SourceWaveFormat;
                                                _waveFormat = _alacDecoder.WaveFormat;
                                                break;
                                        case "pakt": // Packet Table Chunk
                                                long numberPackets    = reader.ReadInt64R();
                                                var  numberValidFrames = reader.ReadInt64R();
                                                // Needs _waveFormat already set by "desc" or "kuki".
                                                // Example: 1,000,000 valid frames at BlockAlign 4
                                                // give 4,000,000 bytes.
                                                _length = numberValidFrames * _waveFormat.BlockAlign;

                                                var priming = reader.ReadInt32R();

                                                var remainder = reader.ReadInt32R();

                                                _packets = new Packet[numberPackets];
                                                {
                                                        // One struct is stored by value and then advanced,
                                                        // so each entry holds the byte offset and first
                                                        // frame of its own packet. Example: lengths 100 and
                                                        // 120 with 4,096 frames each give Positions 0 and
                                                        // 100 and FramesOffsets 0 and 4,096.
                                                        var p = new Packet();
                                                        for(var i = 0; i < numberPackets; i++)
                                                        {
                                                                p.Length = reader.Read7Bit();
                                                                p.Frames = descFramesPerPacket;

                                                                // The last packet is shortened by the remainder
                                                                // frames; 4,096 with a remainder of 1,000 gives
                                                                // 3,096.
                                                                if(i == numberPackets - 1)
                                                                {
                                                                        p.Frames = descFramesPerPacket - (uint)remainder;
                                                                }

                                                                _packets[i] = p;

                                                                p.Position     += p.Length;
                                                                p.FramesOffset += p.Frames;
                                                        }
                                                }
                                                break;
                                        case "info":
                                                // A pair count, then pairs of null-terminated UTF-8
                                                // strings, each capped at 1,024 bytes; a repeated
                                                // name throws from Dictionary.Add.
                                                var dataCount = reader.ReadInt32R();
                                                for(var i = 0; i < dataCount; i++)
                                                {
                                                        var buffer = new byte[1024];
                                                        var size   = 0;
                                                        var value  = 0;
                                                        while((value = _reader.ReadByte()) != 0 && size < buffer.Length)
                                                        {
                                                                buffer[size++] = (byte)value;
                                                        }

                                                        var name = Encoding.UTF8.GetString(buffer, 0, size).Trim();

                                                        size  = 0;
                                                        value = 0;
                                                        while((value = _reader.ReadByte()) != 0 && size < buffer.Length)
                                                        {
                                                                buffer[size++] = (byte)value;
                                                        }

                                                        var val = Encoding.UTF8.GetString(buffer, 0, size).Trim();

                                                        _data.Add(name, val);
                                                }
                                                break;
                                        case "data":
                                                // The first 4 bytes of the payload are skipped, and
                                                // dataSize excludes them, so audio starts right
                                                // after them.
                                                reader.ReadUInt32R();
                                                _dataStartPosition = _stream.Position;
                                                var dataSize = chunkSize - 4L;
                                                _dataEndPosition = _stream.Position + dataSize;

                                                // For LPCM the length is the audio byte count; for
                                                // ALAC it stays the one taken from "pakt".
                                                if(!_isAlac)
                                                {
                                                        _length = dataSize;
                                                }

                                                reader.SkipBytes(dataSize);
                                                break;
                                        case "free":
                                                reader.SkipBytes(chunkSize);
                                                break;
                                        default:
                                                _stream.Position += chunkSize;
                                                break;
                                }

                                // Whatever a case consumed, the stream is moved to the declared
                                // end of the chunk, so partial parsing never misaligns the next
                                // header.
                                if(chunkPos + chunkSize != _stream.Position)
                                {
                                        _stream.Position = chunkPos + chunkSize;
                                }
                        }

                        // An ALAC file without "kuki", or without "pakt" so _length stays 0, fails
                        // here.
                        if(_waveFormat == null || _length == 0)
                        {
                                throw new Exception("Error reading CAF file format!");
                        }

                        // The chunk walk ran to the end, so the stream is moved back to the first
                        // audio byte for the first Read.
                        _stream.Position = _dataStartPosition;
                }

                public WaveFormat SourceWaveFormat => _sourceWaveFormat;

                public override WaveFormat WaveFormat => _waveFormat;

                public override long Length => _length;

                public override long Position
                {
                        get => _position;
                        // Values are rounded up to a whole frame and clamped to _length; with
                        // BlockAlign 4, 5 becomes 8.
                        set
                        {
                                if(value < 0)
                                {
                                        value = 0;
                                }

                                value = (value + _waveFormat.BlockAlign - 1) / _waveFormat.BlockAlign * _waveFormat.BlockAlign;

                                if(value > _length)
                                {
                                        value = _length;
                                }

                                // For ALAC the byte target becomes a frame number, and the
                                // position snaps to the start of a packet rather than the exact
                                // frame.
                                if(_isAlac)
                                {
                                        var forward = _position < value;

                                        value /= _waveFormat.BlockAlign;

                                        // Forward searches start at the current packet and take
                                        // the first one starting at or after the target frame;
                                        // backward searches start there (capped at the last index)
                                        // and take the first one starting at or before it. Example
                                        // with 4,096 frames per packet and target 10,000: forward
                                        // gives packet 3 at 12,288, backward gives packet 2 at
                                        // 8,192.
                                        for(var i = forward ? _packet : Math.Min(_packet, _packets.Length - 1);  forward ? i < _packets.Length : i >= 0;  i += forward ? 1 : -1)
                                        {
                                                var packet = _packets[i];
                                                if(forward && packet.FramesOffset < value)
                                                {
                                                        continue;
                                                }
                                                if(!forward && packet.FramesOffset > value)
                                                {
                                                        continue;
                                                }

                                                _packet  = i;
                                                _position = packet.FramesOffset * _waveFormat.BlockAlign;

                                                // Decoded leftovers from the old position are
                                                // dropped so they are not played after the seek.
                                                ClearOverflow();

                                                break;
                                        }

                                        // The file stream is not moved here; ReadALAC seeks to the
                                        // packet's offset when it next decodes. If no packet
                                        // matches, _packet and _position keep their old values.
                                        return;
                                }

                                // LPCM maps output bytes one to one onto file bytes after the data
                                // start.
                                _stream.Position = _dataStartPosition + value;
                                _position = value;
                        }
                }

                public override int Read(byte[] buffer, int offset, int count)
                {
                        // Returns 0 once disposed, or at the end unless decoded leftovers still
                        // remain.
                        if(_stream == null || (_position >= _length && !HasOverflow))
                        {
                                return 0;
                        }

                        return _isAlac ? ReadALAC(buffer, offset, count) : ReadLPCM(buffer, offset, count);
                }

                /// <summary>
                /// Leftover decoded bytes go out first; after that, packets are read and decoded in
                /// order until count is met or the packets run out.
                /// </summary>
                public int ReadALAC(byte[] buffer, int offset, int count)
                {
                        var read = WriteFromOverflow(buffer, offset, count);

                        while(read < count && _packet < _packets.Length)
                        {
                                Packet packet = _packets[_packet++];
                                long pos = _dataStartPosition + packet.Position;
                                // The stream only needs moving after a seek, because consecutive
                                // packets lie back to back in the data chunk.
                                if(_stream.Position != pos)
                                {
                                        _stream.Position = pos;
                                }
                                byte[] data = _reader.ReadBytes((int)packet.Length);
                                // The packet's own frame count is passed, so a shortened last
                                // packet decodes only its valid frames.
                                byte[] samples = _alacDecoder.Decode(data, (int)packet.Frames);

                                // Copies at most count - read bytes into the caller's buffer; any
                                // remaining decoded bytes stay in overflow for the next call.
                                read += WriteWithOverflow(samples, buffer, offset + read, count - read);
                        }

                        _position += read;
                        return read;
                }

                /// <summary>
                /// count is first cut to the bytes left; with 1,000 left and count 4,096, at most
                /// 1,000 are returned.
                /// </summary>
                public int ReadLPCM(byte[] buffer, int offset, int count)
                {
                        var left = _length - _position;
                        if(left < count)
                        {
                                count = (int)left;
                        }

                        var read = 0;

                        while(read < count && _position < _length)
                        {
                                // Little-endian data is copied as is, and a zero-byte read ends
                                // the loop early.
                                if(_littleEndian)
                                {
                                        var bytes = _stream.Read(buffer, offset + read, count - read);
                                        if(bytes == 0)
                                        {
                                                break;
                                        }

                                        read += bytes;
                                }
                                else
                                {
                                        // Big-endian data is handled one frame per pass, reversing
                                        // each channel's sample bytes into the little-endian order
                                        // of WAVE PCM; a 3-byte sample A B C becomes C B A.
                                        for(var i = 0; i < _waveFormat.Channels; i++)
                                        {
                                                var bytes = _reader.ReadBytes(_bytesPerChannel);
                                                Array.Reverse(bytes);
                                                Array.Copy(bytes, 0, buffer, offset, _bytesPerChannel);

                                                offset += _bytesPerChannel;
                                                read += _bytesPerChannel;
                                        }
                                }
                        }

                        _position += read;
                        return read;
                }

                /// <summary>
                /// The byte count of the data chunk's payload after the skipped 4-byte field.
                /// </summary>
                public long DataSize => _dataEndPosition - _dataStartPosition;
                public System.Collections.Generic.IDictionary<string, string> SourceInfo => _sourceInfo;

                public void SetBytesPerSecond(int bytesPerSecond)
                {
                        if(_stream is IBytesPerSecond)
                        {
                                (_stream as IBytesPerSecond).SetBytesPerSecond(bytesPerSecond);
                        }
                }

                protected override void Dispose(bool disposing)
                {
                        // Disposes the stream passed in or created by the file-name constructor;
                        // Read returns 0 after this.
                        _stream?.Dispose();
                        _stream = null;

                        base.Dispose(disposing);
                }

                internal struct Packet
                {
                        /// <summary>
                        /// Bytes the packet occupies in the data chunk.
                        /// </summary>
                        internal uint Length;
                        /// <summary>
                        /// Byte offset of the packet from the first audio byte.
                        /// </summary>
                        internal long Position;
                        /// <summary>
                        /// Frames the packet decodes to; smaller for the last packet.
                        /// </summary>
                        internal uint Frames;
                        /// <summary>
                        /// Index of the packet's first frame, used by seeking to map frames to
                        /// packets.
                        /// </summary>
                        internal long FramesOffset;
                }
        }
}
