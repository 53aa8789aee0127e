/*
 * Runs listeners and outbound connectors as a Windows service. AddAcceptor runs an optional
 * initializer, then listens and starts the accept loop. Each accepted socket reaches
 * OnAcceptHandler, which asks OnAccept for a client, gives that client a driver and a stream, and
 * starts receiving; when TLS is configured, receiving starts only after server authentication.
 * AddConnector keeps clients that connect asynchronously. OnNetworkEventCallback passes their
 * connect, close and exception events to the virtual hooks and schedules reconnects. OnStop
 * disposes every listener and connector.
 */
using System;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ValdaZa.Core.Framework;

namespace ValdaZa.Core.Framework
{
	public class TCP_NetServer : WindowServiceBase
	{
		static TCP_NetServer()
		{
			if (Socket.OSSupportsIPv6)
			{
			}
		}

		protected List<TCP_NetListener> _acceptorList;
		protected List<TCP_NetClient> _connectorList;

		/// <summary>
		/// 生成 TCP_NetServer 类的新实例
		/// </summary>
		protected TCP_NetServer()
		{
			_acceptorList = new List<TCP_NetListener>();
			_connectorList = new List<TCP_NetClient>();
		}

		/// <summary>
		/// 生成 TCP_NetServer 类的新实例
		/// </summary>
		/// <param name="serviceName">要用于服务的名称</param>
		protected TCP_NetServer(string serviceName) : base(serviceName)
		{
			_acceptorList = new List<TCP_NetListener>();
			_connectorList = new List<TCP_NetClient>();
		}

		protected void EOP()	//End Of Program Point
		{
		}

		protected virtual void Trace(string format, params object[] args)
		{
		  // Output appears only under a debugger, in an interactive session, or when the
		  // "IsTraceNetworkEvent" setting is true (default false). Log writes unconditionally.
		  if (Debugger.IsAttached || Environment.UserInteractive || AppConfig.GetValue("IsTraceNetworkEvent", false))
			AppConfig.Trace(ECUtil.FormatString(format, args));
		}

		protected virtual void Log(string format, params object[] args)
		{
		  AppConfig.Trace(ECUtil.FormatString(format, args));
		}

		protected override void OnStop()
		{
			base.OnStop();

			foreach (var acceptor in _acceptorList)
				acceptor.SafeDispose();

			foreach (var connector in _connectorList)
				connector.SafeDispose();
		}

		// -----------------------------------------------
		// Events
		//

		/// <summary>
		/// 当连接接受成功时调用
		/// </summary>
		/// <param name="acceptor"></param>
		/// <param name="endPoint"></param>
		/// <returns></returns>
		protected virtual TCP_NetClient OnAccept(TCP_NetListener acceptor, TCP_EndPoint endPoint)
		{
			// Returning null rejects the connection, and OnAcceptHandler disposes the socket. With
			// this default, the base server refuses every incoming client.
			return null;
		}

		protected virtual void OnConnect(TCP_NetClient client)
		{
		}

		protected virtual void OnDisconnect(TCP_NetClient client)
		{
		}

		protected virtual void OnException(TCP_NetClient client, Exception ex)
		{
		}

		protected virtual void OnNetworkEventCallback(TCP_NetClient client, NET_EVENT_REASON reason, object state)
		{
			switch (reason)
			{
				case NET_EVENT_REASON.CONNECT:
					OnConnect(client);
					break;

				// A failed connect goes straight to a retry, without calling OnDisconnect.
				case NET_EVENT_REASON.ECONNECT:
					TryReConnect(client);
					break;

				case NET_EVENT_REASON.CLOSE:
					OnDisconnect(client);
					// After a close, only clients that carry Settings are retried, such as those
					// created by AddConnector.
					if (client.Settings != null)
						TryReConnect(client);
					break;

				case NET_EVENT_REASON.EXCEPTION:
					OnException(client, state as Exception);
					break;
			}
		}

