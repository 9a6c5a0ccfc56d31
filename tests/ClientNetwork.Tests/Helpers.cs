/*
 * Shared test helpers: a five-second polling wait, and two PacketSend builders, one holding a
 * single int and one holding a body of a given size.
 */
using System;
using System.Diagnostics;
using System.Threading;
using ClientNetwork;

namespace ClientNetwork.Tests
{
    public static class Helpers
    {
        /// <summary>
        /// Polls done until it holds or five seconds pass.
        /// </summary>
        public static bool Until(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < 5000)
                Thread.Sleep(10);
            return done();
        }

        public static PacketSend Message(UInt16 id, int value)
        {
            PacketSend send = new PacketSend(id);
            send.Add(ref value);
            return send;
        }

        public static PacketSend Filled(UInt16 id, int bodySize)
        {
            byte[] body = new byte[bodySize];
            // Each byte is id + 1, so bodies with different ids differ. Ids up to 254 give values
            // 1 to 255 without wrapping.
            Array.Fill(body, (byte)(id + 1));
            PacketSend send = new PacketSend(id);
            send.Add(ref body, bodySize);
            return send;
        }
    }
}
