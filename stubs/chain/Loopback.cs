// Part of the chain stand-in: the TCP listening that its servers (P2P, Electrum, HTTP front)
// share, on 127.0.0.1 only.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ChainStandIn
{
    static class Loopback
    {
        /// <summary>
        /// Listens on 127.0.0.1 at the port (0: a free one) and hands each client it accepts to
        /// accepted, until the listener is stopped.
        /// </summary>
        public static TcpListener Listen(int port, Action<TcpClient> accepted)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            _ = AcceptLoop(listener, accepted);
            return listener;
        }

        static async Task AcceptLoop(TcpListener listener, Action<TcpClient> accepted)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                accepted(client);
            }
        }
    }
}
