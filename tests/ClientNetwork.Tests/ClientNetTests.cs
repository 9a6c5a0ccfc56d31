/*
 * Tests ClientNet through its callbacks, which set flags on the test instance, and through Recv
 * polled with Helpers.Until. It covers: echoed messages returning in order, a server close causing
 * a disconnect even when the disconnect handler is missing or throws, and a failed connect. One
 * test swaps in a CDescrypt and has a raw server socket send headers that Encrypted builds. It
 * checks decryption across a split message and the "decrypt fail" error on a corrupted hash.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Stubs;
using Xunit;

namespace ClientNetwork.Tests
{
    public class ClientNetTests
    {
        /// <summary>
        /// Set by the callbacks that Connect installs. xUnit creates a new instance for each test,
        /// so these start false every time.
        /// </summary>
        private bool connected, failed, disconnected;
        private readonly List<string> errors = new List<string>();

        /// <summary>
        /// Swaps in the descrypt, if one is given, before Initialize. Error messages go into errors
        /// under a lock that readers also take. The method returns without waiting for the
        /// connection.
        /// </summary>
        private ClientNet Connect(int port, IDescrypt descrypt = null)
        {
            ClientNet client = new ClientNet();
            if (descrypt != null)
                Assert.True(client.replace_descrypt(descrypt));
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
        public void ServerCloseClosesWithoutOrWithAThrowingDisconnectHandler()
        {
            EchoServer server = new EchoServer(0);
            List<ClientNet> clients = new List<ClientNet>();
            // The first client has no disconnect handler and the second has one that throws. Both
            // must still end up disconnected, and the thrown message must reach the error handler.
            foreach (ClientNet.DisconnectedEventHandler handler in new ClientNet.DisconnectedEventHandler[] { null, (sender, e) => throw new Exception("handler failed") })
            {
                ClientNet client = new ClientNet();
                client.relpace_error_handler(msg => { lock (errors) errors.Add(msg); });
                Assert.True(client.InitializeNoDNS("127.0.0.1", server.Port, 131071, null, null, handler));
                client.Connect();
                Assert.True(Helpers.Until(() => client.Connected));
                clients.Add(client);
            }
            server.Stop();
            Assert.True(Helpers.Until(() => !clients[0].Connected && !clients[1].Connected));
            lock (errors)
                Assert.Contains("handler failed", errors);
        }

        [Fact]
        public void ConnectingWhereNothingListensFails()
        {
            // Binding port 0 and then stopping the listener gives a port with nothing listening on
            // it, so the connect must fail.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Connect(port);
            Assert.True(Helpers.Until(() => failed));
            Assert.False(connected);
        }

        /// <summary>
        /// The key used for the previous message. It is 0 before the first message, so the first
        /// header is xored with its own key.
        /// </summary>
        private uint previousKey;

        // Encrypts the header as CDescrypt.decrypt undoes it: key K in the sequence field, the hash
        // of the plain id+size in Client, id+size xor (K xor the previous K).
        private byte[] Encrypted(PacketSend send, uint key)
        {
            byte[] message = send._Data.AsSpan(0, send._Size).ToArray();
            BitConverter.GetBytes(key).CopyTo(message, 0);
            // The hash covers the plain id and size at offsets 8 to 11, taken before those bytes
            // are xored.
            BitConverter.GetBytes(new CDescrypt().get_hash_value(message, 8, 4)).CopyTo(message, 4);
            // For the second message the mask is 0x11223344 ^ 0x55667788 = 0x444444CC, and for the
            // third it is 0x55667788 ^ 0x99AABBCC = 0xCCCCCC44. Byte i of the id and size takes
            // mask byte i mod 4.
            byte[] process = BitConverter.GetBytes(key ^ previousKey);
            for (int i = 8; i < 12; ++i)
                message[i] ^= process[i % 4];
            previousKey = key;
            return message;
        }

        [Fact]
        public void ReplacedDescryptDecryptsHeadersAndRefusesACorruptOne()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task<Socket> accept = listener.AcceptSocketAsync();
            ClientNet client = Connect(((IPEndPoint)listener.LocalEndpoint).Port, new CDescrypt());
            Assert.True(accept.Wait(5000));
            using Socket server = accept.Result;
            listener.Stop();
            Assert.True(Helpers.Until(() => connected));

            byte[] first = Encrypted(Helpers.Message(1, 100), 0x11223344);
            byte[] second = Encrypted(Helpers.Message(2, 200), 0x55667788);
            byte[] third = Encrypted(Helpers.Message(3, 300), 0x99AABBCC);
            List<(int, int, int)> received = new List<(int, int, int)>();
            PacketRecv recv = new PacketRecv();
            Func<bool> receivedAll(int count) => () =>
            {
                while (client.Recv(recv))
                    received.Add((recv.id, recv.Length, recv.parse<int>()));
                return received.Count >= count;
            };
            // The second message's header arrives before the rest of it.
            server.Send(first);
            // 14 bytes are the 12-byte header plus half of the int. The first message must
            // therefore come through while the second is still incomplete.
            server.Send(second, 0, 14, SocketFlags.None);
            Assert.True(Helpers.Until(receivedAll(1)));
            server.Send(second, 14, second.Length - 14, SocketFlags.None);
            server.Send(third);
            Assert.True(Helpers.Until(receivedAll(3)));
            // Each Length of 16 is the 12-byte header plus the int, which shows the size field was
            // decrypted correctly.
            Assert.Equal(new[] { (1, 16, 100), (2, 16, 200), (3, 16, 300) }, received);

            byte[] corrupt = Encrypted(Helpers.Message(4, 400), 0x01020304);
            // Flipping the first hash byte must make the check fail. This message is masked with
            // 0x01020304 against the previous key, 0x99AABBCC.
            corrupt[4] ^= 0xFF;
            server.Send(corrupt);
            Assert.True(Helpers.Until(() => disconnected));
            lock (errors)
                Assert.Contains("decrypt fail", errors);
        }
    }
}
