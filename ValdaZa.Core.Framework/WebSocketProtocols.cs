using System;
using System.Security.Cryptography;
using System.Text;

namespace ValdaZa.Core.Framework
{
    public interface IWebSocketClient
    {
        IWebSocketProtocolHandler Handler { get; }
    }

    public interface IWebSocketProtocolHandler : IDisposable
    {
        bool OpenHandshake(WebSocketHttpRequest request);
        void CloseHandshake(int statusCode, string closeReason);
        TCP_NetPacket ConvertPacket(TCP_NetPacket packet);
        TCP_NetPacket ExtractPacket(SafeBuffer readBuffer);
    }

    public static class WebSocketConstant
    {
        /// <summary>
        /// Draft-76 closing frame.
        /// </summary>
        public static readonly byte[] ClosingHandshake = { 0xFF, 0x00 };
    }

    /// <summary>
    /// RFC 6455: 101 handshake with Sec-WebSocket-Accept, masked frames in, unmasked text frames out.
    /// </summary>
    public class WebSocketProtocolRfc6455 : WebSocketProtocolBase
    {
        /// <summary>
        /// Fixed GUID from RFC 6455; the accept value is Base64 of the SHA-1 of the client key
        /// followed by this string.
        /// </summary>
        private const string AcceptGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        /// <summary>
        /// Latin-1 maps each byte 0–255 to one char and back, so ping and close payloads survive
        /// the GetText/GetBytes round trip byte for byte.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");
        private readonly WebSocketDataFrame _frame = new WebSocketDataFrame();

        public WebSocketProtocolRfc6455(TCP_NetClient client) : base(13, client) { }

