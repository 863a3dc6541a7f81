/*
 * Opens WAV files with NAudio's parser over a CachedFileStream and keeps that stream so
 * SetBytesPerSecond can be forwarded to it.
 */
using NAudio.Wave;

namespace PureAudioPlayer
{
    /// <summary>
    /// Reader для WAV/WAVE/RIFF
    /// </summary>
    // ReSharper disable once InconsistentNaming
    internal sealed class WaveFileReader : NAudio.Wave.WaveFileReader, IBytesPerSecond
    {
        /// <inheritdoc />
        public WaveFileReader(string filename) : this(new CachedFileStream(filename))
        {
        }

        private readonly CachedFileStream waveStream;

        /// <summary>
        /// The private constructor lets the same stream instance be both passed to the base reader
        /// and stored.
        /// </summary>
        private WaveFileReader(CachedFileStream stream) : base(stream)
        {
            waveStream = stream;
        }

        /// <inheritdoc cref="IBytesPerSecond.SetBytesPerSecond" />
        public void SetBytesPerSecond(int bytesPerSecond)
        {
            waveStream.SetBytesPerSecond(bytesPerSecond);
        }
    }
}
