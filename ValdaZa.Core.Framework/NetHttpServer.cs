/*
 * Hosts TCP listeners and outgoing TCP clients and routes their network events to overridable
 * hooks. AddAcceptor configures a listener, starts it listening and sends each accepted socket to
 * OnAcceptHandler. OnAcceptHandler asks the OnAccept override for a client, gives that client a
 * driver and stream, and starts it receiving. AddConnector builds a client from settings,
 * registers it and connects it. OnNetworkEventCallback passes every client's events to the On*
 * hooks, and TryReConnect retries failed or closed clients after five seconds. OnStop disposes
 * everything still held in the two lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;

namespace ValdaZa.Core.Framework
{
    public class NetHttpServer
    {
        static NetHttpServer() { if (Socket.OSSupportsIPv6) { } }

        /// <summary>
        /// Listeners are added only after Listen and AcceptAsync succeed, so OnStop disposes only
        /// listeners that started.
        /// </summary>
        protected List<TCP_NetListener> _acceptorList = new List<TCP_NetListener>();
        /// <summary>
        /// Outgoing clients kept here are the ones TryReConnect may retry, unless a client reports
        /// itself as managed.
        /// </summary>
        protected List<TCP_NetClient> _connectorList = new List<TCP_NetClient>();

        protected NetHttpServer() { }
        protected void EOP() { }

        protected virtual void Trace(string format, params object[] args)
        {
            // Writes only when a debugger is attached, the process is interactive, or the
            // "IsTraceNetworkEvent" setting is true (it defaults to false). Log below writes every
            // time.
            if (System.Diagnostics.Debugger.IsAttached || Environment.UserInteractive || AppConfig.GetValue<bool>("IsTraceNetworkEvent", false))
                AppConfig.Trace(format.FormatString(args));
        }
        protected virtual void Log(string format, params object[] args)
        {
            AppConfig.Trace(format.FormatString(args));
        }

        /// <summary>
        /// The lists are not cleared, so later calls to RemoveConnector or TryReConnect still find
        /// the disposed objects.
        /// </summary>
        public virtual void OnStop()
        {
            foreach (var acceptor in this._acceptorList)
                acceptor.SafeDispose();

            foreach (var connector in this._connectorList)
                connector.SafeDispose();
        }

        protected virtual TCP_NetClient OnAccept(TCP_NetListener acceptor, TCP_EndPoint endPoint)
        {
            return null;
        }
        protected virtual void OnConnect(TCP_NetClient client) { }
        protected virtual void OnDisconnect(TCP_NetClient client) { }
        protected virtual void OnException(TCP_NetClient client, Exception ex) { }

        /// <summary>
        /// A failed connect is retried without calling OnDisconnect. A close calls OnDisconnect
        /// first and then retries only if the client has Settings, which AddConnector sets. For an
        /// exception the state is passed on as an Exception, or as null if it is anything else.
        /// </summary>
        protected virtual void OnNetworkEventCallback(TCP_NetClient client, NET_EVENT_REASON reason, object state)
        {
            switch (reason)
            {
                case NET_EVENT_REASON.CONNECT:
                    this.OnConnect(client);
                    break;

                case NET_EVENT_REASON.ECONNECT:
                    this.TryReConnect(client);
                    break;

                case NET_EVENT_REASON.CLOSE:
                    this.OnDisconnect(client);
                    if (client.Settings != null)
                        this.TryReConnect(client);
                    break;

                case NET_EVENT_REASON.EXCEPTION:
                    this.OnException(client, state as Exception);
                    break;
            }
        }

        protected virtual void OnAcceptHandler(TCP_NetListener acceptor, Socket newSocket, TCP_EndPoint endPoint)
        {
            // A null result from OnAccept means the connection is rejected, and the raw socket is
            // disposed at the end.
            var client = this.OnAccept(acceptor, endPoint);
            if (client != null)
            {
                try
                {
                    // A driver supplied by OnAccept is kept. Otherwise the driver type depends on
                    // whether the client implements IWebSocketClient.
                    if (client.Driver == null)
                    {
                        TCP_NetDriver driver = null;
                        if (client is IWebSocketClient)
                            driver = new WebSocketNetDriver(newSocket, endPoint, null);
                        else
                            driver = new TCP_NetDriver(newSocket, endPoint, null);

                        client.AssignDriver(driver);
                    }

                    // The stream is always rebuilt on the accepted socket with the listener's
                    // settings, even when the driver came from OnAccept.
                    client.Driver.Stream = new TCP_NetStream(newSocket, acceptor.Settings);
                }
                catch (Exception ex)
                {
                    // On failure the socket is closed through the driver when one exists, because
                    // the driver was built on it. The exception is then rethrown, so the client
                    // never gets a callback or starts receiving.
                    this.OnDisconnect(client);

                    if (client.Driver != null)
                        client.Driver.Dispose();
                    else
                        newSocket.SafeDispose();

                    throw ex;
                }

                // The callback is wired before receiving starts, so the first event already
                // reaches the dispatcher.
                client.EventCallback = this.OnNetworkEventCallback;
                client.StartReceive();
            }
            else
                newSocket.SafeDispose();
        }

        public TCP_NetListener AddAcceptor(string classID, int port, Action<TCP_NetListener> acceptorInitor = null)
        {
            return this.AddAcceptor(new TCP_NetListener(classID), port, acceptorInitor);
        }
        public TCP_NetListener AddAcceptor(TCP_NetListener acceptor, int port, Action<TCP_NetListener> acceptorInitor = null)
        {
            acceptor.ThrowIfNull("acceptor");

            // The initializer runs before Listen, so it can still change the listener before it
            // starts accepting.
            if (acceptorInitor != null)
                acceptorInitor(acceptor);

            acceptor.Listen(port);
            acceptor.AcceptAsync(this.OnAcceptHandler);
            this._acceptorList.Add(acceptor);

            return acceptor;
        }

        public TClient AddConnector<TClient>(TCP_ConnectionSetting settings) where TClient : TCP_NetClient, new()
        {
            settings.ThrowIfNull("settings");

            var client = new TClient();
            client.Settings = settings;
            client.EventCallback = this.OnNetworkEventCallback;
            this._connectorList.Add(client); // before the connect: a refusal may call back at once and must find it
            client.Connect();

            return client;
        }
        /// <summary>
        /// Removing a connector does not dispose it. It only stops later reconnects, unless the
        /// client is managed.
        /// </summary>
        public void RemoveConnector(TCP_NetClient client)
        {
            this._connectorList.Remove(client);
        }
        public void RemoveConnector(Func<TCP_NetClient, bool> filter)
        {
            // When several connectors match, only the first is removed.
            var client = this._connectorList.FirstOrDefault(filter);
            if (client != null)
                this._connectorList.Remove(client);
        }

        protected void TryReConnect(TCP_NetClient client)
        {
            // Membership is checked only when the job is scheduled. A connector removed during the
            // 5000 ms wait is still reconnected if it is not available by then.
            if (client.IsManaged || this._connectorList.Contains(client))
                TimeScheduler.AddJob(5000,
                    state =>
                    {
                        var tmp = (Tuple<NetHttpServer, TCP_NetClient>)state;
                        var tcp = tmp.Item2;
                        if (!tcp.IsAvailable)
                            tcp.Connect();
                    },
                    new Tuple<NetHttpServer, TCP_NetClient>(this, client));
        }
    }
}
