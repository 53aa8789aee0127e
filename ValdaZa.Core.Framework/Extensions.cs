/*
 * Extension helpers used across the framework for text conversion, strings, collections, gzip,
 * files and reading streams. Many of them turn null input into an empty or default result rather
 * than throwing, so calls can be chained on configuration values and header text. vSafe and
 * vIsEmpty are the building blocks the others reuse. The stream readers work byte by byte on any
 * Stream, and vReadBlock is built on the counted vWriteTo.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace ValdaZa.Core.Framework
{
    public static class ValdaZaExtensions
    {
        #region Objects

        /// <summary>
        /// Does nothing on null and swallows any exception from Dispose, so cleanup that follows
        /// still runs.
        /// </summary>
        public static void SafeDispose(this IDisposable obj)
        {
            try
            {
                if (obj != null)
                    obj.Dispose();
            }
            catch
            {
            }
        }

        public static void ThrowIfNull(this object obj, string name)
        {
            if (obj == null)
                throw new ArgumentNullException(name);
        }

        public static void ThrowIfEmpty(this string value, string name)
        {
            if (string.IsNullOrEmpty(value))
                throw new ArgumentException("The value cannot be empty.", name);
        }

        /// <summary>
        /// Marks a value as deliberately unused.
        /// </summary>
        public static void UnUsed(this object obj)
        {
        }

        public static bool vIsNull(this object obj) { return obj == null; }

        public static bool vIsNotNull(this object obj) { return obj != null; }

        public static bool vIsTrue(this object value)
        {
            // A bool is taken as it is. Any other value is judged by its text, so "TRUE", " yes "
            // or the number 1 count as true, and everything else, null included, is false.
            if (value is bool)
                return (bool)value;
            string text = value.vSafe().Trim();
            return text.Equals("true", StringComparison.OrdinalIgnoreCase) || text == "1" || text.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }

        public static TResult vIfNotNull<T, TResult>(this T obj, Func<T, TResult> selector, TResult defaultValue) where T : class
        {
            return obj != null ? selector(obj) : defaultValue;
        }

        public static T vAs<T>(this object obj)
        {
            // Returns default(T) instead of throwing when obj is null or of another type; for a
            // value type T that default is zero, not null.
            return obj is T ? (T)obj : default(T);
        }

        public static bool vIsTypeOf<T>(this Type type)
        {
            // True for T itself, its subtypes and its implementers; a null type gives false.
            return typeof(T).IsAssignableFrom(type);
        }

        public static object vCreateInstance(this Type type)
        {
            return type == null ? null : Activator.CreateInstance(type);
        }

        /// <summary>
        /// Converts text to T (numbers, enums, booleans, dates...); null, empty or unconvertible text gives defaultValue.
        /// </summary>
        public static T vConvert<T>(this string value, T defaultValue)
        {
            // Empty text never converts, so even a string target gets defaultValue for "".
            if (string.IsNullOrEmpty(value))
                return defaultValue;
            // String and object targets receive the text untrimmed, while the other types get it
            // trimmed below.
            if (typeof(T) == typeof(string) || typeof(T) == typeof(object))
                return (T)(object)value;
            try
            {
                // Nullable targets convert to their underlying type, so int? from "5" gives 5.
                Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                // Booleans go through vIsTrue, so any text other than true, 1 or yes gives false
                // rather than defaultValue.
                if (type == typeof(bool))
                    return (T)(object)value.vIsTrue();
                // Uses the invariant culture, so "1.5" parses the same on every machine. Text the
                // converter rejects falls back to defaultValue through the catch.
                return (T)TypeDescriptor.GetConverter(type).ConvertFromString(null, CultureInfo.InvariantCulture, value.Trim());
            }
            catch
            {
                return defaultValue;
            }
        }

        public static T vToNumber<T>(this string value, T defaultValue, int radix)
        {
            try
            {
                // Parses in the given radix and then narrows to T: "ff" with radix 16 gives 255. A
                // value too big for T throws in ChangeType and gives defaultValue.
                return value.vIsEmpty() ? defaultValue : (T)Convert.ChangeType(Convert.ToInt64(value.Trim(), radix), typeof(T));
            }
            catch
            {
                return defaultValue;
            }
        }

        public static string vToString(this Exception ex)
        {
            var sb = new StringBuilder();
            // Walks the InnerException chain from the outermost exception inward, writing the
            // type, message and stack trace of each.
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (e != ex)
                    sb.AppendLine("---> Inner exception");
                sb.AppendLine(e.GetType().FullName + ": " + e.Message);
                sb.AppendLine(e.StackTrace);
            }
            return sb.ToString();
        }

        #endregion

        #region Safe values

        public static string vSafe(this string value) { return value ?? string.Empty; }

        /// <summary>
        /// Unlike the one-argument form, this one also gives the default for empty text.
        /// </summary>
        public static string vSafe(this string value, string defaultValue) { return string.IsNullOrEmpty(value) ? defaultValue : value; }

        /// <summary>
        /// Text that is not a number also gives the default.
        /// </summary>
        public static int vSafe(this string value, int defaultValue) { return value.vConvert(defaultValue); }

        public static string vSafe(this object value) { return value == null ? string.Empty : value.ToString(); }

        public static byte[] vSafe(this byte[] value) { return value ?? ECConst.EmptyByteArray; }

        public static long vSafe(this long? value, long defaultValue) { return value ?? defaultValue; }

        #endregion

        #region Strings

        public static bool vIsEmpty(this string value) { return string.IsNullOrEmpty(value); }

        public static bool vIsNotEmpty(this string value) { return !string.IsNullOrEmpty(value); }

        public static bool vIsEquals(this string value, string other)
        {
            // Ordinal comparison that ignores case; two nulls count as equal.
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }

        public static bool vIsEquals(this string value, string[] others)
        {
            // Throws when others is null.
            return others.Any(o => value.vIsEquals(o));
        }

        /// <summary>
        /// string.Format without failing: a null format gives empty text and no arguments leave the text as it is.
        /// </summary>
        public static string vFormat(this string format, params object[] args)
        {
            if (format == null)
                return string.Empty;
            // With no arguments the text is returned unformatted, so braces in it need no
            // escaping. With arguments, string.Format runs as usual and throws FormatException on
            // a malformed format.
            return args == null || args.Length == 0 ? format : string.Format(format, args);
        }

        public static string FormatString(this string format, params object[] args)
        {
            return format.vFormat(args);
        }

        public static string vBuildString(this string value, params object[] values)
        {
            // The values are joined with no separator, and a null value adds nothing.
            return value + string.Concat(values);
        }

        public static StringBuilder AppendLine(this StringBuilder sb, string format, params object[] args)
        {
            return sb.AppendLine(format.vFormat(args));
        }

        public static string vTrim(this string value) { return value == null ? string.Empty : value.Trim(); }

        public static string vToLower(this string value) { return value == null ? string.Empty : value.ToLowerInvariant(); }

        /// <summary>
        /// Trims white space first and then every leading and trailing double quote, so ' "a" '
        /// gives a.
        /// </summary>
        public static string vTrimQuote(this string value) { return value == null ? null : value.Trim().Trim('"'); }

        public static string vSubstring(this string value, int startIndex)
        {
            // A start at or past the end gives empty text; a negative start still throws from
            // Substring.
            return value == null || startIndex >= value.Length ? string.Empty : value.Substring(startIndex);
        }

        public static string[] vSplit(this string value, char separator, SplitOptions options)
        {
            // Null splits into one empty entry, which RemoveEmptyEntries drops. Trimming runs
            // before the empty test, so " , a" with both flags gives [a].
            IEnumerable<string> parts = value.vSafe().Split(separator);
            if ((options & SplitOptions.SplitWithTrimming) != 0)
                parts = parts.Select(p => p.Trim());
            if ((options & SplitOptions.RemoveEmptyEntries) != 0)
                parts = parts.Where(p => p.Length > 0);
            return parts.ToArray();
        }

        /// <summary>
        /// "a:b:c" split on ':' gives ["a", "b:c"]; text without the separator gives one element.
        /// </summary>
        public static string[] vSplitOnFirst(this string value, char separator)
        {
            return value.vSafe().Split(new[] { separator }, 2);
        }

        public static string vAppendStart(this string value, char start)
        {
            value = value.vSafe();
            // Adds the character only when it is missing: "path" with '/' gives "/path", and null
            // gives the character alone.
            return value.StartsWith(start.ToString()) ? value : start + value;
        }

        // Not through System.Web's HttpUtility: under Mono, in an AppDomain other than the first,
        // it swaps the configuration system and appSettings then read empty.
        public static string vDecodeURL(this string value) { return Uri.UnescapeDataString(value.vSafe().Replace('+', ' ')); }

        public static NameValueCollection vParseQueryString(this string query)
        {
            var values = new NameValueCollection();
            // The leading '?' is dropped and empty pairs between '&' signs are skipped. A name
            // without '=' gets an empty value, and a repeated name keeps all its values, so
            // "?a=1&b&a=2" gives a as "1,2" and b as "".
            foreach (var pair in query.vSafe().TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var nameValue = pair.vSplitOnFirst('=');
                // Each side is decoded only after the split, so an encoded %3D stays part of the
                // value.
                values.Add(nameValue[0].vDecodeURL(), nameValue.Length > 1 ? nameValue[1].vDecodeURL() : string.Empty);
            }
            return values;
        }

        public static byte[] vToByteArray(this string value) { return Encoding.UTF8.GetBytes(value.vSafe()); }

        /// <summary>
        /// Fills "{name}" placeholders from the values.
        /// </summary>
        public static string vResolve(this string value, HashDictionary<object> values)
        {
            // Each placeholder is replaced with a case-sensitive text match. Placeholders with no
            // matching key stay in the text, and null values fill in as empty.
            foreach (var kv in values)
                value = value.Replace("{" + kv.Key + "}", kv.Value.vSafe());
            return value;
        }

        #endregion

        #region Collections

        public static void vForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            if (items == null)
                return;
            foreach (var item in items)
                action(item);
        }

        /// <summary>
        /// Null counts as zero.
        /// </summary>
        public static int vCount<T>(this IEnumerable<T> items) { return items == null ? 0 : items.Count(); }

        public static IEnumerable<TResult> vSelect<T, TResult>(this IEnumerable<T> items, Func<T, TResult> selector)
        {
            return items == null ? Enumerable.Empty<TResult>() : items.Select(selector);
        }

        public static TValue vGetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> map, TKey key, Func<TKey, TValue> create)
        {
            TValue value;
            // create runs only for a missing key. A key that is present with a null or default
            // value is returned as it is.
            if (!map.TryGetValue(key, out value))
                map[key] = value = create(key);
            return value;
        }

        public static byte[] vExtract(this byte[] bytes, int offset, int count)
        {
            // Throws from BlockCopy when offset plus count runs past the end of the array.
            var part = new byte[count];
            Buffer.BlockCopy(bytes, offset, part, 0, count);
            return part;
        }

        /// <summary>
        /// Reads big-endian (network order) bytes as a number.
        /// </summary>
        public static int vToLittleEndian(this byte[] bytes)
        {
            // Each byte shifts the running value one byte left, so {0x01, 0x02} gives 258. Past
            // four bytes, only the last four remain.
            int value = 0;
            foreach (var b in bytes)
                value = (value << 8) | b;
            return value;
        }

        #endregion

        #region Compression

        public static byte[] vCompress(this byte[] bytes)
        {
            using (var output = new MemoryStream())
            {
                // The gzip stream leaves output open and must be disposed before ToArray, because
                // disposing writes the final block and the trailer.
                using (var gzip = new GZipStream(output, CompressionMode.Compress, true))
                    gzip.Write(bytes, 0, bytes.Length);
                return output.ToArray();
            }
        }

        public static byte[] vDecompress(this byte[] bytes)
        {
            using (var output = new MemoryStream())
            {
                new MemoryStream(bytes).vDecompress(output);
                return output.ToArray();
            }
        }

        public static void vDecompress(this Stream compressed, Stream target)
        {
            // The compressed stream stays open for the caller.
            using (var gzip = new GZipStream(compressed, CompressionMode.Decompress, true))
                gzip.CopyTo(target);
        }

        #endregion

        #region Files

        public static string vAdjustPath(this string path, string baseDir)
        {
            // A relative path is taken from baseDir, and GetFullPath resolves any ".." parts; a
            // rooted path ignores baseDir.
            return Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(baseDir, path));
        }

        /// <summary>
        /// The path itself when no file has it, else the first of "path.1", "path.2"... that is free.
        /// </summary>
        public static string vIndexPath(this string path)
        {
            string candidate = path;
            // Counts up from 1. With "log.txt" and "log.txt.1" present it returns "log.txt.2".
            for (int i = 1; File.Exists(candidate); i++)
                candidate = path + "." + i;
            return candidate;
        }

        public static void vMoveFile(this string source, string target, bool overwrite)
        {
            // Without overwrite, File.Move throws when the target already exists.
            if (overwrite && File.Exists(target))
                File.Delete(target);
            File.Move(source, target);
        }

        public static void vDeleteFile(this string path)
        {
            // Any failure to delete is ignored.
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }

        public static long vGetFileSize(this string path)
        {
            var info = new FileInfo(path);
            // A missing file has size 0, the same as an empty file.
            return info.Exists ? info.Length : 0;
        }

        public static void vWriteFileTo(this string path, Stream target)
        {
            using (var file = File.OpenRead(path))
                file.CopyTo(target);
        }

        public static void vWriteFileWithCompressionTo(this string path, Stream target, CompressionType type)
        {
            // None copies the file bytes unchanged. GZip wraps target in a gzip stream that is
            // left open, so target stays usable afterwards.
            if (type == CompressionType.None)
            {
                path.vWriteFileTo(target);
                return;
            }
            using (var gzip = new GZipStream(target, CompressionMode.Compress, true))
                path.vWriteFileTo(gzip);
        }

        #endregion

        #region Streams

        /// <summary>
        /// Copies the rest of the stream; flush flushes the target after.
        /// </summary>
        public static void vWriteTo(this Stream source, Stream target, bool flush)
        {
            // Copies from the current position of the source to its end.
            source.CopyTo(target);
            if (flush)
                target.Flush();
        }

        /// <summary>
        /// Copies exactly count bytes; throws EndOfStreamException when the source ends first.
        /// </summary>
        public static void vWriteTo(this Stream source, Stream target, long count, bool flush)
        {
            // The buffer is sized to count, capped at 81920 bytes and at least 1, so a small block
            // does not allocate 80 KB. A count of 0 or less writes nothing.
            var buffer = new byte[(int)Math.Min(81920, Math.Max(count, 1))];
            while (count > 0)
            {
                int read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
                if (read <= 0)
                    throw new EndOfStreamException();
                target.Write(buffer, 0, read);
                count -= read;
            }
            if (flush)
                target.Flush();
        }

        /// <summary>
        /// A line without its CR LF; null when the stream ends before any byte.
        /// </summary>
        public static string vReadLine(this Stream stream, Encoding encoding)
        {
            var bytes = new MemoryStream();
            int b;
            // Reads one byte at a time, so no byte past the line is taken from the stream and the
            // caller can go on reading what follows.
            while ((b = stream.ReadByte()) != -1 && b != '\n')
                bytes.WriteByte((byte)b);
            // A last line without a line feed is still returned. Null comes only from an empty
            // tail, so a blank line gives empty text.
            if (b == -1 && bytes.Length == 0)
                return null;
            int length = (int)bytes.Length;
            // Only a CR directly before the LF is dropped; the LF itself never enters the buffer.
            if (length > 0 && bytes.GetBuffer()[length - 1] == '\r')
                length--;
            return encoding.GetString(bytes.GetBuffer(), 0, length);
        }

        public static string vReadBlock(this Stream stream, int count, Encoding encoding)
        {
            using (var bytes = new MemoryStream())
            {
                // Throws EndOfStreamException when fewer than count bytes arrive.
                stream.vWriteTo(bytes, count, false);
                return encoding.GetString(bytes.GetBuffer(), 0, (int)bytes.Length);
            }
        }

        /// <summary>
        /// Reads bytes through the filter, which gives the byte to keep or a negative number to stop.
        /// </summary>
        public static string vReadUntil(this Stream stream, Func<int, int> filter, Encoding encoding)
        {
            var bytes = new MemoryStream();
            int b;
            // The filter may map bytes as well as stop the read. A negative result ends the read
            // without keeping that byte, and so does the end of the stream.
            while ((b = stream.ReadByte()) != -1 && (b = filter(b)) >= 0)
                bytes.WriteByte((byte)b);
            return encoding.GetString(bytes.GetBuffer(), 0, (int)bytes.Length);
        }

        /// <summary>
        /// Skips bytes until one matches; false when the stream ends first.
        /// </summary>
        public static bool vSkipUntil(this Stream stream, Predicate<int> filter)
        {
            int b;
            while ((b = stream.ReadByte()) != -1)
            {
                // The matching byte is consumed, so the next read starts after it.
                if (filter(b))
                    return true;
            }
            return false;
        }

        #endregion
    }
}
