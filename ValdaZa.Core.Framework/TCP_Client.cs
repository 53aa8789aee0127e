using System;
using System.Net.Sockets;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;

namespace ValdaZa.Core.Framework
{
    /// <summary>
    /// Provides base functionality for TCP/IP clients. This is abstract class.
    /// </summary>
    public abstract class TCP_Client : Disposable
    {
        #region Static

        static TCP_Client() { if (Socket.OSSupportsIPv6) { } }

        /// <summary>
        /// Default port for SSL/TLS HTTP server.
        /// </summary>
        public const int SSL_HTTP_PORT = 443;

        /// <summary>
        /// Default port for SSL/TLS SMTP server.
        /// </summary>
        public const int SSL_SMTP_PORT = 465;

        /// <summary>
        /// Default port for SSL/TLS POP3 server.
        /// </summary>
        public const int SSL_POP3_PORT = 995;

        /// <summary>
        /// Default port for SSL/TLS IMAP4 server.
        /// </summary>
        public const int SSL_IMAP4_PORT = 993;

        /// <summary>
        /// Default port for TLS/SSL SMTP server.
        /// </summary>
        public const int TLS_SMTP_PORT = 25;

        /// <summary>
        /// Default port for IETF submission server (RFC 2476 ).
        /// </summary>
        public const int TLS_SUBM_PORT = 587;

        /// <summary>
        /// Default port for TLS POP3 server.
        /// </summary>
        public const int TLS_POP3_PORT = 110;

        /// <summary>
        /// Default port for TLS IMAP4 server.
        /// </summary>
        public const int TLS_IMAP4_PORT = 143;

        /// <summary>
        /// Default port for internal IMAP4 server.
        /// </summary>
        public const int INT_IMAP4_PORT = 1443;

        /// <summary>
        /// Specifies line terminator. RFC 2821.
        /// </summary>
        public static readonly byte[] CRLF = new byte[] { (byte)'\r', (byte)'\n' };

        #endregion

        /// <summary>
        /// Creates TCP_Driver.
        /// </summary>
        /// <returns>Returns new TCP driver.</returns>
        public abstract TCP_Driver CreateDriver(TCP_ConnectionSetting settings);

        /// <summary>
        /// Connects client to specified host.
        /// </summary>
        /// <param name="settings">Host settings which holds information where to connect and how.</param>
        /// <exception cref="ArgumentNullException">Is raised when <b>host</b> is null reference.</exception>
        /// <exception cref="ArgumentException">Is raised when any of the arguments has invalid value.</exception>
        /// <exception cref="ObjectDisposedException">Is raised when this object is disposed and this method is accessed.</exception>
        public abstract void Connect(TCP_ConnectionSetting settings);

        public void Connect(string host, int port, string userid, string passwd, int timeout = 10, TCP_SslProtocol sslProtocol = TCP_SslProtocol.None)
        {
            var settings = new TCP_ConnectionSetting { Host = host, Port = port, UserID = userid, Password = passwd, ConnectionTimeout = timeout, EnabledSslProtocols = (SslProtocols)sslProtocol, Pooling = false };
            this.Connect(settings);
        }
        public void Connect(string host, int port, int timeout = 10, TCP_SslProtocol sslProtocol = TCP_SslProtocol.None)
        {
            this.Connect(host, port, null, null, timeout, sslProtocol);
        }
        public void Disconnect()
        {
            Dispose();
        }

        public abstract string GetName();
    }

