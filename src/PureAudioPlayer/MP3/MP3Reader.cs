/*
 * Measures an MPEG audio file. It subtracts a leading ID3v2 tag's length from the data size, then
 * scans from the stream position byte by byte for the first valid frame header. It looks for a
 * Xing or VBRI header inside that frame to take the frame count. Without one, CheckCBR compares up
 * to 256 frames: a bitrate change marks the file VBR and the walk goes on to the end summing
 * samples; otherwise Length is estimated from the byte count and the first frame's bitrate.
 * DataSize is the file size less tags and the bytes skipped before the first frame.
 */
using System;
using NAudio.Utils;
using NAudio.Wave;
using PureAudioPlayer.Base;
using PureAudioPlayer.Tag;

namespace PureAudioPlayer.MP3
{
	internal sealed class MP3Reader
	{
		#region structures & enums

		private const int MinFrameSize = 25;
		/// <summary>
		/// Bytes per decoded sample, used to turn sample counts into the byte Length.
		/// </summary>
		private const int SampleSize = 4;

		/// <summary>
		/// MP3 Version
		/// </summary>
		private enum eMPEG
		{
			MPEG25  = 0,
			Unknown = 1,
			MPEG2   = 2,
			MPEG1   = 3
		}

		/// <summary>
		/// Channel Mode
		/// </summary>
		private enum eChannel
		{
			Stereo      = 0,
			JointStereo = 1,
			Dual        = 2,
			Mono        = 3
		}

		/// <summary>
		/// Layer
		/// </summary>
		private enum eLayer
		{
			Unknown = 0,
			Layer3  = 1,
			Layer2  = 2,
			Layer1  = 3
		}

		/// <summary>
		/// MP3 frame header
		/// </summary>
		private struct MP3Header
		{
			internal eMPEG    MPEG;
			internal eLayer   Layer;
			internal int      Samples;
			internal bool     CRC;
			internal short    Bitrate;
			internal int      Frequency;
			internal bool     Padding;
			internal eChannel Channel;

			/// <summary>
			/// Check for a valid MP3 frame beginning at the specified header.
			/// </summary>
			internal bool IsHeader(uint header)
			{
				// 11 set bits - Syncword
				if((header & 0xFFE00000) != 0xFFE00000)
					return false;

				// 2 bits: MPEG version
				MPEG = (eMPEG)((header & 0x180000) >> 19);

				// 2 bits: layer
				Layer = (eLayer)((header & 0x60000) >> 17);
				// The reserved codes have rows or columns of -1 in the lookup tables, so they are
				// rejected before indexing.
				if(MPEG == eMPEG.Unknown || Layer == eLayer.Unknown)
					return false;

				// 4 bits: bitrate
				Samples = MP3Reader.Samples[(int)MPEG, (int)Layer];
				CRC = (header & 0x10000) == 0;
				uint bitrate = (header & 0xF000) >> 12;
				if(bitrate == 0x0 || bitrate == 0xF)
					return false;
				// MPEG1 (value 3) selects the second table and MPEG2/2.5 the first, and Layer
				// minus one picks the row. So MPEG1 Layer III with index 9 reads Bitrate[1,0,9] =
				// 128 kbps. Indexes 0 and 15 are rejected above, since the table has only 15
				// entries.
				Bitrate = MP3Reader.Bitrate[((int)MPEG) & 0x1, (int)Layer - 1, bitrate];

				// 2 bits: sample frequency index
				uint frequencyIndex = (header & 0xC00) >> 10;
				Frequency = MP3Reader.Frequencies[(int)MPEG, frequencyIndex];
				if(Frequency == -1)
					return false;

				// 1 bit: padding
				Padding = (header & 0x200) >> 9 != 0;

				// 2 bits: channel mode
				Channel = (eChannel)((header & 0xC0) >> 6);

				return true;
			}

			/// <summary>
			/// MP3 Frame Length
			/// </summary>
			internal int Length => Samples / 8 * Bitrate * 1000 / Frequency + (Padding ? Layer == eLayer.Layer1 ? 4 : 1 : 0);
		}

		#endregion

		private const int CheckCbrFramesCount = 256;

		internal bool   VBR;
		/// <summary>
		/// Decoded length in bytes; it stays 0 when a Xing header's frame-count flag is clear.
		/// </summary>
		internal long   Length;
		internal long   DataSize;
		/// <summary>
		/// Set only when a file without a VBR header is found by the full frame scan to change
		/// bitrate.
		/// </summary>
		internal string Error;

		// Bitrates are [Version, Layer, Index]
		// Layer II and III have same Kbps
		// Values are in kbps
		private static short[,,] Bitrate =
		{
			{
				{0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160},
				{0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160},
				{0, 32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256}
			},
			{
				{0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320},
				{0, 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384},
				{0, 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448}
			}
		};

		// Sample Frequencies are [Version, Frequency]
		private static int[,] Frequencies =
		{
			{11025, 12000, 8000, -1},
			{-1, -1, -1, -1},
			{22050, 24000, 16000, -1},
			{44100, 48000, 32000, -1}
		};

