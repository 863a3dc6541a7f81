/*
 * Adds big-endian reads, a relative skip and a 7-bit variable-length integer decoder to
 * BinaryReader. Each *R method reads a fixed number of bytes, reverses them and converts them with
 * BitConverter, which gives big-endian values on a little-endian host.
 */
using System;
using System.IO;

namespace PureAudioPlayer.Base
{
    class BinaryReaderEx : BinaryReader
    {
        public BinaryReaderEx(Stream input)
            : base(input)
        { }

        /// <summary>
        /// Seeks relative to the current position and returns true only when the stream ends up
        /// exactly count bytes ahead of where it started.
        /// </summary>
        public Boolean SkipBytes(Int64 count)
        {
            Int64 position = BaseStream.Position;
            return ((position + count) == BaseStream.Seek(count, SeekOrigin.Current));
        }

        public Int16 ReadInt16R()
        {
            // If fewer bytes remain than needed, ReadBytes returns a shorter array and
            // BitConverter throws ArgumentException. The same holds for every *R method below.
            var data = ReadBytes(2);
            Array.Reverse(data);
            return BitConverter.ToInt16(data, 0);
        }

        public Int32 ReadInt32R()
        {
            var data = ReadBytes(4);
            Array.Reverse(data);
            return BitConverter.ToInt32(data, 0);
        }

        public Int64 ReadInt64R()
        {
            var data = ReadBytes(8);
            Array.Reverse(data);
            return BitConverter.ToInt64(data, 0);
        }

        public UInt16 ReadUInt16R()
        {
            var data = ReadBytes(2);
            Array.Reverse(data);
            return BitConverter.ToUInt16(data, 0);
        }

        public UInt32 ReadUInt32R()
        {
            var data = ReadBytes(4);
            Array.Reverse(data);
            return BitConverter.ToUInt32(data, 0);
        }

        public UInt64 ReadUInt64R()
        {
            var data = ReadBytes(8);
            Array.Reverse(data);
            return BitConverter.ToUInt64(data, 0);
        }

        public Double ReadDoubleR()
        {
            var data = ReadBytes(8);
            Array.Reverse(data);
            return BitConverter.ToDouble(data, 0);
        }

        /// <summary>
        /// Each byte carries seven payload bits, most significant group first, and reading
        /// continues while the top bit is set. For example, 0x81 0x00 gives (1 &lt;&lt; 7) | 0 =
        /// 128.
        /// </summary>
        public UInt32 Read7Bit()
        {
            UInt32 currentByte = 0;
            UInt32 result = 0;

            do
            {
                currentByte = ReadByte();
                result = (result << 7) | (currentByte & 0x7F);
            } while ((currentByte & 0x80) > 0);

            return result;
        }

    }
}
