/*
 * Same reconstruction as the int/short filter, but with long samples and int history and no
 * separate interim path, because the prediction, rounding and running average are already 64-bit;
 * stored inputs are still clamped to short range.
 */
namespace PureAudioPlayer.Ape
{
	using System;

	/// <summary>
	/// Neural net filter for APE based on long/int.
	/// </summary>
	internal sealed unsafe class ApeNNFilterLongInt : ApeNNFilterBase<int>, IApeNNFilter<long>
	{
		/// <summary>
		/// Running average.
		/// </summary>
		private long _runningAverage;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="order">Order.</param>
		/// <param name="shift">Shift.</param>
		/// <param name="version">APE-version.</param>
		public ApeNNFilterLongInt(ushort order, int shift, ushort version)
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
		public long Decompress(long input)
		{
			var prediction = CalculateDotProductLong();
			var output = input + ((prediction + _oneShift) >> _shift);

			AdaptLong(input);
			UpdateDeltaNewLong(output);

			*_rbInput.Current = GetSaturatedShortFromLong(output);
			_rbInput.IncrementSafe();
			_rbDeltaM.IncrementSafe();

			return output;
		}

		/// <summary>
		/// Update Δm.
		/// </summary>
		/// <param name="value">Value.</param>
		private void UpdateDeltaNewLong(long value)
		{
			var absoluteValue = Math.Abs(value);
			var runningAverage = _runningAverage;
			var current = _rbDeltaM.Current;

			// The masked bit is bit 31 of value, so negative outputs get positive steps only while
			// the output lies within int range.
			if (absoluteValue > (runningAverage * 3))
			{
				*current = (int)(((value >> 25) & 0x40) - 32);
			}
			else
			{
				if (absoluteValue > (runningAverage * 4 / 3))
				{
					*current = (int)(((value >> 26) & 0x20) - 16);
				}
				else
				{
					if (absoluteValue > 0)
					{
						*current = (int)(((value >> 27) & 0x10) - 8);
					}
					else
					{
						*current = 0;
					}
				}
			}

			*(current - 1) = *(current - 1) >> 1;
			*(current - 2) = *(current - 2) >> 1;
			*(current - 8) = *(current - 8) >> 1;

			// Integer division moves the average a sixteenth of the way toward |value|: an average
			// of 100 and |value| 260 give 110, so the next thresholds are 330 and 146.
			_runningAverage = runningAverage + ((absoluteValue - runningAverage) / 16);
		}

		/// <summary>
		/// Flush.
		/// </summary>
		public override void Flush()
		{
			// The average restarts at zero, so the first nonzero output after a flush always falls
			// in the ±32 band.
			base.Flush();

			_runningAverage = 0;
		}
		#endregion
	}
}
