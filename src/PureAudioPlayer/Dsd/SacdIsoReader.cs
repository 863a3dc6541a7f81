/*
 * Plays an SACD disc image as a DSD WaveStream. The constructor finds the master TOC at sector
 * 510, first assuming 2048-byte sectors and then 2064-byte sectors with a 12-byte lead. It reads
 * disc text and identifiers, then the first area's TOC for sample rate, frame format, channels,
 * track tables and, for DST, the access index. Read drains the inherited overflow, then dequeues
 * frames that ReadSector builds from each sector's audio packets, decoding DST frames. _position
 * counts output bytes while _stream.Position is the offset in the image, and seeking or changing
 * track moves the stream to a sector and calls ClearOverflow.
 */
using NAudio.Wave;
using PureAudioPlayer.Base;
using System;
using System.Text;
using System.Linq;
using System.Linq.Expressions;

namespace PureAudioPlayer.Dsd
{
    sealed class SacdIsoReader : OverflowReader, IMetaInfo, IDataSize, IBytesPerSecond, ISourceInfo, ITrackNavigation
    {
        public SacdIsoReader(String filename)
            : this(new CachedFileStream(filename))
        {

        }

        #region Constructors

        /// <summary>
        /// The filename overload wraps a CachedFileStream. From here on the reader holds the stream
        /// and disposes it in Dispose.
        /// </summary>
        public SacdIsoReader(System.IO.Stream stream)
            : base()
        {
            if (stream == null)
                throw new ArgumentNullException();

            if (!stream.CanRead)
                throw new ArgumentException("Stream isn't readable.", nameof(stream));

            _stream = stream;
            _position = 0;
            _length = 0;

            // First attempt uses plain 2048-byte sectors, which puts the master TOC signature at
            // 510 * 2048 = 1044480.
            _blockSize = BlockSize1;
            _blockStartOffset = 0;

            var reader = _reader = new BinaryReaderEx(stream);
            stream.Position = TocOffset * _blockSize + _blockStartOffset;

            if ("SACDMTOC" != new String(reader.ReadChars(8)))
            {
                // Second attempt uses 2064-byte sectors whose payload starts 12 bytes in, so the
                // signature is read at 510 * 2064 + 12 = 1052652. Every later sector-to-byte
                // conversion uses this size and offset.
                _blockSize = BlockSize2;
                _blockStartOffset = 12;
                stream.Position = TocOffset * _blockSize + _blockStartOffset;

                if ("SACDMTOC" != new String(reader.ReadChars(8)))
                    throw new Exception("Isn't SACD iso file!");
            }

            reader.ReadBytes(2);
            reader.ReadBytes(6);
            _disks = reader.ReadUInt16R();
            _disk = reader.ReadUInt16R();
            reader.SkipBytes(4);
            var catalog = Encoding.UTF8.GetString(reader.ReadBytes(16)).Replace("\0", "").Trim();
            reader.SkipBytes(24);
            var area1Start = reader.ReadUInt32R();
            reader.ReadUInt32R();
            reader.ReadUInt32R();
            reader.ReadUInt32R();
            reader.ReadBytes(4);
            reader.ReadUInt16R();
            reader.ReadUInt16R();
            var discID = Encoding.UTF8.GetString(reader.ReadBytes(16)).Replace("\0", "").Trim();
            reader.ReadBytes(16);
            // Reads the year (big-endian), month and day. The DateTime constructor throws
            // ArgumentOutOfRangeException for a zero year, month or day, and that exception
            // escapes the constructor.
            _date = new DateTime(reader.ReadUInt16R(), reader.ReadByte(), reader.ReadByte());
            reader.ReadBytes(4);

            if (reader.ReadByte() > 0)
                ReadText(511);

            stream.Position = area1Start * _blockSize + _blockStartOffset;
            var areaSignature = new String(reader.ReadChars(8));
            if (("TWOCHTOC" != areaSignature) && ("MULCHTOC" != areaSignature))
                throw new Exception("Isn't SACD iso file!");

            reader.ReadBytes(2);
            reader.ReadUInt16R();
            reader.ReadBytes(4);
            reader.ReadUInt32R();

            // The byte is a multiplier of 705600, so a value of 4 gives 2822400 Hz.
            int sampleRate = 705600 * reader.ReadByte();

            SacdIsoFrameFormat format = (SacdIsoFrameFormat)(reader.ReadByte() & 0xF);
            _dst = SacdIsoFrameFormat.Dst == format;

            // Sets the per-sector payload for plain DSD: 2048 - 284 = 1764 bytes for Dsd_3in16,
            // 2048 - 32 = 2016 for Dsd_3in14 and the whole sector otherwise. With 2064-byte
            // sectors the subtraction starts from 2064.
            _blockDataSize = _blockSize - (SacdIsoFrameFormat.Dsd_3in16 == format ? 284 : SacdIsoFrameFormat.Dsd_3in14 == format ? 32 : 0);
            reader.ReadBytes(10);
            byte channels = reader.ReadByte();
            var dstDataSize = 0;

            if (_dst)
            {
                // cr is the ratio to 44100 Hz, 64 at 2822400 Hz. dstDataSize is the decoded frame
                // size in bytes and becomes the step of the access index.
                int cr = sampleRate / 44100;

                _dstDecoder = new DstDecoder(channels, cr);

                dstDataSize = DstDecoder.PacketBitsPerChannel * (cr / 8) * channels;
                _sourceInfo.Add("format", "DST");
            }

            reader.ReadBytes(31);
            byte minutes = reader.ReadByte();
            byte seconds = reader.ReadByte();
            byte frames = reader.ReadByte();
            reader.ReadByte();
            byte trackOffset = reader.ReadByte();
            byte trackCount = reader.ReadByte();
            reader.ReadBytes(2);
            uint startSector = reader.ReadUInt32R();
            uint endSector = reader.ReadUInt32R();
            reader.ReadByte();
            reader.ReadBytes(7);
            reader.ReadBytes(40);
            ushort textTableSector = reader.ReadUInt16R();
            reader.ReadUInt16R();
            ushort indexTableSector = reader.ReadUInt16R();
            reader.ReadBytes(10);
            reader.ReadUInt16R();
            reader.ReadUInt16R();
            reader.ReadUInt16R();
            reader.ReadUInt16R();

            int bitsPerSample = 1;

            // One bit per sample per channel, so stereo at 2822400 Hz gives 2822400 * 2 / 8 =
            // 705600 bytes per second.
            _waveFormat = NAudio.Wave.WaveFormat.CreateCustomFormat(NAudio.Wave.WaveFormatEncoding.DSD, sampleRate, channels, sampleRate * channels * bitsPerSample / 8, channels * bitsPerSample, bitsPerSample);

            _secondsSpeed = _waveFormat.AverageBytesPerSecond;
            // This gives the bytes per 1/75-second frame, 705600 / 75 = 9408 in that case. Both
            // speeds must be set before ReadTracksPosition2 and ReadSector convert times to byte
            // offsets.
            _framesSpeed = _waveFormat.AverageBytesPerSecond / 75;

            ReadTracksPosition1(area1Start + 1, trackCount);
            ReadTracksPosition2(area1Start + 2, trackCount);

            if (textTableSector > 0)
                ReadTracksText(area1Start + textTableSector, trackCount);

            // startSector is passed so the index stores blocks relative to the first audio sector,
            // which is how the Position setter uses them.
            if (indexTableSector > 0 && _dst)
                ReadIndexTable(area1Start + indexTableSector, dstDataSize, startSector);

            _dataStartPosition = startSector * _blockSize + _blockStartOffset;
            _dataEndPosition = (endSector + 1) * _blockSize + _blockStartOffset;

            // DST frames vary in size, so the length comes from the play time: 2:00 at 2822400 Hz
            // stereo gives 120 * 2822400 / 8 * 2 = 84672000 bytes. Plain DSD uses whole sectors
            // times their payload, with endSector counted inclusively through the + 1 above.
            if (SacdIsoFrameFormat.Dst == format)
                _length = (long)(((decimal)(minutes * 60 + seconds) + (decimal)frames / 75) * sampleRate / 8 * channels);
            else
                _length = (_dataEndPosition - _dataStartPosition) / _blockSize * _blockDataSize;

            stream.Position = _dataStartPosition;

            if (_date.Year > 0)
                _sourceInfo.Add("Made", _date.ToShortDateString());

            var ualbum = _texts.ContainsKey(SacdIsoText.AlbumArtist) ? _texts[SacdIsoText.AlbumArtist] : String.Empty;

            // Catalog info is added only when the disc ID differs from the album artist text and
            // at least one identifier is non-blank. The comparison uses copies with spaces
            // removed. When one is a prefix of the other, a single "Catalog number" entry is
            // stored, so an empty disc ID with catalog "AB 12" stores "AB 12". Otherwise each
            // non-blank value is stored, under "Catalog number" if the other is blank and as "Disc
            // CN" and "Album CN" if not.
            if (discID != ualbum && (!String.IsNullOrWhiteSpace(discID) || !String.IsNullOrWhiteSpace(catalog)))
            {
                var udiscid = discID.Replace(" ", "");
                var ucatalog = catalog.Replace(" ", "");
                var ukey = "Catalog number";

                if (udiscid == ucatalog || udiscid.StartsWith(ucatalog) || ucatalog.StartsWith(udiscid))
                    _sourceInfo.Add(ukey, ucatalog.StartsWith(udiscid) ? catalog : discID);
                else
                {
                    if (!String.IsNullOrWhiteSpace(discID))
                        _sourceInfo.Add(String.IsNullOrWhiteSpace(catalog) ? ukey : "Disc CN", discID);

                    if (!String.IsNullOrWhiteSpace(catalog))
                        _sourceInfo.Add(String.IsNullOrWhiteSpace(discID) ? ukey : "Album CN", catalog);
                }
            }
        }
        #endregion

