/*
 * Exercises the synchronous TCP client stack against real loopback sockets. PeerServer plays the
 * remote side, and each test drives a Messenger_Client or Messenger_Driver configured by a
 * connection string that TCP_ConnectionSetting parses. The tests cover line, fixed-length, packet
 * and predicate reads and writes, failover between listed hosts and the marking of failed
 * endpoints, connect timeouts, and the driver pool's exclusivity, size limit, lifetime, failure
 * and idle-time handling. Socket error codes are the standard Winsock numbers: 10060 timed out,
 * 10061 refused, 10065 host unreachable.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ValdaZa.Core.Framework;
using ValdaZa.Core.Remote;
using Xunit;

namespace ValdaZa.Core.Tests
{
    /// <summary>A loopback server that keeps every accepted socket.</summary>
    public sealed class PeerServer : IDisposable
    {
        private readonly TcpListener _listener;
        public readonly BlockingCollection<Socket> Accepted = new BlockingCollection<Socket>();
        /// <summary>
        /// The listener binds port 0, so the operating system picks a free port, and this property
        /// reads it back.
        /// </summary>
        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        public PeerServer(int backlog = 10, bool accept = true, IPAddress address = null)
        {
            _listener = new TcpListener(address ?? IPAddress.Loopback, 0);
            _listener.Start(backlog);
            // When accept is false nothing takes connections off the queue, so once the backlog is
            // full further connects get no answer. The accept loop ends through the exception that
            // AcceptSocket throws once Dispose stops the listener.
            if (accept)
                Task.Run(() => { try { while (true) Accepted.Add(_listener.AcceptSocket()); } catch (Exception) { } });
        }

        public Socket Next()
        {
            Socket socket;
            // Waits at most 10 s for the next accepted socket and gives it a 10 s receive timeout,
            // so a missing reply fails the test instead of hanging it.
            Assert.True(Accepted.TryTake(out socket, 10000), "no connection arrived");
            socket.ReceiveTimeout = 10000;
            return socket;
        }

        public void Dispose() { _listener.Stop(); }
    }

    public class SyncClientTests
    {
        private static string ReadLine(Socket socket) { return HttpServerTests.ReadLine(new NetworkStream(socket)); }

        private static void Send(Socket socket, string text) { socket.Send(Encoding.UTF8.GetBytes(text)); }

        [Fact]
        public void AClientConnectsByConnectionStringAndTheDriverReadsAndWrites()
        {
            using (var server = new PeerServer())
            using (var client = new Messenger_Client("Server=127.0.0.1;Port=" + server.Port + ";Connect Timeout=2;Command Timeout=3"))
            {
                var peer = server.Next();
                var driver = client.Driver;
                Assert.True(client.IsConnected);
                Assert.Equal(3, driver.Settings.CommandTimeout);

                // Each write below is checked afterwards, in order, on the peer; Flush comes
                // before those reads so that everything has been pushed out.
                driver.SendRequest("HELLO there");
                driver.SendRequest(TCP_NetPacket.Create("PKT") < "a b" < new EndOfPacket(null));
                driver.WriteByte((byte)'!');
                driver.WriteBytes(Encoding.UTF8.GetBytes("xyz\r\n"), 0, 5);
                driver.WriteStream(new MemoryStream(Encoding.UTF8.GetBytes("streamed\r\n")));
                driver.Flush();
                Assert.Equal("HELLO there", ReadLine(peer));
                // The space in the packet parameter is escaped as %20, and sending the packet also
                // yields a second, empty line.
                Assert.Equal("PKT a%20b", ReadLine(peer));
                Assert.Equal("", ReadLine(peer));
                // The single byte and the five bytes join into one line, !xyz.
                Assert.Equal("!xyz", ReadLine(peer));
                Assert.Equal("streamed", ReadLine(peer));

                // One burst holds everything the reads below take apart in sequence; each read
                // starts where the previous one stopped.
                Send(peer, "line one\r\nblock12345CMD x%20y {3}\r\nAB#skip;keep;tail");
                Assert.Equal("line one", driver.ReadResponse());
                // With a count, ReadResponse takes exactly five bytes instead of reading to the
                // line end.
                Assert.Equal("block", driver.ReadResponse(5));
                Assert.Equal("12345", driver.ReadString(5));
                var packet = driver.ReadPacket();
                Assert.Equal("CMD", packet.Command);
                // Parameters come back unescaped, with %20 becoming a space, and the braces around
                // 3 are removed.
                Assert.Equal(new[] { "x y", "3" }, packet.Parameters);
                Assert.Equal('A', driver.ReadByte());
                var two = new byte[1];
                Assert.Equal(1, driver.ReadBytes(two, 0, 1));
                // SkipUntil consumes up to and including the #, so the next read starts at "skip".
                Assert.True(driver.SkipUntil(b => b == '#'));
                // The selector maps each byte, and returning -1 ends the read at the semicolon
                // without including it. The second call returning "keep" shows that the semicolon
                // was consumed.
                Assert.Equal("skip", driver.ReadUntil(b => b == ';' ? -1 : b));
                Assert.Equal("keep", driver.ReadUntil(b => b == ';' ? -1 : b));
                var copy = new MemoryStream();
                // Copies exactly the four remaining bytes into the stream.
                driver.ReadTo(copy, 4);
                Assert.Equal("tail", Encoding.UTF8.GetString(copy.ToArray()));

                Assert.False(driver.Noop());
                peer.Close();
                // Polls until the driver itself notices that the peer closed. A read after that
                // must throw and be recorded in LastException and HadExceptions.
                Ui.WaitUntil(() => !driver.IsConnected, "the closed connection");
                Assert.ThrowsAny<Exception>(() => driver.ReadString(4));
                Assert.NotNull(driver.LastException);
                Assert.True(driver.HadExceptions);
            }
        }

        [Fact]
        public void OpenFailsOverToTheNextEndpointSkipsAFailedOneAndRunsOutOfEndpoints()
        {
            using (var server = new PeerServer())
            using (var server6 = new PeerServer(address: IPAddress.IPv6Loopback))
            {
                var settings = new TCP_ConnectionSetting("Server=127.0.0.2,127.0.0.1;Port=" + server.Port + ";Connect Timeout=2");
                var dead = settings.HostEndPoints.First(e => e.Host == "127.0.0.2");
                // Opens repeatedly, at most 50 times, until the failing host is marked
                // unavailable; every open must end up on 127.0.0.1.
                for (int i = 0; i < 50 && dead.IsAvailable; i++)
                {
                    var driver = new Messenger_Driver(settings);
                    driver.Open();
                    Assert.Equal("127.0.0.1", driver.Host);
                    driver.Close();
                }
                Assert.False(dead.IsAvailable);

                var onlyDead = new TCP_ConnectionSetting("Server=127.0.0.2;Port=" + server.Port);
                var refused = new Messenger_Driver(onlyDead);
                // With only the failing host listed, Open throws host unreachable (10065), while
                // LastException keeps the refusal (10061) that came before it.
                Assert.Equal(10065, Assert.Throws<SocketException>(() => refused.Open()).ErrorCode);
                Assert.Equal(10061, ((SocketException)refused.LastException).ErrorCode);
                // A new driver on the same settings also gets 10065.
                var none = Assert.Throws<SocketException>(() => new Messenger_Driver(onlyDead).Open());
                Assert.Equal(10065, none.ErrorCode);

                // An IPv6 literal as Server reaches the listener on the IPv6 loopback.
                using (var client = new Messenger_Client("Server=::1;Port=" + server6.Port))
                    Assert.True(client.IsConnected);
            }
        }

        [Fact]
        public void AConnectThatGetsNoAnswerTimesOut()
        {
            // Backlog 1 and no accept loop: the four filler connects below fill the queue, and the
            // 500 ms sleep lets them land before the measured connect.
            using (var server = new PeerServer(1, false))
            {
                var fillers = Enumerable.Range(0, 4).Select(_ => new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)).ToList();
                fillers.ForEach(s => s.BeginConnect(IPAddress.Loopback, server.Port, null, null));
                Thread.Sleep(500);

                var settings = new TCP_ConnectionSetting("Server=127.0.0.1;Port=" + server.Port + ";Connect Timeout=1");
                var watch = Stopwatch.StartNew();
                var driver = new Messenger_Driver(settings);
                // With Connect Timeout=1 the open gives up after about a second with 10060, which
                // also marks the endpoint unavailable.
                Assert.Throws<SocketException>(() => driver.Open());
                Assert.Equal(10060, ((SocketException)driver.LastException).ErrorCode);
                Assert.InRange(watch.Elapsed.TotalSeconds, 0.9, 5);
                Assert.False(settings.HostEndPoints[0].IsAvailable);
                fillers.ForEach(s => s.Close());
            }
        }

        [Fact]
        public void APooledDriverIsHeldByOneClientAtATime()
        {
            using (var server = new PeerServer())
            {
                // Six threads each take and release a pooled driver 150 times against a pool of at
                // most two drivers.
                var settings = TCP_ConnectionSetting.Create("Server=127.0.0.1;Port=" + server.Port + ";Pooling=true;MaxPoolSize=2");
                var held = new ConcurrentDictionary<Messenger_Driver, bool>();
                int shared = 0;
                var threads = Enumerable.Range(0, 6).Select(_ => new Thread(() =>
                {
                    for (int round = 0; round < 150; round++)
                        using (var client = new Messenger_Client(settings))
                        {
                            var driver = client.Driver;
                            // TryAdd failing means another thread holds the same driver right now,
                            // and that is counted as sharing.
                            if (!held.TryAdd(driver, true))
                            {
                                Interlocked.Increment(ref shared);
                                continue;
                            }
                            // Yielding while the driver is held widens the window in which a
                            // second holder would be caught.
                            Thread.Yield();
                            // The entry is removed before the client is disposed and its driver
                            // goes back to the pool. In the other order, the next taker could find
                            // the driver still marked as held.
                            held.TryRemove(driver, out bool unused);
                        }
                })).ToList();
                threads.ForEach(t => t.Start());
                threads.ForEach(t => t.Join());
                Assert.Equal(0, shared);
            }
        }

        [Fact]
        public void PooledDriversAreReusedLimitedAndClosedWhenFailedOrExpired()
        {
            using (var server = new PeerServer())
            {
                // MaxPoolSize=1 allows a single driver, Connect Timeout=1 bounds the wait for it,
                // and ConnectionLifetime=1 expires it after one second.
                var settings = TCP_ConnectionSetting.Create("Server=127.0.0.1;Port=" + server.Port + ";Pooling=true;MaxPoolSize=1;Connect Timeout=1;ConnectionLifetime=1");
                Messenger_Driver first;
                using (var client = new Messenger_Client(settings))
                    first = client.Driver;
                var peer = server.Next();
                Assert.True(first.IsConnected);

                using (var client = new Messenger_Client(settings))
                {
                    Assert.Same(first, client.Driver);
                    var watch = Stopwatch.StartNew();
                    // While the only driver is held, another client waits about the one-second
                    // timeout and then throws TimeoutException.
                    Assert.Throws<TimeoutException>(() => new Messenger_Client(settings));
                    Assert.InRange(watch.Elapsed.TotalSeconds, 0.9, 5);
                }

                // Sleeping 2.1 s passes the one-second lifetime, so the next client gets a new
                // driver and the expired one is closed.
                Thread.Sleep(2100);
                using (var client = new Messenger_Client(settings))
                {
                    Assert.NotSame(first, client.Driver);
                    Assert.False(first.IsConnected);
                    first = client.Driver;
                    // Reporting an exception marks this driver as failed, so on return it is
                    // closed and not handed out again.
                    first.HandleException(new IOException("failed call"));
                }
                using (var client = new Messenger_Client(settings))
                    Assert.NotSame(first, client.Driver);
                Assert.False(first.IsConnected);

                // GetPoolManager with nulls returns the pool that belongs to these settings.
                var pool = (TCP_DriverPool)settings.GetPoolManager(null, null);
                Assert.False(pool.IsIdleTimeExpired());
                // With PoolIdleTime=0 a pool counts as idle-expired straight away, and
                // ReleaseAllEntry then closes the driver it kept.
                var idle = TCP_ConnectionSetting.Create("Server=127.0.0.1;Port=" + server.Port + ";Pooling=true;PoolIdleTime=0");
                Messenger_Driver kept;
                using (var client = new Messenger_Client(idle))
                    kept = client.Driver;
                var idlePool = (TCP_DriverPool)idle.GetPoolManager(null, null);
                Assert.True(idlePool.IsIdleTimeExpired());
                idlePool.ReleaseAllEntry();
                Assert.False(kept.IsConnected);
            }
        }
    }
}
