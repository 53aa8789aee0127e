using System;
using System.IO;
using System.Net.Sockets;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using ValdaZa.Core.Framework;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Linq;

namespace ValdaZa.Core.Framework
{
	public class TCP_NetStream : Stream
	{
		// http://www.csharp-examples.net/networkstream-close/
		// Key Point: 一定要告诉 ssl_stream 不能 Close 底层已经打开的 network_stream，所以提供第二个参数值 True，
		//            如果不是这样的话，那么接下来再调用 NetworkStream.Close 方法会拋出底层 socket 已经被关闭的错误!!!
		internal const int DefaultBufferSize = 0x1000;	// For parameter compatible

		protected Stream _netStream;
		protected SslStream _sslStream;
		protected TCP_ConnectionSetting _settings;

		public Boolean IsSecured { get { return (_sslStream != null); } }

		private Boolean _SwitchCompleted;
		public Stream InnerStream
		{
			get
			{
				if (!_SwitchCompleted) { _SwitchCompleted = true; SwitchToSecureStream(); }
				return _sslStream ?? _netStream;
			}
		}

		/// <summary>
		/// Initializes a new instance of the TCP_NetStream class that reads and writes information to a specified System.Net.Sockets.Socket or TCP_NetClient.
		/// </summary>
		/// <param name="socket">The clent socket</param>
		public TCP_NetStream(Socket socket, TCP_ConnectionSetting settings) : this(new NetworkStream(socket, false), settings, false) { }

		public TCP_NetStream(Socket socket, TCP_ConnectionSetting settings, Boolean buffered) : this(new NetworkStream(socket, false), settings, buffered) { }

		public TCP_NetStream(Socket socket, TCP_ConnectionSetting settings, Int32 bufferSize) : this(new NetworkStream(socket, false), settings, bufferSize) { }

		/// <summary>
		/// Initializes a new instance of the TCP_NetStream class that reads and writes information to a specified System.Net.Sockets.NetworkStream.
		/// </summary>
		/// <param name="stream">The System.Net.Sockets.NetworkStream that represents the client's stream.</param>
		/// <param name="settings">Reference to parent class. NotSupport if user inherit from TCP_Server.</param>
		public TCP_NetStream(NetworkStream stream, TCP_ConnectionSetting settings, Boolean buffered, Boolean manualSwitchToSecureStream = false)
			: this(stream, settings, buffered ? DefaultBufferSize : 0, manualSwitchToSecureStream)
		{
		}

		/// <summary>
		/// Initializes a new instance of the TCP_NetStream class that reads and writes information to a specified System.Net.Sockets.NetworkStream.
		/// </summary>
		/// <param name="stream">The System.Net.Sockets.NetworkStream that represents the client's stream.</param>
		/// <param name="settings">Reference to parent class. NotSupport if user inherit from TCP_Server.</param>
		public TCP_NetStream(NetworkStream stream, TCP_ConnectionSetting settings, Int32 bufferSize, Boolean manualSwitchToSecureStream = false)
		{
			_netStream = stream;
			_SwitchCompleted = true;
			_settings = settings;

			if (bufferSize > 0) _netStream = new BufferedStream(_netStream, bufferSize);

			if (_settings.SslMode != TCP_SslMode.None)
			{
				if (!manualSwitchToSecureStream)
				{
					SwitchToSecureStream();
				}
				else
				{
					// Switch socket to secure_stream manually
					//
					_SwitchCompleted = false;
				}
			}
		}

		public void SwitchToSecureStream()
		{
			if (_settings.Host.vIsEmpty() && _settings.ServerCertificate != null)
			{
				_sslStream = new SslStream(_netStream, true);
				_sslStream.AuthenticateAsServer(_settings.ServerCertificate, false, _settings.EnabledSslProtocols, false);
				return;
			}

			_sslStream = new SslStream(_netStream, true, _settings.CertificateValidationCallback, null);
			_sslStream.AuthenticateAsClient(_settings.Host, _settings.ClientCertificates, _settings.EnabledSslProtocols, false);
		}

