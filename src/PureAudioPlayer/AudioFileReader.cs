/*
 * Wraps one audio file as a single WaveStream. The constructor picks a format-specific reader from
 * the file name's suffix, rejects encodings other than PCM, IEEE float and DSD, reads ID3 tags for
 * some formats, and attaches cue-sheet track data from a side file or from the reader itself.
 * Metadata, track lists and navigation come from the first available source in a fixed order: SACD
 * ISO reader, cue sheet, the inner reader's own metadata, then the tags. Reads go through Read,
 * which serves buffered overflow bytes first and fills with silence while the inner reader is
 * busy; every seek first runs BeginSeek, which can pre-read one block into that overflow buffer.
 * _lock guards the inner stream's properties and disposal, _readLock serializes reads and
 * repositioning, and the stopwatch object is always locked before _overflowLock where both are
 * held.
 */
using System;
using System.Diagnostics;
using System.IO;
using NAudio.Wave;
using PureAudioPlayer.Alac;
using PureAudioPlayer.Base;
using PureAudioPlayer.Dsd;
using PureAudioPlayer.Tag;

namespace PureAudioPlayer
{
        /// <summary>
        /// The overflow members (HasOverflow, WriteWithOverflow, WriteFromOverflow, ClearOverflow,
        /// _overflowLock) come from OverflowReader; here they hold a block read just before a seek,
        /// which Read hands out before touching the inner reader again.
        /// </summary>
        public sealed class AudioFileReader: OverflowReader, IMetaInfo, ISourceInfo, ITrackNavigation, IDataSize
        {
                private readonly string                  _fileName;
                private readonly string                  _cueError;
                /// <summary>
                /// Chosen once by the constructor and set to null by Dispose, which is why
                /// BeginSeek and Read test it for null.
                /// </summary>
                private          WaveStream              _readerStream;
                /// <summary>
                /// Captured after any Extensible-to-PCM relabel; WaveFormat returns it without
                /// taking a lock.
                /// </summary>
                private readonly WaveFormat              _waveFormat;
                private readonly bool                    _isDSD;
                private readonly object                   _lock        = new object();
                /// <summary>
                /// Measures how long reads have been answered with silence around a seek; Read
                /// resumes real reads once it is stopped or has run past 100 ms (200 ms for DSD).
                /// The object also serves as a lock, always taken before _overflowLock.
                /// </summary>
                private readonly Stopwatch                _stopwatch   = new Stopwatch();
                /// <summary>
                /// Stays -1 until the first Read sizes it from the format; while it is -1,
                /// BeginSeek does no pre-read.
                /// </summary>
                private volatile int                      _bufferSize  = -1;
                /// <summary>
                /// Milliseconds Read waits for _readLock before falling back to overflow data or
                /// silence.
                /// </summary>
                private volatile int                      _bufferDelay = -1;
                private readonly CueFileReader           _cueReader;
                /// <summary>
                /// Last exception thrown by the inner reader's Read; Read returns 0 when it stores
                /// one.
                /// </summary>
                private volatile Exception               _exception;
                /// <summary>
                /// Set by the first failed pre-read and never cleared, so BeginSeek stops
                /// pre-reading for the rest of this instance.
                /// </summary>
                private volatile bool                    _preReadError;
                private FileInfo                         _fileInfo;
                private TrackInfo                        _trackInfo;
                private TrackInfo[]                      _tracksInfo;
                /// <summary>
                /// Null means not yet determined; the constructor sets it when tags are read, and
                /// TrackCount fills it lazily otherwise.
                /// </summary>
                private byte?                            _trackCount;
                private readonly object                  _readLock    = new object();
                /// <summary>
                /// Audio byte count with tag bytes removed, computed only for WAV, AIFF, MP3 and
                /// Media Foundation readers and left 0 for the rest; DataSize prefers the inner
                /// reader's own IDataSize.
                /// </summary>
                private readonly long                    _dataSize;
                private System.Collections.Generic.IDictionary<string, string> _sourceInfo;

