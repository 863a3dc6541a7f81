using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PureAudioPlayer.Tests
{
    public class ConsoleTests
    {
        [Fact]
        public void SecondStartHandsItsFilesThroughThePipe()
        {
            var name = "pap-test-" + Guid.NewGuid().ToString("N");
            Assert.True(SingleInstance.IsSingle(name));
            var first = SingleInstance.Mutex;
            Assert.False(Task.Run(() => SingleInstance.IsSingle(name)).Result);
            first.ReleaseMutex();

            var received = new BlockingQueue();
            var token = new CancellationTokenSource();
            var server = Task.Run(() => Pipe.Server(token, (command, argument) => received.Add(command + ":" + argument)));
            Assert.True(Pipe.Send(Pipe.eCommand.Add, "/music/a;/music/b", 2000));
            Assert.Equal("Add:/music/a;/music/b", received.Take());
            Assert.True(Pipe.Send(Pipe.eCommand.Play, "/music/c", 2000));
            Assert.Equal("Play:/music/c", received.Take());
            token.Cancel();
            Assert.True(server.Wait(5000));
            Assert.False(Pipe.Send(Pipe.eCommand.Play, "/music/d", 100));
        }

        private sealed class BlockingQueue : System.Collections.Concurrent.BlockingCollection<string>
        {
            public new string Take() => TryTake(out var item, 5000) ? item : null;
        }

        [Fact]
        public void UpdateFindsANewVersionOnItsSite()
        {
            var requests = new List<string>();
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=updates.example", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var certificate = X509CertificateLoader.LoadPkcs12(request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1))
                    .Export(X509ContentType.Pfx), null);
                var listener = new TcpListener(IPAddress.Loopback, 443);
                listener.Start();
                var answers = new[]
                {
                    "{\"version\":\"1.93\",\"date\":\"2026-11-01\",\"text\":{\"en\":\"Faster\\nBetter\",\"xx\":\"-\"}}",
                    "{\"version\":\"1.92\",\"date\":\"2026-11-01\"}",
                    "{\"version\":\"1.94\",\"date\":\"2026-11-01\"}",
                    "{\"version\":\"1.95\",\"date\":\"not a date\"}",
                };
                var server = Task.Run(() =>
                {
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
                    listener.Stop();
                });
                try
                {
                    var found = Update.CheckNew("1.92.0.0", null, "PureAudioPlayer.Console/1.92", new[] { "x" }, "/setup/version.json");
                    Assert.Equal(("1.93", new DateTime(2026, 11, 1), "Faster\nBetter"), (found.Version, found.Date, found.Text));
                    Assert.StartsWith("GET /setup/version.json HTTP/1.1", requests[0]);
                    Assert.Contains("User-Agent: PureAudioPlayer.Console/1.92 (", requests[0]);

                    Assert.Null(Update.CheckNew("1.92.0.0", null));
                    Assert.Null(Update.CheckNew("1.92.0.0", "1.94"));
                    found = Update.CheckNew("1.92.0.0", "1.94");
                    Assert.Equal(("1.95", DateTime.Today, string.Empty), (found.Version, found.Date, found.Text));
                    Assert.True(server.Wait(5000));
                    Assert.Null(Update.CheckNew("1.92.0.0", null));
                }
                finally
                {
                    listener.Stop();
                }
            }
        }
    }
}
