/*
 * Turns parsed APE or ID3 tag values into a FileInfo (year, album title, artist, disk) and a
 * TrackInfo (number, title, performer) plus a track count. Each object stays null unless one of
 * its fields was found, and trackCount defaults to 1.
 */
using System;
using PureAudioPlayer.Tag;

namespace PureAudioPlayer.Tag
{
	internal static class TagExtensions
	{
		internal static void Convert(this ApeTag apeTag, out FileInfo fileInfo, out TrackInfo trackInfo,
									 out byte trackCount, out string[] cueInfo)
		{
			fileInfo = null;
			trackInfo = null;
			trackCount = 1;
			cueInfo = null;
			if(apeTag != null && apeTag.Data.Count > 0)
			{
				FileInfo fi = new FileInfo();
				string key = null;

				// Later checks win: YEAR over DATE, ALBUMTITLE over ALBUM, ALBUMARTIST over
				// ARTIST.
				if(apeTag.Data.ContainsKey("DATE"))
					key = "DATE";
				if(apeTag.Data.ContainsKey("YEAR"))
					key = "YEAR";
				if(key != null)
				{
					string date = apeTag.Data[key];
					if(date != null && date.Length >= 4)
					{
						// The first four characters are tried, then the last four, so "12.05.1999"
						// yields 1999.
						if(!Int16.TryParse(date.Substring(0, 4), out fi.Year))
							Int16.TryParse(date.Substring(date.Length - 4, 4), out fi.Year);
					}
				}
				if(apeTag.Data.ContainsKey("ALBUM"))
					fi.Title = apeTag.Data["ALBUM"];
				if(apeTag.Data.ContainsKey("ALBUMTITLE"))
					fi.Title = apeTag.Data["ALBUMTITLE"];
				if(apeTag.Data.ContainsKey("ARTIST"))
					fi.Artist = apeTag.Data["ARTIST"];
				if(apeTag.Data.ContainsKey("ALBUMARTIST"))
					fi.Artist = apeTag.Data["ALBUMARTIST"];

				byte DiskNumber, DiskCount;

				// Disk text such as "1/2" is set only when both keys parse and the total exceeds
				// 1.
				if(apeTag.Data.ContainsKey("DISCNUMBER") && apeTag.Data.ContainsKey("DISCTOTAL") &&
				   Byte.TryParse(apeTag.Data["DISCNUMBER"], out DiskNumber) &&
				   Byte.TryParse(apeTag.Data["DISCTOTAL"], out DiskCount) && DiskCount > 1)
				{
					fi.Disk = DiskNumber + "/" + DiskCount;
				}

				if(fi.Year > 0 || fi.Title != null || fi.Artist != null)
				{
					fileInfo = fi;
				}

				TrackInfo ti = new TrackInfo();
				if(apeTag.Data.ContainsKey("TRACK"))
				{
					string track = apeTag.Data["TRACK"];
					// "5/12" gives track 5 and count 12; a TRACKTOTAL key checked later replaces
					// that count.
					int pos = track.IndexOf('/');
					if(pos == -1)
						Byte.TryParse(track, out ti.Number);
					else
					{
						Byte.TryParse(track.Substring(0, pos), out ti.Number);
						pos++;
						Byte.TryParse(track.Substring(pos, track.Length - pos), out trackCount);
					}
				}
				if(apeTag.Data.ContainsKey("TITLE"))
					ti.Title = apeTag.Data["TITLE"];
				if(apeTag.Data.ContainsKey("ARTIST"))
					ti.Performer = apeTag.Data["ARTIST"];

				if(ti.Number > 0 || ti.Title != null || ti.Performer != null)
				{
					trackInfo = ti;
				}
				if(apeTag.Data.ContainsKey("TRACKTOTAL"))
				{
					Byte.TryParse(apeTag.Data["TRACKTOTAL"], out trackCount);
				}
				if(apeTag.Data.ContainsKey("CUESHEET"))
					cueInfo = apeTag.Data["CUESHEET"].Split('\n');
				// A failed byte parse leaves 0, which is raised back to 1.
				if(trackCount < 1)
					trackCount = 1;
			}
		}

		internal static void Convert(this ID3Info tag, out FileInfo fileInfo, out TrackInfo trackInfo,
									 out byte trackCount)
		{
			fileInfo = null;
			trackInfo = null;
			trackCount = 1;
			if(tag != null)
			{
				if(tag.TrackNumber > 0 || tag.Title != null || tag.Artist != null)
				{
					trackInfo = new TrackInfo {Number = tag.TrackNumber, Title = tag.Title, Performer = tag.Artist};
				}
				// The album artist falls back to the track artist, but a track artist alone does
				// not create a FileInfo.
				if(tag.Year > 0 || tag.AlbumArtist != null || tag.Album != null)
				{
					fileInfo = new FileInfo
					{
						Year = tag.Year, Artist = tag.AlbumArtist ?? tag.Artist, Title = tag.Album,
						Disk = tag.DiskCount > 1 ? tag.DiskNumber + "/" + tag.DiskCount : null
					};
				}
				if(tag.TrackCount > 0)
				{
					trackCount = tag.TrackCount;
				}
			}
		}
	}
}