        #region Common methods

        /// <summary>
        /// Reads the disc text block: a signature, 8 skipped bytes, then sixteen big-endian offsets
        /// from the block start, each pointing to a NUL-terminated string. A zero offset means that
        /// string is absent.
        /// </summary>
        void ReadText(int sector)
        {
            _stream.Position = sector * _blockSize + _blockStartOffset;
            var startPosition = _stream.Position;

            if ("SACDText" != new String(_reader.ReadChars(8)))
                throw new Exception("Can't read SACDText!");

            _reader.ReadBytes(8);

            var offsets = new UInt16[16];

            for (int i = 0; i < offsets.Length; i++)
                offsets[i] = _reader.ReadUInt16R();

            for (int i = 0; i < offsets.Length; i++)
            {
                UInt16 offset = offsets[i];

                if (offset > 0)
                {
                    _stream.Position = startPosition + offset;

                    // Each byte becomes one char directly, and reading stops at NUL or after half
                    // a sector's worth of characters.
                    Char[] chars = new Char[_blockSize >> 1];
                    Int32 count = 0;
                    Byte value;

                    while (((value = _reader.ReadByte()) != 0) && count < chars.Length)
                        chars[count++] = (Char)value;

                    // Maps slot i to a key by adding i % 4 * 2 + i % 8 / 4 to AlbumTitle for slots
                    // 0-7 and to DiskTitle for slots 8-15. Slot 1 gives AlbumArtist, slot 5
                    // AlbumArtistPhonetic and slot 9 DiskArtist. "SACD" is stripped from every
                    // value.
                    _texts.Add((i < 8 ? SacdIsoText.AlbumTitle : SacdIsoText.DiskTitle) + i % 4 * 2 + i % 8 / 4, new String(chars, 0, count).Replace("SACD", String.Empty).Trim());
                }
            }
        }

