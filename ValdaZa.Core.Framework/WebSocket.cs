using System;
using System.IO;
using System.Net.Sockets;
using System.Linq;
using ValdaZa.Core.Framework;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Web;

namespace ValdaZa.Core.Framework
{
	/// <summary>
	/// Until a handshake succeeds, reads are parsed as the upgrade request; after that the protocol
	/// handler extracts packets.
	/// </summary>
	public class WebSocketClient<TClient> : TCP_NetClient<TClient>, IWebSocketClient where TClient : TCP_NetClient
	{
		private IWebSocketProtocolHandler _Handler;

		private WebSocketHttpRequest _Request;
		public WebSocketHttpRequest Request { get { return _Request; } }

		IWebSocketProtocolHandler IWebSocketClient.Handler { get { return _Handler; } }

		public WebSocketClient()
		{
			_Request = new WebSocketHttpRequest(IsSecured);
		}

		// -----------------------------------------------

		protected override void Dispose(Boolean bManaged)
		{
			if (_Handler != null) { _Handler.SafeDispose(); _Handler = null; }

			base.Dispose(bManaged);
		}

		/// <summary>
		/// 当 WebSocket 协议协商成功后调用
		/// </summary>
		/// <param name="handler"></param>
		protected virtual void OnHandshaked(IWebSocketProtocolHandler handler)
		{
			(Driver as WebSocketNetDriver).Handler = handler;
			_Handler = handler;
		}

		protected override TCP_NetPacket OnExtractPacket()
		{
			var readBuffer = Driver.ReadBuffer;

			if (_Handler != null)
			{
				return _Handler.ExtractPacket(readBuffer);
			}
			else
			{
				// Once a Draft-76 request's headers are read, only its 8 challenge bytes are awaited.
				var awaitingChallenge = _Request.Protocol == ENUM_WEBSOCKET_PROTOCOL.Hybi00;
				// On Draft-76 re-entry no line is read; ParseRequest skips the headers and only
				// waits for the challenge bytes.
				var packet = awaitingChallenge ? null : readBuffer.TokenString((Byte)0x0A);
				if (packet.vIsEmpty() && !awaitingChallenge) return null;

				if (_Request.ParseRequest(readBuffer, packet))
				{
					var handler = _Request.CreateHandler(this);
					// On a rejected handshake the handler sends its close response, _Handler stays
					// null and nothing is returned.
					if (!handler.OpenHandshake(_Request))
					{
						handler.CloseHandshake(1002, "Handshake failed");
						return null;
					}

					// OnHandshaked casts Driver to WebSocketNetDriver, as OnAcceptHandler creates
					// for IWebSocketClient; from then on, sends pass through the handler's
					// ConvertPacket.
					OnHandshaked(handler);			// event happen before real handshaked done.

					// In a TcpNet handshake the first line both selects the protocol and is the
					// first packet.
					if (_Request.Protocol == ENUM_WEBSOCKET_PROTOCOL.TcpNet && packet.vIsNotEmpty())
						return TCP_NetPacket.Parse(packet);
				}

				return null;
			}
		}
	}

	/// <summary>
	/// Payloads of fragments accumulate in _RawData until GetText takes them.
	/// </summary>
	public class WebSocketDataFrame : Disposable
	{
		private List<Byte> _RawData = new List<Byte>(0x1000);
		private ENUM_WEBSOCKET_OPCODES _FrameType;

		public String GetText(Encoding encoding)
		{
			// Decodes everything accumulated and clears it, so each message is returned once.
			var bytes = _RawData.ToArray();
			var result = encoding.GetString(bytes, 0, bytes.Length);
			_RawData.Clear();
			return result;
		}

