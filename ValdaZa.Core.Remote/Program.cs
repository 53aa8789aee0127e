/*
 * Starts the messenger window from the command line. With fewer than three arguments it prints
 * usage and exits with code 2. Otherwise it registers the default log factory before the messenger
 * is built, connects the messenger to the given relay host and channel, and runs it as the main
 * window, returning 0 once the window closes.
 */
using System;
using System.Windows.Forms;
using ValdaZa.Core.Framework;
using ValdaZa.Core.Framework.Logging;

namespace ValdaZa.Core.Remote
{
    public static class Program
    {
        /// <summary>
        /// ValdaZa.Core.Remote.exe &lt;type&gt; &lt;relay host&gt; &lt;channel&gt;: type 고객 opens the
        /// customer's window, any other the consultant's.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: ValdaZa.Core.Remote.exe <type: 고객 | 상담원> <relay host> <channel>");
                return 2;
            }

            DependencyManager.Register<ILogFactory>(new DefaultLogFactory());
            Application.EnableVisualStyles();

            var messenger = new ValdazaRemoteMessenger(args[0]);
            messenger.InitRemoteClient(args[1], args[2]);
            Application.Run(messenger);
            return 0;
        }
    }
}
