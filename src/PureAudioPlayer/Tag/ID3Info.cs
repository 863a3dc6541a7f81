/*
 * Fields for the tag values that the tag readers fill and TagExtensions converts.
 */
namespace PureAudioPlayer.Tag
{
	internal class ID3Info
	{
		public string Title;
		public string Artist;
		public string Album;
		public string AlbumArtist;
		public short  Year;
		public byte   TrackNumber;
		public byte   TrackCount;
		public byte   DiskNumber;
		public byte   DiskCount;
	}
}