		/// <summary>
		/// Needs at least 2 bytes buffered. Returns Continuation both when the frame is incomplete
		/// (nothing consumed) and after a non-final fragment; otherwise returns the type of the
		/// message's first frame.
		/// </summary>
		public ENUM_WEBSOCKET_OPCODES ReceiveData(SafeBuffer readBuffer)
		{
			//http://tools.ietf.org/html/rfc6455#section-5.2  Base Framing Protocol
			//
			/*
			 * 0                   1                   2                   3
			 * 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
    	 * +-+-+-+-+-------+-+-------------+-------------------------------+
    	 * |F|R|R|R| opcode|M| Payload len |    Extended payload length    |
    	 * |I|S|S|S|  (4)  |A|     (7)     |             (16/64)           |
    	 * |N|V|V|V|       |S|             |   (if payload len==126/127)   |
    	 * | |1|2|3|       |K|             |                               |
    	 * +-+-+-+-+-------+-+-------------+ - - - - - - - - - - - - - - - +
    	 * 
    	 * +---------------------------------------------------------------+
    	 * |                     Payload Data continued ...                |
    	 * +---------------------------------------------------------------+
    	 * 
    	 * 2.开始两个字节比较好理解，直接上代码
    	 * IsFIN         = (bytes[0] & 0x80) == 0x80 (二进制是10000000)
    	 * IsMasked      = (bytes[1] & 0x80) == 0x80 (二进制是10000000)
    	 * Opcode        = bytes[0] & 0x0F;
    	 * payloadLen    = bytes[1] & 0x7F;          (二进制是01111111）
    	 */
			var isFIN = (readBuffer.Value[0] & 0x80) != 0;
			var opCode = (ENUM_WEBSOCKET_OPCODES)(readBuffer.Value[0] & 0x0F);
			var isMask = (readBuffer.Value[1] & 0x80) != 0;
			var payloads = readBuffer.Value[1] & 0x7F;
			var payloadLen = 0;

			var position = 2;
			if (payloads == 0x7F)
			{
				if (readBuffer.Position < position + 8) return ENUM_WEBSOCKET_OPCODES.Continuation;

				// 8 Bytes (127), network byte order
				var extendedLen = 0L;
				// Big-endian accumulation. A set top bit makes the value negative, and the check
				// below rejects that as well as anything above Int32.MaxValue.
				for (var i = 0; i < 8; i++)
					extendedLen = (extendedLen << 8) | readBuffer.Value[position + i];

				if (extendedLen < 0 || extendedLen > Int32.MaxValue)
					throw new InvalidDataException("WebSocket frame payload length out of range");

				payloadLen = (Int32)extendedLen;
				position += 8;
			}
			else if (payloads == 0x7E)
			{
				if (readBuffer.Position < position + 2) return ENUM_WEBSOCKET_OPCODES.Continuation;

				// 2 Bytes (126)
				payloadLen = readBuffer.Value.vExtract(position, 2).vToLittleEndian();
				position += 2;
			}
			else
			{
				payloadLen = payloads;  //Payload Length无扩展,即为Payload实际长度
			}

			if (payloadLen < 0)
				throw new InvalidDataException("WebSocket frame payload length out of range");

			/*
			 * 3.解析masking key
    	 *  1) 如果客户端没有掩码，则 masking key 报文中00 00 00 00，这时 masking key不起任何作用
    	 *  2) 如果服务端没有掩码，则 mask long 就为报文中 mask key（almost常见）此时每一个报文中mask key 都有可能相同
     	 */
			if (readBuffer.Position < position + 4) return ENUM_WEBSOCKET_OPCODES.Continuation;

			var maskBytes = readBuffer.Value.vExtract(position, 4);
			position += 4;

			// Widened to Int64 so that position plus a length near Int32.MaxValue cannot wrap to a
			// small number.
			if (readBuffer.Position < (Int64)position + payloadLen) return ENUM_WEBSOCKET_OPCODES.Continuation;

			var data = readBuffer.Value.Skip(position).Take(payloadLen);
			if (isMask)
				data = data.Select((x, i) => (Byte)(x ^ maskBytes[i % 4]));

			_RawData.AddRange(data);

			// Reached only with the whole frame buffered; header plus payload length is what gets
			// consumed.
			readBuffer.Compacting(position + payloadLen);

			// Continuation frames carry opcode 0, so the first frame's type is kept for the whole
			// message.
			if (opCode != ENUM_WEBSOCKET_OPCODES.Continuation) _FrameType = opCode;

			if (!isFIN) return ENUM_WEBSOCKET_OPCODES.Continuation;

			return _FrameType;
		}
	}

