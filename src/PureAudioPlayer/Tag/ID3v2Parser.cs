/*
 * Splits an ID3v2 tag body into frames made of a 4-byte ID, a 4-byte size, 2 flag bytes and the
 * payload. ParseTag then maps the title, artist, album, year and track frames onto an ID3Info.
 * Parsing stops at the first frame whose size is zero, negative or larger than the remaining
 * bytes, so zero padding ends it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PureAudioPlayer.Base;

namespace PureAudioPlayer.Tag
{
	internal class ID3v2Parser
	{
		internal class ID3v2Frame
		{
			public int    Size;
			public string ID;
			public byte[] Flags;
			public byte[] Raw;

			public string String => RawAsString();

			protected string RawAsString()
			{
				if(Raw == null || Raw.Length == 0)
					return null;

				// The first payload byte selects the text encoding, and every null character is
				// removed from the result.
				switch(Raw[0])
				{
				case 3: // UTF-8 encoding
					return Encoding.UTF8.GetString(Raw.Skip(1).ToArray()).Replace("\0", String.Empty);
				case 1: // UTF-16 encoding with BOM
					// For UTF-16 with BOM, three bytes (encoding plus BOM) are skipped, and a
					// second byte of 0xFE selects big-endian.
					return (Raw.Length > 1 && Raw[1] == 0xFE ? Encoding.BigEndianUnicode : Encoding.Unicode).GetString(Raw.Skip(3).ToArray()).Replace("\0", String.Empty);
				case 2: // UTF-16BE encoding without BOM
					return Encoding.BigEndianUnicode.GetString(Raw.Skip(1).ToArray()).Replace("\0", String.Empty);
				case 0: // Latin1
				default:
					return Encoding.Default.GetString(Raw.Skip(1).ToArray()).Replace("\0", String.Empty);
				}
			}
		}

		protected byte _version;

		public IList<ID3v2Frame> Frames { get; protected set; }

		public ID3v2Parser(byte[] data, byte version)
		{
			_version = version;
			Frames = new List<ID3v2Frame>(16);
			Parse(data);
		}

		private ID3v2Parser Parse(byte[] data)
		{
			using(MemoryStream stream = new MemoryStream(data))
			{
				using(BinaryReaderEx reader = new BinaryReaderEx(stream))
				{
					// Continues only while more than a full 10-byte frame header remains.
					while(stream.Position < data.Length - 10)
					{
						var frame = ParseFrame(reader);
						if(frame == null)
							break;
						if(frame.Size == 0)
							break;
						Frames.Add(frame);
					}
				}
			}
			return this;
		}

		private ID3v2Frame ParseFrame(BinaryReaderEx reader)
		{
			ID3v2Frame frame = new ID3v2Frame();
			frame.ID = Encoding.UTF8.GetString(reader.ReadBytes(4));
			if(_version >= 4)
			{
				var b = reader.ReadBytes(4);

				// bitshifting variant
				frame.Size = (b[0] * 0x200000) + (b[1] * 0x4000) + (b[2] * 0x80) + b[3];
			}
			else
			{
				frame.Size = reader.ReadInt32R();
			}
			frame.Flags = reader.ReadBytes(2);
			if(frame.Size < 0 || frame.Size > reader.BaseStream.Length - reader.BaseStream.Position)
				return null;
			frame.Raw = reader.ReadBytes(frame.Size);
			return frame;
		}

		public ID3Info ParseTag()
		{
			ID3Info tag = new ID3Info();
			foreach(var frame in Frames)
			{
				string year;
				// A repeated frame ID overwrites the value taken from the earlier frame.
				switch(frame.ID)
				{
				case "TIT2":
					tag.Title = frame.String?.Trim();
					break;
				case "TPE1":
					tag.Artist = frame.String?.Trim();
					break;
				case "TALB":
					tag.Album = frame.String?.Trim();
					break;
				case "TYER":
					year = frame.String?.Trim();
					if(!String.IsNullOrEmpty(year) && year.Length >= 4)
						Int16.TryParse(year.Substring(0, 4), out tag.Year);
					break;
				case "TRCK":
					string track = frame.String?.Trim(' ', '.');
					if(!String.IsNullOrEmpty(track))
					{
						// "3/12" gives TrackNumber 3 and TrackCount 12; a number that does not fit
						// a byte leaves the field at 0.
						int pos = track.IndexOf('/');
						if(pos == -1)
							Byte.TryParse(track, out tag.TrackNumber);
						else
						{
							Byte.TryParse(track.Substring(0, pos), out tag.TrackNumber);
							pos++;
							Byte.TryParse(track.Substring(pos, track.Length - pos), out tag.TrackCount);
						}
					}
					break;
				}
			}
			return tag;
		}
	}
}
