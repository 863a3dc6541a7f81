using System;

namespace PureAudioPlayer.Ape
{
	/// <summary>
	/// Predictor of one channel for APE.
	/// </summary>
	internal interface IPredictorDecompress : IDisposable
	{
		/// <summary>
		/// Decompress one value.
		/// </summary>
		/// <param name="a">Input A (residual).</param>
		/// <param name="b">Input B (the other channel).</param>
		/// <returns>Output.</returns>
		int Decompress(long a, long b);

		/// <summary>
		/// Set interim mode.
		/// </summary>
		/// <param name="mode">Mode.</param>
		void SetInterimMode(bool mode);

		/// <summary>
		/// Flush (start of a frame).
		/// </summary>
		void Flush();
	}
}
