/*
 * Runs a line-command TCP server built on the framework. EchoServer opens one acceptor on the
 * chosen port and hands every accepted connection to a new EchoClient. That client's CommandMap
 * routes each command name to a handler, which answers through Reply with a packet of the command
 * name, its values and an end-of-packet marker. Main registers the log factory, starts the server
 * and blocks the main thread until Ctrl+C or a line on standard input sets the stop event, then
 * stops the server.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ValdaZa.Core.Framework;
using ValdaZa.Core.Framework.Logging;

namespace EchoServer
{
    /// <summary>
    /// A line server on the framework: "ECHO words..." answers the words, "TIME" the server's time,
    /// "NOOP" OK; anything else closes the connection.
    /// </summary>
    public class EchoClient : TCP_NetClient<EchoClient>
    {
        public EchoClient()
        {
            // Each handler returns what Reply returns, which is the result of Send for the reply
            // packet.
            CommandMap = new Dictionary<string, Func<EchoClient, TCP_NetPacket, bool>>
            {
                { "ECHO", (client, packet) => client.Reply("ECHO", packet.Parameters.ToArray()) },
                { "TIME", (client, packet) => client.Reply("TIME", DateTime.Now.ToString("s")) },
            };
        }

        /// <summary>
        /// Each &lt; appends one value and gives back a packet, which is reassigned each time.
        /// Reply("ECHO", "a", "b") builds Create("ECHO") &lt; "a" &lt; "b" &lt; EndOfPacket.
        /// </summary>
        private bool Reply(string command, params string[] values)
        {
            var reply = TCP_NetPacket.Create(command);
            foreach (var value in values)
                reply = reply < value;
            return Send(reply < new EndOfPacket(EOP));
        }
    }

    public class EchoServer : TCP_NetServer
    {
        public void Start(int port)
        {
            // The acceptor is named "ECHO" and listens on the given port.
            AddAcceptor("ECHO", port);
        }

        public void Shutdown()
        {
            OnStop();
        }

        protected override TCP_NetClient OnAccept(TCP_NetListener acceptor, TCP_EndPoint endPoint)
        {
            // Every connection gets its own client, so no command state is shared between
            // connections.
            return new EchoClient();
        }
    }

    public static class Program
    {
        /// <summary>EchoServer.exe [port (7000)]; Enter or Ctrl+C stops it.</summary>
        public static void Main(string[] args)
        {
            DependencyManager.Register<ILogFactory>(new DefaultLogFactory());
            // The port defaults to 7000; a non-numeric argument makes int.Parse throw before
            // anything starts.
            int port = args.Length > 0 ? int.Parse(args[0]) : 7000;

            var server = new EchoServer();
            server.Start(port);
            LogManager.Info("Echo server listening on port {0}", port);

            var stop = new ManualResetEvent(false);
            // Setting Cancel keeps the process alive after Ctrl+C, so the shutdown and the final
            // log line still run.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            // As a background thread, the reader does not keep the process alive. When input ends,
            // ReadLine returns null and the event is not set, so only Ctrl+C stops the server.
            new Thread(() => { if (Console.ReadLine() != null) stop.Set(); }) { IsBackground = true }.Start();
            stop.WaitOne();
            server.Shutdown();
            LogManager.Info("Echo server stopped");
        }
    }
}
