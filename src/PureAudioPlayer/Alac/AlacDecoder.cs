/*
 * Turns ALAC packets into interleaved little-endian PCM. The constructor reads the codec config,
 * skipping optional atom headers, and fixes the output format. Decode resets a big-endian bit
 * cursor (_data, _bit) and reads elements from the packet. Each element holds either verbatim
 * samples, or Rice-coded residuals that Rice and Predict turn back into samples. Stereo pairs are
 * then unmixed, and low bits that were shifted out are restored. Peek and Read serve every bit
 * read, including those in Rice and Scalar. Per-channel buffers are kept and reused across
 * packets.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Numerics;
using System.Text;
using NAudio.Wave;

namespace PureAudioPlayer.Alac
{
    /// <summary>
    /// Декодер Apple Lossless (ALAC): пакет в PCM little-endian
    /// </summary>
    internal sealed class AlacDecoder
    {
        private readonly int _bitDepth;
        private readonly int _pb;
        private readonly uint _mb;
        private readonly int _kb;
        private readonly int _channels;
        private readonly int _bytes;
        /// <summary>
        /// One slot per channel of an element, since a pair carries at most two. The arrays start
        /// empty and only ever grow.
        /// </summary>
        private readonly int[][] _buffers = { new int[0], new int[0] };
        private readonly int[][] _extra = { new int[0], new int[0] };
        private byte[] _data;
        private int _bit;

        /// <summary>
        /// Инициализация
        /// </summary>
        /// <param name="cookie">ALACSpecificConfig, возможно в атомах 'frma' и 'alac'</param>
        public AlacDecoder(byte[] cookie)
        {
            var o = 0;
            // Each recognised atom header moves the config start 12 bytes on: size, type and four
            // more bytes.
            if (cookie.Length > 24 && Encoding.ASCII.GetString(cookie, 4, 4) == "frma")
                o = 12;
            if (cookie.Length - o > 24 && Encoding.ASCII.GetString(cookie, o + 4, 4) == "alac")
                o += 12;
            _bitDepth = cookie[o + 5];
            _pb = cookie[o + 6];
            _mb = cookie[o + 7];
            _kb = cookie[o + 8];
            _channels = cookie[o + 9];
            // Output bytes per sample round the depth up, e.g. 16→2, 20→3, 24→3.
            _bytes = (_bitDepth + 7) / 8;
            var rate = BinaryPrimitives.ReadInt32BigEndian(cookie.AsSpan(o + 20));
            SourceWaveFormat = new WaveFormat(rate, _bitDepth, _channels);
            WaveFormat = new WaveFormat(rate, _bytes * 8, _channels);
        }

        public WaveFormat SourceWaveFormat { get; }

        public WaveFormat WaveFormat { get; }

        /// <summary>
        /// Декодирует один пакет
        /// </summary>
        /// <param name="packet">Пакет ALAC</param>
        /// <param name="frames">Число фреймов в пакете (если пакет не указывает своё)</param>
        public byte[] Decode(byte[] packet, int frames)
        {
            _data = packet;
            _bit = 0;
            byte[] output = null;
            int tag;
            // Reads 3-bit element tags until tag 7 ends the packet. A pair (tag 1) moves the
            // output channel on by two, any other tag by one.
            for (var channel = 0; (tag = (int)Read(3)) != 7; channel += tag == 1 ? 2 : 1)
            {
                if (tag != 0 && tag != 1 && tag != 3)
                    throw new InvalidDataException($"ALAC element {tag} isn't supported.");
                var count = tag == 1 ? 2 : 1;
                // A 16-bit header field that is read and discarded.
                Read(16);
                var partial = Read(1);
                var shift = (int)Read(2) * 8;
                var escape = Read(1);
                // When the partial flag is set, the packet gives its own frame count, which
                // overrides the argument.
                if (partial != 0)
                    frames = (int)Read(32);
                // The first element sizes the output for all channels; later elements write into
                // it.
                output ??= new byte[frames * _channels * _bytes];
                for (var c = 0; c < count; c++)
                    if (_buffers[c].Length < frames)
                    {
                        _buffers[c] = new int[frames];
                        _extra[c] = new int[frames];
                    }

                int mixBits = 0, mixRes = 0;
                if (escape == 0)
                {
                    mixBits = (int)Read(8);
                    mixRes = (sbyte)Read(8);
                    var modes = new int[count];
                    var denShifts = new int[count];
                    var pbFactors = new int[count];
                    var coefs = new int[count][];
                    for (var c = 0; c < count; c++)
                    {
                        modes[c] = (int)Read(4);
                        denShifts[c] = (int)Read(4);
                        pbFactors[c] = (int)Read(3);
                        coefs[c] = new int[Read(5)];
                        for (var k = 0; k < coefs[c].Length; k++)
                            coefs[c][k] = (short)Read(16);
                    }
                    // Before the residuals, the low-order bits of each sample are read verbatim
                    // (shift is 0, 8, 16 or 24 bits), interleaved by frame.
                    for (var i = 0; i < frames; i++)
                        for (var c = 0; c < count; c++)
                            _extra[c][i] = (int)Read(shift);
                    // Residual width: the depth less the shifted-out bits, plus one for a pair.
                    // For example, 16-bit stereo with shift 0 gives 17.
                    var bits = _bitDepth - shift + count - 1;
                    for (var c = 0; c < count; c++)
                    {
                        Rice(_buffers[c], frames, bits, _pb * pbFactors[c] / 4);
                        if (modes[c] != 0)
                            Predict(_buffers[c], frames, null, 31, bits, 0);
                        Predict(_buffers[c], frames, coefs[c], coefs[c].Length, bits, denShifts[c]);
                    }
                }
                else
                {
                    // In a verbatim element, samples are sign-extended from _bitDepth bits, e.g.
                    // 16-bit 0xFFFF becomes -1, and no extra bits apply.
                    shift = 0;
                    for (var i = 0; i < frames; i++)
                        for (var c = 0; c < count; c++)
                            _buffers[c][i] = (int)Read(_bitDepth) << (32 - _bitDepth) >> (32 - _bitDepth);
                }

                for (var i = 0; i < frames; i++)
                {
                    int u = _buffers[0][i], v = count == 2 ? _buffers[1][i] : 0;
                    if (mixRes != 0)
                    {
                        // Undoes the stereo mix. For example, mixBits 2, mixRes 2, u 10, v 4 gives
                        // u = 10 + 4 - (8 >> 2) = 12 and v = 12 - 4 = 8.
                        u += v - ((mixRes * v) >> mixBits);
                        v = u - v;
                    }
                    for (var c = 0; c < count; c++)
                    {
                        // Restores the shifted-out low bits. A 20-bit sample is moved left 4 so it
                        // fills the top of a 24-bit slot.
                        var s = ((c == 0 ? u : v) << shift | (shift > 0 ? _extra[c][i] : 0)) << (_bitDepth == 20 ? 4 : 0);
                        // Writes the sample little-endian at interleaved slot (frame × channels +
                        // channel) × bytes.
                        for (int b = 0, p = (i * _channels + channel + c) * _bytes; b < _bytes; b++)
                            output[p + b] = (byte)(s >> (8 * b));
                    }
                }
            }
            // A packet holding only the end tag yields an empty array.
            return output ?? Array.Empty<byte>();
        }

        // Адаптивный код Райса с историей и сериями нулей
        private void Rice(int[] buffer, int frames, int bits, int pb)
        {
            var history = _mb;
            var zero = 0u;
            for (var i = 0; i < frames;)
            {
                // The Rice parameter is floor(log2((history >> 9) + 3)), capped by _kb. For
                // example, history 10000 gives log2(22), so k = 4.
                var k = Math.Min(31 - BitOperations.LeadingZeroCount((history >> 9) + 3), _kb);
                var n = Scalar(k, bits);
                var x = n + zero;
                // Zig-zag decode: even x maps to x/2 and odd x to -(x+1)/2, so 4 → 2 and 5 → -3.
                buffer[i++] = (int)(x >> 1) ^ -(int)(x & 1);
                // The history saturates at 0xffff after a large value. Otherwise it moves toward
                // x, weighted by pb/512.
                history = n > 0xffff ? 0xffff : history + x * (uint)pb - ((history * (uint)pb) >> 9);
                zero = 0;
                // A low history means a run of zeros follows. Its length is coded with a parameter
                // derived from the history.
                if (history < 128 && i < frames)
                {
                    k = BitOperations.LeadingZeroCount(history) - 24 + (int)((history + 16) >> 6);
                    var run = Scalar(k, 16);
                    for (var j = 0; j < run && i < frames; j++)
                        buffer[i++] = 0;
                    // A run shorter than 0xffff adds 1 to the next decoded value.
                    zero = run < 0xffff ? 1u : 0u;
                    history = 0;
                }
            }
        }

        private uint Scalar(int k, int bits)
        {
            // Counts leading one bits as the unary prefix. Nine or more means the value follows
            // raw in `bits` bits.
            var prefix = BitOperations.LeadingZeroCount(~Peek());
            if (prefix >= 9)
            {
                _bit += 9;
                return Read(bits);
            }
            _bit += prefix + 1;
            var x = (uint)(prefix * ((1 << k) - 1));
            // Takes a k-bit suffix. Suffixes 0 and 1 consume only k-1 bits and add nothing.
            var v = (uint)(Peek() >> (64 - k));
            if (v > 1)
            {
                x += v - 1;
                _bit += k;
            }
            else
                _bit += k - 1;
            return x;
        }

        // Адаптивный линейный предсказатель; order 31 - сумма первого порядка
        private static void Predict(int[] buffer, int frames, int[] coefs, int order, int bits, int denShift)
        {
            // Order 0 leaves the residuals as they are.
            if (order == 0)
                return;
            // Every result is sign-extended from `bits` wide with << s >> s.
            var s = 32 - bits;
            // Order 31 is a plain running sum over the whole buffer. Otherwise only the first
            // order+1 samples are summed as warm-up.
            var warm = order == 31 ? frames : Math.Min(order + 1, frames);
            for (var j = 1; j < warm; j++)
                buffer[j] = (buffer[j] + buffer[j - 1]) << s >> s;
            if (order == 31)
                return;
            for (var j = order + 1; j < frames; j++)
            {
                // Each tap works relative to the oldest sample in the window, and the sum is
                // rounded by half of 2^denShift.
                var top = buffer[j - order - 1];
                var sum = 0;
                for (var k = 0; k < order; k++)
                    sum += coefs[k] * (buffer[j - 1 - k] - top);
                var error = buffer[j];
                buffer[j] = (error + top + ((sum + (1 << (denShift - 1))) >> denShift)) << s >> s;
                var sign = Math.Sign(error);
                // Adapts the coefficients from the oldest tap down, nudging each against the
                // error's sign, until the error's sign is used up.
                for (var k = order - 1; k >= 0 && error * sign > 0; k--)
                {
                    var d = top - buffer[j - 1 - k];
                    var sg = Math.Sign(d) * sign;
                    coefs[k] -= sg;
                    error -= (order - k) * ((sg * d) >> denShift);
                }
            }
        }

        private ulong Peek()
        {
            // Loads 8 bytes from the cursor's byte, zero-padded past the end, then shifts so that
            // the cursor bit becomes the top bit.
            var p = _bit >> 3;
            var v = 0UL;
            if (p + 8 <= _data.Length)
                v = BinaryPrimitives.ReadUInt64BigEndian(_data.AsSpan(p));
            else
                for (var i = 0; i < 8; i++)
                    v = v << 8 | (p + i < _data.Length ? _data[p + i] : 0UL);
            return v << (_bit & 7);
        }

        private uint Read(int n)
        {
            // n = 0 is handled apart because a 64-bit shift by 64 is masked to 0 in C#.
            var v = n == 0 ? 0 : (uint)(Peek() >> (64 - n));
            _bit += n;
            return v;
        }
    }
}