		// Samples per frame are [Version, Layer]
		private static int[,] Samples =
		{
			{-1, 576, 1152, 384},
			{-1, -1, -1, -1},
			{-1, 576, 1152, 384},
			{-1, 1152, 1152, 384}
		};

		public MP3Reader(string filename)
		{
			using(var stream = System.IO.File.OpenRead(filename))
			{
				long dataSize = stream.Length;
				var id3v2 = Id3v2Tag.ReadTag(stream);
				if(id3v2 != null)
				{
					dataSize -= id3v2.Length;
				}

				var reader = new BinaryReaderEx(stream);

				long position = stream.Position;
				MP3Header header = new MP3Header();

				// find first frame header
				while(position < stream.Length - MinFrameSize)
				{
					stream.Position = position;
					// Each candidate offset is re-read, so a failed match advances by one byte and
					// removes that byte from dataSize.
					if(header.IsHeader(reader.ReadUInt32R()))
					{
						break;
					}
					position++;
					dataSize--;
				}
				if(position >= stream.Length - MinFrameSize)
					throw new Exception("No MP3 frames.");

				// check for VBR (Xing/VBRI) header
				long firstFrameStart = stream.Position;
				// Pass 0 tries offset 32 after the 4-byte header. Pass 1 tries 17 for MPEG1 mono,
				// 9 for MPEG2/2.5 mono and 17 for MPEG2/2.5 stereo, and stops when the size is
				// still 32 because that offset was already tried.
				for(int i = 0; i < 2; i++)
				{
					stream.Position = firstFrameStart;
					int length = 32;
					if(i != 0)
					{
						if(header.MPEG == eMPEG.MPEG1 && header.Channel == eChannel.Mono)
							length = 17;
						else if(header.MPEG != eMPEG.MPEG1)
						{
							if(header.Channel == eChannel.Mono)
								length = 9;
							else
								length = 17;
						}
						if(length == 32)
							break;
					}

					reader.SkipBytes(length);
					int type = reader.ReadInt32();
					if(type == ChunkIdentifier.ChunkIdentifierToInt32("Xing"))
					{
						VBR = true;
						uint flags = reader.ReadUInt32R();
						// Bit 0 says a frame count follows; 1000 frames of 1152 samples give
						// 1000*1152*4 = 4,608,000 bytes.
						if((flags & 1) > 0)
						{
							Length = reader.ReadUInt32R() * header.Samples * SampleSize;
						}
						break;
					}
					else if(type == ChunkIdentifier.ChunkIdentifierToInt32("VBRI"))
					{
						VBR = true;
						// Skips the 10 bytes between the VBRI tag and its frame count.
						reader.SkipBytes(10);
						Length = reader.ReadUInt32R() * header.Samples * SampleSize;
						break;
					}
				}
				ID3Info id3v1 = ID3v1Tag.Read(stream);
				if(id3v1 != null)
				{
					dataSize -= 128;
				}

				if(!VBR)
				{
					// The scan ends before a trailing ID3v1 tag so its 128 bytes are not taken for
					// frames.
					long trackSamples = CheckCBR(reader, position, id3v1 == null ? stream.Length : stream.Length - 128);
					if(trackSamples > 0)
					{
						Length = trackSamples * SampleSize;
						Error = "File doesn't contain a VBR header.";
					}
					else
					{
						// With 4,000,000 bytes at 44100 Hz and 128 kbps:
						// 4,000,000*8*44100/128/1000 = 11,025,000 samples, or 44,100,000 bytes.
						Length = dataSize * 8 * header.Frequency / header.Bitrate / 1000 * SampleSize;
					}
				}
				DataSize = dataSize;
			}
		}

		/// <summary>
		/// Walks from position to till, jumping by frame length on a match and by one byte
		/// otherwise. While CBR is assumed, at most CheckCbrFramesCount frames are compared. The
		/// first bitrate difference sets VBR, after which the count no longer limits the walk.
		/// Returns the summed samples only if VBR was set, else 0.
		/// </summary>
		private long CheckCBR(BinaryReaderEx reader, long position, long till)
		{
			long result = 0;
			till -= MinFrameSize;
			MP3Header header = new MP3Header();
			MP3Header prevHeader = new MP3Header();
			int count = CheckCbrFramesCount;
			while(position < till && (VBR || (!VBR && count > 0)))
			{
				reader.BaseStream.Position = position;

				// find frame header
				if(header.IsHeader(reader.ReadUInt32R()))
				{
					if(!VBR)
					{
						// result is 0 only before the first frame, so the default prevHeader is
						// never compared.
						if(result != 0 && header.Bitrate != prevHeader.Bitrate)
						{
							VBR = true;
						}
						prevHeader = header;
						count--;
					}
					result += header.Samples;
					// 1152 samples at 128 kbps and 44100 Hz give 144*128*1000/44100 = 417 bytes,
					// or 418 with padding (4 extra for Layer I).
					position += header.Length;
				}
				else
					position++;
			}
			if(!VBR)
			{
				return 0;
			}
			return result;
		}
	}
}
