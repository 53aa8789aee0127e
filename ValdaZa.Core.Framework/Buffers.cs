using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;

namespace ValdaZa.Core.Framework
{
    public static class StringBuilderPool
    {
        private const int MaxPooled = 64;
        private const int MaxCapacity = 64 * 1024;
        private static readonly ConcurrentBag<StringBuilder> _pool = new ConcurrentBag<StringBuilder>();

        public static StringBuilder Take()
        {
            StringBuilder sb;
            return _pool.TryTake(out sb) ? sb : new StringBuilder(512);
        }

        public static void Release(ref StringBuilder sb)
        {
            if (sb == null)
                return;
            if (sb.Capacity <= MaxCapacity && _pool.Count < MaxPooled)
            {
                sb.Clear();
                _pool.Add(sb);
            }
            sb = null;
        }

        public static string ToString(ref StringBuilder sb)
        {
            string text = sb.ToString();
            Release(ref sb);
            return text;
        }
    }

    /// <summary>
    /// Hands out byte buffers. A released buffer is left to the collector rather than reused, so
    /// a late reader of a released buffer never sees another owner's bytes.
    /// </summary>
    public static class ByteBufferPool
    {
        public static SafeBuffer Take(int size)
        {
            return new SafeBuffer(size);
        }

        public static void Release(ref SafeBuffer buffer)
        {
            buffer = null;
        }

        public static void Exchange(ref SafeBuffer buffer, int size)
        {
            Release(ref buffer);
            buffer = Take(size);
        }

        /// <summary>
        /// Grows the buffer to size bytes, or to twice its capacity when size is -1, keeping the held bytes.
        /// </summary>
        public static void Extend(ref SafeBuffer buffer, int size)
        {
            var bigger = Take(size == -1 ? buffer.Capacity * 2 : size);
            bigger.Write(buffer.Value, 0, buffer.Position);
            Release(ref buffer);
            buffer = bigger;
        }
    }

    /// <summary>
    /// A byte array of which the first Position bytes are held data.
    /// </summary>
    public class SafeBuffer
    {
        public byte[] Value;
        public int Position;

        public SafeBuffer(int capacity)
        {
            Value = new byte[capacity];
        }

        public int Capacity { get { return Value.Length; } }

        public int WriteAvailable { get { return Value.Length - Position; } }

        public void Write(byte[] bytes, int offset, int count)
        {
            if (count > WriteAvailable)
                Array.Resize(ref Value, Math.Max(Value.Length * 2, Position + count));
            Buffer.BlockCopy(bytes, offset, Value, Position, count);
            Position += count;
        }

        /// <summary>
        /// Reads at most count bytes (never more than the free space) from the stream; returns the count read.
        /// </summary>
        public int ReadFrom(Stream stream, int count, bool fully)
        {
            int total = 0;
            count = Math.Min(count, WriteAvailable);
            do
            {
                int read = stream.Read(Value, Position, count - total);
                if (read <= 0) break;
                Position += read;
                total += read;
            } while (fully && total < count);
            return total;
        }

        public void WriteTo(Stream stream, int count, bool consume)
        {
            stream.Write(Value, 0, count);
            if (consume) Compacting(count);
        }

        public void WriteTo(byte[] buffer, int offset, int count, bool consume)
        {
            Buffer.BlockCopy(Value, 0, buffer, offset, count);
            if (consume) Compacting(count);
        }

        public byte[] GetBytes(int count, bool consume)
        {
            var bytes = new byte[count];
            WriteTo(bytes, 0, count, consume);
            return bytes;
        }

        /// <summary>
        /// Drops the first count bytes and moves the rest to the front.
        /// </summary>
        public void Compacting(int count)
        {
            count = Math.Min(count, Position);
            Buffer.BlockCopy(Value, count, Value, 0, Position - count);
            Position -= count;
        }

        /// <summary>
        /// The text up to and with the delimiter, removed from the buffer; null until a delimiter arrives.
        /// </summary>
        public string TokenString(byte delimiter)
        {
            int index = Array.IndexOf(Value, delimiter, 0, Position);
            if (index < 0)
                return null;
            string token = Encoding.UTF8.GetString(Value, 0, index + 1);
            Compacting(index + 1);
            return token;
        }

        /// <summary>
        /// The text after the first skip bytes and before the delimiter; all of it up to the
        /// delimiter leaves the buffer. Null until a delimiter arrives.
        /// </summary>
        public string TokenString(int skip, byte delimiter)
        {
            if (Position <= skip)
                return null;
            int index = Array.IndexOf(Value, delimiter, skip, Position - skip);
            if (index < 0)
                return null;
            string token = Encoding.UTF8.GetString(Value, skip, index - skip);
            Compacting(index + 1);
            return token;
        }

        public override string ToString()
        {
            return Encoding.UTF8.GetString(Value, 0, Position);
        }
    }
}
