/*
 * Raw-typed marker packet whose Size is fixed at -1.
 */
using System;

namespace ValdaZa.Core.Framework
{
    /// <summary>
    /// 通知远端关闭TCP Client
    /// </summary>
    public class TCP_ShutdownPacket : TCP_NetPacket
    {
        protected TCP_ShutdownPacket()
        {
            Type = ENUM_NETPACKET_TYPE.RAW;
        }

        public override int Size { get { return -1; } }

        /// <summary>
        /// Outside code uses this shared instance, since the constructor is protected.
        /// </summary>
        public static TCP_ShutdownPacket Default = new TCP_ShutdownPacket();
    }
}
