/*
 * A locked ring buffer of received packets: Enqueue copies in raw packet bytes, and Dequeue loads
 * one packet at a time into a PacketRecv. Writes go back to back and wrap to 0 once the write
 * offset reaches the critical offset, queuesize minus MaxpacketSize, so a packet no larger than
 * MaxpacketSize started below it fits in the tail. Dequeue takes each packet's length from its own
 * header, so every enqueued chunk must be one whole packet. Round counters show when the writer
 * has lapped the reader.
 */
using System;
using System.Collections.Generic;

using System.Threading;

namespace ClientNetwork
{
    public class Queue
    {
        object lockobj = new object();

        byte[] _qbuffer;
        int _writeoffset;
        UInt64 _writeround;

        int _readoffset;
        UInt64 _readround;

        int _criticaloffset;

        int _datacount;

        public Queue()
        {
        }

        public void Clear()
        {
            _writeoffset = _readoffset = 0;
            _readround = _writeround = 0;
            _datacount = 0;
        }

        public bool Initialize(int queuesize)
        {
            // The buffer must exceed two maximum-size messages, e.g. 131070 bytes would be
            // refused.
            if (Constants.MaxpacketSize * 2 >= queuesize)
                return false;
            _qbuffer = new byte[queuesize];
            Clear();
            _criticaloffset = queuesize - Constants.MaxpacketSize;
            return true;
        }

        public bool Enqueue(byte[] buffer, int offset, int size)
        {
            Monitor.Enter(lockobj);

            // Full when the writer is one round ahead and would reach the unread data.
            if (((_writeround - 1) == _readround) && ((_writeoffset + size) >= _readoffset))
            {
                Monitor.Exit(lockobj);
                return false;
            }

            System.Buffer.BlockCopy(buffer, offset, _qbuffer, _writeoffset, size);
            _writeoffset += size;

            ++_datacount;

            if (_writeoffset >= _criticaloffset)
            {
                _writeoffset = 0;
                ++_writeround;
            }

            Monitor.Exit(lockobj);

            return true;
        }

        public bool Dequeue(PacketRecv packetrecv)
        {
            Monitor.Enter(lockobj);

            if (0 == _datacount)
            {
                Monitor.Exit(lockobj);
                return false;
            }

            try
            {
                packetrecv.SetData(_qbuffer, _readoffset);
            }
            catch
            {
                Monitor.Exit(lockobj);
                throw;
            }

            // Uses the same wrap rule as Enqueue; e.g. with queuesize 5000 and MaxpacketSize 1000
            // the critical offset is 4000, so a 300-byte packet at 3800 sends both offsets back to
            // 0.
            if (_readoffset + packetrecv.Length >= _criticaloffset)
            {
                _readoffset = 0;
                ++_readround;
            }
            else
                _readoffset += packetrecv.Length;

            --_datacount;
            Monitor.Exit(lockobj);

            return true;
        }

    }
}
