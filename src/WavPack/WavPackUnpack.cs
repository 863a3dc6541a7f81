using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace WavPack
{
	/// <summary>
	/// Reads bits least significant first from each byte. Past the stop index it returns zero bits
	/// and never throws.
	/// </summary>
	internal class Bitstream
	{
		private readonly byte[] buf;
		private readonly int end;
		private int pos, bc;
		private uint sr;

		internal Bitstream(byte[] b, int start, int stop)
		{
			buf = b;
			pos = start;
			end = stop;
		}

		internal uint getbit()
		{
			if(bc == 0)
			{
				sr = pos < end ? buf[pos++] : 0u;
				bc = 8;
			}
			bc--;
			uint bit = sr & 1;
			sr >>= 1;
			return bit;
		}

		internal uint getbits(int n)
		{
			uint v = 0;
			for(int i = 0; i < n; i++)
				v |= getbit() << i;
			return v;
		}
	}

	// one block: its metadata, then its samples (interleaved when stereo)
	internal class WavpackStream
	{
		private const uint JOINT_STEREO = 0x10, INT32_DATA = 0x100, HYBRID_BITRATE = 0x200, HYBRID_BALANCE = 0x400, FALSE_STEREO = 0x40000000;
		/// <summary>
		/// For example, exp2_table[128] = round(256*2^0.5)-256 = 106, and log2_table[128] =
		/// round(256*log2 1.5) = 150.
		/// </summary>
		private static readonly int[] exp2_table = new int[256], log2_table = new int[256];

		private readonly uint flags;
		private readonly bool mono;
		private readonly int n;
		private readonly byte[] data;
		private readonly words_data w = new words_data();
		private decorr_pass[] passes = new decorr_pass[0];
		private Bitstream wv, wvx;
		private int sent_bits, zeros, ones, dups, float_flags, float_shift, float_max_exp, dsd_mode = -1, dsd_pos, dsd_end;

		static WavpackStream()
		{
			for(int i = 0; i < 256; i++)
			{
				exp2_table[i] = (int)Math.Round(256 * Math.Pow(2, i / 256.0)) - 256;
				log2_table[i] = (int)Math.Round(256 * Math.Log2(1 + i / 256.0));
			}
		}

		/// <summary>
		/// The log is in 1/256 units, and negative values mirror. exp2s(0x800) = 128 and
		/// exp2s(0xa00) = 512.
		/// </summary>
		private static int exp2s(int log)
		{
			if(log < 0)
				return -exp2s(-log);
			int value = exp2_table[log & 0xff] | 0x100;
			return (log >>= 8) <= 9 ? value >> (9 - log) : value << (log - 9);
		}

		/// <summary>
		/// The inverse of exp2s: log2(256) = 0x900 and exp2s(0x900) = 256. log2(0) is 0.
		/// </summary>
		private static int log2(uint avalue)
		{
			avalue += avalue >> 9;
			int dbits = 32 - BitOperations.LeadingZeroCount(avalue);
			return (dbits << 8) + log2_table[(dbits < 9 ? avalue << (9 - dbits) : avalue >> (dbits - 9)) & 0xff];
		}

		internal int channels => (flags & WavPackUtils.MONO_FLAG) != 0 ? 1 : 2;

		internal WavpackStream(WavpackContext wpc, WavpackHeader h, byte[] b)
		{
			flags = h.flags;
			// False stereo is decoded as one channel and duplicated at the end of unpack.
			mono = (flags & (WavPackUtils.MONO_FLAG | FALSE_STEREO)) != 0;
			n = (int)h.block_samples;
			data = b;
			// Each sub-block has an ID byte and a length in 16-bit words. Bit 0x80 adds two more
			// length bytes, and bit 0x40 makes the payload one byte shorter. For example, length
			// byte 3 with 0x40 gives len 6 and size 5.
			for(int p = 0; p + 2 <= b.Length; )
			{
				int id = b[p], len = b[p + 1] * 2;
				p += 2;
				if((id & 0x80) != 0)
				{
					len += (b[p] << 9) + (b[p + 1] << 17);
					p += 2;
				}
				int size = (id & 0x40) != 0 ? len - 1 : len, q = p;
				// Reads a signed 16-bit little-endian value and advances q.
				int word() { int v = (short)(b[q] | b[q + 1] << 8); q += 2; return v; }
				switch(id & 0x3f)
				{
					case 2: // decorrelation terms, the last pass first
						passes = new decorr_pass[size];
						for(int i = 0; i < size; i++)
							passes[size - 1 - i] = new decorr_pass { term = (b[p + i] & 0x1f) - 5, delta = (b[p + i] >> 5) & 7 };
						break;
					case 3: // weights
						for(int i = passes.Length - 1, k = mono ? size : size / 2; k-- > 0; i--)
						{
							passes[i].weight_A = restore_weight(b[q++]);
							if(!mono)
								passes[i].weight_B = restore_weight(b[q++]);
						}
						break;
					case 4: // decorrelation samples
						// Passes the sub-block does not reach keep their zero history.
						for(int i = passes.Length - 1; i >= 0 && q < p + size; i--)
						{
							decorr_pass d = passes[i];
							if(d.term < 0)
							{
								d.samples_A[0] = exp2s(word());
								d.samples_B[0] = exp2s(word());
							}
							else if(d.term > 8)
								for(int m = 0; m < (mono ? 2 : 4); m++)
									(m < 2 ? d.samples_A : d.samples_B)[m & 1] = exp2s(word());
							else
								for(int m = 0; m < d.term; m++)
								{
									d.samples_A[m] = exp2s(word());
									if(!mono)
										d.samples_B[m] = exp2s(word());
								}
						}
						break;
					case 5: // entropy medians
						for(int c = 0; c < (mono ? 1 : 2); c++)
							for(int m = 0; m < 3; m++)
								w.c[c].median[m] = (uint)exp2s(word() & 0xffff);
						break;
					case 6: // hybrid profile
						for(int c = 0; c < (mono ? 1 : 2) && (flags & HYBRID_BITRATE) != 0; c++)
							w.c[c].slow_level = (uint)exp2s(word() & 0xffff);
						for(int c = 0; c < (mono ? 1 : 2); c++)
							w.bitrate_acc[c] = (long)(word() & 0xffff) << 16;
						for(int c = 0; c < (mono ? 1 : 2) && q < p + size; c++)
							w.bitrate_delta[c] = exp2s(word());
						break;
					case 8:
						float_flags = b[p];
						float_shift = b[p + 1];
						float_max_exp = b[p + 2];
						break;
					case 9:
						sent_bits = b[p];
						zeros = b[p + 1];
						ones = b[p + 2];
						dups = b[p + 3];
						break;
					case 0xa:
						wv = new Bitstream(b, p, p + size);
						break;
					case 0xc: // extra bits of float and 32-bit data, after a CRC
						wvx = new Bitstream(b, p + 4, p + size);
						break;
					case 0xd:
						// With 6 or more bytes, 12 bits plus one. For example, b[p] = 5 and a zero
						// low nibble give 6.
						wpc.num_channels = size >= 6 ? (b[p] | (b[p + 2] & 0xf) << 8) + 1 : b[p];
						// Output is limited to at most two channels.
						wpc.reduced_channels = Math.Min(2, wpc.num_channels);
						break;
					case 0xe:
						// A power of two, so byte 3 gives 8.
						wpc.dsd_multiplier = 1 << b[p];
						dsd_mode = b[p + 1];
						dsd_pos = p + 2;
						dsd_end = p + size;
						break;
					case 0x25: // encoder configuration
						wpc.has_config = size >= 3;
						wpc.config_flags = (uint)(b[p] << 8 | b[p + 1] << 16 | b[p + 2] << 24);
						if(size > 3 && (wpc.config_flags & 0x2000000) != 0)
							wpc.xmode = b[p + 3];
						break;
					case 0x27:
						// 24 bits, or 31 when a fourth byte exists; its top bit is dropped.
						wpc.sample_rate = (uint)(b[p] | b[p + 1] << 8 | b[p + 2] << 16 | (size > 3 ? (b[p + 3] & 0x7f) << 24 : 0));
						break;
				}
				// Advances by len, not size, so the padding byte of odd sizes is skipped.
				p += len;
			}
		}

		private static int restore_weight(byte weight)
		{
			// Signed byte times 8, with positive values rounded up, so 127 gives 1024 and -128
			// gives -1024.
			int result = (sbyte)weight << 3;
			return result > 0 ? result + ((result + 64) >> 7) : result;
		}

		internal int[] unpack()
		{
			int total = mono ? n : n * 2;
			// Always sized for two channels so false stereo can expand in place.
			int[] buf = new int[n * 2];
			if(dsd_mode >= 0)
				unpack_dsd(buf, total);
			else
			{
				for(int i = 0; i < total; i++)
					buf[i] = get_word(mono ? 0 : i & 1);
				foreach(decorr_pass d in passes)
				{
					if(mono)
						decorr(d.term, d.delta, ref d.weight_A, d.samples_A, buf, 0, 1, total);
					else if(d.term > 0)
					{
						decorr(d.term, d.delta, ref d.weight_A, d.samples_A, buf, 0, 2, total);
						decorr(d.term, d.delta, ref d.weight_B, d.samples_B, buf, 1, 2, total);
					}
					else
						decorr_cross(d, buf, total);
				}
				if(!mono && (flags & JOINT_STEREO) != 0)
					for(int i = 0; i < total; i += 2)
						buf[i] += buf[i + 1] -= buf[i] >> 1;
				fixup(buf, total);
			}
			if((flags & FALSE_STEREO) != 0)
				for(int i = n; i-- > 0; )
					buf[2 * i] = buf[2 * i + 1] = buf[i];
			return buf;
		}

		// entropy decoder: one residual of channel chan
		private int get_word(int chan)
		{
			entropy_data c = w.c[chan];
			uint ones_count;
			// Run mode: while both first medians are below 2 and no bit is held, zeros are coded
			// as run lengths.
			if(w.c[0].median[0] < 2 && !w.holding_zero && !w.holding_one && w.c[1].median[0] < 2)
			{
				if(w.zeros_acc > 0)
				{
					if(--w.zeros_acc > 0)
					{
						c.slow_level -= (c.slow_level + 128) >> 8;
						return 0;
					}
				}
				else
				{
					w.zeros_acc = read_count();
					if(w.zeros_acc > 0)
					{
						c.slow_level -= (c.slow_level + 128) >> 8;
						// A non-empty run resets both channels' medians.
						Array.Clear(w.c[0].median);
						Array.Clear(w.c[1].median);
						return 0;
					}
				}
			}
			if(w.holding_zero)
			{
				ones_count = 0;
				w.holding_zero = false;
			}
			else
			{
				for(ones_count = 0; ones_count < 17 && wv.getbit() != 0; ones_count++)
					;
				// Sixteen ones escape to an extra count.
				if(ones_count == 16)
					ones_count += (uint)read_count();
				bool odd = (ones_count & 1) != 0;
				ones_count = w.holding_one ? (ones_count >> 1) + 1 : ones_count >> 1;
				w.holding_one = odd;
				w.holding_zero = !odd;
			}
			if((flags & WavPackUtils.HYBRID_FLAG) != 0 && chan == 0)
				update_error_limit();
			uint low, high;
			if(ones_count == 0)
			{
				low = 0;
				high = med(c, 0, false) - 1;
			}
			else
			{
				// The ones count picks a band. Example with steps 4, 3 and 2 and a count of 3: low
				// = 4+3+2 = 9, high = 10.
				low = med(c, 0, true);
				if(ones_count == 1)
					high = low + med(c, 1, false) - 1;
				else
				{
					low += med(c, 1, true);
					if(ones_count == 2)
						high = low + med(c, 2, false) - 1;
					else
					{
						uint m2 = med(c, 2, true);
						low += (ones_count - 2) * m2;
						high = low + m2 - 1;
					}
				}
			}
			low &= 0x7fffffff;
			high &= 0x7fffffff;
			if(low > high)
				high = low;
			uint mid = (high + low + 1) >> 1;
			// A zero error limit means an exact read; otherwise the range is bisected until it
			// fits within the limit.
			if(c.error_limit == 0)
				mid = read_code(high - low) + low;
			else
				while(high - low > c.error_limit)
				{
					if(wv.getbit() != 0)
						mid = (high + (low = mid) + 1) >> 1;
					else
						mid = ((high = mid - 1) + low + 1) >> 1;
				}
			bool negative = wv.getbit() != 0;
			if((flags & HYBRID_BITRATE) != 0)
				c.slow_level += (uint)log2(mid) - ((c.slow_level + 128) >> 8);
			// ~mid is -mid-1, so a negative sign on 0 gives -1.
			return negative ? (int)~mid : (int)mid;
		}

		// the median's step (GET_MED) before it moves up or down
		private static uint med(entropy_data c, int i, bool up)
		{
			// The divisor is 128, 64 or 32 for median 0, 1 or 2. For example, a zero median 0
			// returns step 1 and rises to 5.
			uint m = c.median[i], div = 128u >> i, step = (m >> 4) + 1;
			c.median[i] = up ? m + (m + div) / div * 5 : m - (m + div - 2) / div * 2;
			return step;
		}

		// a count of 1 bits, then for 2 or more that many minus one bits below a leading one
		private long read_count()
		{
			int cbits = 0;
			while(cbits < 33 && wv.getbit() != 0)
				cbits++;
			// For example, bits 1,1,1,0 then 1,0 give cbits 3, and 1 | 4 = 5. Zero or one leading
			// ones return 0 or 1.
			return cbits < 2 ? cbits : wv.getbits(cbits - 1) | (1L << (cbits - 1));
		}

		private uint read_code(uint maxcode)
		{
			// Truncated binary. For maxcode 5 there are 2 extras: codes 0–1 use 2 bits, and values
			// 2–5 use 3 bits.
			if(maxcode < 2)
				return maxcode != 0 ? wv.getbit() : 0;
			int bitcount = 32 - BitOperations.LeadingZeroCount(maxcode);
			uint extras = (uint)((1L << bitcount) - maxcode - 1), code = wv.getbits(bitcount - 1);
			return code >= extras ? (code << 1) - extras + wv.getbit() : code;
		}

		private void update_error_limit()
		{
			int[] bitrate = new int[2], slow_log = new int[2];
			for(int i = 0; i < (mono ? 1 : 2); i++)
			{
				bitrate[i] = (int)((w.bitrate_acc[i] += w.bitrate_delta[i]) >> 16);
				slow_log[i] = (int)((w.c[i].slow_level + 128) >> 8);
			}
			if((flags & HYBRID_BITRATE) == 0)
			{
				for(int i = 0; i < (mono ? 1 : 2); i++)
					w.c[i].error_limit = (uint)exp2s(bitrate[i]);
				return;
			}
			if(!mono && (flags & HYBRID_BALANCE) != 0)
			{
				int balance = (slow_log[1] - slow_log[0] + bitrate[1] + 1) >> 1;
				if(balance > bitrate[0])
				{
					bitrate[1] = bitrate[0] * 2;
					bitrate[0] = 0;
				}
				else if(-balance > bitrate[0])
				{
					bitrate[0] *= 2;
					bitrate[1] = 0;
				}
				else
				{
					bitrate[1] = bitrate[0] + balance;
					bitrate[0] -= balance;
				}
			}
			for(int i = 0; i < (mono ? 1 : 2); i++)
				w.c[i].error_limit = slow_log[i] - bitrate[i] > -0x100 ? (uint)exp2s(slow_log[i] - bitrate[i] + 0x100) : 0;
		}

		/// <summary>
		/// Weights are scaled by 1024. For example, weight 512 and sample 100 give
		/// (51200+512)&gt;&gt;10 = 50.
		/// </summary>
		private static int apply_weight(int weight, int sample) => (int)(((long)weight * sample + 512) >> 10);

		private static void update_weight(ref int weight, int delta, int source, int result)
		{
			if(source != 0 && result != 0)
				weight += (source ^ result) < 0 ? -delta : delta;
		}

		private static void update_weight_clip(ref int weight, int delta, int source, int result)
		{
			// Cross-channel weights stay within ±1024.
			if(source != 0 && result != 0)
				weight = Math.Clamp(weight + ((source ^ result) < 0 ? -delta : delta), -1024, 1024);
		}

		// one channel of a pass with a positive term: 1 to 8 back, 17 and 18 extrapolate the last two
		private static void decorr(int term, int delta, ref int weight, int[] s, int[] buf, int i, int step, int end)
		{
			for(int m = 0; i < end; i += step, m++)
			{
				int sam, k;
				if(term > 8)
				{
					// For example, s0 = 10 and s1 = 6 give 14 for term 17 and 12 for term 18.
					sam = term == 17 ? 2 * s[0] - s[1] : (3 * s[0] - s[1]) >> 1;
					s[1] = s[0];
					k = 0;
				}
				else
				{
					// An 8-slot ring: a value written at (m+term)&7 is read back term samples
					// later.
					sam = s[m & 7];
					k = (m + term) & 7;
				}
				int v = buf[i];
				buf[i] = s[k] = apply_weight(weight, sam) + v;
				update_weight(ref weight, delta, sam, v);
			}
		}

		// negative terms: -1 and -2 predict one channel from the other, -3 each from the other's last
		private static void decorr_cross(decorr_pass d, int[] buf, int end)
		{
			for(int i = 0; i < end; i += 2)
			{
				int a = buf[i], b = buf[i + 1];
				if(d.term == -1)
				{
					buf[i] = a + apply_weight(d.weight_A, d.samples_A[0]);
					update_weight_clip(ref d.weight_A, d.delta, d.samples_A[0], a);
					buf[i + 1] = d.samples_A[0] = b + apply_weight(d.weight_B, buf[i]);
					update_weight_clip(ref d.weight_B, d.delta, buf[i], b);
				}
				else if(d.term == -2)
				{
					buf[i + 1] = b + apply_weight(d.weight_B, d.samples_B[0]);
					update_weight_clip(ref d.weight_B, d.delta, d.samples_B[0], b);
					buf[i] = d.samples_B[0] = a + apply_weight(d.weight_A, buf[i + 1]);
					update_weight_clip(ref d.weight_A, d.delta, buf[i + 1], a);
				}
				else
				{
					buf[i] = a + apply_weight(d.weight_A, d.samples_A[0]);
					update_weight_clip(ref d.weight_A, d.delta, d.samples_A[0], a);
					buf[i + 1] = b + apply_weight(d.weight_B, d.samples_B[0]);
					update_weight_clip(ref d.weight_B, d.delta, d.samples_B[0], b);
					d.samples_B[0] = buf[i];
					d.samples_A[0] = buf[i + 1];
				}
			}
		}

		// shifts, the extended bits of 32-bit data, float rebuilding, and clipping of hybrid lossy values
		private void fixup(int[] buf, int count)
		{
			if((flags & WavPackUtils.FLOAT_DATA) != 0)
			{
				float_values(buf, count);
				return;
			}
			// The shift comes from flag bits 13–17.
			int shift = (int)(flags >> 13) & 0x1f, z = zeros, o = ones, d = dups;
			bool lossy = (flags & WavPackUtils.HYBRID_FLAG) != 0;
			if((flags & INT32_DATA) != 0)
			{
				if(wvx != null || (sent_bits == 0 && z + o + d > 0))
				{
					while(wvx == null && lossy && (flags & 3) == 3 && shift < 8 && z + o + d > 0)
					{
						if(z > 0)
							z--;
						else if(o > 0)
							o--;
						else
							d--;
						shift++;
					}
					for(int i = 0; i < count; i++)
					{
						int v = wvx == null ? buf[i] : (buf[i] << sent_bits) | (int)wvx.getbits(sent_bits);
						// z appends zero bits, o appends one bits, and d repeats the low bit. For
						// example, v = 5 with o = 2 gives 23.
						buf[i] = z > 0 ? v << z : o > 0 ? ((v + 1) << o) - 1 : d > 0 ? ((v + (v & 1)) << d) - (v & 1) : v;
					}
				}
				else
					shift += z + sent_bits + o + d;
			}
			shift &= 0x1f;
			// The low two flag bits give 8, 16, 24 or 32 bits.
			int bits = ((int)(flags & 3) + 1) * 8;
			// For 16 bits and shift 0, the range is -32768..32767.
			int min = (int)(-(1L << (bits - 1)) >> shift), max = (int)(((1L << (bits - 1)) - 1) >> shift);
			for(int i = 0; i < count; i++)
				buf[i] = lossy ? Math.Clamp(buf[i], min, max) << shift : buf[i] << shift;
		}

		private void float_values(int[] buf, int count)
		{
			for(int i = 0; i < count; i++)
			{
				int v = buf[i], exp = float_max_exp, shift = 0;
				uint f = 0;
				if(v == 0)
				{
					if(wvx != null && (float_flags & 8) != 0)
					{
						if(wvx.getbit() != 0)
						{
							f = wvx.getbits(23);
							if(exp >= 25)
								f |= wvx.getbits(8) << 23;
							f |= wvx.getbit() << 31;
						}
						else if((float_flags & 0x10) != 0)
							f = wvx.getbit() << 31;
					}
				}
				else
				{
					v <<= float_shift;
					if(v < 0)
					{
						v = -v;
						// The sign goes to bit 31, and v becomes the magnitude.
						f = 0x80000000;
					}
					if(wvx != null && v == 0x1000000)
					{
						f |= 255u << 23;
						if(wvx.getbit() != 0)
							f |= wvx.getbits(23);
					}
					else
					{
						if(wvx == null && v >= 0x1000000)
							while((v & 0xf000000) != 0)
							{
								v >>= 1;
								exp++;
							}
						else if(exp != 0)
						{
							// Shifts until bit 23 is set, stopping at exponent 0.
							while((v & 0x800000) == 0 && --exp != 0)
							{
								shift++;
								v <<= 1;
							}
							if(shift > 0)
							{
								if((float_flags & 1) != 0 || (wvx != null && (float_flags & 2) != 0 && wvx.getbit() != 0))
									v |= (1 << shift) - 1;
								else if(wvx != null && (float_flags & 4) != 0)
									v |= (int)wvx.getbits(shift);
							}
						}
						// Packs a 23-bit mantissa and an 8-bit exponent into IEEE single bits,
						// stored in the int buffer.
						f |= (uint)(v & 0x7fffff) | (uint)(exp & 0xff) << 23;
					}
				}
				buf[i] = (int)f;
			}
		}

		private uint rc_low, rc_high = uint.MaxValue, rc_value;

		private void rc_start()
		{
			for(int i = 0; i < 4; i++)
				rc_value = (rc_value << 8) | data[dsd_pos++];
		}

		private void rc_renormalize()
		{
			// Shifts in a byte while the top bytes of high and low agree, never past the block
			// end.
			while(((rc_high ^ rc_low) & 0xff000000) == 0 && dsd_pos < dsd_end)
			{
				rc_value = (rc_value << 8) | data[dsd_pos++];
				rc_high = (rc_high << 8) | 0xff;
				rc_low <<= 8;
			}
		}

		// DSD: raw bytes (mode 0), or range coded by byte with a history of the last byte (fast, 1) or by bit with filters (high, 3)
		private void unpack_dsd(int[] buf, int total)
		{
			byte[] b = data;
			if(dsd_mode == 0)
			{
				for(int i = 0; i < total; i++)
					buf[i] = b[dsd_pos + i];
				return;
			}
			if(dsd_mode == 1)
			{
				int bins = 1 << b[dsd_pos++], max_probability = b[dsd_pos++], k = 0;
				var probabilities = new byte[bins * 256];
				if(max_probability < 0xff)
				{
					// Codes above the maximum skip that many minus the maximum zero entries, and 0
					// ends the list. For example, maximum 200 and code 203 skip 3.
					for(int code; k < probabilities.Length && (code = b[dsd_pos++]) != 0; )
						if(code > max_probability)
							k += code - max_probability;
						else
							probabilities[k++] = (byte)code;
					// Skips the terminating zero.
					dsd_pos++;
				}
				else
				{
					Array.Copy(b, dsd_pos, probabilities, 0, probabilities.Length);
					dsd_pos += probabilities.Length;
				}
				var summed = new uint[bins * 256];
				var lookup = new List<byte>[bins];
				for(int h = 0; h < bins; h++)
				{
					lookup[h] = new List<byte>();
					for(int i = 0, sum = 0; i < 256; i++)
					{
						// Cumulative counts; lookup maps each scaled position to its byte.
						summed[h * 256 + i] = (uint)(sum += probabilities[h * 256 + i]);
						lookup[h].AddRange(Enumerable.Repeat((byte)i, probabilities[h * 256 + i]));
					}
				}
				rc_start();
				for(int i = 0, p0 = 0, p1 = 0; i < total; i++)
				{
					uint mult = (rc_high - rc_low) / summed[p0 * 256 + 255];
					// A zero multiplier restarts the coder over the full range.
					if(mult == 0)
					{
						if(dsd_end - dsd_pos >= 4)
							rc_start();
						rc_low = 0;
						rc_high = uint.MaxValue;
						mult = rc_high / summed[p0 * 256 + 255];
					}
					int code = buf[i] = lookup[p0][(int)((rc_value - rc_low) / mult)];
					if(code > 0)
						rc_low += summed[p0 * 256 + code - 1] * mult;
					rc_high = rc_low + probabilities[p0 * 256 + code] * mult - 1;
					if(mono)
						p0 = code & (bins - 1);
					else
					{
						p0 = p1;
						p1 = code & (bins - 1);
					}
					rc_renormalize();
				}
				return;
			}
			int rate_i = b[dsd_pos++], rate_s = b[dsd_pos++];
			int[] ptable = new int[256];
			int pv = 0x808000, rate = rate_i << 8;
			for(int c = (rate + 128) >> 8; c-- > 0; )
				pv += (0x10000 - pv) >> 8;
			for(int i = 0; i < 128; i++)
			{
				ptable[i] = pv;
				// The table is mirrored around its middle.
				ptable[255 - i] = 0x100ffff - pv;
				if(pv > 0x10000)
				{
					rate += (rate * rate_s + 128) >> 8;
					for(int c = (rate + 64) >> 7; c-- > 0; )
						pv += (0x10000 - pv) >> 8;
				}
			}
			int chans = mono ? 1 : 2;
			int[][] filters = { new int[8], new int[8] }; // filter6, filter1 to filter5, factor, byte
			for(int ch = 0; ch < chans; ch++)
			{
				for(int j = 1; j <= 5; j++)
					filters[ch][j] = b[dsd_pos++] << 12;
				filters[ch][6] = (short)(b[dsd_pos] | b[dsd_pos + 1] << 8);
				dsd_pos += 2;
			}
			rc_start();
			for(int i = 0; i < total; i += chans)
			{
				for(int bit = 0; bit < 8; bit++)
					for(int ch = 0; ch < chans; ch++)
					{
						int[] f = filters[ch];
						int v = f[1] - f[5] + ((f[0] * f[6]) >> 2), index = (v >> 8) & 0xff, filter0;
						uint split = rc_low + ((rc_high - rc_low) >> 8) * (uint)(ptable[index] >> 16);
						if(rc_value <= split)
						{
							rc_high = split;
							ptable[index] += (0x010000fe - ptable[index]) >> 8;
							filter0 = -1;
						}
						else
						{
							rc_low = split + 1;
							ptable[index] += (0x10000 - ptable[index]) >> 8;
							filter0 = 0;
						}
						if(((rc_high ^ rc_low) & 0xff000000) == 0)
							rc_renormalize();
						v += f[0] << 3;
						// Collects decoded bits, most significant first; filter0 of -1 gives a 1
						// bit.
						f[7] = (f[7] << 1) | (filter0 & 1);
						if((v ^ (v - (f[0] << 4))) < 0)
							f[6] += ((v ^ filter0) >> 31) | 1;
						f[1] += ((filter0 & 0x100000) - f[1]) >> 6;
						f[2] += ((filter0 & 0x100000) - f[2]) >> 4;
						f[3] += (f[2] - f[3]) >> 4;
						f[4] += (f[3] - f[4]) >> 4;
						v = (f[4] - f[5]) >> 4;
						f[5] += v;
						f[0] += (v - f[0]) >> 3;
					}
				for(int ch = 0; ch < chans; ch++)
				{
					// The low 8 collected bits form one DSD byte per channel.
					buf[i + ch] = filters[ch][7] & 0xff;
					// The factor decays by about 1/1024 per byte.
					filters[ch][6] -= (filters[ch][6] + 512) >> 10;
				}
			}
		}
	}
}
