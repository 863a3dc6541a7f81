using System;
using System.Numerics;
using System.Runtime.InteropServices;

namespace PureAudioPlayer.Ape
{
	/// <summary>
	/// Dot product and adaptation of the neural net filter.
	/// </summary>
	internal unsafe partial class ApeNNFilterBase<TData> where TData : struct
	{
		/// <summary>
		/// Dot product of the last inputs and m (short data).
		/// </summary>
		/// <returns>Dot product.</returns>
		protected int CalculateDotProductInt()
		{
			fixed (short* m = MemoryMarshal.Cast<TData, short>(_paryM.AsSpan()))
			{
				// The window is the last _order inputs just before Current.
				var input = (short*)_rbInput.Current - _order;
				var sum = Vector<int>.Zero;
				var i = 0;
				// Whole vectors go first, then a scalar tail. When Vector<short>.Count exceeds the
				// order (32 lanes against order 16), only the tail runs.
				for (; i <= _order - Vector<short>.Count; i += Vector<short>.Count)
				{
					// Widening to int keeps the products of two shorts from overflowing 16 bits.
					Vector.Widen(Vector.Load(input + i), out var input1, out var input2);
					Vector.Widen(Vector.Load(m + i), out var m1, out var m2);
					sum += (input1 * m1) + (input2 * m2);
				}

				var result = Vector.Sum(sum);
				for (; i < _order; i++)
				{
					result += input[i] * m[i];
				}

				return result;
			}
		}

		/// <summary>
		/// Dot product of the last inputs and m (int data).
		/// </summary>
		/// <returns>Dot product.</returns>
		protected long CalculateDotProductLong()
		{
			var input = (int*)_rbInput.Current - _order;
			var m = MemoryMarshal.Cast<TData, int>(_paryM.AsSpan());
			var result = 0L;
			for (var i = 0; i < _order; i++)
			{
				// Each product is widened to long before it is summed.
				result += (long)input[i] * m[i];
			}

			return result;
		}

		/// <summary>
		/// Adapt m by Δm against the sign of the input (short data).
		/// </summary>
		/// <param name="input">Input.</param>
		protected void AdaptInt(int input)
		{
			fixed (short* m = MemoryMarshal.Cast<TData, short>(_paryM.AsSpan()))
			{
				var delta = (short*)_rbDeltaM.Current - _order;
				// The sign is -1, 0 or 1, so a zero input leaves m unchanged.
				var sign = (short)Math.Sign(input);
				var i = 0;
				for (; i <= _order - Vector<short>.Count; i += Vector<short>.Count)
				{
					Vector.Store(Vector.Load(m + i) - (Vector.Load(delta + i) * sign), m + i);
				}

				for (; i < _order; i++)
				{
					m[i] -= (short)(delta[i] * sign);
				}
			}
		}

		/// <summary>
		/// Adapt m by Δm against the sign of the input (int data).
		/// </summary>
		/// <param name="input">Input.</param>
		protected void AdaptLong(long input)
		{
			var delta = (int*)_rbDeltaM.Current - _order;
			var m = MemoryMarshal.Cast<TData, int>(_paryM.AsSpan());
			var sign = Math.Sign(input);
			for (var i = 0; i < _order; i++)
			{
				m[i] -= delta[i] * sign;
			}
		}
	}
}
