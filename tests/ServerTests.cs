/*
 * Tests a TCP chat server on port 1257 end to end through real loopback sockets, checking the
 * static ClientGroup._ClientTable and console text the server prints. Each test starts a Server,
 * connects TcpClients, then checks relayed bytes, table entries and console lines. Relayed
 * messages arrive as the client count, the text and a zero byte. Polling helpers absorb the delay
 * between client actions and the server's accept and relay work.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace telsaVan
{
    // Every test uses port 1257, so they stay in one class and run one after another.
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// Saved so Dispose can restore the real console; xUnit builds a new instance per test, so
        /// each test captures into its own writer.
        /// </summary>
        private readonly TextWriter _ConsoleOut = Console.Out;
        private readonly StringWriter _Console = new StringWriter();

        public ServerTests() {
            // Redirected so server console lines can be searched by later assertions.
            Console.SetOut(_Console);
        }

        public void Dispose() {
            Console.SetOut(_ConsoleOut);
        }

        /// <summary>
        /// Polls every 20 ms and fails the test after 10 seconds instead of hanging forever.
        /// </summary>
        private static void WaitFor(Func<bool> condition) {
            DateTime end = DateTime.Now.AddSeconds(10);
            while (!condition()) {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Retries until the listener accepts, since the server may not be listening yet.
        /// </summary>
        private static TcpClient Connect() {
            TcpClient client = null;
            WaitFor(() => {
                try {
                    client = new TcpClient("127.0.0.1", 1257);
                    // A 5 second receive timeout makes a missing reply fail Read instead of
                    // blocking the test.
                    client.ReceiveTimeout = 5000;
                    return true;
                }
                catch (SocketException) {
                    return false;
                }
            });
            return client;
        }

        private static string Read(TcpClient client, int count) {
            byte[] buffer = new byte[count];
            int read = 0;
            // A stream Read may return fewer bytes than asked, so it loops until exactly count
            // bytes arrive.
            while (read < count) {
                int n = client.GetStream().Read(buffer, read, count - read);
                // Zero bytes means the server closed the connection before sending the expected
                // reply.
                Assert.NotEqual(0, n);
                read += n;
            }
            return Encoding.UTF8.GetString(buffer);
        }

        private string[] Keys(int count) {
            // Waits for the server to register exactly count entries, so callers know every client
            // has been accepted.
            WaitFor(() => ClientGroup._ClientTable.Count == count);
            return ClientGroup._ClientTable.Keys.Cast<string>().ToArray();
        }

        [Fact]
        public void StartPrintsAndAcceptsOnPort1257() {
            TcpListener taken = new TcpListener(System.Net.IPAddress.Any, 1257);
            taken.Start();
            // With another listener holding the port, serverStart reports failure with false.
            Assert.False(new Server().serverStart());
            taken.Stop();
            // Runs the server assembly as its own process under mono so its startup output can be
            // read from standard output.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + typeof(Server).Assembly.Location + "\"") {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            // Set so the child's console output is UTF-8, matching StandardOutputEncoding, and the
            // Korean marker text matches.
            info.EnvironmentVariables["LANG"] = "C.UTF-8";
            StringBuilder output = new StringBuilder();
            using (Process server = Process.Start(info)) {
                server.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                server.BeginOutputReadLine();
                try {
                    WaitFor(() => { lock (output) return output.ToString().Contains("서버시작!"); });
                    using (TcpClient client = Connect()) {
                        WaitFor(() => { lock (output) return output.ToString().Contains("클라이언트 접속함"); });
                    }
                }
                finally {
                    // The child process would keep holding the port, so it is killed even when an
                    // assertion fails.
                    server.Kill();
                    server.WaitForExit();
                }
            }
        }

        [Fact]
        public void AcceptGivesEachClientItsOwnKey() {
            Server server = new Server();
            Assert.True(server.serverStart());
            using (TcpClient a = Connect())
            using (TcpClient b = Connect()) {
                string[] keys = Keys(2);
                Assert.NotEqual(keys[0], keys[1]);
                foreach (string key in keys) {
                    // The accept message for each client includes its table key.
                    WaitFor(() => _Console.ToString().Contains("클라이언트 접속함 " + key));
                }
                Assert.True(server.serverStop());
            }
        }

        [Fact]
        public void RelaySendsCountTextAndTerminatorToEveryClient() {
            Server server = new Server();
            Assert.True(server.serverStart());
            using (TcpClient a = Connect())
            using (TcpClient b = Connect()) {
                Keys(2);
                a.GetStream().Write(Encoding.UTF8.GetBytes("hi"), 0, 2);
                // Two clients in the table and "hi" give "2hi" plus the zero terminator, four
                // bytes.
                Assert.Equal("2hi\0", Read(a, 4));
                Assert.Equal("2hi\0", Read(b, 4));
                // A broken socket in the table does not cost the sender its connection.
                Socket broken = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                broken.Close();
                // The closed socket raises the table count to 3, as the next replies show.
                ClientGroup._ClientTable.Add("broken", broken);
                // Sending twice checks that the sender stays connected after the broken entry
                // fails.
                for (int i = 0; i < 2; i++) {
                    a.GetStream().Write(Encoding.UTF8.GetBytes("hi"), 0, 2);
                    Assert.Equal("3hi\0", Read(a, 4));
                }
                Assert.True(server.serverStop());
            }
        }

        [Fact]
        public void DisconnectRemovesTheClientFromTheCount() {
            Server server = new Server();
            Assert.True(server.serverStart());
            TcpClient a = Connect();
            string key = Keys(1)[0];
            using (TcpClient b = Connect()) {
                Keys(2);
                // A client that sends and then closes its side still gets its text, then the close.
                a.GetStream().Write(Encoding.UTF8.GetBytes("bye"), 0, 3);
                // Half-closes only the sending side, so the client can still read the relay.
                a.Client.Shutdown(SocketShutdown.Send);
                Assert.Equal("2bye\0", Read(a, 5));
                // Reading 0 bytes shows the server closed this connection after relaying.
                Assert.Equal(0, a.GetStream().Read(new byte[1], 0, 1));
                a.Close();
                WaitFor(() => _Console.ToString().Contains("클라이언트 접속끊킴 " + key));
                Assert.Equal("2bye\0", Read(b, 5));
                b.GetStream().Write(Encoding.UTF8.GetBytes("x"), 0, 1);
                // With only b left, the count drops to 1, giving the three bytes "1x" plus the
                // terminator.
                Assert.Equal("1x\0", Read(b, 3));
                Assert.True(server.serverStop());
            }
        }

        [Fact]
        public void StopWithNoClientsClosesThePort() {
            Server server = new Server();
            Assert.True(server.serverStart());
            Assert.True(server.serverStop());
            // Once stopped, nothing listens, so the connection attempt is refused.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 1257));
        }

        [Fact]
        public void StopClosesEveryClient() {
            Server server = new Server();
            Assert.True(server.serverStart());
            using (TcpClient a = Connect())
            using (TcpClient b = Connect()) {
                Keys(2);
                Assert.True(server.serverStop());
                // Each read returning 0 shows serverStop closed that client's socket.
                Assert.Equal(0, a.GetStream().Read(new byte[1], 0, 1));
                Assert.Equal(0, b.GetStream().Read(new byte[1], 0, 1));
            }
        }
    }
}
