namespace PureAudioPlayer.Ape
{
	/// <summary>
	/// Scaled first order filter for APE: x[n] - x[n - 1] * multiply >> shift.
	/// </summary>
	/// <typeparam name="T">Data (int or long).</typeparam>
	internal interface IApeScaledFirstOrderFilter<T> where T : struct
	{
		/// <summary>
		/// Compress.
		/// </summary>
		/// <param name="input">Input.</param>
		/// <returns>Output.</returns>
		T Compress(T input);

		/// <summary>
		/// Decompress.
		/// </summary>
		/// <param name="input">Input.</param>
		/// <returns>Output.</returns>
		T Decompress(T input);

		/// <summary>
		/// Flush.
		/// </summary>
		void Flush();
	}
}
