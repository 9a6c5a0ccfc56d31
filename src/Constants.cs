/*
 * Shared sizes: a 65535-byte packet limit and the marshalled size of Packet_HEADER.
 */
namespace ClientNetwork
{
    public static class Constants
    {
        public  const int MaxpacketSize = 65535;
        public readonly static int PacketheaderSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(Packet_HEADER));

    }

}
