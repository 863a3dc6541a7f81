/*
 * Holds per-instance coding state, including accumulators, flags and two entropy_data entries
 * reachable through c.
 */
namespace WavPack
{
	internal class words_data
	{
		internal long zeros_acc;
		internal bool holding_one;
		internal bool holding_zero;
		internal long[] bitrate_delta = new long[2];
		internal long[] bitrate_acc = new long[2];
		internal entropy_data[] c;
		internal entropy_data temp_ed1 = new entropy_data();
		internal entropy_data temp_ed2 = new entropy_data();
		public words_data()
		{
			InitBlock();
		}
		private void  InitBlock()
		{
			// c holds temp_ed1 and temp_ed2 themselves, so changes made through either path are
			// shared.
			c = new entropy_data[] { temp_ed1, temp_ed2 };
		}
	}
}