	public class WebSocketHttpRequest
	{
		public String Host { get; internal set; }

		public String RequestPath { get; internal set; }

		public String UriScheme { get; internal set; }

		public NameValueCollection Headers { get; internal set; }

		public HttpCookieCollection Cookies { get; internal set; }

		public Byte[] ChallengeBytes { get; internal set; }

		public ENUM_WEBSOCKET_PROTOCOL Protocol { get; internal set; }

		public WebSocketHttpRequest(Boolean isSecured)
		{
			// Header names compare case-insensitively.
			Headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
			Cookies = new HttpCookieCollection();
			UriScheme = isSecured ? "wss" : "ws";
		}

		public IWebSocketProtocolHandler CreateHandler(TCP_NetClient client)
		{
			switch (Protocol)
			{
				case ENUM_WEBSOCKET_PROTOCOL.TcpNet:
					return new WebSocketProtocolTcpNet(client);

				case ENUM_WEBSOCKET_PROTOCOL.Hybi00:
					return new WebSocketProtocolDraft76(client);

				case ENUM_WEBSOCKET_PROTOCOL.Hybi10:
				case ENUM_WEBSOCKET_PROTOCOL.RFC6455:
					return new WebSocketProtocolRfc6455(client);

				default:
					return new WebSocketProtocolUnknown(client);
			}
		}

		/// <summary>
		/// Precedence: Sec-WebSocket-Version, then Sec-WebSocket-Draft, then a Key1 header alone,
		/// which means 1; -1 when none is present.
		/// </summary>
		public Int32 GetWebSocketVersion()
		{
			var header = Headers["Sec-WebSocket-Version"];
			if (!String.IsNullOrEmpty(header)) return header.vSafe(-1);

			/*
				The |Sec-WebSocket-Draft| header field indicates a version of this protocol. T
				his document defines version "4".
			*/
			header = Headers["Sec-WebSocket-Draft"];
			if (!String.IsNullOrEmpty(header)) return header.vSafe(-1);

			header = Headers["Sec-WebSocket-Key1"];
			if (!String.IsNullOrEmpty(header)) return 1;

			return -1;
		}

		public Boolean ParseRequest(SafeBuffer readBuffer, String packet)
		{
			// When Protocol is already Hybi00, the headers were read on an earlier call and only
			// the challenge is awaited.
			var ok = Protocol == ENUM_WEBSOCKET_PROTOCOL.Hybi00;
			for (; !ok && packet != null; packet = readBuffer.TokenString((Byte)0x0A))
			{
				ok = ParseHeader(packet);

				if (ok) break;
			}

			if (ok)
			{
				// Runs once; on the Hybi00 re-entry it would otherwise add the cookies a second
				// time.
				if (Protocol != ENUM_WEBSOCKET_PROTOCOL.Hybi00) InitRequest();

				// Draft-76's 8 challenge bytes may come in a later read than the headers.
				if (Protocol == ENUM_WEBSOCKET_PROTOCOL.Hybi00 && readBuffer.Position < 8) return false;
				// Challenge bytes are taken only when exactly 8 bytes are buffered; a TcpNet
				// request leaves RequestPath empty and takes none.
				if (!String.IsNullOrEmpty(RequestPath) && readBuffer.Position == 8)
				{
					ChallengeBytes = readBuffer.GetBytes(8, true);
				}
				return true;
			}

			return false;
		}