    public abstract class TCP_Client<TDriver> : TCP_Client
        where TDriver : TCP_Driver
    {
        #region members

        /// <summary>
        /// Gets underlying driver.
        /// </summary>
        /// <exception cref="ObjectDisposedException">Is raised when this object is disposed and this property is accessed.</exception>
        public TDriver Driver;

        #endregion

        #region Properties

        /// <summary>
        /// Gets if client is connected to server.
        /// </summary>
        /// <exception cref="ObjectDisposedException">Is raised when this object is disposed and this method is accessed.</exception>
        public bool IsConnected { get { return this.Driver != null && this.Driver.IsConnected; } }

        #endregion

        #region Constructor

        /// <summary>
        /// Default constructor.
        /// </summary>
        public TCP_Client() { }

        /// <summary>
        /// Connects to the specified host.
        /// </summary>
        /// <param name="host">Remote host name or IP address.</param>
        /// <param name="port">Remote host port.</param>
        /// <param name="timeout">Connect timeout in seconds.</param>
        /// <exception cref="ArgumentNullException">Is raised when <b>host</b> is null reference.</exception>
        /// <exception cref="ArgumentException">Is raised when any of the arguments has invalid value.</exception>
        /// <exception cref="ObjectDisposedException">Is raised when this object is disposed and this method is accessed.</exception>
        public TCP_Client(string host, int port, int timeout = 10)
        {
            this.Connect(host, port, timeout, TCP_SslProtocol.None);
        }

        public TCP_Client(string settings) : this(TCP_ConnectionSetting.Create(settings)) { }
        public TCP_Client(TCP_ConnectionSetting settings)
        {
            this.Connect(settings);
        }

        #endregion

        #region Overrides

        protected override void Dispose(bool bManaged)
        {
            if (this.Driver != null)
            {
                // Close TCP driver.
                this.Driver.Close();
                this.Driver = null;
            }

            base.Dispose(bManaged);
        }

        #endregion

        protected virtual TCP_Driver GetPooledDriver(TCP_ConnectionSetting settings)
        {
            return settings.GetPoolManager(this,
              (cs, state) => new TCP_DriverPool((state as TCP_Client).GetName(), cs, null))
              .GetPooledEntry(this, AccessMode.Max);
        }

        /// <summary>
        /// Connects client to specified host.
        /// </summary>
        /// <param name="settings">Host settings which holds information where to connect and how.</param>
        /// <exception cref="ArgumentNullException">Is raised when <b>host</b> is null reference.</exception>
        /// <exception cref="ArgumentException">Is raised when any of the arguments has invalid value.</exception>
        /// <exception cref="ObjectDisposedException">Is raised when this object is disposed and this method is accessed.</exception>
        public override void Connect(TCP_ConnectionSetting settings)
        {
            if (settings.Pooling)
            {
                this.Driver = this.GetPooledDriver(settings) as TDriver;
            }
            else
            {
                // Create driver
                this.Driver = this.CreateDriver(settings) as TDriver;

                // Open driver
                this.Driver.Open();
            }
        }
        public void Connect(TCP_ConnectionSetting settings, TCP_EndPoint hostEndPoint)
        {
            this.Driver = this.CreateDriver(settings) as TDriver;
            this.Driver.Open(hostEndPoint);
        }

        #region Login

        /// <summary>
        /// Logins specified user.
        /// </summary>
        /// <param name="strUserID">User name.</param>
        /// <param name="strPasswd">User password.</param>
        /// <exception cref="ObjectDisposedException">Is raised when this object is disposed and this method is accessed.</exception>
        /// <exception cref="ArgumentException">Is raised when any of the arguments has invalid value.</exception>
        /// <exception cref="ArgumentNullException">Is raised when <b>serverName</b>, <b>userName</b> or <b>passwd</b> is null reference.</exception>
        /// <exception cref="System.Net.Security.AuthenticationException">Is raised when client authentication failed.</exception>
        public void Login(string strUserID, string strPasswd)
        {
            if (this.Driver == null)
                throw new SocketException((int)SocketError.NotConnected);

            if (!this.Driver.IsLoggedIn)
                this.Driver.Login(strUserID, strPasswd);
        }

        #endregion

        public Exception HandleException(Exception ex)
        {
            if (this.Driver != null)
                return this.Driver.HandleException(ex);

            return ex;
        }
    }
}