        public override bool OpenHandshake(WebSocketHttpRequest request)
        {
            var key = request.Headers["Sec-WebSocket-Key"];
            // With no key the handshake is refused.
            if (key.vIsEmpty())
                return false;

            string accept;
            using (var sha1 = SHA1.Create())
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key.Trim() + AcceptGuid)));

            var handshake = StringBuilderPool.Take();
            handshake.Append("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n");
            handshake.Append("Sec-WebSocket-Accept: ").Append(accept).Append("\r\n\r\n");
            Client.Send(TCP_NetPacket.Create(StringBuilderPool.ToString(ref handshake), ENUM_NETPACKET_TYPE.FRAME));
            return true;
        }

        public override void CloseHandshake(int statusCode, string closeReason)
        {
            var payload = new MemoryPoolStream();
            // The close payload starts with the status code as two big-endian bytes, e.g. 1000
            // gives 0x03 0xE8, followed by the reason bytes.
            payload.WriteByte((byte)(statusCode >> 8));
            payload.WriteByte((byte)statusCode);
            var reason = closeReason.vToByteArray();
            payload.Write(reason, 0, reason.Length);
            Client.Send(GetFramePacket(ENUM_WEBSOCKET_OPCODES.Close, payload.GetBuffer(), (int)payload.Length));
        }

        public override TCP_NetPacket ConvertPacket(TCP_NetPacket packet)
        {
            return GetFramePacket(ENUM_WEBSOCKET_OPCODES.Text, packet.GetBuffer(), packet.Size);
        }

        /// <summary>
        /// Reads whole frames; a text message becomes a packet, ping gets a pong, close is answered and closes.
        /// </summary>
        public override TCP_NetPacket ExtractPacket(SafeBuffer readBuffer)
        {
            // Two bytes is the smallest frame header; the loop keeps reading frames until fewer
            // remain or one is incomplete.
            while (readBuffer.Position >= 2)
            {
                int held = readBuffer.Position;
                var opCode = _frame.ReceiveData(readBuffer);
                switch (opCode)
                {
                    case ENUM_WEBSOCKET_OPCODES.Continuation:
                        if (readBuffer.Position == held)
                            return null; // the frame is not complete yet
                        break;
                    case ENUM_WEBSOCKET_OPCODES.Text:
                    case ENUM_WEBSOCKET_OPCODES.Binary:
                        var text = _frame.GetText(Encoding.UTF8);
                        // An empty text message yields no packet and the next frame is read.
                        if (text.vIsNotEmpty())
                            return TCP_NetPacket.Parse(text);
                        break;
                    case ENUM_WEBSOCKET_OPCODES.Ping:
                        var ping = Latin1.GetBytes(_frame.GetText(Latin1));
                        Client.Send(GetFramePacket(ENUM_WEBSOCKET_OPCODES.Pong, ping, ping.Length));
                        break;
                    case ENUM_WEBSOCKET_OPCODES.Close:
                        var close = Latin1.GetBytes(_frame.GetText(Latin1));
                        // Only the first two bytes, the status code, are echoed back; the reason
                        // is dropped.
                        Client.Send(GetFramePacket(ENUM_WEBSOCKET_OPCODES.Close, close, Math.Min(close.Length, 2)));
                        Client.Close(true);
                        return null;
                    default:
                        // Payloads of other opcodes are read and thrown away so the buffer still
                        // moves past the frame.
                        _frame.GetText(Latin1);
                        break;
                }
            }
            return null;
        }

        private static TCP_NetPacket GetFramePacket(ENUM_WEBSOCKET_OPCODES opCode, byte[] bytes, int length)
        {
            // Ten bytes is the largest header: opcode byte, length byte and an 8-byte extended
            // length.
            var frame = new MemoryPoolStream(length + 10);
            // FIN is always set, so each outgoing message is one unfragmented frame; no mask bit
            // is written, as server frames go unmasked.
            frame.WriteByte((byte)(0x80 | (int)opCode));
            // Lengths under 126 fit in the second byte; up to 65535 use 126 plus two bytes (300
            // gives 126, 0x01, 0x2C); anything larger uses 127 plus eight bytes.
            if (length < 126)
            {
                frame.WriteByte((byte)length);
            }
            else if (length <= 0xFFFF)
            {
                frame.WriteByte(126);
                frame.WriteByte((byte)(length >> 8));
                frame.WriteByte((byte)length);
            }
            else
            {
                frame.WriteByte(127);
                for (int shift = 56; shift >= 0; shift -= 8)
                    frame.WriteByte((byte)((long)length >> shift));
            }
            frame.Write(bytes, 0, length);
            return TCP_NetPacket.Create(frame, frame.Position, ENUM_NETPACKET_TYPE.FRAME);
        }
    }

    /// <summary>
    /// A client that talks the plain line protocol: no handshake, one packet per line.
    /// </summary>
    public class WebSocketProtocolTcpNet : WebSocketProtocolBase
    {
        /// <summary>
        /// No handshake takes place, so any request is accepted.
        /// </summary>
        public WebSocketProtocolTcpNet(TCP_NetClient client) : base(0, client) { }

        public override bool OpenHandshake(WebSocketHttpRequest request)
        {
            return true;
        }

        public override TCP_NetPacket ExtractPacket(SafeBuffer readBuffer)
        {
            var line = readBuffer.TokenString((byte)0x0A);
            // An empty result gives no packet.
            return line.vIsEmpty() ? null : TCP_NetPacket.Parse(line);
        }
    }

    /// <summary>
    /// A WebSocket version this server does not speak: the handshake is refused and the connection closed.
    /// </summary>
    public class WebSocketProtocolUnknown : WebSocketProtocolBase
    {
        public WebSocketProtocolUnknown(TCP_NetClient client) : base(-1, client) { }

        public override bool OpenHandshake(WebSocketHttpRequest request)
        {
            return false;
        }

        public override void CloseHandshake(int statusCode, string closeReason)
        {
            // The 426 answer names version 13, the only one this server speaks, so the client can
            // retry with it.
            Client.Send(TCP_NetPacket.Create("HTTP/1.1 426 Upgrade Required\r\nSec-WebSocket-Version: 13\r\nConnection: close\r\n\r\n", ENUM_NETPACKET_TYPE.FRAME));
            Client.Close(true);
        }

        public override TCP_NetPacket ExtractPacket(SafeBuffer readBuffer)
        {
            return null;
        }
    }
}
