/*
 * Runs an asynchronous TCP client over a TCP_NetDriver. Connect builds a socket and driver that
 * share this client's send queue; on success it attaches a TCP_NetStream, raises CONNECT and
 * starts receiving. Each receive completion pulls line-delimited packets out of the driver's read
 * buffer, raises RECV for each and dispatches it through OnProcessCommand, either inline or on a
 * chain of tasks that keeps arrival order. Sends go through the driver's BeginSend. Errors are
 * reported through OnNetworkEvent, which also forwards every event to EventCallback, and most
 * errors end in Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ValdaZa.Core.Framework
{
    public abstract class TCP_NetClient : Disposable
    {
        public TCP_ConnectionSetting Settings { get; set; }

        /// <summary>
        /// Driver 패킷 처리 callback
        /// </summary>
        public Action<TCP_NetClient, NET_EVENT_REASON, object> EventCallback { get; set; }

        /// <summary>
        /// Updated with local DateTime.Now when Send or Receive starts, after each completed send
        /// and after each non-empty receive.
        /// </summary>
        public DateTime LastActiveTime { get; set; }
        /// <summary>
        /// True from the constructor; when true, ProcessRecv hands packets without HasNextReadBlock
        /// to continuation tasks instead of handling them inside the receive callback.
        /// </summary>
        public bool UseTask { get; set; }
        public bool IsManaged { get; set; }
        /// <summary>
        /// Created lazily by SendQueue; Connect passes the same instance to every new
        /// TCP_NetDriver, so the queue outlives driver replacement.
        /// </summary>
        private ConcurrentQueue<TCP_NetPacket> _oSendQueue = null;
        private TCP_NetDriver _driver = null;
        private string _uuidKey;
        private string _classId = null;

        #region Properties
        public bool IsSecured
        {
            get
            {
                return _driver != null ? _driver.IsSecured : false;
            }
        }
        /// <summary>
        /// False without a driver; it gates EIO and generic error logging in OnNetworkEvent and
        /// decides whether Close can send a shutdown packet.
        /// </summary>
        public bool IsAvailable
        {
            get { return _driver != null && _driver.IsAvailable; }
        }
        public TCP_NetDriver Driver
        {
            get { return _driver; }
        }

        public TCP_EndPoint EndPoint 
        {
            get
            {
                // Returning TCP_EndPoint.Null instead of null lets trace calls read Host and Port
                // before a driver is assigned.
                return (_driver != null) ? _driver.EndPoint : TCP_EndPoint.Null;
            }
        }
        internal ConcurrentQueue<TCP_NetPacket> SendQueue
        {
            get
            {
                if (_oSendQueue == null)
                    _oSendQueue = new ConcurrentQueue<TCP_NetPacket>();
                return _oSendQueue;
            }
        }
        #endregion

        public TCP_NetClient()
        {
            UseTask = true;
        }
        #region Debug

        protected void EOP() { }
        /// <summary>
        /// Trace output appears only under a debugger, in an interactive session, or when
        /// IsTraceNetworkEvent is set; ErrTrace uses IsTraceNetworkError instead.
        /// </summary>
        protected void Trace(string format, params object[] args)
        {
            if (Debugger.IsAttached || Environment.UserInteractive || AppConfig.GetValue<bool>("IsTraceNetworkEvent", false))
            {
                AppConfig.Trace(ECUtil.FormatString(format, args));
            }
        }
        protected void ErrTrace(string format, params object[] args)
        {
            if (Debugger.IsAttached || Environment.UserInteractive || AppConfig.GetValue<bool>("IsTraceNetworkError", false))
            {
                AppConfig.Trace(ECUtil.FormatString(format, args));
            }
        }
        protected void ErrLog(Exception ex, string format, params object[] args)
        {
            // Cancellation exceptions, including TaskCanceledException inside a flattened
            // AggregateException, are dropped without logging.
            if (ex is AggregateException aEx)
            {
                if (aEx.Flatten().InnerExceptions.Any(e => e is TaskCanceledException))
                    return;
            }
            else if (ex is TaskCanceledException || ex is OperationCanceledException)
            {
                return;
            }
            AppConfig.Log(ECUtil.FormatString(format, args), ex);
        }
        #endregion

        #region Dispose Related

        /// <summary>
        /// Counts connect attempts since the last success; OnNetworkEvent uses it to throttle
        /// ECONNECT logging.
        /// </summary>
        private int _tryConnectCount = 0; //Connect 시도 count
        /// <summary>
        /// The task of the last packet handed to a task; the next packet's task runs after it.
        /// </summary>
        private Task _processTask = Task.FromResult(0);
        /// <summary>
        /// 할당된 Driver Dispose
        /// </summary>
        protected override void Dispose(bool bManaged)
        {
            // CLOSE is raised before the driver is disposed, so the trace can still read the
            // driver's endpoint.
            if (Driver != null)
            {
                OnNetworkEvent(NET_EVENT_REASON.CLOSE, null);
                Driver.SafeDispose();
            }
            base.Dispose(bManaged);
        }
        #endregion

        #region Connection

        /// <summary>
        /// 해당 접속의 고유구분을 위한 해쉬 문자열 (Init)
        /// </summary>
        /// <returns></returns>
        public string GetHashKey()
        {
            // Generated once on first use and then kept, even when AssignDriver replaces the
            // driver.
            if (string.IsNullOrEmpty(this._uuidKey))
                this._uuidKey = ECUtil.MakeKey32();

            return this._uuidKey;
        }
        /// <summary>
        /// 클래스 이름(대문자)을 반환
        /// </summary>
        public virtual string GetClassID()
        {
            if (string.IsNullOrEmpty(this._classId))
                this._classId = this.GetType().Name.ToUpper();

            return this._classId;
        }
        #endregion

        #region Driver Create|Destory

        /// <summary>
        /// Driver 할당 및 제거
        /// </summary>
        /// <param name="driver"></param>
        public virtual void AssignDriver(TCP_NetDriver driver)
        {
            // Any previous driver is disposed before being replaced, and IsDisposed is set back to
            // 0 so the client's disposed flag starts over with the new driver.
            if (this._driver != null)
                this._driver.SafeDispose();

            this._driver = driver;
            IsDisposed = 0;
        }

        #endregion

        #region Command

        /// <summary>
        /// 해당 패킷을 일단 처리
        /// </summary>
        /// <param name="packet">패킷</param>
        /// <returns>처리 상태값</returns>
        /// <remarks>처리할 수 없다면 다음 획득을 대기합니다.</remarks>
        public virtual NET_PROCESS_RESULT ProcessCommand(TCP_NetPacket packet)
        {
            // The base accepts every packet; TCP_NetClient<TClient> overrides this with a command
            // map lookup.
            return NET_PROCESS_RESULT.OK;
        }
        /// <summary>
        /// 해당 패킷을 완전하게 처리
        /// </summary>
        /// <param name="packet">패킷</param>
        /// <returns>처리 성공 여부</returns>
        protected virtual bool OnProcessCommand(TCP_NetPacket packet)
        {
            // OK and QUEUED count as handled. INVALID and any other result are traced and return
            // false, which makes the task path dispose the client or makes ProcessRecv return
            // ERROR.
            switch (ProcessCommand(packet))
            {
                case NET_PROCESS_RESULT.OK:
                case NET_PROCESS_RESULT.QUEUED: return true;
                case NET_PROCESS_RESULT.INVALID:
                    Trace("== [{0}] [{1}:{2}] Invalid syntax or command order was detected. [{3}]", GetClassID(), EndPoint.Host, EndPoint.Port, packet);
                    break;
                default:
                    Trace("== [{0}] [{1}:{2}] Unknown command was detected. [{3}]", GetClassID(), EndPoint.Host, EndPoint.Port, packet);
                    break;
            }
            return false;
        }
        #endregion

        /// <summary>
        /// 데이터 수신시 이벤트 처리
        /// </summary> 
        /// <returns>대기할 패킷 또는 null</returns>
        protected virtual TCP_NetPacket OnExtractPacket()
        {
            // Each call takes the token ending at byte 0x0A from the driver's read buffer; a
            // missing buffer or an empty token returns null, which ends ProcessRecv's loop.
            SafeBuffer cache = Driver.ReadBuffer;
            if (cache != null)
            {
                string packetString = cache.TokenString(0x0A);
                if (!String.IsNullOrEmpty(packetString))
                {
                    return TCP_NetPacket.Parse(packetString);
                }
            }
            return null;
        }
        /// <summary>
        /// 모든 수신핸들러에 대한 이벤트 처리
        /// </summary>
        protected virtual bool OnReceive(TCP_NetPacket packet)
        {
            // Returning false makes ProcessRecv return ERROR, and the receive callback then
            // disposes the client.
            return true;
        }
        /// <summary>
        /// 모든 송신핸들러에 대한 이벤트 처리
        /// </summary>
        protected virtual void OnSend(TCP_NetPacket packet)
        {
        }

        /// <summary>
        /// 송수신 및 기타 상태에 대한 이벤트 처리
        /// </summary>
        /// <param name="reason">송수신 CALLBACK 원인</param>
        /// <param name="state">상태에 따른 정보 또는 예외</param>
        /// <remarks>Invoking event handler</remarks>
        protected virtual void OnNetworkEvent(NET_EVENT_REASON reason, object state)
        {
            // Everything, including EventCallback, runs inside the try; an exception from tracing,
            // from the handler or from an unset callback is swallowed.
            try
            {
                switch (reason)
                {
                    case NET_EVENT_REASON.CONNECT:
                        Trace("{0} Connected to [{1}:{2}]", GetClassID(), EndPoint.Host, EndPoint.Port);
                        break;
                    case NET_EVENT_REASON.CLOSE:
                        Trace("{0} Disconnected from [{1}:{2}]", GetClassID(), EndPoint.Host, EndPoint.Port);
                        break;
                    case NET_EVENT_REASON.SEND:
                        Trace("{0} << [{1}:{2}] {3}", GetClassID(), EndPoint.Host, EndPoint.Port, state);
                        break;
                    case NET_EVENT_REASON.RECV:
                        Trace("{0} >> [{1}:{2}] {3}", GetClassID(), EndPoint.Host, EndPoint.Port, state);
                        break;
                    case NET_EVENT_REASON.EIO:
                        var error = state as Exception;
                        // EIO is traced only while the driver is still available, and not when the
                        // inner exception is an ObjectDisposedException.
                        if (IsAvailable)
                        {
                            if (error.InnerException == null || (error.InnerException is ObjectDisposedException) == false)
                                ErrTrace("== [{0}] An error occurred while send/recv [{1}:{2}]: {3}\r\n{4}", GetClassID(), EndPoint.Host, EndPoint.Port, error.Message, error.StackTrace);
                        }
                        break;
                    case NET_EVENT_REASON.ECONNECT:
                        // Logged only on the tenth consecutive failure, and the count is reset, so
                        // attempts 1 to 9 are silent and attempt 10 logs.
                        if (_tryConnectCount >= 10)
                        {
                            ErrLog((Exception)state, "== [{0}] An error occurred while connecting [{1}:{2}]", GetClassID(), EndPoint.Host, EndPoint.Port);
                            _tryConnectCount = 0;
                        }
                        break;
                    default:
                        // Covers EXCEPTION and any other reason; state is expected to be an
                        // Exception.
                        if (IsAvailable)
                        {
                            ErrLog((Exception)state, "== [{0}] An error occurred while processing [{1}:{2}]", GetClassID(), EndPoint.Host, EndPoint.Port);
                        }
                        break;
                }
                // The callback receives every reason, even when the trace or log above was
                // suppressed.
                EventCallback(this, reason, state);
            }
            catch
            {
            }
        }
        public virtual void OnConnect()
        {
        }
        public virtual void OnClose()
        {
        }

        /// <summary>
        /// 연결 상태 확인
        /// </summary>
        /// <returns></returns>
        public bool IsConnected()
        {
            try
            {
                // A missing driver or socket means not connected; an idle open socket reports
                // true.
                if (_driver == null || _driver.Socket == null)
                    return false;

                // Like TCP_Driver.IsConnected: readable with nothing available means the peer
                // closed; an idle open socket reports true.
                if (_driver.Socket.Poll(1, SelectMode.SelectRead))
                {
                    if (_driver.Socket.Available == 0)
                        return false;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        #region Write|Send

        /// <summary>
        /// 연결을 종료
        /// </summary>
        /// <param name="graceful"></param>
        public virtual void Close(bool graceful = false)
        {
            // The shutdown packet is sent only while the driver is available; otherwise, or when
            // graceful is false, the client is disposed at once.
            if (graceful && IsAvailable)
                Send(TCP_ShutdownPacket.Default);
            else
                Dispose();
        }
        public virtual void SendError(string resourceNo, bool mustClose = false)
        {
            var packet = TCP_NetPacket.Create("ERR");
            // TCP_NetPacket's < operator chains resourceNo and an EndOfPacket built from EOP onto
            // the ERR packet.
            packet = packet < resourceNo < new EndOfPacket(EOP);
            Send(packet);

            // With mustClose, Close is graceful and runs after the error packet has been handed to
            // Send.
            if (mustClose) Close(true);
        }

        /// <summary>
        /// 비동기 사건방식을 이용하여 주어진 접속에 맞게 비동기 TCP 접속을 개시한다.
        /// </summary>
        public virtual void Connect()
        {
            try
            {
                // Each Connect builds a new socket and driver; AssignDriver disposes the one it
                // replaces.
                var socket = new Socket(Settings.EndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                AssignDriver(new TCP_NetDriver(socket, Settings.EndPoint, SendQueue));

                // Counted before BeginConnect, so a failure that throws at once still counts
                // toward the tenth-failure log.
                _tryConnectCount++;
                this.Driver.BeginConnect(ar =>
                {
                    // The client comes from AsyncState, the this passed as the last argument to
                    // BeginConnect.
                    var client = (TCP_NetClient)ar.AsyncState;
                    try
                    {
                        // If EndConnect returns false, no stream is attached and no event is
                        // raised.
                        if (client.Driver != null && client.Driver.EndConnect(ar))
                        {
                            // The stream is attached before CONNECT is raised and receiving
                            // starts, so handlers and reads can use it.
                            client.Driver.Stream = new TCP_NetStream(client.Driver.Socket, client.Settings);
                            client.OnNetworkEvent(NET_EVENT_REASON.CONNECT, null);
                            client.StartReceive();
                            // Reset only after a successful connect.
                            client._tryConnectCount = 0;
                        }
                    }
                    catch (ObjectDisposedException ex) { ex.UnUsed(); }
                    catch (Exception ex)
                    {
                        // A connect error raises ECONNECT but does not dispose the client.
                        client.OnNetworkEvent(NET_EVENT_REASON.ECONNECT, ex);
                    }
                }, this);
            }
            catch (ObjectDisposedException ex) { ex.UnUsed(); }
            catch (Exception ex) { OnNetworkEvent(NET_EVENT_REASON.ECONNECT, ex); }
        }

        /// <summary>
        /// 비동기 방식으로 패킷을 해당 원격지에 전송한다.
        /// </summary>
        /// <param name="packet">송신할 패킷</param>
        /// <returns>처리 성공 여부</returns>
        /// <remarks>
        /// BeginSend 를 호출하여 비동기 Send 오퍼레이션을 작동함.
        /// 실제 송신 프로세스는 SendQueue 에서 실행됨
        /// </remarks>
        public virtual bool Send(TCP_NetPacket packet)
        {
            try
            {
                LastActiveTime = DateTime.Now;
                // The first callback runs for the posted packet: it raises SEND unless the packet
                // type is RAW, then calls OnSend. The second completes the write.
                Driver.BeginSend(packet, (target, posted) => {
                    if (posted.Type != ENUM_NETPACKET_TYPE.RAW)
                        target.OnNetworkEvent(NET_EVENT_REASON.SEND, posted);

                    target.OnSend(posted);
                }, ar =>
                {
                    var client = (TCP_NetClient)ar.AsyncState;
                    try
                    {
                        client.Driver.EndSend(ar);
                        client.LastActiveTime = DateTime.Now;
                        // Send(null) is issued after every completed write; per the remarks, the
                        // actual sending runs from SendQueue.
                        client.Send(null);
                    }
                    catch (Exception ex)
                    {
                        // A failed write raises EIO and then disposes the client.
                        client.OnNetworkEvent(NET_EVENT_REASON.EIO, ex);
                        client.Dispose();
                    }
                }, this);
            }
            catch (Exception ex)
            {
                OnNetworkEvent(NET_EVENT_REASON.EIO, ex);
                Dispose();
            }
            // Always true; failures are reported through EIO and Dispose instead of the return
            // value.
            return true;
        }
        #endregion

        #region Read|Recv

        /// <summary>
        /// 패킷을 수신을 시작함.
        /// </summary>
        /// <returns>처리 성공 여부</returns>
        public virtual bool StartReceive()
        {
            return Receive();
        }
        /// <summary>
        /// 비동기 사건방식을 이용하여 중단된 수신 동작을 다시 시작함.
        /// </summary>
        /// <returns>처리 성공 여부</returns>
        public virtual bool Receive()
        {
            try
            {
                LastActiveTime = DateTime.Now;
                Driver.BeginReceive(ar =>
                {
                    var client = (TCP_NetClient)ar.AsyncState;
                    try
                    {
                        // Zero bytes means the peer closed, and the client is disposed without an
                        // event.
                        if (client.Driver.EndReceive(ar) > 0)
                        {
                            client.LastActiveTime = DateTime.Now;
                            switch (client.ProcessRecv())
                            {
                                // Receive is not reissued for QUEUED, so whatever returned QUEUED
                                // must call Receive to resume reading.
                                case NET_PROCESS_RESULT.QUEUED:
                                    break;
                                case NET_PROCESS_RESULT.OK:
                                    // OK re-arms the receive for the next data.
                                    client.Receive();
                                    break;
                                default:
                                    // ERROR and any other result dispose the client.
                                    client.Dispose();
                                    break;
                            }
                        }
                        else
                        {
                            client.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        client.OnNetworkEvent(NET_EVENT_REASON.EIO, ex);
                        client.Dispose();
                    }
                }, this);
            }
            catch (Exception ex)
            {
                OnNetworkEvent(NET_EVENT_REASON.EIO, ex);
                Dispose();
            }
            return true;
        }
        /// <summary>
        /// 수신된 데이터를 분석한 후 다음 작업을 실행하도록 조율합니다.
        /// </summary>
        /// <returns>처리 상태값</returns>
        protected virtual NET_PROCESS_RESULT ProcessRecv()
        {
            TCP_NetPacket packet = null;
            // One receive completion can hold several lines, so the loop keeps extracting until
            // OnExtractPacket returns null.
            while (true)
            {
                try
                {
                    if ((packet = OnExtractPacket()) == null)
                        break;

                    OnNetworkEvent(NET_EVENT_REASON.RECV, packet);

                    if (!OnReceive(packet))
                        return NET_PROCESS_RESULT.ERROR; // 치명적 오류

                    // Packets with HasNextReadBlock are always handled inline, before the next
                    // read. Others are handled on tasks, one after another in arrival order, that
                    // dispose the client on failure.
                    if (UseTask && !packet.HasNextReadBlock) // 후처리 전용 Thread에서 Raise. 다수의 패킷이 순차적으로 들어온 경우에 Seq 보장을 위해 Task.Factory 작업
                    {
                        // Each continuation runs after the previous one, so for packets A then B,
                        // B's handler starts only after A's has finished. Client and packet travel
                        // in the state tuple because the packet variable is reassigned on the next
                        // loop pass.
                        _processTask = _processTask.ContinueWith((previous, state) =>
                        {
                            var tuple = (Tuple<TCP_NetClient, TCP_NetPacket>)state;
                            var client = tuple.Item1;
                            var target = tuple.Item2;
                            try
                            {
                                // A rejected or throwing command on the task path disposes the
                                // client; the receive loop has already returned OK by then.
                                if (!client.OnProcessCommand(target))
                                    client.Dispose();
                            }
                            catch (Exception ex)
                            {
                                client.OnNetworkEvent(NET_EVENT_REASON.EXCEPTION, ex);
                                client.Dispose();
                            }
                        }, new Tuple<TCP_NetClient, TCP_NetPacket>(this, packet));
                    }
                    else if (!OnProcessCommand(packet))
                        return NET_PROCESS_RESULT.ERROR;
                }
                catch (Exception ex)
                {
                    // An exception from extraction or inline dispatch stops the loop with ERROR,
                    // which disposes the client.
                    OnNetworkEvent(NET_EVENT_REASON.EXCEPTION, ex);
                    return NET_PROCESS_RESULT.ERROR; // 치명적 오류
                }
            }
            // Reached only when the buffer holds no further complete packet.
            return NET_PROCESS_RESULT.OK;
        }
        #endregion
    }

    /// <summary>
    /// Subclasses fill CommandMap with handlers keyed by packet command; each handler receives this
    /// client cast to TClient.
    /// </summary>
    public abstract class TCP_NetClient<TClient> : TCP_NetClient where TClient : TCP_NetClient
    {
        protected Dictionary<string, Func<TClient, TCP_NetPacket, bool>> CommandMap;

        public override NET_PROCESS_RESULT ProcessCommand(TCP_NetPacket packet)
        {
            Func<TClient, TCP_NetPacket, bool> action = null;
            // A missing map or an unmapped command falls through to the NOOP check, so a mapped
            // NOOP handler takes precedence.
            if (CommandMap == null || !CommandMap.TryGetValue(packet.Command, out action))
            {
                // The comparison is case-sensitive, so only an exact "NOOP" gets the OK reply.
                if (string.Compare(packet.Command, "NOOP") == 0)
                {
                    Send(TCP_NetPacket.OK);
                    return NET_PROCESS_RESULT.OK;
                }

                // UNKNOWN makes OnProcessCommand trace the command and return false.
                return NET_PROCESS_RESULT.UNKNOWN;
            }

            // A handler returning false gives INVALID; if this is not a TClient, the handler
            // receives null.
            if (!action(this as TClient, packet))
                return NET_PROCESS_RESULT.INVALID;

            return NET_PROCESS_RESULT.OK;
        }
    }
}
