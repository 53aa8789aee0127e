/*
 * Sends a stream, such as an opened file, as a RAW packet whose Size is fixed when it is created:
 * the given length, or the bytes left from the stream's current position.
 */
using System;
using System.IO;

namespace ValdaZa.Core.Framework
{
    /// <summary>
    /// Represents NET stream packet.
    /// </summary>
    public class TCP_StreamPacket : TCP_NetPacket
    {
        protected int   _length;
        public override int Size { get { return _length; } }

        public TCP_StreamPacket(string path) : this(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) { }

        public TCP_StreamPacket(Stream stream, int length = -1)
        {
            this.Stream = stream;
            _length     = length != -1 ? length : (int)(stream.Length - stream.Position);

            this.Type   = ENUM_NETPACKET_TYPE.RAW;
        }

        /// <summary>
        /// Reads on from the stream's current position rather than from Offset, looping because
        /// ReadFrom may deliver fewer bytes than asked; a stream that ends early raises an
        /// exception.
        /// </summary>
        public override void WriteTo(SafeBuffer buffer, int nPacketSize)
        {
            int len = 0;
            while (len < nPacketSize)
            {
                int count = buffer.ReadFrom(this.Stream, nPacketSize - len, false);
                if (count <= 0) throw new Exception("The count of write bytes is less than the packetSize.");
                len += count;
            }
        }

        public override string ToString()
        {
            return "TCP_StreamPacket";
        }
    }
}
