namespace PureAudioPlayer.Ape
{
	/// <summary>
	/// Scaled first order filter for APE based on int.
	/// </summary>
	internal sealed class ApeScaledFirstOrderFilterInt : IApeScaledFirstOrderFilter<int>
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
		private int _lastValue;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="multiply">Multiply.</param>
		/// <param name="shift">Shift.</param>
		public ApeScaledFirstOrderFilterInt(int multiply, int shift)
		{
			_multiply = multiply;
			_shift = shift;
		}

		/// <summary>
		/// Compress.
		/// </summary>
		/// <param name="input">Input.</param>
		/// <returns>Output.</returns>
		public int Compress(int input)
		{
			// This subtracts multiply/2^shift of the previous input: with multiply 31, shift 5 and
			// a last value of 64, it subtracts 62.
			var output = input - ((_lastValue * _multiply) >> _shift);
			_lastValue = input;
			return output;
		}

		/// <summary>
		/// Decompress.
		/// </summary>
		/// <param name="input">Input.</param>
		/// <returns>Output.</returns>
		public int Decompress(int input)
		{
			// This is the inverse of Compress. It holds only while both sides start from a flushed
			// state and see the same sequence.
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
