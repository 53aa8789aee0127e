/*
 * Raw-typed marker packet whose Size is -1, not a byte count.
 */
using System;

namespace ValdaZa.Core.Framework
{
    public class TCP_ResumePacket : TCP_NetPacket
    {
        protected TCP_ResumePacket()
        {
            Type = ENUM_NETPACKET_TYPE.RAW;
        }

        public override int Size { get { return -1; } }

        /// <summary>
        /// Shared instance; outside code cannot call the protected constructor.
        /// </summary>
        public static TCP_ResumePacket Default = new TCP_ResumePacket();
    }
}
