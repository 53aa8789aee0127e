using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ValdaZa.Core.Framework
{
    /// <summary>
    /// 요청 및 응답 관련 기능을 수행하는 Stub 클래스
    /// </summary>
    public abstract class TCP_Driver : Disposable, IServiceHAPoolEntry<TCP_Driver>
    {
        /// <summary>
        /// 접속된 호스트에 대한 고수준 네트워크 스트림
        /// </summary>
        public Stream NetStream;
        /// <summary>
        /// Set only by Open(endPoint); SafeCloseConnection nulls it, so every access must first
        /// check the Connected state or null.
        /// </summary>
        protected Socket _socket;
        protected TCP_NetStream _tcpStream;
        protected HashSet<string> _capability;



        #region Properties

        /// <summary>
        /// 풀에서 생성된 경우, PoolManager에 대해 설정되어야 함
        /// </summary>
        public IServicePool<TCP_Driver> PoolManager { get; set; }
        /// <summary>
        /// 이 엔트리에 대해 마지막으로 액세스 한 Timestamp
        /// </summary>
        public Int64 LastAccessAtTimestamp { get; set; }
        /// <summary>
        /// 마지막 호출에 오류가 발생하였는지 여부
        /// </summary>
        public bool HadExceptions { get; set; }
        /// <summary>
        /// 마지막 예외처리 메시지
        /// </summary>
        public Exception LastException;
        public Encoding Encoding;
        public TCP_ConnectionSetting Settings;
        /// <summary>
        /// 연결 바인딩 상태
        /// </summary>
		public TCP_ConnectionState State { get; internal set; }

        /// <summary>
        /// 연결된 원격 Host의 주소와 포트
        /// </summary>
        public TCP_EndPoint EndPoint { get; protected set; }
        /// <summary>
        /// 연결된 원격 Host.
        /// </summary>
        public string Host
        {
            // EndPoint stays null until Open(endPoint) succeeds, so Host and Port throw before the
            // first connect.
            get { return EndPoint.Host; }
        }
        /// <summary>
        /// 연결된 원격 Port.
        /// </summary>
        public int Port
        {
            get { return EndPoint.Port; }
        }

        /// <summary>
        /// Read 응답만 사용할 수 있는지 여부
        /// </summary>
        public bool CanWrite { get; set; }
        /// <summary>
        /// 원격 호스트에 연결되었는지 여부를 가져옵니다.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                try
                {
                    // The state flag is checked before the socket is touched; SafeCloseConnection
                    // sets Closed before nulling _socket, so a closed driver never reaches Poll.
                    if ((State & TCP_ConnectionState.Connected) == 0)
                    {
                        return false;
                    }

                    // Poll reports readable when data is waiting or the peer has closed. Readable
                    // with nothing available therefore means the connection ended.
                    return !(_socket.Poll(1, SelectMode.SelectRead) && _socket.Available == 0);
                }
                catch (SocketException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// 현재 세션이 LoggedIn 상태인지 여부를 가져옴
        /// </summary>
        public bool IsLoggedIn
        {
            // Tests only the LoggedIn bit; Open sets it together with Connected after a successful
            // Login.
            get { return (State & TCP_ConnectionState.LoggedIn) > 0; }
        }
        /// <summary>
        /// 서버와의 연결이 SSL 또는 TLS로 보호되는지 여부를 나타내는 값을 반환
        /// </summary>
        public bool IsSecured
        {
            get
            {
                return _tcpStream != null ? _tcpStream.IsSecured : false;
            }
        }
        protected HashSet<string> Capability
        {
            get
            {
                if (_capability == null)
                {
                    // Created lazily; capability names are matched without regard to case.
                    _capability = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                }
                return _capability;
            }
        }
        #endregion

        #region Construction

        public TCP_Driver(TCP_ConnectionSetting settings)
        {
            this.Settings = settings;
            // ANSI is the default text encoding for every read and write helper below until a
            // subclass changes Encoding.
            this.Encoding = ECConst.ANSIEncoding;
            this.CanWrite = true;
        }
        public override void Dispose()
        {
            try
            {
                // A pooled driver goes back to its pool instead of closing. Exceptions are
                // swallowed so Dispose never throws.
                if (PoolManager != null)
                    PoolManager.ReleaseEntry(this);
                else
                    DisposeConnection();
            }
            catch { }
        }
        internal void DisposeConnection()
        {
            if (_socket != null)
            {
                // OnDisconnect runs only while the link still looks alive, and its failure must
                // not stop the socket from being closed.
                if (IsConnected)
                {
                    try { OnDisconnect(); }
                    catch { };

                    Trace("> Disconnected...");
                }

                SafeCloseConnection();
            }
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// 안전하게 연결을 종료
        /// </summary>
        internal void SafeCloseConnection()
        {
            // State is set to Closed before the stream and socket are released, so IsConnected
            // reports false during and after teardown.
            State = TCP_ConnectionState.Closed;
            if (_tcpStream != null)
            {
                _tcpStream.SafeDispose();
                _tcpStream = null;
            }

            if (_socket != null)
            {
                // Shutdown throws on a socket that is not connected; this is ignored so the socket
                // is still disposed.
                try { _socket.Shutdown(SocketShutdown.Both); }
                catch { }
                _socket.SafeDispose();
                _socket = null;
            }

        }
        #endregion

        #region Event

        /// <summary>
        /// 연결되었을 때 이벤트 처리
        /// </summary>
        protected virtual void OnConnected()
        {

        }
        /// <summary>
        /// 연결이 끊맀을 때의 이벤트 처리
        /// </summary>
        protected virtual void OnDisconnect()
        {

        }
        /// <summary>
        /// 로그인시 이벤트 처리
        /// </summary>
        protected virtual void OnLogin(string strUserID)
        {

        }
        #endregion

        #region Read|Receive

        /// <summary>
        /// 지정한 Stream 을 읽음
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public virtual string ReadUntil(Func<int, int> filter)
        {
            try
            {
                // Every read and write helper sends failures through HandleException, which
                // records LastException and HadExceptions before the throw.
                return NetStream.vReadUntil(filter, Encoding);
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
        /// <summary>
        /// 지정된 조건을 찾기 위해 스트림을 건너뜀
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public virtual Boolean SkipUntil(Predicate<int> filter)
        {
            try
            {
                return NetStream.vSkipUntil(filter);
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
        /// <summary>
        /// 응답 스트림을 조회 ((readBytes >= 0) ? ReadBytes : ReadLine)
        /// </summary>
        /// <param name="readBytes"></param>
        /// <returns></returns>
        public virtual string ReadResponse(int readBytes = -1)
        {
            string responseString = string.Empty;
            try
            {
                // Only exactly -1 selects line mode; any other value, including other negatives,
                // is passed to vReadBlock.
                if (readBytes == -1)
                {
                    responseString = NetStream.vReadLine(Encoding);
                }
                else
                {
                    responseString = NetStream.vReadBlock(readBytes, Encoding);
                }
                // Responses are traced only under the conditions checked in Trace.
                Trace("< {0}", responseString);
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
            return responseString;
        }
        /// <summary>
        /// 한줄씩 읽어서 String 으로 반환
        /// </summary>
        /// <returns></returns>
        public virtual string ReadLine()
        {
            try
            {
                return NetStream.vReadLine(Encoding);
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
        public virtual string ReadString(int count)
        {
            try
            {
                return NetStream.vReadBlock(count, Encoding);
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
        /// <summary>
        /// 패킷 단위로 읽어서 반환
        /// </summary>
        /// <returns></returns>
        public virtual TCP_NetPacket ReadPacket()
        {
            try
            {
                // One packet is exactly one line from the stream.
                return TCP_NetPacket.Parse(NetStream.vReadLine(Encoding));
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
        /// <summary>
        /// 텔넷 스트림에서 단일 바이트를 읽음
        /// </summary>
        /// <returns></returns>
        public virtual int ReadByte()
        {
            int nRead = 0;
            try
            {
                // Follows the Stream contract and returns -1 at end of stream.
                nRead = NetStream.ReadByte();
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
            return nRead;
        }
        /// <summary>
        /// 텔넷 스트림에서 바이트를 읽음
        /// </summary>
        /// <param name="buffer">버퍼</param>
        /// <param name="offset">시작 offset</param>
        /// <param name="count">읽을 바이트 수</param>
        /// <returns></returns>
        public virtual int ReadBytes(byte[] buffer, int offset, int count)
        {
            int nRead = 0;
            try
            {
                // May return fewer than count bytes; 0 means the remote side closed.
                nRead = NetStream.Read(buffer, offset, count);
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
            return nRead;
        }
        /// <summary>
        /// 스트림 파일 복사
        /// </summary>
        /// <param name="targetStream"></param>
        /// <param name="count"></param>
        public virtual void ReadTo(Stream targetStream, int count)
        {
            try
            {
                NetStream.vWriteTo(targetStream, count, false);
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
        #endregion

        #region Write|Send

        /// <summary>
        /// 메시지를 요청 
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public virtual int SendRequest(byte[] data, int offset, int count)
        {
            int nResult = -1;
            try
            {
                NetStream.Write(data, offset, count);
                // Every request is terminated with CRLF and flushed. The result is
                // always 1, because failures are thrown.
                NetStream.Write(TCP_Client.CRLF, 0, TCP_Client.CRLF.Length);
                NetStream.Flush();
                nResult = 1;
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
            return nResult;
        }
        public virtual int SendRequest(string command)
        {
            Trace("> {0}", command);
            using (var stream = new MemoryPoolStream(command, Encoding))
                return SendRequest(stream.GetBuffer(), 0, (int)stream.Length);
        }
        public virtual int SendRequest(TCP_NetPacket packet)
        {
            Trace("> {0}", packet);
            // Sends packet.Size bytes from the packet buffer, plus the CRLF added above.
            return SendRequest(packet.GetBuffer(), 0, packet.Size);
        }
        public virtual int SendCommand(string command)
        {
            // The base driver has no command protocol, so subclasses must override both
            // SendCommand overloads; until then Noop always returns false.
            throw new NotSupportedException();
        }
        public virtual int SendCommand(TCP_NetPacket packet)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// 지정된 스트림을 처음부터 끝까지 지속적으로 계속 복사
        /// </summary>
        /// <param name="source"></param>
        public virtual void WriteStream(Stream source)
        {
            try
            {
                source.vWriteTo(NetStream, true);
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
        /// <summary>
        /// 지정된 스트림에서 복사하여 NetStream에 기록
        /// </summary>
        /// <param name="source"></param>
        /// <param name="count"></param>
        public virtual void WriteStream(Stream source, long count)
        {
            try
            {
                source.vWriteTo(NetStream, count, true);
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
        /// <summary>
        /// 단일 바이트를 쓰기
        /// </summary>
        /// <param name="token"></param>
        public virtual void WriteByte(byte token)
        {
            try
            {
                NetStream.WriteByte(token);
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
        /// <summary>
        /// 해당 바이트를 쓰기
        /// </summary>
        /// <param name="token"></param>
        public virtual void WriteBytes(byte[] token, int offset, int count)
        {
            try
            {
                NetStream.Write(token, offset, count);
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
        /// <summary>
        /// 스트림 플러시
        /// </summary>
        public virtual void Flush()
        {
            try
            {
                NetStream.Flush();
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }
        #endregion

        #region Life-time Manager

        /// <summary>
        /// 원격 호스트가 새로운 네트워크 요청을 받을 준비가 되었는지 확인합니다. 
        /// FTP 명령은 적절한 명령을 보내 응답을 확인합니다. 
        /// POP3 및 SMTP는 대기 상태 대신 대기 상태만 확인합니다. 
        /// POP3의 경우 STAT 명령을 수행합니다.
        /// </summary>
        /// <returns>True on success</returns>
        public virtual bool Noop()
        {
            try
            {
                // Success only when SendCommand returns 0. Any exception, including
                // NotSupportedException, yields false.
                return SendCommand("NOOP") == 0;
            }
            catch { }
            return false;
        }
        /// <summary>
        /// 이 Driver가 유효한지 Check
        /// </summary>
        /// <returns>없어짐: True, 존재: False</returns>
        public virtual bool IsLifeTimeExpired()
        {
            // A driver whose endpoint has been marked failed is always expired.
            if (!EndPoint.IsAvailable)
                return true;

            // A timestamp of 0 skips the idle and connection checks.
            if (LastAccessAtTimestamp > 0)
            {
                long curTimestamp = Stopwatch.GetTimestamp();
                long delta = curTimestamp - LastAccessAtTimestamp;
                // 설정된 유휴 시간 동안 사용 안한 상태 || 연결이 되지 않은 상태라면 Expire.
                if (delta / Stopwatch.Frequency > Settings.ConnectionIdleTime || !IsConnected)
                    return true;

                // A passed check counts as an access, so each check restarts the idle window.
                LastAccessAtTimestamp = curTimestamp;
            }
            return false;
        }
        /// <summary>
        /// 이 Driver가 유효한지 Check
        /// </summary>
        /// <param name="state">그룹키</param>
        /// <returns>없어짐: True, 존재: False</returns>
        public bool IsLifeTimeExpired(object state)
        {
            var endPoint = state as TCP_EndPoint;
            // Writable drivers must belong to the same endpoint instance; the object cast forces a
            // reference comparison. A state that is not a TCP_EndPoint becomes null and expires
            // them. Read-only drivers skip this check.
            if (CanWrite && (object)EndPoint != endPoint)
                return true;

            return IsLifeTimeExpired();
        }
        #endregion

        #region Open|Close

        public static IPHostEntry GetIPHostEntry(string host)
        {
            IPHostEntry addresses = null;
            IPAddress ipAddr;

            // These host values bind to IPAddress.Any, with no lookup.
            if (host.vIsEquals(new string[] { "", "0", "all" }))
                addresses = new IPHostEntry { AddressList = new IPAddress[] { IPAddress.Any } };
            else if (IPAddress.TryParse(host, out ipAddr))
                addresses = new IPHostEntry { AddressList = new IPAddress[] { ipAddr } };
            else
            {
                IAsyncResult ar = Dns.BeginGetHostEntry(host, null, null);
                // Waits with no timeout, so the caller blocks until DNS resolution completes or
                // fails.
                ar.AsyncWaitHandle.WaitOne();
                addresses = Dns.EndGetHostEntry(ar);
            }
            return addresses;
        }
        public static IPAddress GetIPAddress(string host)
        {
            IPHostEntry addresses = GetIPHostEntry(host);
            // Random choice spreads connections across all addresses a name resolves to.
            return addresses.AddressList[ECUtil.RandomNext(0, addresses.AddressList.Length)];
        }
        /// <summary>
        /// 빠른 시간에 연결을 시도
        /// </summary>
        public virtual void Open()
        {
            var hostEndPoints = Settings.HostEndPoints;
            // A random starting point spreads load. The loop then visits each endpoint once in
            // ring order. Example: 3 endpoints with start 2 are visited in the order 2, 0, 1.
            int startIndex = ECUtil.RandomNext(0, hostEndPoints.Count);

            for (int i = 0, loopCount = hostEndPoints.Count; i < loopCount; i++)
            {
                var endPoint = hostEndPoints[(startIndex + i) % loopCount];
                // A failed endpoint is skipped until its failure is more than 5 whole seconds old.
                if (!endPoint.IsAvailable && !endPoint.IsFailTimeExpired())
                    continue;

                // A SocketException marks this endpoint failed and the next one is tried.
                try
                {
                    Open(endPoint);
                    return;
                }
                catch (SocketException)
                {
                }
            }

            // Reached when the list is empty or every endpoint was skipped or failed.
            throw new SocketException((int)SocketError.HostUnreachable);
        }
        public virtual void Open(TCP_EndPoint endPoint)
        {
            // The socket takes the endpoint's address family, IPv4 or IPv6.
            var socket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                IAsyncResult ar = socket.BeginConnect(endPoint, null, null);
                // ConnectionTimeout is in seconds and is converted to milliseconds here.
                if (!ar.AsyncWaitHandle.WaitOne(Settings.ConnectionTimeout * 1000, true))
                    throw new SocketException((int)SocketError.TimedOut); // 연결 시간이 초과되었습니다.

                socket.EndConnect(ar);
                // CommandTimeout, also in seconds, bounds each blocking send and receive.
                socket.SendTimeout = Settings.CommandTimeout * 1000;
                socket.ReceiveTimeout = Settings.CommandTimeout * 1000;
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, false);
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                // Linger on with timeout 0 makes Close reset the connection at once and discard
                // unsent data.
                socket.LingerState = new LingerOption(true, 0);
                socket.NoDelay = true;
            }
            catch (SocketException sEx)
            {
                // Marking the endpoint failed makes Open() skip it and makes drivers on it expire.
                endPoint.IsAvailable = false;
                socket.Close();
                throw HandleException(sEx);
            }

            try
            {
                // The socket is stored before the stream is built, so if CreateNetStream throws,
                // DisposeConnection can still close it.
                _socket = socket;
                _tcpStream = CreateNetStream(socket);
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
            // Endpoint, state and timestamps are set only once the stream exists.
            this.EndPoint = endPoint;
            NetStream = _tcpStream.InnerStream;
            State = TCP_ConnectionState.Connected;
            LastAccessAtTimestamp = Stopwatch.GetTimestamp();
            LastException = null;

            Trace("> Connected {0}:{1}...", Host, Port);
            OnConnected();

            // Login runs when either credential is set. The base Login throws, so subclasses with
            // credentials must override it; if it throws, the LoggedIn bit is never set.
            if (Settings.UserID.vIsEmpty() == false || Settings.Password.vIsEmpty() == false)
            {
                Login(Settings.UserID, Settings.Password);
                State = State | TCP_ConnectionState.LoggedIn;
                OnLogin(Settings.UserID);
            }
        }
        public void Close()
        {
            Dispose();
        }
        /// <summary>
        /// 로그인 동작 수행
        /// </summary>
        /// <param name="strUserID"></param>
        /// <param name="strPasswd"></param>
        public virtual void Login(string strUserID, string strPasswd)
        {
            throw new NotSupportedException();
        }
        protected virtual TCP_NetStream CreateNetStream(Socket socket)
        {
            return new TCP_NetStream(socket, Settings, true);
        }
        #endregion

        #region Trace & Exception

        protected void Trace(string format, params object[] args)
        {
            // Tracing happens under a debugger, in an interactive session, or when
            // IsTraceNetworkData is enabled in configuration.
            if (Debugger.IsAttached || Environment.UserInteractive || AppConfig.GetValue<bool>("IsTraceNetworkData", false))
            {
                AppConfig.Trace(format.vFormat(args));
            }
        }
        /// <summary>
        /// 예외 처리의 메인 비지니스 로직 처리
        /// 로그 표시
        /// </summary>
        /// <param name="ex">예외객체</param>
        /// <returns>Throw 할 예외객체</returns>
        public virtual Exception HandleException(Exception ex)
        {
            // Returns the same exception for the caller to throw; an override may return a
            // different one.
            HadExceptions = true;
            LastException = ex;
            return ex;
        }

        #endregion
    }
}
