/*
 * Defines a raw-typed packet that reports a size of -1 and is shared through one static instance.
 */
using System;

namespace ValdaZa.Core.Framework
{
    class ShutdownPacket : TCP_NetPacket
    {
        /// <summary>
        /// Protected, so code outside this class and its subclasses uses Default.
        /// </summary>
        protected ShutdownPacket()
        {
            Type = ENUM_NETPACKET_TYPE.RAW;
        }

        public override int Size { get { return -1; } }

        public static ShutdownPacket Default = new ShutdownPacket();
    }
}
