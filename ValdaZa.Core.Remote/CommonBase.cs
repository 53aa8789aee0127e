/*
 * Holds two process-wide string settings, LanType and ChannelNo, in plain static fields that start
 * empty and that any code may read or overwrite without locking.
 */
using ValdaZa.Core.Framework;
using System.Security.Principal;
using System.Windows.Forms;

namespace ValdaZa.Core.Remote
{
    public static class CommonBase
    {
        private static string _lantype = string.Empty;
        private static string _channelNo = string.Empty;

        public static string LanType {
            get { return _lantype; }
            set { _lantype = value; }
        }

        public static string ChannelNo {
            get { return _channelNo; }
            set { _channelNo = value; }
        }
    }
}
