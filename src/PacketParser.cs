/*
 * Declares the packet handler callback and the packed wire header: a sequence number, a client
 * value, then message id and total packet size. With Pack = 1 the header has no padding.
 */
using System;
using System.Runtime.InteropServices;

namespace ClientNetwork
{
    public delegate bool PacketParser(PacketRecv kRecv, AsyncSession kSession);
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct common
    {
        public uint sequence;
    }
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct header
    {
        public UInt16 id;
        public UInt16 size;
    }
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Packet_HEADER
    {
        public common _Common;
        public uint Client;
        public header _Header;
    }
}
