/*
 * Holds an outgoing packet as a byte array plus a length, so only the first Size bytes are sent by
 * the base WriteTo and decoded by ToString.
 */
using System.Text;

namespace ValdaZa.Core.Framework
{
    /// <summary>
    /// Represents string for reply.
    /// </summary>
    public class TCP_FixedPacket : TCP_NetPacket
    {
        private byte[] _buff;
        private int    _size;

        public override int Size { get { return _size; } }

        internal TCP_FixedPacket(string data)
        {
            _buff = data.vToByteArray();
            _size = _buff.Length;
        }

        internal TCP_FixedPacket(byte[] bytes, int length)
        {
            _buff = bytes;
            _size = length;
        }

        public override byte[] GetBuffer()
        {
            return _buff;
        }

        public override TCP_NetPacket Clone()
        {
            // The clone refers to the same array, so changing the bytes changes both packets.
            return new TCP_FixedPacket(_buff, _size);
        }

        public override string ToString()
        {
            return Encoding.UTF8.GetString(_buff, 0, _size);
        }
    }
}
