/*
 * Serves HTTP/1.1 over a raw TCP connection, one request at a time. ProcessRecv drives each
 * request: ParseRequestHeader reads the request line and headers from the driver's read buffer
 * into an HttpRequestMessage whose body stream continues from the socket, OnExtractPacket turns
 * the URL path into a command packet, OnReceive reads the body according to its content type and
 * answers CORS preflights, and OnProcessCommand dispatches the command. Response bodies are held
 * in _bufferedPacket and reach the wire only in Close, which writes the headers once through
 * EnsureSendHeader, guarded by _isSentHeader. CleanupInternals resets all per-request state before
 * each StartReceive and on Dispose, so a kept-alive connection starts each request fresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Web;
using ValdaZa.Core.Framework.Logging;
using System.Net.Sockets;

namespace ValdaZa.Core.Framework
{
    /// <summary>
    /// Http Request/Response Message 처리를 위한 Class
    /// </summary>
    public class TCP_NetHttpContent<TClient> : TCP_NetClient<TClient>
        where TClient : TCP_NetClient
    {
        /// <summary>
        /// Header names and CORS defaults used in preflight and header writing, plus the path
        /// commands that OnReceive intercepts before dispatch.
        /// </summary>
        public class HttpConstants
        {
            public const string Origin = "Origin";
            public const string AccessControlAllowOrigin = "Access-Control-Allow-Origin";
            public const string AccessControlAllowOriginCredentials = "Access-Control-Allow-Credentials";
            public const string AccessControlAllowMethods = "Access-Control-Allow-Methods";
            public const string AccessControlAllowHeaders = "Access-Control-Allow-Headers";
            public const string AccessControlMaxAge = "Access-Control-Max-Age";

            public const string DefaultAllowMethods = "POST, GET";
            public const string DefaultAllowHeaders = "X-Requested-With, Content-Type";

            /// <summary>
            /// These three are compared case-insensitively with the first path segment in
            /// OnReceive; favicon gets a 404, while the two policy names end processing without a
            /// status being written there.
            /// </summary>
            public const string ClientAccessPolicyXml = "clientaccesspolicy.xml";
            public const string CrossDomainXml = "crossdomain.xml";
            public const string Favicon = "favicon.ico";

            public static MediaTypeHeaderValue TextXml = new MediaTypeHeaderValue("text/xml");
        }

        /// <summary>
        /// Describes one multipart file part that MultipartFormDataStreamProvider has already
        /// written to a temp file; LocalPath is that file, and CleanupInternals deletes it when the
        /// request ends.
        /// </summary>
        public class HttpFileData
        {
            public readonly string ContentType;
            public readonly string Name;
            public readonly string FileName;
            public readonly Int64 ContentLength;
            public readonly string LocalPath;
            public HttpFileData(MultipartFileData fileData)
            {
                LocalPath = fileData.LocalFileName;
                // ContentDispositionHeaderValue returns Name and FileName in their quoted header
                // form, so both go through vTrimQuote; Name becomes the key under which OnReceive
                // stores this part in FileData.
                Name = fileData.Headers.ContentDisposition.Name.vTrimQuote();
                FileName = fileData.Headers.ContentDisposition.FileName.vTrimQuote();
                ContentType = fileData.Headers.ContentType.MediaType;
                // Read from the temp file on disk, so it reflects the bytes actually written, not
                // any declared length.
                ContentLength = LocalPath.vGetFileSize();
            }

			/// <summary>
			/// Moves rather than copies the temp file, so nothing is left at LocalPath for the
			/// cleanup delete afterwards.
			/// </summary>
			public void SaveAs(string filename)
			{
                LocalPath.vMoveFile(filename, true);
			}

            /// <summary>
            /// Copies the temp file into the caller's stream, GZip-compressed when asked; the temp
            /// file itself stays until CleanupInternals removes it.
            /// </summary>
            public void SaveAs(Stream stream, bool withCompression = false)
            {
                if (withCompression)
                    LocalPath.vWriteFileWithCompressionTo(stream, CompressionType.GZip);
                else
                    LocalPath.vWriteFileTo(stream);
            }
        }

        /// <summary>
        /// Request body stream built on the same read buffer that the header lines are consumed
        /// from, continuing into the driver's network stream; its length is set when the blank line
        /// ending the headers is found.
        /// </summary>
        protected PartialMergeStream _requestStream;

        /// <summary>
        /// Response body collected by the Send overloads until Close; its Size becomes the
        /// Content-Length header.
        /// </summary>
        protected TCP_NetPacket _bufferedPacket;

        /// <summary>
        /// URL-decoded request line, kept for packet parsing, the SEND event text and error logs.
        /// </summary>
        protected string _rawRequestUrl;
        /// <summary>
        /// Kept as an int so Interlocked.Exchange can flip it 0 to 1; once it is 1, buffered sends
        /// throw and Close no longer writes headers or body.
        /// </summary>
        protected int _isSentHeader = 0;

        private static readonly MediaTypeHeaderValue _applicationOctetStream = new MediaTypeHeaderValue("application/octet-stream");
        /// <summary>
        /// Headers that ParseRequestHeader routes to Request.Content.Headers, because
        /// HttpRequestHeaders does not accept content header names and would drop them.
        /// </summary>
        private static readonly HashSet<string> _contentHeaderFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Allow", "Content-Disposition", "Content-Encoding", "Content-Language",
            "Content-Length", "Content-Location", "Content-MD5", "Content-Range",
            "Content-Type", "Expires", "Last-Modified"
        };

        /// <summary>
        /// Media types whose non-empty body OnReceive reads as a string into BodyData, decrypting
        /// first when the URI calls for it.
        /// </summary>
        private static readonly HashSet<string> _contentType = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "application/json", "application/jsonp", "application/x-www-form-urlencoded"
        };

        /// <summary>
        /// Written one line per value by SerializeHeaderFields instead of comma-joined, since
        /// cookie values may themselves contain commas.
        /// </summary>
        private static readonly HashSet<string> _singleValueHeaderFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Cookie", "Set-Cookie", "X-Powered-By"
        };

        /// <summary>
        /// Values of these request headers are replaced by "***" in error logs.
        /// </summary>
        private static readonly HashSet<string> _credentialHeaderFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Authorization", "Proxy-Authorization", "Cookie"
        };

        protected HttpRequestMessage _request;

        /// <summary>
        /// Created lazily with an empty body so code can read headers or RequestUri even when no
        /// request line was parsed; RequestUri is then null, which OnExtractPacket and
        /// WriteErrorLog check. ParseRequestHeader tests the _request field instead, because
        /// touching this property would make the request line be read as a header.
        /// </summary>
        public HttpRequestMessage Request
        {
            get {
                if (_request == null)
                {
                    _request = new HttpRequestMessage();
                    _request.Content = new ByteArrayContent(ECConst.EmptyByteArray);
                }

                return _request;
            }
        }

        protected HttpResponseMessage _response;

        /// <summary>
        /// Created on first use with a Date header in RFC 1123 ("r") form, a Server header, an
        /// empty body and a JSON Content-Type, so a handler that only calls Send gets these
        /// defaults.
        /// </summary>
        public HttpResponseMessage Response
        {
            get {
                if (_response == null)
                {
                    _response = new HttpResponseMessage();
                    _response.Headers.Add("Date", DateTime.UtcNow.ToString("r"));
                    _response.Headers.Add("Server", "ValdaZaNetServer");
                    _response.Content = new ByteArrayContent(ECConst.EmptyByteArray);
                    // Added without validation so the value, charset included, is stored exactly
                    // as given.
                    _response.Content.Headers.TryAddWithoutValidation("Content-Type", "application/json; charset=UTF-8");
                }

                return _response;
            }
        }

        public string ContentType
        {
            get {
                var mediaType = Response.Content.Headers.ContentType;
                return mediaType == null ? string.Empty : mediaType.ToString();
            }
            set {
                // MediaTypeHeaderValue.Parse throws FormatException on a malformed value, for
                // example one without a slash.
                Response.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(value);
            }
        }

        public NameValueCollection QueryString { get; set; }
        public NameValueCollection FormData { get; set; }
        public string BodyData { get; set; }
        public HashMultiMap<HttpFileData> FileData { get; set; }
      
        public TCP_NetHttpContent()
        {
            UseTask = false;
        }

        /// <summary>
        /// Temp upload files and the request and response messages are released before the base
        /// connection is disposed.
        /// </summary>
        protected override void Dispose(bool bManaged)
        {
			CleanupInternals();
            base.Dispose(bManaged);
        }

        /// <summary>
        /// Resets everything a single request leaves behind: uploaded temp files, the buffered
        /// body, both messages, the raw URL and the header-sent flag. Resetting _isSentHeader to 0
        /// is what lets the next request on the same connection write headers again.
        /// </summary>
        protected void CleanupInternals()
        {
            #region Delete tempfile
            if (FileData != null)
            {
                for (int i = 0; i < FileData.Count; i++)
                {
                    // Deletes the temp file behind each stored upload; after a SaveAs(string) move
                    // that path is already empty.
                    FileData[i].LocalPath.vDeleteFile();
                }

                this.FileData = null;
            }

            if (_bufferedPacket != null)
            {
                _bufferedPacket.SafeDispose();
                _bufferedPacket = null;
            }

            if (_request != null)
            {
                _request.SafeDispose();
                _request = null;
            }

            if (_response != null)
            {
                _response.SafeDispose();
                _response = null;
            }
            #endregion

            _rawRequestUrl = string.Empty;
            _isSentHeader = 0;
        }

        /// <summary>
        /// 파일업로드를 받기 위해 http message headers and body data를 parsing한다.
        /// SSL등의 사용을 위해 별도 Read개념을 포함하지 않고 직접 byte단위로 Read한다.
        /// </summary>
        private bool ParseRequestHeader()
        {
            // Reads one LF-terminated line at a time straight from the read buffer. It returns
            // true when the blank line after the headers is reached, and false when the buffer
            // yields no further line, so ProcessRecv returns and waits for more data.
            while (IsAvailable)
            {
                SafeBuffer b = this.Driver.ReadBuffer;

                string line = b.TokenString((byte)ECConst.ControlCharacter.Lf);
                if (string.IsNullOrEmpty(line))
                    break;

                // TrimEnd strips the CR of each CRLF, so the blank separator line "\r\n" becomes
                // empty here.
                string s = line.TrimEnd();
                if (string.IsNullOrEmpty(s))
                {
                    // A blank line before any request line cannot be HTTP; the exception reaches
                    // ProcessRecv, which answers 500.
                    if (_request == null)
                        throw new Exception("BadRequest: Invalid HTTP Protocol.");

                    // A positive Content-Length, such as 120, sets the body stream length to 120;
                    // otherwise the length is taken from the read buffer's current position.
                    long contentLength = _request.Content.Headers.ContentLength.vSafe(0L);
                    if (contentLength > 0L)
                        _requestStream.SetLength(contentLength);
                    else
                        _requestStream.SetLength(b.Position);

                    return true;
                }

                if (_request == null)
                {
                    // The decoded form is kept only for logging and packet parsing; the split
                    // below uses the raw line, so an encoded space (%20) cannot add a fourth part.
                    _rawRequestUrl = s.vDecodeURL();
                    string[] arr = s.Split(' ');
                    // The request line must have exactly three parts, for example "GET
                    // /user/get?id=7 HTTP/1.1".
                    if (arr.Length == 3)
                    {
                        string url = arr[1];
                        // An origin-form target like "/user/get?id=7" is made absolute with the
                        // scheme taken from IsSecured and the local endpoint, because new Uri
                        // needs an absolute URL; a target that already starts with "http" is used
                        // as is.
                        if (!url.StartsWith("http"))
                            url = "{0}://{1}{2}".vFormat(this.IsSecured ? Uri.UriSchemeHttps : Uri.UriSchemeHttp, this.Driver.GetLocalEndpoint(80, 443), url);

                        _request = new HttpRequestMessage(new HttpMethod(arr[0]), new Uri(url));
                        this._requestStream = new PartialMergeStream(b, this.Driver.Stream);
                        _request.Content = new StreamContent(_requestStream);
                    }
                    else
                    {
                        throw new Exception("BadRequest: Invalid HTTP Protocol.");
                    }

                    // The request line is not a header field, so the loop moves on to the next
                    // line.
                    continue;
                }

                // Splits only on the first colon, so "Host: a:8080" yields "Host" and " a:8080",
                // trimmed to "a:8080"; lines without a colon are ignored.
                string[] field = s.vSplitOnFirst(':');
                if (field.Length == 2)
                {
                    if (_contentHeaderFields.Contains(field[0]))
                        _request.Content.Headers.TryAddWithoutValidation(field[0], field[1].TrimStart());
                    else
                        _request.Headers.TryAddWithoutValidation(field[0], field[1].TrimStart());
                }
            }

            return false;
        }

        protected override TCP_NetPacket OnExtractPacket()
        {
            // The leading "/" is dropped and the path split on "/", so "/user/get/42" gives
            // ["user","get","42"]. A null RequestUri yields no segments.
            string[] rawCommands = (Request.RequestUri == null ? string.Empty : Request.RequestUri.AbsolutePath).vSubstring(1).vSplit('/', SplitOptions.SplitWithTrimming | SplitOptions.RemoveEmptyEntries);
            // "/" or an empty path has no command: the client gets 403 and no packet is produced.
            if (rawCommands.Length == 0)
            {
                HttpStatus((int)HttpStatusCode.Forbidden, "Protocol command is not found in the current url.");
                return null;
            }

            // This point is reached only with a non-null RequestUri, since a null one produced no
            // segments and returned above.
            QueryString = Request.RequestUri.Query.vParseQueryString();

            // An "xct" query value overrides the request's Content-Type, which decides how
            // OnReceive reads the body. For example "xct=application/json;charset=utf-8" sets
            // application/json with a charset parameter.
            string xct = QueryString["xct"];
            if (xct.vIsNotEmpty())
            {
                string[] xctcontents = xct.vSplitOnFirst(';');
                // The constructor rejects an invalid media type by throwing; ProcessRecv turns
                // that into a 500.
                MediaTypeHeaderValue mediaType = new MediaTypeHeaderValue(xctcontents[0]);

                /// content-type값이 넘어왔는데, charset등의 설정이 된경우 SetContentType()재하기 않으면 500에러발생
                if (xctcontents.Length == 2)
                {
                    var paramList = xctcontents[1].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var param in paramList)
                    {
                        // Only parameters with exactly one "=" are kept, so "a=b=c" is silently
                        // skipped.
                        var nameValue = param.Split('=');
                        if (nameValue.Length == 2)
                            mediaType.Parameters.Add(new NameValueHeaderValue(nameValue[0].Trim(), nameValue[1].Trim()));
                    }
                }

                Request.Content.Headers.ContentType = mediaType;
            }

            TCP_NetPacket packet = TCP_NetPacket.Parse(rawCommands[0], _rawRequestUrl, null);
            // Further path segments become the parameters: "/user/get/42" gives ["get","42"].
            if (rawCommands.Length > 1)
                packet.Parameters = rawCommands.Skip(1).ToList();
            else if (QueryString.Count > 0) 
            {
                // Without extra segments, the query values are used in key order and the keys are
                // dropped, so "/user?id=7&n=a" gives ["7","a"].
                List<string> paramsList = new List<string>();
                foreach (string key in QueryString.Keys)
                    paramsList.Add(QueryString[key].vTrim());

                packet.Parameters = paramsList;
            }

            return packet;
        }

        /// <summary>
        /// Loads the body into FormData, BodyData or FileData according to the content type, then
        /// handles the CORS preflight and the favicon and policy-file commands. It returns true
        /// only when the command should be dispatched; every false return either follows a written
        /// status or ends processing here.
        /// </summary>
        protected override bool OnReceive(TCP_NetPacket packet)
        {
            string command = packet.Command;
            ValdaZaCryptoHttpRequestMessage dresult;
            #region Content Type에 따른 data 처리

            /*
             * 1. form-data타입으로 self-encoded인경우 바로 데이타를 꺼낸다. (업로드서버)
             * 2. form-data타입이 아닌경우 raw body를 꺼낸다.
             */
            if (Request.Content.IsFormData())
            {
                /// Encrypt처리 안해도 되는 form처리
                if (!Request.RequestUri.IsEncryptedUri() || Request.RequestUri.IsValidateEncryptedUri() )
                {
                    // A plain form is read when the URI is not an encrypted one, or when it passes
                    // IsValidateEncryptedUri.
                    FormData = Request.Content.ReadAsFormDataAsync().Result;
                }
                else
                {
                    // Decrypted form content goes into BodyData as a string, not into FormData.
                    // PlainText reads the original body and the symmetric types read the decrypted
                    // request's body. The listed failures answer 400, or 408 for an expired
                    // request; any other failure reason falls through with nothing loaded.
                    dresult = ValdaZaCryptoHttpRequestMessage.DecryptRequest(Request);
                    if (dresult.IsFailed == false)
                    {
                        switch (dresult.Type)
                        {
                            case HttpCryptoType.PlainText:
                                BodyData = Request.Content.ReadAsStringAsync().Result;
                                break;
                            case HttpCryptoType.None: //여기가 사용안될것임.
                                this.HttpStatus((int)HttpStatusCode.BadRequest, "Bad request. HttpCryptoType Error.");
                                return false;
                            case HttpCryptoType.RsaAndSymmetric:
                            case HttpCryptoType.Symmetric:
                                BodyData = dresult.Request.Content.ReadAsStringAsync().Result;
                                break;
                            default:
                                break;
                        }
                    }
                    else
                    {
                        switch (dresult.FailReason)
                        {
                            case HttpCryptoFail.InvalidCertificate:
                                this.HttpStatus((int)HttpStatusCode.BadRequest, "Bad request(CRE). Try again.");
                                return false;
                            case HttpCryptoFail.FormatException:
                                this.HttpStatus((int)HttpStatusCode.BadRequest, "Bad request. Try again.");
                                return false;
                            case HttpCryptoFail.ExpiredRequest:
                                this.HttpStatus((int)HttpStatusCode.RequestTimeout, "Request has been expired. Try again.");
                                return false;
                            case HttpCryptoFail.InvalidCryptoFormat:
                                this.HttpStatus((int)HttpStatusCode.BadRequest, "Bad request. Invalid Crypto Format");
                                return false;
                            default:
                                break;
                        }
                    }

                }
            }
            else if (Request.Content.Headers.ContentLength > 0 &&
                _contentType.Contains(Request.Content.Headers.ContentType?.MediaType))
            {
                /*
                 * uri에 따라 encryptedOnly여부
                 * device따라 encrypted여부에 따라 복호화 처리한다.
                 */
                if (!Request.RequestUri.IsEncryptedUri() && !Request.RequestUri.IsValidateEncryptedUri())
                {
                    // The body is read without decryption only when the URI passes neither
                    // encryption check; the outcomes below map exactly as in the form branch
                    // above.
                    BodyData = Request.Content.ReadAsStringAsync().Result;
                }
                else
                {
                    var dresult2 = ValdaZaCryptoHttpRequestMessage.DecryptRequest(Request);

                    if (dresult2.IsFailed == false)
                    {
                        switch (dresult2.Type)
                        {
                            case HttpCryptoType.PlainText:
                                BodyData = Request.Content.ReadAsStringAsync().Result;
                                break;
                            case HttpCryptoType.None: //여기가 사용될것는 없다. 
                                this.HttpStatus((int)HttpStatusCode.BadRequest, "Bad request. HttpCryptoType Error.");
                                return false;
                            case HttpCryptoType.RsaAndSymmetric:
                            case HttpCryptoType.Symmetric:
                                BodyData = dresult2.Request.Content.ReadAsStringAsync().Result;
                                break;
                            default:
                                break;
                        }//end of switch
                    }
                    else
                    {
                        switch (dresult2.FailReason)
                        {
                            case HttpCryptoFail.InvalidCertificate:
                                this.HttpStatus((int)HttpStatusCode.BadRequest, "Bad request(CRE). Try again.");
                                return false;
                            case HttpCryptoFail.FormatException:
                                this.HttpStatus((int)HttpStatusCode.BadRequest, "Bad request. Try again.");
                                return false;
                            case HttpCryptoFail.ExpiredRequest:
                                this.HttpStatus((int)HttpStatusCode.RequestTimeout, "Request has been expired. Try again.");
                                return false;
                            case HttpCryptoFail.InvalidCryptoFormat:
                                this.HttpStatus((int)HttpStatusCode.BadRequest, "Bad request. Invalid Crypto Format");
                                return false;
                            default:
                                break;
                        }
                    }


                }
            }
            else if (Request.Content.IsMimeMultipartContent("form-data"))
            {
                /// ValdaZa Proxy request 처리 관련 임시폴더 생성
                var tempPath = AppConfig.GetValue("TempPath").vSafe(Path.GetTempPath());
                // Failures to create the folder are swallowed; the provider's later write to it is
                // what would then throw.
                if (!Directory.Exists(tempPath))
                {
                    try
                    {
                        Directory.CreateDirectory(tempPath);
                    }
                    catch { }
                }

                /// ASP.NET Web API – Uploading Multi-part Forms with Files and Fields to be supported.
                /// 클라이언트와의 TimeOut이 60초이므로 넉넉하게 Incom체크시간 120을 준다.
                MultipartFormDataStreamProvider streamProvider = new MultipartFormDataStreamProvider(tempPath);                
                try
                {
                    // Set ahead of the clock before the blocking multipart read; ProcessRecv sets
                    // it back to the current time once OnReceive returns true.
                    this.LastActiveTime = DateTime.Now.AddSeconds(60);
                    Request.Content.ReadAsMultipartAsync(streamProvider).Wait();
                }
                catch(Exception oEx)
                {
                    // The flag stays true, and the exception is rethrown, unless some exception in
                    // the InnerException chain reports an incomplete multipart message. In that
                    // case the parts the provider has already written are kept and processing
                    // continues.
                    bool incompleteMime = true;
                    for (var e = oEx; e != null; e = e.InnerException)
                    {
                        if (e.Message.Contains("MIME multipart message is not complete"))
                        {
                            incompleteMime = false;
                            break;
                        }
                    }
                    if (incompleteMime) 
                        throw oEx;
                }

                FormData = streamProvider.FormData;
                // A multi-map keyed by form field name, so several files posted under one name are
                // all kept.
                FileData = new HashMultiMap<HttpFileData>();
                foreach (var item in streamProvider.FileData)
                {
                    var fileData = new HttpFileData(item);
                    FileData.Add(fileData.Name, fileData);
                }
            }
            else
            {
                // Other content types leave the body unread; FormData is set to empty so handlers
                // never see null.
                FormData = new NameValueCollection();
            }
            #endregion 

            #region CORS 처리 
            // CORS preflight: an OPTIONS request with an Origin header gets 200 with the allowed
            // methods and headers. Access-Control-Allow-Origin is added later in EnsureSendHeader
            // by echoing the Origin, and returning false keeps the command from being dispatched.
            if (Request.Method == HttpMethod.Options && Request.Headers.Contains(HttpConstants.Origin))
            {
                Response.Headers.Add(HttpConstants.AccessControlAllowMethods, HttpConstants.DefaultAllowMethods);
                Response.Headers.Add(HttpConstants.AccessControlAllowHeaders, HttpConstants.DefaultAllowHeaders);
                Response.Headers.Add(HttpConstants.AccessControlAllowOriginCredentials, "true");

                HttpStatus((int)HttpStatusCode.OK, "OK");
                return false;
            }
            #endregion 

            #region Finish request with specific httpstatus code
            if (string.Compare(command, HttpConstants.Favicon, true) == 0)
            {
                HttpStatus((int)HttpStatusCode.NotFound, "Favicon does not exists.");
                return false;
            }

            // Policy-file requests end here without a status being written by this method.
            if (string.Compare(command, HttpConstants.ClientAccessPolicyXml, true) == 0)
                return false;

            if (string.Compare(command, HttpConstants.CrossDomainXml, true) == 0)
                return false;
            #endregion

            return true;
        }

        /// <summary>
        /// Maps the ProcessCommand result to the HTTP outcome: INVALID is traced and answered with
        /// 400, OK returns true and writes nothing here, and any other result is traced and
        /// answered with 404.
        /// </summary>
        protected override bool OnProcessCommand(TCP_NetPacket packet)
        {
            switch (ProcessCommand(packet))
            {
                case NET_PROCESS_RESULT.INVALID:
                    AppConfig.Trace(
                        ECUtil.FormatString("== [{0}] [{1}:{2}] Invalid syntax or command order was detected. [{3}]",
                        GetClassID(), this.EndPoint.Host, this.EndPoint.Port, packet));
                    HttpStatus((int)HttpStatusCode.BadRequest, "Bad request or invalid arguments.");
                    break;
                case NET_PROCESS_RESULT.OK:
                    return true;
                default:
                    AppConfig.Trace(
                        ECUtil.FormatString("== [{0}] [{1}:{2}] Unknown command was detected. [{3}]",
                        GetClassID(), this.EndPoint.Host, this.EndPoint.Port, packet));
                    HttpStatus((int)HttpStatusCode.NotFound, "Url does not exists.");
                    break;
            }

            return false;
        }

        /// <summary>
        /// Runs one request through parse, extract, receive and dispatch. It returns OK while the
        /// headers are still incomplete and QUEUED otherwise, including after an exception, which
        /// is logged if the connection is still available and answered with 500 while closing the
        /// connection.
        /// </summary>
        protected override NET_PROCESS_RESULT ProcessRecv()
        {
            try
            {
                if (!ParseRequestHeader())
                    return NET_PROCESS_RESULT.OK;

                TCP_NetPacket requestPacket = OnExtractPacket();
                if (requestPacket != null)
                {
                    // The RECV event is raised before OnReceive reads the body.
                    OnNetworkEvent(NET_EVENT_REASON.RECV, requestPacket);
                    if (OnReceive(requestPacket))
                    {
                        LastActiveTime = DateTime.Now;
                        OnProcessCommand(requestPacket);
                    }
                }
            }
            catch (Exception e)
            {
                if (IsAvailable)
                    WriteErrorLog(e, ECUtil.FormatString("== [{0}] [{1}:{2}] {3}", GetClassID(), EndPoint.Host, EndPoint.Port, e.Message));

                HttpStatus((int)HttpStatusCode.InternalServerError, "Internal ServerError", false);
            }

            return NET_PROCESS_RESULT.QUEUED;
        }

        public override bool StartReceive()
        {
            // Clears state left by the previous request, so a kept-alive connection never reuses
            // its request, response or temp files.
            CleanupInternals();

            return base.StartReceive();
        }

        /// <summary>
        /// A packet with a Size other than -1 replaces the buffered body, disposing the previous
        /// one, as long as headers are unsent; null and Size -1 packets go straight to the base
        /// send. Send(string) appends to whatever is buffered, so calling it after this overload
        /// writes into the packet passed here.
        /// </summary>
        public override bool Send(TCP_NetPacket packet)
        {
            if (packet != null && packet.Size != -1)
            {
                if (_isSentHeader == 0)
                {
                    _bufferedPacket.SafeDispose();
                    _bufferedPacket = packet;
                    return true;
                }

                throw new Exception("Cannot send a packet after HTTP headers have been sent.");
            }

            return base.Send(packet);
        }

        /// <summary>
        /// Empty content is ignored; the RAW packet is created on first use and later strings are
        /// appended to it.
        /// </summary>
        public void Send(string content)
        {
            if (content.vIsNotEmpty())
            {
                if (_bufferedPacket == null)
                    _bufferedPacket = TCP_NetPacket.Create(ENUM_NETPACKET_TYPE.RAW);

                _bufferedPacket.Write(content);
            }
        }

        public void Send(string content, bool keepConnection)
        {
            this.Send(content);
            // keepConnection becomes Close's graceful flag, which decides whether Connection:
            // close is sent.
            this.Close(keepConnection);
        }

        public void Send(TCP_NetPacket packet, bool keepConnection)
        {
            this.Send(packet);
            this.Close(keepConnection); //Keep-Alive를 적용 시킨다.
        }

        public void SendHtml(string content, bool contentFlag, bool keepConnection)
        {
            // The old Content-Type is removed first because TryAddWithoutValidation would
            // otherwise add a second value next to the JSON default.
            if (contentFlag == true)
            {
                Response.Content.Headers.Remove("Content-Type");
                Response.Content.Headers.TryAddWithoutValidation("Content-Type", "text/html; charset=utf-8");
            }

            this.Send(content);
            this.Close(keepConnection);
        }

        /// <summary>
        /// Completes the response for the current request. On the first call it sets Content-Length
        /// from the buffered body, writes the headers, the body, then a shutdown or resume packet.
        /// When headers were already sent, for example by HttpStatus after a handler closed, it
        /// only closes the base connection, and on an unavailable connection it disposes. Example:
        /// Send("{\"ok\":1}") then Close(true) gives Content-Length 8, and a resume packet if the
        /// request asked for Keep-Alive.
        /// </summary>
        public override void Close(bool graceful = false)
        {
            if (IsAvailable)
            {
                this.Response.Content.Headers.ContentLength = _bufferedPacket == null ? 0 : _bufferedPacket.Size;
                this.Response.Headers.ConnectionClose = !graceful;

                if (EnsureSendHeader())
                {
                    if (_bufferedPacket != null)
                    {
                        base.Send(_bufferedPacket);
                        _bufferedPacket = null;
                    }

                    // Read after EnsureSendHeader because that method may force Connection: close
                    // when the request did not ask for Keep-Alive.
                    if (Response.Headers.ConnectionClose == true)
                        base.Send(TCP_ShutdownPacket.Default);
                    else
                        base.Send(TCP_ResumePacket.Default);
                }
                else
                {
                    base.Close();
                }
            }
            else
            {
                this.Dispose();
            }
        }

        public void Redirect(string location)
        {
            // Sends a 302 with the Location header; HttpStatus discards any buffered body and
            // keeps the connection.
            this.Response.Headers.TryAddWithoutValidation("Location", location);
            this.HttpStatus((int)HttpStatusCode.Found, "Found");
        }

        /// <summary>
        /// Ends the request with a status and no body: content headers, including the default
        /// Content-Type, are cleared and any buffered body is discarded, so Close writes
        /// Content-Length 0. The reason goes through ECConst.CRLF.Replace with "- " because it must
        /// fit on the single status line.
        /// </summary>
        public void HttpStatus(int statusCode, string reason, bool keepConnection = true)
        {
            this.Response.StatusCode = (HttpStatusCode)statusCode;
            this.Response.ReasonPhrase = ECConst.CRLF.Replace(reason.vSafe(), "- ");
            Response.Content.Headers.Clear();
            if (_bufferedPacket != null)
            {
                _bufferedPacket.SafeDispose();
                _bufferedPacket = null;
            }

            this.Close(keepConnection);
        }

        /// <summary>
        /// Writes the status line and headers at most once per request: Interlocked.Exchange
        /// returns the old flag, so only the caller that sees 0 proceeds, even when calls race, and
        /// every later call gets false.
        /// </summary>
        protected virtual bool EnsureSendHeader()
        {
            if (Interlocked.Exchange(ref _isSentHeader, 1) == 1)
                return false;

            TCP_NetPacket header = TCP_NetPacket.Create(ENUM_NETPACKET_TYPE.RAW);
            // The request's Origin is echoed as Access-Control-Allow-Origin on every response to a
            // request that carries one, not only on preflights.
            if (Request.Headers.Contains(HttpConstants.Origin))
                Response.Headers.Add(HttpConstants.AccessControlAllowOrigin, Request.Headers.GetValues(HttpConstants.Origin));
            #region CRASH
            /*HierarchyPage에서 매 요청 마다 Response Header에 Connection : Close가 추가되는데 2개나 붙기 때문에 Null이 떨어지는 현상 발생
             * HTTP - 1.1 일때만 제어하는 방법 2가지
             * Request.Headers.Connection.Contains("Keep-Alive", StringComparer.OrdinalIgnoreCase)
             * Request.Version >= HttpVersion.Version11
             */

            if (Response.Headers.ConnectionClose != true)
            {
                // A response not already marked close keeps the connection only if the request's
                // Connection tokens include Keep-Alive, compared case-insensitively; a request
                // without that token, HTTP/1.1 ones included, gets Connection: close.
                if (Request.Headers.Connection.Contains("Keep-Alive", StringComparer.OrdinalIgnoreCase))
                {
                    Response.Headers.TryAddWithoutValidation("Keep-Alive", "timeout=40, max=100");
                }
                else
                {
                    Response.Headers.ConnectionClose = true;
                }
            }
            #endregion

            using (ClosableStreamWriter sw = new ClosableStreamWriter(header.Stream, null, false))
            {
                // Produces a status line such as "HTTP/1.1 200 OK", then general and content
                // headers, then the blank line that ends the header block.
                sw.Write("{0} {1}", "HTTP/1.1", (int)Response.StatusCode);
                sw.Write(" ");
                sw.WriteLine(Response.ReasonPhrase);

                SerializeHeaderFields(sw, Response.Headers);
                if (Response.Content != null)
                    SerializeHeaderFields(sw, Response.Content.Headers);

                sw.WriteLine();
                sw.Flush();
            }

            base.Send(header);
            // The SEND event reports the raw URL, the status and the Content-Length set by Close.
            base.OnNetworkEvent(NET_EVENT_REASON.SEND, ECUtil.FormatString("{0} - {1} {2}, size={3}", this._rawRequestUrl, (int)this.Response.StatusCode, this.Response.ReasonPhrase,
                this.Response.Content.Headers.ContentLength.vSafe(0L)));

            return true;
        }

        /// <summary>
        /// Writes each header as "Name: value". Ordinary multi-valued headers are joined with ", ",
        /// as in "Accept: a, b", while the single-value names get one line per value, so two
        /// Set-Cookie values give two lines. A header with no values still gets an empty "Name: "
        /// line.
        /// </summary>
        private static void SerializeHeaderFields(StreamWriter sw, HttpHeaders headers)
        {
            foreach (var header in headers)
            {
                if (_singleValueHeaderFields.Contains(header.Key))
                {
                    foreach (string current in header.Value)
                    {
                        sw.Write(header.Key);
                        sw.Write(": ");
                        sw.Write(current);
                        sw.WriteLine();
                    }
                    continue;
                }

                sw.Write(header.Key);
                sw.Write(": ");
                using (IEnumerator<string> values = header.Value.GetEnumerator())
                {
                    if (values.MoveNext())
                    {
                        sw.Write(values.Current);
                        while (values.MoveNext())
                        {
                            sw.Write(", ");
                            sw.Write(values.Current);
                        }
                    }
                    sw.WriteLine();
                }
            } // end of foreach
        }

        #region Write Error Log
        /// <summary>
        /// Builds a file log entry from the raw request line, the secure flag, all request and
        /// content headers, and QueryString and FormData when they are set. If building or writing
        /// the entry throws, the title and exception go to AppConfig.Log instead.
        /// </summary>
        protected void WriteErrorLog(Exception exception, string title)
        {
            try
            {
                var logEntry = new LogEntry();
                logEntry.Exception = exception;

                var nRequests = new NameValueCollection();
                nRequests.Add("HTTP_REQUEST", _rawRequestUrl);
                nRequests.Add("HTTP_SECURE", this.IsSecured.ToString());
                foreach (var contentHeader in Request.Headers)
                {
                    foreach (string value in contentHeader.Value)
                    {
                        // Credential headers are masked per value, so the log keeps how many
                        // values arrived but not what they were.
                        nRequests.Add(contentHeader.Key, _credentialHeaderFields.Contains(contentHeader.Key) ? "***" : value);
                    }
                }

                foreach (var contentHeader in Request.Content.Headers)
                {
                    foreach (string value in contentHeader.Value)
                    {
                        nRequests.Add(contentHeader.Key, value);
                    }
                }

                if (QueryString != null)
                    logEntry.AddMessage("QueryString", QueryString);
                if (FormData != null)
                    logEntry.AddMessage("FormData", FormData);

                logEntry.AddMessage("Requests", nRequests);

                // Layer is always recorded as "FileServer", whatever command the request carried.
                logEntry.ExtendedProperties["Layer"] = "FileServer";
                logEntry.ExtendedProperties["UserIP"] = this.EndPoint.Host;

                logEntry.ExtendedProperties["RequestURL"] = (Request.RequestUri == null) ? string.Empty : Request.RequestUri.vSafe();
                logEntry.ExtendedProperties["Param"] = logEntry.MessageBuilder.ToString();
                logEntry.Title = title;
                logEntry.Message = (exception != null) ? exception.vToString() : string.Empty;
                LogManager.Write(logEntry, LogType.File);
            }
            catch 
            {
                AppConfig.Log(title, exception);
            }
        }
        #endregion 
    }
}
