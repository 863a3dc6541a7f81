using PureAudioPlayer.Ape.Base;
using System;

namespace PureAudioPlayer.Ape
{
	/// <summary>
	/// Base prediction class for APE.
	/// </summary>
	/// <typeparam name="TOut">Output type.</typeparam>
	internal abstract class PredictorDecompress3950toCurrentBase<TOut> : IPredictorDecompress where TOut : struct
	{
		#region ACount/BCount/Window.

		/// <summary>
		/// Count of filter A.
		/// </summary>
		protected const int ACount = 4;

		/// <summary>
		/// Count of filter B.
		/// </summary>
		protected const int BCount = 5;

		/// <summary>
		/// Window count.
		/// </summary>
		protected const int WindowCount = 256;

		/// <summary>
		/// Current index in window.
		/// </summary>
		protected int _currentIndex;

		#endregion

		#region Filters.

		/// <summary>
		/// First stage A.
		/// </summary>
		protected IApeScaledFirstOrderFilter<TOut> _stage1FilterA;

		/// <summary>
		/// First stage B.
		/// </summary>
		protected IApeScaledFirstOrderFilter<TOut> _stage1FilterB;

		/// <summary>
		/// Third stage.
		/// </summary>
		protected IApeNNFilter<TOut> _spNNFilter;

		/// <summary>
		/// Third stage.
		/// </summary>
		protected IApeNNFilter<TOut> _spNNFilter1;

		/// <summary>
		/// Fourth stage.
		/// </summary>
		protected IApeNNFilter<TOut> _spNNFilter2;
		#endregion

		#region Raw fields.

		/// <summary>
		/// Bits per sample.
		/// </summary>
		protected readonly ushort _bits;

		/// <summary>
		/// Is interim mode?
		/// </summary>
		protected bool _interimMode;

		/// <summary>
		/// PredictionA[x - 1].
		/// </summary>
		protected TOut _lastValueA;
		#endregion

		#region mA/mB.
		/// <summary>
		/// mA[0].
		/// </summary>
		protected TOut _aryMA0;

		/// <summary>
		/// mA[1].
		/// </summary>
		protected TOut _aryMA1;

		/// <summary>
		/// mA[2].
		/// </summary>
		protected TOut _aryMA2;

		/// <summary>
		/// mA[3].
		/// </summary>
		protected TOut _aryMA3;

		/// <summary>
		/// mB[0].
		/// </summary>
		protected TOut _aryMB0;

		/// <summary>
		/// mB[1].
		/// </summary>
		protected TOut _aryMB1;

		/// <summary>
		/// mB[2].
		/// </summary>
		protected TOut _aryMB2;

		/// <summary>
		/// mB[3].
		/// </summary>
		protected TOut _aryMB3;

		/// <summary>
		/// mB[4].
		/// </summary>
		protected TOut _aryMB4;
		#endregion

		#region Roll buffers.
		/// <summary>
		/// Prediction A.
		/// </summary>
		protected ApeRollBuffer<TOut> _rbPredictionA = new ApeRollBuffer<TOut>(WindowCount, ACount);

		/// <summary>
		/// Prediction B.
		/// </summary>
		protected ApeRollBuffer<TOut> _rbPredictionB = new ApeRollBuffer<TOut>(WindowCount, BCount);

		/// <summary>
		/// Adapt A.
		/// </summary>
		protected ApeRollBuffer<TOut> _rbAdaptA = new ApeRollBuffer<TOut>(WindowCount, ACount);

		/// <summary>
		/// Adapt B.
		/// </summary>
		protected ApeRollBuffer<TOut> _rbAdaptB = new ApeRollBuffer<TOut>(WindowCount, BCount);
		#endregion

		/// <summary>
		/// Decompress.
		/// </summary>
		/// <param name="a">Input A.</param>
		/// <param name="b">Input B.</param>
		/// <returns>Output.</returns>
		public abstract int Decompress(long a, long b);