        /// <summary>
        /// Reads one big-endian start sector per track and converts it to a byte offset in the
        /// image. The track array is created by whichever table reader runs first and keeps that
        /// size.
        /// </summary>
        void ReadTracksPosition1(UInt32 sector, Byte count)
        {
            _stream.Position = sector * _blockSize + _blockStartOffset;

            if ("SACDTRL1" != new String(_reader.ReadChars(8)))
                throw new Exception("Can't read SACDTRL1!");

            if (_tracks == null)
                _tracks = new Track[count];

            for (int number = 0; number < count; number++)
            {
                if (_tracks[number] == null)
                    _tracks[number] = new Track(number + 1);

                _tracks[number].StartPosition = _reader.ReadUInt32R() * _blockSize + _blockStartOffset;
            }
        }

        /// <summary>
        /// Each 4-byte entry holds minutes, seconds and frames, and the fourth byte is ignored. A
        /// second table with the same layout, 1020 bytes past the signature, holds the track
        /// lengths.
        /// </summary>
        void ReadTracksPosition2(UInt32 sector, Byte count)
        {
            _stream.Position = sector * _blockSize + _blockStartOffset;

            if ("SACDTRL2" != new String(_reader.ReadChars(8)))
                throw new Exception("Can't read SACDTRL2!");

            var startPosition = _stream.Position;

            if (_tracks == null)
                _tracks = new Track[count];

            for (int number = 0; number < count; number++)
            {
                if (_tracks[number] == null)
                    _tracks[number] = new Track(number + 1);

                var data = _reader.ReadBytes(4);
                Byte minutes = data[0];
                Byte seconds = data[1];
                Byte frames = data[2];

                // Converts to ticks at 600000000 per minute, 10000000 per second and 10000000 / 75
                // per frame, so 1:02:15 gives 622000000 ticks, or 62.2 seconds. LengthPosition
                // gets the same time as an output byte offset through the speeds.
                _tracks[number].Start = new TimeSpan(minutes * 600000000L + seconds * 10000000L + frames * 10000000L / 75);
                _tracks[number].LengthPosition = (minutes * 60 + seconds) * _secondsSpeed + frames * _framesSpeed;
            }

            _stream.Position = startPosition + 1020;

            for (int number = 0; number < count; number++)
            {
                var data = _reader.ReadBytes(4);
                Byte minutes = data[0];
                Byte seconds = data[1];
                Byte frames = data[2];

                _tracks[number].Length = new TimeSpan(minutes * 600000000L + seconds * 10000000L + frames * 10000000L / 75);
            }
        }

