// Stand-in for the maker's SOV.NAudio ASIO and WASAPI players (Windows audio devices): IWavePlayers that play
// the provider in real time on their own thread to nowhere or, when the environment variable STAND_IN_AUDIO_OUT
// names a file, append every byte they play to it. They report the format they were given and use no resampler.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace SOV.NAudio
{
    public interface IWaveFormat
    {
        WaveFormat WaveFormat { get; }
    }

    public abstract class StandInPlayer : IWavePlayer, IWaveFormat
    {
        private const int BlockMilliseconds = 40;

        private readonly object _lock = new object();
        private IWaveProvider _provider;
        private Thread _thread;
        private volatile PlaybackState _state = PlaybackState.Stopped;

        public event EventHandler<StoppedEventArgs> PlaybackStopped;

        public WaveFormat WaveFormat => _provider?.WaveFormat;

        public WaveFormat OutputWaveFormat => WaveFormat;

        public PlaybackState PlaybackState => _state;

        public float Volume { get; set; } = 1;

        public bool ResamplerUsed => false;

        public void Init(IWaveProvider waveProvider)
        {
            Stop();
            _provider = waveProvider;
        }

        public void Play()
        {
            lock (_lock)
            {
                if (_provider == null)
                    throw new InvalidOperationException("Init must be called before Play.");
                if (_state == PlaybackState.Stopped)
                {
                    _thread?.Join();
                    _thread = new Thread(PlayThread) { IsBackground = true, Name = GetType().Name };
                    _state = PlaybackState.Playing;
                    _thread.Start();
                }
                else
                    _state = PlaybackState.Playing;
            }
        }

        public void Pause()
        {
            if (_state == PlaybackState.Playing)
                _state = PlaybackState.Paused;
        }

        public void Stop()
        {
            _state = PlaybackState.Stopped;
            if (_thread != null && _thread != Thread.CurrentThread)
                _thread.Join();
        }

        private void PlayThread()
        {
            Exception error = null;
            var format = _provider.WaveFormat;
            var blockSize = Math.Max(1, format.AverageBytesPerSecond * BlockMilliseconds / 1000 / format.BlockAlign) * format.BlockAlign;
            var buffer = new byte[blockSize];
            var outName = Environment.GetEnvironmentVariable("STAND_IN_AUDIO_OUT");
            var played = 0L;
            var clock = Stopwatch.StartNew();
            try
            {
                using (var output = string.IsNullOrEmpty(outName) ? null : new FileStream(outName, FileMode.Append, FileAccess.Write))
                    while (_state != PlaybackState.Stopped)
                    {
                        if (_state == PlaybackState.Paused)
                        {
                            clock.Stop();
                            Thread.Sleep(5);
                            continue;
                        }
                        clock.Start();
                        var read = _provider.Read(buffer, 0, buffer.Length);
                        if (read <= 0)
                            break;
                        output?.Write(buffer, 0, read);
                        played += read;
                        var ahead = played * 1000 / format.AverageBytesPerSecond - clock.ElapsedMilliseconds - BlockMilliseconds;
                        if (ahead > 0)
                            Thread.Sleep((int)ahead);
                    }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            _state = PlaybackState.Stopped;
            PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
        }

        public void Dispose()
        {
            Stop();
        }
    }

    public sealed class AsioOut : StandInPlayer
    {
        public AsioOut(string driverName, IDictionary<WaveFormatEncoding, int[]> rates)
        {
            DriverName = driverName;
        }

        public string DriverName { get; }

        public override string ToString() => DriverName;
    }

    public sealed class WasapiOut : StandInPlayer
    {
        private readonly MMDevice _device;

        public WasapiOut(MMDevice device, AudioClientShareMode shareMode, IDictionary<WaveFormatEncoding, int[]> rates, bool useEventSync, int latency)
        {
            _device = device;
            SharedMode = shareMode == AudioClientShareMode.Shared;
        }

        public bool SharedMode { get; }

        public override string ToString() => _device.ToString();
    }
}

namespace NAudio.Wave
{
    /// <summary>Stand-in for the ASIO driver list: one stand-in driver</summary>
    public static class AsioOut
    {
        /// <summary>
        /// Returns one fixed driver name, unlike NAudio's AsioOut.GetDriverNames, which lists the
        /// ASIO drivers installed on the machine.
        /// </summary>
        public static string[] GetDriverNames() => new[] { "Stand-in ASIO" };
    }
}
