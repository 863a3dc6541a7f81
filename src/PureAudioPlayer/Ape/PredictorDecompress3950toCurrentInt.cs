/*
 * Rebuilds one channel sample per call from residual a and a second input b. The residual a runs
 * through the neural filters. Then a four-weight prediction over past outputs and a five-weight
 * one over the filtered b are added, and the sum passes through the final first-order filter.
 * Weights and four roll buffers carry state between calls, so Flush runs first and calls follow
 * sample order.
 */
namespace PureAudioPlayer.Ape
{
	/// <summary>
	/// Class for decode data of APE.
	/// </summary>
	internal sealed unsafe class PredictorDecompress3950toCurrentInt : PredictorDecompress3950toCurrentBase<int>
	{
		/// <summary>
		/// Constructor (create decoder.).
		/// </summary>
		/// <param name="compressionLevel">Compression level.</param>
		/// <param name="version">Version.</param>
		/// <param name="bits">Bits.</param>
		public PredictorDecompress3950toCurrentInt(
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

			// These are the starting weights for A, reapplied on every flush; the base has already
			// zeroed the mB weights.
			_aryMA0 = 360;
			_aryMA1 = 317;
			_aryMA2 = -109;
			_aryMA3 = 98;
		}

		/// <summary>
		/// Decompress data.
		/// </summary>
		/// <param name="a">Input A.</param>
		/// <param name="b">Input B.</param>
		/// <returns>Output.</returns>
		public override int Decompress(long a, long b)
		{
			#region First Stage. Decode.
			// Clear if need.
			if (_currentIndex == WindowCount)
			{
				// All four buffers roll together every WindowCount calls, since their Current
				// pointers advance in lockstep.
				_rbPredictionA.Roll();
				_rbPredictionB.Roll();
				_rbAdaptA.Roll();
				_rbAdaptB.Roll();

				_currentIndex = 0;
			}

			var currentA = (int)a;

			// Decode A.
			if (_spNNFilter2 != null)
			{
				// The filters run from the last created to the first. At Insane this means orders
				// 16, 256 and then 1280; at Fast none run and a passes through unchanged.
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

			// Store A.
			*_rbPredictionA.Current = _lastValueA;
			*(_rbPredictionA.Current - 1) = *_rbPredictionA.Current - *(_rbPredictionA.Current - 1);

			// Naming.
			var predictionA2 = *(_rbPredictionA.Current - 1);

			// Decode B.
			*_rbPredictionB.Current = _stage1FilterB.Compress((int)b);
			*(_rbPredictionB.Current - 1) = *_rbPredictionB.Current - *(_rbPredictionB.Current - 1);

			// Naming.
			var predictionB1 = *_rbPredictionB.Current;
			var predictionB2 = *(_rbPredictionB.Current - 1);

			int output;
			// Up to 16 bits the weighted sums stay in int; wider samples sum in long. For example,
			// temp1 102400 and temp2 20480 give (102400 + 10240) >> 10 = 110, which is added to
			// currentA.
			if (_bits <= 16)
			{
				// Process A.
				var temp1 = (_lastValueA * _aryMA0) + (predictionA2 * _aryMA1) + (*(_rbPredictionA.Current - 2) * _aryMA2) + (*(_rbPredictionA.Current - 3) * _aryMA3);

				// Process B.
				var temp2 = (predictionB1 * _aryMB0) + (predictionB2 * _aryMB1) + (*(_rbPredictionB.Current - 2) * _aryMB2) + (*(_rbPredictionB.Current - 3) * _aryMB3) +
					(*(_rbPredictionB.Current - 4) * _aryMB4);

				// Build.
				output = currentA + ((temp1 + (temp2 >> 1)) >> 10);
			}
			else
			{
				// Process A.
				var temp1 = ((long)_lastValueA * _aryMA0) + ((long)predictionA2 * _aryMA1) + ((long)(*(_rbPredictionA.Current - 2)) * _aryMA2) + ((long)(*(_rbPredictionA.Current - 3)) * _aryMA3);

				// Process B.
				var temp2 = ((long)predictionB1 * _aryMB0) + ((long)predictionB2 * _aryMB1) + ((long)(*(_rbPredictionB.Current - 2)) * _aryMB2) + ((long)(*(_rbPredictionB.Current - 3)) * _aryMB3) +
					((long)(*(_rbPredictionB.Current - 4)) * _aryMB4);

				// Build.
				if (_interimMode)
				{
					output = currentA + (int)((temp1 + (temp2 >> 1)) >> 10);
				}
				else
				{
					// Outside interim mode each sum is cut to int before the shift, so values
					// beyond int range wrap.
					output = currentA + (((int)temp1 + ((int)temp2 >> 1)) >> 10);
				}
			}

			// Second Stage. Coefficients adapt.
			*_rbAdaptA.Current = _lastValueA == 0 ? 0 : (((_lastValueA >> 30) & 2) - 1);
			*(_rbAdaptA.Current - 1) = predictionA2 == 0 ? 0 : (((predictionA2 >> 30) & 2) - 1);

			*_rbAdaptB.Current = predictionB1 == 0 ? 0 : (((predictionB1 >> 30) & 2) - 1);
			*(_rbAdaptB.Current - 1) = predictionB2 == 0 ? 0 : (((predictionB2 >> 30) & 2) - 1);

			// The signs come from ((x >> 30) & 2) - 1, which gives +1 for negative x, -1 for
			// positive x and 0 for zero. A positive currentA moves each weight toward its history
			// value's sign, a negative one moves it away, and zero leaves the weights unchanged.
			if (currentA > 0)
			{
				// Update if need.
				_aryMA0 = _aryMA0 - *_rbAdaptA.Current;
				_aryMA1 = _aryMA1 - *(_rbAdaptA.Current - 1);
				// Slots -2 and below were written by earlier calls, before the pointers advanced.
				_aryMA2 = _aryMA2 - *(_rbAdaptA.Current - 2);
				_aryMA3 = _aryMA3 - *(_rbAdaptA.Current - 3);

				_aryMB0 = _aryMB0 - *_rbAdaptB.Current;
				_aryMB1 = _aryMB1 - *(_rbAdaptB.Current - 1);
				_aryMB2 = _aryMB2 - *(_rbAdaptB.Current - 2);
				_aryMB3 = _aryMB3 - *(_rbAdaptB.Current - 3);
				_aryMB4 = _aryMB4 - *(_rbAdaptB.Current - 4);
			}
			else if (currentA < 0)
			{
				_aryMA0 = _aryMA0 + *_rbAdaptA.Current;
				_aryMA1 = _aryMA1 + *(_rbAdaptA.Current - 1);
				_aryMA2 = _aryMA2 + *(_rbAdaptA.Current - 2);
				_aryMA3 = _aryMA3 + *(_rbAdaptA.Current - 3);

				_aryMB0 = _aryMB0 + *_rbAdaptB.Current;
				_aryMB1 = _aryMB1 + *(_rbAdaptB.Current - 1);
				_aryMB2 = _aryMB2 + *(_rbAdaptB.Current - 2);
				_aryMB3 = _aryMB3 + *(_rbAdaptB.Current - 3);
				_aryMB4 = _aryMB4 + *(_rbAdaptB.Current - 4);
			}

			++_rbPredictionA.Current;
			++_rbPredictionB.Current;
			++_rbAdaptA.Current;
			++_rbAdaptB.Current;

			// _lastValueA keeps the output before _stage1FilterA is applied, and that is what the
			// next call's A history uses.
			_lastValueA = output;
			_currentIndex++;

			#endregion

			#region Second Stage. Extract the output data and build the decompressed data
			return _stage1FilterA.Decompress(output);
			#endregion
		}
	}
}
