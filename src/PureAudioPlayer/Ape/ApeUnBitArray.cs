using System;

namespace PureAudioPlayer.Ape
{
	/// <summary>
	/// Bit reader and range decoder of an APE frame (3.99 and later).
	/// The frame is a sequence of little-endian 32-bit words, each read from its highest bit.
	/// </summary>
	internal sealed class ApeUnBitArray
	{
		/// <summary>
		/// Renormalize when the range falls to this.
		/// </summary>
		private const uint BottomValue = 1u << 23;

		/// <summary>
		/// Overflow symbol that escapes to a 32-bit overflow.
		/// </summary>
		private const uint OverflowEscape = 63;

		/// <summary>
		/// Cumulative frequencies (of 65536) of the overflow symbols 0..20; from 20 on each symbol is 1 wide.
		/// </summary>
		private static readonly ushort[] RangeTotal =
		{
			0, 19578, 36160, 48417, 56323, 60899, 63265, 64435, 64971, 65232, 65351,
			65416, 65447, 65466, 65476, 65482, 65485, 65488, 65490, 65491, 65492
		};

		/// <summary>
		/// Decoder state of one channel.
		/// </summary>
		internal struct State
		{
			/// <summary>
			/// Running sum of the values, the scale of the next one.
			/// </summary>
			public uint KSum;
		}

		/// <summary>
		/// Frame.
		/// </summary>
		private byte[] _frame;

		/// <summary>
		/// Current bit.
		/// </summary>
		private int _bitIndex;

		#region Range coder.

		/// <summary>
		/// Low.
		/// </summary>
		private uint _low;

		/// <summary>
		/// Range.
		/// </summary>
		private uint _range;

		/// <summary>
		/// Last bytes read.
		/// </summary>
		private uint _buffer;

		#endregion

		/// <summary>
		/// Assign frame.
		/// </summary>
		/// <param name="frame">Frame data from a word boundary.</param>
		/// <param name="remainder">Bytes before the frame start.</param>
		public void Assign(byte[] frame, int remainder)
		{
			_frame = frame;
			// The remainder bytes before the frame start are skipped as bits.
			_bitIndex = remainder * 8;
		}

		/// <summary>
		/// Read bits.
		/// </summary>
		/// <param name="bits">Count of bits (up to 32).</param>
		/// <returns>Value.</returns>
		public uint DecodeValueXBits(int bits)
		{
			var value = 0u;
			for (var i = 0; i < bits; i++, _bitIndex++)
			{
				// XOR 3 reverses the bytes within each 4-byte word, so bit index 0 is bit 7 of
				// byte 3.
				value = (value << 1) | (uint)((_frame[(_bitIndex >> 3) ^ 3] >> (7 - (_bitIndex & 7))) & 1);
			}

			return value;
		}

		/// <summary>
		/// Decode a value of the channel.
		/// </summary>
		/// <param name="state">State of the channel.</param>
		/// <returns>Value.</returns>
		public int DecodeValueRange(ref State state)
		{
			// The pivot is KSum/32 and never below 1. The initial KSum of 16384 gives 512.
			var pivot = Math.Max(state.KSum / 32, 1u);

			// Overflow symbol.
			var total = DecodeFast(16);
			uint overflow = 0;
			uint start = total;
			uint width = 1;
			// From symbol 20 on, each symbol is one unit wide, so the symbol is its offset past
			// RangeTotal[20] plus 20.
			if (total >= RangeTotal[20])
			{
				overflow = total - RangeTotal[20] + 20;
			}
			else
			{
				while (total >= RangeTotal[overflow + 1])
				{
					overflow++;
				}

				start = RangeTotal[overflow];
				width = RangeTotal[overflow + 1] - start;
			}

			// The decoded symbol's start is removed and the range is scaled to its width.
			_low -= _range * start;
			_range *= width;

			// Symbol 63 escapes to a raw 32-bit overflow, built from two 16-bit reads.
			if (overflow == OverflowEscape)
			{
				overflow = DecodeFast(16, true) << 16;
				overflow |= DecodeFast(16, true);
			}

			// Base below the pivot, in two parts when the pivot is over 16 bits.
			uint value;
			if (pivot < 0x10000)
			{
				value = Divide(pivot);
			}
			else
			{
				var bits = 0;
				while ((pivot >> bits) > 0)
				{
					bits++;
				}

				// A pivot over 16 bits is split so that no divide exceeds 16 bits. 0x30000 has 18
				// bits, giving a split of 4 and a first total of 0xC001.
				var split = 1u << (bits - 16);
				value = Divide(pivot / split + 1) * split;
				value += Divide(split);
			}

			value += overflow * pivot;

			// KSum gains half the value and loses about 1/32 of itself, so it tracks the recent
			// value size.
			state.KSum += ((value + 1) / 2) - ((state.KSum + 16) >> 5);

			// Odd values map to positives and even values to zero or negatives: 1→1, 2→-1, 3→2,
			// 0→0.
			return (value & 1) > 0 ? (int)(value >> 1) + 1 : -(int)(value >> 1);
		}

		/// <summary>
		/// Flush state of a channel.
		/// </summary>
		/// <param name="state">State.</param>
		public void FlushState(ref State state)
		{
			// KSum starts at 16384 for every channel.
			state.KSum = (1u << 10) * 16;
		}

		/// <summary>
		/// Start the range coder at the next byte boundary.
		/// </summary>
		public void FlushBitArray()
		{
			// This rounds up to a byte and then skips one more: bit 37 goes to 48.
			_bitIndex = ((_bitIndex + 7) & ~7) + 8;
			_buffer = NextByte();
			_low = _buffer >> 1;
			// low holds the first byte without its lowest bit, which is why each later byte enters
			// offset by one.
			_range = 1u << 7;
		}

		/// <summary>
		/// End of the frame.
		/// </summary>
		public void Final()
		{
			_frame = null;
		}

		/// <summary>
		/// Next byte.
		/// </summary>
		/// <returns>Byte.</returns>
		private uint NextByte()
		{
			uint value = _frame[(_bitIndex >> 3) ^ 3];
			_bitIndex += 8;
			return value;
		}

		/// <summary>
		/// Read bytes until the range is over the bottom value.
		/// </summary>
		private void Normalize()
		{
			// The range is kept above 2^23 before each division so the quotient keeps its
			// precision.
			while (_range <= BottomValue)
			{
				_buffer = (_buffer << 8) | NextByte();
				_low = (_low << 8) | ((_buffer >> 1) & 0xff);
				_range <<= 8;
			}
		}

		/// <summary>
		/// Decode a symbol of a 2^shift total.
		/// </summary>
		/// <param name="shift">Shift.</param>
		/// <param name="update">Take the symbol (1 wide) out.</param>
		/// <returns>Symbol.</returns>
		private uint DecodeFast(int shift, bool update = false)
		{
			Normalize();
			_range >>= shift;
			var value = _low / _range;
			if (update)
			{
				_low -= _range * value;
			}

			return value;
		}

		/// <summary>
		/// Decode and take out a value below total.
		/// </summary>
		/// <param name="total">Total.</param>
		/// <returns>Value.</returns>
		private uint Divide(uint total)
		{
			Normalize();
			_range /= total;
			var value = _low / _range;
			_low -= _range * value;
			return value;
		}
	}
}
