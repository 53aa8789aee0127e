/*
 * Gathers the fixed values the remote programs share: a country-code-to-host table with a fallback
 * host, three port numbers, a URL format, and service, pipe and executable names. Every member
 * except DistributeHost is a get-only property that returns a literal, so each read gives the same
 * value. DistributeHost is a public static dictionary that any code can change, and
 * GetDistributeHost reads it on every call.
 */
using System.Collections.Generic;
using System.Net.Sockets;

namespace ValdaZa.Core.Remote
{
    public static class ECRemoteConsts
    {
        /// <summary>
        /// Keyed by two-letter country codes using the default case-sensitive comparer, so "kr"
        /// does not match "KR". The field is public and mutable, so entries added or changed at
        /// runtime are seen by GetDistributeHost. Several codes share the same host.
        /// </summary>
        public static Dictionary<string, string> DistributeHost = new Dictionary<string, string> {
                    { "KR", "help.relay.example" }, 
                    { "CN", "ghelp.relay.example" }, 
                    { "JP", "ghelp.relay.example" }, 
                    { "VN", "ghelp.relay.example" }, 
                    { "MY", "ghelp.relay.example" },                    
                    { "ID", "ghelp.relay.example" }, 
                    { "TH", "ghelp.relay.example" }, 
                    { "TW", "203.0.113.10" }, 
                    { "US", "203.0.113.20" }, 
                    { "ES", "203.0.113.20" }
        };

        /// <summary>
        /// Fallback host for any code that is not in the table; it equals the value that several
        /// entries already hold.
        /// </summary>
        public static string DefaultDistributeHost
        {
            get
            {
                return "ghelp.relay.example";
            }
        }

        /// <summary>
        /// Looks the code up in DistributeHost: "KR" gives its own host, "US" gives one of the
        /// numeric addresses, and an unlisted code such as "FR" gives the default. A null code
        /// makes ContainsKey throw ArgumentNullException instead of falling back.
        /// </summary>
        public static string GetDistributeHost(string stateCode)
        {
            if(DistributeHost.ContainsKey(stateCode))
                return DistributeHost[stateCode];

            return DefaultDistributeHost;
        }

        /// <summary>
        /// A format string with one {0} slot, which a formatting call must fill before use.
        /// </summary>
        public static string URL
        {
            get
            {
                return @"http://www.relay.example/{0}/remote/";
            }
        }

        /// <summary>
        /// The port numbers are literals; the messenger window connects on MessengerPort.
        /// </summary>
        public static int DistributePort
        {
            get
            {
                return 45602;
            }
        }

        public static int ConsultantPort
        {
            get
            {
                return 45901;
            }
        }

        public static int MessengerPort
        {
            get
            {
                return 45603;
            }
        }

        public static string ECRemoteServiceName
        {
            get { return "ValdazaRemoteService"; }
        }
        public static string ECRemoteServiceDisplayName
        {
            get { return "ValdaZa Remote Service"; }
        }

        /// <summary>
        /// Returns a one-character string.
        /// </summary>
        public static string ValdazaSeprator
        {
            get { return "∬"; }
        }

        /// <summary>
        /// ConsultantPipe and ConsultantName return the same text, and so do CustomerPipe and
        /// CustomerName.
        /// </summary>
        public static string ConsultantPipe
        {
            get
            {
                return "ECRemoteConsultant";
            }
        }

        public static string CustomerPipe
        {
            get
            {
                return "ECRemoteCustomer";
            }
        }

        public static string ConsultantName
        {
            get
            {
                return "ECRemoteConsultant";
            }
        }

        /// <summary>
        /// Each ...BinName property is its ...Name counterpart with ".exe" appended, so rename both
        /// members of a pair together.
        /// </summary>
        public static string ConsultantBinName
        {
            get
            {
                return "ECRemoteConsultant.exe";
            }
        }

        public static string ConsultantViewerName
        {
            get
            {
                return "ValdazaRemoteViewer";
            }
        }

        public static string ConsultantViewerBinName
        {
            get
            {
                return "ValdazaRemoteViewer.exe";
            }
        }

        public static string ConsultantUpdaterName
        {
            get
            {
                return "ECRemoteConsultantUpdater";
            }
        }

        public static string ConsultantUpdaterBinName
        {
            get
            {
                return "ECRemoteConsultantUpdater.exe";
            }
        }

        public static string CustomerName
        {
            get
            {
                return "ECRemoteCustomer";
            }
        }

        public static string CustomerBinName
        {
            get
            {
                return "ECRemoteCustomer.exe";
            }
        }

        public static string CustomerServiceName
        {
            get
            {
                return "ECRemoteCustomerService";
            }
        }

        public static string CustomerServiceBinName
        {
            get
            {
                return "ECRemoteCustomerService.exe";
            }
        }

        public static string CustomerServerName
        {
            get
            {
                return "ValdazaRemote";
            }
        }

        public static string CustomerServerBinName
        {
            get
            {
                return "ValdazaRemote.exe";
            }
        }
    }
}
