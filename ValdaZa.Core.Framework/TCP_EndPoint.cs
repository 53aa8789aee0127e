/*
 * Extends IPEndPoint with the host text it was built from and a failure timestamp. Setting
 * IsAvailable to false stores the current Stopwatch tick, and setting it to true clears it.
 * TCP_Driver.Open skips an unavailable endpoint until IsFailTimeExpired reports that enough time
 * has passed.
 */
using System.Diagnostics;
using System.Net;

namespace ValdaZa.Core.Framework
{
    public class TCP_EndPoint : IPEndPoint
    {
        /// <summary>
        /// Uses IPAddress.None and port 0; TCP_NetClient.EndPoint returns it when there is no
        /// driver, so its Host is the text form of IPAddress.None.
        /// </summary>
        public static TCP_EndPoint Null = new TCP_EndPoint(new IPEndPoint(IPAddress.None, 0));
     
        public readonly string Host;

        private long _lastFailAtTimestamp;

        public bool IsAvailable
        {
            get
            {
                return _lastFailAtTimestamp == 0; //FailHost
            }
            set
            {
                if (value)
                    _lastFailAtTimestamp = 0;
                else
                    _lastFailAtTimestamp = Stopwatch.GetTimestamp(); //GetCurTickCount.
            }
        }

        /// <summary>
        /// GetIPAddress turns "", "0" or "all" into IPAddress.Any and parses a literal address;
        /// otherwise it resolves the name and picks a random address from the DNS result.
        /// </summary>
        public TCP_EndPoint(string host, int port) : this(host, TCP_Driver.GetIPAddress(host), port)
        {
        }

        public TCP_EndPoint(IPEndPoint endPoint) : this(endPoint.Address.ToString(), endPoint.Address, endPoint.Port)
        {
        }

        public TCP_EndPoint(string host, IPAddress ipaddr, int port) : base(ipaddr, port)
        {
            this.Host = host;
        }
         
        public virtual bool IsFailTimeExpired(int expireSeconds = 5)
        {
            // Only whole seconds count, because of the integer division: a failure 5.9 s ago gives
            // 5, which is not above the default of 5. An endpoint that never failed returns false.
            return  _lastFailAtTimestamp > 0 &&
                    ((Stopwatch.GetTimestamp() - _lastFailAtTimestamp) / Stopwatch.Frequency) > expireSeconds;
        }
        public override string ToString()
        {
            return ECUtil.FormatString("{0}:{1}", Host, Port);
        }
    }
}
