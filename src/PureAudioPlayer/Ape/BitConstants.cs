namespace PureAudioPlayer.Ape
{
	/// <summary>
	/// Bit masks.
	/// </summary>
	internal static class BitConstants
	{
		/// <summary>
		/// Bit 31 (the sign bit of a 32-bit value).
		/// </summary>
		public const uint BIT31 = 0x80000000u;
	}
}
