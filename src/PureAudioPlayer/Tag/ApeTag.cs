/*
 * Parses an APEv2 tag: either a header at the current position or, through ReadTagAtEnd, a footer
 * in the last 32 bytes. Text items go into Data under trimmed upper-case keys, and binary items
 * are skipped. Any mismatch or exception restores the stream position, and the factory then
 * returns null. On success the stream is left just past the tag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PureAudioPlayer.Base;

namespace PureAudioPlayer.Tag
{
	internal sealed class ApeTag
	{
		private const int HeaderStart = 32;
		private const int HeaderPartStart = 12;
		private const int HeaderPartEnd = 20;
		private const int HeaderSize = 32;

		public Dictionary<string, string> Data { get; private set; }
		public int Length { get; private set; }

		public ApeTag()
		{
			Data = new Dictionary<string, string>(16);
		}

		private bool Read(Stream stream, bool end = false)
		{
			if(stream.Position >= stream.Length - HeaderPartStart)
				return false;

			long originalPosition = stream.Position;
			try
			{
				BinaryReaderEx reader = new BinaryReaderEx(stream);
				bool isApe = Encoding.UTF8.GetString(reader.ReadBytes(8)) == "APETAGEX";
				if(isApe)
				{
					uint version = reader.ReadUInt32();
					if(version == 2000) // Ape 2.0 tag
					{
						// tagStart lies 12 bytes into the 32-byte header or footer, past the
						// preamble and version.
						long tagStart = stream.Position;
						uint tagSize = reader.ReadUInt32();
						uint tagItemCount = reader.ReadUInt32();
						uint tagFlags = reader.ReadUInt32R();
						reader.SkipBytes(8);
						if(tagSize > stream.Length)
							throw new InvalidDataException("Invalid APE tag size.");
						// A footer has this flag clear, so stepping back tagSize from the end of
						// the footer fields lands on the first item.
						if(end && (tagFlags & 32) == 0) // HeaderBit is not set when at End
							stream.Position -= tagSize;

						// tag items
						for(int i = 0; i < tagItemCount && stream.Position - tagStart < tagSize; i++)
						{
							uint tagItemLen = reader.ReadUInt32();
							uint tagItemFlags = reader.ReadUInt32();
							StringBuilder chars = new StringBuilder();
							byte b;
							while((b = reader.ReadByte()) != 0)
							{
								if(stream.Position - tagStart >= tagSize)
									throw new InvalidDataException("Invalid APE tag item key.");
								chars.Append((char)b);
							}
							string key = chars.ToString().Trim().ToUpperInvariant();
							if(tagItemLen > tagSize)
								throw new InvalidDataException("Invalid APE tag item size.");
							if(tagItemLen > 0)
							{
								if((tagItemFlags & 2) > 0) // Binary Item
								{
									reader.SkipBytes((int)tagItemLen);
								}
								else
								{
									// A repeated key makes Add throw, and the catch then rejects
									// the whole tag.
									Data.Add(key, Encoding.UTF8.GetString(reader.ReadBytes((int)tagItemLen)).Trim());
								}
							}
						}
						// For example, tagSize 1000 gives a Length of 1064.
						Length = HeaderStart + HeaderSize + (int)tagSize;

						// Header or Footer
						reader.SkipBytes(HeaderSize);

						// The position must land exactly after the closing 32 bytes, which
						// confirms that the items filled the declared size.
						if(stream.Position == tagStart + (end ? 0 : tagSize) - HeaderPartStart + HeaderSize)
							return true;
					}
				}
			}
			catch
			{
				// not an apev2 tag, ignore it
			}
			stream.Position = originalPosition;
			return false;
		}

		/// <summary>
		/// Read APE tag from the top of the stream
		/// </summary>
		public static ApeTag ReadTag(Stream stream)
		{
			ApeTag apeTag = new ApeTag();
			if(apeTag.Read(stream))
				return apeTag;
			return null;
		}

		public static ApeTag ReadTagAtEnd(Stream stream)
		{
			stream.Position = stream.Length - HeaderSize;
			ApeTag apeTag = new ApeTag();
			if(apeTag.Read(stream, true))
				return apeTag;
			return null;
		}
	}
}
