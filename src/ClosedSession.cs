/*
 * Declares the callback that receives the session being closed.
 */
using System.Net.Sockets;

namespace ClientNetwork
{
    public delegate void ClosedSession(AsyncSession kSession);
}