		/// <summary>
		/// Returns true once the header block ends with a blank line, or when the first line is not
		/// a GET (TcpNet); false asks for the next line.
		/// </summary>
		protected Boolean ParseHeader(String packet)
		{
			if (String.IsNullOrEmpty(RequestPath))
			{
				/*
					GET /demo HTTP/1.1
					Upgrade: WebSocket
					Connection: Upgrade
					Host: example.com
					Origin: http://example.com
					WebSocket-Protocol: sample
				*/
				if (!packet.StartsWith("GET ", StringComparison.OrdinalIgnoreCase))
				{
					/*
						Tcp_Net WebSocket - Socket based handshake
					*/

					// Append pseudo header
					//
					Headers["Sec-WebSocket-Version"] = "0";
					return true;
				}

				// The "GET " prefix guarantees a second element; "GET /demo HTTP/1.1" gives
				// "/demo".
				RequestPath = packet.Split(' ')[1].vAppendStart('/');
			}
			else
			{
				var line = packet.TrimEnd();
				if (line.vIsEmpty()) return true;

				/*
					/mychat.html HTTP/1.1
					Upgrade: WebSocket
					Connection: Upgrade
					Host: example.com
					Origin: http://example.com
					WebSocket-Protocol: sample
				*/
				var pair = line.vSplitOnFirst(':');
				if (pair.Length == 2)
					Headers.Add(pair[0], pair[1].TrimStart());
			}

			return false;
		}

		protected void InitRequest()
		{
			/*
				Version Notes
				-------------
				HyBi Version 10 is equivalent to hixie-version-07 with errata 2.
				HyBi Version 08 is equivalent to hixie-version-06.
				HyBi Version 07 is equivalent to hixie-version-05.
				HyBi Version 00, is equivalent to hixie-version-00.

				hixie version += 2, hybi version += 1

				Originally, the WebSocket protocol repurposed the Sec-WebSocket-Version header
				to indicate the various drafts (as we iterated through different handshake
				forms and framing), with "hixie-76" being the version with the most
				implementations.  Recently, the working group agreed that the WebSocket
				protocol should use "13" to indicate the RFC 6455 specification and all
				subsequent versions of WebSocket (with "8" and "7" being reserved to indicate
				the draft-ietf-hybi-thewebsocketprotocol-10 and draft-ietf-hybi-thewebsocket-
				protocol specifications that have minor differences from RFC 6455 and are
				unlikely to have wide deployment).
			*/
			var version = GetWebSocketVersion();
			// -1 maps to Unknown, 0 to TcpNet (the pseudo header from ParseHeader), 1 to Hybi00,
			// up to 8 to Hybi10, and 9 and above, such as 13, to RFC6455. Other negatives also
			// fall to Hybi10.
			switch (version)
			{
				case -1:
					Protocol = ENUM_WEBSOCKET_PROTOCOL.Unknown;
					break;
				case 0:
					Protocol = ENUM_WEBSOCKET_PROTOCOL.TcpNet;
					break;
				case 1:
					Protocol = ENUM_WEBSOCKET_PROTOCOL.Hybi00;
					break;
				default:
					Protocol = version <= 8 ? ENUM_WEBSOCKET_PROTOCOL.Hybi10 : ENUM_WEBSOCKET_PROTOCOL.RFC6455;
					break;

			}

			var cookieHeader = Headers["Cookie"];
			if (!cookieHeader.vIsEmpty())
			{
				var cookies = cookieHeader.Split(';');
				foreach (var cookie in cookies)
				{
					var pos = cookie.IndexOf('=');
					// Entries without '=' are skipped; names lose leading spaces, values keep
					// theirs.
					if (pos >= 0)
					{
						var name = cookie.Substring(0, pos).TrimStart();
						var value = cookie.Substring(pos + 1);

						Cookies.Add(new HttpCookie(name, value.vDecodeURL()));
					}
				}
			}

			var host = Headers["Host"];
			if (!String.IsNullOrEmpty(host)) Host = host;
		}
	}

