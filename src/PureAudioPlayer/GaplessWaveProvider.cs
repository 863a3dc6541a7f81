/*
 * Plays a sequence of audio files back to back as one wave stream. It opens the next file in the
 * background and switches to it the moment the current reader runs short. SetNext starts a task
 * that opens the next file and reads its first block ahead. Read drains the current reader and, on
 * a short read, waits for that task and swaps readers when the formats are equal. It then fills
 * the rest of the buffer with the pre-read block and further data from the new reader. The before
 * callback runs just before the swap, and the after callback runs on the thread pool once the swap
 * is done.
 */
using NAudio.Wave;
using System;
using System.Threading.Tasks;

namespace PureAudioPlayer
{
    public sealed class GaplessWaveProvider : IDisposable, IWaveProvider
    {
        private readonly Action<AudioFileReader, AudioFileReader> _before;
        private readonly Action<AudioFileReader> _after;
        private volatile AudioFileReader _current; 
        private volatile Task<AudioFileReader> _next;
        /// <summary>
        /// The first block of the pending next file, taken off its reader during opening, so it has
        /// to be written out at the splice.
        /// </summary>
        private volatile byte[] _preReadBytes;
        
        public GaplessWaveProvider(string filename, Action<AudioFileReader, AudioFileReader> before, Action<AudioFileReader> after)
            : this(new AudioFileReader(filename), before, after)
        {
        }

        private object _lock = new object();
        public GaplessWaveProvider(AudioFileReader reader, Action<AudioFileReader, AudioFileReader> before, Action<AudioFileReader> after)
        {
            _current = reader;
            _before = before;
            _after = after;
        }

        public AudioFileReader Current
        {
            get { lock (_lock) { return _current; } }
        }

        public bool HasNext
        {
            // True while a next file has been requested, even if opening it will fail and yield
            // null.
            get { return _next != null; }
        }

        public void SetNext(string filename)
        {
            lock (_lock)
            {
                // Clears any block from an earlier request so it cannot be matched with the new
                // reader.
                _preReadBytes = null;
                _next = Task.Run( () => 
                {
                    try
                    {
                        var reader = new AudioFileReader(filename);
                        var block = new byte[reader.WaveFormat.BlockAlign];
                        reader.Read(block, 0, block.Length);
                        _preReadBytes = block;
                        return reader;
                    }
                    catch
                    {
                        // If the file fails to open, the task yields null, and Read then ends at
                        // the current file instead of switching.
                        return null;
                    }
                });
            }
        }

        public AudioFileReader GetNext()
        {
            // Blocks until the background open finishes.
            return _next?.GetAwaiter().GetResult();
        }

        public WaveFormat WaveFormat
        {
            get { return _current.WaveFormat; }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            var read = _current.Read(buffer, offset, count);

            // A short read is taken as the end of the current file. Only then is the next reader
            // awaited, under the lock that guards the swap.
            if (read < count)
            {
                lock (_lock)
                {
                    var next = _next?.GetAwaiter().GetResult();

                    // The output format cannot change mid-stream, so a next file in another format
                    // is not switched to. It stays pending.
                    if (next != null && next.WaveFormat.Equals(_current.WaveFormat))
                    {
                        _before?.Invoke(_current, next);

                        var previous = _current;
                        var nextTask = _next;

                        _current = next;
                        _next = null;

                        if (_after != null)
                        {
                            Task.Run(() => { _after.Invoke(next); });
                        }

                        // The old reader is released only after _current points at the new one.
                        nextTask.Dispose();
                        previous.Dispose();

                        Array.Copy(_preReadBytes, 0, buffer, offset + read, _preReadBytes.Length);
                        read += _preReadBytes.Length;

                        if (read < count)
                        {
                            // Tops up the buffer from the new reader so the caller gets a full
                            // read across the join.
                            read += _current.Read(buffer, offset + read, count - read);
                        }
                    }
                }
            }
            
            return read;
        }

        #region IDisposable Support

        public void Dispose()
        {
            _current?.Dispose();
            _current = null;

            // Waits for any pending open so its reader can be disposed too.
            _next?.Result?.Dispose();
            _next?.Dispose();
            _next = null;
        }

        #endregion
    }
}
