/*
 * Checks the text form of TCP_NetPacket: building packets with the < operator, escaping of
 * separators, parsing of command lines with an optional size token, reading typed parameters in
 * order, and the sizes of raw, fixed and stream packets. Each test builds or parses packets
 * directly, with no socket involved.
 */
using System;
using System.IO;
using System.Text;
using ValdaZa.Core.Framework;
using Xunit;

namespace ValdaZa.Core.Tests
{
    public class PacketTests
    {
        /// <summary>
        /// Empty method whose only use is as the argument to EndOfPacket.
        /// </summary>
        static void EOP() { }

        [Fact]
        public void CreateWritesEscapedStringsNumbersNestedPacketsSizesAndEndOfPacket()
        {
            var date = new DateTime(2026, 1, 2, 3, 4, 5);
            var inner = TCP_NetPacket.Create("IN") < "x y";
            // The nested packet is escaped once when built and again when appended: "IN x y"
            // becomes "IN x%20y" and then "IN%20x%2520y", since % turns into %25.
            var packet = TCP_NetPacket.Create("CMD") < "a b" < 42 < date < inner < TCP_NetByteSize.Create(5L) < new EndOfPacket(EOP);

            var text = packet.ToString();
            Assert.Equal("CMD a%20b 42 " + TCP_NetPacket.Escape(date.ToString()) + " IN%20x%2520y {5}\r\n", text);
            // Size counts the UTF-8 bytes of the text, not characters.
            Assert.Equal(Encoding.UTF8.GetByteCount(text), packet.Size);

            var parsed = TCP_NetPacket.Parse(text);
            Assert.Equal("CMD", parsed.Command);
            // Parsing unescapes once, so the nested packet comes back as "IN x%20y", and the {5}
            // size token becomes the parameter "5" and marks a following read block.
            Assert.Equal(new[] { "a b", "42", date.ToString(), "IN x%20y", "5" }, parsed.Parameters);
            Assert.True(parsed.HasNextReadBlock);
        }

        [Fact]
        public void EscapeAndUnescapeRoundTripSeparatorsAndKeepATrailingPercent()
        {
            var source = "a b\r\n%{1},";
            var escaped = TCP_NetPacket.Escape(source);
            // Space, CR, LF, percent, braces and comma are each written as % with two upper-case
            // hex digits.
            Assert.Equal("a%20b%0D%0A%25%7B1%7D%2C", escaped);
            Assert.Equal(source, TCP_NetPacket.Unescape(escaped));
            // A percent with no hex digits after it is left as it is.
            Assert.Equal("50%", TCP_NetPacket.Unescape("50%"));
        }

        [Fact]
        public void ParseReadsCommandParametersAndASizeToken()
        {
            // The command word is upper-cased on parsing.
            var packet = TCP_NetPacket.Parse("cmd a%20b {5}\r\n");
            Assert.Equal("CMD", packet.Command);
            Assert.Equal(new[] { "a b", "5" }, packet.Parameters);
            Assert.True(packet.HasNextReadBlock);

            var noCrLf = TCP_NetPacket.Parse("LOGIN user pass");
            Assert.Equal("LOGIN", noCrLf.Command);
            Assert.Equal(new[] { "user", "pass" }, noCrLf.Parameters);
            Assert.False(noCrLf.HasNextReadBlock);

            Assert.Equal("NOOP", TCP_NetPacket.Parse("noop").Command);
            // A lone CR splits parameters like a space; a trailing CR leaves an empty last
            // parameter.
            Assert.Equal(new[] { "a", "b" }, TCP_NetPacket.Parse("SAY a\rb").Parameters);
            Assert.Equal(new[] { "a", "" }, TCP_NetPacket.Parse("SAY a\r").Parameters);

            // Braces written through Create are escaped, so they come back as the text "{5}" and
            // mark no read block.
            var escapedBraces = TCP_NetPacket.Parse((TCP_NetPacket.Create("SAY") < "{5}" < new EndOfPacket(EOP)).ToString());
            Assert.Equal(new[] { "{5}" }, escapedBraces.Parameters);
            Assert.False(escapedBraces.HasNextReadBlock);
            Assert.Throws<ArgumentException>(() => TCP_NetPacket.Parse(""));
        }

        [Fact]
        public void RecvPacketReadsInOrderConvertsAndStopsPastTheEnd()
        {
            var packet = TCP_NetPacket.Parse("SET 12 true text INNER%20p1\r\n");
            Assert.True(packet.CanRead());
            // Each Read converts the next parameter and returns true; the last one is parsed as a
            // packet from its unescaped text "INNER p1".
            Assert.True(packet.Read(out int number));
            Assert.True(packet.Read(out bool flag));
            Assert.True(packet.Read(out string text));
            Assert.True(packet.Read(out TCP_NetPacket inner));
            Assert.Equal(12, number);
            Assert.True(flag);
            Assert.Equal("text", text);
            Assert.Equal("INNER", inner.Command);
            Assert.Equal(new[] { "p1" }, inner.Parameters);

            Assert.False(packet.CanRead());
            // Past the end Read returns false and leaves the out value at its default.
            Assert.False(packet.Read(out string missing));
            Assert.Null(missing);
        }

        [Fact]
        public void SendPacketSizeFollowsItsPositionAndRawPacketsAreNotEscaped()
        {
            var raw = TCP_NetPacket.Create("a b", ENUM_NETPACKET_TYPE.RAW);
            Assert.Equal(3, raw.Size);
            // Raw packets append text as it is, with no space or escaping: "a b" plus "c d" gives
            // "a bc d".
            raw = raw < "c d";
            Assert.Equal("a bc d", raw.ToString());

            var copy = TCP_NetPacket.Create(raw);
            Assert.Equal(raw.Size, copy.Size);
            Assert.Equal(ENUM_NETPACKET_TYPE.RAW, copy.Type);
            Assert.Equal("a bc d", copy.ToString());
        }

        [Fact]
        public void FixedPacketSendsOnlyItsLengthAndStreamPacketCopiesItsStream()
        {
            var bytes = Encoding.UTF8.GetBytes("HELLO WORLD");
            // Only the first 5 of the 11 bytes count: "HELLO".
            var fixedPacket = TCP_NetPacket.Create(bytes, 5);
            Assert.Equal(5, fixedPacket.Size);
            Assert.Equal("HELLO", fixedPacket.ToString());

            var stream = new MemoryStream(bytes) { Position = 6 };
            var streamPacket = new TCP_StreamPacket(stream);
            // A stream packet's size is what lies past the current position: 11 bytes less 6 gives
            // 5, "WORLD".
            Assert.Equal(5, streamPacket.Size);
            var buffer = ByteBufferPool.Take(16);
            streamPacket.WriteTo(buffer, 5);
            Assert.Equal("WORLD", buffer.ToString());

            var shortStream = new TCP_StreamPacket(new MemoryStream(bytes), 20);
            // Declaring 20 bytes for an 11-byte stream makes WriteTo throw.
            Assert.Throws<Exception>(() => shortStream.WriteTo(ByteBufferPool.Take(32), 20));
        }
    }
}