		/// <summary>
		/// 开始执行一个异步的身份验证请求
		/// </summary>
		/// <param name="callback"></param>
		/// <param name="state"></param>
		/// <returns></returns>
		public IAsyncResult BeginAuthenticateAsServer(AsyncCallback callback, Object state)
		{
			if ((!_SwitchCompleted) && (_settings.Host.vIsEmpty()))
			{
				var cert = _settings.ServerCertificate;

				if (cert != null)
				{
					_sslStream = new SslStream(_netStream, true);
					return _sslStream.BeginAuthenticateAsServer(cert, false, _settings.EnabledSslProtocols, false, callback, state);
				}
			}

			_SwitchCompleted = true;
			return null;
		}

		/// <summary>
		/// 结束一个异步的身份验证请求
		/// </summary>
		/// <param name="asyncResult"></param>
		public void EndAuthenticateAsServer(IAsyncResult asyncResult)
		{
			if ((!_SwitchCompleted) && (_sslStream != null) && (_settings.Host.vIsEmpty()))
			{
				var cert = _settings.ServerCertificate;
				if (cert != null)
				{
					_sslStream.EndAuthenticateAsServer(asyncResult);
					_SwitchCompleted = true;
				}
			}
		}

		public static TCP_NetStream CreateManualSwitchedSecureStream(Socket socket, TCP_ConnectionSetting settings, Boolean buffered = false)
		{
			return new TCP_NetStream(new NetworkStream(socket, false), settings, buffered, true);
		}

		// -----------------------------------------------

		protected override void Dispose(Boolean bManaged)
		{
			if (_sslStream != null)
			{
				try { _sslStream.Close(); }
				catch { }
				_sslStream = null;
			}

			if (_netStream != null)
			{
				try { _netStream.Close(); }
				catch { }
				_netStream = null;
			}

			base.Dispose(bManaged);
		}

		public override void Flush()
		{
			InnerStream.Flush();
		}

		public override Int32 Read(Byte[] buffer, Int32 offset, Int32 count)
		{
			return InnerStream.Read(buffer, offset, count);
		}

		public override IAsyncResult BeginRead(Byte[] buffer, Int32 offset, Int32 size, AsyncCallback callback, Object state)
		{
			return InnerStream.BeginRead(buffer, offset, size, callback, state);
		}

		public override Int32 EndRead(IAsyncResult asyncResult)
		{
			return InnerStream.EndRead(asyncResult);
		}

		public override Task<Int32> ReadAsync(Byte[] buffer, Int32 offset, Int32 count, CancellationToken cancellationToken)
		{
			return InnerStream.ReadAsync(buffer, offset, count, cancellationToken);
		}

		public override void Write(Byte[] buffer, Int32 offset, Int32 count)
		{
			InnerStream.Write(buffer, offset, count);
		}

		public override IAsyncResult BeginWrite(Byte[] buffer, Int32 offset, Int32 size, AsyncCallback callback, Object state)
		{
			return InnerStream.BeginWrite(buffer, offset, size, callback, state);
		}

		public override void EndWrite(IAsyncResult asyncResult)
		{
			InnerStream.EndWrite(asyncResult);
		}

		public override Task WriteAsync(Byte[] buffer, Int32 offset, Int32 count, CancellationToken cancellationToken)
		{
			return InnerStream.WriteAsync(buffer, offset, count, cancellationToken);
		}

		public override Int64 Seek(Int64 offset, SeekOrigin origin)
		{
			return InnerStream.Seek(offset, origin);
		}

		public override void SetLength(Int64 value)
		{
			InnerStream.SetLength(value);
		}

		public override Boolean CanRead { get { return true; } }

		public override Boolean CanSeek { get { return false; } }

		public override Boolean CanWrite { get { return true; } }

		public override Int64 Length { get { return InnerStream.Length; } }

		public override Int64 Position
		{
			get { return InnerStream.Position; }
			set { InnerStream.Position = value; }
		}
	}
}
