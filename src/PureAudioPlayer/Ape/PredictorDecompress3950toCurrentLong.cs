/*
 * Last prediction stage for one channel of 32-bit APE data. A residual goes through up to three NN
 * filters, highest index first. A fixed predictor then adds a weighted sum of four taps from this
 * channel's past outputs and five from the other channel's first-order-filtered input. Its weights
 * adapt by sign after each nonzero residual. The result is finished by the stage-1 filter for A.
 * The roll buffers and counters come from the base; Flush restores the starting A weights.
 */
namespace PureAudioPlayer.Ape
{
	/// <summary>
	/// Class for decode data of APE (32 bits).
	/// </summary>
	internal sealed unsafe class PredictorDecompress3950toCurrentLong : PredictorDecompress3950toCurrentBase<long>
	{
		/// <summary>
		/// Constructor (create decoder.).
		/// </summary>
		/// <param name="compressionLevel">Compression level.</param>
		/// <param name="version">Version.</param>
		/// <param name="bits">Bits.</param>
		public PredictorDecompress3950toCurrentLong(
			ApeDecoder.CompressionLevel compressionLevel,
			ushort version, ushort bits)
			: base(compressionLevel, version, bits)
		{
		}

		/// <summary>
		/// Flush.
		/// </summary>
		public override void Flush()
		{
			base.Flush();

			// The base resets first, then the A weights get fixed start values.
			_aryMA0 = 360;
			_aryMA1 = 317;
			_aryMA2 = -109;
			_aryMA3 = 98;
		}

		/// <summary>
		/// Sign for the adaptation: 1 for negative, -1 for positive, 0 for 0.
		/// </summary>
		/// <param name="value">Value.</param>
		/// <returns>Adapt value.</returns>
		private static long Adapt(long value)
		{
			// Reads bit 31 via the sign extension: a negative value gives 2 - 1 = 1, a positive
			// value below 2^31 gives -1, and 0 gives 0.
			return value == 0 ? 0 : ((value >> 30) & 2) - 1;
		}

		/// <summary>
		/// Decompress data.
		/// </summary>
		/// <param name="a">Input A.</param>
		/// <param name="b">Input B.</param>
		/// <returns>Output.</returns>
		public override int Decompress(long a, long b)
		{
			// When the window is full, each buffer keeps only its history and restarts.
			if (_currentIndex == WindowCount)
			{
				_rbPredictionA.Roll();
				_rbPredictionB.Roll();
				_rbAdaptA.Roll();
				_rbAdaptB.Roll();

				_currentIndex = 0;
			}

			var currentA = a;

			if (_spNNFilter2 != null)
			{
				currentA = _spNNFilter2.Decompress(currentA);
			}

			if (_spNNFilter1 != null)
			{
				currentA = _spNNFilter1.Decompress(currentA);
			}

			if (_spNNFilter != null)
			{
				currentA = _spNNFilter.Decompress(currentA);
			}

			var predictionA = _rbPredictionA.Current;
			var predictionB = _rbPredictionB.Current;
			var adaptA = _rbAdaptA.Current;
			var adaptB = _rbAdaptB.Current;

			predictionA[0] = _lastValueA;
			// Before the overwrite, slot -1 holds the previous output, so it becomes the
			// difference of the last two outputs.
			predictionA[-1] = predictionA[0] - predictionA[-1];

			// The other channel's input goes through a first-order scaled difference before use.
			predictionB[0] = _stage1FilterB.Compress((int)b);
			predictionB[-1] = predictionB[0] - predictionB[-1];

			var temp1 = (predictionA[0] * _aryMA0) + (predictionA[-1] * _aryMA1) + (predictionA[-2] * _aryMA2) + (predictionA[-3] * _aryMA3);
			var temp2 = (predictionB[0] * _aryMB0) + (predictionB[-1] * _aryMB1) + (predictionB[-2] * _aryMB2) + (predictionB[-3] * _aryMB3) +
				(predictionB[-4] * _aryMB4);

			// The taps are summed in 1/1024 units, with the B side at half weight.
			var output = currentA + ((temp1 + (temp2 >> 1)) >> 10);

			adaptA[0] = Adapt(predictionA[0]);
			adaptA[-1] = Adapt(predictionA[-1]);
			adaptB[0] = Adapt(predictionB[0]);
			adaptB[-1] = Adapt(predictionB[-1]);

			// A zero residual leaves the weights as they are.
			if (currentA != 0)
			{
				var sign = currentA > 0 ? 1 : -1;

				_aryMA0 -= adaptA[0] * sign;
				_aryMA1 -= adaptA[-1] * sign;
				_aryMA2 -= adaptA[-2] * sign;
				_aryMA3 -= adaptA[-3] * sign;

				_aryMB0 -= adaptB[0] * sign;
				_aryMB1 -= adaptB[-1] * sign;
				_aryMB2 -= adaptB[-2] * sign;
				_aryMB3 -= adaptB[-3] * sign;
				_aryMB4 -= adaptB[-4] * sign;
			}

			// Advancing makes this call's [0] slots the next call's [-1].
			++_rbPredictionA.Current;
			++_rbPredictionB.Current;
			++_rbAdaptA.Current;
			++_rbAdaptB.Current;

			_lastValueA = output;
			_currentIndex++;

			return (int)_stage1FilterA.Decompress(output);
		}
	}
}