        /// <summary>
        /// Reads per-track text: big-endian offsets from the sector start, then at each offset a
        /// little-endian entry count followed by entries made of a type byte and a NUL-terminated
        /// string.
        /// </summary>
        void ReadTracksText(UInt32 sector, Int32 count)
        {
            _stream.Position = sector * _blockSize + _blockStartOffset;

            if ("SACDTTxt" != new String(_reader.ReadChars(8)))
                throw new Exception("Can't read SACDTTxt!");

            var offsets = new UInt16[count];

            for (int i = 0; i < offsets.Length; i++)
                offsets[i] = _reader.ReadUInt16R();

            if (_tracks == null)
                _tracks = new Track[count];

            for (int i = 0; i < offsets.Length; i++)
            {
                UInt16 offset = offsets[i];

                if (offset > 0)
                {
                    if (_tracks[i] == null)
                        _tracks[i] = new Track(i + 1);

                    int startPosition = offset;

                    if (_blockSize == BlockSize2)
                    {
                        // The offsets assume 2048-byte sectors, so each whole sector crossed is
                        // widened to 2064; offset 2100 becomes 2064 + 52 = 2116.
                        int correction = offset / BlockSize1;
                        startPosition = _blockSize * correction + offset - correction * BlockSize1;
                    }

                    _stream.Position = sector * _blockSize + startPosition + _blockStartOffset;
                    UInt32 textCount = _reader.ReadUInt32();

                    while (textCount-- > 0)
                    {
                        var type = (SacdIsoTrackDataType)_reader.ReadByte();
                        Char[] chars = new Char[_blockSize >> 1];
                        Int32 length = 0;
                        Byte value;

                        while (((value = _reader.ReadByte()) != 0) && length < chars.Length)
                            chars[length++] = (Char)value;

                        // Skips the zero padding after the string, then steps back one byte so the
                        // next entry's type byte is read first.
                        while (value == 0)
                            value = _reader.ReadByte();
                        _stream.Seek(-1, System.IO.SeekOrigin.Current);
                        _tracks[i].Data.Add(type, new String(chars, 0, length).Trim());
                    }
                }
            }
        }