		protected virtual void OnAcceptHandler(TCP_NetListener acceptor, Socket newSocket, TCP_EndPoint endPoint)
		{
			var newClient = OnAccept(acceptor, endPoint);
			if (newClient != null)
			{
				try
				{
					// OnAccept may return a client that already has a driver. Otherwise WebSocket
					// clients get a WebSocketNetDriver, which can wrap outgoing packets, and all
					// other clients get a plain TCP_NetDriver.
					if (newClient.Driver == null)
					{
						TCP_NetDriver driver = null;
						if (newClient is IWebSocketClient)
							driver = new WebSocketNetDriver(newSocket, endPoint);
						else
							driver = new TCP_NetDriver(newSocket, endPoint);

						newClient.AssignDriver(driver);
					}

					// The stream defers TLS. BeginAuthenticateAsServer returns null when no
					// asynchronous handshake starts: no SSL mode, a Host is set, or there is no
					// server certificate. Receiving then begins at once; otherwise it begins in
					// the callback after EndAuthenticateAsServer.
					newClient.Driver.Stream = TCP_NetStream.CreateManualSwitchedSecureStream(newSocket, acceptor.Settings);
					if (newClient.Driver.Stream.BeginAuthenticateAsServer(ar =>
					{
						var client = ar.AsyncState as TCP_NetClient;
						if (client != null)
						{
							try
							{
								client.Driver.Stream.EndAuthenticateAsServer(ar);
								StartReceive(client);
							}
							catch (Exception ex)
							{
								// A handshake failure in the callback disconnects and cleans up
								// the client, and nothing is rethrown.
								OnAcceptHandlerException(newClient, newSocket, ex);
							}
						}
					},
					newClient) == null)
					{
						// plaintext socket
						StartReceive(newClient);
					}
				}
				catch (Exception ex)
				{
					OnAcceptHandlerException(newClient, newSocket, ex);
					throw ex;
				}
			}
			else
			{
				// Rejected sockets are disposed here, because no driver took them over.
				newSocket.SafeDispose();
			}
		}

		private void OnAcceptHandlerException(TCP_NetClient client, Socket socket, Exception ex)
		{
			// OnDisconnect runs even though OnConnect never fired for this client. When a driver
			// exists, it is disposed instead of the raw socket.
			OnDisconnect(client);
			if (client.Driver != null)
				client.Driver.Dispose();
			else
				socket.SafeDispose();
		}

		private void StartReceive(TCP_NetClient client)
		{
			// The callback is attached before receiving starts, so the first events already reach
			// this server.
			client.EventCallback = OnNetworkEventCallback;
			client.StartReceive();
		}

		// -----------------------------------------------

		public TCP_NetListener AddAcceptor(string classID, int port, Action<TCP_NetListener> acceptorInitor = null)
		{
			return AddAcceptor(new TCP_NetListener(classID), port, acceptorInitor);
		}

		public TCP_NetListener AddAcceptor(TCP_NetListener acceptor, int port, Action<TCP_NetListener> acceptorInitor = null)
		{
			acceptor.ThrowIfNull("acceptor");

			// Invoke initor action before listen
			//
			if (acceptorInitor != null)
				acceptorInitor(acceptor);

			// The initializer has already run, so it can configure the listener before it binds.
			acceptor.Listen(port);
			acceptor.AcceptAsync(OnAcceptHandler);	// start accept loop
			_acceptorList.Add(acceptor);
			return acceptor;
		}

		public TClient AddConnector<TClient>(TCP_ConnectionSetting settings) where TClient : TCP_NetClient, new()
		{
			settings.ThrowIfNull("settings");

			var client = new TClient();
				client.Settings = settings;
				client.EventCallback = OnNetworkEventCallback;
			_connectorList.Add(client);	// before the connect: a refusal may call back at once and must find it
				client.Connect();		// connect by async
			return client;
		}

		public void RemoveConnector(TCP_NetClient client)
		{
			// Removal only stops future retries for clients that are not IsManaged; it does not
			// close the client.
			_connectorList.Remove(client);
		}

		public void RemoveConnector(Func<TCP_NetClient, bool> filter)
		{
			var client = _connectorList.FirstOrDefault(filter);
			if (client != null)
				_connectorList.Remove(client);
		}

		protected void TryReConnect(TCP_NetClient client)
		{
			// Example: a refused connector gets ECONNECT, waits 5000 ms, and calls Connect if it
			// is not IsAvailable. Each refusal repeats this, while it stays in the list or is
			// managed.
			if ((client.IsManaged) || (_connectorList.Contains(client)))
			{
				TimeScheduler.AddJob(5000, state =>
				{
					var data = (Tuple<TCP_NetServer, TCP_NetClient>)state;
					var client_ = data.Item2;
					if (!client_.IsAvailable)
						client_.Connect();
				}, new Tuple<TCP_NetServer, TCP_NetClient>(this, client));
			}
		}
	}
}
