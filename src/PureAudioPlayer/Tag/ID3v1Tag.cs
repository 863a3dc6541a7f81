/*
 * Reads the trailing 128-byte ID3v1 block and returns null unless it starts with TAG. The finally
 * block restores the stream position in every case, including when an exception propagates.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using PureAudioPlayer.Base;

namespace PureAudioPlayer.Tag
{
	internal static class ID3v1Tag
	{
		public static ID3Info Read(Stream stream)
		{
			long savedPosition = stream.Position;
			try
			{
				stream.Position = stream.Length - 128; // id3v1 tag size
				BinaryReaderEx reader = new BinaryReaderEx(stream);
				string tag = Encoding.ASCII.GetString(reader.ReadBytes(3));
				if(tag == "TAG")
				{
					// Use system default ANSI code page.
					Encoding encoding = Encoding.ASCII;
					try
					{
						// Text fields are decoded with the current UI culture's ANSI code page,
						// keeping ASCII if that encoding cannot be obtained.
						encoding = Encoding.GetEncoding(CultureInfo.CurrentUICulture.TextInfo.ANSICodePage);
					}
					catch
					{
					}
					// ID3v1 detected
					ID3Info tagInfo = new ID3Info();
					byte[] bytes = reader.ReadBytes(30);
					tagInfo.Title = encoding.GetString(bytes)?.Trim('\0');
					bytes = reader.ReadBytes(30);
					tagInfo.Artist = encoding.GetString(bytes)?.Trim('\0');
					bytes = reader.ReadBytes(30);
					tagInfo.Album = encoding.GetString(bytes)?.Trim('\0');
					bytes = reader.ReadBytes(4);
					Int16.TryParse(encoding.GetString(bytes), out tagInfo.Year);
					bytes = reader.ReadBytes(30);
					// ID3v1.1
					if(bytes[28] == 0 && bytes[29] > 0)
					{
						tagInfo.TrackNumber = bytes[29];
						bytes[29] = 0;
					}
					return tagInfo;
				}
			}
			finally
			{
				stream.Position = savedPosition;
			}
			return null; // no ID3v1 tag
		}
	}
}
