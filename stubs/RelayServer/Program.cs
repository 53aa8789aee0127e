// Stand-in for the ValdaZa Remote relay server (not the real one): it accepts the messenger
// windows' connections and passes every byte one connection sends on to all the others, file
// bytes included. It knows nothing of the commands.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace RelayServer
{
    public static class Program
    {
        private static readonly List<Socket> _connections = new List<Socket>();

        /// <summary>
        /// RelayServer.exe [port (45603)] [bind address (127.0.0.1)]
        /// </summary>
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 45603;
            var address = args.Length > 1 ? IPAddress.Parse(args[1]) : IPAddress.Loopback;

            var listener = new TcpListener(address, port);
            listener.Start();
            Console.WriteLine("relay listening on {0}:{1}", address, port);
            while (true)
            {
                var socket = listener.AcceptSocket();
                lock (_connections)
                    _connections.Add(socket);
                Console.WriteLine("connected: {0}", socket.RemoteEndPoint);
                new Thread(() => Relay(socket)) { IsBackground = true }.Start();
            }
        }

        private static void Relay(Socket from)
        {
            var buffer = new byte[65536];
            try
            {
                int read;
                while ((read = from.Receive(buffer)) > 0)
                {
                    lock (_connections)
                    {
                        foreach (var to in _connections)
                        {
                            try
                            {
                                if (to != from)
                                    to.Send(buffer, 0, read, SocketFlags.None);
                            }
                            catch (SocketException)
                            {
                                // that peer is gone; its own reader removes it
                            }
                        }
                    }
                }
            }
            catch (SocketException)
            {
            }
            finally
            {
                lock (_connections)
                    _connections.Remove(from);
                Console.WriteLine("disconnected");
                from.Close();
            }
        }
    }
}
