/*
 * Decodes WavPack audio from a BinaryReader into interleaved 32-bit integer samples, and reports
 * the stream's format from the first block header's flags. WavpackOpenFileInput finds the first
 * block. read_frame then walks the blocks of one frame, up to the one flagged FINAL_BLOCK, unpacks
 * block bodies through WavpackStream and keeps the first reduced_channels channels in the context.
 * WavpackUnpackSamples hands out that buffer and decodes the next frame when it runs dry, and
 * SetSample walks the headers again from the first block to restart at a given sample. These calls
 * share the context's next_block, samples, sample_count and sample_pos, and WavpackFormatSamples
 * then packs the integers into bytes.
 */
using System;
using System.IO;

namespace WavPack
{
	internal static class WavPackUtils
	{
		/// <summary>
		/// Bits of a block header's flags word as tested in this class: bits 0-1 hold the bytes per
		/// sample minus one, bits 13-17 the amount subtracted from the bit depth, and bits 23-26
		/// the index into sample_rates.
		/// </summary>
		internal const uint MONO_FLAG = 4, HYBRID_FLAG = 8, FLOAT_DATA = 0x80, INITIAL_BLOCK = 0x800, FINAL_BLOCK = 0x1000, DSD_FLAG = 0x80000000;
		/// <summary>
		/// Indexes 0 to 14; index 15 is turned into a rate of 0 by WavpackOpenFileInput.
		/// </summary>
		private static readonly uint[] sample_rates = { 6000, 8000, 9600, 11025, 12000, 16000, 22050, 24000, 32000, 44100, 48000, 64000, 88200, 96000, 192000 };

		// flags: the reader asks for at most two channels (8); that is all this decoder gives
		internal static WavpackContext WavpackOpenFileInput(BinaryReader reader, uint flags)
		{
			var wpc = new WavpackContext { reader = reader };
			long start = reader.BaseStream.Position;
			// Searches at most 1 MiB (1 << 20 bytes), or whatever is left of the stream, for the
			// block id; found is relative to start. ReadBytes moves the stream, but read_header
			// sets the position itself.
			int found = reader.ReadBytes((int)Math.Min(1 << 20, reader.BaseStream.Length - start)).AsSpan().IndexOf("wvpk"u8);
			if(found < 0 || (wpc.header = read_header(wpc, start + found)) == null)
			{
				wpc.error_message = "not a WavPack file";
				return wpc;
			}
			wpc.first_block = wpc.next_block = start + found;
			wpc.total_samples = wpc.header.total_samples;
			// Only the first block's mono flag counts, so the context reports 1 or 2 channels and
			// never more.
			wpc.num_channels = wpc.reduced_channels = (wpc.header.flags & MONO_FLAG) != 0 ? 1 : 2;
			uint rate = (wpc.header.flags >> 23) & 0xf;
			// For example, index 9 gives 44100; index 15 gives 0.
			wpc.sample_rate = rate < 15 ? sample_rates[rate] : 0;
			// The first frame is decoded at open, so samples are ready for the first read and a
			// file with headers but no sample-carrying block fails here.
			if(!read_frame(wpc))
				wpc.error_message = "no audio in WavPack file";
			return wpc;
		}

		private static WavpackHeader read_header(WavpackContext wpc, long pos)
		{
			BinaryReader r = wpc.reader;
			// A header is 32 bytes; a shorter tail of the stream counts as no header.
			if(pos + 32 > r.BaseStream.Length)
				return null;
			r.BaseStream.Position = pos;
			// These are the same four bytes that WavpackOpenFileInput searches for, read as a
			// little-endian uint.
			if(r.ReadUInt32() != 0x6b707677)
				return null;
			var h = new WavpackHeader { ckSize = r.ReadUInt32(), version = r.ReadUInt16() };
			long index_u8 = r.ReadByte(), total_u8 = r.ReadByte();
			uint total = r.ReadUInt32();
			// Sample counts are 40 bits: the low 32 come from total and the high 8 from total_u8.
			// For example, total_u8 = 1 and total = 5 give 5 + 4294967296 - 1 = 4294967300. A low
			// word of uint.MaxValue means unknown and gives -1.
			h.total_samples = total == uint.MaxValue ? -1 : total + (total_u8 << 32) - total_u8;
			// The block index is also 40 bits, but with no subtraction.
			h.block_index = r.ReadUInt32() + (index_u8 << 32);
			h.block_samples = r.ReadUInt32();
			h.flags = r.ReadUInt32();
			h.crc = r.ReadUInt32();
			return h;
		}