                /// <summary>
                /// Each extension here has its own branch in the constructor; any other name falls
                /// through to MediaFoundationReader.
                /// </summary>
                public static string[] Files =
                {
                                ".flac", ".mp3", ".m4a", ".mp4", ".aiff", ".aif", ".wav",
                                ".dsf",  ".dff", ".iso", ".ape", ".caf", ".wv"
                        };

                public AudioFileReader(string fileName)
                {
                        _fileName = fileName;
                        // The reader is chosen only from the name's suffix, ignoring case, never
                        // from the file's contents.
                        if(fileName.EndsWith(".flac", StringComparison.OrdinalIgnoreCase))
                        {
                                _readerStream = new FlacFileReader(fileName);
                        }
                        else if(fileName.EndsWith(".dsf", StringComparison.OrdinalIgnoreCase))
                        {
                                _readerStream = new DsfFileReader(fileName);
                        }
                        else if(fileName.EndsWith(".dff", StringComparison.OrdinalIgnoreCase))
                        {
                                _readerStream = new DffFileReader(fileName);
                        }
                        else if(fileName.EndsWith(".iso", StringComparison.OrdinalIgnoreCase))
                        {
                                _readerStream = new SacdIsoReader(fileName);
                        }
                        else if(fileName.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                        {
                                _readerStream = new WaveFileReader(fileName);
                        }
                        else if(fileName.EndsWith(".aiff",    StringComparison.OrdinalIgnoreCase) ||
                                fileName.EndsWith(".aif",     StringComparison.OrdinalIgnoreCase))
                        {
                                _readerStream = new AiffFileReader(fileName);
                        }
                        else if(fileName.EndsWith(".caf", StringComparison.OrdinalIgnoreCase))
                        {
                                _readerStream = new CafFileReader(fileName);
                        }
                        else if(fileName.EndsWith(".ape", StringComparison.OrdinalIgnoreCase))
                        {
                                _readerStream = new ApeFileReader(fileName);
                        }
                        else if(fileName.EndsWith(".wv", StringComparison.OrdinalIgnoreCase))
                        {
                                _readerStream = new WavPackFileReader(fileName);
                        }
                        else if(fileName.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase) ||
                                fileName.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase))
                        {
                                _readerStream = new M4AFileReader(fileName);
                        }
                        else if(fileName.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
                        {
                                _readerStream = new MP3FileReader(fileName);
                        }
                        else
                        {
                                // Any unlisted extension goes to Media Foundation, and the
                                // encoding checks below decide whether its output is accepted.
                                _readerStream = new MediaFoundationReader(fileName);
                        }

                        // Extensible headers are relabelled as plain PCM so the encoding check
                        // below and the cached _waveFormat treat them as PCM.
                        if(_readerStream.WaveFormat.Encoding == WaveFormatEncoding.Extensible)
                        {
                                _readerStream.WaveFormat.SetEncoding(WaveFormatEncoding.Pcm);
                        }

                        // The inner reader is disposed before throwing so its file is not left
                        // open by a failed constructor.
                        if(_readerStream.WaveFormat.Encoding != WaveFormatEncoding.DSD &&
                           _readerStream.WaveFormat.Encoding != WaveFormatEncoding.Pcm &&
                           _readerStream.WaveFormat.Encoding != WaveFormatEncoding.IeeeFloat)
                        {
                                var waveFormatEncoding = _readerStream.WaveFormat.Encoding;
                                _readerStream.Dispose();
                                throw new Exception($"File not supported {fileName} in encoding {waveFormatEncoding}.");
                        }

                        // Formats of 8 bits or fewer are refused unless the encoding is DSD, which
                        // passes whatever its bits-per-sample value.
                        if(_readerStream.WaveFormat.BitsPerSample <= 8 && _readerStream.WaveFormat.Encoding != WaveFormatEncoding.DSD)
                        {
                                var bits = _readerStream.WaveFormat.BitsPerSample;
                                _readerStream.Dispose();
                                throw new Exception($"File not supported {fileName} {bits} bits.");
                        }

                        // M4A, DSF, DFF, ISO, CAF and WavPack readers skip tag reading entirely;
                        // only the six reader types listed next open the file for ID3 tags.
                        if(!(_readerStream is M4AFileReader))
                        {
                                if(_readerStream is MediaFoundationReader || _readerStream is AiffFileReader || _readerStream is WaveFileReader ||
                                   _readerStream is FlacFileReader        || _readerStream is ApeFileReader || _readerStream is MP3FileReader)
                                {
                                        // The file is opened a second time, independent of the
                                        // inner reader; dataPosition counts the bytes the tags
                                        // take up.
                                        using(var file = File.OpenRead(fileName))
                                        {
                                                long dataPosition = 0;

                                                var tagId3V2 = Id3v2Tag.ReadTag(file);

                                                if(tagId3V2              != null)
                                                {
                                                        byte trackCount = 1;

                                                        var tagInfo = new ID3v2Parser(tagId3V2.TagData, tagId3V2.Version[0]).ParseTag();

                                                        // If parsing yields null, _fileInfo and _trackInfo
                                                        // stay null and trackCount keeps its initial 1.
                                                        tagInfo?.Convert(out _fileInfo, out _trackInfo, out trackCount);

                                                        // Because _trackCount is set here, TrackCount later
                                                        // returns this tag count and never consults the cue
                                                        // sheet or the inner reader.
                                                        _trackCount =  trackCount;
                                                        dataPosition += tagId3V2.Length;
                                                }
                                                else
                                                {
                                                        // ID3v1 is tried only for .mp3 names and only when
                                                        // no ID3v2 tag was found; a found ID3v1 tag counts
                                                        // as its fixed 128 bytes.
                                                        if(fileName.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
                                                        {
                                                                byte trackCount = 1;

                                                                var tagId3V1 = ID3v1Tag.Read(file);

                                                                tagId3V1?.Convert(out _fileInfo, out _trackInfo, out trackCount);

                                                                _trackCount =  trackCount;
                                                                dataPosition += tagId3V1 != null ? 128 : 0;
                                                        }
                                                }

                                                // Example: a WAV reader with Length 10,000,000 and a
                                                // 2,048-byte ID3v2 tag gives _dataSize 9,997,952;
                                                // MP3 and Media Foundation subtract from the whole
                                                // file's length instead.
                                                if(_readerStream is AiffFileReader || _readerStream is WaveFileReader)
                                                {
                                                        _dataSize = _readerStream.Length - dataPosition;
                                                }
                                                else if(_readerStream is MediaFoundationReader || _readerStream is MP3FileReader)
                                                {
                                                        _dataSize = file.Length - dataPosition;
                                                }
                                        }
                                }
                        }

                        // Truncated to whole seconds, so files shorter than one second skip this.
                        // Example: DataSize 36,000,000 over 240 s gives 150,000, and 450,000 is
                        // passed on.
                        var totalSeconds = (int)_readerStream.TotalTime.TotalSeconds;
                        if(totalSeconds > 0 && _readerStream is IBytesPerSecond)
                        {
                                (_readerStream as IBytesPerSecond).SetBytesPerSecond((int)(DataSize / totalSeconds) * 3);
                        }

                        // Both must be set before the cue reader below: TotalTime comes from
                        // NAudio's WaveStream, which divides Length by
                        // WaveFormat.AverageBytesPerSecond, and WaveFormat returns _waveFormat.
                        _isDSD       = _readerStream.WaveFormat.Encoding == WaveFormatEncoding.DSD;
                        _waveFormat  = _readerStream.WaveFormat;

                        // A missing side cue file (FileNotFoundException) is ignored; any other
                        // failure is kept in CueError and the audio file still opens.
                        try
                        {
                                _cueReader = new CueFileReader(fileName, TotalTime);
                        }
                        catch (FileNotFoundException) {}
                        catch(Exception e)
                        {
                                _cueError = e.Message;
                        }

                        try
                        {
                                // A cue sheet embedded in the file is used only when no side cue
                                // loaded; its error is appended, and appending to a null string
                                // just yields the new message.
                                if(_cueReader == null && _readerStream is ICueInfo)
                                {
                                        var cueInfo = (_readerStream as ICueInfo).CueInfo;
                                        if(cueInfo != null)
                                        {
                                                _cueReader = new CueFileReader(cueInfo, TotalTime);
                                        }
                                }
                        }
                        catch(Exception e)
                        {
                                _cueError += e.Message;
                        }
                }

                public string FileName => _fileName;
                public string CueError => _cueError;

                /// <summary>
                /// FLAC, CAF, M4A and WavPack readers report the format before decoding through
                /// their own SourceWaveFormat; every other reader reports its output format.
                /// </summary>
                public WaveFormat SourceWaveFormat
                {
                        get
                        {
                                lock(_lock)
                                {
                                        var waveFormat = _readerStream.WaveFormat;

                                        if(_readerStream is FlacFileReader)
                                        {
                                                waveFormat = (_readerStream as FlacFileReader).SourceWaveFormat;
                                        }
                                        else if(_readerStream is CafFileReader)
                                        {
                                                waveFormat = (_readerStream as CafFileReader).SourceWaveFormat;
                                        }
                                        else if(_readerStream is M4AFileReader)
                                        {
                                                waveFormat = (_readerStream as M4AFileReader).SourceWaveFormat;
                                        }
                                        else if(_readerStream is WavPackFileReader)
                                        {
                                                waveFormat = (_readerStream as WavPackFileReader).SourceWaveFormat;
                                        }

                                        return waveFormat;
                                }
                        }
                }

                public Exception Exception => _exception;

                public override WaveFormat                   WaveFormat => _waveFormat;

                /// <summary>
                /// Taken under _lock, the same lock Dispose holds while it disposes and nulls the
                /// inner reader.
                /// </summary>
                public override bool CanRead
                {
                        get
                        {
                                lock(_lock)
                                {
                                        return _readerStream.CanRead;
                                }
                        }
                }

                public override bool CanSeek
                {
                        get
                        {
                                lock(_lock)
                                {
                                        return _readerStream.CanSeek;
                                }
                        }
                }

                public override long Length
                {
                        get
                        {
                                lock(_lock)
                                {
                                        return _readerStream.Length;
                                }
                        }
                }

                /// <summary>
                /// Returns false when there is no inner reader or it cannot seek, and the caller
                /// then abandons the seek. Otherwise it either stores one block from the current
                /// position as overflow data, or restarts the silence timer so Read holds off real
                /// reads for another window.
                /// </summary>
                private bool BeginSeek()
                {
                        if(_readerStream == null || !_readerStream.CanSeek)
                        {
                                return false;
                        }

                        // Nothing is cached before the first Read, because _bufferSize is still -1
                        // then.
                        if(_bufferSize != -1)
                        {
                                bool isRunning;
                                lock(_stopwatch)
                                {
                                        isRunning = _stopwatch.IsRunning;
                                }

                                // Pre-reads only when no overflow is pending, no silence window is
                                // running and no earlier pre-read failed; in every other case the
                                // silence timer restarts.
                                if(!HasOverflow && !isRunning && !_preReadError)
                                {
                                        // Cache
                                        try
                                        {
                                                // One _bufferSize block is read under _readLock so
                                                // it cannot interleave with Read; for example 8,192
                                                // bytes, about 46 ms of 16-bit stereo at 44.1 kHz.
                                                var buffer     = new byte[_bufferSize];
                                                var readCount = 0;
                                                lock(_readLock)
                                                {
                                                        readCount = _readerStream.Read(buffer, 0, _bufferSize);
                                                }

                                                if(readCount > 0)
                                                {
                                                        // Trimmed to the bytes actually read, so a short
                                                        // read near the end caches no padding.
                                                        Array.Resize(ref buffer, readCount);

                                                        // Locks are taken stopwatch first, then overflow,
                                                        // and the state is checked again because Read may
                                                        // have changed it since the unlocked test.
                                                        lock(_stopwatch)
                                                        {
                                                                lock(_overflowLock)
                                                                {
                                                                        if(!HasOverflow && !_stopwatch.IsRunning)
                                                                        {
                                                                                // With a zero destination count the whole block goes
                                                                                // to the overflow buffer, which Read serves before
                                                                                // it calls the inner reader again.
                                                                                WriteWithOverflow(buffer, buffer, 0, 0);
                                                                        }
                                                                }
                                                        }
                                                }
                                        }
                                        catch
                                        {
                                                // Any failure here is swallowed and only disables
                                                // later pre-reads; the seek itself still goes ahead.
                                                _preReadError = true;
                                        }
                                }
                                else
                                {
                                        lock(_stopwatch)
                                        {
                                                _stopwatch.Restart();
                                        }
                                }
                        }

                        return true;
                }

                public override long Position
                {
                        get
                        {
                                lock(_readLock)
                                {
                                        return _readerStream.Position;
                                }
                        }
                        set
                        {
                                // When BeginSeek reports nothing to seek, the position is left
                                // unchanged.
                                if(!BeginSeek())
                                {
                                        return;
                                }

                                // Out-of-range targets are clamped to 0 and Length instead of
                                // being passed to the inner reader.
                                if(value < 0) value = 0;
                                if(value > Length) value = Length;

                                lock(_readLock)
                                {
                                        _readerStream.Position = value;
                                }

                                // A running silence window restarts from this seek only when
                                // nothing is cached; cached overflow data is left to play out
                                // instead.
                                lock(_stopwatch)
                                {
                                        if(!HasOverflow)
                                        {
                                                lock(_overflowLock)
                                                {
                                                        if(_stopwatch.IsRunning)
                                                        {
                                                                _stopwatch.Restart();
                                                        }
                                                }
                                        }
                                }
                        }
                }

                /// <summary>
                /// For SACD ISO images the ISO's own info is used, but a cue sheet's year replaces
                /// the ISO's year when they differ; other files prefer the cue, then the reader's
                /// metadata, then the tags.
                /// </summary>
                public FileInfo FileInfo
                {
                        get
                        {
                                if(_readerStream is SacdIsoReader)
                                {
                                        var fileInfo = (_readerStream as SacdIsoReader).FileInfo;
                                        if(_cueReader != null && _cueReader.FileInfo.Year != fileInfo.Year)
                                        {
                                                fileInfo.Year = _cueReader.FileInfo.Year;
                                        }

                                        return fileInfo;
                                }

                                if(_cueReader != null)
                                {
                                        return _cueReader.FileInfo;
                                }

                                if(_readerStream is IMetaInfo)
                                {
                                        return (_readerStream as IMetaInfo).FileInfo ?? _fileInfo;
                                }

                                return _fileInfo;
                        }
                }

                /// <summary>
                /// With a cue sheet, the track is looked up from CurrentTime, so the result changes
                /// as playback crosses track boundaries.
                /// </summary>
                public TrackInfo TrackInfo
                {
                        get
                        {
                                if(_readerStream is SacdIsoReader)
                                {
                                        return (_readerStream as SacdIsoReader).TrackInfo;
                                }

                                if(_cueReader != null)
                                {
                                        return _cueReader.GetTrackInfo(CurrentTime);
                                }

                                if(_readerStream is IMetaInfo)
                                {
                                        return (_readerStream as IMetaInfo).TrackInfo ?? _trackInfo;
                                }

                                return _trackInfo;
                        }
                }

                /// <summary>
                /// Cached once non-null; when no source supplies a list it stays null and the
                /// lookup runs again on the next call.
                /// </summary>
                public TrackInfo[] TracksInfo
                {
                        get
                        {
                                if(_tracksInfo == null)
                                {
                                        if(_readerStream is SacdIsoReader)
                                        {
                                                _tracksInfo = (_readerStream as SacdIsoReader).TracksInfo;
                                        }
                                        else if(_cueReader != null)
                                        {
                                                _tracksInfo = _cueReader.TracksInfo;
                                        }
                                        else if(_readerStream is IMetaInfo)
                                        {
                                                _tracksInfo = (_readerStream as IMetaInfo).TracksInfo;
                                        }
                                }

                                return _tracksInfo;
                        }
                }

                /// <summary>
                /// Falls back to 1 when neither an ISO, a cue sheet nor reader metadata gives a
                /// count.
                /// </summary>
                public byte TrackCount
                {
                        get
                        {
                                if(_trackCount == null)
                                {
                                        if(_readerStream is SacdIsoReader)
                                        {
                                                _trackCount = (_readerStream as SacdIsoReader).TrackCount;
                                        }
                                        else if(_cueReader != null)
                                        {
                                                _trackCount = _cueReader.TrackCount;
                                        }
                                        else if(_readerStream is IMetaInfo)
                                        {
                                                _trackCount = (_readerStream as IMetaInfo).TrackCount;
                                        }
                                        else
                                        {
                                                _trackCount = 1;
                                        }
                                }

                                return _trackCount.Value;
                        }
                }
                /// <summary>
                /// Cached on first use; readers without ISourceInfo get an empty dictionary.
                /// </summary>
                public System.Collections.Generic.IDictionary<string, string> SourceInfo
                {
                        get
                        {
                                if(_sourceInfo == null)
                                {
                                        _sourceInfo = _readerStream is ISourceInfo ? (_readerStream as ISourceInfo).SourceInfo :
                                                      new System.Collections.Generic.Dictionary<string, string>(0);
                                }

                                return _sourceInfo;
                        }
                }

                /// <summary>
                /// Readers with their own track navigation handle it after BeginSeek; if BeginSeek
                /// fails, true is returned without calling them. Otherwise the cue sheet moves to
                /// the start of the track before the one at CurrentTime, and false means there is
                /// no previous track or no cue.
                /// </summary>
                public bool Prev()
                {
                        if(_readerStream is ITrackNavigation)
                        {
                                if(!BeginSeek())
                                {
                                        return true;
                                }
                                return (_readerStream as ITrackNavigation).Prev();
                        }

                        if(_cueReader != null)
                        {
                                var trackInfo = _cueReader.GetPrevTrackInfo(CurrentTime);
                                if(trackInfo != null)
                                {
                                        // NAudio's CurrentTime setter converts the time to bytes
                                        // and assigns Position, so this seek also runs BeginSeek
                                        // and the clamping in the Position setter.
                                        CurrentTime = trackInfo.Start;
                                        return true;
                                }
                        }

                        return false;
                }

                /// <summary>
                /// Mirrors Prev but looks up the track after the one playing at CurrentTime.
                /// </summary>
                public bool Next()
                {
                        if(_readerStream is ITrackNavigation)
                        {
                                if(!BeginSeek())
                                {
                                        return true;
                                }
                                return (_readerStream as ITrackNavigation).Next();
                        }

                        if(_cueReader != null)
                        {
                                var trackInfo = _cueReader.GetNextTrackInfo(CurrentTime);
                                if(trackInfo != null)
                                {
                                        CurrentTime = trackInfo.Start;
                                        return true;
                                }
                        }

                        return false;
                }

                /// <summary>
                /// Track numbers are 1-based and checked against TrackCount first; with TrackCount
                /// 12, 0 and 13 return false before any navigation.
                /// </summary>
                public bool Track(int number)
                {
                        if(number < 1 || number > TrackCount)
                        {
                                return false;
                        }

                        if(_readerStream is ITrackNavigation)
                        {
                                if(!BeginSeek())
                                {
                                        return true;
                                }
                                return (_readerStream as ITrackNavigation).Track(number);
                        }

                        if(_cueReader != null)
                        {
                                var trackInfo = _cueReader.GetTrackInfo(number);
                                if(trackInfo != null)
                                {
                                        CurrentTime = trackInfo.Start;
                                        return true;
                                }
                        }

                        return false;
                }

                /// <summary>
                /// The inner reader's own IDataSize wins over the tag-adjusted _dataSize computed
                /// in the constructor.
                /// </summary>
                public long DataSize
                {
                        get
                        {
                                lock(_lock)
                                {
                                        if(_readerStream is IDataSize)
                                        {
                                                return (_readerStream as IDataSize).DataSize;
                                        }

                                        return _dataSize;
                                }
                        }
                }

                /// <summary>
                /// Serves pending overflow bytes first, then tries a real read under _readLock. If
                /// the lock is not free within _bufferDelay, or a silence window started less than
                /// 100/200 ms ago, it returns overflow bytes if any appeared, otherwise a full
                /// buffer of silence.
                /// </summary>
                public override int Read(byte[] buffer, int offset, int count)
                {
                        // Sizing runs once, on the first call. Example: 176,400 bytes/s shifted
                        // right by 5 gives 5,512, and with count 4,096 this rounds up to 8,192;
                        // the delay is 1000 / (176,400 / 1,024) = 1000 / 172 = 5 ms.
                        if(_bufferSize == -1)
                        {
                                _bufferSize   = _waveFormat.AverageBytesPerSecond >> 5;
                                _bufferSize   = ((_bufferSize + count - 1) / count) * count;
                                _bufferDelay  = 1000 / (_waveFormat.AverageBytesPerSecond / (count >> 2));

                                // The reading thread is made a foreground thread, so the process
                                // stays alive until it finishes.
                                if(System.Threading.Thread.CurrentThread.IsBackground)
                                {
                                        System.Threading.Thread.CurrentThread.IsBackground = false;
                                }
                        }

                        // Bytes stored by a pre-read are returned before the inner reader is read
                        // again.
                        lock(_overflowLock)
                        {
                                if(HasOverflow)
                                {
                                        return WriteFromOverflow(buffer, offset, count);
                                }
                        }

                        // Waits at most _bufferDelay ms, since BeginSeek and the Position setter
                        // hold _readLock while they pre-read or reposition.
                        if(System.Threading.Monitor.TryEnter(_readLock, _bufferDelay))
                        {
                                try
                                {
                                        var normalRead = true;
                                        lock(_stopwatch)
                                        {
                                                // A read is normal when no silence window is running
                                                // or the window has lasted longer than 100 ms (200
                                                // ms for DSD).
                                                normalRead = !_stopwatch.IsRunning || (_stopwatch.IsRunning && _stopwatch.ElapsedMilliseconds > (_isDSD ? 200 : 100));
                                        }

                                        if(normalRead)
                                        {
                                                lock(_stopwatch)
                                                {
                                                        // Stopping the timer ends the silence window, so
                                                        // later calls read normally until the next seek.
                                                        _stopwatch.Stop();
                                                }

                                                // After Dispose the inner reader is null and 0
                                                // signals end of stream.
                                                if(_readerStream != null)
                                                {
                                                        return _readerStream.Read(buffer, offset, count);
                                                }
                                                return 0;
                                        }
                                }
                                catch(Exception e)
                                {
                                        // The exception is kept for the Exception property and 0
                                        // returned, so the caller sees end of stream.
                                        _exception = e;
                                        return 0;
                                }
                                finally
                                {
                                        // The lock is always released; when normalRead was false,
                                        // control then drops to the overflow and silence path
                                        // below.
                                        System.Threading.Monitor.Exit(_readLock);
                                }
                        }

                        // Checked again because a pre-read may have filled the overflow buffer
                        // while this call was waiting for the lock.
                        lock(_overflowLock)
                        {
                                if(HasOverflow)
                                {
                                        return WriteFromOverflow(buffer, offset, count);
                                }
                        }

                        // An already running window drops any overflow; otherwise the window
                        // starts here, holding off real reads for the next 100/200 ms.
                        lock(_stopwatch)
                        {
                                if(_stopwatch.IsRunning)
                                {
                                        ClearOverflow();
                                }
                                else
                                {
                                        _stopwatch.Restart();
                                }
                        }

                        // DSD uses a fixed non-zero byte for silence and every other format uses
                        // zero.
                        var silence = (byte)(_isDSD ? 0x69 : 0);
                        var end = offset + count;
                        var i = 0;
                        // Fills in steps of at most 16 bytes; for count 40 the steps are 16, 16
                        // and 8.
                        for(var pos = offset; pos < offset + count; pos += i)
                        {
                                i = Math.Min(end - pos, 16);
                                for(var j = 0; j < i; j++)
                                {
                                        buffer[pos + j] = silence;
                                }
                        }

                        // The full count is returned so the caller sees an unbroken stream while
                        // the inner reader is busy.
                        return count;
                }

                /// <summary>
                /// Disposal runs under _lock so the property getters that take _lock never see a
                /// half-disposed reader.
                /// </summary>
                protected override void Dispose(bool disposing)
                {
                        lock(_lock)
                        {
                                _readerStream?.Dispose();
                                _readerStream = null;
                        }

                        base.Dispose(disposing);
                }
        }
}