        /// <summary>
        /// An access-index entry: Block is a sector relative to the first audio sector, and Offset
        /// is the output byte offset where that group of frames starts.
        /// </summary>
        struct FrameIndex
        {
            internal UInt32 Block;
            internal Int64 Offset;
        }

        void ReadIndexTable(UInt32 sector, Int32 frameSize, UInt32 offset)
        {
            _stream.Position = sector * _blockSize + _blockStartOffset;
            var startPosition = _stream.Position;

            if ("SACD_ACC" != new String(_reader.ReadChars(8)))
                throw new Exception("Can't read SACD_ACC!");

            ushort frameCount = _reader.ReadUInt16R();
            byte stepSize = _reader.ReadByte();
            _reader.SkipBytes(5);
            _framesIndex = new FrameIndex[frameCount];

            var index = new FrameIndex();
            int count = 0;
            var data = new Byte[5];

            for (int i = 0; i < frameCount; i++)
            {
                count = 0;

                while (count < 5)
                {
                    data[count++] = _reader.ReadByte();

                    // With 2064-byte sectors, the reader jumps 16 bytes to the next sector's
                    // payload after every 2048 payload bytes, so one entry may span two sectors.
                    if (_blockSize == BlockSize2 && (_stream.Position - startPosition) == BlockSize1)
                    {
                        _stream.Position += 16;
                        startPosition = _stream.Position;
                    }

                    if (count == 5)
                    {
                        // Only the last three bytes form the big-endian sector number, so 01 02 03
                        // with start sector 0x010000 gives block 0x203 = 515. Offset starts at 0
                        // and grows by stepSize * frameSize per entry.
                        index.Block = ((UInt32)data[2] << 16 | (UInt32)data[3] << 8 | (UInt32)data[4]) - offset;
                        _framesIndex[i] = index;
                        index.Offset += stepSize * frameSize;
                        break;
                    }
                }
            }
        }
        #endregion

        #region WaveClasses

        public override NAudio.Wave.WaveFormat WaveFormat
        {
            get { return _waveFormat; }
        }

        public override long Length
        {
            get { return _length; }
        }

