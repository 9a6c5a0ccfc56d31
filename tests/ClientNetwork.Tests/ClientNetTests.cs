using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Stubs;
using Xunit;

namespace ClientNetwork.Tests
{
    public class ClientNetTests
    {
        private bool connected, failed, disconnected;
        private readonly List<string> errors = new List<string>();

        private ClientNet Connect(int port)
        {
            ClientNet client = new ClientNet();
            client.relpace_error_handler(msg => { lock (errors) errors.Add(msg); });
            Assert.True(client.InitializeNoDNS("127.0.0.1", port, 131071,
                (sender, e) => connected = true, (sender, e) => failed = true, (sender, e) => disconnected = true));
            client.Connect();
            return client;
        }

        [Fact]
        public void SendsComeBackThroughRecvInOrderAndServerCloseDisconnects()
        {
            EchoServer server = new EchoServer(0);
            ClientNet client = Connect(server.Port);
            Assert.True(Helpers.Until(() => connected));
            for (UInt16 id = 1; id <= 3; ++id)
                Assert.True(client.Send(Helpers.Message(id, id * 100)));

            List<(int, int)> received = new List<(int, int)>();
            PacketRecv recv = new PacketRecv();
            Assert.True(Helpers.Until(() =>
            {
                while (client.Recv(recv))
                    received.Add((recv.id, recv.parse<int>()));
                return received.Count >= 3;
            }));
            Assert.Equal(new[] { (1, 100), (2, 200), (3, 300) }, received);

            server.Stop();
            Assert.True(Helpers.Until(() => disconnected));
            Assert.False(failed);
        }

        [Fact]
        public void ConnectingWhereNothingListensFails()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Connect(port);
            Assert.True(Helpers.Until(() => failed));
            Assert.False(connected);
        }
    }
}
