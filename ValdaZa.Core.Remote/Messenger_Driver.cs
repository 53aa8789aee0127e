/*
 * Owns one TCP stream for a Messenger_Client. Received bytes accumulate in a pooled read buffer
 * that grows when full and shrinks once empty. Outgoing packets wait in a queue and are copied
 * into pooled send buffers written one batch at a time. Two Interlocked flags allow at most one
 * read and one write in flight: a Begin call finding its flag set returns null, and the matching
 * End call clears it, so every completion must call EndReceive or EndSend.
 */
using ValdaZa.Core.Framework;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ValdaZa.Core.Remote
{
    public class Messenger_Driver : TCP_Driver
    {
        public const int MIN_READ_BUFFER = 4096;
        /// <summary>
        /// A full read buffer at this capacity makes BeginReceive throw instead of growing.
        /// </summary>
        public const int MAX_READ_BUFFER = 1048576;
        public const int MAX_SEND_BUFFER = 8192;

        /// <summary>
        /// The packet being copied out survives across batches, with Offset marking progress. If
        /// each buffer offers 8192 writable bytes, a 20000-byte packet goes out as 8192, 8192 and
        /// 3616 bytes.
        /// </summary>
        private TCP_NetPacket _packetPosted;
        protected SafeBuffer _readBuffer;
        protected SafeBuffer _sendBuffer;
        protected int _isRecvProcessing;
        protected int _isSendProcessing;
        private ConcurrentQueue<TCP_NetPacket> _oSendQueue;
        public SafeBuffer ReadBuffer
        {
            get
            {
                return _readBuffer;
            }
        }
        public Messenger_Driver(TCP_ConnectionSetting settings)
            : base(settings)
        {
            Encoding = Encoding.UTF8;
            _oSendQueue = new ConcurrentQueue<TCP_NetPacket>();
            _packetPosted = null;
            _isRecvProcessing = 0;
            _isSendProcessing = 0;
        }

        public virtual void ReadTo(Stream targetStream, long count, bool withDecompress)
        {
            if (withDecompress == true)
            {
                ReadDecompressTo(targetStream, count);
                return;
            }
            ReadTo(targetStream, count);
        }

        /// <summary>
        /// Reads straight from NetStream, so bytes already in _readBuffer are skipped; ReadToStream
        /// covers that case.
        /// </summary>
        public virtual void ReadTo(Stream targetStream, long count)
        {
            try
            {
                NetStream.vWriteTo(targetStream, count, false);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public virtual void ReadDecompressTo(Stream targetStream, long count)
        {
            try
            {
                using (PartialStream pStream = new PartialStream(NetStream, count))
                {
                    pStream.vDecompress(targetStream);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Position counts the buffered bytes, which are written first; only the shortfall comes
        /// from the network. With count 10000 and 3000 buffered, 3000 come from the buffer and 7000
        /// from NetStream.
        /// </summary>
        public void ReadToStream(Stream stream, int count)
        {
            int buffered = Math.Min(count, _readBuffer.Position);
            if (buffered > 0)
            {
                _readBuffer.WriteTo(stream, buffered, true);
            }

            if (buffered < count)
            {
                NetStream.vWriteTo(stream, count - buffered, false);
            }
        }

        protected override TCP_NetStream CreateNetStream(Socket socket)
        {
            return new TCP_NetStream(socket, Settings);
        }

        public IAsyncResult BeginReceive(AsyncCallback callback, object state)
        {
            if (NetStream == null || Interlocked.Exchange(ref _isRecvProcessing, 1) == 1)
            {
                return null;
            }
            try
            {
                // A missing buffer, or an empty one grown past MIN_READ_BUFFER, is swapped for a
                // 4096-byte pooled one, so a burst does not keep a large buffer.
                if (_readBuffer == null || (_readBuffer.Position <= 0 && _readBuffer.Capacity > MIN_READ_BUFFER))
                {
                    ByteBufferPool.Exchange(ref _readBuffer, MIN_READ_BUFFER);
                }
                else if (_readBuffer.WriteAvailable <= 0)
                {
                    if (_readBuffer.Capacity >= MAX_READ_BUFFER)
                    {
                        if (AppConfig.GetValue<bool>("IsTraceNetworkError", false))
                        {
                            AppConfig.Trace("[{0}]: {1}".FormatString(EndPoint.Host, _readBuffer));
                        }
                        throw new Exception("Unable to read data from network because the maximum size of read buffer has been reached.");
                    }
                    else
                    {
                        ByteBufferPool.Extend(ref _readBuffer, -1);
                    }
                }
                // The read fills only the free space after the bytes already buffered.
                return NetStream.BeginRead(_readBuffer.Value, _readBuffer.Position, _readBuffer.WriteAvailable, callback, state);
            }
            catch (Exception ex)
            {
                // Cleared before rethrowing so a later BeginReceive is not blocked.
                Interlocked.Exchange(ref _isRecvProcessing, 0);
                throw ex;
            }
        }

        public int EndReceive(IAsyncResult asyncResult)
        {
            int received = 0;
            try
            {
                if (NetStream != null)
                {
                    received = NetStream.EndRead(asyncResult);
                    if (received > 0)
                    {
                        _readBuffer.Position += received;
                    }
                }
            }
            finally
            {
                // Cleared even when EndRead throws.
                Interlocked.Exchange(ref _isRecvProcessing, 0);
            }
            return received;
        }

        public IAsyncResult BeginSend(TCP_NetPacket packet, Action<Messenger_Client, TCP_NetPacket> sendCallback, AsyncCallback callback, Messenger_Client state)
        {
            if (packet != null)
            {
                // Queued before the busy check, so a packet arriving during a write is sent when
                // that write's completion calls BeginSend again.
                _oSendQueue.Enqueue(packet);
            }

            if (NetStream == null || Interlocked.Exchange(ref _isSendProcessing, 1) == 1)
            {
                return null;
            }

            try
            {
                if (_packetPosted == null && !_oSendQueue.TryDequeue(out _packetPosted))
                {
                    Interlocked.Exchange(ref _isSendProcessing, 0);
                    return null;
                }

                // 전송 완료 또는 핸들러에 의해 전송을 취소
                if (_packetPosted.Size == -1)
                {
                    // The flag is cleared first; a resume packet then restarts receiving, while
                    // any other shuts the socket down and disposes the client.
                    bool bToResume = _packetPosted is TCP_ResumePacket;
                    Interlocked.Exchange(ref _isSendProcessing, 0);
                    _packetPosted.SafeDispose();
                    _packetPosted = null;

                    if (bToResume)
                    {
                        state.StartReceive();
                    }
                    else
                    {
                        try { _socket.Shutdown(SocketShutdown.Both); } catch { }
                        state.SafeDispose();
                    }

                    return null;
                }

                _sendBuffer = ByteBufferPool.Take(MAX_SEND_BUFFER);
                // Stops when the batch is full or at a Size -1 packet, which stays posted for the
                // next BeginSend.
                while (_packetPosted != null && _packetPosted.Size != -1)
                {
                    int size = Math.Min(_packetPosted.Size - _packetPosted.Offset, _sendBuffer.WriteAvailable);

                    if (size > 0)
                    {
                        _packetPosted.WriteTo(_sendBuffer, size);
                        _packetPosted.Offset += size;
                    }

                    if (_packetPosted.Offset < _packetPosted.Size)
                    {
                        break;
                    }
                    sendCallback(state, _packetPosted);

                    _packetPosted.SafeDispose();
                    _packetPosted = null;
                    // Another packet is taken only while the batch has room.
                    if (_sendBuffer.WriteAvailable > 0)
                    {
                        _oSendQueue.TryDequeue(out _packetPosted);
                    }
                }

                return NetStream.BeginWrite(_sendBuffer.Value, 0, _sendBuffer.Position, callback, state);
            }
            catch (Exception ex)
            {
                // The batch buffer returns to the pool and the flag clears before the client sees
                // the exception.
                ByteBufferPool.Release(ref _sendBuffer);
                Interlocked.Exchange(ref _isSendProcessing, 0);
                throw ex;
            }
        }

        public void EndSend(IAsyncResult asyncResult)
        {
            try
            {
                if (NetStream != null)
                {
                    NetStream.EndWrite(asyncResult);
                }
            }
            finally
            {
                // Done even when EndWrite throws, so the client's following Send(null) can start
                // the next batch.
                ByteBufferPool.Release(ref _sendBuffer);
                Interlocked.Exchange(ref _isSendProcessing, 0);
            }
        }
    }
}