		// decodes the blocks of the frame at next_block, the first reduced_channels channels of it
		private static bool read_frame(WavpackContext wpc)
		{
			// Kept so the stream can be put back at the frame's start after the walk.
			long frame = wpc.next_block;
			int[] output = null;
			int got = 0, count = 0;
			for(WavpackHeader h; (h = read_header(wpc, wpc.next_block)) != null; )
			{
				// ckSize counts the bytes after the 8-byte id and size, so ckSize + 8 is the whole
				// block. The body read below is ckSize - 24 bytes, because the 32-byte header has
				// been consumed.
				wpc.next_block += h.ckSize + 8;
				if(h.block_samples == 0)
					continue;
				// Once reduced_channels channels have been gathered, the frame's remaining blocks
				// are only stepped over and not unpacked.
				if(got < wpc.reduced_channels)
				{
					var wps = new WavpackStream(wpc, h, wpc.reader.ReadBytes((int)h.ckSize - 24));
					int[] block = wps.unpack();
					int ch = wps.channels, rc = wpc.reduced_channels;
					if(output == null)
					{
						// The first decoded block sets the frame length. Later blocks are copied
						// for that many samples.
						count = (int)h.block_samples;
						output = new int[count * rc];
					}
					// Fills the output columns in block order. With rc = 2, a stereo block fills
					// both columns. Two mono blocks fill column 0 and then column 1.
					for(int c = 0; c < ch && got < rc; c++, got++)
						for(int i = 0; i < count; i++)
							output[i * rc + got] = block[i * ch + c];
				}
				if((h.flags & FINAL_BLOCK) != 0)
					break;
			}
			// the stream stays at the frame being played, so that the reader sees no end before it is played
			wpc.reader.BaseStream.Position = frame;
			// When no block was decoded, the previous samples, sample_count and sample_pos stay as
			// they were.
			if(output == null)
				return false;
			wpc.samples = output;
			wpc.sample_count = count;
			wpc.sample_pos = 0;
			return true;
		}

		internal static string WavpackGetErrorMessage(WavpackContext wpc) => wpc.error_message;

		internal static int WavpackGetMode(WavpackContext wpc)
		{
			uint flags = wpc.header.flags;
			// Gives 2 or 4 for lossless or hybrid, OR'd with 8 for float and 0x10000 for DSD. For
			// example, hybrid float gives 12.
			return ((flags & HYBRID_FLAG) != 0 ? 4 : 2) | ((flags & FLOAT_DATA) != 0 ? 8 : 0) | ((flags & DSD_FLAG) != 0 ? 0x10000 : 0);
		}

		private static bool is_dsd(WavpackContext wpc) => (wpc.header.flags & DSD_FLAG) != 0;

		/// <summary>
		/// For example, flag bits 01 give 2 bytes.
		/// </summary>
		internal static int WavpackGetBytesPerSample(WavpackContext wpc) => is_dsd(wpc) ? 1 : (int)(wpc.header.flags & 3) + 1;

		internal static int WavpackGetBitsPerSample(WavpackContext wpc) =>
			is_dsd(wpc) ? 1 : WavpackGetBytesPerSample(wpc) * 8 - (int)((wpc.header.flags >> 13) & 0x1f);

		// for DSD the bit rate (the header holds the byte rate divided by the multiplier)
		internal static uint WavpackGetSampleRate(WavpackContext wpc) => is_dsd(wpc) ? wpc.sample_rate * (uint)wpc.dsd_multiplier * 8 : wpc.sample_rate;

