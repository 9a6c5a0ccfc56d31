/*
 * Connects to the host and port from the command line in two ways, first with a ClientNet and then
 * with two AsyncNet sessions. The ClientNet sends two messages and prints what it reads back
 * through Recv. Each session sends one message, and its parser callback prints what arrives. Every
 * message body is a Position followed by a string: Compose writes it, and Print reads it back in
 * the same order. WaitFor polls each condition for up to five seconds before anything is closed.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using ClientNetwork;

namespace Example
{
    /// <summary>
    /// Laid out in sequence with no padding, so a Position is 8 bytes: x, then y.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Position
    {
        public int x;
        public int y;
    }

    public static class Program
    {
        private const int QUEUE_SIZE = 131072;

        /// <summary>
        /// The body order is a Position and then the text, and Print must parse the fields in that
        /// same order.
        /// </summary>
        private static PacketSend Compose(UInt16 id, int x, int y, string text)
        {
            PacketSend send = new PacketSend(id);
            Position position = new Position { x = x, y = y };
            send.Add(ref position);
            send.Add(ref text);
            return send;
        }

        private static void Print(string who, PacketRecv recv)
        {
            Position position = recv.parse<Position>();
            Console.WriteLine(who + ": id=" + recv.id + " x=" + position.x + " y=" + position.y + " text=" + recv.parse());
        }

        // Polls done for up to five seconds.
        private static bool WaitFor(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < 5000)
                Thread.Sleep(10);
            // done is evaluated once more after the loop, so a condition that became true during
            // the last sleep still counts as met.
            return done();
        }

        public static void Main(string[] args)
        {
            string host = args[0];
            int port = int.Parse(args[1]);

            ClientNet client = new ClientNet();
            bool connected = false;
            client.Initialize(host, port, QUEUE_SIZE,
                (sender, e) => { connected = true; Console.WriteLine("ClientNet: connected"); },
                (sender, e) => Console.WriteLine("ClientNet: connecting failed"),
                (sender, e) => Console.WriteLine("ClientNet: disconnected"));
            client.Connect();
            // The ClientNet sends and receives happen only if the connected callback fired within
            // five seconds.
            if (WaitFor(() => connected))
            {
                client.Send(Compose(1, 10, 20, "hello"));
                client.Send(Compose(2, 30, 40, "world"));
                PacketRecv recv = new PacketRecv();
                int received = 0;
                WaitFor(() =>
                {
                    while (client.Recv(recv))
                    {
                        Print("ClientNet", recv);
                        ++received;
                    }
                    return received == 2;
                });
                client.Disconnect(true);
            }

            AsyncNet net = new AsyncNet();
            net.Init(2);
            int parsed = 0;
            for (int i = 0; i < net.GetSessionCount(); ++i)
            {
                net.SetSessionInfo(i, QUEUE_SIZE,
                    (recv, session) =>
                    {
                        Print("AsyncSession " + session.GetSessionIndex(), recv);
                        // Interlocked and Volatile.Read keep the count exact even if parser
                        // callbacks run on other threads.
                        Interlocked.Increment(ref parsed);
                        return true;
                    },
                    session => Console.WriteLine("AsyncSession " + session.GetSessionIndex() + ": closed"));
                net.GetSession(i).Connect(host, port);
            }
            WaitFor(() => net.GetSession(0).IsConnected() && net.GetSession(1).IsConnected());
            for (int i = 0; i < net.GetSessionCount(); ++i)
                net.GetSession(i).Send(Compose((UInt16)(10 + i), i, -i, "session " + i));
            WaitFor(() => Volatile.Read(ref parsed) == 2);
            for (int i = 0; i < net.GetSessionCount(); ++i)
                net.GetSession(i).DisConnect();
        }
    }
}
