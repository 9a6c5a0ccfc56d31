/*
 * Tests the two ring buffers with messages of 30012 bytes in a 131071-byte capacity. Queue must
 * refuse messages once full and return the accepted ones intact and in order. SendQueue must throw
 * on overflow and hand back its bytes in order across the wrap, even when they are consumed in
 * partial pieces.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace ClientNetwork.Tests
{
    public class QueueTests
    {
        [Fact]
        public void FullQueueRefusesOverwritingUnreadMessages()
        {
            Queue queue = new Queue();
            Assert.True(queue.Initialize(131071));
            List<PacketSend> accepted = new List<PacketSend>();
            for (UInt16 id = 0; id < 6; ++id)
            {
                PacketSend send = Helpers.Filled(id, 30000);
                if (queue.Enqueue(send._Data, 0, send._Size))
                    accepted.Add(send);
            }
            // Each message is 12 + 30000 = 30012 bytes. Only three of the six are expected to be
            // accepted, and the rest are refused rather than overwriting unread data.
            Assert.Equal(3, accepted.Count);

            PacketRecv recv = new PacketRecv();
            byte[] body = new byte[30000];
            for (int i = 0; i < accepted.Count; ++i)
            {
                Assert.True(queue.Dequeue(recv));
                Assert.Equal(i, recv.id);
                Assert.True(recv.parse(ref body, body.Length));
                Assert.Equal(accepted[i]._Data.AsSpan(Constants.PacketheaderSize, body.Length).ToArray(), body);
            }
            Assert.False(queue.Dequeue(recv));
            PacketSend again = Helpers.Filled(9, 30000);
            // Once everything has been read, the space can be used again.
            Assert.True(queue.Enqueue(again._Data, 0, again._Size));
        }

        [Fact]
        public void SendQueueWrapsInOrderAndRefusesPassingTheReader()
        {
            SendQueue queue = new SendQueue();
            Assert.True(queue.Initialize(131071));
            PacketSend[] sends = { Helpers.Filled(0, 30000), Helpers.Filled(1, 30000), Helpers.Filled(2, 30000), Helpers.Filled(3, 30000) };
            queue.Enqueue(sends[0]);
            queue.Enqueue(sends[1]);
            queue.Enqueue(sends[2]);
            queue.Dequeue(sends[0]._Size);
            queue.Enqueue(sends[3]);
            // After the first message is released, messages 1, 2 and 3 fill the queue, and a fifth
            // must throw rather than overrun the unread data.
            Exception overflow = Assert.Throws<Exception>(() => queue.Enqueue(Helpers.Filled(4, 30000)));
            Assert.Equal("Send Buffer Overflow", overflow.Message);

            List<byte> sent = new List<byte>();
            byte[] buffer = null;
            // Partial sends, as a socket may make, one of them ending past the wrap threshold.
            while (queue.FrontData(ref buffer, out int offset, out int size))
            {
                // FrontData gives the next readable bytes by offset and size until none remain.
                // Taking at most 20000 bytes at a time, the pieces joined together must equal
                // messages 1, 2 and 3.
                int part = Math.Min(size, 20000);
                sent.AddRange(buffer.AsSpan(offset, part).ToArray());
                queue.Dequeue(part);
            }
            List<byte> expected = new List<byte>();
            for (int i = 1; i < 4; ++i)
                expected.AddRange(sends[i]._Data.AsSpan(0, sends[i]._Size).ToArray());
            Assert.Equal(expected, sent);
        }
    }
}
