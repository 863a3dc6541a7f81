// Stand-in for NAudio's Media Foundation reader (Windows only): decodes the file through ffmpeg into
// 16-bit PCM at the file's own rate and channels, what Media Foundation hands NAudio by default.
// The PCM goes to a temporary WAV file, deleted on Dispose, which is then read and seeked as a WaveStream.
using System;
using System.Diagnostics;
using System.IO;

namespace NAudio.Wave
{
    public class MediaFoundationReader : WaveStream
    {
        private readonly string _pcmFile;
        private readonly WaveFileReader _reader;

        /// <summary>
        /// An undecodable file throws InvalidDataException in this stub, where NAudio's reader
        /// fails with a COMException.
        /// </summary>
        public MediaFoundationReader(string file)
        {
            _pcmFile = Path.Combine(Path.GetTempPath(), "mf-" + Guid.NewGuid().ToString("N") + ".wav");
            var start = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true, UseShellExecute = false };
            foreach (var argument in new[] { "-nostdin", "-v", "error", "-y", "-i", file, "-map", "0:a:0", "-c:a", "pcm_s16le", "-f", "wav", _pcmFile })
                start.ArgumentList.Add(argument);
            using (var ffmpeg = Process.Start(start))
            {
                var error = ffmpeg.StandardError.ReadToEnd();
                ffmpeg.WaitForExit();
                if (ffmpeg.ExitCode != 0)
                {
                    File.Delete(_pcmFile);
                    throw new InvalidDataException("ffmpeg could not decode " + file + ": " + error.Trim());
                }
            }
            _reader = new WaveFileReader(_pcmFile);
        }

        public override WaveFormat WaveFormat => _reader.WaveFormat;

        public override long Length => _reader.Length;

        public override long Position
        {
            get => _reader.Position;
            set => _reader.Position = Math.Min(Math.Max(0, value - value % BlockAlign), Length);
        }

        public override int Read(byte[] buffer, int offset, int count) => _reader.Read(buffer, offset, count);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _reader.Dispose();
                File.Delete(_pcmFile);
            }
            base.Dispose(disposing);
        }
    }
}