	public class WebSocketNetDriver : TCP_NetDriver
	{
		private IWebSocketProtocolHandler _Handler;

		internal IWebSocketProtocolHandler Handler
		{
			set { _Handler = value; }
		}

		public WebSocketNetDriver(Socket socket, TCP_EndPoint endPoint, ConcurrentQueue<TCP_NetPacket> sendQueue = null) : base(socket, endPoint, sendQueue) { }

		protected override TCP_NetPacket SendQueueFilter(TCP_NetPacket packet)
		{
			// FRAME packets, such as handshake and close responses, and packets of Size -1 go out
			// unchanged; all others are framed by the handler.
			if (_Handler != null && packet.Type != ENUM_NETPACKET_TYPE.FRAME && packet.Size != -1)
			{
				packet = _Handler.ConvertPacket(packet);
			}

			return packet;
		}
	}

	/// <summary>
	/// Websocket 协议实现的基类
	/// </summary>
	public abstract class WebSocketProtocolBase : Disposable, IWebSocketProtocolHandler
	{
		public String VersionTag { get; protected set; }

		protected TCP_NetClient Client { get; set; }

		protected WebSocketProtocolBase(Int32 version, TCP_NetClient client)
		{
			VersionTag = version.ToString();
			Client = client;
		}

		public abstract Boolean OpenHandshake(WebSocketHttpRequest request);

		public virtual void CloseHandshake(Int32 statusCode, String closeReason) { }

		public virtual TCP_NetPacket ConvertPacket(TCP_NetPacket packet)
		{
			return packet;
		}

		public abstract TCP_NetPacket ExtractPacket(SafeBuffer readBuffer);
	}

	/// <summary>
	/// Draft 76 - More protocols will be supported in the future
	/// </summary>
	public class WebSocketProtocolDraft76 : WebSocketProtocolBase
	{
		public WebSocketProtocolDraft76(TCP_NetClient client) : base(0, client) { }

		public override Boolean OpenHandshake(WebSocketHttpRequest request)
		{
			// ChallengeBytes must hold at least 8 bytes; a null or shorter array throws here.
			var challenge = new ArraySegment<Byte>(request.ChallengeBytes, 0, 8);
			var secKey1 = request.Headers["Sec-WebSocket-Key1"];
			var secKey2 = request.Headers["Sec-WebSocket-Key2"];
			var origin = request.Headers["Origin"];
			var protocol = request.Headers["Sec-WebSocket-Protocol"];

			if (String.IsNullOrEmpty(secKey1) || String.IsNullOrEmpty(secKey2) || String.IsNullOrEmpty(request.Host)) return false;

			// Send handshake
			//
			var handshake = StringBuilderPool.Take();

			handshake.AppendLine("HTTP/1.1 101 WebSocket Protocol Handshake");

			// it seems the WebSocket.js client is NOT required Upgrade header.
			//
			handshake.AppendLine("Upgrade: WebSocket");
			handshake.AppendLine("Connection: Upgrade");

			if (!String.IsNullOrEmpty(origin)) handshake.AppendLine("Sec-WebSocket-Origin: {0}", origin);

			handshake.AppendLine("Sec-WebSocket-Location: {0}://{1}{2}", request.UriScheme, request.Host, request.RequestPath);
			if (!String.IsNullOrEmpty(protocol)) handshake.AppendLine("Sec-WebSocket-Protocol: {0}", protocol);

			// Key Point
			handshake.AppendLine();

			// AppendLine ends lines in Environment.NewLine; the protocol's lines end in "\r\n".
			var response = TCP_NetPacket.Create(StringBuilderPool.ToString(ref handshake).Replace(Environment.NewLine, "\r\n"), ENUM_NETPACKET_TYPE.FRAME);
			// The 16-byte MD5 answer follows the blank line that ends the headers.
			response.Write(GetResponseSecurityKey(secKey1, secKey2, challenge));

			Client.Send(response);
			return true;
		}

