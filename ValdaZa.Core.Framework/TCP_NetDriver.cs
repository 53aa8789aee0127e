/*
 * Wraps one connected socket and its TCP_NetStream, sending queued packets and receiving into
 * pooled buffers through Begin/End pairs. BeginSend packs as many queued packets as fit into one
 * pooled send buffer and keeps a partly sent packet for the next call, and EndSend returns that
 * buffer. BeginReceive reads into the free tail of the read buffer, which shrinks back to
 * MIN_READ_BUFFER when empty and grows up to MAX_READ_BUFFER; EndReceive advances its Position.
 * Interlocked flags allow one send and one receive in flight, and each End call clears its flag.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ValdaZa.Core.Framework
{
    public class TCP_NetDriver : Disposable
    {
        public const int MIN_READ_BUFFER = 4096;    //1024 * 4              // Minimal size of read buffer
        /// <summary>
        /// BeginReceive refuses to grow the read buffer once its capacity has reached this value
        /// and throws instead.
        /// </summary>
        public const int MAX_READ_BUFFER = 1048576; //1024 * 1024           // Maximal size of read buffer.
        public const int MAX_SEND_BUFFER = 8192;    //1024 * 8              // The size of send buffer.

        protected Socket _socket;
        protected TCP_NetStream _netStream;

        /// <summary>
        /// Holds received bytes not yet consumed; Position counts those bytes and the next read
        /// lands after them.
        /// </summary>
        protected SafeBuffer _readBuffer;

        protected SafeBuffer _sendBuffer;
        /// <summary>
        /// The packet being sent; it stays here between BeginSend calls when only part of it fit in
        /// the send buffer, with its Offset marking how far it got.
        /// </summary>
        private TCP_NetPacket _packetPosted;
        private ConcurrentQueue<TCP_NetPacket> _oSendQueue;

        /// <summary>
        /// True only when the caller supplied the send queue, in which case that queue object is
        /// used instead of a new one.
        /// </summary>
        protected bool _isConnectedMode;

        /// <summary>
        /// Each flag is 0 or 1 and is set with Interlocked.Exchange, so a second Begin call while
        /// one is pending returns null instead of starting another operation.
        /// </summary>
        protected int _isRecvProcessing;
        protected int _isSendProcessing;

        private TCP_EndPoint _endPoint;


        public Socket Socket { get { return _socket; } }
        public TCP_NetStream Stream { get { return _netStream; } set { _netStream = value; } }

        public SafeBuffer ReadBuffer { get { return _readBuffer; } }

        public ConcurrentQueue<TCP_NetPacket> SendQueue { get { return _oSendQueue; } }

        public bool IsAvailable { get { return _socket != null && _netStream != null; } }

        public bool IsSecured { get { return _netStream != null && _netStream.IsSecured; } }

        public bool IsRecvProcessing { get { return _isRecvProcessing == 1; } }
        public bool IsSendProcessing { get { return _isSendProcessing == 1; } }

        public TCP_EndPoint EndPoint { get { return _endPoint; } }

        public TCP_NetDriver(Socket socket, TCP_EndPoint endPoint, ConcurrentQueue<TCP_NetPacket> sendQueue = null)
        {
            SetSocketHandle(socket);
            _endPoint = endPoint;

            if (sendQueue != null)
            {
                _isConnectedMode = true;
            }

            _oSendQueue = sendQueue ?? new ConcurrentQueue<TCP_NetPacket>();
            _packetPosted = null;

            _isRecvProcessing = 0;
            _isSendProcessing = 0;
        }

        protected override void Dispose(bool bManaged)
        {
            if (bManaged)
            {
                if (_netStream != null) // Added 2017.11.20
                {
                    _netStream.SafeDispose();
                    _netStream = null;
                }

                if (_socket != null)
                {
                    _socket.SafeDispose();
                    _socket = null;
                }

                if (_readBuffer != null)
                {
                    ByteBufferPool.Release(ref _readBuffer);
                }

                if (_packetPosted != null)
                {
                    _packetPosted.SafeDispose();
                    _packetPosted = null;
                }

                // Disposes every packet still waiting, including those in a queue given to the
                // constructor; the loop leaves _packetPosted null once the queue is empty.
                while (_oSendQueue.TryDequeue(out _packetPosted))
                {
                    _packetPosted.SafeDispose();
                }
            }

            base.Dispose(bManaged);
        }

        public IAsyncResult BeginConnect(AsyncCallback callback, object state)
        {
            if (_socket == null) return null;
            return _socket.BeginConnect(_endPoint, callback, state);
        }

        public bool EndConnect(IAsyncResult asyncResult)
        {
            if (_socket == null) return false;
            _socket.EndConnect(asyncResult);
            return true;
        }

        /// <summary>
        /// Every packet passes through here before it is queued; an override may return a different
        /// packet to queue in its place.
        /// </summary>
        protected virtual TCP_NetPacket SendQueueFilter(TCP_NetPacket packet)
        {
            return packet;
        }

        public IAsyncResult BeginSend(TCP_NetPacket packet, Action<TCP_NetClient, TCP_NetPacket> sendCallback, AsyncCallback callback, TCP_NetClient state)
        {
            if (packet != null)
            {
                // Queued before the busy check, so a packet offered while a write is pending is
                // not lost but goes out on a later BeginSend call.
                _oSendQueue.Enqueue(SendQueueFilter(packet));
            }

            // Exchange returns the old flag value: 1 means another write is pending, so this call
            // returns null and leaves the flag set.
            if (_netStream == null || Interlocked.Exchange(ref _isSendProcessing, 1) == 1) return null;

            try
            {
                if (_packetPosted == null)
                {
                    if (!_oSendQueue.TryDequeue(out _packetPosted))
                    {
                        Interlocked.Exchange(ref _isSendProcessing, 0);
                        return null;
                    }
                }

                // A Size of -1 marks a control packet with no bytes: a TCP_ResumePacket restarts
                // receiving on the client, any other one shuts the socket down and disposes the
                // client. The flag is cleared before either action.
                if (_packetPosted.Size == -1)
                {
                    bool blnResumePacket = _packetPosted is TCP_ResumePacket;
                    Interlocked.Exchange(ref _isSendProcessing, 0);

                    _packetPosted.SafeDispose();
                    _packetPosted = null;
                    if (blnResumePacket)
                    {
                        state.StartReceive();
                    }
                    else
                    {
                        try
                        {
                            _socket.Shutdown(SocketShutdown.Both);
                        }
                        catch { }
                        state.SafeDispose();
                    }

                    return null;
                }

                // Packs packets until the buffer is full. If it offers 8192 bytes and the queue
                // holds packets of 5000 and 6000 bytes, the first is written whole and completed,
                // then 3192 bytes of the second are written and the loop breaks with its Offset at
                // 3192, so the next call sends the remaining 2808.
                _sendBuffer = ByteBufferPool.Take(MAX_SEND_BUFFER);
                // A control packet met here stops the batch and stays posted, to be handled at the
                // start of the next call.
                while (_packetPosted != null && _packetPosted.Size != -1)
                {
                    int packetSize = Math.Min(_packetPosted.Size - _packetPosted.Offset, _sendBuffer.WriteAvailable);
                    if (packetSize > 0)
                    {
                        _packetPosted.WriteTo(_sendBuffer, packetSize);
                        _packetPosted.Offset += packetSize;
                    }

                    // Partly written: it stays posted and gets no callback until its last byte is
                    // in a buffer.
                    if (_packetPosted.Offset < _packetPosted.Size) break;

                    // Fires when a packet's last bytes are packed into the buffer, before the
                    // network write itself has finished.
                    sendCallback.Invoke(state, _packetPosted);
                    _packetPosted.SafeDispose();
                    _packetPosted = null;

                    if (_sendBuffer.WriteAvailable <= 0) break;

                    _oSendQueue.TryDequeue(out _packetPosted);
                }
                // Writes only the filled part of the buffer; EndSend must follow to release the
                // buffer and clear the flag.
                return _netStream.BeginWrite(_sendBuffer.Value, 0, _sendBuffer.Position, callback, state);
            }
            catch (Exception ex)
            {
                ByteBufferPool.Release(ref _sendBuffer);
                Interlocked.Exchange(ref _isSendProcessing, 0);
                throw ex;
            }
        }

        public void EndSend(IAsyncResult asyncResult)
        {
            try
            {
                if (_netStream != null)
                {
                    _netStream.EndWrite(asyncResult);
                }
            }
            finally
            {
                // Runs even when EndWrite throws, so the buffer goes back to the pool and the flag
                // is cleared either way.
                ByteBufferPool.Release(ref _sendBuffer);
                Interlocked.Exchange(ref _isSendProcessing, 0);
            }
        }

        public IAsyncResult BeginReceive(AsyncCallback callback, object state)
        {
            if (_netStream == null || Interlocked.Exchange(ref _isRecvProcessing, 1) == 1) return null;
            try
            {
                // A missing buffer, or an empty one larger than the minimum, is exchanged for a
                // MIN_READ_BUFFER one, so a buffer grown for a large message shrinks back once it
                // is consumed.
                if (_readBuffer == null || (_readBuffer.Position <= 0 && _readBuffer.Capacity > MIN_READ_BUFFER))
                {
                    ByteBufferPool.Exchange(ref _readBuffer, MIN_READ_BUFFER);
                }
                else if (_readBuffer.WriteAvailable <= 0)
                {
                    if (_readBuffer.Capacity >= MAX_READ_BUFFER)
                    {
                        if (AppConfig.GetValue<bool>("IsTraceNetworkError"))
                            AppConfig.Trace(ECUtil.FormatString("[{0}]: {1}", EndPoint.Host, _readBuffer));

                        throw new Exception("Unable to read data from network because the maximum size of read buffer has been reached.");
                    }
                    ByteBufferPool.Extend(ref _readBuffer, -1);
                }
                return _netStream.BeginRead(_readBuffer.Value, _readBuffer.Position, _readBuffer.WriteAvailable, callback, state);
            }
            catch (Exception ex)
            {
                Interlocked.Exchange(ref _isRecvProcessing, 0);
                throw ex;
            }
        }

        public int EndReceive(IAsyncResult asyncResult)
        {
            int count = 0;
            try
            {
                if (_netStream != null)
                {
                    // EndRead returns 0 when the remote side has closed, so a result of 0 means
                    // end of stream or a stream already gone.
                    count = _netStream.EndRead(asyncResult);
                    if (count > 0)
                    {
                        _readBuffer.Position += count;
                    }
                }
            }
            finally
            {
                // Cleared even if EndRead throws, so BeginReceive can be called again.
                Interlocked.Exchange(ref _isRecvProcessing, 0);
            }
            return count;
        }

        /// <summary>
        /// Takes count bytes, buffered ones first and the rest straight from the network stream;
        /// with count 10000 and 3000 bytes buffered, 3000 come from the read buffer and 7000 from
        /// the stream.
        /// </summary>
        public void ReadToStream(Stream stream, int count)
        {
            int readBufferSize = Math.Min(count, _readBuffer.Position);
            if (readBufferSize > 0)
            {
                _readBuffer.WriteTo(stream, readBufferSize, true);
            }

            if (readBufferSize < count)
            {
                _netStream.vWriteTo(stream, count - readBufferSize, false);
            }
        }

        /// <summary>
        /// Fills the array the same way, looping on Read until count bytes arrive or the stream
        /// returns 0, so the result can be less than count at end of stream.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            int readBufferSize = Math.Min(count, _readBuffer.Position);
            int bytesRead = 0;

            if (readBufferSize > 0)
            {
                _readBuffer.WriteTo(buffer, offset, readBufferSize, true);
            }

            while (readBufferSize < count)
            {
                bytesRead = _netStream.Read(buffer, offset + readBufferSize, count - readBufferSize);
                if (bytesRead <= 0) break;
                readBufferSize += bytesRead;
            }

            return readBufferSize;
        }

        // ! Http 포워딩 요청 처리를 위해 추가된 코드 //
        public string GetLocalEndpoint(params int[] defaultPorts)
        {
            // Gives the bare local address when the local port is one of defaultPorts, otherwise
            // address and port joined by ':'; with defaultPorts 80 and 443, a socket on port 8080
            // gives the address followed by ':8080'.
            IPEndPoint ipEndPoint = _socket.LocalEndPoint as IPEndPoint;
            if (defaultPorts.Contains(ipEndPoint.Port))
            {
                return ipEndPoint.Address.ToString();
            }
            return ECUtil.JoinString(":", ipEndPoint.Address.ToString(), ipEndPoint.Port);
        }

        /// <summary>
        /// TCPListener.AcceptAsync()에서 소켓이 생성된 경우 다시 세팅할 때 사용.
        /// 클라이언트 소켓의 경우 TCP_NetClient.EndConnect()에서 사용.
        /// </summary>
        public void SetSocketHandle(Socket socket)
        {
            //Set Keep-Alive.
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, false);
            // Keep-alive stays off here and can be turned on later through SetKeepAliveDetails.
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
            // Lingering with a zero timeout makes closing the socket reset the connection and drop
            // unsent data rather than close gracefully.
            socket.LingerState = new LingerOption(true, 0);
            // Disables the Nagle algorithm so small packets go out at once rather than being held
            // to be coalesced.
            socket.NoDelay = true;
            _socket = socket;
        }

        //! Keep-Alive 사용을 위해 개발된 코드 //
        public void SetKeepAliveDetails(bool onOff, int KeepAliveTime, int KeepAliveInterval = 1000)
        {
            // Does nothing once the socket or stream is gone. SetKeepAliveDetails(true, 30000)
            // starts probing after 30 seconds idle and repeats every 1000 ms by default.
            if (IsAvailable)
            {
                // * tcp_keepalive 구조.
                // Three 4-byte unsigned fields in tcp_keepalive order (on/off, idle time,
                // interval), 12 bytes in all.
                byte[] inoptValues = new byte[sizeof(uint) * 3];
                BitConverter.GetBytes((uint)(onOff ? 1 : 0)).CopyTo(inoptValues, 0);

                // * millisecond(1000 = 1 second).
                BitConverter.GetBytes((uint)KeepAliveTime).CopyTo(inoptValues, sizeof(uint));
                BitConverter.GetBytes((uint)KeepAliveInterval).CopyTo(inoptValues, sizeof(uint) * 2);

                _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, onOff);
                _socket.IOControl(IOControlCode.KeepAliveValues, inoptValues, null);
            }
        }
    }
}
