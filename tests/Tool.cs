using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using NAudio.Wave;

namespace PureAudioPlayer.Tests
{
    /// <summary>
    /// Test helpers: the reference tools, a computed signal in a WAV file, reading a whole stream
    /// </summary>
    internal static class Tool
    {
        /// <summary>Runs a tool, fails on a non-zero exit, gives its standard output</summary>
        public static byte[] Run(string exe, params string[] args)
        {
            var start = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            using (var process = Process.Start(start))
            {
                // Standard error is drained in the background while standard output is copied, so
                // a child that fills one pipe cannot block while the other is being read.
                var error = process.StandardError.ReadToEndAsync();
                var output = new MemoryStream();
                // The output is copied as raw bytes rather than text because it is PCM.
                process.StandardOutput.BaseStream.CopyTo(output);
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(exe + " " + string.Join(" ", args) + ": " + error.Result);
                return output.ToArray();
            }
        }

        /// <summary>A new empty folder for one test's files</summary>
        public static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "pap-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Interleaved little-endian PCM of a computed signal: two sines a channel and some noise, near full scale,
        /// so every predictor and the entropy coder get work. 8-bit is unsigned; float is 32-bit IEEE.
        /// </summary>
        public static byte[] Signal(int rate, int channels, int bits, int frames, bool isFloat = false, int seed = 1)
        {
            var bytes = bits / 8;
            var data = new byte[frames * channels * bytes];
            var random = new Random(seed);
            // The largest positive sample, e.g. 32767 for 16-bit or 127 for 8-bit.
            var max = (1L << (bits - 1)) - 1;
            for (int i = 0, o = 0; i < frames; i++)
                for (int c = 0; c < channels; c++, o += bytes)
                {
                    var t = (double)i / rate;
                    // The peak is at most 0.6 + 0.25 + 0.05 = 0.9 of full scale, so the rounded
                    // value never overflows the depth.
                    var v = 0.6 * Math.Sin(2 * Math.PI * (220 + 110 * c) * t) + 0.25 * Math.Sin(2 * Math.PI * 3150 * t + c)
                            + 0.05 * (random.NextDouble() * 2 - 1);
                    if (isFloat)
                    {
                        BitConverter.GetBytes((float)v).CopyTo(data, o);
                        continue;
                    }
                    var s = (long)Math.Round(v * max);
                    // 8-bit WAV is unsigned, so 0 maps to 128 and the range becomes 13..241 at
                    // most.
                    if (bits == 8)
                        s += 128;
                    // Low byte first; shifting a negative long yields its two's-complement bytes.
                    for (int b = 0; b < bytes; b++)
                        data[o + b] = (byte)(s >> (8 * b));
                }
            return data;
        }

        /// <summary>Writes PCM in a plain WAV file (format 1, or 3 for float)</summary>
        public static string WriteWav(string path, byte[] pcm, int rate, int channels, int bits, bool isFloat = false)
        {
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size counts everything after this field: "WAVE" (4) + fmt chunk (8 +
                // 16) + data header (8) = 36, plus the data.
                writer.Write(36 + pcm.Length);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(16);
                writer.Write((short)(isFloat ? 3 : 1));
                writer.Write((short)channels);
                writer.Write(rate);
                // Byte rate, e.g. 44100 * 2 * 16 / 8 = 176400.
                writer.Write(rate * channels * bits / 8);
                // Block align is one frame of bytes, e.g. 4 for 16-bit stereo.
                writer.Write((short)(channels * bits / 8));
                writer.Write((short)bits);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(pcm.Length);
                writer.Write(pcm);
            }
            return path;
        }

        /// <summary>Reads a stream to its end in reads of an odd size</summary>
        public static byte[] ReadAll(WaveStream stream, int readSize = 12345)
        {
            var result = new MemoryStream();
            // The odd size makes reads straddle block and frame boundaries inside the reader.
            var buffer = new byte[readSize];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                result.Write(buffer, 0, read);
            return result.ToArray();
        }
    }
}