		public override void CloseHandshake(Int32 statusCode, String closeReason)
		{
			var response = TCP_NetPacket.Create(WebSocketConstant.ClosingHandshake, ENUM_NETPACKET_TYPE.FRAME);
			Client.Send(response);
		}

		public override TCP_NetPacket ConvertPacket(TCP_NetPacket packet)
		{
			return GetFramePacket(1, packet.GetBuffer(), 0, packet.Size);
		}

		public override TCP_NetPacket ExtractPacket(SafeBuffer readBuffer)
		{
			/*
				GET /demo HTTP/1.1
				Host: example.com
				Connection: Upgrade
				Sec-WebSocket-Key2: 12998 5 Y3 1  .P00
				Sec-WebSocket-Protocol: sample
				Upgrade: WebSocket
				Sec-WebSocket-Key1: 4 @1  46546xW%0l 1 5
				Origin: http://example.com
			*/
			if (readBuffer.Value[0] != 0x00)
			{
				// Draft-76 data frames start with 0x00; 0xFF 0x00 is the closing handshake, and
				// anything else is rejected.
				if (readBuffer.Position >= 2 && readBuffer.Value[0] == 0xFF && readBuffer.Value[1] == 0x00)
				{
					/*
						WebSocket closing handshake

						In the WebSocket protocol, the ClosingHandshake packet is formatted as
						follows: 0xFF00.
					*/
					CloseHandshake(1000, null);
					Client.Close(true);
					return null;
				}
				else
				{
					throw new Exception("WebSocket Invalid FramePayloadData");
				}
			}

			// Separate the packet ...
			var packet = readBuffer.TokenString(1, 0xFF);
			if (packet != null) return TCP_NetPacket.Parse(packet);

			return null;
		}

		// -----------------------------------------------

		private TCP_NetPacket GetFramePacket(Int32 opCode, Byte[] bytes, Int32 offset, Int32 length)
		{
			// Draft-76 framing is 0x00, payload, 0xFF, so a 5-byte payload becomes 7 bytes.
			var buffer = new MemoryPoolStream(2 + length);

			var array = buffer.GetBuffer();
			buffer.Position = 2 + length;

			array[0] = 0x00;
			array[buffer.Position - 1] = 0xFF;

			Buffer.BlockCopy(bytes, offset, array, 1, length);

			return TCP_NetPacket.Create(buffer, buffer.Position, ENUM_NETPACKET_TYPE.FRAME);
		}

		private Byte[] GetResponseSecurityKey(String secKey1, String secKey2, ArraySegment<Byte> challenge)
		{
			var nr1 = ParseKey(secKey1);
			var nr2 = ParseKey(secKey2);
			var input = new Byte[16];

			// Hash input: key1 number (4 bytes), key2 number (4 bytes), challenge (8 bytes).
			Array.Copy(nr1, 0, input, 0, 4);
			Array.Copy(nr2, 0, input, 4, 4);

			Array.Copy(challenge.Array, challenge.Offset, input, 8, 8);

			using (MD5 md5 = MD5.Create())
				return md5.ComputeHash(input);
		}

		private static byte[] ParseKey(string key)
		{
			int spaces = key.Count(x => x == ' ');
			// The digits are divided by the count of spaces and written big-endian. Example: "4 @1
			// 46546xW%0l 1 5" has digits 4146546015 and 5 spaces, giving 829309203. A key without
			// spaces throws on the division.
			var bytes = BitConverter.GetBytes((int)(Int64.Parse(new string(key.Where(char.IsDigit).ToArray())) / spaces));
			if (BitConverter.IsLittleEndian)
				Array.Reverse(bytes);

			return bytes;
		}
	}
}
