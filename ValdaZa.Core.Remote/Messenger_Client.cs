/*
 * Runs a line-based messaging connection over a Messenger_Driver. Outgoing packets are queued and
 * written in batches, and incoming bytes are split at newline bytes into packets whose commands
 * are dispatched to CommandMap handlers. Send and Receive each start one asynchronous operation
 * whose completion starts the next one. Sending continues until the driver's queue is empty.
 * Receiving continues until a handler fails, the remote side closes or an error occurs. Every
 * failure is reported through OnNetworkEvent and then disposes the client.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using ValdaZa.Core.Framework;

namespace ValdaZa.Core.Remote
{
    public class Messenger_Client : TCP_Client<Messenger_Driver>
    {
        private ConcurrentQueue<TCP_NetPacket> _oSendQueue;

        public TCP_ConnectionSetting Settings { get; set; }
        public Action<Messenger_Client, NET_EVENT_REASON, object> EventCallback { get; set; }
        public DateTime LastActiveTime { get; set; }
        /// <summary>
        /// Handlers keyed by packet command. A false return closes the connection, and a mapped
        /// command takes precedence over the built-in NOOP reply.
        /// </summary>
        public Dictionary<string, Func<Messenger_Client, TCP_NetPacket, bool>> CommandMap;
        public bool UseTask { get; set; }
        public bool IsManaged { get; set; }

        /// <summary>
        /// Yields TCP_EndPoint.Null instead of throwing when no driver exists.
        /// </summary>
        public TCP_EndPoint EndPoint { get { return Driver == null ? TCP_EndPoint.Null : Driver.EndPoint; } }
        internal ConcurrentQueue<TCP_NetPacket> SendQueue 
        { 
            get  
            {
                if (_oSendQueue == null)
                {
                    _oSendQueue = new ConcurrentQueue<TCP_NetPacket>();
                }
                return _oSendQueue; 
            } 
        }
        private int _tryConnectCount;

        public Messenger_Client() { }
        public Messenger_Client(string host, int port, int timeout = 10) : base(host, port, timeout) { }
        public Messenger_Client(string connectionSettings) : base(connectionSettings) { }
        public Messenger_Client(TCP_ConnectionSetting connectionSettings) : base(connectionSettings) { }

        public void EOP()
        {
        }

        protected void Trace(string format, params object[] args)
        {
            // Output only appears with a debugger attached, in an interactive process, or with
            // IsTraceNetworkEvent set; ErrTrace checks IsTraceNetworkError instead, and ErrLog
            // always logs.
            if (Debugger.IsAttached || Environment.UserInteractive || AppConfig.GetValue<bool>("IsTraceNetworkEvent", false))
            {
                AppConfig.Trace(format.FormatString(args));
            }
        }
        protected void ErrTrace(string format, params object[] args)
        {
            if (Debugger.IsAttached || Environment.UserInteractive || AppConfig.GetValue<bool>("IsTraceNetworkError", false))
            {
                AppConfig.Trace(format.FormatString(args));
            }
        }
        protected void ErrLog(Exception ex, string format, params object[] args)
        {
            AppConfig.Log(format.FormatString(args), ex);
        }

        /// <summary>
        /// CLOSE is reported only when a driver exists, and before the base class closes the driver
        /// (once, so a pooled driver is released once).
        /// </summary>
        protected override void Dispose(bool bManaged)
        {
            if (Driver != null)
            {
                OnNetworkEvent(NET_EVENT_REASON.CLOSE, null);
            }

            base.Dispose(bManaged);
        }

        public override string GetName()
        {
            return "Messenger_Client";
        }

        public override TCP_Driver CreateDriver(TCP_ConnectionSetting connectionSettings)
        {
            return new Messenger_Driver(connectionSettings);
        }

        /// <summary>
        /// The driver queues the packet and starts a write only if none is in flight; otherwise the
        /// running write picks it up when its completion calls Send(null). Passing null queues
        /// nothing and just continues draining. The result is always true, so failures surface only
        /// through EventCallback.
        /// </summary>
        public bool Send(TCP_NetPacket packet)
        {
            try
            {
                LastActiveTime = DateTime.Now;

                // 1. Send
                Driver.BeginSend(packet, (target, posted) =>
                    {
                        // 전송 성공
                        if (posted.Type != ENUM_NETPACKET_TYPE.RESUME)
                        {
                            // This runs inside BeginSend once a packet is fully copied into the
                            // send buffer, before the socket write finishes, so SENT means handed
                            // to the write rather than delivered.
                            target.OnNetworkEvent(NET_EVENT_REASON.SENT, posted);
                        }
                        target.OnSend(posted);
                    }, (ar) =>
                    {
                        Messenger_Client sender = (Messenger_Client)ar.AsyncState;
                        try
                        {
                            // 2. End Send
                            sender.Driver.EndSend(ar);

                            sender.LastActiveTime = DateTime.Now;

                            // Starts the next batch from whatever is still posted or queued; this
                            // chain keeps the queue draining.
                            sender.Send(null);
                        }
                        catch (Exception ex)
                        {
                            // 전송 실패
                            sender.OnNetworkEvent(NET_EVENT_REASON.EXCEPTION, ex);
                            sender.Dispose();
                        }
                    }, this);
            }
            catch (Exception ex)
            {
                // Also reached when Driver is null.
                OnNetworkEvent(NET_EVENT_REASON.EXCEPTION, ex);
                Dispose();
            }
            return true;
        }

        public bool StartReceive()
        {
            // Recv 시작
            return Receive();
        }

        /// <summary>
        /// Starts one asynchronous read, whose callback calls Receive again only when ProcessRecv
        /// returns OK. If a read is already in flight, nothing new starts. Always returns true.
        /// </summary>
        public bool Receive()
        {
            try
            {
                LastActiveTime = DateTime.Now;

                Driver.BeginReceive((ar) =>
                {
                    Messenger_Client receiver = (Messenger_Client)ar.AsyncState;
                    try
                    {
                        // 데이터 수신 완료
                        if (receiver.Driver.EndReceive(ar) > 0)
                        {
                            receiver.LastActiveTime = DateTime.Now;
                            // 수신 데이터 처리
                            switch (receiver.ProcessRecv())
                            {
                                // Ends the receive chain without disposing the client.
                                case NET_PROCESS_RESULT.DRIVER_RELEASE:
                                    // 핸들러에 의해 드라이버가 재사용 가능한 상태로 변환 되었는가
                                    break;
                                case NET_PROCESS_RESULT.OK:
                                    receiver.Receive();
                                    break;
                                default:
                                    receiver.Dispose();
                                    break;
                            }
                        }
                        else
                        {
                            // Zero bytes, from a remote close or a missing stream, disposes the
                            // client.
                            receiver.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        receiver.OnNetworkEvent(NET_EVENT_REASON.EXCEPTION, ex);
                        receiver.Dispose();
                    }
                }, this);
            }
            catch (Exception ex)
            {
                OnNetworkEvent(NET_EVENT_REASON.EXCEPTION, ex);
                Dispose();
            }
            return true;
        }

        /// <summary>
        /// Drains every packet already extractable from the read buffer, so one read carrying
        /// several packets dispatches them all in order. The first failing OnReceive or command
        /// ends with CONNECTION_CLOSED. Any exception, from parsing or a handler, is reported as
        /// CLOSED_BY_REMOTE.
        /// </summary>
        public NET_PROCESS_RESULT ProcessRecv()
        {
            try
            {
                TCP_NetPacket packet;
                while ((packet = OnExtractPacket()) != null)
                {
                    OnNetworkEvent(NET_EVENT_REASON.RECEIVED, packet);
                    if (!OnReceive(packet))
                    {
                        return NET_PROCESS_RESULT.CONNECTION_CLOSED;
                    }

                    if (!OnProcessCommand(packet))
                    {
                        return NET_PROCESS_RESULT.CONNECTION_CLOSED;
                    }
                }
            }
            catch (Exception ex)
            {
                OnNetworkEvent(NET_EVENT_REASON.CLOSED_BY_REMOTE, ex);
                return NET_PROCESS_RESULT.CONNECTION_CLOSED;
            }
            return NET_PROCESS_RESULT.OK;
        }

        /// <summary>
        /// OK and DRIVER_RELEASE keep the connection; every other result closes it.
        /// </summary>
        public bool OnProcessCommand(TCP_NetPacket packet)
        {
            switch (ProcessCommand(packet))
            {
                case NET_PROCESS_RESULT.OK:
                case NET_PROCESS_RESULT.DRIVER_RELEASE:
                    return true;
                case NET_PROCESS_RESULT.CONNECTION_CLOSED:
                    break;
                case NET_PROCESS_RESULT.UNEXPECTED_PACKET:
                    break;
                case NET_PROCESS_RESULT.EXCEPTION:
                    break;
            }
            return false;
        }

        /// <summary>
        /// A missing buffer or a null or empty token yields null, ending the loop in ProcessRecv.
        /// </summary>
        public TCP_NetPacket OnExtractPacket()
        {
            SafeBuffer buffer = Driver.ReadBuffer;
            if (buffer != null)
            {
                string packetText = buffer.TokenString((byte)'\n');
                if (!String.IsNullOrEmpty(packetText))
                {
                    return TCP_NetPacket.Parse(packetText);
                }
            }
            return null;
        }
        protected bool OnReceive(TCP_NetPacket packet)
        {
            return true;
        }

        protected void OnSend(TCP_NetPacket packet)
        {
        }

        protected void OnNetworkEvent(NET_EVENT_REASON reason, object state)
        {
            // CONNECT_FAIL
            if (reason == NET_EVENT_REASON.CONNECT_FAIL)
            {
                if (_tryConnectCount >= 10)
                {
                    _tryConnectCount = 0;
                }
            }

            // Callback

            try
            {
                // Exceptions are swallowed, including the one thrown when EventCallback is unset,
                // so a subscriber cannot break the I/O callbacks raising events.
                EventCallback(this, reason, state);
            }
            catch { }
        }

        public virtual void OnConnect()
        {
            
        }
        public virtual void OnClose()
        {

        }

        /// <summary>
        /// Without a map entry, NOOP is answered with TCP_NetPacket.OK and counts as OK, while any
        /// other command yields UNEXPECTED_PACKET; a handler returning false yields EXCEPTION.
        /// </summary>
        public NET_PROCESS_RESULT ProcessCommand(TCP_NetPacket packet)
        {
            Func<Messenger_Client, TCP_NetPacket, bool> handler;
            if (CommandMap == null || !CommandMap.TryGetValue(packet.Command, out handler)) 
            {
                if (String.Compare(packet.Command, "NOOP") == 0)
                {
                    Send(TCP_NetPacket.OK);
                    return NET_PROCESS_RESULT.OK;
                }

                return NET_PROCESS_RESULT.UNEXPECTED_PACKET;
            }
            if (!handler(this, packet))
            {
                return NET_PROCESS_RESULT.EXCEPTION;
            }
            return NET_PROCESS_RESULT.OK;
        }

        /// <summary>
        /// Feeds each parameter in order through the packet's &lt; operator, keeping each result,
        /// then appends an EndOfPacket built from EOP before sending.
        /// </summary>
        public bool SendMessage(string command, params object[] parameters)
        {
            TCP_NetPacket packet = TCP_NetPacket.Create(command);
            foreach(var p in parameters)
            {
                packet = packet < p;
            }
            packet = packet < new EndOfPacket(EOP);
            return Send(packet);
        }
    }
}
