/*
 * Builds an outgoing packet in a MemoryPoolStream whose Position is the packet's Size, so Size,
 * ToString and sending all stop at the last byte written, whatever the stream's capacity.
 */
using System;
using System.IO;
using System.Text;

namespace ValdaZa.Core.Framework
{
    /// <summary>
    /// Represents packet for send.
    /// </summary>
    public class TCP_SendPacket : TCP_NetPacket
    {
        public override int Size { get { return (int)this.Stream.Position; } }

        internal TCP_SendPacket()
        {
            this.Stream = new MemoryPoolStream();
        }                

        internal TCP_SendPacket(byte[] bytes, int length)
        {
            this.Stream = new MemoryPoolStream(bytes, 0, length);
            // Positioned at the end so the given bytes count towards Size and later writes append
            // after them.
            this.Stream.Position = length;
        }

        internal TCP_SendPacket(MemoryPoolStream stream)
        {
            this.Stream = stream;
        }
                
        public override bool CanWrite()
        {
            return true;
        }

        public override void Write(string value)
        {
            using (MemoryPoolStream buffer = new MemoryPoolStream(value.vSafe()))
            {
                Write(buffer.GetBuffer(), 0, (int)buffer.Length);
            }
        }

        public override void Write(byte[] bytes, int offset = 0, int length = -1)
        {
            if (this.Type == ENUM_NETPACKET_TYPE.TEXT)
            {
                // In TEXT packets every value but the first is preceded by a single space, giving
                // the space-separated form that Parse splits.
                if (this.Stream.Position > 0)
                {
                    this.Stream.Write(TCP_NetPacket.SPACE, 0, TCP_NetPacket.SPACE.Length);
                }
            }

            // A length of -1 writes the whole array.
            this.Stream.Write(bytes, offset, length == -1 ? bytes.Length : length);
        }

        public override TCP_NetPacket Clone()
        {
            return new TCP_SendPacket((this.Stream as MemoryPoolStream).Clone());
        }

        public override byte[] GetBuffer()
        {
            // The returned array can be longer than the data; only the first Size bytes belong to
            // the packet.
            return (this.Stream as MemoryPoolStream).GetBuffer();
        }

        public override string ToString()
        {
            return Encoding.UTF8.GetString(GetBuffer(), 0, (int)this.Stream.Position);
        }
    }
}
