/*
 * Tests AsyncNet sessions against real loopback sockets. The first test connects two sessions to
 * an echo server. It checks that each session's parser sees only that session's messages, in
 * order, and that a parser returning false closes just its own session. The second test accepts
 * the connection itself and does not read until 200 large messages are queued. It then checks that
 * the bytes arrive exactly once and in order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Stubs;
using Xunit;

namespace ClientNetwork.Tests
{
    public class AsyncNetTests
    {
        [Fact]
        public void SessionsHandMessagesToTheirParserAndReportCloses()
        {
            EchoServer server = new EchoServer(0);
            try
            {
                AsyncNet net = new AsyncNet();
                net.Init(2);
                ConcurrentQueue<(AsyncSession session, UInt16 id, int value)> parsed = new ConcurrentQueue<(AsyncSession, UInt16, int)>();
                ConcurrentQueue<AsyncSession> closed = new ConcurrentQueue<AsyncSession>();
                for (int i = 0; i < 2; ++i)
                {
                    // Each parser records which session saw which id and int. It returns false
                    // only for id 99, and closed.Enqueue records closes in the order they happen.
                    net.SetSessionInfo(i, 131071, (recv, session) =>
                    {
                        parsed.Enqueue((session, recv.id, recv.parse<int>()));
                        return recv.id != 99;
                    }, closed.Enqueue);
                    net.GetSession(i).Connect("127.0.0.1", server.Port);
                }
                Assert.True(Helpers.Until(() => net.GetSession(0).IsConnected() && net.GetSession(1).IsConnected()));

                for (UInt16 id = 1; id <= 2; ++id)
                {
                    for (int i = 0; i < 2; ++i)
                        net.GetSession(i).Send(Helpers.Message(id, i * 10 + id));
                    // Waiting after each round keeps the rounds apart: after id 2 there are 4
                    // entries, and session 1's second message carries 1*10+2 = 12.
                    Assert.True(Helpers.Until(() => parsed.Count == 2 * id));
                }
                for (int i = 0; i < 2; ++i)
                {
                    var mine = parsed.Where(p => p.session == net.GetSession(i)).Select(p => ((int)p.id, p.value));
                    Assert.Equal(new[] { (1, i * 10 + 1), (2, i * 10 + 2) }, mine);
                }

                // A parser returning false closes only its own session.
                net.GetSession(0).Send(Helpers.Message(99, 0));
                Assert.True(Helpers.Until(() => closed.Count == 1));
                Assert.False(net.GetSession(0).IsConnected());
                Assert.True(net.GetSession(1).IsConnected());
                net.GetSession(1).DisConnect();
                // Checked without waiting, so session 1's close is expected to be reported before
                // DisConnect returns.
                Assert.Equal(new[] { net.GetSession(0), net.GetSession(1) }, closed);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void SendsQueuedWhileTheServerIsNotReadingAllArriveOnce()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            // The server has a small receive buffer and reads nothing until all 200 sends are
            // queued. The client therefore cannot write everything at once and must hold the rest
            // until the server reads.
            listener.Server.ReceiveBufferSize = 4096;
            listener.Start();
            Task<Socket> accept = listener.AcceptSocketAsync();
            AsyncNet net = new AsyncNet();
            net.Init(1);
            // 1 << 23 = 8,388,608 bytes holds all 200 messages of 12 + 30000 bytes, which is
            // 6,002,400 bytes in all.
            net.SetSessionInfo(0, 1 << 23, (recv, session) => true, null);
            net.GetSession(0).Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            Assert.True(accept.Wait(5000));
            using Socket server = accept.Result;
            listener.Stop();
            Assert.True(Helpers.Until(() => net.GetSession(0).IsConnected()));

            List<byte> expected = new List<byte>();
            for (UInt16 id = 0; id < 200; ++id)
            {
                PacketSend send = Helpers.Filled(id, 30000);
                net.GetSession(0).Send(send);
                expected.AddRange(send._Data.AsSpan(0, send._Size).ToArray());
            }
            List<byte> received = new List<byte>();
            byte[] buffer = new byte[65536];
            // A receive that times out throws SocketException, which ends the loop. The assertion
            // then shows any bytes that were lost, repeated or reordered.
            server.ReceiveTimeout = 2000;
            try
            {
                for (int n; received.Count < expected.Count && (n = server.Receive(buffer)) > 0; )
                    received.AddRange(buffer.AsSpan(0, n).ToArray());
            }
            catch (SocketException) { }
            Assert.Equal(expected, received);
            net.GetSession(0).DisConnect();
        }
    }
}
