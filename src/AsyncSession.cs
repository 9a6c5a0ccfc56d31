/*
 * Runs one TCP client connection on the socket's Begin/End callbacks rather than on dedicated
 * threads. Init creates the socket and buffers, and Connect then starts BeginConnect.
 * ConnectCallBack marks the session connected and starts the receive chain: each RecvCallBack cuts
 * whole packets out of m_kBuffer into m_kQueue, passes every queued packet to the parser callback
 * and then posts the next receive. Outgoing data goes through m_kSendQueue; Send starts a
 * transfer, and SendCallBack chains the next one while data remains. A socket error in a callback,
 * a zero-byte read, an invalid header size or a parser returning false leads to DisConnect, which
 * closes the socket, clears both queues and calls the closed-session callback.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;

namespace ClientNetwork {
    public class AsyncSession {
        /// <summary>
        /// Only the index is stored here. The socket, buffers and callbacks are created later by
        /// Init(int, ...), so m_Sock stays null until then.
        /// </summary>
        public AsyncSession(int iSessionIndex)
        {
            m_iSessionIndex = iSessionIndex;
        }
        private Socket m_Sock;
        private string m_strIP;
        private int m_iPort;

        private IDescrypt m_kDescrypt;
        private CBuffer m_kBuffer;
        private Queue m_kQueue;
        private SendQueue m_kSendQueue;

        private PacketRecv m_kPacketRecv;
        private PacketParser m_kPacketParserFuncPtr = null;
        private ClosedSession m_kClosedSessionFuncPtr = null;
        /// <summary>
        /// Stays -1 only if the constructor is skipped. AsyncNet passes each session its array
        /// position.
        /// </summary>
        private int m_iSessionIndex = -1;

        /// <summary>
        /// Set true only in ConnectCallBack after EndConnect succeeds, and false in DisConnect.
        /// Each callback checks it first, so completions that arrive after DisConnect return
        /// without touching the closed socket.
        /// </summary>
        private bool m_bConnected = false;

        public bool IsConnected() { return m_bConnected; }

        /// <summary>
        /// Used after a failed BeginConnect to close the socket if it reports itself connected.
        /// </summary>
        private void Init()
        {
            if (m_Sock.Connected)
                m_Sock.Close();
        }
        public int GetSessionIndex() { return m_iSessionIndex; }

        /// <summary>
        /// A new socket is made on every call. The buffers, queues and callbacks are built only
        /// while m_kDescrypt is still null, so a later Init keeps the first queue size and
        /// callbacks.
        /// </summary>
        public void Init(int iQueuesize, PacketParser parserFuncPtr, ClosedSession closedsessionFuncPtr) {
            m_Sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            m_Sock.NoDelay = true;

            if (m_kDescrypt == null) {
                m_kDescrypt = new CNotuse_Descrypt();
                // The header check in RecvCallBack rejects any packet larger than this buffer, so
                // one packet can be at most 65535 bytes here.
                m_kBuffer = new CBuffer(Constants.MaxpacketSize);
                m_kQueue = new Queue();
                m_kSendQueue = new SendQueue();
                m_kQueue.Initialize(iQueuesize);
                m_kSendQueue.Initialize(iQueuesize);
                m_kPacketRecv = new PacketRecv();
                m_kPacketParserFuncPtr = parserFuncPtr;
                m_kClosedSessionFuncPtr = closedsessionFuncPtr;
            }
        }

        /// <summary>
        /// The endpoint is stored so the private Connect can retry it from ConnectCallBack without
        /// the caller.
        /// </summary>
        public void Connect(string strIP, int iPort) {

            m_strIP = strIP;
            m_iPort = iPort;

            Connect();
        }

        private void Connect()
        {
            try
            {
                // m_Sock is passed as the async state, and ConnectCallBack reads it back to call
                // EndConnect.
                m_Sock.BeginConnect(m_strIP, m_iPort, new AsyncCallback(ConnectCallBack), m_Sock);
            }
            catch (Exception e)
            {
                Debug.WriteLine("Connect " + e.Message);
                Init();
            }
        } 

        /// <summary>
        /// The early return means a second DisConnect does nothing, so the closed-session callback
        /// runs at most once per connection. The flag is cleared before the socket closes so that
        /// receive and send callbacks failing on the closing socket return early.
        /// </summary>
        public void DisConnect() {
            if (!IsConnected())
                return;

            m_bConnected = false;
            try {
                m_Sock.Shutdown(SocketShutdown.Both);
                m_Sock.Close();
                m_kQueue.Clear();
                m_kSendQueue.Clear();
                // This is inside the same try as Shutdown and Close, so the callback is skipped
                // when either of those throws a SocketException.
                if (m_kClosedSessionFuncPtr != null)
                	m_kClosedSessionFuncPtr(this);
            } catch (SocketException se) {
                Debug.WriteLine("DisConnect " + se.Message);
            }
        }

        private void ConnectCallBack(IAsyncResult result)
        {
            try
            {
                Socket sock = (Socket)result.AsyncState;
                if (sock == null) 
                {
                    Connect();
                    return;
                }
                sock.EndConnect(result);
                Debug.Write("Connect OK\r\n");
                m_bConnected = true;
                Receive();
            }
            catch(SocketException se)
            {
                Debug.WriteLine("ConnectCallBack " + se.Message);
                // Only a NotConnected error retries the connect. Any other SocketException leaves
                // the session unconnected, with no callback.
                if(se.SocketErrorCode == SocketError.NotConnected)
                    Connect();
            }
        }

        private void Receive() {
            if (!IsConnected())
                return;
            try {
                // Reads into the free space of m_kBuffer. arrange() at the end of each
                // RecvCallBack leaves the read position at 0, so the write position plus
                // get_emtpy_size() equals the buffer length and the count stays inside the array.
                m_Sock.BeginReceive(m_kBuffer.get_buffer(), m_kBuffer.get_write_pos(), m_kBuffer.get_emtpy_size(),
                     SocketFlags.None, new AsyncCallback(RecvCallBack), m_Sock);
            } catch (SocketException se) {
                Debug.WriteLine("Receive " + se.Message);
            }
        }

        private unsafe void RecvCallBack(IAsyncResult result)
        {
            if (!IsConnected())
                return;
            int iSize = 0;
            Socket sock = (Socket)result.AsyncState;
            try
            {
                iSize = sock.EndReceive(result);
                if (iSize > 0)
                {
                    // Advances the write position by the bytes just received, since set_write_pos
                    // adds rather than assigns.
                    m_kBuffer.set_write_pos(iSize);

                    // The flag turns false only just before the loop leaves for an incomplete
                    // packet, so every pass through the loop decrypts the header at the current
                    // read position in place.
                    bool bEncrypt = true;
                    while (m_kBuffer.get_used_size() >= Constants.PacketheaderSize)
                    {
                        byte[] low_buffer = m_kBuffer.get_buffer();
                        if (bEncrypt)
                        {
                            // Header_decrypt either returns true or throws, so in practice the
                            // loop goes on to the size check.
                            if (!Header_decrypt(low_buffer))
                                break;
                        }
                        fixed (byte* p = &low_buffer[m_kBuffer.get_read_pos()])
                        {
                            Packet_HEADER* pt = (Packet_HEADER*)p;
                            // A size below the header size would never move the read position
                            // forward, and a size above the buffer capacity could never be
                            // completed, so both cases end the connection.
                            if (pt->_Header.size < Constants.PacketheaderSize || pt->_Header.size > m_kBuffer.get_max_size())
                            {
                                Debug.WriteLine("RecvCallBack invalid packet size");
                                DisConnect();
                                return;
                            }
                            // Example: 300 unread bytes and a header size of 120 queue 120 bytes
                            // and leave 180. If the next header says 250, then 180 < 250 and the
                            // loop stops, keeping those bytes for the next receive.
                            bEncrypt = m_kBuffer.get_used_size() >= pt->_Header.size;
                            if (!bEncrypt)
                                break;
                            m_kQueue.Enqueue(low_buffer, m_kBuffer.get_read_pos(), pt->_Header.size);
                            m_kBuffer.set_read_pos(pt->_Header.size);
                        }
                    }
                    // Moves the partial packet left over to offset 0, so the next BeginReceive
                    // appends right after it.
                    m_kBuffer.arrange();

                    // Drains every packet now in m_kQueue into the single reused m_kPacketRecv. A
                    // false return from the parser disconnects and ends the receive chain.
                    while (Recv(m_kPacketRecv))
                    {
                        if (!m_kPacketParserFuncPtr(m_kPacketRecv, this))
                        {
                            DisConnect();
                            return;
                        }
                    }

                    // The next receive is posted only after parsing, so a session has one receive
                    // outstanding at a time and its parser calls do not overlap.
                    Receive();
                }
                else
                {
                    // EndReceive returning 0 means the peer closed the connection.
                    DisConnect();
                }
            }
            catch(SocketException se)
            {
                // Exceptions from a socket that DisConnect has already closed are dropped
                // silently.
                if (!IsConnected()) return;
                Debug.WriteLine("RecvCallBack " + se.Message);
                DisConnect();
            }
        }

        public void Send(PacketSend packetsend) {
            if (!IsConnected())
                return;

            // A transfer is started here only when Enqueue's result equals this packet's _Size.
            // Otherwise the SendCallBack chain picks the data up.
            if (packetsend._Size == m_kSendQueue.Enqueue(packetsend))
                Send();
        }

        private void Send() {
            if (!IsConnected())
                return;
            try {
                byte[] low_buffer = null;
                int iSendFrontPos = 0;
                int iSendSize = 0;

                // FrontData yields the array, offset and length of the data at the front. A false
                // return means there is nothing to send.
                if (!m_kSendQueue.FrontData(ref low_buffer, out iSendFrontPos, out iSendSize))
                    return;

                m_Sock.BeginSend(low_buffer, iSendFrontPos, iSendSize, SocketFlags.None, new AsyncCallback(SendCallBack), m_Sock);
            } catch (SocketException se) {
                Debug.WriteLine("Send2 " + se.Message);
                DisConnect();
            }
        }

        private void SendCallBack(IAsyncResult result) {
            if (!IsConnected())
                return;

            Socket sock = (Socket)result.AsyncState;
            try {
                // EndSend returns the bytes actually written. That count goes to Dequeue, and a
                // positive result starts another Send for whatever FrontData yields next.
                int iSize = sock.EndSend(result);
                if (iSize == 0)
                    DisConnect();

                if (0 < m_kSendQueue.Dequeue(iSize))
                    Send();
            } catch (SocketException se) {
                Debug.WriteLine("SendCallBack " + se.Message);
                DisConnect();
            }
        }

        private bool Recv(PacketRecv packetrecv) {
            return m_kQueue.Dequeue(packetrecv);
        }

        /// <summary>
        /// Decrypts the PacketheaderSize bytes at the read position in place, since the source and
        /// target are the same array and offset. It throws if decrypt fails or returns another
        /// length, so it only ever returns true.
        /// </summary>
        private bool Header_decrypt(byte[] low_buffer) {
            int len = 0;
            bool br = m_kDescrypt.decrypt(low_buffer, m_kBuffer.get_read_pos(), Constants.PacketheaderSize,
                            low_buffer, m_kBuffer.get_read_pos(), out len);
            if (!br){
                throw new Exception("decrypt fail");
            }
            br = len == Constants.PacketheaderSize;
            if (!br) {
                throw new Exception("decrypt fail");
            }

            return true;
        }
    }
}
