using PureAudioPlayer.Ape.Base;
using System;

namespace PureAudioPlayer.Ape
{
	/// <summary>
	/// Base class of neural net filter for APE.
	/// </summary>
	/// <typeparam name="TData">Data (int or long).</typeparam>
	internal partial class ApeNNFilterBase<TData> where TData : struct
	{
		/// <summary>
		/// Window count.
		/// </summary>
		private const int Window = 512;

		#region Filter settings.

		/// <summary>
		/// Order.
		/// </summary>
		protected readonly int _order;

		/// <summary>
		/// Shift.
		/// </summary>
		protected readonly int _shift;

		/// <summary>
		/// One shift.
		/// </summary>
		protected readonly int _oneShift;

		#endregion

		/// <summary>
		/// Interim mode.
		/// </summary>
		protected bool _interimMode;

		#region Roll buffers.

		/// <summary>
		/// Input buffer.
		/// </summary>
		protected readonly ApeRollBuffer<TData> _rbInput;

		/// <summary>
		/// Δm.
		/// </summary>
		protected readonly ApeRollBuffer<TData> _rbDeltaM;
		#endregion

		#region Additional buffers.

		/// <summary>
		/// m.
		/// </summary>
		protected readonly TData[] _paryM;
		#endregion

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="order">Order.</param>
		/// <param name="shift">Shift.</param>
		/// <param name="version">APE-version.</param>
		public ApeNNFilterBase(ushort order, int shift, ushort version)
		{
			if (version < 3980)
			{
				throw new Exception(string.Format("Legacy format '{0}' doesn't supported.", version));
			}

			// The order must be 16 or a positive multiple of 32.
			if (order <= 0 || (order != 16 && order % 32 != 0))
			{
				throw new Exception(string.Format("Error order value {0}.", order));
			}

			if (order % 16 != 0)
			{
				throw new Exception(string.Format("Error order value {0} % 16.", order));
			}

			_order = order;
			_shift = shift;
			// Half the unit at _shift, used as a rounding term: shift 9 gives 256.
			_oneShift = 1 << (_shift - 1);

			_rbInput = new ApeRollBuffer<TData>(Window, order);
			_rbDeltaM = new ApeRollBuffer<TData>(Window, order);
			_paryM = new TData[_order];
		}

		/// <summary>
		/// Get saturated short int value from int.
		/// </summary>
		/// <param name="value">Value.</param>
		/// <returns>Saturated value.</returns>
		protected short GetSaturatedShortFromInt(int value)
		{
			var result = (short)value;
			if (result != value)
			{
				// The shift gives 0 for positives and -1 for negatives, and the XOR turns that
				// into 32767 or -32768. So 40000 becomes 32767 and -40000 becomes -32768.
				result = (short)((value >> 31) ^ 0x7fff);
			}

			return result;
		}

		/// <summary>
		/// Get saturated short int value from long.
		/// </summary>
		/// <param name="value">Value.</param>
		/// <returns>Saturated value.</returns>
		protected short GetSaturatedShortFromLong(long value)
		{
			var result = (short)value;

			if (result != value)
			{
				// The same saturation for long, using the sign from bit 63.
				result = (short)((value >> 63) ^ 0x7fffL);
			}

			return result;
		}

		#region Functions

		/// <summary>
		/// Set interim mode.
		/// </summary>
		/// <param name="mode">Mode.</param>
		public void SetInterimMode(bool mode)
		{
			// Interim mode is refused for int data.
			if (mode && typeof(TData) == typeof(int))
			{
				throw new Exception("SetInterimMode for Int doesn't possible (only for short).");
			}

			_interimMode = mode;
		}

		#endregion

		#region Public functions

		/// <summary>
		/// Flush.
		/// </summary>
		public virtual void Flush()
		{
			// The weights restart from zero, so adaptation begins fresh with each flush.
			Array.Clear(_paryM, 0, _paryM.Length);

			_rbInput.Flush();
			_rbDeltaM.Flush();
		}

		#endregion

		#region IDisposable Members

		/// <summary>
		/// Dispose.
		/// </summary>
		public virtual void Dispose()
		{
			_rbInput.Dispose();
			_rbDeltaM.Dispose();
		}

		#endregion
	}
}
