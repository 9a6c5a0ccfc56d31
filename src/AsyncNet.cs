/*
 * Keeps a fixed pool of AsyncSession objects, one for each index from 0 to the count given to
 * Init, and hands them out by index. Init must run first, because the array is null until then.
 * SetSessionInfo then gives a session its queue size and callbacks, which creates its socket, and
 * that must happen before the session can connect.
 */
using System.Net.Sockets;

namespace ClientNetwork
{
    public class AsyncNet
    {
        private AsyncSession[] m_kAsyncSession = null;
        private int m_iSessionCount = 0;

        public void Init(int iSessionCount)
        {
            m_iSessionCount = iSessionCount;
            m_kAsyncSession = new AsyncSession[m_iSessionCount];
            for (int i = 0; i < m_iSessionCount; ++i)
            {
                m_kAsyncSession[i] = new AsyncSession(i);
            }
        }
        public int GetSessionCount() { return m_iSessionCount; }
        /// <summary>
        /// Forwards to AsyncSession.Init. An index outside 0 to count-1 throws
        /// IndexOutOfRangeException.
        /// </summary>
        public void SetSessionInfo(int iSessionIndex, int iQueuesize, PacketParser parserFuncPtr, ClosedSession closedsessionFuncPtr)
        {

            m_kAsyncSession[iSessionIndex].Init(iQueuesize, parserFuncPtr, closedsessionFuncPtr);
        }
        public AsyncSession GetSession(int iSessionIndex) { return m_kAsyncSession[iSessionIndex]; }
    }
}
