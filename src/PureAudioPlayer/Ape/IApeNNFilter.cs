using System;

namespace PureAudioPlayer.Ape
{
	/// <summary>
	/// Neural net filter for APE.
	/// </summary>
	/// <typeparam name="T">Data (int or long).</typeparam>
	internal interface IApeNNFilter<T> : IDisposable where T : struct
	{
		/// <summary>
		/// Decompress.
		/// </summary>
		/// <param name="input">Input.</param>
		/// <returns>Output.</returns>
		T Decompress(T input);

		/// <summary>
		/// Set interim mode.
		/// </summary>
		/// <param name="mode">Mode.</param>
		void SetInterimMode(bool mode);

		/// <summary>
		/// Flush.
		/// </summary>
		void Flush();
	}
}
