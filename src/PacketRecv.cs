/*
 * Holds one received packet in a fixed-size buffer and reads its body in order. SetData copies a
 * whole packet out of a larger array, using the size field of its header, and moves the read
 * cursor to just past the header. Each parse overload then reads the next value and advances the
 * cursor. Every read is checked against the header's size field rather than the buffer length, so
 * no parse reads bytes beyond the current packet. Reads report a short packet by returning false,
 * null or default instead of throwing.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ClientNetwork
{
    public class PacketRecv
    {
        private byte[] _data;
        private int _offset;

        /// <summary>
        /// Total packet length, header included, read straight from the header in the buffer, so it
        /// reflects the last SetData.
        /// </summary>
        public UInt16 Length { get { unsafe { fixed (byte* dataptr = &(this._data[0])) { Packet_HEADER* pkt = (Packet_HEADER*)dataptr; return pkt->_Header.size; } } } }

        public UInt16 id
        {
            get
            {
                unsafe
                {
                    fixed (byte* dataptr = &(this._data[0]))
                    {
                        Packet_HEADER* pkt = (Packet_HEADER*)dataptr;
                        return pkt->_Header.id;
                    }
                }
            }
        }
        public void clear()
        {
            // Body reads start right after the header, so each packet loaded by SetData is read
            // from its beginning.
            _offset = Constants.PacketheaderSize;
        }

        public void SetData(byte[] src, int offset)
        {
            if (src == null)
                throw new ArgumentNullException("src");
            // A full header must lie between offset and the end of the array, so the size field
            // below is read from inside the array.
            if (offset < 0 || offset > src.Length - Constants.PacketheaderSize)
                throw new ArgumentOutOfRangeException("offset");

            unsafe
            {
                fixed (byte* srcptr = &src[offset])
                {
                    Packet_HEADER* packet = (Packet_HEADER*)srcptr;
                    int size = packet->_Header.size;
                    // The size must cover at least the header, stay within what src holds from
                    // offset, and fit this buffer; e.g. a size of 40 at offset 990 of a 1000-byte
                    // array is refused.
                    if (size < Constants.PacketheaderSize || size > src.Length - offset || size > _data.Length)
                        throw new ArgumentException("Invalid packet size " + size, "src");
                    System.Buffer.BlockCopy(src, offset, _data, 0, size);
                }
            }
            clear();
        }

        public bool parse<T>(ref T dst)
        {
            unsafe
            {
                fixed (byte* dataptr = &(this._data[0]))
                {
                    Packet_HEADER* packet = (Packet_HEADER*)dataptr;
                    // The size comes from the runtime value of dst, so dst must hold a value of a
                    // marshalable type.
                    int size = Marshal.SizeOf(dst);
                    // On a shortfall, dst and the cursor are left as they were.
                    if ((_offset + size) > packet->_Header.size)
                        return false;
                    fixed (byte* ptr = &_data[_offset])
                    {
                        dst = (T)Marshal.PtrToStructure((IntPtr)ptr, typeof(T));
                        _offset += size;
                        return true;
                    }
                }
            }
        }

        /// <summary>
        /// The decoded text is handed back through dst; the result reports whether the string fit.
        /// </summary>
        public bool parse(ref string dst)
        {
            UInt16 len;
            Int32 sizeof_len = sizeof(UInt16);

            unsafe
            {
                fixed (byte* dataptr = &(this._data[0]))
                {
                    Packet_HEADER* packet = (Packet_HEADER*)dataptr;
                    if ((_offset + sizeof_len) > packet->_Header.size)
                    {
                        return false;
                    }

                    // The prefix is a byte count, not a character count, read in machine byte
                    // order.
                    len = BitConverter.ToUInt16(_data, _offset);
                    _offset += sizeof_len;

                    if ((_offset + len) > packet->_Header.size)
                    {
                        return false;
                    }
                }
            }

            // UTF-16 uses two bytes per character here; e.g. "Hi" has prefix 4 and consumes 6
            // bytes in all.
            dst = Encoding.Unicode.GetString(_data, _offset, len);
            _offset += len;

            return true;
        }

        public T parse<T>()
        {
            unsafe
            {
                fixed (byte* dataptr = &(this._data[0]))
                {
                    Packet_HEADER* packet = (Packet_HEADER*)dataptr;
                    int size = Marshal.SizeOf(typeof(T));
                    // Returns default(T) with the cursor unchanged when too few body bytes remain.
                    if ((_offset + size) > packet->_Header.size)
                        return default(T);

                    fixed (byte* ptr = &_data[_offset])
                    {
                        // Advancing before the copy is harmless because ptr is already fixed at
                        // the old offset.
                        _offset += size;
                        return (T)Marshal.PtrToStructure((IntPtr)ptr, typeof(T));
                    }
                }
            }
        }

        /// <summary>
        /// Reads the same layout as parse(ref string) but reports a shortfall by returning null.
        /// </summary>
        public string parse()
        {
            UInt16 len;


            Int32 sizeof_len = sizeof(UInt16);
            unsafe
            {
                fixed (byte* dataptr = &(this._data[0]))
                {
                    Packet_HEADER* packet = (Packet_HEADER*)dataptr;
                    if ((_offset + sizeof_len) > packet->_Header.size)
                        return null;
                    len = BitConverter.ToUInt16(_data, _offset);
                    _offset += sizeof_len;
                    if ((_offset + len) > packet->_Header.size)
                        return null;
                }
            }

            string rst = Encoding.Unicode.GetString(_data, _offset, len);
            _offset += len;


            return rst;
        }

        public bool parse<T>(ref T[] dst, int count)
        {
            unsafe
            {
                fixed (byte* dataptr = &(this._data[0]))
                {
                    Packet_HEADER* packet = (Packet_HEADER*)dataptr;
                    int size = Marshal.SizeOf(typeof(T));
                    // The whole run is checked first, so either all count elements are read or
                    // none; dst must already have at least count slots.
                    if ((_offset + size * count) > packet->_Header.size)
                        return false;
                    for (int i = 0; i < count; ++i)
                    {
                        fixed (byte* ptr = &_data[_offset])
                        {
                            dst[i] = (T)Marshal.PtrToStructure((IntPtr)ptr, typeof(T));
                            _offset += size;
                        }
                    }
                    return true;
                }
            }
        }


        public PacketRecv()
        {

            // clear only sets the cursor, so it can run before the buffer exists.
            this.clear();
            _data = new byte[Constants.MaxpacketSize];

        }
    }
}
