/*
 * Plain field holders for the WavPack decoder. WavpackHeader keeps one parsed 32-byte block
 * header, and WavpackContext keeps the open stream's state shared by the WavPackUtils calls: the
 * decoded frame, the read position within it and the next block's offset.
 */
using System.IO;

namespace WavPack
{
	internal class WavpackHeader
	{
		internal uint ckSize, block_samples, flags, crc;
		internal int version;
		internal long block_index, total_samples;
	}

	internal class entropy_data
	{
		internal uint[] median = new uint[3];
		internal uint slow_level, error_limit;
	}

	internal class decorr_pass
	{
		internal int term, delta, weight_A, weight_B;
		internal int[] samples_A = new int[8], samples_B = new int[8];
	}

	internal class WavpackContext
	{
		internal BinaryReader reader;
		internal string error_message;
		internal WavpackHeader header;
		internal long first_block, next_block, total_samples;
		internal int num_channels, reduced_channels, dsd_multiplier = 1, xmode;
		internal uint sample_rate, config_flags;
		internal bool has_config;
		internal int[] samples = new int[0];
		internal int sample_count, sample_pos;
	}
}