		/// <summary>
		/// Constructor (Create decoder.).
		/// </summary>
		/// <param name="compressionLevel">Compression Level.</param>
		/// <param name="version">Version.</param>
		/// <param name="bits">Bits.</param>
		public PredictorDecompress3950toCurrentBase(
			ApeDecoder.CompressionLevel compressionLevel,
			ushort version, ushort bits)
		{
			_bits = bits;

			_currentIndex = 0;

			_lastValueA = default(TOut);

			// The `typeof` check picks the implementation whose type argument matches TOut, so
			// each `as` cast below yields a filter for the same type.
			if (typeof(TOut) == typeof(long))
			{
				switch (compressionLevel)
				{
					// Fast creates no neural net filters; all three stay null and are skipped
					// wherever they are used.
					case ApeDecoder.CompressionLevel.Fast:
						break;

					case ApeDecoder.CompressionLevel.Normal:
						_spNNFilter = new ApeNNFilterLongInt(16, 11, version) as IApeNNFilter<TOut>;
						break;

					case ApeDecoder.CompressionLevel.High:
						_spNNFilter = new ApeNNFilterLongInt(64, 11, version) as IApeNNFilter<TOut>;
						break;

					case ApeDecoder.CompressionLevel.ExtraHigh:
						_spNNFilter = new ApeNNFilterLongInt(256, 13, version) as IApeNNFilter<TOut>;
						_spNNFilter1 = new ApeNNFilterLongInt(32, 10, version) as IApeNNFilter<TOut>;
						break;

					case ApeDecoder.CompressionLevel.Insane:
						// Filters are created from largest to smallest; decompression applies them
						// in the reverse order, from `_spNNFilter2` back to `_spNNFilter`.
						_spNNFilter = new ApeNNFilterLongInt(1280, 15, version) as IApeNNFilter<TOut>;
						_spNNFilter1 = new ApeNNFilterLongInt(256, 13, version) as IApeNNFilter<TOut>;
						_spNNFilter2 = new ApeNNFilterLongInt(16, 11, version) as IApeNNFilter<TOut>;
						break;

					default:
						// The level is cast straight from the file header, so any 16-bit value can
						// arrive here.
						throw new Exception(string.Format("Unknown compression level {0}", compressionLevel));
				}

				// Both first-order filters use multiply 31 and shift 5, so each value is scaled by
				// 31/32 of its predecessor.
				_stage1FilterA = new ApeScaledFirstOrderFilterLong(31, 5) as IApeScaledFirstOrderFilter<TOut>;
				_stage1FilterB = new ApeScaledFirstOrderFilterLong(31, 5) as IApeScaledFirstOrderFilter<TOut>;
			}
			else
			{
				switch (compressionLevel)
				{
					case ApeDecoder.CompressionLevel.Fast:
						break;

					case ApeDecoder.CompressionLevel.Normal:
						_spNNFilter = new ApeNNFilterIntShort(16, 11, version) as IApeNNFilter<TOut>;
						break;

					case ApeDecoder.CompressionLevel.High:
						_spNNFilter = new ApeNNFilterIntShort(64, 11, version) as IApeNNFilter<TOut>;
						break;

					case ApeDecoder.CompressionLevel.ExtraHigh:
						_spNNFilter = new ApeNNFilterIntShort(256, 13, version) as IApeNNFilter<TOut>;
						_spNNFilter1 = new ApeNNFilterIntShort(32, 10, version) as IApeNNFilter<TOut>;
						break;

					case ApeDecoder.CompressionLevel.Insane:
						_spNNFilter = new ApeNNFilterIntShort(1280, 15, version) as IApeNNFilter<TOut>;
						_spNNFilter1 = new ApeNNFilterIntShort(256, 13, version) as IApeNNFilter<TOut>;
						_spNNFilter2 = new ApeNNFilterIntShort(16, 11, version) as IApeNNFilter<TOut>;
						break;

					default:
						throw new Exception(string.Format("Unknown compression level {0}", compressionLevel));
				}

				_stage1FilterA = new ApeScaledFirstOrderFilterInt(31, 5) as IApeScaledFirstOrderFilter<TOut>;
				_stage1FilterB = new ApeScaledFirstOrderFilterInt(31, 5) as IApeScaledFirstOrderFilter<TOut>;
			}
		}

		/// <summary>
		/// Set interim mode.
		/// </summary>
		/// <param name="mode">Mode.</param>
		public void SetInterimMode(bool mode)
		{
			// The mode is stored for the predictor and also passed to every neural net filter that
			// exists, so they all switch together.
			_interimMode = mode;

			_spNNFilter?.SetInterimMode(mode);
			_spNNFilter1?.SetInterimMode(mode);
			_spNNFilter2?.SetInterimMode(mode);
		}

		#region Public functions
		/// <summary>
		/// Flush.
		/// </summary>
		public virtual void Flush()
		{
			// The mA coefficients are not reset here; each derived Flush sets them after calling
			// this one, so base.Flush must run first.
			_spNNFilter?.Flush();
			_spNNFilter1?.Flush();
			_spNNFilter2?.Flush();

			_rbPredictionA.Flush();
			_rbPredictionB.Flush();
			_rbAdaptA.Flush();
			_rbAdaptB.Flush();

			// mB always restarts at zero.
			_aryMB0 = default(TOut);
			_aryMB1 = default(TOut);
			_aryMB2 = default(TOut);
			_aryMB3 = default(TOut);
			_aryMB4 = default(TOut);

			// The first-order filters are flushed too, so a new frame does not depend on the
			// previous frame's last value.
			_stage1FilterA.Flush();
			_stage1FilterB.Flush();

			_lastValueA = default(TOut);

			_currentIndex = 0;
		}
		#endregion

		#region IPredictorDecompress Members

		/// <summary>
		/// Dispose.
		/// </summary>
		public void Dispose()
		{
			// The roll buffers own native memory, which is freed only here; the first-order
			// filters are not IDisposable.
			_spNNFilter?.Dispose();
			_spNNFilter1?.Dispose();
			_spNNFilter2?.Dispose();

			_rbPredictionA.Dispose();
			_rbPredictionB.Dispose();
			_rbAdaptA.Dispose();
			_rbAdaptB.Dispose();
		}
		#endregion
	}
}
