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
        private volatile byte[] _readedBytes;
        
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
            get { return _next != null; }
        }

        public void SetNext(string filename)
        {
            lock (_lock)
            {
                _readedBytes = null;
                _next = Task.Run( () => 
                {
                    try
                    {
                        var tmp = new AudioFileReader(filename);
                        var rb = new byte[tmp.WaveFormat.BlockAlign];
                        tmp.Read(rb, 0, rb.Length);
                        _readedBytes = rb;
                        return tmp;
                    }
                    catch
                    {
                        return null;
                    }
                });
            }
        }

        public AudioFileReader GetNext()
        {
            return _next?.GetAwaiter().GetResult();
        }

        public WaveFormat WaveFormat
        {
            get { return _current.WaveFormat; }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            var current = _current.Read(buffer, offset, count);

            if (current < count)
            {
                lock (_lock)
                {
                    var next = _next?.GetAwaiter().GetResult();

                    if (next != null && next.WaveFormat.Equals(_current.WaveFormat))
                    {
                        _before?.Invoke(_current, next);

                        var tmpo = _current;
                        var tmpt = _next;

                        _current = next;
                        _next = null;

                        if (_after != null)
                        {
                            Task.Run(() => { _after.Invoke(next); });
                        }

                        tmpt.Dispose();
                        tmpo.Dispose();

                        Array.Copy(_readedBytes, 0, buffer, offset + current, _readedBytes.Length);
                        current += _readedBytes.Length;

                        if (current < count)
                        {
                            current += _current.Read(buffer, offset + current, count - current);
                        }
                    }
                }
            }
            
            return current;
        }

        #region IDisposable Support

        public void Dispose()
        {
            _current?.Dispose();
            _current = null;

            _next?.Wait();
            _next?.Dispose();
            _next = null;
        }

        #endregion
    }
}
