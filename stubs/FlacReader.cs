// Stand-in for NAudio.Flac's FlacReader (not served by NuGet), with what FlacFileReader and AudioFileReader use of it:
// a WaveStream decoding FLAC to PCM in whole bytes (12 and 20 bits shifted up into 16 and 24, as flac -d and ffmpeg
// give them; 8 bits unsigned), the metadata blocks with the Vorbis comments, and seeking to the sample. Seeking
// bisects the file for the frame (each candidate checked by its CRCs), so no pre-scan is needed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text;
using NAudio.Wave;

namespace NAudio.Flac
{
    public enum FlacPreScanMethodMode { Async }

    /// <summary>Metadata block types; the ones not named keep their number</summary>
    public enum FlacMetaDataType { VORBIS_COMMENT = 4 }

    public class FlacMetadata
    {
        public FlacMetaDataType MetaDataType { get; init; }
    }

    public class FlacMetadataVorbisComment : FlacMetadata
    {
        public Dictionary<string, string> Comments { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public class FlacReader : WaveStream
    {
        private static readonly long[][] Fixed = { new long[0], new long[] { 1 }, new long[] { 2, -1 }, new long[] { 3, -3, 1 }, new long[] { 4, -6, 4, -1 } };

        protected Stream _stream;
        protected long _dataStartPosition;
        private readonly WaveFormat _waveFormat;
        private readonly int _channels;
        private readonly int _bits;
        private readonly int _maxBlock;
        private readonly long _total;
        private byte[] _buf = new byte[1 << 16];
        private long _bufStart;
        private int _len;
        private int _at;
        private int _keep;
        private ulong _acc;
        private int _accBits;
        private long[][] _samples;
        private byte[] _pcm = new byte[0];
        private int _pcmLen;
        private int _pcmPos;
        private long _frameSample;

        /// <summary>
        /// The fileName and mode arguments are never read here. In NAudio.Flac, the mode chooses
        /// how the file's frames are pre-scanned.
        /// </summary>
        public FlacReader(Stream stream, string fileName, FlacPreScanMethodMode mode)
        {
            _stream = stream;
            var magic = Bits(32);
            if (magic >> 8 == 0x494433)
            {
                Bits(8);
                var footer = (Bits(8) & 0x10) != 0 ? 10 : 0;
                MoveTo(10 + footer + (long)(Bits(8) << 21 | Bits(8) << 14 | Bits(8) << 7 | Bits(8)));
                magic = Bits(32);
            }
            if (magic != 0x664C6143)
                throw new InvalidDataException("Not a FLAC stream");

            var rate = 0;
            bool last;
            do
            {
                last = Bits(1) == 1;
                var type = (int)Bits(7);
                var length = (long)Bits(24);
                var next = Offset + length;
                if (type == 0)
                {
                    Bits(16);
                    _maxBlock = (int)Bits(16);
                    Bits(48);
                    rate = (int)Bits(20);
                    _channels = (int)Bits(3) + 1;
                    _bits = (int)Bits(5) + 1;
                    _total = (long)Bits(36);
                }
                if ((FlacMetaDataType)type == FlacMetaDataType.VORBIS_COMMENT)
                {
                    var vorbis = new FlacMetadataVorbisComment { MetaDataType = FlacMetaDataType.VORBIS_COMMENT };
                    Text();
                    for (var count = Le32(); count > 0; count--)
                    {
                        var field = Text();
                        var equals = field.IndexOf('=');
                        if (equals > 0)
                            vorbis.Comments.TryAdd(field.Substring(0, equals), field.Substring(equals + 1));
                    }
                    Metadata.Add(vorbis);
                }
                else
                    Metadata.Add(new FlacMetadata { MetaDataType = (FlacMetaDataType)type });
                MoveTo(next);
            } while (!last);
            _dataStartPosition = Offset;

            var bytes = (_bits + 7) / 8;
            _waveFormat = new WaveFormat(rate, bytes * 8, _channels);
            SourceWaveFormat = WaveFormat.CreateCustomFormat(WaveFormatEncoding.Pcm, rate, _channels, rate * _channels * bytes, _channels * bytes, _bits);
        }

        public List<FlacMetadata> Metadata { get; } = new List<FlacMetadata>();

        /// <summary>The file's own format, with its real bits per sample</summary>
        public WaveFormat SourceWaveFormat { get; }

        public override WaveFormat WaveFormat => _waveFormat;

        public override long Length => _total * BlockAlign;

        public override long Position
        {
            get => _frameSample * BlockAlign + _pcmPos;
            set
            {
                var target = Math.Min(Math.Max(0, value) / BlockAlign, _total);
                Locate(target);
                _pcmPos = (int)(target - _frameSample) * BlockAlign;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var done = 0;
            while (done < count)
            {
                if (_pcmPos == _pcmLen)
                {
                    if (_frameSample + _pcmLen / BlockAlign >= _total || Offset >= _stream.Length)
                        break;
                    Frame();
                }
                var size = Math.Min(count - done, _pcmLen - _pcmPos);
                Buffer.BlockCopy(_pcm, _pcmPos, buffer, offset + done, size);
                _pcmPos += size;
                done += size;
            }
            return done;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _stream.Dispose();
            base.Dispose(disposing);
        }

        private long Offset => _bufStart + _at;

        /// <summary>Decodes the frame holding the target sample: bisects the file between a frame known to start at or
        /// before it and a point it starts before</summary>
        private void Locate(long target)
        {
            long a = _dataStartPosition, b = _stream.Length;
            while (b - a > 1)
            {
                var mid = a + (b - a) / 2;
                var found = Scan(mid, b);
                if (found < 0 || _frameSample > target)
                    b = mid;
                else if (target < _frameSample + _pcmLen / BlockAlign)
                    return;
                else
                    a = found;
            }
            MoveTo(a);
            Frame();
        }

        /// <summary>The first place in [from, to) where a whole frame decodes, or -1</summary>
        private long Scan(long from, long to)
        {
            for (var p = from; p < to; p++)
            {
                MoveTo(p);
                try
                {
                    if (Byte() != 0xFF || (Byte() & 0xFE) != 0xF8)
                        continue;
                    MoveTo(p);
                    Frame();
                    return p;
                }
                catch (Exception)
                {
                }
            }
            return -1;
        }

        private void Frame()
        {
            _keep = _at;
            if (Bits(15) != 0x7FFC)
                throw new InvalidDataException("No FLAC frame");
            var variable = Bits(1) == 1;
            var sizeCode = (int)Bits(4);
            var rateCode = (int)Bits(4);
            var assignment = (int)Bits(4);
            Bits(4);
            var first = (int)Bits(8);
            var ones = BitOperations.LeadingZeroCount((uint)~first << 24);
            var number = (long)(first & 0x7F >> ones);
            for (var i = 1; i < ones; i++)
                number = number << 6 | (long)(Bits(8) & 0x3F);
            var blockSize = sizeCode == 1 ? 192 : sizeCode < 6 ? 576 << (sizeCode - 2) : sizeCode < 8 ? (int)Bits(sizeCode == 6 ? 8 : 16) + 1 : 256 << (sizeCode - 8);
            Bits(rateCode == 12 ? 8 : rateCode == 13 || rateCode == 14 ? 16 : 0);
            if (sizeCode == 0 || (assignment < 8 ? assignment + 1 : assignment < 11 ? 2 : 0) != _channels || Crc(8, 0x07) != (int)Bits(8))
                throw new InvalidDataException("Bad FLAC frame header");
            _frameSample = variable ? number : number * _maxBlock;

            if (_samples == null || _samples[0].Length < blockSize)
            {
                _samples = new long[_channels][];
                for (var c = 0; c < _channels; c++)
                    _samples[c] = new long[blockSize];
            }
            for (var c = 0; c < _channels; c++)
                Subframe(_samples[c], blockSize, _bits + ((assignment == 8 || assignment == 10) && c == 1 || assignment == 9 && c == 0 ? 1 : 0));
            _accBits = 0;
            if (Crc(16, 0x8005) != (int)Bits(16))
                throw new InvalidDataException("Bad FLAC frame CRC");

            if (assignment > 7)
            {
                long[] left = _samples[0], right = _samples[1];
                for (var i = 0; i < blockSize; i++)
                {
                    if (assignment == 8)
                        right[i] = left[i] - right[i];
                    else if (assignment == 9)
                        left[i] += right[i];
                    else
                    {
                        var mid = left[i] << 1 | right[i] & 1;
                        left[i] = (mid + right[i]) >> 1;
                        right[i] = (mid - right[i]) >> 1;
                    }
                }
            }

            var bytes = BlockAlign / _channels;
            var shift = bytes * 8 - _bits;
            var bias = _bits <= 8 ? 128 : 0;
            _pcmLen = blockSize * BlockAlign;
            if (_pcm.Length < _pcmLen)
                _pcm = new byte[_pcmLen];
            for (int i = 0, o = 0; i < blockSize; i++)
                for (var c = 0; c < _channels; c++)
                {
                    var v = (_samples[c][i] << shift) + bias;
                    for (var b = 0; b < bytes; b++)
                        _pcm[o++] = (byte)(v >> 8 * b);
                }
            _pcmPos = 0;
        }

        private void Subframe(long[] s, int n, int bps)
        {
            Bits(1);
            var type = (int)Bits(6);
            var wasted = 0;
            if (Bits(1) == 1)
            {
                wasted = Unary() + 1;
                bps -= wasted;
            }

            if (type == 0)
                Array.Fill(s, Signed(bps), 0, n);
            else if (type == 1)
                for (var i = 0; i < n; i++)
                    s[i] = Signed(bps);
            else
            {
                long[] coefs;
                int order, shift = 0;
                if (type >= 32)
                {
                    order = (type & 31) + 1;
                    for (var i = 0; i < order; i++)
                        s[i] = Signed(bps);
                    var precision = (int)Bits(4) + 1;
                    shift = (int)Signed(5);
                    coefs = new long[order];
                    for (var j = 0; j < order; j++)
                        coefs[j] = Signed(precision);
                }
                else if (type >= 8 && type <= 12)
                {
                    order = type - 8;
                    for (var i = 0; i < order; i++)
                        s[i] = Signed(bps);
                    coefs = Fixed[order];
                }
                else
                    throw new InvalidDataException("Reserved FLAC subframe type");

                Residual(s, n, order);
                for (var i = order; i < n; i++)
                {
                    long sum = 0;
                    for (var j = 0; j < order; j++)
                        sum += coefs[j] * s[i - 1 - j];
                    s[i] += sum >> shift;
                }
            }

            if (wasted > 0)
                for (var i = 0; i < n; i++)
                    s[i] <<= wasted;
        }

        /// <summary>Rice-coded residual in partitions (4-bit parameters, or 5-bit for method 1); the escape parameter
        /// is followed by a 5-bit size of plain signed values</summary>
        private void Residual(long[] s, int n, int order)
        {
            var parameterBits = Bits(2) == 0 ? 4 : 5;
            var escape = (1 << parameterBits) - 1;
            var partitionOrder = (int)Bits(4);
            var i = order;
            for (var p = 0; p < 1 << partitionOrder; p++)
            {
                var k = (int)Bits(parameterBits);
                var end = (p + 1) * (n >> partitionOrder);
                if (k == escape)
                {
                    var size = (int)Bits(5);
                    for (; i < end; i++)
                        s[i] = Signed(size);
                }
                else
                    for (; i < end; i++)
                    {
                        var v = (long)Unary() << k | (long)Bits(k);
                        s[i] = (v >> 1) ^ -(v & 1);
                    }
            }
        }

        private int Le32() => (int)(Bits(8) | Bits(8) << 8 | Bits(8) << 16 | Bits(8) << 24);

        private string Text()
        {
            var text = new byte[Le32()];
            for (var i = 0; i < text.Length; i++)
                text[i] = (byte)Bits(8);
            return Encoding.UTF8.GetString(text);
        }

        private long Signed(int n) => n == 0 ? 0 : (long)(Bits(n) << (64 - n)) >> (64 - n);

        private ulong Bits(int n)
        {
            while (_accBits < n)
            {
                _acc = _acc << 8 | Byte();
                _accBits += 8;
            }
            _accBits -= n;
            return _acc >> _accBits & ((1UL << n) - 1);
        }

        /// <summary>Counts the zero bits before the next one bit, and takes that one too</summary>
        private int Unary()
        {
            var q = 0;
            while (true)
            {
                if (_accBits == 0)
                {
                    _acc = Byte();
                    _accBits = 8;
                }
                var v = _acc & ((1UL << _accBits) - 1);
                if (v != 0)
                {
                    var zeros = BitOperations.LeadingZeroCount(v) - (64 - _accBits);
                    _accBits -= zeros + 1;
                    return q + zeros;
                }
                q += _accBits;
                _accBits = 0;
            }
        }

        /// <summary>CRC (MSB first, no reflection) of the bytes of the frame read so far</summary>
        private int Crc(int bits, int poly)
        {
            var crc = 0;
            for (var i = _keep; i < _at; i++)
            {
                crc ^= _buf[i] << (bits - 8);
                for (var b = 0; b < 8; b++)
                    crc = (crc << 1 ^ ((crc >> (bits - 1) & 1) != 0 ? poly : 0)) & ((1 << bits) - 1);
            }
            return crc;
        }

        private byte Byte()
        {
            if (_at == _len)
                Fill();
            return _buf[_at++];
        }

        /// <summary>Reads on into the buffer, keeping the bytes from the frame's start</summary>
        private void Fill()
        {
            if (_keep > 0)
            {
                Buffer.BlockCopy(_buf, _keep, _buf, 0, _len - _keep);
                _bufStart += _keep;
                _len -= _keep;
                _at -= _keep;
                _keep = 0;
            }
            if (_len == _buf.Length)
                Array.Resize(ref _buf, _len * 2);
            _stream.Position = _bufStart + _len;
            var read = _stream.Read(_buf, _len, _buf.Length - _len);
            if (read <= 0)
                throw new EndOfStreamException();
            _len += read;
        }

        private void MoveTo(long position)
        {
            if (position >= _bufStart && position <= _bufStart + _len)
                _at = (int)(position - _bufStart);
            else
            {
                _bufStart = position;
                _len = _at = 0;
            }
            _keep = _at;
            _accBits = 0;
        }
    }
}