        public override long Position
        {
            get
            {
                return _position;
            }
            set
            {
                if (value < 0)
                    value = 0;

                if (value > _length)
                    value = _length;

                // block stays -1 when no suitable index entry is found, and the check below turns
                // that into end of data.
                long block = -1;

                if (_dst)
                {
                    if (_framesIndex != null)
                    {
                        // With the index, moving forward picks the first entry at or after the
                        // target and moving back picks the last entry at or before it. _position
                        // therefore snaps to that entry's Offset rather than the requested value.
                        var forward = _position < value;
                        int i = forward ? 0 : _framesIndex.Length - 1;

                        while ((forward && i < _framesIndex.Length) || (!forward && i >= 0))
                        {
                            var frame = _framesIndex[i];

                            if ((forward && frame.Offset >= value) || (!forward && frame.Offset <= value))
                            {
                                block = frame.Block;
                                _position = frame.Offset;
                                break;
                            }

                            i += forward ? 1 : -1;
                        }
                    }
                    else
                    {
                        // Without an index, the sector is estimated in proportion: sectors
                        // consumed so far against output bytes so far, or the whole data area
                        // against _length when nothing has played yet. At _position 0 with 1000
                        // sectors, half of _length maps to sector 500.
                        long totalBlocks = ((_position > 0 ? _stream.Position : _dataEndPosition) - _dataStartPosition) / _blockSize;
                        block = value * totalBlocks / (_position > 0 ? _position : _length);
                        _position = value;
                    }
                }
                else
                {
                    // Plain DSD snaps down to a sector boundary: with 1764-byte payloads, 5000
                    // becomes sector 2 and _position 3528.
                    block = value / _blockDataSize;
                    _position = block * _blockDataSize;
                }

                if (block >= 0)
                    _stream.Position = _dataStartPosition + block * _blockSize;

                if (_stream.Position > _dataEndPosition || block == -1)
                {
                    _stream.Position = _dataEndPosition;
                    _position = _length;
                }

                // Buffered frames and the overflow tail belong to the old position and are
                // discarded.
                ClearOverflow();
            }
        }

        protected override void ClearOverflow()
        {
            base.ClearOverflow();
            // Also drops the partial frame and the queued frames, so only sectors read after this
            // point produce output.
            _frame = new byte[0];
            _frames.Clear();
        }
        #endregion

        #region ITrackNavigation, IMetaInfo

        public Byte TrackCount
        {
            get { return (Byte)(_tracks == null ? 1 : _tracks.Length); }
        }

        public FileInfo FileInfo
        {
            get
            {
                FileInfo fileinfo = new FileInfo();

                if (_texts.ContainsKey(SacdIsoText.AlbumTitle))
                    fileinfo.Title = _texts[SacdIsoText.AlbumTitle];

                if (_texts.ContainsKey(SacdIsoText.AlbumArtist))
                    fileinfo.Artist = _texts[SacdIsoText.AlbumArtist];

                fileinfo.Year = fileinfo.YearPublish = (Int16)_date.Year;

                if (_disks > 1)
                    fileinfo.Disk = _disk.ToString() + "/" + _disks.ToString();

                return fileinfo;
            }
        }

        public TrackInfo TrackInfo
        {
            get
            {
                var track = GetCurrentTrack()[1];
                return track != null ? track.TrackInfo : null;
            }
        }

        public TrackInfo[] TracksInfo
        {
            get { return _tracks.Select(p => p.TrackInfo).ToArray(); }
        }

        /// <summary>
        /// Returns the previous, current and next tracks by comparing their start offsets with
        /// _stream.Position, and the first track counts as current even before its start. Tracks
        /// starting at 100, 500 and 900 with the stream at 600 give track 1, track 2 and track 3.
        /// </summary>
        Track[] GetCurrentTrack()
        {
            var result = new Track[3];

            if (_tracks != null)
                for (int i = 0; i < _tracks.Length; i++)
                {
                    var track = _tracks[i];

                    if (i != 0 && track.StartPosition > _stream.Position)
                        break;

                    result[0] = result[1];
                    result[1] = track;
                    result[2] = i + 1 < _tracks.Length ? _tracks[i + 1] : null;
                }

            return result;
        }

        /// <summary>
        /// DST jumps straight to the track's start sector and output offset. Plain DSD goes through
        /// CurrentTime, which sets Position and so snaps to a sector.
        /// </summary>
        void SetTrack(Track track)
        {
            if (_dst)
            {
                _stream.Position = track.StartPosition;
                _position = track.LengthPosition;
                ClearOverflow();
            }
            else
                CurrentTime = track.Start;
        }

        public Boolean Prev()
        {
            var tracks = GetCurrentTrack();

            if (tracks[0] != null)
            {
                SetTrack(tracks[0]);
                return true;
            }

            return false;
        }

