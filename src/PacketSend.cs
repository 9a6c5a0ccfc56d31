/*
 * Builds one outgoing packet in a fixed-size buffer. Clear, which the constructor runs, writes the
 * message id and sets the header's size field to the header length. Each Add then appends after
 * the bytes already written. The header's size field is the write cursor, and _size mirrors it, so
 * the packet is the first _Size bytes of _Data. Every Add checks the new total against
 * MaxpacketSize and returns false without writing if it would not fit. Strings are written as a
 * UInt16 byte count followed by UTF-16 bytes, the layout PacketRecv reads back.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace ClientNetwork
{
    public class PacketSend
    {
        private byte[] _data;
        private int _size;

        /// <summary>
        /// Returns the internal buffer itself, not a copy; only its first _Size bytes belong to the
        /// packet.
        /// </summary>
        public byte[] _Data
        {
            get
            {
                return _data;
            }
        }

        public int _Size
        {
            get
            {
                return _size;
            }
        }

        public UInt16 HeaderID
        {
            get
            {
                unsafe
                {
                    fixed (byte* dataptr = &(this._data[0]))
                    {
                        Packet_HEADER* packet = (Packet_HEADER*)dataptr;
                        return packet->_Header.id;
                    }
                }
            }
        }
        public void Clear(UInt16 opcode)
        {
            unsafe
            {
                fixed (byte* dataptr = &(this._data[0]))
                {
                    Packet_HEADER* packet = (Packet_HEADER*)dataptr;
                    packet->_Header.id = opcode;
                    // Only id and size are reset; the sequence and Client header fields keep
                    // whatever the buffer already held.
                    this._size = packet->_Header.size = (UInt16)Constants.PacketheaderSize;
                }
            }
        }
        public bool Add<T>(ref T src)
        {
            unsafe
            {
                fixed (byte* dataptr = &(this._data[0]))
                {
                    Packet_HEADER* packet = (Packet_HEADER*)dataptr;
                    int size = Marshal.SizeOf(src);
                    if ((packet->_Header.size + size) > Constants.MaxpacketSize)
                        return false;
                    // The struct is marshaled into unmanaged memory first, then copied into the
                    // managed buffer at the current end.
                    IntPtr buf = Marshal.AllocHGlobal(size);
                    Marshal.StructureToPtr(src, buf, false);
                    Marshal.Copy(buf, _data, packet->_Header.size, size);
                    this._size = packet->_Header.size += (UInt16)size;
                    Marshal.FreeHGlobal(buf);
                }
                return true;
            }
        }
        public bool Add(ref string src)
        {
            unsafe
            {
                fixed (byte* dataptr = &(this._data[0]))
                {
                    Packet_HEADER* packet = (Packet_HEADER*)dataptr;
                    int offset = sizeof(UInt16);
                    //string to byte
                    if ((packet->_Header.size + offset) <= Constants.MaxpacketSize)
                    {
                        byte[] srcBytes = Encoding.Unicode.GetBytes(src);
                        // The prefix holds the byte length of the UTF-16 text, e.g. 6 for "abc".
                        byte[] len = BitConverter.GetBytes((UInt16)srcBytes.Length);

                        // This check repeats with the text length added, so nothing is written
                        // unless both the prefix and the text fit.
                        if ((packet->_Header.size + offset + srcBytes.Length) > Constants.MaxpacketSize)
                            return false;

                        Buffer.BlockCopy(len, 0, _data, packet->_Header.size, offset);
                        // The size field moves past the prefix first so the text lands directly
                        // after it.
                        packet->_Header.size += (UInt16)offset;

                        Buffer.BlockCopy(srcBytes, 0, _data, packet->_Header.size, srcBytes.Length);
                        this._size = packet->_Header.size += (UInt16)srcBytes.Length;
                    }
                    else
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public bool Add<T>(ref T[] src, int count)
        {
            unsafe
            {
                fixed (byte* dataptr = &(this._data[0]))
                {
                    Packet_HEADER* packet = (Packet_HEADER*)dataptr;
                    int size = Marshal.SizeOf(typeof(T));
                    // Room for all count elements is checked at once, so the array is appended
                    // whole or not at all; src must hold at least count elements.
                    if ((packet->_Header.size + size * count) > Constants.MaxpacketSize)
                        return false;
                    for (int i = 0; i < count; ++i)
                    {
                        IntPtr buf = Marshal.AllocHGlobal(size);
                        Marshal.StructureToPtr(src[i], buf, false);
                        Marshal.Copy(buf, _data, packet->_Header.size, size);
                        Marshal.FreeHGlobal(buf);
                        packet->_Header.size += (UInt16)size;
                    }
                    // _size is synced once after the loop, because only the header field advances
                    // per element.
                    this._size = packet->_Header.size;
                }
                return true;
            }
        }
        public PacketSend(UInt16 opcode)
        {
            _data = new byte[Constants.MaxpacketSize];
            Clear(opcode);
        }
    }
}
