using System;
using System.Security.Authentication;

namespace ValdaZa.Core.Framework
{
    /// <summary>
    /// Log levels in rising order. File is the level of error reports written to file loggers; it
    /// lies between Error and Fatal so a logger limited to ERROR..FATAL takes it.
    /// </summary>
    public enum LogType
    {
        Trace,
        Debug,
        Information,
        Warning,
        Error,
        File,
        Fatal
    }

    public enum ENUM_NETPACKET_TYPE
    {
        RAW,
        TEXT,
        FRAME,
        RESUME
    }

    public enum NET_PROCESS_RESULT
    {
        OK,
        QUEUED,
        INVALID,
        UNKNOWN,
        ERROR,
        DRIVER_RELEASE,
        CONNECTION_CLOSED,
        UNEXPECTED_PACKET,
        EXCEPTION
    }

    public enum NET_EVENT_REASON
    {
        CONNECT,
        ECONNECT,
        CONNECT_FAIL,
        CLOSE,
        /// <summary>The same event as CLOSE.</summary>
        CLOSED = CLOSE,
        CLOSED_BY_REMOTE,
        SEND,
        SENT,
        RECV,
        RECEIVED,
        EIO,
        EXCEPTION
    }

    public enum TCP_SslMode
    {
        None,
        Preferred,
        Required,
        VerifyCA
    }

    public enum TCP_SslProtocol
    {
        None = SslProtocols.None,
        Ssl2 = SslProtocols.Ssl2,
        Ssl3 = SslProtocols.Ssl3,
        Tls = SslProtocols.Tls,
        Tls11 = SslProtocols.Tls11,
        Tls12 = SslProtocols.Tls12
    }

    public enum TCP_CertificateStoreLocation
    {
        None,
        CurrentUser,
        LocalMachine
    }

    [Flags]
    public enum TCP_ConnectionState
    {
        Closed = 0,
        Connected = 1,
        LoggedIn = 2
    }

    public enum AccessMode
    {
        Max
    }

    /// <summary>
    /// RFC 6455 frame opcodes.
    /// </summary>
    public enum ENUM_WEBSOCKET_OPCODES
    {
        Continuation = 0x0,
        Text = 0x1,
        Binary = 0x2,
        Close = 0x8,
        Ping = 0x9,
        Pong = 0xA
    }

    public enum ENUM_WEBSOCKET_PROTOCOL
    {
        Unknown,
        TcpNet,
        Hybi00,
        Hybi10,
        RFC6455
    }

    [Flags]
    public enum SplitOptions
    {
        None = 0,
        SplitWithTrimming = 1,
        RemoveEmptyEntries = 2
    }

    public enum CompressionType
    {
        None,
        GZip
    }

    public enum ErrDisplayType
    {
        NONE
    }

    /// <summary>
    /// Marks the end of a packet built with operator &lt;: it writes the line break.
    /// </summary>
    public struct EndOfPacket
    {
        public EndOfPacket(Action eop)
        {
        }
    }
}
