/*
 * Defines the packet base class and helpers for a text protocol where a line holds a command and
 * space-separated parameters, with reserved characters percent-escaped and a final '{n}' parameter
 * announcing n bytes to follow. Parse splits a received line into Command and Parameters and flags
 * such a block; the Create overloads build TCP_SendPacket or TCP_FixedPacket instances; the '<'
 * operators append values, escaping them when Type is TEXT. Read and write members throw
 * InvalidOperationException unless a subclass supports them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace ValdaZa.Core.Framework
{
    /// <summary>
    /// Represents special constant NET_BYTE size.
    /// </summary>
    public struct TCP_NetByteSize
    {
        /// <summary>
        /// Written by the '&lt;' operator as '{Size}', which Parse recognises through SizeRegex on
        /// the receiving side.
        /// </summary>
        public int Size;

        private TCP_NetByteSize(int size)
        {
            this.Size = size;
        }

        public static TCP_NetByteSize Create(int size)
        {
            return new TCP_NetByteSize(size);
        }

        public static TCP_NetByteSize Create(long size)
        {
            return new TCP_NetByteSize((int)size);
        }
    }

    /// <summary>
    /// Represents NET packet.
    /// </summary>
    public abstract class TCP_NetPacket : Disposable, ICloneable
    {
        public string Command { get; internal set; }

        public ENUM_NETPACKET_TYPE Type { get; set; }
        /// <summary>
        /// How many bytes of the packet have already been placed into send buffers; BeginSend
        /// advances it and the base WriteTo reads from it.
        /// </summary>
        public int Offset { get; set; }

        public Stream Stream;
        public List<string> Parameters;
        /// <summary>
        /// Set by Parse when the last parameter is a '{n}' size, meaning n more bytes follow the
        /// line.
        /// </summary>
        internal bool HasNextReadBlock;

        public abstract int Size { get; }

        protected TCP_NetPacket() { }

        protected override void Dispose(bool bManaged)
        {
            if (Stream != null)
            {
                this.Stream.Dispose();
                this.Stream = null;
            }

            base.Dispose(bManaged);
        }

        public virtual bool CanRead()
        {
            return false;
        }

        //TCP_SendPacket
        public virtual bool CanWrite()
        {
            return false;
        }

        public virtual byte[] GetBuffer()
        {
            throw new InvalidOperationException();
        }

        public virtual bool Read<T>(out T value)
        {
            throw new InvalidOperationException();
        }

        public virtual void Write(string value)
        {
            throw new InvalidOperationException();
        }

        public virtual void Write(byte[] bytes, int offset = 0, int length = -1)
        {
            throw new InvalidOperationException();
        }

        public virtual void WriteTo(SafeBuffer buffer, int nPacketSize)
        {
            // Copies nPacketSize bytes starting at Offset; the caller advances Offset afterwards.
            buffer.Write(this.GetBuffer(), this.Offset, nPacketSize);
        }

        public virtual TCP_NetPacket Clone()
        {
            throw new InvalidOperationException();
        }

        object ICloneable.Clone()
        {
            return Clone();
        }

        #region operator

        /// <summary>
        /// Each '&lt;' appends a value and returns the packet so appends can be chained; the
        /// language requires a matching '&gt;' for each, and those all throw.
        /// </summary>
        public static TCP_NetPacket operator <(TCP_NetPacket packet, byte[] value)
        {
            packet.Write(value.vSafe(), 0, -1);
            return packet;
        }

        public static TCP_NetPacket operator <(TCP_NetPacket packet, string value)
        {
            // Only TEXT packets escape their values, so a space inside a value cannot be read as a
            // separator.
            packet.Write(packet.Type != ENUM_NETPACKET_TYPE.TEXT ? value.vSafe() : TCP_NetPacket.Escape(value.vSafe()));
            return packet;
        }

        public static TCP_NetPacket operator <(TCP_NetPacket packet, DateTime value)
        {
            packet.Write(packet.Type != ENUM_NETPACKET_TYPE.TEXT ? value.vSafe() : TCP_NetPacket.Escape(value.vSafe()));
            return packet;
        }

        public static TCP_NetPacket operator <(TCP_NetPacket packet, object value)
        {
            // Values of other types, and strings passed as objects, are escaped like strings.
            packet.Write(packet.Type != ENUM_NETPACKET_TYPE.TEXT ? value.vSafe() : TCP_NetPacket.Escape(value.vSafe()));
            return packet;
        }

        public static TCP_NetPacket operator <(TCP_NetPacket packet, TCP_NetPacket value)
        {
            // A nested packet goes in as one escaped text parameter, or as its raw first Size
            // bytes in other packet types.
            if (packet.Type == ENUM_NETPACKET_TYPE.TEXT)
            {
                packet.Write(TCP_NetPacket.Escape(value.vSafe()));
            }
            else
            {
                packet.Write(value.GetBuffer(), 0, value.Size);
            }
            return packet;
        }

        public static TCP_NetPacket operator <(TCP_NetPacket packet, TCP_NetByteSize value)
        {
            // Written through Write and not escaped, so the braces stay literal and the receiver's
            // SizeRegex can match.
            packet.Write(ECUtil.BuildString("{", value.Size, "}"));
            return packet;
        }

        public static TCP_NetPacket operator <(TCP_NetPacket packet, EndOfPacket value)
        {
            // Writes straight to Stream, bypassing Write, so no space goes before the line end;
            // Create("LOGIN") < "user" < TCP_NetByteSize.Create(5) < an EndOfPacket value produces
            // 'LOGIN user {5}' followed by CRLF.
            packet.Stream.Write(TCP_NetPacket.CRLF, 0, TCP_NetPacket.CRLF.Length);
            return packet;
        }

        public static TCP_NetPacket operator >(TCP_NetPacket packet, byte[] value)
        {
            throw new InvalidOperationException();
        }

        public static TCP_NetPacket operator >(TCP_NetPacket packet, string value)
        {
            throw new InvalidOperationException();
        }

        public static TCP_NetPacket operator >(TCP_NetPacket packet, DateTime value)
        {
            throw new InvalidOperationException();
        }

        public static TCP_NetPacket operator >(TCP_NetPacket packet, object value)
        {
            throw new InvalidOperationException();
        }

        public static TCP_NetPacket operator >(TCP_NetPacket packet, TCP_NetPacket value)
        {
            throw new InvalidOperationException();
        }

        public static TCP_NetPacket operator >(TCP_NetPacket packet, TCP_NetByteSize value)
        {
            throw new InvalidOperationException();
        }

        public static TCP_NetPacket operator >(TCP_NetPacket packet, EndOfPacket value)
        {
            throw new InvalidOperationException();
        }
        #endregion

        #region Constants
        // A new packet each time: a sent packet is disposed and cannot be sent again.
        public static TCP_NetPacket OK { get { return TCP_NetPacket.Create(Encoding.UTF8.GetBytes("OK\r\n"), ENUM_NETPACKET_TYPE.TEXT); } }
        #endregion

        #region Static Properties
        /// <summary>
        /// Matches a whole parameter of the form '{digits}', with spaces allowed inside the braces,
        /// and captures the digits.
        /// </summary>
        public static Regex SizeRegex = new Regex(@"^\{\s*(\d+)\s*\}$", RegexOptions.Compiled);

        public static byte[] SPACE = Encoding.UTF8.GetBytes(" ");
        public static byte[] CRLF = Encoding.UTF8.GetBytes("\r\n");

        /// <summary>
        /// Characters that would split or disturb a parameter; Escape replaces each with '%' and
        /// two characters built from its high and low four bits.
        /// </summary>
        private static HashSet<char> _escapeChars = new HashSet<char> { ' ', '\r', '\n', '%', '{', '}', ',' };
        #endregion

        #region Methods
        /// <summary>
        /// Splits command, not source; source only becomes the raw data of the resulting
        /// TCP_RecvPacket.
        /// </summary>
        public static TCP_NetPacket Parse(string command, string source, List<string> parameters = null)
        {
            command.ThrowIfEmpty("command");
            return TCP_NetPacket.Parse(command, new TCP_RecvPacket(source, parameters));
        }

        public static TCP_NetPacket Parse(string source, List<string> parameters = null)
        {
            source.ThrowIfEmpty("source");
            return TCP_NetPacket.Parse(source, new TCP_RecvPacket(source, parameters));
        }

        /// <summary>
        /// Walks the text once, splitting at space, CR and LF: the first piece becomes the
        /// upper-cased Command, later ones are unescaped into Parameters. 'LOGIN user {5}' with
        /// CRLF gives Command 'LOGIN' and parameters 'user' and '{5}', the CRLF counting as one
        /// separator; the last parameter then matches SizeRegex, becomes '5' and sets
        /// HasNextReadBlock.
        /// </summary>
        public static TCP_NetPacket Parse(string source, TCP_NetPacket packet)
        {
            bool isCrLf = false;
            int startIndex = 0;
            int lastStart = -1, lastLength = 0; // where the last parameter stands, still escaped

            int len = source.Length;
            for (int i = 0; i < len; i++)
            {
                if (source[i] == ' ' || source[i] == '\r' || source[i] == '\n')
                {
                    if (packet.Command == null)
                    {
                        packet.Command = source.Substring(0, i).ToUpper();
                    }
                    else
                    {
                        packet.Parameters.Add(TCP_NetPacket.Unescape(source, startIndex, i - startIndex));
                        lastStart = startIndex; lastLength = i - startIndex;
                    }

                    // A CR is taken together with the LF after it, so CRLF counts as one
                    // separator; a lone CR is a separator of its own.
                    if (source[i] == '\r' && i + 1 < len && source[i + 1] == '\n') i++;
                    if (source[i] == '\n') isCrLf = true;
                    startIndex = i + 1;
                }
            }

            // Without a line feed the text after the last separator is still pending: it becomes
            // the whole command when no separator was seen, as with 'PING', otherwise a final
            // parameter.
            if (!isCrLf)
            {
                if (string.IsNullOrEmpty(packet.Command))
                {
                    packet.Command = source.ToUpper();
                }
                else
                {
                    packet.Parameters.Add(TCP_NetPacket.Unescape(source, startIndex, len - startIndex));
                    lastStart = startIndex; lastLength = len - startIndex;
                }
            }

            if (packet.Parameters.Count > 0)
            {
                // Matched before unescaping, so an escaped "{5}" value is not taken for a size.
                Match match = SizeRegex.Match(lastStart >= 0 ? source.Substring(lastStart, lastLength) : packet.Parameters[packet.Parameters.Count - 1]);
                if (match.Success)
                {
                    packet.Parameters[packet.Parameters.Count - 1] = match.Groups[1].Value;
                    packet.HasNextReadBlock = true;
                }
            }

            return packet;
        }

        public static TCP_NetPacket Create(string command)
        {
            // The command is written first, so every later TEXT write is preceded by a space.
            TCP_NetPacket packet = TCP_NetPacket.Create(ENUM_NETPACKET_TYPE.TEXT);
            packet.Command = command;
            packet.Write(command);
            return packet;
        }

        public static TCP_NetPacket Create(string data, ENUM_NETPACKET_TYPE type)
        {
            TCP_NetPacket packet = new TCP_SendPacket(new MemoryPoolStream(data));
            // Moved to the end because a TCP_SendPacket's Size is its stream Position; left at 0
            // the packet would count as empty.
            packet.Stream.Position = packet.Stream.Length;
            packet.Type = type;
            return packet;
        }

        public static TCP_NetPacket Create(MemoryPoolStream stream, string command)
        {
            TCP_NetPacket packet = TCP_NetPacket.Create(stream, 0, ENUM_NETPACKET_TYPE.TEXT);
            packet.Command = command;
            packet.Write(command);
            return packet;
        }

        public static TCP_NetPacket Create(ENUM_NETPACKET_TYPE type)
        {
            return new TCP_SendPacket() { Type = type };
        }

        public static TCP_NetPacket Create(MemoryPoolStream stream, long position, ENUM_NETPACKET_TYPE type)
        {
            TCP_SendPacket packet = new TCP_SendPacket(stream);
            // Bytes before position count towards Size, and writing continues from there.
            stream.Position = position;
            packet.Type = type;
            return packet;
        }

        public static TCP_NetPacket Create(TCP_NetPacket src, ENUM_NETPACKET_TYPE type = ENUM_NETPACKET_TYPE.RAW)
        {
            // Wraps the first src.Size bytes of src's buffer in a TCP_SendPacket, so more can be
            // appended; RAW by default.
            return new TCP_SendPacket(src.GetBuffer(), src.Size) { Type = type };
        }

        public static TCP_NetPacket Create(byte[] bytes, ENUM_NETPACKET_TYPE type = ENUM_NETPACKET_TYPE.RAW)
        {
            // A fixed packet cannot be appended to, since TCP_FixedPacket does not override Write.
            return new TCP_FixedPacket(bytes, bytes.Length) { Type = type };
        }

        public static TCP_NetPacket Create(byte[] bytes, int length, ENUM_NETPACKET_TYPE type = ENUM_NETPACKET_TYPE.RAW)
        {
            return new TCP_FixedPacket(bytes, length) { Type = type };
        }

        public static string Escape(string src)
        {
            return TCP_NetPacket.Escape(src, 0, src.Length);
        }

        public static string Escape(string src, int offset, int length)
        {
            StringBuilder sb = StringBuilderPool.Take();
            for (int i = offset, count = offset + length; i < count; i++)
            {
                char c = src[i];
                if (!_escapeChars.Contains(c))
                {
                    sb.Append(c);
                }
                else
                {
                    sb.Append('%');
                    // A space, 0x20, gives the values 2 and 0 to ECUtil.IntToHex; characters
                    // outside the set, including non-ASCII ones, pass unchanged.
                    sb.Append(ECUtil.IntToHex((c >> 4) & 0x0F));
                    sb.Append(ECUtil.IntToHex(c & 0x0F));
                }
            }

            return StringBuilderPool.ToString(ref sb);
        }

        public static string Unescape(string src)
        {
            return TCP_NetPacket.Unescape(src, 0, src.Length);
        }

        public static string Unescape(string src, int offset, int length)
        {
            StringBuilder sb = StringBuilderPool.Take();
            for (int i = offset, count = offset + length; i < count; i++)
            {
                char c = src[i];
                // A '%' needs two more characters in range to be decoded; one in the last two
                // positions is kept as is. A decoded value of 0 appends nothing, but the three
                // characters are skipped either way.
                if (c == '%' && i + 2 < count)
                {
                    byte b = ECUtil.HexToByte(src[i + 1], src[i + 2]);
                    if (b != 0)
                        sb.Append((char)b);
                    i += 2;
                }
                else
                {
                    sb.Append(c);
                }
            }

            return StringBuilderPool.ToString(ref sb);
        }
        #endregion
    }
}
