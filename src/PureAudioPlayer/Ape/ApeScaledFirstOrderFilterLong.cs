namespace PureAudioPlayer.Ape
{
	/// <summary>
	/// Scaled first order filter for APE based on long.
	/// </summary>
	internal sealed class ApeScaledFirstOrderFilterLong : IApeScaledFirstOrderFilter<long>
	{
		/// <summary>
		/// Multiply.
		/// </summary>
		private readonly int _multiply;

		/// <summary>
		/// Shift.
		/// </summary>
		private readonly int _shift;

		/// <summary>
		/// Last value.
		/// </summary>
		private long _lastValue;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="multiply">Multiply.</param>
		/// <param name="shift">Shift.</param>
		public ApeScaledFirstOrderFilterLong(int multiply, int shift)
		{
			_multiply = multiply;
			_shift = shift;
		}

		/// <summary>
		/// Compress.
		/// </summary>
		/// <param name="input">Input.</param>
		/// <returns>Output.</returns>
		public long Compress(long input)
		{
			// This subtracts multiply/2^shift of the previous input, with the product taken in
			// long.
			var output = input - ((_lastValue * _multiply) >> _shift);
			_lastValue = input;
			return output;
		}

		/// <summary>
		/// Decompress.
		/// </summary>
		/// <param name="input">Input.</param>
		/// <returns>Output.</returns>
		public long Decompress(long input)
		{
			// This is the inverse of Compress, given the same flushed start and sequence.
			_lastValue = input + ((_lastValue * _multiply) >> _shift);
			return _lastValue;
		}

		/// <summary>
		/// Flush.
		/// </summary>
		public void Flush()
		{
			_lastValue = 0;
		}
	}
}
