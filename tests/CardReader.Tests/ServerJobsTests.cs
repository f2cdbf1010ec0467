/*
 * Tests the Uploader jobs that talk to the server: the online check, directly and through a proxy,
 * login, upload and statistics. The TachoServer fixture supplies the server URL and its data
 * folder. Each test changes Properties.Settings.Default and restores the URL and proxy type in
 * finally, because these settings and Uploader.Instance are shared by every test in the
 * collection. AnswerOnce acts as a one-shot HTTP server on a raw TcpListener to script exact
 * replies.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace CardReader.Tests
{
    [Collection("Uploader")]
    public class ServerJobsTests
    {
        /// <summary>
        /// xUnit injects the fixture, whose Url is restored after each test that points elsewhere.
        /// </summary>
        readonly TachoServer server;
        readonly Properties.Settings settings = Properties.Settings.Default;

        public ServerJobsTests(TachoServer server)
        {
            this.server = server;
        }

        [Fact]
        public void StatusIsOnlineAtTheStandInAndOfflineWhereNothingListens()
        {
            Assert.True(Uploader.Instance.IsOnline);
            // Port 0 gets a free port from the OS. Stopping the listener at once leaves a port
            // where nothing listens, so the connection is refused.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            settings["Url"] = $"http://127.0.0.1:{port}/Home/";
            try
            {
                Assert.False(Uploader.Instance.IsOnline);
                // A failed check leaves its reason in Error.
                Assert.NotEmpty(Uploader.Instance.Error);
            }
            finally
            {
                // Restored even when an assertion fails, so later tests reach the server again.
                settings["Url"] = server.Url;
            }
        }

        [Fact]
        public void StatusGoesThroughTheProxy()
        {
            // The proxy points at the server's own port, and the .invalid host never resolves. The
            // check can therefore succeed only if the request goes to the proxy address.
            settings["ProxyType"] = 2;
            settings["ProxyAddress"] = "127.0.0.1";
            settings["ProxyPort"] = new System.Uri(server.Url).Port;
            settings["Url"] = "http://tachoserver.invalid/Home/";
            try
            {
                Assert.True(Uploader.Instance.IsOnline);
            }
            finally
            {
                settings["ProxyType"] = 0;
                settings["Url"] = server.Url;
            }
        }

        [Fact]
        public void TheProxyLoginGoesToTheProxyOnly()
        {
            // A raw listener acts as the proxy so the test sees every request head.
            TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            settings["ProxyType"] = 2;
            settings["ProxyAddress"] = "127.0.0.1";
            settings["ProxyPort"] = ((IPEndPoint)proxy.LocalEndpoint).Port;
            settings["ProxyUser"] = "proxy-user";
            settings["ProxyPass"] = "proxy-pass";
            settings["Url"] = "http://tachoserver.invalid/Home/";
            try
            {
                // IsOnline blocks while the test answers on the listener, so it runs on another
                // thread.
                Task<bool> online = Task.Run(() => Uploader.Instance.IsOnline);
                // The first reply demands proxy credentials, so the retry must carry
                // Proxy-Authorization.
                AnswerOnce(proxy, "407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"proxy\"", "");
                // The next reply is a 401 from the server side offering Basic login. Answering it
                // with the proxy user would open a third connection.
                Assert.Contains("\nProxy-Authorization: Basic", AnswerOnce(proxy, "401 Unauthorized\r\nWWW-Authenticate: Basic realm=\"server\"", ""));
                // If the online task finishes before any further connection arrives, no retry
                // followed the 401.
                Assert.Same(online, Task.WhenAny(online, proxy.AcceptTcpClientAsync()).Result);
                // A 401 reply counts as offline.
                Assert.False(online.Result);
            }
            finally
            {
                proxy.Stop();
                settings["ProxyType"] = 0;
                settings["ProxyUser"] = "";
                settings["Url"] = server.Url;
            }
        }

        [Fact]
        public void LoginFindsTheCompanyOfAKnownTokenOnly()
        {
            // The token is set directly in settings, without InvokeLogin, and GetCompanyName reads
            // it.
            settings.Token = "demo-token";
            Assert.True(Uploader.Instance.GetCompanyName());
            Assert.Equal("ООО «Пример Транс»", Uploader.Instance.CompanyName);
            Assert.Equal("1001", Uploader.GetCompanyId());

            settings.Token = "unknown-token";
            Assert.False(Uploader.Instance.GetCompanyName());
            // After a failed lookup GetCompanyId returns null, so nothing is left over from the
            // earlier token.
            Assert.Null(Uploader.GetCompanyId());
        }

        [Fact]
        public void UploadKeepsTheDumpUnderTheTokensCompany()
        {
            byte[] dump = Dumps.Dump("RU00000012345600", "Иванов", 0);
            settings.Token = "demo-token";
            // Upload returns the server's reply as text, starting with Принято on success and
            // Error: on refusal.
            Assert.StartsWith("Принято", Uploader.Upload(dump, new System.DateTime(2024, 3, 3, 10, 0, 0)));
            // The dump is kept under the company id folder with the given date in its name.
            // Assert.Single also rules out a second upload that day.
            string kept = Assert.Single(Directory.GetFiles(Path.Combine(server.DataFolder, "dumps", "1001"), "2024-03-03_*.ddd"));
            Assert.Equal(dump, File.ReadAllBytes(kept));

            settings.Token = "unknown-token";
            // The same bytes under an unknown token are refused.
            Assert.StartsWith("Error:", Uploader.Upload(dump, new System.DateTime(2024, 3, 3)));
        }

        [Fact]
        public void StatsSendsEachDumpAnonymizedAndOnlyOnce()
        {
            Uploader uploader = Uploader.Instance;
            // Empties the queue so only the two dumps below are counted.
            foreach (FileInfo queued in uploader.FilesToUpload())
                queued.Delete();
            uploader.CopyFile(Dumps.Write("first.ddd", Dumps.Dump("RU00000011111100", "Иванов", 0)));
            uploader.CopyFile(Dumps.Write("second.ddd", Dumps.Dump("RU00000022222200", "Петров", 0)));
            string dumpsFolder = Path.Combine(server.DataFolder, "dumps");
            // Dumps kept by other tests, counted in advance to predict the last value of Stats.
            int dumps = Directory.Exists(dumpsFolder) ? Directory.GetFiles(dumpsFolder, "*", SearchOption.AllDirectories).Length : 0;

            Assert.Equal(0, Program.GetStats(uploader));
            // Both files count in the first four values on the first run. On the second run two of
            // them drop to 0, showing nothing is sent again while the queue still holds both.
            Assert.Equal(new int?[] { 2, 2, 2, 2, dumps }, uploader.Stats);
            string[] kept = Directory.GetFiles(Path.Combine(server.DataFolder, "stats"));
            Assert.Equal(2, kept.Length);
            foreach (string file in kept)
            {
                // Read as ISO-8859-5 so that Cyrillic names written by Dumps would be found if
                // present.
                string text = Encoding.GetEncoding(28595).GetString(File.ReadAllBytes(file));
                foreach (string personal in new[] { "RU000000", "Иванов", "Петров", "Иван", "7700123456" })
                    Assert.DoesNotContain(personal, text);
                File.Delete(file);
            }

            // A second run over the same queue stores nothing new.
            Assert.Equal(0, Program.GetStats(uploader));
            Assert.Empty(Directory.GetFiles(Path.Combine(server.DataFolder, "stats")));
            // SavedStat keeps the last Stats joined with ';'.
            Assert.Equal($"2;2;0;0;{dumps}", settings.SavedStat);
            // The queue still holds both dumps after sending.
            Assert.Equal(2, settings.FilesCount);
        }

        [Fact]
        public void StatsEndsWithAnErrorWhenTheReplyIsShort()
        {
            Uploader uploader = Uploader.Instance;
            foreach (FileInfo queued in uploader.FilesToUpload())
                queued.Delete();
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            settings["Url"] = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/Home/";
            try
            {
                // GetStats blocks until its final progress event, so it runs on a task while the
                // test answers.
                Task<int> stats = Task.Run(() => Program.GetStats(uploader));
                // The body 1;2 has fewer than the five fields Stats holds, so the run must end
                // with Error set.
                AnswerOnce(listener, "200 OK", "1;2");
                // The 30-second limit keeps a run that never signals completion from hanging the
                // suite.
                Assert.True(stats.Wait(TimeSpan.FromSeconds(30)));
                Assert.Equal(1, stats.Result);
                Assert.NotEmpty(uploader.Error);
            }
            finally
            {
                listener.Stop();
                settings["Url"] = server.Url;
            }
        }

        /// <summary>
        /// Answers one request at the listener with the status, and any headers after it, and the
        /// body; returns the request's head.
        /// </summary>
        static string AnswerOnce(TcpListener listener, string status, string body)
        {
            using (TcpClient client = listener.AcceptTcpClient())
            {
                NetworkStream stream = client.GetStream();
                StringBuilder head = new StringBuilder();
                // Reads the head byte by byte up to the blank line that ends it, each byte taken
                // as one character.
                while (!head.ToString().EndsWith("\r\n\r\n"))
                    head.Append((char)stream.ReadByte());
                // A request without Content-Length makes int.Parse throw on the empty group.
                int length = int.Parse(Regex.Match(head.ToString(), @"Content-Length: (\d+)").Groups[1].Value);
                // The body is read and dropped so the whole request is consumed before replying.
                for (int i = 0; i < length; i++)
                    stream.ReadByte();
                // body.Length counts characters, which equals bytes only for ASCII bodies.
                // Connection: close makes the client open a new connection for its next request,
                // which the next AnswerOnce call accepts.
                byte[] reply = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}");
                stream.Write(reply, 0, reply.Length);
                return head.ToString();
            }
        }
    }
}
