/*
 * Runs an HTTP server built on NetHttpServer, with one handler per command, and drives it with
 * hand-written HTTP/1.1 requests over raw TcpClient sockets. The first path segment picks the
 * handler regardless of case, so /params and /Params both reach PARAMS. Read parses a response by
 * taking the status line, then headers up to the empty line, then exactly Content-Length body
 * bytes. The tests cover routing and status codes, keep-alive, form, JSON and multipart bodies,
 * CORS, and the handling of encrypted bodies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using ValdaZa.Core.Framework;
using Xunit;

namespace ValdaZa.Core.Tests
{
    /// <summary>
    /// The acceptor is named "HTTP", and a fresh WebContent serves each accepted connection.
    /// </summary>
    public class WebServer : NetHttpServer
    {
        public void Listen(int port) { AddAcceptor("HTTP", port); }
        protected override TCP_NetClient OnAccept(TCP_NetListener acceptor, TCP_EndPoint endPoint) { return new WebContent(); }
    }

    public class WebContent : TCP_NetHttpContent<WebContent>
    {
        /// <summary>
        /// The UPLOAD handler sets this static field so a test can check afterwards that the
        /// temporary file was removed; it is shared by every WebContent.
        /// </summary>
        public static string LastUpload;

        public WebContent()
        {
            // REFUSE returns false, which the tests show is answered with 400, and THROW is
            // answered with 500. SECURE and EITHER have the same handler as BODY, so any
            // difference between them comes from how the server prepares BodyData.
            CommandMap = new Dictionary<string, Func<WebContent, TCP_NetPacket, bool>>
            {
                { "PARAMS", (c, p) => { c.Send("[" + string.Join(",", p.Parameters) + "]", true); return true; } },
                { "PAGE", (c, p) => { c.SendHtml("<p>page</p>", true, true); return true; } },
                { "MOVE", (c, p) => { c.Redirect("/params/moved"); return true; } },
                { "REFUSE", (c, p) => false },
                { "THROW", (c, p) => { throw new InvalidOperationException("handler failed"); } },
                { "FORM", (c, p) => { c.Send(string.Join("&", c.FormData.AllKeys.Select(k => k + "=" + c.FormData[k])), true); return true; } },
                { "BODY", (c, p) => { c.Send(c.BodyData ?? "(none)", true); return true; } },
                { "SECURE", (c, p) => { c.Send(c.BodyData ?? "(none)", true); return true; } },
                { "EITHER", (c, p) => { c.Send(c.BodyData ?? "(none)", true); return true; } },
                { "UPLOAD", (c, p) =>
                    {
                        // Only the first uploaded file is used. SaveAs into a MemoryStream
                        // recovers its content for the reply.
                        var file = c.FileData[0];
                        LastUpload = file.LocalPath;
                        var copy = new MemoryStream();
                        file.SaveAs(copy);
                        // The reply joins the note field, part name, file name, byte length and
                        // content with |.
                        c.Send(c.FormData["note"] + "|" + file.Name + "|" + file.FileName + "|" + file.ContentLength + "|" + Encoding.UTF8.GetString(copy.ToArray()), true);
                        return true;
                    } },
            };
        }
    }

    public class HttpResponse
    {
        public int Status;
        /// <summary>
        /// Case-insensitive keys let lookups such as "Content-Length" match however the server
        /// cases them; a repeated header keeps its last value.
        /// </summary>
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Body;
    }

    public class HttpServerTests : IDisposable
    {
        private readonly WebServer _server = new WebServer();
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own server on a free
        /// port, and Dispose stops it.
        /// </summary>
        private readonly int _port = NetServerTests.FreePort();

        public HttpServerTests() { _server.Listen(_port); }
        public void Dispose() { _server.OnStop(); }

        public static HttpResponse Read(Stream stream)
        {
            var response = new HttpResponse();
            var status = ReadLine(stream);
            // The status code is the second space-separated token: "HTTP/1.1 200 OK" gives 200.
            response.Status = int.Parse(status.Split(' ')[1]);
            for (var line = ReadLine(stream); line.Length > 0; line = ReadLine(stream))
            {
                // Splitting at the first colon only keeps values that contain colons, such as
                // URLs, whole.
                var pair = line.Split(new[] { ':' }, 2);
                response.Headers[pair[0]] = pair[1].Trim();
            }
            // A response without a Content-Length header throws KeyNotFoundException here.
            response.Body = Encoding.UTF8.GetString(ReadBytes(stream, int.Parse(response.Headers["Content-Length"])));
            return response;
        }

        /// <summary>A line without its CR LF, read byte by byte so nothing after it is taken.</summary>
        public static string ReadLine(Stream stream)
        {
            var bytes = new List<byte>();
            // The loop stops at LF or at end of stream (-1), and the CR before the LF is trimmed
            // afterwards.
            for (int b = stream.ReadByte(); b != '\n' && b != -1; b = stream.ReadByte())
                bytes.Add((byte)b);
            return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
        }

        /// <summary>Exactly count bytes, over as many reads as they take.</summary>
        public static byte[] ReadBytes(Stream stream, int count)
        {
            var bytes = new byte[count];
            for (int read = 0; read < count;)
                read += stream.Read(bytes, read, count - read);
            return bytes;
        }

        private TcpClient Dial()
        {
            var client = new TcpClient("127.0.0.1", _port);
            // With a 10-second receive timeout, a missing response fails the test with an
            // IOException instead of hanging it.
            client.ReceiveTimeout = 10000;
            return client;
        }

        private static void Write(TcpClient client, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            client.GetStream().Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Each call opens its own connection and sends the request line, Host, the extra headers,
        /// a Content-Type taken from the content, and Content-Length (0 without content) in one
        /// write, then reads one response. Every entry in headers must end with CRLF.
        /// </summary>
        private HttpResponse Request(string method, string path, string headers = "", HttpContent content = null)
        {
            using (var client = Dial())
            {
                // .Result waits synchronously for the serialized body bytes.
                var body = content == null ? new byte[0] : content.ReadAsByteArrayAsync().Result;
                if (content != null)
                    headers += "Content-Type: " + content.Headers.ContentType + "\r\n";
                var head = Encoding.UTF8.GetBytes(method + " " + path + " HTTP/1.1\r\nHost: localhost\r\n" + headers + "Content-Length: " + body.Length + "\r\n\r\n");
                var request = head.Concat(body).ToArray();
                client.GetStream().Write(request, 0, request.Length);
                return Read(client.GetStream());
            }
        }

        [Fact]
        public void CommandsAreRoutedByTheFirstPathSegmentWithTheirParameters()
        {
            // The segments after the command become its parameters. Content-Length "7" is the byte
            // count of "[p1,p2]".
            var path = Request("GET", "/params/p1/p2");
            Assert.Equal(200, path.Status);
            Assert.Equal("[p1,p2]", path.Body);
            Assert.Equal("7", path.Headers["Content-Length"]);
            Assert.StartsWith("application/json", path.Headers["Content-Type"]);

            // Query values arrive as parameters in order, without their names.
            Assert.Equal("[1,2]", Request("GET", "/Params?a=1&b=2").Body);
            var page = Request("GET", "/page");
            Assert.StartsWith("text/html", page.Headers["Content-Type"]);
            Assert.Equal("<p>page</p>", page.Body);
            var move = Request("GET", "/move");
            Assert.Equal(302, move.Status);
            Assert.Equal("/params/moved", move.Headers["Location"]);

            // The root path gives 403, an unknown command 404, a handler returning false 400, and
            // favicon.ico 404.
            Assert.Equal(403, Request("GET", "/").Status);
            Assert.Equal(404, Request("GET", "/nothing").Status);
            Assert.Equal(400, Request("GET", "/refuse").Status);
            Assert.Equal(404, Request("GET", "/favicon.ico").Status);
        }

        [Fact]
        public void KeepAliveAnswersASecondRequestOnTheSameSocketAndOtherwiseCloses()
        {
            using (var client = Dial())
            {
                // The first request asks for Keep-Alive and gets a Keep-Alive header back. The
                // second omits the Connection header, so the server answers Connection: close and
                // closes the socket.
                Write(client, "GET /params/one HTTP/1.1\r\nHost: x\r\nConnection: Keep-Alive\r\n\r\n");
                var first = Read(client.GetStream());
                Assert.Equal("[one]", first.Body);
                Assert.Equal("timeout=40, max=100", first.Headers["Keep-Alive"]);
                Write(client, "GET /params/two HTTP/1.1\r\nHost: x\r\n\r\n");
                var second = Read(client.GetStream());
                Assert.Equal("[two]", second.Body);
                Assert.Equal("close", second.Headers["Connection"]);
                Assert.True(NetServerTests.Closed(client));
            }
        }

        [Fact]
        public void FormJsonAndMultipartBodiesAreRead()
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "a", "1" }, { "b", "two words" } });
            // The plus-encoded space in "two words" must come back decoded.
            Assert.Equal("a=1&b=two words", Request("POST", "/form", "", form).Body);

            var json = new StringContent("{\"x\":1}", Encoding.UTF8, "application/json");
            Assert.Equal("{\"x\":1}", Request("POST", "/body", "", json).Body);

            using (var client = Dial())
            {
                // No Content-Type header is sent; the type comes from the xct query value instead.
                // The declared 10 bytes arrive as "k=v", "&z=" and "last" (3 + 3 + 4) in three
                // writes 200 ms apart, so the server has to collect the body across reads.
                Write(client, "POST /form?xct=application/x-www-form-urlencoded HTTP/1.1\r\nHost: x\r\nContent-Length: 10\r\n\r\nk=v");
                Thread.Sleep(200);
                Write(client, "&z=");
                Thread.Sleep(200);
                Write(client, "last");
                Assert.Equal("k=v&z=last", Read(client.GetStream()).Body);
            }

            var multipart = new MultipartFormDataContent();
            multipart.Add(new StringContent("hello"), "note");
            var file = new ByteArrayContent(Encoding.UTF8.GetBytes("file body"));
            file.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/plain");
            multipart.Add(file, "upload", "notes.txt");
            // 9 is the byte length of "file body", and "upload" is the part name given to
            // multipart.Add.
            Assert.Equal("hello|upload|notes.txt|9|file body", Request("POST", "/upload", "", multipart).Body);
            // Waits until the server has deleted the temporary file it saved the upload to.
            Ui.WaitUntil(() => !File.Exists(WebContent.LastUpload), "the temporary upload deleted");
        }

        [Fact]
        public void CorsPreflightIsAnsweredAndOriginIsEchoed()
        {
            // An OPTIONS request with an Origin is answered as a preflight with fixed method and
            // header lists, and the Origin is echoed. The last assertion shows an ordinary GET
            // echoes the Origin too.
            var preflight = Request("OPTIONS", "/params", "Origin: http://site.example\r\n");
            Assert.Equal(200, preflight.Status);
            Assert.Equal("POST, GET", preflight.Headers["Access-Control-Allow-Methods"]);
            Assert.Equal("X-Requested-With, Content-Type", preflight.Headers["Access-Control-Allow-Headers"]);
            Assert.Equal("true", preflight.Headers["Access-Control-Allow-Credentials"]);
            Assert.Equal("http://site.example", preflight.Headers["Access-Control-Allow-Origin"]);
            Assert.Equal("http://site.example", Request("GET", "/params/x", "Origin: http://site.example\r\n").Headers["Access-Control-Allow-Origin"]);
        }

        private static string CryptoHeaders(string type, DateTime time, string key = null)
        {
            // The time uses the round-trip "o" format, and the key header is added only when a key
            // is given.
            return "X-Crypto-Type: " + type + "\r\nX-Crypto-Time: " + time.ToString("o") + "\r\n" + (key == null ? "" : "X-Crypto-Key: " + key + "\r\n");
        }

        private static StringContent Sealed(string json, byte[] key)
        {
            // The UTF-8 JSON is encrypted with ValdaZaCrypto.Encrypt under the given key and sent
            // as base64 text labelled application/json.
            return new StringContent(Convert.ToBase64String(ValdaZaCrypto.Encrypt(Encoding.UTF8.GetBytes(json), key)), Encoding.UTF8, "application/json");
        }

        [Fact]
        public void EncryptedPathsDecryptTheirBodiesAndAnswerEachFailure()
        {
            var now = DateTime.UtcNow;
            // Symmetric: the body is sealed with the shared ValdaZaCrypto.SymmetricKey, and the
            // handler must see the decrypted JSON.
            Assert.Equal("{\"s\":1}", Request("POST", "/secure", CryptoHeaders("Symmetric", now), Sealed("{\"s\":1}", ValdaZaCrypto.SymmetricKey)).Body);

            var aesKey = new byte[32];
            // The fixed seed gives the same 32-byte key on every run.
            new Random(5).NextBytes(aesKey);
            var certificate = new X509Certificate2(Path.Combine(AppConfig.BaseDir, "data", "test.pfx"), "test");
            // RsaAndSymmetric: the body key travels in X-Crypto-Key, sealed with the certificate's
            // public RSA key using OAEP-SHA1, so the server needs the matching private key to open
            // it.
            var sealedKey = Convert.ToBase64String(certificate.GetRSAPublicKey().Encrypt(aesKey, RSAEncryptionPadding.OaepSHA1));
            Assert.Equal("{\"r\":2}", Request("POST", "/secure", CryptoHeaders("RsaAndSymmetric", now, sealedKey), Sealed("{\"r\":2}", aesKey)).Body);

            // Without crypto headers the plain body reaches the handler unchanged.
            Assert.Equal("{\"plain\":3}", Request("POST", "/secure", "", new StringContent("{\"plain\":3}", Encoding.UTF8, "application/json")).Body);
            // Failure cases: a body that is not base64 gives 400, a time one hour old gives 408, a
            // key sealed with an unrelated RSA key gives 400, and an unparsable time gives 400.
            Assert.Equal(400, Request("POST", "/secure", CryptoHeaders("Symmetric", now), new StringContent("not base64!", Encoding.UTF8, "application/json")).Status);
            Assert.Equal(408, Request("POST", "/secure", CryptoHeaders("Symmetric", now.AddHours(-1)), Sealed("{}", ValdaZaCrypto.SymmetricKey)).Status);
            var otherKey = Convert.ToBase64String(RSA.Create().Encrypt(aesKey, RSAEncryptionPadding.OaepSHA1));
            var other = Request("POST", "/secure", CryptoHeaders("RsaAndSymmetric", now, otherKey), Sealed("{}", aesKey));
            Assert.Equal(400, other.Status);
            Assert.Equal(400, Request("POST", "/secure", "X-Crypto-Type: Symmetric\r\nX-Crypto-Time: yesterday\r\n", Sealed("{}", ValdaZaCrypto.SymmetricKey)).Status);

            // /either answers both a sealed body and a plain one.
            Assert.Equal("{\"e\":4}", Request("POST", "/either", CryptoHeaders("Symmetric", now), Sealed("{\"e\":4}", ValdaZaCrypto.SymmetricKey)).Body);
            Assert.Equal("{\"e\":5}", Request("POST", "/either", "", new StringContent("{\"e\":5}", Encoding.UTF8, "application/json")).Body);
        }
    }
}
