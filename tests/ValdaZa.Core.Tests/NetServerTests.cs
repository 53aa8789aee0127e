/*
 * Exercises the TCP framework through small subclasses: LineServer opens up the protected
 * acceptor, connector and stop calls of TCP_NetServer and logs connection events in Seen, while
 * LineClient maps command words to handlers that reply, stream data, close or refuse. Tests talk
 * to an acceptor through plain TcpClient sockets and read replies as text lines, or let a
 * connector dial an acceptor of the same server. Each test instance gets a new server and a free
 * port, and Dispose stops the server so listeners and connectors end with the test.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ValdaZa.Core.Framework;
using Xunit;

namespace ValdaZa.Core.Tests
{
    public class LineServer : TCP_NetServer
    {
        /// <summary>
        /// Events in arrival order; tests count entries such as "connect" to see reconnects.
        /// </summary>
        public readonly ConcurrentQueue<string> Seen = new ConcurrentQueue<string>();

        public TCP_NetListener Listen(int port, Action<TCP_NetListener> init = null) { return AddAcceptor("LINE", port, init); }
        public T Connect<T>(TCP_ConnectionSetting settings) where T : TCP_NetClient, new() { return AddConnector<T>(settings); }
        public void Remove(TCP_NetClient client) { RemoveConnector(client); }
        public void StopNow() { OnStop(); }

        public LineClient Accepted;

        /// <summary>
        /// Keeps the most recently accepted client so a test can check its state, such as whether
        /// TLS was negotiated.
        /// </summary>
        protected override TCP_NetClient OnAccept(TCP_NetListener acceptor, TCP_EndPoint endPoint) { return Accepted = new LineClient(); }
        protected override void OnConnect(TCP_NetClient client) { Seen.Enqueue("connect"); }
        protected override void OnDisconnect(TCP_NetClient client) { Seen.Enqueue("disconnect"); }
        protected override void OnException(TCP_NetClient client, Exception ex) { Seen.Enqueue("exception " + ex.Message); }
    }

    /// <summary>ECHO a b answers ECHO a b; BIG n answers n bytes and a line; FILE path sends the file; BYE closes gracefully; FAIL is refused.</summary>
    public class LineClient : TCP_NetClient<LineClient>
    {
        /// <summary>
        /// Static, so every instance adds to one queue and the server-side client can report what a
        /// connector sent; entries stay across tests in the same process.
        /// </summary>
        public static readonly ConcurrentQueue<string> Received = new ConcurrentQueue<string>();

        public LineClient()
        {
            // A handler returning true keeps the connection; FAIL returns false, which the tests
            // show closes it, as does a command missing from the map. ECHO rebuilds the line from
            // the parsed parameters, BIG sends an unescaped raw run of x characters, and ERR sends
            // an error and closes.
            CommandMap = new Dictionary<string, Func<LineClient, TCP_NetPacket, bool>>
            {
                { "ECHO", (c, p) => { var reply = TCP_NetPacket.Create("ECHO"); foreach (var s in p.Parameters) reply = reply < s; c.Send(reply < new EndOfPacket(EOP)); return true; } },
                { "BIG", (c, p) => { p.Read(out int n); c.Send(TCP_NetPacket.Create(new string('x', n) + "\r\n", ENUM_NETPACKET_TYPE.RAW)); return true; } },
                { "FILE", (c, p) => { p.Read(out string path); c.Send(new TCP_StreamPacket(path)); return true; } },
                { "BYE", (c, p) => { c.Send(TCP_NetPacket.Create("BYE") < new EndOfPacket(EOP)); c.Close(true); return true; } },
                { "ERR", (c, p) => { c.SendError("E100", true); return true; } },
                { "HELLO", (c, p) => { Received.Enqueue(p.ToString().Trim()); return true; } },
                { "FAIL", (c, p) => false },
            };
        }
    }

    public class NetServerTests : IDisposable
    {
        private readonly LineServer _server = new LineServer();
        private readonly int _port = FreePort();

        public static int FreePort()
        {
            // Binding port 0 lets the system pick a free loopback port, which is read back and
            // released for the test's listener.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose() { _server.StopNow(); }

        private TcpClient Dial()
        {
            var client = new TcpClient("127.0.0.1", _port);
            client.ReceiveTimeout = 10000;
            return client;
        }

        /// <summary>The peer closed: end of stream, or a reset (the framework's sockets linger 0).</summary>
        public static bool Closed(TcpClient client)
        {
            try
            {
                // A zero-byte read means the peer ended the stream.
                return client.GetStream().Read(new byte[1], 0, 1) == 0;
            }
            catch (IOException)
            {
                return true;
            }
        }

        [System.Runtime.InteropServices.DllImport("libc")]
        private static extern int getsockopt(IntPtr socket, int level, int name, ref int value, ref int length);

        private static int TcpOption(Socket socket, int name)
        {
            int value = 0, length = 4;
            // Reads an int option at level 6, the TCP level, through libc; a zero return means
            // success and the value comes back through the ref argument.
            Assert.Equal(0, getsockopt(socket.Handle, 6, name, ref value, ref length));
            return value;
        }

        private static void Say(TcpClient client, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            client.GetStream().Write(bytes, 0, bytes.Length);
        }

        [Fact]
        public void AcceptedClientsAnswerCommandLinesAndNoop()
        {
            _server.Listen(_port);
            using (var client = Dial())
            {
                var reader = new StreamReader(client.GetStream());
                // Three commands in one write must be split into lines and answered in order; NOOP
                // is not in the command map yet still gets OK. The %20 survives because the
                // parameter is unescaped when parsed and escaped again in the reply.
                Say(client, "ECHO hello%20world 2\r\nNOOP\r\nECHO 3\r\n");
                Assert.Equal("ECHO hello%20world 2", reader.ReadLine());
                Assert.Equal("OK", reader.ReadLine());
                Assert.Equal("ECHO 3", reader.ReadLine());
            }
        }

        [Theory]
        [InlineData("WHAT\r\n")]
        [InlineData("FAIL\r\n")]
        public void AnUnknownCommandOrARefusingHandlerClosesTheConnection(string line)
        {
            _server.Listen(_port);
            using (var client = Dial())
            {
                Say(client, line);
                // Both an unmapped word and a handler returning false end the connection.
                Assert.True(Closed(client));
            }
        }

        [Fact]
        public void QueuedRepliesArriveWholeAndInOrderAndCloseTrueSendsThemFirst()
        {
            var file = Path.GetTempFileName();
            // 3000 five-digit numbers, each with a comma, make an 18000 character line.
            var content = string.Concat(Enumerable.Range(0, 3000).Select(i => i.ToString("D5") + ","));
            File.WriteAllText(file, content + "\r\n");
            _server.Listen(_port);
            using (var client = Dial())
            {
                var reader = new StreamReader(client.GetStream());
                var burst = new StringBuilder();
                for (int i = 0; i < 50; i++)
                    burst.Append("ECHO " + i + "\r\n");
                // The path is escaped so spaces or other separators in the temp path stay one
                // parameter. ERR closes after sending, so the replies queued ahead of it arrive
                // first and "ECHO late" is never answered.
                burst.Append("BIG 20000\r\nFILE " + TCP_NetPacket.Escape(file) + "\r\nERR\r\nECHO late\r\n");
                Say(client, burst.ToString());

                for (int i = 0; i < 50; i++)
                    Assert.Equal("ECHO " + i, reader.ReadLine());
                Assert.Equal(new string('x', 20000), reader.ReadLine());
                Assert.Equal(content, reader.ReadLine());
                Assert.Equal("ERR E100", reader.ReadLine());
                // After "ERR E100" the stream ends without any reply to "ECHO late".
                Assert.True(Closed(client));
            }
        }

        [Fact]
        public void TheReceiveBufferGrowsForLongLinesUpToItsLimit()
        {
            _server.Listen(_port);
            using (var client = Dial())
            {
                // A line three times the minimum read buffer must still come back whole, so the
                // buffer has to grow past its starting size.
                var longWord = new string('w', 3 * TCP_NetDriver.MIN_READ_BUFFER);
                Say(client, "ECHO " + longWord + "\r\n");
                Assert.Equal("ECHO " + longWord, new StreamReader(client.GetStream()).ReadLine());

                // One byte over the maximum with no line end cannot fit, so the server closes; the
                // write itself may fail with IOException once the peer resets, which is ignored
                // since only the close is checked.
                var endless = new byte[TCP_NetDriver.MAX_READ_BUFFER + 1];
                try
                {
                    client.GetStream().Write(endless, 0, endless.Length);
                }
                catch (IOException)
                {
                }
                Assert.True(Closed(client));
            }
        }

        [Fact]
        public void ConnectorsReportTheirEventsAndReconnectUntilRemoved()
        {
            var settings = new TCP_ConnectionSetting("Host=127.0.0.1;Port=" + _port);
            var connector = _server.Connect<LineClient>(settings);
            // No listener exists yet, so after a second nothing has been logged, not even an
            // exception event.
            Thread.Sleep(1000);
            Assert.Empty(_server.Seen);

            var listener = _server.Listen(_port);
            // Once the listener exists, the connector's retries reach it and a connect is logged.
            Ui.WaitUntil(() => _server.Seen.Contains("connect"), "the retried connection", 12);
            Assert.True(connector.IsAvailable);
            Assert.True(connector.IsConnected());
            connector.Driver.SetKeepAliveDetails(true, 5000, 3000);
            // Keep-alive times are given in milliseconds and the TCP options hold seconds: 5000 ms
            // reads back as 5 and 3000 ms as 3.
            Assert.Equal(5, TcpOption(connector.Driver.Socket, 4)); // TCP_KEEPIDLE, seconds
            Assert.Equal(3, TcpOption(connector.Driver.Socket, 5)); // TCP_KEEPINTVL

            connector.Send(TCP_NetPacket.Create("HELLO") < "from-connector" < new EndOfPacket(null));
            // The HELLO handler on the accepted side records the packet text, which shows the
            // connector's packet arrived whole.
            Ui.WaitUntil(() => LineClient.Received.Contains("HELLO from-connector"), "the connector's packet");

            // Closing a connector still on the server's list counts as a drop: a disconnect is
            // logged and a second connect follows.
            connector.Close();
            Ui.WaitUntil(() => _server.Seen.Contains("disconnect"), "the disconnect");
            Ui.WaitUntil(() => _server.Seen.Count(e => e == "connect") == 2, "the reconnect after a drop", 12);

            // Once removed, closing it starts no retry, so after six seconds the count stays at
            // two.
            _server.Remove(connector);
            connector.Close();
            Thread.Sleep(6000);
            Assert.Equal(2, _server.Seen.Count(e => e == "connect"));
        }

        [Fact]
        public void ATlsAcceptorAndATlsConnectorTalkSecured()
        {
            _server.Listen(_port, acceptor =>
            {
                // The acceptor requires SSL and loads its certificate and password from the test
                // data folder.
                acceptor.Settings.SslMode = TCP_SslMode.Required;
                acceptor.Settings.CertificateFile = Path.Combine(AppConfig.BaseDir, "data", "test.pfx");
                acceptor.Settings.CertificatePassword = "test";
            });
            var connector = _server.Connect<LineClient>(new TCP_ConnectionSetting("Host=127.0.0.1;SslMode=2;Port=" + _port));
            Ui.WaitUntil(() => _server.Seen.Contains("connect"), "the TLS connection");
            // The connector and, after polling, the accepted client must both report IsSecured.
            Assert.True(connector.IsSecured);
            Ui.WaitUntil(() => _server.Accepted != null && _server.Accepted.IsSecured, "the server side secured");
            // Data is not sent here: Mono's SslStream holds a write while a read is pending.
            _server.Remove(connector);
            connector.Close();
        }

        [Fact]
        public void StopDisposesAcceptorsAndConnectors()
        {
            var listener = _server.Listen(_port);
            var connector = _server.Connect<LineClient>(new TCP_ConnectionSetting("Host=127.0.0.1;Port=" + _port));
            Ui.WaitUntil(() => connector.IsAvailable, "the connector");

            _server.StopNow();
            // Stopping clears the listener socket and takes the connector down, so a new dial to
            // the port is refused with SocketException.
            Assert.Null(listener.Socket);
            Assert.False(connector.IsAvailable);
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", _port));
        }
    }
}
