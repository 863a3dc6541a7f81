/*
 * Reads values of 1 to 64 bits, most significant bit first, from a byte array that is either
 * passed in or filled from a stream. The state is three fields: _position indexes the next byte to
 * load, _current holds the loaded byte and _bits counts its unread low bits. Position converts
 * between these fields and an absolute bit offset.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace PureAudioPlayer.Base
{
    public class BitReader
    {
        public BitReader(Byte[] bytes)
        {
            _bytes = bytes;
        }

        public BitReader(Stream stream, int count)
        {
            _bytes = new Byte[count];
            stream.ReadExactly(_bytes, 0, count);
        }

        public Int64 Length { get { return _bytes.Length * 8; } }
        public Int32 LengthInBytes { get { return _bytes.Length; } }

        public Int64 Position
        {
            // Returns the number of bits consumed so far. At construction _position and _bits are
            // both 0, giving (0 - 1) * 8 + 8 = 0.
            get { return (_position - 1) * 8 + (8 - _bits); }
            set
            {
                if (value < 0)
                    value = 0;
                if (value > Length)
                    value = Length;

                // Loads the byte that holds the target bit and marks its leading bits as read. For
                // value 13 this sets _current = _bytes[1], _position = 2 and _bits = 3, and the
                // getter then returns 1 * 8 + 5 = 13. At value == Length no such byte exists, so
                // _current becomes 0.
                _position = (int)(value / 8);
                _current = _position < _bytes.Length ? _bytes[_position] : (byte)0;
                _position++;
                _bits = (byte)(8 - value % 8);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Boolean HaveBits(byte needread = 1)
        {
            // The unloaded bytes times 8, plus the bits left in _current, must cover the request.
            return (((_bytes.Length - _position) * 8) + (_bits - needread)) >= 0;
        }

        public UInt64 ReadBits(byte needread)
        {
            UInt64 result = 0;

            if (needread == 0)
                return result;

            if (!HaveBits(needread))
                throw new ArgumentOutOfRangeException("needread", String.Format("Can't read {0} bits.", needread));

            if (needread > 64)
                throw new ArgumentOutOfRangeException("needread", String.Format("{0} it out of range 1 - 64 bits.", needread));

            while (needread > 0)
            {
                if (_bits <= 0)
                {
                    if (_position >= _bytes.Length)
                        return result;

                    _current = _bytes[_position++];
                    _bits = 8;
                }

                // Takes at most the unread bits of _current, masks off the bits already read and
                // shifts away the ones left for later. With _current 0xB4, _bits 5 and three bits
                // wanted, (0xB4 & 0x1F) >> 2 = 5, and two bits remain.
                byte readbits = needread > _bits ? _bits : needread;
                byte newbits = (byte)(_bits - readbits);
                byte newneedread = (byte)(needread - readbits);

                result = (result << readbits) | ((_current & Masks[_bits]) >> newbits);

                _bits = newbits;
                needread = newneedread;
            }

            return result;
        }

        public Int64 ReadBitsSigned(byte needread)
        {
            // Sign-extends by moving the field to the top of a long and shifting it back
            // arithmetically, so the four bits 1111 become -1.
            return ((Int64)ReadBits(needread) << (64 - needread)) >> (64 - needread);
        }

        public Boolean ReadBool()
        {
            return ReadBits(1) == 1;
        }

        public Byte ReadBit()
        {
            return (byte)ReadBits(1);
        }

        public Byte ReadU8()
        {
            return (byte)ReadBits(8);
        }

        public SByte ReadS8()
        {
            return (sbyte)ReadBitsSigned(8);
        }

        public UInt16 ReadU16()
        {
            return (UInt16)ReadBits(16);
        }

        public Int16 ReadS16()
        {
            return (Int16)ReadBitsSigned(16);
        }

        public UInt32 ReadU32()
        {
            return (UInt32)ReadBits(32);
        }

        public Int32 ReadS32()
        {
            return (Int32)ReadBitsSigned(32);
        }

        public UInt64 ReadU64()
        {
            return ReadBits(64);
        }

        public Int64 ReadS64()
        {
            return ReadBitsSigned(64);
        }

        protected readonly Byte[] _bytes;
        protected Byte _current;

        protected Int32 _position;
        protected Byte _bits;

        /// <summary>
        /// Masks[n] keeps the low n bits of a byte. It is indexed by _bits, so only indexes 0 to 8
        /// occur.
        /// </summary>
        public static UInt64[] Masks = new UInt64[] { 0x0, 0x1, 0x3, 0x7, 0xF, 0x1F, 0x3F, 0x7F, 0xFF };
    }
}
