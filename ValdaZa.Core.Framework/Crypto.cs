/*
 * Seals and opens data with AES under keys derived from the appSettings CryptoKey, and turns
 * encrypted HTTP requests back into plain ones. DeriveKey hashes a purpose label together with the
 * secret. This gives vEncryptMAC ("enc"), its HMAC ("mac") and request bodies ("aes") three
 * different keys from one setting. Encrypt and Decrypt share one layout: a 16-byte IV followed by
 * cipher text. vEncryptMAC extends that layout with a 32-byte tag, and
 * ValdaZaCryptoHttpRequestMessage reads it from base64 request bodies. HttpCryptoUriExtensions
 * decides from path prefixes in appSettings which requests must, or may, come encrypted.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ValdaZa.Core.Framework
{
    /// <summary>
    /// Parsed case-insensitively by name from the X-Crypto-Type header. A missing header counts as
    /// PlainText, while None given as a header value is refused.
    /// </summary>
    public enum HttpCryptoType
    {
        None,
        PlainText,
        Symmetric,
        RsaAndSymmetric
    }

    /// <summary>
    /// Why DecryptRequest gave up: bad type or time text, a time outside the allowed window, a
    /// certificate or key header that failed, or a body that would not decrypt.
    /// </summary>
    public enum HttpCryptoFail
    {
        InvalidCertificate,
        FormatException,
        ExpiredRequest,
        InvalidCryptoFormat
    }

    /// <summary>
    /// Shared-key encryption of the framework. The key is the appSettings value "CryptoKey".
    /// </summary>
    public static class ValdaZaCrypto
    {
        /// <summary>
        /// Returns 32 bytes, the SHA-256 of "purpose:secret", which is the right size for both an
        /// AES-256 key and an HMAC-SHA256 key. Throws when the setting is missing or empty.
        /// </summary>
        private static byte[] DeriveKey(string purpose)
        {
            var secret = AppConfig.GetValue("CryptoKey");
            if (secret.vIsEmpty())
                throw new InvalidOperationException("appSettings has no CryptoKey.");
            using (var sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(purpose + ":" + secret));
        }

        /// <summary>
        /// AES-CBC with a random IV: IV followed by the cipher text.
        /// </summary>
        public static byte[] Encrypt(byte[] plain, byte[] key)
        {
            // Aes.Create defaults to CBC with PKCS7 padding, so a 20-byte plain text gives 32
            // bytes of cipher and 48 bytes in all. A fresh IV on each call makes the same text
            // encrypt differently every time.
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.GenerateIV();
                using (var encryptor = aes.CreateEncryptor())
                {
                    var cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    return aes.IV.Concat(cipher).ToArray();
                }
            }
        }

        /// <summary>
        /// Takes the first 16 bytes as the IV and decrypts the rest. A wrong key or damaged bytes
        /// can surface as a CryptographicException when the padding does not check out.
        /// </summary>
        public static byte[] Decrypt(byte[] data, byte[] key)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = data.vExtract(0, 16);
                using (var decryptor = aes.CreateDecryptor())
                    return decryptor.TransformFinalBlock(data, 16, data.Length - 16);
            }
        }

        /// <summary>
        /// Derived anew on each read under the purpose "aes", so it differs from the keys used by
        /// vEncryptMAC.
        /// </summary>
        public static byte[] SymmetricKey { get { return DeriveKey("aes"); } }

        /// <summary>
        /// Base64 of IV, cipher text and an HMAC-SHA256 over both: no space, brace or percent sign.
        /// </summary>
        public static string vEncryptMAC(this string text)
        {
            // Null text is sealed as empty text.
            var sealedBytes = Encrypt(Encoding.UTF8.GetBytes(text.vSafe()), DeriveKey("enc"));
            // The tag covers both IV and cipher text, so the decoded output is 16 bytes, then the
            // cipher, then 32 bytes.
            using (var hmac = new HMACSHA256(DeriveKey("mac")))
                return Convert.ToBase64String(sealedBytes.Concat(hmac.ComputeHash(sealedBytes)).ToArray());
        }

        /// <summary>
        /// The text as element 0; throws CryptographicException when the input was altered or is not ours.
        /// </summary>
        public static string[] vDecryptMAC(this string text, ErrDisplayType errDisplayType)
        {
            byte[] data;
            try
            {
                // Null text reads as empty, which decodes to no bytes and then fails the length
                // check rather than the parse.
                data = Convert.FromBase64String(text.vSafe());
            }
            catch (FormatException ex)
            {
                throw new CryptographicException("The encrypted text is malformed.", ex);
            }
            // The minimum is an IV, one cipher block and the 32-byte tag: 64 bytes.
            if (data.Length < 16 + 16 + 32)
                throw new CryptographicException("The encrypted text is too short.");

            // Everything except the last 32 bytes is the IV and cipher text that the tag was
            // computed over.
            var sealedBytes = data.vExtract(0, data.Length - 32);
            using (var hmac = new HMACSHA256(DeriveKey("mac")))
            {
                var mac = hmac.ComputeHash(sealedBytes);
                // All 32 bytes are compared by OR-ing their differences instead of stopping at the
                // first mismatch, so the time taken does not depend on how many leading bytes
                // matched.
                int diff = 0;
                for (int i = 0; i < 32; i++)
                    diff |= mac[i] ^ data[sealedBytes.Length + i];
                if (diff != 0)
                    throw new CryptographicException("The encrypted text failed its authentication.");
            }
            // The cipher text is decrypted only after the tag checks out, and with the same "enc"
            // key that vEncryptMAC used.
            return new[] { Encoding.UTF8.GetString(Decrypt(sealedBytes, DeriveKey("enc"))) };
        }
    }

    /// <summary>
    /// Decrypts an HTTP request body. The request names its crypto type in "X-Crypto-Type" and its
    /// time (UTC, round-trip format) in "X-Crypto-Time". Symmetric bodies are base64 of IV and AES
    /// cipher text under the CryptoKey; RsaAndSymmetric bodies use an AES key of their own, sent
    /// RSA-encrypted (OAEP) for the server certificate (appSettings CryptoCertificateFile and
    /// CryptoCertificatePassword) in "X-Crypto-Key". Requests older than CryptoExpireSeconds
    /// (default 300) are expired.
    /// </summary>
    public class ValdaZaCryptoHttpRequestMessage
    {
        public const string TypeHeader = "X-Crypto-Type";
        public const string TimeHeader = "X-Crypto-Time";
        public const string KeyHeader = "X-Crypto-Key";

        /// <summary>
        /// When IsFailed is true, Request stays null. FailReason means something only then, since
        /// its default value is InvalidCertificate.
        /// </summary>
        public bool IsFailed { get; private set; }
        public HttpCryptoType Type { get; private set; }
        public HttpCryptoFail FailReason { get; private set; }
        public HttpRequestMessage Request { get; private set; }

        private static ValdaZaCryptoHttpRequestMessage Fail(HttpCryptoType type, HttpCryptoFail reason)
        {
            return new ValdaZaCryptoHttpRequestMessage { IsFailed = true, Type = type, FailReason = reason };
        }

        private static string Header(HttpRequestMessage request, string name)
        {
            // Returns the first value of the header, or null when the header is absent.
            return request.Headers.Contains(name) ? request.Headers.GetValues(name).FirstOrDefault() : null;
        }

        public static ValdaZaCryptoHttpRequestMessage DecryptRequest(HttpRequestMessage request)
        {
            // With no type header the request is plain and is passed on unchanged.
            var typeName = Header(request, TypeHeader);
            if (typeName.vIsEmpty())
                return new ValdaZaCryptoHttpRequestMessage { Type = HttpCryptoType.PlainText, Request = request };

            HttpCryptoType type;
            if (!Enum.TryParse(typeName, true, out type) || type == HttpCryptoType.None)
                return Fail(HttpCryptoType.None, HttpCryptoFail.FormatException);
            // A request declared PlainText skips the time check as well.
            if (type == HttpCryptoType.PlainText)
                return new ValdaZaCryptoHttpRequestMessage { Type = type, Request = request };

            DateTime sentAt;
            // RoundtripKind keeps a Z or an offset in the header. A time written with neither is
            // taken as server local time by ToUniversalTime below.
            if (!DateTime.TryParse(Header(request, TimeHeader), null, System.Globalization.DateTimeStyles.RoundtripKind, out sentAt))
                return Fail(type, HttpCryptoFail.FormatException);
            // The window works both ways: with the default of 300, a time 400 seconds in the past
            // or in the future both fail.
            if (Math.Abs((DateTime.UtcNow - sentAt.ToUniversalTime()).TotalSeconds) > AppConfig.GetValue("CryptoExpireSeconds", 300))
                return Fail(type, HttpCryptoFail.ExpiredRequest);

            // Symmetric requests use the shared key. RsaAndSymmetric requests replace it with the
            // key the client sent.
            byte[] key = ValdaZaCrypto.SymmetricKey;
            if (type == HttpCryptoType.RsaAndSymmetric)
            {
                try
                {
                    // The certificate is loaded from file on every request. Any failure here,
                    // including bad base64 in the key header, is reported as InvalidCertificate.
                    var certificate = new X509Certificate2(Path.Combine(AppConfig.BaseDir, AppConfig.GetValue("CryptoCertificateFile").vSafe()), AppConfig.GetValue("CryptoCertificatePassword"));
                    using (var rsa = certificate.GetRSAPrivateKey())
                        key = rsa.Decrypt(Convert.FromBase64String(Header(request, KeyHeader).vSafe()), RSAEncryptionPadding.OaepSHA1);
                }
                catch (Exception)
                {
                    return Fail(type, HttpCryptoFail.InvalidCertificate);
                }
            }

            try
            {
                // The body is read synchronously through .Result and must be base64 text. Bad
                // base64, a wrong key or broken padding all end as InvalidCryptoFormat.
                var plain = ValdaZaCrypto.Decrypt(Convert.FromBase64String(request.Content.ReadAsStringAsync().Result.Trim()), key);
                // The new message keeps the method and URI but none of the request headers; only
                // the content headers are copied below.
                var decrypted = new HttpRequestMessage(request.Method, request.RequestUri) { Content = new ByteArrayContent(plain) };
                // Content-Length is skipped because the plain body has a different length, which
                // ByteArrayContent works out itself.
                foreach (var header in request.Content.Headers.Where(h => h.Key != "Content-Length"))
                    decrypted.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                return new ValdaZaCryptoHttpRequestMessage { Type = type, Request = decrypted };
            }
            catch (Exception)
            {
                return Fail(type, HttpCryptoFail.InvalidCryptoFormat);
            }
        }
    }

    public static class HttpCryptoUriExtensions
    {
        private static bool Matches(Uri uri, string settingName)
        {
            // A null URI never matches, because the split below drops empty prefixes.
            var path = uri == null ? string.Empty : uri.AbsolutePath;
            // The setting is a comma-separated list of path prefixes, compared case-insensitively.
            // This is a plain prefix test, so "/api/pay" also matches "/api/payment". A missing
            // setting matches nothing.
            return AppConfig.GetValue(settingName).vSplit(',', SplitOptions.SplitWithTrimming | SplitOptions.RemoveEmptyEntries)
                .Any(prefix => path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Paths under a prefix of appSettings "EncryptedUris" must come encrypted.
        /// </summary>
        public static bool IsEncryptedUri(this Uri uri)
        {
            return Matches(uri, "EncryptedUris");
        }

        /// <summary>
        /// Paths under a prefix of appSettings "ValidateEncryptedUris" may come encrypted or plain.
        /// </summary>
        public static bool IsValidateEncryptedUri(this Uri uri)
        {
            return Matches(uri, "ValidateEncryptedUris");
        }
    }
}