        public Boolean Next()
        {
            var tracks = GetCurrentTrack();

            if (tracks[2] != null)
            {
                SetTrack(tracks[2]);
                return true;
            }

            return false;
        }

        public Boolean Track(Int32 number)
        {
            if (number >= 1 && number <= _tracks.Length)
            {
                SetTrack(_tracks[number - 1]);
                return true;
            }

            return false;
        }
        #endregion

        #region Private Methods For Decoding
        public Int64 DataSize
        {
            get { return _dataEndPosition - _dataStartPosition; }
        }

        /// <summary>
        /// Parses one sector into frames. At the end of the data it first queues any half-built
        /// frame and returns true, and returns false only when nothing is left.
        /// </summary>
        internal Boolean ReadSector()
        {
            if (_stream == null || (_stream.Position >= _dataEndPosition))
            {
                if (_frame.Length > 0)
                {
                    _frames.Enqueue(_frame);
                    _frame = new byte[0];
                    return true;
                }

                return false;
            }

            var startSectorPosition = _stream.Position;

            var header = _reader.ReadByte();
            // In the header byte, bit 0 marks DST, bits 2-4 count frame-info entries and bits 5-7
            // count packets.
            Boolean dstEncoded = (header & 0x1) == 1;
            Int32 frameInfoCount = (header >> 2) & 7;
            Int32 countOfPackets = (header >> 5) & 7;

            var newFramePackets = new Boolean[countOfPackets];
            var packetDataTypes = new Int32[countOfPackets];
            var packetLengths = new Int32[countOfPackets];

            for (int i = 0; i < countOfPackets; i++)
            {
                var data = _reader.ReadBytes(2);

                // Each 2-byte packet header uses bit 7 to start a new frame, bits 3-5 for the type
                // and 11 bits for the length. For example, 0x93 0x40 starts a new frame of type 2
                // with (3 << 8) + 64 = 832 bytes.
                newFramePackets[i] = ((data[0] >> 7) & 1) == 1;
                packetDataTypes[i] = (data[0] >> 3) & 7;
                packetLengths[i] = ((data[0] & 0x07) << 8) + data[1];
            }

            if (dstEncoded)
            {
                // For DST only the last 4-byte frame-info entry is read, and its time sets
                // _position through the speeds.
                if (frameInfoCount > 1)
                    _stream.Seek(4 * (frameInfoCount - 1), System.IO.SeekOrigin.Current);

                if (frameInfoCount > 0)
                {
                    var data = _reader.ReadBytes(4);
                    Byte minutes = data[0];
                    Byte seconds = data[1];
                    Byte frames = data[2];

                    _position = (minutes * 60 + seconds) * _secondsSpeed + frames * _framesSpeed;
                }
            }
            else if (frameInfoCount == 1)
                _stream.Seek(3, System.IO.SeekOrigin.Current);

            for (int i = 0; i < countOfPackets; i++)
            {
                // Type 2 packets carry audio; packets of any other type are skipped by length.
                if (packetDataTypes[i] == 2)
                {
                    var packetSize = packetLengths[i];
                    var offset = _frame.Length;

                    // A new-frame packet queues the finished frame and starts a buffer the size of
                    // this packet, while a continuation grows the buffer. A continuation with no
                    // frame started, as after a seek, leaves _frame empty, so its bytes are
                    // skipped.
                    if (newFramePackets[i])
                    {
                        if (_frame.Length != 0)
                            _frames.Enqueue(_frame);

                        _frame = new byte[packetSize];
                        offset = 0;
                    }
                    else if (offset > 0)
                        System.Array.Resize(ref _frame, _frame.Length + packetSize);

                    if (_frame.Length > 0)
                    {
                        if (_stream.Read(_frame, offset, packetSize) != packetSize)
                            throw new Exception(String.Format("Can't read {0} bytes.", packetSize));
                    }
                    else
                        _stream.Seek(packetSize, System.IO.SeekOrigin.Current);

                    // Only plain DSD advances _position here, because DST takes its position from
                    // the frame times.
                    if (!_dst)
                        _position += packetSize;
                }
                else
                    _stream.Seek(packetLengths[i], System.IO.SeekOrigin.Current);
            }

            // Ends on the next sector start, skipping any bytes left after the packets.
            var lastValidPosition = startSectorPosition + _blockSize;

            if (_stream.Position != lastValidPosition)
                _stream.Position = lastValidPosition;

            return true;
        }
        #endregion

