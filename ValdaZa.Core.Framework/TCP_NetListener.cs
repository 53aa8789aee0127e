/*
 * Binds a listening TCP socket and accepts connections in a chain: each accept completion passes
 * the new socket to OnAccept and then starts the next accept from its finally block, so a failed
 * accept does not stop accepting. OnAccept runs the caller's handler on a task with the remote
 * endpoint, and handler and accept failures go to overridable trace methods. The chain ends once
 * Dispose has cleared the socket, because BeginAccept then returns null and no callback follows.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

namespace ValdaZa.Core.Framework
{
    public class TCP_NetListener : Disposable
    {
        protected TCP_ConnectionSetting _settings;
        protected TCP_EndPoint _endPoint;
        protected string _classID;  // Only for tracing!

        protected Socket _socket;

        /// <summary>
        /// Counts accept errors so that, with IsTraceNetworkAccept on, only one in eleven is
        /// logged.
        /// </summary>
        private int _errorCount;    // Only for tracing!

        public Socket Socket { get { return _socket; } }

        public TCP_EndPoint EndPoint { get { return _endPoint; } }

        public bool IsSecured { get { return Settings.ServerCertificate != null; } }

        /// <summary>
        /// Created on first use, so Settings is never null.
        /// </summary>
        public TCP_ConnectionSetting Settings { get { return _settings == null ? (_settings = new TCP_ConnectionSetting()) : _settings; } }

        public TCP_NetListener()
        {
        }

        public TCP_NetListener(string classID)
        {
            _classID = classID;
        }

        protected override void Dispose(bool bManaged)
        {
            if (_socket != null)
            {
                _socket.SafeDispose();
                _socket = null;
            }

            base.Dispose(bManaged);
        }

        /// <summary>
        /// Only for tracing!
        /// </summary>
        /// <returns>Unique ID for this class.</returns>
        public virtual string GetClassID()
        {
            return _classID;
        }

        protected virtual void OnAccept(Socket newSocket, Action<TCP_NetListener, Socket, TCP_EndPoint> handler) //! 서버 측 인증서의 사용을 위해 서버 사이드 세이프 소켓의 생성을 Handler에서 처리
        {
            // Runs the handler on a task so that slow work in it, such as setting up a secured
            // stream, does not delay the next accept; its exceptions are caught here because
            // nothing observes the task.
            Task.Factory.StartNew(() =>
            {
                TCP_EndPoint endPoint = new TCP_EndPoint(newSocket.RemoteEndPoint as IPEndPoint);
                if (System.Diagnostics.Debugger.IsAttached || Environment.UserInteractive || AppConfig.GetValue<bool>("IsTraceNetworkEvent"))
                {
                    AppConfig.Trace(ECUtil.FormatString("{0} Connected from [{1}:{2}]", GetClassID(), endPoint.Host, endPoint.Port));
                }

                try
                {
                    handler(this, newSocket, endPoint);
                }
                catch (Exception ex)
                {
                    OnAcceptHandlerException(ex, endPoint);
                }
            });
        }

        protected virtual void OnAcceptHandlerException(Exception ex, TCP_EndPoint endPoint)
        {
            if (System.Diagnostics.Debugger.IsAttached || Environment.UserInteractive || AppConfig.GetValue<bool>("IsTraceNetworkError"))
            {
                AppConfig.Trace(ECUtil.FormatString("== [{0}] An error occurred while handling accept [{1}]: {2}\r\n{3}", GetClassID(), endPoint, ex.Message, ex.StackTrace));
            }
        }

        protected virtual void OnException(Exception ex)
        {
            if (AppConfig.GetValue<bool>("IsTraceNetworkAccept"))
            {
                // Compares the value before incrementing: calls seeing 0 to 9 stay silent, the
                // eleventh sees 10, logs and resets the count.
                if (_errorCount++ >= 10)
                {
                    AppConfig.Log(ECUtil.FormatString("== [{0}] An error occurred while accepting connection [{1}]", GetClassID(), _endPoint), ex);
                    _errorCount = 0;
                }
            }
            else if (AppConfig.GetValue<bool>("IsTraceNetworkError"))
            {
                AppConfig.Trace(ECUtil.FormatString("== [{0}] An error occurred while accepting connection [{1}]\r\n{2}", GetClassID(), _endPoint, ex));
            }
        }

        public void Listen(int port)
        {
            // IPAddress.Any listens on every IPv4 interface.
            Listen(new IPEndPoint(IPAddress.Any, port));
        }

        public void Listen(string host, int port)
        {
            Listen(new IPEndPoint(TCP_Driver.GetIPAddress(host), port));
        }

        public void Listen(IPEndPoint endPoint)
        {
            _endPoint = new TCP_EndPoint(endPoint);
            _socket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            _socket.Bind(endPoint);
            // Backlog of 25 pending connections; Listen must run before AcceptAsync, which does
            // nothing while the socket is null.
            _socket.Listen(25);
        }

        public virtual void AcceptAsync(Action<TCP_NetListener, Socket, TCP_EndPoint> handler)
        {
            try
            {
                BeginAccept(delegate (IAsyncResult ar)
                {
                    // BeginAccept passes this listener as the async state.
                    TCP_NetListener listener = (TCP_NetListener)ar.AsyncState;
                    try
                    {
                        Socket newSocket = listener.EndAccept(ar);
                        if (newSocket != null)
                        {
                            listener.OnAccept(newSocket, handler);
                        }
                    }
                    catch (ObjectDisposedException ex)
                    {
                        // Accepting on a disposed socket ends here without tracing.
                        ex.UnUsed();
                    }
                    catch (Exception ex)
                    {
                        listener.OnException(ex);
                    }
                    finally
                    {
                        // Rearms after success and failure alike, so each completed accept starts
                        // exactly one new one.
                        AcceptAsync(handler);
                    }
                });
            }
            catch (ObjectDisposedException ex)
            {
                ex.UnUsed();
            }
            catch (Exception ex)
            {
                OnException(ex);
            }
        }

        private IAsyncResult BeginAccept(AsyncCallback callback)
        {
            if (_socket == null) return null;
            return _socket.BeginAccept(callback, this);
        }

        private Socket EndAccept(IAsyncResult asyncResult)
        {
            if (_socket == null) return null;
            return _socket.EndAccept(asyncResult);
        }
    }
}
