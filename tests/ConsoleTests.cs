/*
 * Exercises the console player end to end with real tools and processes. It covers AudioFileReader
 * across containers, tags and cue sheets, ScanFiles ordering, shuffling and playlists, and
 * GaplessWaveProvider moving between files. It also covers the single-instance mutex and pipe, a
 * folder name typed into a running player under tmux, and Update against a local HTTPS server.
 * Inputs are stereo WAV files written by Tool into temporary folders and converted by external
 * encoders, so ffmpeg, flac, jmac, wavpack and tmux must be installed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NAudio.Wave;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PureAudioPlayer.Console;
using Xunit;

namespace PureAudioPlayer.Tests
{
    public class ConsoleTests
    {
        /// <summary>
        /// Always writes stereo data, so at 16 bits one frame is 4 bytes. A different seed gives
        /// different content, which lets tests tell files apart.
        /// </summary>
        private static string Wav(string dir, string name, int rate = 44100, int bits = 16, int frames = 44100, int seed = 1) =>
            Tool.WriteWav(Path.Combine(dir, name), Tool.Signal(rate, 2, bits, frames, seed: seed), rate, 2, bits);

        /// <summary>
        /// Keeps calling Read until it returns 0 and collects every chunk read.
        /// </summary>
        private static byte[] ReadAll(IWaveProvider provider)
        {
            var result = new MemoryStream();
            var buffer = new byte[4096];
            int read;
            while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
                result.Write(buffer, 0, read);
            return result.ToArray();
        }

        [Theory]
        [InlineData(".wav")]
        [InlineData(".aiff", "-c:a", "pcm_s16be")]
        [InlineData(".flac", "-c:a", "flac")]
        [InlineData(".m4a", "-c:a", "alac")]
        [InlineData(".caf", "-c:a", "alac")]
        [InlineData(".ape")]
        [InlineData(".wv")]
        [InlineData(".mp3", "-c:a", "libmp3lame")]
        [InlineData(".ogg", "-c:a", "libvorbis")]
        public void AudioFileReaderOpensEachFormatByItsExtension(string extension, params string[] codec)
        {
            var dir = Tool.TempDir();
            // 4096 * 11 = 45056 frames of source audio.
            var wav = Wav(dir, "in.wav", frames: 4096 * 11);
            var file = Path.Combine(dir, "out" + extension);
            if (extension == ".wav")
                file = wav;
            else if (extension == ".ape")
                Tool.Run("jmac", "c2", wav, file);
            else if (extension == ".wv")
                Tool.Run("wavpack", "-q", wav, "-o", file);
            else
                Tool.Run("ffmpeg", new[] { "-v", "error", "-i", wav }.Concat(codec).Append(file).ToArray());
            var lossy = extension == ".mp3" || extension == ".ogg";
            // Lossy formats are compared with ffmpeg's own decode. Lossless ones are compared with
            // the WAV's bytes after its 44-byte header.
            var expected = lossy ? Tool.Run("ffmpeg", "-v", "error", "-i", file, "-f", "s16le", "-") : File.ReadAllBytes(wav).Skip(44).ToArray();

            using (var reader = new AudioFileReader(file))
            {
                Assert.Equal(16, reader.SourceWaveFormat.BitsPerSample);
                // Only the first reader.Length bytes are compared, because a decoder may return
                // fewer bytes than the reference holds.
                Assert.Equal(expected.Take((int)reader.Length).ToArray(), ReadAll(reader));
                // The reader may fall short by at most 4608 bytes, which is 1152 stereo 16-bit
                // frames.
                Assert.InRange(reader.Length, expected.Length - 4608, expected.Length);
                Assert.True(reader.DataSize > 0);
            }
        }

        [Fact]
        public void AudioFileReaderGivesTagsCueTracksAndRefusesWhatItCannotPlay()
        {
            var dir = Tool.TempDir();
            var wav = Wav(dir, "disc.wav", frames: 44100 * 3);
            // The flac tool writes disc.flac next to disc.wav, with these Vorbis comments.
            Tool.Run("flac", "-s", "-T", "ALBUM=Record", "-T", "ARTIST=Band", "-T", "TITLE=Song", "-T", "TRACKNUMBER=2", wav);
            using (var reader = new AudioFileReader(Path.Combine(dir, "disc.flac")))
            {
                // ALBUM becomes FileInfo.Title and TITLE becomes TrackInfo.Title. With no cue
                // sheet the file counts as one track, so Next fails.
                Assert.Equal(("Record", "Song", (byte)2, (byte)1), (reader.FileInfo.Title, reader.TrackInfo.Title, reader.TrackInfo.Number, reader.TrackCount));
                Assert.False(reader.Next());
            }

            File.WriteAllText(Path.Combine(dir, "disc.cue"), "PERFORMER \"Band\"\nTITLE \"Live\"\nFILE \"disc.wav\" WAVE\n" +
                "TRACK 01 AUDIO\nTITLE \"One\"\nINDEX 01 00:00:00\nTRACK 02 AUDIO\nTITLE \"Two\"\nINDEX 01 00:01:00\nTRACK 03 AUDIO\nTITLE \"Three\"\nINDEX 01 00:02:00\n");
            using (var reader = new AudioFileReader(wav))
            {
                Assert.Equal(("Live", (byte)3), (reader.FileInfo.Title, reader.TrackCount));
                Assert.Equal(new[] { "One", "Two", "Three" }, reader.TracksInfo.Select(t => t.Title));
                Assert.Equal(1, reader.TrackInfo.Number);
                Assert.True(reader.Next());
                Assert.Equal((2, 1.0), (reader.TrackInfo.Number, reader.CurrentTime.TotalSeconds));
                // Track jumps straight to a number. After track 3 Next fails, and a number past
                // the last track returns false.
                Assert.True(reader.Track(3));
                Assert.Equal(3, reader.TrackInfo.Number);
                Assert.False(reader.Next());
                Assert.True(reader.Prev());
                Assert.Equal(2, reader.TrackInfo.Number);
                Assert.False(reader.Track(4));
            }

            // This cue sheet names a file that does not exist. CueError reports that name, and the
            // reader falls back to a single track.
            File.WriteAllText(Path.Combine(dir, "other.cue"), "FILE \"else.wav\" WAVE\nTRACK 01 AUDIO\nINDEX 01 00:00:00\n");
            Wav(dir, "other.wav");
            using (var reader = new AudioFileReader(Path.Combine(dir, "other.wav")))
                Assert.Equal(("else.wav", (byte)1), (reader.CueError, reader.TrackCount));

            // An 8-bit source is refused, and the message must name its bit depth.
            var message = Assert.ThrowsAny<Exception>(() => new AudioFileReader(Wav(dir, "low.wav", bits: 8))).Message;
            Assert.Contains("8 bits", message);
        }

        [Fact]
        public void ScanFilesOrdersByFolderLetterAndNumberOrShuffles()
        {
            var dir = Tool.TempDir();
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            // This array is the expected order: numbered names by value (2 before 10), and the
            // subfolder's file last. notes.txt is created below but must be left out.
            var names = new[] { "2 a.wav", "10 b.flac", "intro.ape", "A1 x.dsf", "B2.mp3", "sub/1.wv" };
            foreach (var name in names.Append("notes.txt"))
                File.WriteAllText(Path.Combine(dir, name), string.Empty);

            var scan = ScanFiles.Get(new[] { dir });
            Assert.Equal(names.Select(n => Path.Combine(dir, n)), scan.Files);
            Assert.False(scan.Shuffle);
            // A leading "add" word does not change the list.
            Assert.Equal(names.Select(n => Path.Combine(dir, n)), ScanFiles.Get(new[] { "add", dir }).Files);

            for (int i = 0; i < 20; i++)
                File.WriteAllText(Path.Combine(dir, i + ".m4a"), string.Empty);
            // The quoted "Shuffle" word turns shuffling on. The 20 extra files make 26 in all, so
            // matching the sorted order by chance is practically excluded.
            scan = ScanFiles.Get(new[] { "\"Shuffle\"", dir });
            Assert.True(scan.Shuffle);
            Assert.Equal(26, scan.Files.Distinct().Count());
            Assert.NotEqual(ScanFiles.Get(new[] { dir }).Files, scan.Files);

            // The #PLAYLIST line supplies the title, and the playlist's folder becomes Directory.
            // Entries resolve against that folder, and the result comes back sorted, not in file
            // order.
            File.WriteAllText(Path.Combine(dir, "list.m3u"), "#PLAYLIST:Mix\nB2.mp3\n2 a.wav\n");
            scan = ScanFiles.Get(new[] { Path.Combine(dir, "list.m3u") });
            Assert.Equal(("Mix", dir), (scan.Title, scan.Directory));
            Assert.Equal(new[] { "2 a.wav", "B2.mp3" }.Select(n => Path.Combine(dir, n)), scan.Files);
            // A path that does not exist, or a bare drive root, is passed through unchanged.
            Assert.Equal(new[] { "/x/y.flac" }, ScanFiles.Get(new[] { "/x/y.flac" }).Files);
            Assert.Equal(new[] { "X:\\" }, ScanFiles.Get(new[] { "X:\\" }).Files);
        }

        [Fact]
        public void GaplessProviderMovesToTheNextFileOfTheSameFormat()
        {
            var dir = Tool.TempDir();
            var a = Wav(dir, "a.wav", frames: 10000);
            var b = Wav(dir, "b.wav", frames: 7000, seed: 2);
            var c = Wav(dir, "c.wav", rate: 48000, frames: 5000);
            var log = new BlockingQueue();
            // The first callback logs each from>to switch. The second logs the file that has
            // become current.
            using (var provider = new GaplessWaveProvider(a, (from, to) => log.Add(Path.GetFileName(from.FileName) + ">" + Path.GetFileName(to.FileName)),
                                                             to => log.Add("now " + Path.GetFileName(to.FileName))))
            {
                provider.SetNext(b);
                Assert.True(provider.HasNext);
                var played = ReadAll(provider);
                // Playback must join a's data directly to b's, with nothing between them.
                Assert.Equal(File.ReadAllBytes(a).Skip(44).Concat(File.ReadAllBytes(b).Skip(44)).ToArray(), played);
                Assert.Equal(("a.wav>b.wav", "now b.wav"), (log.Take(), log.Take()));
                Assert.Equal(b, provider.Current.FileName);
                Assert.False(provider.HasNext);

                // After b is rewound, c is queued. Its 48000 Hz rate differs from b's, so reading
                // stops at b's end (7000 * 4 bytes) and Current stays b. GetNext hands c over for
                // the caller to open separately.
                provider.Current.Position = 0;
                provider.SetNext(c);
                Assert.Equal(7000 * 4, ReadAll(provider).Length);
                Assert.Equal(b, provider.Current.FileName);
                Assert.Equal(48000, provider.GetNext().WaveFormat.SampleRate);
            }

            // the player queues the file after b while the provider moves from a to b
            var d = Wav(dir, "d.wav", frames: 3000, seed: 3);
            GaplessWaveProvider queuing = null;
            using (queuing = new GaplessWaveProvider(a, (from, to) => { if (to.FileName == b) Task.Run(() => queuing.SetNext(d)).Wait(200); }, null))
            {
                queuing.SetNext(b);
                // 10001 frames is one frame past a's 10000, so this read crosses into b and
                // triggers the callback.
                var first = new byte[10001 * 4];
                Assert.Equal(first.Length, queuing.Read(first, 0, first.Length));
                Assert.True(SpinWait.SpinUntil(() => queuing.HasNext, 5000));
                Assert.Equal(new[] { a, b, d }.SelectMany(f => File.ReadAllBytes(f).Skip(44)), first.Concat(ReadAll(queuing)));
            }
        }

        [Fact]
        public void SecondStartHandsItsFilesThroughThePipe()
        {
            var name = "pap-test-" + Guid.NewGuid().ToString("N");
            // The GUID makes the mutex name unique, so the first call gets the mutex and
            // SingleInstance.Mutex holds it.
            Assert.True(SingleInstance.IsSingle(name));
            var first = SingleInstance.Mutex;
            // The second check runs on another task because a Mutex is reentrant for the thread
            // that owns it. ReleaseMutex must then be called on the owning thread, as the next
            // line does.
            Assert.False(Task.Run(() => SingleInstance.IsSingle(name)).Result);
            first.ReleaseMutex();

            var received = new BlockingQueue();
            var token = new CancellationTokenSource();
            // The server passes each received command and its argument to the callback until the
            // token is cancelled.
            var server = Task.Run(() => Pipe.Server(token, (command, argument) => received.Add(command + ":" + argument)));
            // Send returns true once the command is delivered within the 2000 ms timeout. The
            // semicolon-joined paths arrive as one argument.
            Assert.True(Pipe.Send(Pipe.eCommand.Add, "/music/a;/music/b", 2000));
            Assert.Equal("Add:/music/a;/music/b", received.Take());
            token.Cancel();
            Assert.True(server.Wait(5000));
            // With the server stopped, Send returns false after its 100 ms timeout.
            Assert.False(Pipe.Send(Pipe.eCommand.Play, "/music/d", 100));
        }

        [Fact]
        public void FolderNameTypedIntoThePlayerIsAddedToItsQueue()
        {
            var dir = Tool.TempDir();
            Directory.CreateDirectory(Path.Combine(dir, "music"));
            Directory.CreateDirectory(Path.Combine(dir, "Extra"));
            Wav(dir, "music/a.wav", frames: 44100 * 30);
            Wav(dir, "music/b.wav");
            Wav(dir, "Extra/c.wav");
            Wav(dir, "Extra/d.wav");
            var outDir = new DirectoryInfo(AppContext.BaseDirectory);
            // The player binary is found by going four folders up from the test's output folder,
            // into bin, and reusing the output folder's last two folder names.
            var program = Path.Combine(outDir.Parent.Parent.Parent.Parent.FullName, "bin", outDir.Parent.Name, outDir.Name, "PureAudioPlayer.Console");
            // A socket name of its own keeps this tmux server apart from any other running on the
            // machine.
            var socket = "pap-" + Guid.NewGuid().ToString("N");
            string Tmux(params string[] args)
            {
                // A failure from Tool.Run comes back as null. The has-session loop below uses this
                // to see that the session has ended.
                try { return Encoding.UTF8.GetString(Tool.Run("tmux", new[] { "-L", socket }.Concat(args).ToArray())); }
                catch (InvalidOperationException) { return null; }
            }
            string WaitFor(string text)
            {
                var screen = string.Empty;
                // Captures the pane up to 100 times, 100 ms apart, or about 10 s, until the text
                // appears.
                for (int i = 0; i < 100 && !screen.Contains(text); i++, Thread.Sleep(100))
                    screen = Tmux("capture-pane", "-p", "-J", "-t", "p") ?? string.Empty;
                return screen;
            }
            // Starts the player inside a detached 120x40 session in dir, with "music" as its
            // argument.
            Tmux("new-session", "-d", "-s", "p", "-x", "120", "-y", "40", "-c", dir, program, "music");
            try
            {
                Assert.Contains("Output:", WaitFor("Output:"));
                // The folder name is typed as literal keys. The two files from Extra join music's
                // two, giving 4.
                Tmux("send-keys", "-t", "p", "-l", "Extra");
                Assert.Contains("Queue: 4 files", WaitFor("Queue: 4 files"));
                // Escape should end the player. The loop then waits up to about 10 s for the
                // session to disappear.
                Tmux("send-keys", "-t", "p", "Escape");
                for (int i = 0; i < 100 && Tmux("has-session", "-t", "p") != null; i++)
                    Thread.Sleep(100);
            }
            finally
            {
                // The server is killed in every case, so a failed assert leaves no tmux server
                // behind.
                Tmux("kill-server");
            }
        }

        private sealed class BlockingQueue : System.Collections.Concurrent.BlockingCollection<string>
        {
            /// <summary>
            /// Hides the base Take. It returns null after 5 s instead of blocking forever, so a
            /// missing message fails an assert rather than hanging the test run.
            /// </summary>
            public new string Take() => TryTake(out var item, 5000) ? item : null;
        }

        [Fact]
        public void UpdateFindsANewVersionOnItsSite()
        {
            var requests = new List<string>();
            // Makes every server certificate acceptable for this process, so the self-signed one
            // below passes.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=updates.example", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Exporting to PFX and loading it back yields a certificate with its private key,
                // which AuthenticateAsServer needs.
                var certificate = X509CertificateLoader.LoadPkcs12(request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1))
                    .Export(X509ContentType.Pfx), null);
                var listener = new TcpListener(IPAddress.Loopback, 443);
                listener.Start();
                // The answers are served in order, one per connection: a newer version with
                // English text, the same version, a newer version that is then skipped, and a
                // version with an unreadable date.
                var answers = new[]
                {
                    "{\"version\":\"1.93\",\"date\":\"2026-11-01\",\"text\":{\"en\":\"Faster\\nBetter\",\"xx\":\"-\"}}",
                    "{\"version\":\"1.92\",\"date\":\"2026-11-01\"}",
                    "{\"version\":\"1.94\",\"date\":\"2026-11-01\"}",
                    "{\"version\":\"1.95\",\"date\":\"not a date\"}",
                };
                var server = Task.Run(() =>
                {
                    // For each connection the server completes the TLS handshake and reads the
                    // request byte by byte up to the blank line ending the head. It records that
                    // head, then sends the JSON with Connection: close.
                    foreach (var answer in answers)
                        using (var client = listener.AcceptTcpClient())
                        using (var ssl = new SslStream(client.GetStream()))
                        {
                            ssl.AuthenticateAsServer(certificate);
                            var head = new StringBuilder();
                            while (!head.ToString().EndsWith("\r\n\r\n"))
                                head.Append((char)ssl.ReadByte());
                            requests.Add(head.ToString());
                            var body = Encoding.UTF8.GetBytes(answer);
                            ssl.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                            ssl.Write(body);
                        }
                    // Stops listening after the fourth answer, so the last check finds no server.
                    listener.Stop();
                });
                try
                {
                    // No text exists for the language "x", so the English text is returned, with
                    // its escaped newline decoded.
                    var found = Update.CheckNew("1.92.0.0", null, "PureAudioPlayer.Console/1.92", new[] { "x" }, "/setup/version.json");
                    Assert.Equal(("1.93", new DateTime(2026, 11, 1), "Faster\nBetter"), (found.Version, found.Date, found.Text));
                    Assert.StartsWith("GET /setup/version.json HTTP/1.1", requests[0]);
                    Assert.Contains("User-Agent: PureAudioPlayer.Console/1.92 (", requests[0]);

                    Assert.Null(Update.CheckNew("1.92.0.0", null));
                    // With "1.94" as the second argument, an answer of 1.94 counts as nothing new.
                    Assert.Null(Update.CheckNew("1.92.0.0", "1.94"));
                    found = Update.CheckNew("1.92.0.0", "1.94");
                    // An unreadable date becomes today, and a missing text becomes empty.
                    Assert.Equal(("1.95", DateTime.Today, string.Empty), (found.Version, found.Date, found.Text));
                    Assert.True(server.Wait(5000));
                    // With no server left, CheckNew returns null rather than throwing.
                    Assert.Null(Update.CheckNew("1.92.0.0", null));
                }
                finally
                {
                    // Also runs when an assert fails, so the port is not left bound.
                    listener.Stop();
                }
            }
        }
    }
}
