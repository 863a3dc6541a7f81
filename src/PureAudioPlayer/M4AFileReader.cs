/*
 * Reads an MP4/M4A container box by box, collecting tags, codec details and the sample tables of
 * an audio track, then chooses one of two playback paths. When an ALAC decoder was built and the
 * tables convert into a frame index, Read decodes frames straight from the stream and Position
 * seeks by frame. Otherwise every call is passed to a MediaFoundationReader opened on the file
 * name, and the source stream is disposed. The constructor's parse loop feeds the Read* helpers,
 * ConvertFrames turns their tables into _frameIndex, and _frame and _position track the playback
 * cursor over that index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NAudio.Wave;
using PureAudioPlayer.Alac;
using PureAudioPlayer.Base;
using PureAudioPlayer.Tag;

namespace PureAudioPlayer
{
    /// <inheritdoc cref="WaveStream" />
    /// <inheritdoc cref="IDataSize" />
    /// <inheritdoc cref="IMetaInfo" />
    /// <inheritdoc cref="ISourceInfo" />
    /// <inheritdoc cref="IBytesPerSecond" />
    /// <summary>
    /// Reader для M4A
    /// </summary>
    // ReSharper disable once InconsistentNaming
    internal sealed class M4AFileReader : OverflowReader, IDataSize, IMetaInfo, ISourceInfo, IBytesPerSecond
    {
        /// <summary>
        /// Non-null only on the fallback path; Position, Read and Dispose test it to decide which
        /// path is active.
        /// </summary>
        private readonly MediaFoundationReader _mfreader;

        /// <summary>
        /// A box header is a 4-byte size followed by a 4-byte type.
        /// </summary>
        private const int HeaderSize = 0x8; // Size = 8

        /// <inheritdoc />
        public M4AFileReader(string fileName) : this(new CachedFileStream(fileName), fileName)
        {
        }

        /// <summary>
        /// Инициализация
        /// </summary>
        /// <param name="stream">Поток с данными файла M4A</param>
        /// <param name="fileName">Имя файла</param>
        public
            M4AFileReader(Stream stream, string fileName)
        {
            if (stream == null) throw new ArgumentNullException();
            if (!stream.CanRead) throw new ArgumentException("Stream isn't readable.", nameof(stream));

            _stream = stream;
            _reader = new BinaryReaderEx(stream);

            _fileName = fileName;

            // Box tables gathered by the parse loop and handed to ConvertFrames afterwards; audio
            // is true only while the current track's hdlr declared a sound handler.
            long _dataPosition = 0;
            var audio = false;
            ulong[] _chunkOffsets = null;
            uint[] _frameSizes = null;
            STSC[] _stscs = null;
            STTS[] _sttss = null;
            var _samples = 0L;

            // Stops once less than a full 8-byte header remains, so a trailing partial header is
            // never read.
            var length = stream.Length - HeaderSize;
            while ((stream.Position < length))
            {
                // A box size counts its own header, so subtracting 8 leaves the payload length;
                // e.g. size 0x20 gives 24 bytes after the type.
                var chunkLength = _reader.ReadUInt32R() - HeaderSize;
                var chunkType = Encoding.UTF8.GetString(_reader.ReadBytes(4));
                switch (chunkType)
                {
                    case "ftyp":
                        Encoding.UTF8.GetString(_reader.ReadBytes(4));
                        stream.Position += chunkLength - 4;
                        break;
                    case "meta":
                        var info = ReadMeta(_reader, stream.Position + chunkLength);
                        if (info != null)
                            info.Convert(out _fileInfo, out _trackInfo, out _trackCount);
                        break;
                    case "mdat":
                        // A stored size of 1 means a 64-bit size follows; the uint subtraction
                        // wraps and adding 8 back recovers 1. That 64-bit size counts 16 header
                        // bytes, so 2*HeaderSize is taken off. The sample data itself is skipped
                        // and only its start is kept.
                        var dataLength = chunkLength + HeaderSize == 1 ? (long)_reader.ReadUInt64R() - 2 * HeaderSize : chunkLength;
                        _dataPosition = stream.Position;
                        stream.Position += dataLength;
                        break;
                    // Container boxes: their payload is not skipped, so the next iteration reads
                    // their first child and the tree is walked as one flat sequence of boxes.
                    case "trak":
                    case "mdia":
                    case "minf":
                    case "stbl":
                    case "moov":
                    case "udta":
                        break;
                    case "hdlr":
                        ReadHdlr(_reader, chunkLength, out audio);
                        // Once an audio track's sample sizes were read, later tracks are not
                        // treated as audio, so their tables cannot overwrite the collected ones.
                        if (_frameSizes != null) audio = false;
                        break;
                    // Table boxes of non-audio tracks are skipped by their payload length.
                    case "stsd":
                        if (audio)
                            ReadStsd(_reader, chunkLength);
                        else
                            stream.Position += chunkLength;
                        break;
                    case "stts":
                        if (audio)
                            ReadStts(_reader, chunkLength, out _samples, out _sttss);
                        else
                            stream.Position += chunkLength;
                        break;
                    case "stsc":
                        if (audio)
                            ReadStsc(_reader, chunkLength, out _stscs);
                        else
                            stream.Position += chunkLength;
                        break;
                    case "stsz":
                        if (audio)
                            ReadStsz(_reader, chunkLength, out _frameSizes);
                        else
                            stream.Position += chunkLength;
                        break;
                    case "stco":
                    case "co64":
                        if (audio)
                            ReadStco(_reader, chunkLength, chunkType == "co64", out _chunkOffsets);
                        else
                            stream.Position += chunkLength;
                        break;
                    default:
                        stream.Position += chunkLength;
                        break;
                }
            }
            // DataSize is the sum of compressed frame sizes; it stays 0 when stsz used a constant
            // size and no per-frame table was built.
            if (_frameSizes != null && _frameSizes.Length > 0)
            {
                _dataSize = 0;
                foreach (var size in _frameSizes)
                    _dataSize += size;
            }

            // The direct path needs a decoder from an alac sample entry, a nonzero sample total
            // from stts and a successful ConvertFrames; anything else, including AAC or MP3
            // content, goes to MediaFoundation.
            if (_alacDecoder != null && _samples > 0 && ConvertFrames(_stscs, _sttss, _chunkOffsets, _frameSizes))
            {
                _sourceWaveFormat = _alacDecoder.SourceWaveFormat;
                _waveFormat = _alacDecoder.WaveFormat;
                // Length is in decoded bytes, e.g. 441000 samples with BlockAlign 4 gives 1764000.
                _length = _samples * _waveFormat.BlockAlign;
                // Parsing left the stream past the last box, so it is moved back to the start of
                // the mdat payload; Read still seeks to each frame's own offset when it differs.
                _stream.Position = _dataPosition;
            }
            else
            {
                // MediaFoundation opens the file by name, so this path depends on _fileName rather
                // than on the passed stream.
                _mfreader = new MediaFoundationReader(_fileName);

                _sourceWaveFormat = _waveFormat = _mfreader.WaveFormat;
                _length = _mfreader.Length;

                // The parsing stream is no longer needed; nulling it leaves SetBytesPerSecond with
                // nothing to forward to.
                _stream.Dispose();

                _stream = null;
            }
        }

        /// <summary>
        /// One entry of _frameIndex: Offset is the absolute byte position of the compressed frame,
        /// Size its byte length, Samples its decoded sample count and SamplesOffset the running
        /// sample index at its start.
        /// </summary>
        internal struct Frame
        {
            internal int Size;
            internal int Samples;
            internal long Offset;
            internal long SamplesOffset;
        }
        /// <summary>
        /// A sample-to-chunk run: chunks First to Last, 1-based and inclusive, each hold
        /// FramesCount frames; Last is filled in afterwards by ReadStsc and ConvertFrames.
        /// </summary>
        internal struct STSC
        {
            internal uint First;
            internal uint Last;
            internal uint FramesCount;
            internal uint Id;
        }
        /// <summary>
        /// A time-to-sample run: Count consecutive frames of Delta samples each.
        /// </summary>
        internal struct STTS
        {
            internal int Count;
            internal uint Delta;
        }

        private readonly Dictionary<string, string> _sourceInfo = new Dictionary<string, string>(1);
        /// <summary>
        /// Stays 1 unless the meta info is converted and overwrites it.
        /// </summary>
        private readonly byte _trackCount = 1;
        /// <inheritdoc cref="IMetaInfo.FileInfo" />
        public FileInfo FileInfo => _fileInfo;
        /// <inheritdoc cref="IMetaInfo.TrackInfo" />
        public TrackInfo TrackInfo => _trackInfo;
        /// <inheritdoc cref="IMetaInfo.TracksInfo" />
        public TrackInfo[] TracksInfo => null;
        /// <inheritdoc cref="IMetaInfo.TrackCount" />
        public byte TrackCount => _trackCount;

        /// <inheritdoc cref="ISourceInfo.SourceInfo" />
        public IDictionary<string, string> SourceInfo => _sourceInfo;

        /// <inheritdoc cref="WaveStream.WaveFormat" />
        public override WaveFormat WaveFormat => _waveFormat;
        /// <inheritdoc cref="Stream.Length" />
        public override long Length => _length;
        /// <inheritdoc cref="Stream.Position" />
        public override long Position
        {
            get => _mfreader?.Position ?? _position;
            set
            {
                if (_mfreader != null)
                {
                    _mfreader.Position = value;
                    return;
                }

                // On the direct path the byte target is clamped to 0..Length, rounded up to a
                // whole block, turned into a sample index and snapped to a frame start by scanning
                // from the current frame.
                if (value < 0) value = 0;
                // Rounds up to a block multiple, e.g. with BlockAlign 4 a target of 10 becomes 12
                // and 12 stays 12.
                value = (value + _waveFormat.BlockAlign - 1) / _waveFormat.BlockAlign * _waveFormat.BlockAlign;
                if (value > _length)
                    value = _length;
                // An equal target counts as backward, so seeking to the current position scans
                // backward and lands on the frame at or before it.
                var forward = _position < value;
                value /= _waveFormat.BlockAlign;
                // A backward scan starts at the current frame but not past the last entry, since
                // after the end _frame equals _frameIndex.Length.
                var frame = forward ? _frame : Math.Min(_frame, _frameIndex.Length - 1);
                while ((forward && frame < _frameIndex.Length) || ((!forward) && frame >= 0))
                {
                    var f = _frameIndex[frame];
                    // Forward scans take the first frame starting at or after the target, backward
                    // scans the first at or before it. E.g. frames every 4096 samples, BlockAlign
                    // 4, current position 0, target 20000 bytes is sample 5000: frames 0 and 1
                    // start before it, frame 2 at 8192 is chosen, giving 32768 bytes.
                    if (!forward || f.SamplesOffset >= value)
                        if (forward || f.SamplesOffset <= value)
                        {
                            _frame = frame;
                            _position = f.SamplesOffset * _waveFormat.BlockAlign;
                            ClearOverflow();
                            return;
                        }
                    frame += forward ? 1 : -1;
                }
                // Reached only when no frame qualified, e.g. a forward target after the last
                // frame's start; the cursor is parked at the end and Read then returns 0.
                _frame = _frameIndex.Length;
                _position = _length;
                ClearOverflow();
            }
        }

        /// <inheritdoc cref="IDataSize.DataSize" />
        public long DataSize => _dataSize;

        /// <inheritdoc cref="IBytesPerSecond.SetBytesPerSecond" />
        public void SetBytesPerSecond(int bytesPerSecond)
        {
            // In fallback mode _stream is null, so this does nothing.
            if (_stream is IBytesPerSecond)
                (_stream as IBytesPerSecond)?.SetBytesPerSecond(bytesPerSecond);
        }

        private readonly WaveFormat _sourceWaveFormat;
        /// <inheritdoc cref="WaveFileReader.SourceWaveFormat" />
        public WaveFormat SourceWaveFormat => _sourceWaveFormat;

        private readonly WaveFormat _waveFormat;
        private Stream _stream;
        private BinaryReaderEx _reader;

        private readonly FileInfo _fileInfo;
        private readonly TrackInfo _trackInfo;
        private readonly long _dataSize;
        private readonly long _length;
        private long _position;
        private readonly string _fileName;
        private AlacDecoder _alacDecoder;
        private Frame[] _frameIndex;
        private int _frame;

        /// <summary>
        /// Expands the stsc, stts, stco/co64 and stsz tables into one Frame per stsz entry. A
        /// missing table or inconsistent counts throw inside the try and yield false, which sends
        /// the constructor to MediaFoundation.
        /// </summary>
        private bool ConvertFrames(STSC[] _stscs, STTS[] _sttss, ulong[] _chunkOffsets, uint[] _frameSizes)
        {
            try
            {
                // The final stsc run has no successor to set its Last, so it is stretched to the
                // last chunk.
                _stscs[_stscs.Length - 1].Last = (uint)_chunkOffsets.Length;
                var stscId = 0;
                var stsc = _stscs[stscId++];

                var sttsId = 0;
                var stts = _sttss[sttsId++];

                _frameIndex = new Frame[_frameSizes.Length];

                // One Frame value is reused: Offset restarts at each chunk's offset, while
                // SamplesOffset keeps growing across chunks.
                Frame frame = new Frame();
                var sizeIndex = 0;
                var index = 0;

                for (var i = (uint)1; i <= (uint)_chunkOffsets.Length; i++)
                {
                    // Chunk numbers are 1-based as in stsc; passing the current run's Last moves
                    // to the next run.
                    if (i > stsc.Last)
                        stsc = _stscs[stscId++];

                    frame.Offset = (long)_chunkOffsets[i - 1];
                    var framesCount = stsc.FramesCount;
                    while (framesCount-- > 0)
                    {
                        var sample = stts.Delta;
                        // Each frame uses one count of the current stts run; the last run is kept
                        // once exhausted, so any further frames reuse its Delta.
                        if (--stts.Count <= 0 && sttsId < _sttss.Length)
                            stts = _sttss[sttsId++];

                        var frameSize = _frameSizes[sizeIndex++];
                        frame.Size = (int)frameSize;
                        frame.Samples = (int)sample;
                        _frameIndex[index++] = frame;

                        // Frames inside a chunk are stored back to back. E.g. one stsc run of 2
                        // frames, offsets [1000, 5000], sizes [10, 20, 30, 40] and stts (4, 4096)
                        // give frames at bytes 1000, 1010, 5000, 5030 with sample offsets 0, 4096,
                        // 8192, 12288.
                        frame.Offset += frameSize;
                        frame.SamplesOffset += sample;
                    }
                }
                return true;
            }
            catch
            {
            }
            return false;
        }
        /// <summary>
        /// Handles the version/flags prefix of the table boxes: the version byte goes to the
        /// callback, then the stream is moved to the box end however much the callback read, so a
        /// short or long read never shifts the next header.
        /// </summary>
        private void ReadBase(BinaryReaderEx reader, uint chunkLength, Action<byte> action)
        {
            var s = reader.BaseStream.Position;
            var versionAndFlags = reader.ReadBytes(4);
            action.Invoke(versionAndFlags[0]);
            var end = s + chunkLength;
            if (reader.BaseStream.Position != end)
                reader.BaseStream.Position = end;
        }
        private void ReadHdlr(BinaryReaderEx reader, uint chunkLength, out bool sound)
        {
            var snd = false;
            ReadBase(reader, chunkLength, version =>
            {
                // The callback runs after the 4 version/flag bytes, so this position is the box
                // end.
                var l = reader.BaseStream.Position + chunkLength - 4;

                reader.ReadUInt32R();
                // Only a handler type of soun marks the track as audio; the 12 skipped bytes come
                // before the name that fills the rest of the box.
                snd = Encoding.UTF8.GetString(reader.ReadBytes(4)) == "soun";
                reader.SkipBytes(12);

                var bufLength = (int)(l - reader.BaseStream.Position);
                if (bufLength > 0)
                    Encoding.UTF8.GetString(reader.ReadBytes(bufLength)).Trim('\0').Trim();
            });
            sound = snd;
        }
        private void ReadStsd(BinaryReaderEx reader, uint chunkLength)
        {
            ReadBase(reader, chunkLength, version =>
            {
                var entryCount = reader.ReadUInt32R();
                // More than one sample entry throws out of the constructor instead of falling back
                // to MediaFoundation.
                if (entryCount != 1) throw new Exception("Stsd many entities.");
                var boxLength = reader.ReadUInt32R() - HeaderSize;
                var dataFormat = Encoding.UTF8.GetString(reader.ReadBytes(4));
                _sourceInfo.Add("format", dataFormat.ToUpperInvariant());
                reader.SkipBytes(6);
                var dataReferenceIndex = reader.ReadUInt16R();
                // These reads step over the fixed fields of the audio sample entry so that its
                // child boxes come next.
                reader.SkipBytes(8);
                reader.ReadUInt16R();
                reader.ReadUInt16R();
                reader.SkipBytes(4);
                reader.ReadUInt32R();
                // The value read as dataReferenceIndex is used as the number of child boxes; each
                // is read whole into buf after its 4 version/flag bytes.
                for (var i = dataReferenceIndex; i > 0; i--)
                {
                    boxLength = reader.ReadUInt32R() - HeaderSize;
                    dataFormat = Encoding.UTF8.GetString(reader.ReadBytes(4));
                    reader.SkipBytes(4);
                    boxLength -= 4;
                    var buf = reader.ReadBytes((int)boxLength);
                    if (dataFormat == "esds" && boxLength > 0)
                    {
                        var index = 1; // ES descriptor: tag, size, ES_ID, flags, then the decoder config descriptor's tag, size, object type
                        // Descriptor sizes use 7 bits per byte, with 0x80 meaning another byte
                        // follows. E.g. buf 03 80 80 80 25 00 01 00 04 80 80 80 17 40: this loop
                        // leaves index 5, adding 3 lands on the 04 tag at 8, the next loop stops
                        // on 17 at 12, and buf[13] = 0x40 is the object type.
                        while ((buf[index++] & 0x80) != 0) { }
                        index += 3;
                        while ((buf[++index] & 0x80) != 0) { }
                        // An unlisted object type keeps the upper-cased entry format.
                        var format = GetCodecName(buf[index + 1]);
                        if (format != null)
                            _sourceInfo["format"] = format;
                    }
                    else if (dataFormat == "alac")
                    {
                        // The decoder takes the alac box payload as its configuration; its
                        // presence later selects the direct decoding path.
                        _sourceInfo["format"] = dataFormat.ToUpperInvariant();
                        _alacDecoder = new AlacDecoder(buf);
                    }
                }
            });
        }
        /// <summary>
        /// Maps the esds object type byte to a display name; values not listed give null.
        /// </summary>
        private static string GetCodecName(byte type)
        {
            switch (type)
            {
                case 0x02:
                case 0x03:
                case 0x04:
                case 0x11:
                case 0x13:
                case 0x14:
                case 0x17:
                case 0x40:
                case 0x67:
                case 0x68:
                    return "AAC";
                case 0x69:
                case 0x6b:
                    return "MP3";
            }
            return null;
        }
        private void ReadStts(BinaryReaderEx reader, uint chunkLength, out long samples, out STTS[] sttss)
        {
            long _samples = 0;
            STTS[] _sttss = null;
            ReadBase(reader, chunkLength, (version) =>
            {
                var sttsCount = reader.ReadUInt32R();
                _sttss = new STTS[sttsCount];
                var stts = new STTS();
                for (long i = 0; i < sttsCount; i++)
                {
                    stts.Count = (int)reader.ReadUInt32R();
                    stts.Delta = reader.ReadUInt32R();
                    _sttss[i] = stts;
                    // The total is the sum of Count times Delta, computed as long; e.g. runs (100,
                    // 4096) and (1, 1000) give 410600 samples.
                    _samples += stts.Count * stts.Delta;
                }
            });
            samples = _samples;
            sttss = _sttss;
        }
        private void ReadStsc(BinaryReaderEx reader, uint chunkLength, out STSC[] stscs)
        {
            STSC[] _stscs = null;
            ReadBase(reader, chunkLength, version =>
            {
                var scount = reader.ReadUInt32R();
                _stscs = new STSC[scount];
                var stsc = new STSC();
                for (long i = 0; i < scount; i++)
                {
                    stsc.First = reader.ReadUInt32R();
                    stsc.FramesCount = reader.ReadUInt32R();
                    stsc.Id = reader.ReadUInt32R();
                    _stscs[i] = stsc;
                    // Each run ends one chunk before the next begins; e.g. runs starting at chunks
                    // 1 and 10 give Last 9 for the first, while the final run keeps Last 0 until
                    // ConvertFrames sets it.
                    if (i > 0)
                        _stscs[i - 1].Last = stsc.First - 1;
                }
            });
            stscs = _stscs;
        }
        private void ReadStsz(BinaryReaderEx reader, uint chunkLength, out uint[] frameSizes)
        {
            uint[] _frameSizes = null;
            ReadBase(reader, chunkLength, version =>
            {
                uint size = reader.ReadUInt32R();
                uint n = reader.ReadUInt32R();
                // A nonzero size means all frames share it and no table follows; frameSizes then
                // stays null, ConvertFrames fails and the constructor falls back to
                // MediaFoundation.
                if (size == 0)
                {
                    _frameSizes = new uint[n];
                    for (var i = 0; i < n; i++)
                        _frameSizes[i] = reader.ReadUInt32R();
                }
            });
            frameSizes = _frameSizes;
        }
        private void ReadStco(BinaryReaderEx reader, uint chunkLength, bool is64, out ulong[] chunkOffsets)
        {
            ulong[] _chunkOffsets = null;
            ReadBase(reader, chunkLength, version =>
            {
                var count = reader.ReadUInt32R();
                _chunkOffsets = new ulong[count];
                if (is64)
                {
                    for (var i = 0; i < count; i++)
                        _chunkOffsets[i] = reader.ReadUInt64R();
                }
                else
                {
                    // 32-bit offsets are widened to ulong so both box types fill the same table.
                    for (var i = 0; i < count; i++)
                        _chunkOffsets[i] = reader.ReadUInt32R() & 0xFFFFFFFFUL;
                }
            });
            chunkOffsets = _chunkOffsets;
        }

        /// <summary>
        /// Walks the children of a meta box up to length, remembering each item box's type as tag
        /// so the data box after it is assigned to the right field; ilst is entered rather than
        /// skipped.
        /// </summary>
        private ID3Info ReadMeta(BinaryReaderEx reader, long length)
        {
            var info = new ID3Info();
            // Skips the meta box's version and flags.
            reader.SkipBytes(4);
            string tag = null;
            while (reader.BaseStream.Position < length)
            {
                var l = (int)reader.ReadUInt32R() - HeaderSize;
                // Latin-1 maps each byte to one char, so a leading 0xA9 byte becomes U+00A9 and
                // can be trimmed below.
                var type = Encoding.Latin1.GetString(reader.ReadBytes(4));
                switch (type)
                {
                    case "hdlr":
                    case "free":
                    case "----":
                        reader.BaseStream.Position += l;
                        break;
                    case "data":
                        // Type 0 values are read as binary numbers and type 1 as UTF-8 text; any
                        // other type is skipped by its length.
                        var dataType = reader.ReadUInt32R();
                        reader.SkipBytes(4);
                        l -= 8;
                        if (dataType == 0)// type data
                        {
                            var buf = reader.ReadBytes(l);
                            switch (tag)
                            {
                                case "trkn":
                                    if (buf.Length == 8)
                                    {
                                        // Only the low byte of each 16-bit number is used, buf[3]
                                        // for the item number and buf[5] for the total, and zeros
                                        // leave the defaults.
                                        if (buf[3] > 0) info.TrackNumber = buf[3];
                                        if (buf[5] > 0) info.TrackCount = buf[5];
                                    }
                                    break;
                                case "disk":
                                    if (buf.Length >= 6)
                                    {
                                        if (buf[3] > 0) info.DiskNumber = buf[3];
                                        if (buf[5] > 0) info.DiskCount = buf[5];
                                    }
                                    break;
                            }
                        }
                        else if (dataType == 1) // type text
                        {
                            var text = Encoding.UTF8.GetString(reader.ReadBytes(l))?.Trim();
                            switch (tag)
                            {
                                case "alb":
                                    info.Album = text;
                                    break;
                                case "nam":
                                    info.Title = text;
                                    break;
                                case "art":
                                    info.Artist = text;
                                    break;
                                case "aart":
                                    info.AlbumArtist = text;
                                    break;
                                case "day":
                                    // A value that is not a plain number, such as a full date,
                                    // fails to parse and leaves Year 0.
                                    short.TryParse(text, out info.Year);
                                    break;
                            }
                        }
                        else reader.SkipBytes(l);
                        break;
                    case "ilst":
                        break;
                    default:
                        // Any other box type becomes the current tag with the 0xA9 prefix removed
                        // and lower-cased, e.g. ©nam becomes nam and aART becomes aart.
                        tag = type.TrimStart('\u00A9').ToLower();
                        break;
                }
            }
            return info;
        }

        /// <inheritdoc cref="OverflowReader.Read" />
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_mfreader != null)
                return _mfreader.Read(buffer, offset, count);
            
            // The direct path returns 0 once the cursor is at the end and HasOverflow reports
            // nothing pending.
            if (_stream == null || (_position >= _length && !HasOverflow))
                return 0;
            
            // Whole frames are read and decoded until count is met; WriteWithOverflow's return
            // value is what is added, and the seek is skipped when the next frame already follows
            // the previous one.
            var wrote = WriteFromOverflow(buffer, offset, count);
            while (wrote < count && _frame < _frameIndex.Length)
            {
                var f = _frameIndex[_frame++];
                if (_stream.Position != f.Offset)
                    _stream.Position = f.Offset;
                var data = _reader.ReadBytes(f.Size);
                var outdata = _alacDecoder.Decode(data, f.Samples);
                wrote += WriteWithOverflow(outdata, buffer, offset + wrote, count - wrote);
            }
            // _position counts bytes handed out, while _frame already points at the next frame to
            // decode.
            _position += wrote;
            return wrote;
        }

        /// <inheritdoc cref="WaveStream.Dispose(bool)" />
        protected override void Dispose(bool disposing)
        {
            // Either member may be null depending on the path; nulling _stream makes later
            // direct-path Read calls return 0.
            _mfreader?.Dispose();

            _stream?.Dispose();
            _stream = null;

            base.Dispose(disposing);
        }
    }
}
