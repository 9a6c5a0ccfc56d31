/*
 * A locked byte ring for outgoing data. Enqueue appends a built packet's bytes, FrontData exposes
 * the next contiguous run of queued bytes straight from the internal buffer, and Dequeue releases
 * a byte count once those bytes are consumed. When the write offset reaches the critical offset,
 * queuesize minus MaxpacketSize, the end of written data is recorded in _endoffset, and writing
 * wraps to 0 with _writeoffset_inverted set. While that flag is set the writer must stay behind
 * the reader; while it is clear the reader must stay behind the writer. Enqueue and Dequeue both
 * return _cur_size, the count of queued bytes.
 */
using System;

using System.Threading;

namespace ClientNetwork
{
    public class SendQueue
    {
        object lockobj = new object();

        byte[] _qbuffer;
        int _writeoffset;
        int _readoffset;
        bool _writeoffset_inverted;

        int _criticaloffset;
        int _endoffset;
        int _max_size;
        int _cur_size;

        public SendQueue()
        {
        }

        public int _Size
        {
            get
            {
                int ret = 0;
                Monitor.Enter(lockobj);
                ret = _cur_size;
                Monitor.Exit(lockobj);
                return ret;
            }
        }

        public void Clear()
        {
            _writeoffset = _readoffset = 0;
            _writeoffset_inverted = false;
            _cur_size = 0;
        }
        public bool Initialize(int queuesize)
        {
            if (Constants.MaxpacketSize * 2 >= queuesize)
                return false;
            _qbuffer = new byte[queuesize];

            _criticaloffset = queuesize - Constants.MaxpacketSize;
            _max_size = queuesize;

            Clear();

            return true;
        }

        public int Enqueue(PacketSend send)
        {
            Monitor.Enter(lockobj);

            // An overflow throws instead of returning false, and nothing is written.
            if (check_enqueue_bound(send._Size) == false)
            {
                Monitor.Exit(lockobj);
                throw new System.Exception("Send Buffer Overflow");
            }

            System.Buffer.BlockCopy(send._Data, 0, _qbuffer, _writeoffset, send._Size);
            _writeoffset += send._Size;
            // E.g. with queuesize 5000 and MaxpacketSize 1000, a 300-byte packet written at 3800
            // ends at 4100, so _endoffset becomes 4100 and writing resumes at 0.
            if (_writeoffset >= _criticaloffset)
            {
                this._endoffset = _writeoffset;
                _writeoffset = 0;
                _writeoffset_inverted = true;
            }

            _cur_size += send._Size;
            int ret = _cur_size;

            Monitor.Exit(lockobj);

            return ret;
        }

        public bool FrontData(ref byte[] buffer, out int offset, out int size)
        {
            bool ret = true;
            Monitor.Enter(lockobj);

            buffer = _qbuffer;
            offset = _readoffset;

            // If the writer is ahead, the run ends at the writer; otherwise it ends at _endoffset,
            // e.g. 4100 - 3800 = 300 in the example above.
            if (_writeoffset > _readoffset)
            {
                size = _writeoffset - _readoffset;
            }
            else
            {
                size = _endoffset - _readoffset;
            }

            // The returned run is meaningful only when this is true; with nothing queued, size
            // does not describe queued data.
            ret = (0 != _cur_size);
            Monitor.Exit(lockobj);

            return ret;
        }

        public int Dequeue(int size)
        {
            Monitor.Enter(lockobj);

            if (check_dequeue_bound(size) == false)
            {
                Monitor.Exit(lockobj);
                throw new System.Exception("_writeoffset_inverted=" + this._writeoffset_inverted + " readoffset+size=" + (_readoffset + size) + " writeoffset=" + _writeoffset + "Send Buffer Underflow");
            }

            // Once the reader reaches the end marker, the tail has been consumed and reading
            // restarts at 0.
            if (this._writeoffset_inverted && _readoffset + size >= _endoffset)
            {
                // _endoffset falls back to the critical offset until the next wrap records a new
                // end.
                this._endoffset = _criticaloffset;
                this._readoffset = 0;
                this._writeoffset_inverted = false;
            }
            else
            {
                this._readoffset += size;
            }

            this._cur_size -= size;
            int ret = _cur_size;

            Monitor.Exit(lockobj);

            return ret;
        }


        /// <summary>
        /// Before a wrap, room is assumed, because the write offset sits below the critical offset
        /// with at least MaxpacketSize bytes of tail; after a wrap, the packet must end no later
        /// than the reader.
        /// </summary>
        bool check_enqueue_bound(int size)
        {
            if (!this._writeoffset_inverted)
                return true;

            return (this._writeoffset + size) <= this._readoffset;
        }

        /// <summary>
        /// While the writer is wrapped, unread data runs to _endoffset, so any size passes here;
        /// otherwise the reader may not pass the writer.
        /// </summary>
        bool check_dequeue_bound(int size)
        {
            if (this._writeoffset_inverted)
                return true;

            return (this._readoffset + size) <= this._writeoffset;
        }
    }
}
