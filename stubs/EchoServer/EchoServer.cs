// Stand-in for the game server that ClientNetwork talks to, which is not rebuilt here: it listens
// on 127.0.0.1 and sends every byte it receives back on the same connection until the client
// closes, then closes its side. Run it with `dotnet run --project stubs/EchoServer -- <port>`.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Stubs
{
    public class EchoServer
    {
        private readonly TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();

        /// <summary>
        /// Starts listening on 127.0.0.1 at port (0 = any free port).
        /// </summary>
        public EchoServer(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            _ = AcceptLoop();
        }

        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        /// <summary>
        /// Stops listening and closes every open connection.
        /// </summary>
        public void Stop()
        {
            _listener.Stop();
            lock (_clients)
            {
                foreach (TcpClient client in _clients)
                    client.Close();
            }
        }

        private async Task AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = await _listener.AcceptTcpClientAsync();
                    lock (_clients)
                        _clients.Add(client);
                    _ = Echo(client);
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException) { }
        }

        private static async Task Echo(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    byte[] buffer = new byte[65536];
                    int size;
                    while ((size = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        await stream.WriteAsync(buffer, 0, size);
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
            }
        }

        public static void Main(string[] args)
        {
            EchoServer server = new EchoServer(args.Length > 0 ? int.Parse(args[0]) : 0);
            Console.WriteLine("EchoServer listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
