/*
 * Tests a TCP_NetServer over a raw TcpClient: WebSocket with both the current framing and the
 * older Hixie-76 handshake, a plain line protocol, and a Flash socket-policy answer. SocketServer
 * picks the connection class by the listener's class ID, and WsClient maps the ECHO command to a
 * reply packet carrying the same parameters. Each test gets a fresh server on a free port with one
 * client already connected, and Dispose tears both down. The helpers build masked client frames
 * and parse the server's unmasked ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ValdaZa.Core.Framework;
using Xunit;

namespace ValdaZa.Core.Tests
{
    public class SocketServer : TCP_NetServer
    {
        /// <summary>
        /// Exposes the base class's acceptor and stop calls so tests can open extra ports and shut
        /// the server down.
        /// </summary>
        public void Listen(string classID, int port) { AddAcceptor(classID, port); }
        public void StopNow() { OnStop(); }

        protected override TCP_NetClient OnAccept(TCP_NetListener acceptor, TCP_EndPoint endPoint)
        {
            // Connections on a listener registered with the policy class ID get the policy client;
            // any other listener gets a WsClient.
            if (acceptor.GetClassID() == FlashSocketPolicyClient.CLASSID)
                return new FlashSocketPolicyClient();
            return new WsClient();
        }
    }

    public class WsClient : WebSocketClient<WsClient>
    {
        public WsClient()
        {
            // ECHO rebuilds a packet from the received parameters and sends it with the inherited
            // EOP terminator.
            CommandMap = new Dictionary<string, Func<WsClient, TCP_NetPacket, bool>>
            {
                { "ECHO", (c, p) => { var reply = TCP_NetPacket.Create("ECHO"); foreach (var s in p.Parameters) reply = reply < s; c.Send(reply < new EndOfPacket(EOP)); return true; } },
            };
        }
    }

    public class WebSocketTests : IDisposable
    {
        private readonly SocketServer _server = new SocketServer();
        private readonly int _port = NetServerTests.FreePort();
        private readonly TcpClient _client;
        private readonly Stream _stream;

        public WebSocketTests()
        {
            _server.Listen("WS", _port);
            _client = new TcpClient("127.0.0.1", _port) { ReceiveTimeout = 10000 };
            _stream = _client.GetStream();
        }

        public void Dispose()
        {
            _client.Close();
            _server.StopNow();
        }

        private void Write(byte[] bytes) { _stream.Write(bytes, 0, bytes.Length); }
        private void Write(string text) { Write(Encoding.UTF8.GetBytes(text)); }

        private string ReadLine() { return HttpServerTests.ReadLine(_stream); }

        private List<string> ReadHead()
        {
            var lines = new List<string>();
            for (var line = ReadLine(); line.Length > 0; line = ReadLine())
                lines.Add(line);
            return lines;
        }

        private byte[] ReadBytes(int count) { return HttpServerTests.ReadBytes(_stream, count); }

        /// <summary>
        /// Builds a frame the way a client must send it: FIN in the top bit of the first byte, the
        /// opcode below it, and the mask bit always set. Lengths under 126 fit in the second byte.
        /// Lengths up to 65535 use marker 126 and two big-endian bytes, so 300 gives 0xFE, 0x01,
        /// 0x2C. Larger lengths use marker 127 and eight bytes. The payload is XORed with the four
        /// mask bytes in turn.
        /// </summary>
        public static byte[] Frame(int opCode, byte[] payload, bool fin = true)
        {
            var frame = new List<byte> { (byte)((fin ? 0x80 : 0) | opCode) };
            if (payload.Length < 126)
                frame.Add((byte)(0x80 | payload.Length));
            else if (payload.Length <= 0xFFFF)
                frame.AddRange(new[] { (byte)(0x80 | 126), (byte)(payload.Length >> 8), (byte)payload.Length });
            else
            {
                frame.Add(0x80 | 127);
                for (int shift = 56; shift >= 0; shift -= 8)
                    frame.Add((byte)((long)payload.Length >> shift));
            }
            var mask = new byte[] { 0x37, 0xFA, 0x21, 0x3D };
            frame.AddRange(mask);
            frame.AddRange(payload.Select((b, i) => (byte)(b ^ mask[i % 4])));
            return frame.ToArray();
        }

        private Tuple<int, byte[]> ReadFrame()
        {
            var head = ReadBytes(2);
            Assert.Equal(0, head[1] & 0x80); // the server does not mask
            // A 7-bit length of 126 or 127 means a 16- or 64-bit big-endian length follows; the
            // result pairs the opcode with the payload.
            long length = head[1] & 0x7F;
            if (length == 126)
                length = ReadBytes(2).Aggregate(0L, (n, b) => (n << 8) | b);
            else if (length == 127)
                length = ReadBytes(8).Aggregate(0L, (n, b) => (n << 8) | b);
            return Tuple.Create(head[0] & 0x0F, ReadBytes((int)length));
        }

        private string ReadText()
        {
            var frame = ReadFrame();
            // Opcode 1 is a text frame.
            Assert.Equal(1, frame.Item1);
            return Encoding.UTF8.GetString(frame.Item2);
        }

        [Fact]
        public void Rfc6455HandshakeFramesPingAndClose()
        {
            Write("GET /chat HTTP/1.1\r\nHost: server.example.com\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n\r\n");
            var head = ReadHead();
            Assert.Equal("HTTP/1.1 101 Switching Protocols", head[0]);
            // The accept value is derived from the request key, so the expected header is fixed
            // for this key.
            Assert.Contains("Sec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=", head);

            Write(Frame(1, Encoding.UTF8.GetBytes("ECHO short")));
            // Replies are text frames holding the echoed line with its CRLF terminator.
            Assert.Equal("ECHO short\r\n", ReadText());

            // 300 bytes forces the 16-bit length form, and 70000 below forces the 64-bit one.
            var medium = new string('m', 300);
            Write(Frame(1, Encoding.UTF8.GetBytes("ECHO " + medium)));
            Assert.Equal("ECHO " + medium + "\r\n", ReadText());

            var large = new string('L', 70000);
            Write(Frame(1, Encoding.UTF8.GetBytes("ECHO " + large)));
            Assert.Equal("ECHO " + large + "\r\n", ReadText());

            var split = Frame(1, Encoding.UTF8.GetBytes("ECHO split"));
            // The first five bytes are the two header bytes and three of the four mask bytes; the
            // pause makes the server assemble one frame from two reads.
            Write(split.Take(5).ToArray());
            Thread.Sleep(200);
            Write(split.Skip(5).ToArray());
            Assert.Equal("ECHO split\r\n", ReadText());

            // A text frame without FIN followed by a continuation frame (opcode 0) must be joined
            // into one message.
            Write(Frame(1, Encoding.UTF8.GetBytes("ECHO fir"), false).Concat(Frame(0, Encoding.UTF8.GetBytes("st part"))).ToArray());
            Assert.Equal("ECHO first part\r\n", ReadText());

            // A ping (9) is answered by a pong (10) with the same payload.
            Write(Frame(9, Encoding.UTF8.GetBytes("are you there")));
            var pong = ReadFrame();
            Assert.Equal(10, pong.Item1);
            Assert.Equal("are you there", Encoding.UTF8.GetString(pong.Item2));

            // A close (8) with status 1000 is echoed back, and then the connection is closed.
            Write(Frame(8, new byte[] { 0x03, 0xE8 }));
            var close = ReadFrame();
            Assert.Equal(8, close.Item1);
            Assert.Equal(new byte[] { 0x03, 0xE8 }, close.Item2);
            Assert.True(NetServerTests.Closed(_client));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Hixie76HandshakeAnswersTheChallengeAndFramesWorkBothWays(bool challengeInALaterRead)
        {
            // The eight challenge bytes follow the head either in the same write or, after a
            // pause, in a later one, so the server must wait for them before answering.
            Write("GET /demo HTTP/1.1\r\nHost: example.com\r\nConnection: Upgrade\r\nSec-WebSocket-Key2: 12998 5 Y3 1  .P00\r\nSec-WebSocket-Protocol: sample\r\nUpgrade: WebSocket\r\nSec-WebSocket-Key1: 4 @1  46546xW%0l 1 5\r\nOrigin: http://example.com\r\n\r\n" + (challengeInALaterRead ? "" : "^n:ds[4U"));
            if (challengeInALaterRead)
            {
                Thread.Sleep(300);
                Write("^n:ds[4U");
            }
            var answer = "HTTP/1.1 101 WebSocket Protocol Handshake\r\nUpgrade: WebSocket\r\nConnection: Upgrade\r\nSec-WebSocket-Origin: http://example.com\r\n" +
                "Sec-WebSocket-Location: ws://example.com/demo\r\nSec-WebSocket-Protocol: sample\r\n\r\n8jKS'y:G*Co,Wxa-";
            // After the header lines, the answer ends with the 16-byte challenge response.
            Assert.Equal(answer, Encoding.ASCII.GetString(ReadBytes(answer.Length)));

            // Old-style frames are a 0x00 byte, the text and a 0xFF byte. The 12-byte reply is 1
            // byte, plus 10 for "ECHO old" with CRLF, plus 1.
            Write(new byte[] { 0x00 }.Concat(Encoding.UTF8.GetBytes("ECHO old")).Concat(new byte[] { 0xFF }).ToArray());
            Assert.Equal(new byte[] { 0x00 }.Concat(Encoding.UTF8.GetBytes("ECHO old\r\n")).Concat(new byte[] { 0xFF }).ToArray(), ReadBytes(12));

            // 0xFF 0x00 is the closing handshake; the server echoes it and then closes.
            Write(new byte[] { 0xFF, 0x00 });
            Assert.Equal(new byte[] { 0xFF, 0x00 }, ReadBytes(2));
            Assert.True(NetServerTests.Closed(_client));
        }

        [Fact]
        public void APlainCommandLineTalksTheLineProtocol()
        {
            // Without an HTTP request, the connection works with CRLF-terminated command lines.
            Write("ECHO plain line\r\n");
            Assert.Equal("ECHO plain line", ReadLine());
            Write("ECHO again\r\n");
            Assert.Equal("ECHO again", ReadLine());
        }

        [Fact]
        public void AnUnknownVersionIsRefusedAndClosed()
        {
            // An unparseable version gets a 426 status line; the rest of that head is drained
            // before the close is checked.
            Write("GET /chat HTTP/1.1\r\nHost: x\r\nUpgrade: websocket\r\nSec-WebSocket-Version: nine\r\n\r\n");
            Assert.StartsWith("HTTP/1.1 426", ReadLine());
            ReadHead();
            Assert.True(NetServerTests.Closed(_client));
        }

        [Theory]
        [InlineData("<policy-file-request/>\0", true)]
        [InlineData("GET / HTTP/1.1\r\n\r\n", false)]
        public void TheFlashPolicyServerAnswersOnlyAPolicyRequest(string request, bool answered)
        {
            int port = NetServerTests.FreePort();
            // A second listener, on another free port, carries the policy class ID.
            _server.Listen(FlashSocketPolicyClient.CLASSID, port);
            using (var client = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 10000 })
            {
                var bytes = Encoding.ASCII.GetBytes(request);
                client.GetStream().Write(bytes, 0, bytes.Length);
                var answer = new MemoryStream();
                try
                {
                    // Reads until the server closes. An IOException from the receive timeout or a
                    // reset just ends the read with whatever has arrived.
                    client.GetStream().CopyTo(answer);
                }
                catch (IOException)
                {
                }
                // A policy request gets the file's contents followed by a NUL byte; any other
                // request gets no bytes at all.
                var policy = File.ReadAllText(Path.Combine(AppConfig.BaseDir, "SocketPolicyFile.xml")) + "\0";
                Assert.Equal(answered ? policy : "", Encoding.ASCII.GetString(answer.ToArray()));
            }
        }
    }
}
