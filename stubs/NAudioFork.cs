// Stand-in for the additions of the maker's NAudio fork that NAudio.Core 2.2.1 lacks:
// WaveFormatEncoding.DSD and DoP, WaveFormat.SetEncoding, Id3v2Tag.TagData, Version and Length.
// C# 14 extension members add them to NAudio's own types, so the callers stay as they are.
using System.Runtime.CompilerServices;

namespace NAudio.Wave
{
    public static class NAudioForkExtensions
    {
        extension(WaveFormatEncoding)
        {
            /// <summary>DSD, one bit a sample, channels interleaved byte by byte, MSB first</summary>
            public static WaveFormatEncoding DSD => (WaveFormatEncoding)0xFFFA;

            /// <summary>DSD over PCM</summary>
            public static WaveFormatEncoding DoP => (WaveFormatEncoding)0xFFFB;
        }

        [UnsafeAccessor(UnsafeAccessorKind.Field, Name = "waveFormatTag")]
        private static extern ref WaveFormatEncoding EncodingOf(WaveFormat format);

        extension(WaveFormat format)
        {
            public void SetEncoding(WaveFormatEncoding encoding) => EncodingOf(format) = encoding;
        }

        extension(Id3v2Tag tag)
        {
            /// <summary>The two version bytes, major first</summary>
            public byte[] Version => new[] { tag.RawData[3], tag.RawData[4] };

            /// <summary>The whole tag in bytes, header and footer included</summary>
            public long Length => tag.RawData.Length;

            /// <summary>The frames: after the 10-byte header and any extended header, up to the padding's end</summary>
            public byte[] TagData
            {
                get
                {
                    var raw = tag.RawData;
                    var end = 10 + SyncSafe(raw, 6);
                    var start = 10;
                    if ((raw[5] & 0x40) != 0)
                        start += raw[3] >= 4 ? SyncSafe(raw, 10) : 4 + (raw[10] << 24 | raw[11] << 16 | raw[12] << 8 | raw[13]);
                    if (end > raw.Length)
                        end = raw.Length;
                    if (start > end)
                        start = end;
                    return raw[start..end];
                }
            }
        }

        private static int SyncSafe(byte[] data, int offset)
        {
            return data[offset] << 21 | data[offset + 1] << 14 | data[offset + 2] << 7 | data[offset + 3];
        }
    }
}
