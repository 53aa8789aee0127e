/*
 * Turns "name=value;" connection strings into typed TCP connection options. A static table of
 * defaults is built from each public field's DefaultValue attribute, overridden by a non-empty
 * "net.<FieldName>" application setting, and stored under the field name and every alias. Each
 * instance applies those defaults through SetValue and then its own pairs, so defaults and user
 * keys go through the same name switch, and unknown names land in ExtraProperties. Create hands
 * out one shared instance per distinct string. Host lists, resolved endpoints, certificates, the
 * validation callback and the pool manager are built once, on first read under a lock, and then
 * kept.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace ValdaZa.Core.Framework
{
    public class TCP_ConnectionSetting
    {
        /// <summary>
        /// Keys are compared as exact strings, so "Host=a" and "host=a" yield two separate
        /// instances, each with its own caches and pool.
        /// </summary>
        static ConcurrentDictionary<string, TCP_ConnectionSetting> _settingMap = new ConcurrentDictionary<string, TCP_ConnectionSetting>();
        /// <summary>
        /// Lookups here ignore case; the table is filled once and only read afterwards.
        /// </summary>
        static HashDictionary<object> _defaultKeywords = new HashDictionary<object>(StringComparer.OrdinalIgnoreCase);
        static TCP_ConnectionSetting()
        {
            var settings = AppConfig.Settings;

            // GetFields returns public fields only, so the private static members of this class
            // never enter the table.
            foreach (var f in typeof(TCP_ConnectionSetting).GetFields())
            {
                var name = f.Name;
                string keywords = null;
                object defaultVal = null;
                foreach (Attribute attr in f.GetCustomAttributes(false))
                    if (attr is DisplayNameAttribute)
                        name = (attr as DisplayNameAttribute).DisplayName;
                    else if (attr is DefaultValueAttribute)
                        defaultVal = (attr as DefaultValueAttribute).Value;
                    else if (attr is AmbientValueAttribute)
                        keywords = (attr as AmbientValueAttribute).Value.ToString();

                // Only the field name is looked up, never an alias. A config value stays a string
                // until SetValue converts it: "net.Port"="8080" becomes 8080 through
                // Convert.ToInt32.
                var sValue = settings["net." + f.Name];
                if (!string.IsNullOrEmpty(sValue))
                    defaultVal = sValue;

                // Example: Password carries the aliases "Passwd,Pwd", so "Password", "Passwd" and
                // "Pwd" all hold its default. A display name is added only for fields without
                // aliases.
                _defaultKeywords[f.Name] = defaultVal;
                if (!string.IsNullOrEmpty(keywords))
                    keywords.Split(',').vForEach(s => _defaultKeywords[s.vTrim()] = defaultVal);
                else if (!f.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    _defaultKeywords[name] = defaultVal;
            }
        }
        public static TCP_ConnectionSetting Create(string settings)
        {
            settings.ThrowIfEmpty("settings");

            // Under contention the factory may run more than once, but only one instance is stored
            // and returned to every caller.
            return _settingMap.GetOrAdd(settings, key =>
            {
                return new TCP_ConnectionSetting(key);
            });
        }

        #region Fields
        /// <summary>
        /// Host name or IP address of the server to which to connect.
        /// If multiple hosts specified, connector connects first accessable host.
        /// </summary>
        [DefaultValue("")]
        [AmbientValue("Server"), Description("Server to connect to"), RefreshProperties(RefreshProperties.All)]
        [Category("Connection")]
        public string Host;
        [DefaultValue("")]
        [AmbientValue("PublicServer"), Description("Server to connect to"), RefreshProperties(RefreshProperties.All)]
        [Category("Connection")]
        public string PublicHost;

        /// <summary>
        /// Port number. Can be any number between 0 and 65535.
        /// </summary>
        [DefaultValue(0)]
        [Description("Port to use for TCP/IP connections"), RefreshProperties(RefreshProperties.All), Category("Connection")]
        public int Port;

        /// <summary>
        /// Database name.
        /// </summary>
        [DefaultValue("")]
        [AmbientValue("Database"), Description("Indicates the name of database to be used when connecting to the data source."), RefreshProperties(RefreshProperties.All), Category("Security")]
        public string DbName;

        /// <summary>
        /// Gets web service user name or name.
        /// </summary>
        [DefaultValue("")]
        [AmbientValue("Uid"), Description("Indicates the user ID to be used when connecting to the data source."), RefreshProperties(RefreshProperties.All), Category("Security")]
        public string UserID;

        /// <summary>
        /// Gets web service password.
        /// </summary>
        [DefaultValue("")]
        [AmbientValue("Passwd,Pwd"), Description("Indicates the password to be used when connecting to the data source."), RefreshProperties(RefreshProperties.All), Category("Security")]
        public string Password;

        /// <summary>
        /// Gets the time to wait while trying to establish a connection before terminating the attempt and generating an error.
        /// </summary>
        [DefaultValue(15)]
        [Description("The length of time (in seconds) to wait for a connection to the server before terminating the attempt and generating an error."), RefreshProperties(RefreshProperties.All), Category("Connection")]
        public int ConnectionTimeout;

        /// <summary>
        /// SetValue also accepts "connectionlifetime" for this value.
        /// </summary>
        [DefaultValue(180)]
        [Description("The length of time (in seconds) for a connection to idle in the pool before being disconnected."), RefreshProperties(RefreshProperties.All), Category("Connection")]
        public int ConnectionIdleTime;

        [DefaultValue(25)]
        [Description("The default timeout that objects will use."), RefreshProperties(RefreshProperties.All), Category("Connection")]
        public int CommandTimeout;

        /// <summary>
        /// Read by TCP_Client.Connect to choose between a pooled driver and a freshly created and
        /// opened one; "hapooling" is an accepted alias.
        /// </summary>
        [DefaultValue(false)]
        [Description("When true, the connection object is drawn from the appropriate pool, or if necessary, is created and added to the appropriate pool."), RefreshProperties(RefreshProperties.All), Category("Pooling")]
        public bool Pooling;

        [DefaultValue(100)]
        [Description("The maximum amount of pool."), RefreshProperties(RefreshProperties.All), Category("Pooling")]
        public int MaxPoolSize;

        [DefaultValue(180)]
        [Description("The minimum amount of time (in seconds) for this pool to idle in the pool-manager before being destroyed."), RefreshProperties(RefreshProperties.All), Category("Pooling")]
        public int PoolIdleTime;

        /// <summary>
        /// Gets or sets SSL properties for connection.
        /// </summary>
        [DefaultValue(TCP_SslMode.None)]
        [AmbientValue("SslMode"), Description("SSL properties for connection"), Category("Security")]
        public TCP_SslMode SslMode;

        /// <summary>
        /// Gets or sets SSL properties for connection.
        /// </summary>
        [DefaultValue(SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12)]
        [AmbientValue("SslProtocol"), Description("SSL properties for connection"), Category("Security")]
        public SslProtocols EnabledSslProtocols;


        /// <summary>
        /// Gets or sets the PKCS#12 format (.pfx) certificate file used in client/server authentication.
        /// </summary>
        [DefaultValue("")]
        [Description("Certificate file in PKCS#12 format (.pfx)")]
        [Category("Authentication")]
        public string CertificateFile;

        /// <summary>
        /// Password for the certificate.
        /// </summary>
        [DefaultValue("")]
        [Description("Password for certificate file")]
        [Category("Authentication")]
        public string CertificatePassword;

        /// <summary>
        /// CertificateStoreLocation for client certificates.
        /// </summary>
        [DefaultValue(TCP_CertificateStoreLocation.None)]
        [Description("Certificate Store Location for client certificates")]
        [Category("Authentication")]
        public TCP_CertificateStoreLocation CertificateStoreLocation;

        #endregion

        /// <summary>
        /// These backing fields stay null until their property is first read. Once built, they do
        /// not follow later changes to the public fields.
        /// </summary>
        string[] _hostArray;
        string[] _publicHostArray;
        HashDictionary _extraProperties;
        TCP_EndPoint _endPoint;
        System.Collections.Generic.List<TCP_EndPoint> _hostEndPoints;
        X509Certificate2 _serverCertificate;
        X509CertificateCollection _certificates;
        RemoteCertificateValidationCallback _certValidationCallback;

        #region Properites Implementation

        /// <summary>
        /// Gets Host as array contains one or multiple hosts.
        /// </summary>
        /// <exception cref="ArgumentNullException">Is riased when <b>Host</b> is null reference..</exception>
        public string[] HostArray
        {
            get
            {
                // The split is on commas with no trimming, so "a, b" gives "a" and " b". A null
                // Host throws here, while the default "" gives one empty entry.
                if (_hostArray == null)
                    lock (this)
                        if (_hostArray == null)
                            _hostArray = this.Host.Split(',');
                return _hostArray;
            }
        }
        public string[] PublicHostArray
        {
            get
            {
                // PublicHost follows the same rules as HostArray.
                if (_publicHostArray == null)
                    lock (this)
                        if (_publicHostArray == null)
                            _publicHostArray = this.PublicHost.Split(',');
                return _publicHostArray;
            }
        }

        /// <summary>
        /// Holds every pair SetValue does not recognise, stored under the name as it was written.
        /// </summary>
        public HashDictionary ExtraProperties
        {
            get
            {
                if (_extraProperties == null)
                    lock (this)
                        if (_extraProperties == null)
                            _extraProperties = new HashDictionary();
                return _extraProperties;
            }
        }

        public TCP_EndPoint EndPoint
        {
            get
            {
                // Only the first host is used; HostEndPoints covers all of them.
                if (_endPoint == null)
                    lock (this)
                        if (_endPoint == null)
                            _endPoint = new TCP_EndPoint(this.HostArray[0], this.Port);
                return _endPoint;
            }
        }
        public System.Collections.Generic.List<TCP_EndPoint> HostEndPoints
        {
            get
            {
                // Every address of every host is resolved. For Host "a,b", where a has two
                // addresses and b has one, the list holds three endpoints in host order. A failed
                // lookup throws before the cache is set, so the next read tries again.
                if (_hostEndPoints == null)
                    lock (this)
                        if (_hostEndPoints == null)
                        {
                            // Filled first and published whole, so no reader sees a part of it.
                            var hostEndPoints = new System.Collections.Generic.List<TCP_EndPoint>();
                            foreach (var host in this.HostArray)
                                foreach (var ip in TCP_Driver.GetIPHostEntry(host).AddressList)
                                    hostEndPoints.Add(new TCP_EndPoint(host, ip, this.Port));
                            _hostEndPoints = hostEndPoints;
                        }

                return _hostEndPoints;
            }
        }

        public System.Security.Cryptography.X509Certificates.X509Certificate2 ServerCertificate
        {
            get
            {
                // Stays null when no certificate file is set. The setter replaces the value
                // without taking the lock.
                if (_serverCertificate == null && !this.CertificateFile.vIsEmpty())
                    lock (this)
                        if (_serverCertificate == null && !this.CertificateFile.vIsEmpty())
                            _serverCertificate = this.GetCertificate();

                return _serverCertificate;
            }

            set
            {
                _serverCertificate = value;
            }
        }

        public X509CertificateCollection ClientCertificates
        {
            get
            {
                // A certificate file wins over the store. If neither is set, the result stays null
                // and every read takes the lock and checks again.
                if (_certificates == null)
                    lock (this)
                        if (_certificates == null)
                        {
                            if (!this.CertificateFile.vIsEmpty())
                            {
                                _certificates = new X509CertificateCollection();
                                _certificates.Add(this.GetCertificate());
                            }
                            else if (this.CertificateStoreLocation != TCP_CertificateStoreLocation.None)
                            {
                                // Any configured location other than CurrentUser uses
                                // LocalMachine. Every certificate in the personal store is copied,
                                // and opening fails if that store does not exist.
                                var storeLocation = (this.CertificateStoreLocation == TCP_CertificateStoreLocation.CurrentUser) ? StoreLocation.CurrentUser : StoreLocation.LocalMachine;
                                var store = new X509Store(StoreName.My, storeLocation);
                                store.Open(OpenFlags.OpenExistingOnly);
                                _certificates = new X509CertificateCollection();
                                _certificates.AddRange(store.Certificates);
                            }
                        }

                return _certificates;
            }

            set
            {
                _certificates = value;
            }
        }

        public RemoteCertificateValidationCallback CertificateValidationCallback
        {
            get
            {
                // SslMode is read each time the callback runs, not when it is created, so a later
                // change to SslMode takes effect. Preferred and Required accept any certificate;
                // VerifyCA also accepts a name mismatch; every other mode needs no policy errors.
                if (_certValidationCallback == null)
                    lock (this)
                        if (_certValidationCallback == null)
                            _certValidationCallback = new RemoteCertificateValidationCallback(
                                (sender, certificate, chain, sslPolicyErrors) =>
                                this.SslMode == TCP_SslMode.Preferred || this.SslMode == TCP_SslMode.Required || (sslPolicyErrors == SslPolicyErrors.None)
                            || (this.SslMode == TCP_SslMode.VerifyCA && sslPolicyErrors == SslPolicyErrors.RemoteCertificateNameMismatch));

                return _certValidationCallback;
            }

            set
            {
                _certValidationCallback = value;
            }
        }

        #endregion

        IServicePool<TCP_Driver> _poolManager;
        /// <summary>
        /// creatorFn runs at most once per instance, and the state is passed through to it. Because
        /// Create shares instances, all clients built from the same string share one pool.
        /// </summary>
        public IServicePool<TCP_Driver> GetPoolManager(object state, Func<TCP_ConnectionSetting, object, IServicePool<TCP_Driver>> creatorFn)
        {
            if (_poolManager == null)
                lock (this)
                    if (_poolManager == null)
                        _poolManager = creatorFn(this, state);

            return _poolManager;
        }
        public void ResetPoolManager()
        {
            // The old manager is dropped without being disposed, and the next GetPoolManager call
            // builds a new one.
            _poolManager = null;
        }
        #region Constructor

        /// <summary>
        /// Produces an instance that holds only the defaults, with no connection string applied.
        /// </summary>
        internal TCP_ConnectionSetting()
        {
            this.SetDefaultValue();
        }
        /// <summary>
        /// Creates settings from a connection string.
        /// </summary>
        public TCP_ConnectionSetting(string settings)
        {
            settings.ThrowIfEmpty("settings");

            this.SetDefaultValue();

            // Pairs are applied after the defaults, and a later pair overrides an earlier one. A
            // pair without '=' is skipped. Only the first '=' splits, so "Pwd=a=b" sets the
            // password "a=b". An empty number such as "Port=" makes Convert.ToInt32 throw
            // FormatException.
            foreach (var pair in settings.Split(';'))
            {
                var index = pair.IndexOf('=');
                if (index != -1)
                {
                    var n = pair.Substring(0, index);
                    var v = pair.Substring(index + 1);

                    this.SetValue(n, v);
                }
            }
        }

        #endregion

        #region Method Implementation

        protected virtual void SetDefaultValue()
        {

            // Every alias key is applied, so the same field may be set several times with the same
            // default.
            foreach (var k in _defaultKeywords.Keys)
                this.SetValue(k, _defaultKeywords[k]);
        }

        protected virtual void SetValue(string name, object value)
        {
            // Names are matched in lower case and values are converted per field.
            switch (name.vToLower())
            {
                case "host":
                case "server":
                    this.Host = (string)value;
                    break;
                case "publichost":
                case "publicserver":
                    this.PublicHost = (string)value;
                    break;
                case "port":
                    this.Port = Convert.ToInt32(value);
                    break;
                case "database":
                case "dbname":
                    this.DbName = (string)value;
                    break;
                case "userid":
                case "uid":
                    this.UserID = (string)value;
                    break;
                case "password":
                case "passwd":
                case "pwd":
                    this.Password = (string)value;
                    break;
                case "connecttimeout":
                case "connect timeout":
                case "connectiontimeout":
                case "connection timeout":
                    this.ConnectionTimeout = Convert.ToInt32(value);
                    break;
                case "connectionidletime":
                case "connectionlifetime":
                    this.ConnectionIdleTime = Convert.ToInt32(value);
                    break;
                case "commandtimeout":
                case "command timeout":
                    this.CommandTimeout = Convert.ToInt32(value);
                    break;
                case "pooling":
                case "hapooling":
                    this.Pooling = value.vIsTrue();
                    break;
                case "maxpoolsize":
                    this.MaxPoolSize = Convert.ToInt32(value);
                    break;
                case "poolidletime":
                case "pool idletime":
                    this.PoolIdleTime = Convert.ToInt32(value);
                    break;

                case "sslmode":
                case "ssl mode":
                    // Parsing ignores case, and an unknown name throws ArgumentException.
                    this.SslMode = (TCP_SslMode)Enum.Parse(typeof(TCP_SslMode), value.ToString(), true);
                    break;
                case "sslprotocol":
                case "enabledsslprotocols":
                    // A flags value works here: the default gives the text "Tls, Tls11, Tls12",
                    // and a string such as "SslProtocol=Tls12,Tls11" parses back into combined
                    // flags.
                    this.EnabledSslProtocols = (SslProtocols)Enum.Parse(typeof(SslProtocols), value.ToString(), true);
                    break;
                case "certificate file":
                    this.CertificateFile = (string)value;
                    break;
                case "certificate password":
                    this.CertificatePassword = (string)value;
                    break;
                case "certificate store location":
                    this.CertificateStoreLocation = (TCP_CertificateStoreLocation)Enum.Parse(typeof(TCP_CertificateStoreLocation), value.ToString(), true);
                    break;
                default:
                    // Nothing is ever rejected; for example, "Charset=utf8" is kept here under
                    // "Charset".
                    this.ExtraProperties[name] = value;
                    break;
            }

        }

        protected X509Certificate2 GetCertificate()
        {
            // A relative file name resolves against AppConfig.BaseDir, and an absolute one is used
            // as it is. An empty password loads the file without a password.
            var filePath = Path.Combine(AppConfig.BaseDir, CertificateFile);
            if (!this.CertificatePassword.vIsEmpty())
                return new X509Certificate2(filePath, this.CertificatePassword);
            else
                return new X509Certificate2(filePath);
        }

        #endregion
    }
}
