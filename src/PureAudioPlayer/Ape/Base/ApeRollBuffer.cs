using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PureAudioPlayer.Ape.Base
{
	/// <summary>
	/// Roll buffer: a window of values after the history of the last values.
	/// </summary>
	/// <typeparam name="T">Data (short, int or long).</typeparam>
	internal sealed unsafe class ApeRollBuffer<T> : IDisposable where T : struct
	{
		/// <summary>
		/// Window count.
		/// </summary>
		private readonly int _window;

		/// <summary>
		/// History count.
		/// </summary>
		private readonly int _history;

		/// <summary>
		/// Data (history, then window).
		/// </summary>
		private T* _data;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="window">Window count.</param>
		/// <param name="history">History count.</param>
		public ApeRollBuffer(int window, int history)
		{
			_window = window;
			_history = history;
			// The buffer holds history + window elements, all zeroed, and Current starts just past
			// the history, so Current[-1] to Current[-history] are always readable.
			_data = (T*)NativeMemory.AllocZeroed((nuint)(window + history), (nuint)Unsafe.SizeOf<T>());
			Current = _data + history;
		}

		/// <summary>
		/// Current value.
		/// </summary>
		public T* Current { get; set; }

		/// <summary>
		/// Move the history before the current value to the start.
		/// </summary>
		public void Roll()
		{
			var bytes = (long)_history * Unsafe.SizeOf<T>();
			// Copies the `_history` values just before Current to the start, so the same look-back
			// values stay readable once Current is reset.
			Buffer.MemoryCopy(Current - _history, _data, bytes, bytes);
			Current = _data + _history;
		}

		/// <summary>
		/// Next value, rolling at the end of the window.
		/// </summary>
		public void IncrementSafe()
		{
			// Rolls as soon as Current reaches one past the last element, so Current never points
			// outside the allocation.
			if (++Current == _data + _window + _history)
			{
				Roll();
			}
		}

		/// <summary>
		/// Flush.
		/// </summary>
		public void Flush()
		{
			// Clears only the history and the first window slot, because every later slot is
			// written at Current before it is read.
			NativeMemory.Clear(_data, (nuint)((_history + 1) * Unsafe.SizeOf<T>()));
			Current = _data + _history;
		}

		/// <summary>
		/// Dispose.
		/// </summary>
		public void Dispose()
		{
			NativeMemory.Free(_data);
			_data = null;
			Current = null;
		}
	}
}