        #region Read method

        public override Int32 Read(byte[] buffer, Int32 offset, Int32 count)
        {
            // Returns 0 only when the stream is gone or the data area, overflow, queue and partial
            // frame are all used up.
            if (_stream == null || ((_stream.Position >= _dataEndPosition) && (!HasOverflow) && _frames.Count == 0 && _frame.Length == 0))
                return 0;

            // The pending tail goes out first, and if it fills the request the loop never runs.
            Int32 read = WriteFromOverflow(buffer, offset, count);

            while (read < count)
            {
                if (_frames.Count > 0)
                {
                    var frame = _frames.Dequeue();

                    if (_dst)
                        frame = _dstDecoder.Decode(frame);

                    // The overflow is empty here, because the loop continues only after the
                    // previous frame fit entirely, so the empty-overflow check in
                    // WriteWithOverflow holds. A frame larger than the remaining space leaves its
                    // tail for the next call.
                    read += WriteWithOverflow(frame, buffer, offset + read, count - read);
                }
                else if (!ReadSector())
                    break;
            }

            return read;
        }
        #endregion

        protected override void Dispose(Boolean disposing)
        {
            _stream?.Dispose();
            _stream = null;
            base.Dispose(disposing);
        }

        public void SetBytesPerSecond(Int32 bytesPerSecond)
        {
            if (_stream is IBytesPerSecond)
                (_stream as IBytesPerSecond).SetBytesPerSecond(bytesPerSecond);
        }

        public System.Collections.Generic.IDictionary<String, string> SourceInfo
        {
            get { return _sourceInfo; }
        }

        #region Collections

        System.Collections.Generic.IDictionary<String, String> _sourceInfo = new System.Collections.Generic.Dictionary<string, string>(1);
        System.Collections.Generic.IDictionary<SacdIsoText, String> _texts = new System.Collections.Generic.Dictionary<SacdIsoText, string>(16);

        /// <summary>
        /// _frame is the frame still being built, and _frames holds finished frames waiting for
        /// Read.
        /// </summary>
        Byte[] _frame = new Byte[0];
        System.Collections.Generic.Queue<Byte[]> _frames = new System.Collections.Generic.Queue<Byte[]>(2 * 3 + 1);
        #endregion

        #region Streams
        System.IO.Stream _stream;
        BinaryReaderEx _reader;
        #endregion

        #region Params


        NAudio.Wave.WaveFormat _waveFormat;

        Int64 _dataStartPosition;
        Int64 _dataEndPosition;
        /// <summary>
        /// _length and _position count output bytes, while _dataStartPosition and _dataEndPosition
        /// are byte offsets in the image that bound the audio sectors.
        /// </summary>
        Int64 _length;
        Int64 _position = 0;
        Boolean _dst;
        DateTime _date;

        UInt16 _disks;
        UInt16 _disk;

        Track[] _tracks;

        Int32 _blockSize;
        Int32 _blockStartOffset;
        Int32 _blockDataSize;

        DstDecoder _dstDecoder;

        FrameIndex[] _framesIndex;

        /// <summary>
        /// These are the sector sizes tried in order; the second has 16 extra bytes per sector, 12
        /// of them before the payload.
        /// </summary>
        const int BlockSize1 = 2048;
        const int BlockSize2 = 2064;

        Int64 _secondsSpeed;
        Int64 _framesSpeed;

        #endregion

        #region ConstsAndStructures
        const int TocOffset = 510;
        #endregion
    }
}
