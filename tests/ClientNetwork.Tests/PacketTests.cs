/*
 * Builds two PacketSend messages, passes their bytes through a Queue, and reads both with one
 * reused PacketRecv. This checks that a struct, a string and a struct array come back in the order
 * they were added, and that parsing stops at the end. A second test checks that a refused string
 * leaves the message's size unchanged.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

namespace ClientNetwork.Tests
{
    public class PacketTests
    {
        /// <summary>
        /// Pack = 1 gives Item a 6-byte layout, int then short, with no padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Item
        {
            public int a;
            public short b;
        }

        [Fact]
        public void MessagesComposedThenReadThroughOneQueueAndOnePacketRecv()
        {
            Queue queue = new Queue();
            Assert.True(queue.Initialize(131071));
            Item item = new Item { a = 7, b = -2 };
            // Non-ASCII text checks that the string survives its round trip through the message
            // bytes.
            string text = "héllo";
            Item[] items = { new Item { a = 1, b = 2 }, new Item { a = 3, b = 4 } };
            PacketSend first = new PacketSend(5);
            Assert.True(first.Add(ref item));
            Assert.True(first.Add(ref text));
            Assert.True(first.Add(ref items, 2));
            PacketSend second = new PacketSend(6);
            string other = "second";
            Assert.True(second.Add(ref item));
            Assert.True(second.Add(ref other));
            Assert.True(queue.Enqueue(first._Data, 0, first._Size));
            Assert.True(queue.Enqueue(second._Data, 0, second._Size));

            PacketRecv recv = new PacketRecv();
            Assert.True(queue.Dequeue(recv));
            Assert.Equal(5, recv.id);
            Assert.Equal(first._Size, recv.Length);
            Item readItem = default(Item);
            Assert.True(recv.parse(ref readItem));
            Assert.Equal(item, readItem);
            Assert.Equal(text, recv.parse());
            Item[] readItems = new Item[2];
            Assert.True(recv.parse(ref readItems, 2));
            Assert.Equal(items, readItems);
            // All three fields have been read, so a further parse finds nothing left and returns
            // false.
            Assert.False(recv.parse(ref readItem));

            // The second message is read from its start without clear().
            Assert.True(queue.Dequeue(recv));
            Assert.Equal(6, recv.id);
            Assert.Equal(item, recv.parse<Item>());
            string readOther = null;
            Assert.True(recv.parse(ref readOther));
            Assert.Equal(other, readOther);
            Assert.False(queue.Dequeue(recv));
        }

        [Fact]
        public void RefusedStringLeavesTheMessageAsItWas()
        {
            PacketSend send = new PacketSend(1);
            int value = 3;
            send.Add(ref value);
            string text = new string('x', 40000);
            // Add refuses a 40,000-character string. The size must stay 12 + 4 = 16, both in _Size
            // and in the header's size field at offset 10.
            Assert.False(send.Add(ref text));
            Assert.Equal(Constants.PacketheaderSize + sizeof(int), send._Size);
            Assert.Equal(send._Size, BitConverter.ToUInt16(send._Data, 10));
        }
    }
}
