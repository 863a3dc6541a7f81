/*
 * Rebuilds one sample per call: a prediction is scaled and rounded, added to the input, and fed
 * back into 16-bit history. Each call adapts on the input, writes a signed step to Δm from the
 * output, stores the output clamped to short and advances both roll buffers, so calls must follow
 * sample order.
 */
namespace PureAudioPlayer.Ape
{
	using System;

	/// <summary>
	/// Neural net filter for APE based on int/short.
	/// </summary>
	internal sealed unsafe class ApeNNFilterIntShort : ApeNNFilterBase<short>, IApeNNFilter<int>
	{
		/// <summary>
		/// Running average.
		/// </summary>
		private int _runningAverage;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="order">Order.</param>
		/// <param name="shift">Shift.</param>
		/// <param name="version">APE-version.</param>
		public ApeNNFilterIntShort(ushort order, int shift, ushort version)
			: base(order, shift, version)
		{
			_runningAverage = 0;
		}

		#region Functions

		/// <summary>
		/// Decompress.
		/// </summary>
		/// <param name="input">Input.</param>
		/// <returns>Output.</returns>
		public int Decompress(int input)
		{
			var prediction = CalculateDotProductInt();

			int output;
			if (_interimMode)
			{
				// Widening to long keeps prediction plus _oneShift from wrapping before the shift.
				output = (int)(input + (((long)prediction + _oneShift) >> _shift));
			}
			else
			{
				// Adding half a unit and then shifting rounds to nearest: shift 11 gives _oneShift
				// 1024, and a prediction of 3072 yields (3072 + 1024) >> 11 = 2.
				output = input + ((prediction + _oneShift) >> _shift);
			}

			// AdaptInt runs before this sample's Δm and input slots are written, so moving these
			// calls would change what those slots hold when it runs.
			AdaptInt(input);
			UpdateDeltaNewInt(output);

			*_rbInput.Current = GetSaturatedShortFromInt(output);
			_rbInput.IncrementSafe();
			_rbDeltaM.IncrementSafe();

			return output;
		}

		/// <summary>
		/// Update Δm.
		/// </summary>
		/// <param name="value">Value.</param>
		private void UpdateDeltaNewInt(int value)
		{
			var absoluteValue = Math.Abs(value);
			var runningAverage = _runningAverage;
			var current = _rbDeltaM.Current;

			// The masked bit is the sign bit of value, so negative outputs store +32, +16 or +8
			// and positive ones -32, -16 or -8, by how far |value| exceeds the running average.
			if (absoluteValue > (runningAverage * 3))
			{
				*current = (short)(((value >> 25) & 0x40) - 32);
			}
			else
			{
				if (absoluteValue > (runningAverage * 4 / 3))
				{
					*current = (short)(((value >> 26) & 0x20) - 16);
				}
				else
				{
					if (absoluteValue > 0)
					{
						*current = (short)(((value >> 27) & 0x10) - 8);
					}
					else
					{
						*current = 0;
					}
				}
			}

			*(current - 1) = (short)(*(current - 1) >> 1);
			*(current - 2) = (short)(*(current - 2) >> 1);
			*(current - 8) = (short)(*(current - 8) >> 1);

			_runningAverage = runningAverage + ((absoluteValue - runningAverage) / 16);
		}

		/// <summary>
		/// Flush.
		/// </summary>
		public override void Flush()
		{
			base.Flush();

			_runningAverage = 0;
		}
		#endregion
	}
}