		internal static int WavpackGetNumChannels(WavpackContext wpc) => wpc.num_channels;

		internal static int WavpackGetReducedChannels(WavpackContext wpc) => wpc.reduced_channels;

		internal static bool WavpackGetIsFloat(WavpackContext wpc) => (wpc.header.flags & FLOAT_DATA) != 0;

		// samples a channel (bytes for DSD), or bits for DSD when native
		internal static long WavpackGetNumSamples(WavpackContext wpc, bool native) => native && is_dsd(wpc) ? wpc.total_samples * 8 : wpc.total_samples;

		internal static WavpackHeader WavpackGetHeader(WavpackContext wpc) => wpc.header;

		internal static bool WavpackLossy(WavpackContext wpc) => (wpc.header.flags & HYBRID_FLAG) != 0;

		internal static string WavpackGetCompressionLevel(WavpackContext wpc)
		{
			// has_config is false unless something sets it, and then no level is reported.
			if(!wpc.has_config)
				return null;
			uint flags = wpc.config_flags;
			// The first set bit wins in this order: 0x200, then 0x1000, then 0x800. With xmode 2
			// the result reads like "high, extra-2".
			string level = (flags & 0x200) != 0 ? "fast" : (flags & 0x1000) != 0 ? "very high" : (flags & 0x800) != 0 ? "high" : "normal";
			return wpc.xmode > 0 ? level + ", extra-" + wpc.xmode : level;
		}

		internal static void SetSample(WavpackContext wpc, long sample)
		{
			// Only blocks flagged INITIAL_BLOCK that carry samples can start playback. For a block
			// at index 4410 with 4410 samples, sample 5000 decodes that frame and sets sample_pos
			// to 590.
			long pos = wpc.first_block;
			for(WavpackHeader h; (h = read_header(wpc, pos)) != null; pos += h.ckSize + 8)
			{
				if((h.flags & INITIAL_BLOCK) != 0 && h.block_samples > 0 && sample < h.block_index + h.block_samples)
				{
					wpc.next_block = pos;
					read_frame(wpc);
					wpc.sample_pos = (int)(sample - h.block_index);
					return;
				}
			}
			// Past the last block, next_block is left at the stream's end and the buffer is
			// emptied, so the next WavpackUnpackSamples finds no frame and returns 0.
			wpc.next_block = pos;
			wpc.sample_count = wpc.sample_pos = 0;
		}

		internal static long WavpackUnpackSamples(WavpackContext wpc, int[] buffer, long count)
		{
			long done = 0;
			int ch = wpc.reduced_channels;
			// When the current frame is used up, read_frame decodes the one at next_block. The
			// loop ends at count or when no frame is left.
			while(done < count && (wpc.sample_pos < wpc.sample_count || read_frame(wpc)))
			{
				// n counts samples per channel, and n * ch integers are copied, so buffer must
				// hold count * ch integers.
				int n = (int)Math.Min(count - done, wpc.sample_count - wpc.sample_pos);
				Array.Copy(wpc.samples, wpc.sample_pos * ch, buffer, done * ch, n * ch);
				wpc.sample_pos += n;
				done += n;
			}
			return done;
		}

		// little-endian PCM (8-bit unsigned), or DSD bytes as they are (MSB first)
		internal static bool WavpackFormatSamples(int[] samples, long count, int bytesPerSample, byte[] output, int offset, bool dsd)
		{
			// count is the number of integers across all channels. For example, a 16-bit -2 gives
			// the bytes 0xFE 0xFF, and an 8-bit -128 gives 0.
			for(long i = 0; i < count; i++)
			{
				int v = samples[i];
				if(dsd || bytesPerSample == 1)
					output[offset++] = (byte)(dsd ? v : v + 128);
				else
					for(int b = 0; b < bytesPerSample; b++)
						output[offset++] = (byte)(v >> (8 * b));
			}
			// The result is true in every case.
			return true;
		}
	}
}
