/*
 * Runs one TCP client connection with two BackgroundWorker loops rather than socket callbacks.
 * Initialize or InitializeNoDNS sets the endpoint, event handlers and queue sizes. Connect then
 * starts BeginConnect with a 10-second timer, and the connect callback opens a NetworkStream and
 * starts the receive and send workers. OnReceive reads into _buffer and cuts whole packets into
 * _queue, which the caller drains through Recv. Send puts data into _send_queue and signals
 * _send_event, waking OnSend to write it. lockobj orders OnSend's writes against Disconnect, which
 * closes the socket, stops the workers and clears both queues.
 */
using System;
using System.IO;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Timers;
using System.ComponentModel;

namespace ClientNetwork
{
    /// <summary>
    /// A SocketException subclass that carries an object Result. Every event raised in this class
    /// passes null in its place.
    /// </summary>
    public class NetWorkEvent : SocketException
    {
        private Object result;
        public object Result
        {
            get { return result; }
            set { result = value; }
        }
    }

    public class ClientNet
    {
        public delegate void SystemErrorHandler(string msg);
        public delegate void ConnectingSuccessedEventHandler(object sender, NetWorkEvent e);
        public delegate void ConnectingFailedEventHandler(object sender, NetWorkEvent e);
        public delegate void DisconnectedEventHandler(object sender, NetWorkEvent e);
        private event ConnectingSuccessedEventHandler eConnectingSuccessed;
        private event ConnectingFailedEventHandler eConnectingFailed;
        private event DisconnectedEventHandler eDisconnected;
        private event SystemErrorHandler eError;

        private Socket clientSocket;
        private NetworkStream networkStream;

        private BackgroundWorker bwReceiver;
        private BackgroundWorker bwSender;

        /// <summary>
        /// Defaults to CNotuse_Descrypt. replace_descrypt can swap it before connecting.
        /// </summary>
        private IDescrypt _descrypt = null;
        private CBuffer _buffer = null;
        private Queue _queue = null;
        private SendQueue _send_queue = null;

        private System.Timers.Timer m_connectTimer;

        /// <summary>
        /// The send queue holds four times the receive queue size given to Initialize.
        /// </summary>
        private const int SEND_QUEUE_SIZE_FACTOR = 4;
        /// <summary>
        /// Milliseconds, so a connect that has not finished after 10 seconds is reported as failed.
        /// </summary>
        private const int CONNECT_TIMEOUT = 10000;

        /// <summary>
        /// Value that specifies whether the Socket is connected to a remote host as of the last Receive or Send operation or Disconnect method usage, regardless of time.
        /// </summary>
        public bool Connected
        {
            get
            {
                if (clientSocket != null)
                    return clientSocket.Connected;
                else
                    return false;
            }
        }

        /// <summary>
        /// A Boolean value that specifies whether the stream bypasses the Nagle algorithm.
        /// </summary>
        public bool Nagle
        {
            // clientSocket is null until Connect runs, so reading or setting this earlier throws
            // NullReferenceException.
            get { return clientSocket.NoDelay; }
            set { clientSocket.NoDelay = value; }
        }

        private IPEndPoint remoteEP = null;
        /// <summary>
        /// Starts unsignalled. Send and Disconnect set it, and OnSend waits on it between writes.
        /// </summary>
        private ManualResetEvent _send_event = new ManualResetEvent(false);
        private Object lockobj = new Object();
        /// <summary>
        /// True after Initialize or Connect and false after Disconnect. Disconnect raises
        /// eDisconnected only while it is true, so the event fires once per connection.
        /// </summary>
        private bool bConnect = true;

        /// <summary>
        /// Constructor.
        /// </summary>
        public ClientNet() {
            _descrypt = new CNotuse_Descrypt();
            // Four maximum-size packets: 4 × 65535 = 262140 bytes.
            _buffer = new CBuffer(Constants.MaxpacketSize * 4);
            _queue = new Queue();
            _send_queue = new SendQueue();

            // The default handler writes the message to the console.
            eError = new SystemErrorHandler(Default_Error_Handler);
        }

        /// <summary>
        /// Refused while connected, because the receive worker uses _descrypt for every header.
        /// </summary>
        public bool replace_descrypt(IDescrypt replace_des) {
            if (Connected) return false;
            _descrypt = replace_des;
            return true;
        }

        public bool replace_buffer(CBuffer replace_buff) {
            if (Connected) return false;
            _buffer = replace_buff;
            return true;
        }

        /// <summary>
        /// Replaces the handler rather than adding one. It applies at once, even while connected.
        /// </summary>
        public void relpace_error_handler(SystemErrorHandler eErrorHandler)
        {
            eError = eErrorHandler;
        }

        /// <summary>
        /// IPAddress.Parse accepts only a literal address and throws FormatException for a host
        /// name. Otherwise this sets the same state as Initialize.
        /// </summary>
        public bool InitializeNoDNS(string remoteIP, int port, int queuesize, ConnectingSuccessedEventHandler ehConnectingSuccessed, 
                ConnectingFailedEventHandler ehConnectingFailed, DisconnectedEventHandler ehDisconnected) {
            remoteEP = new IPEndPoint(System.Net.IPAddress.Parse(remoteIP), port);

            this.eConnectingSuccessed = ehConnectingSuccessed;
            this.eConnectingFailed = ehConnectingFailed;
            this.eDisconnected = ehDisconnected;

            bConnect = true;

            // The &= keeps false if either queue fails to initialize, and, unlike &&, both
            // Initialize calls always run.
            bool br = _queue.Initialize(queuesize);
            br &= _send_queue.Initialize(queuesize * SEND_QUEUE_SIZE_FACTOR);
            return br;
        }

        public bool Initialize(string remoteIP, int port, int queuesize, ConnectingSuccessedEventHandler ehConnectingSuccessed,
                ConnectingFailedEventHandler ehConnectingFailed, DisconnectedEventHandler ehDisconnected)
        {
            // Resolves the name and takes the first IPv4 address. If there is none, remoteEP keeps
            // its earlier value, which is null before any Initialize.
            IPHostEntry IPHost = Dns.GetHostEntry(remoteIP);

            for (int i = 0; i < IPHost.AddressList.Length; ++i)
            {
                if (IPHost.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
                {
                    remoteEP = new IPEndPoint(IPHost.AddressList[i], port);
                    break;
                }
            }

            this.eConnectingSuccessed = ehConnectingSuccessed;
            this.eConnectingFailed = ehConnectingFailed;
            this.eDisconnected = ehDisconnected;

            bConnect = true;

            bool br = _queue.Initialize(queuesize);
            br &= _send_queue.Initialize(queuesize * SEND_QUEUE_SIZE_FACTOR);
            return br;
        }

        /// <summary>
        /// Makes a new socket on each call and returns its handle before the connection completes.
        /// The result arrives later through eConnectingSuccessed or eConnectingFailed.
        /// </summary>
        public IntPtr Connect()
        {
            clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            clientSocket.NoDelay = true;
            bConnect = true;

            AsyncCallback callBack = new AsyncCallback(bwConnectorRunWorkerCompleted);
            // Setup connection timeout event
            m_connectTimer = new System.Timers.Timer(CONNECT_TIMEOUT);
            // The timer fires on a thread-pool thread and reads the clientSocket and
            // m_connectTimer fields at that moment, not at the moment Connect was called.
            m_connectTimer.Elapsed += (sender, e) => { bwConnectorRunWorkerElapsed(clientSocket, m_connectTimer); };
            m_connectTimer.Start();

            clientSocket.BeginConnect(remoteEP, callBack, clientSocket);
            return clientSocket.Handle;
        }

        /// <summary>
        /// bSelf true marks a disconnect the caller asked for and suppresses eDisconnected.
        /// Exceptions thrown by that handler are routed to eError instead of escaping.
        /// </summary>
        public bool Disconnect(bool bSelf)
        {
            Monitor.Enter(lockobj);
            if (bConnect == true && bSelf == false && null != eDisconnected)
            {            
                try
                {
                    this.eDisconnected(clientSocket.Handle, null);
                }
                catch (Exception handler_exception)
                {
                    this.eError(handler_exception.Message);
                }
            }

            // Make sure Connection timeout events are unhooked.  
            if (m_connectTimer != null)
            {
                // Disposing stops a pending connect timeout from firing after the disconnect.
                m_connectTimer.Dispose();
            }

            //called by client.
            bConnect = false;

            if (clientSocket != null)
            {
                try
                {
                    clientSocket.Close();
                    // CancelAsync only requests cancellation. The worker loops actually end
                    // because they test clientSocket.Connected.
                    bwReceiver.CancelAsync();
                    bwSender.CancelAsync();
                }
                catch (Exception network_exception)
                {
                    // On this path the lock is released before the error handler runs and the
                    // queues are not cleared.
                    Monitor.Exit(lockobj);
                    this.eError(network_exception.Message);
                    return false;
                }
            }
            _queue.Clear();
            _send_queue.Clear();
            
            Monitor.Exit(lockobj);
            // Wakes OnSend if it is blocked in WaitOne, so it sees the closed socket and leaves
            // its loop.
            _send_event.Set();
            return true;
        }

        /// <summary>
        /// Returns false when not connected. OnSend is signalled only when Enqueue returns a
        /// positive value. An exception disconnects with bSelf false, so eDisconnected is raised.
        /// </summary>
        public bool Send(PacketSend packetsend)
        {
            try
            {
                if (!Connected) return false; 
                if (0 < _send_queue.Enqueue(packetsend))
                    _send_event.Set();
                   
                return true;
            }
            catch (Exception network_exception)
            {
                this.eError(network_exception.Message);
                this.Disconnect(false);
                return false;
            }
        }

        /// <summary>
        /// Does not wait. Received packets only sit in _queue, so the caller must poll this.
        /// </summary>
        public bool Recv(PacketRecv packetrecv)
        {
            return _queue.Dequeue(packetrecv);
        }

        private void bwConnectorDoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                clientSocket.Connect(remoteEP);

                networkStream = new NetworkStream(clientSocket);

                bwReceiver = new BackgroundWorker();
                bwReceiver.WorkerSupportsCancellation = true;
                bwReceiver.DoWork += new DoWorkEventHandler(OnReceive);
                bwReceiver.RunWorkerAsync();

                // Start asynchronos sending service
                bwSender = new BackgroundWorker();
                bwSender.WorkerSupportsCancellation = true;
                bwSender.DoWork += new DoWorkEventHandler(OnSend);
                bwSender.RunWorkerAsync();

            }
            catch (Exception network_exception)
            {
                System.Diagnostics.Debug.Print("bwConnectorDoWork exeception");
                this.eError(network_exception.Message);
            }
        }

        // This function is called after connect timed out.
        private void bwConnectorRunWorkerElapsed(Socket sock, System.Timers.Timer timer)
        {
            // Shut down socket on failure.  Prevent semi-open sockets due to long TW interval.
            sock.Close();

            // A System.Timers.Timer repeats by default, so it is disposed inside its own handler
            // to stop it firing every 10 seconds.
            timer.Dispose();

            // eError is called before eConnectingFailed, so both handlers see the timeout.
            this.eError("Connect time out..");
            if (null != eConnectingFailed)
                this.eConnectingFailed(this, null);
        }

        // This function is called after connect succeeded/failed.
        private void bwConnectorRunWorkerCompleted(IAsyncResult ar)
        {
            bool bSuccess = false;
            try
            {
                // The NetworkStream constructor throws IOException if the socket did not connect,
                // so a failed connect reaches the catch and is reported through eConnectingFailed.
                networkStream = new NetworkStream(clientSocket);

                bwReceiver = new BackgroundWorker();
                bwReceiver.WorkerSupportsCancellation = true;
                bwReceiver.DoWork += new DoWorkEventHandler(OnReceive);
                bwReceiver.RunWorkerAsync();

                // Start asynchronos sending service
                bwSender = new BackgroundWorker();
                bwSender.WorkerSupportsCancellation = true;
                bwSender.DoWork += new DoWorkEventHandler(OnSend);
                bwSender.RunWorkerAsync();

                bSuccess = true;
            }
            catch (Exception network_exception)
            {
                bSuccess = false;
                this.eError(network_exception.Message);
            }
            finally
            {
                // The timer is disposed on both outcomes so the timeout cannot report a connection
                // that has already been decided.
                m_connectTimer.Dispose();
            }

            if (bSuccess)
            {
                if (null != eConnectingSuccessed)
                    this.eConnectingSuccessed(this, null);
            }
            else
            {
                if (null != eConnectingFailed)
                    this.eConnectingFailed(this, null);
            }
        }

        /// <summary>
        /// Sleeps on _send_event, then writes the front of _send_queue under lockobj so a write
        /// never overlaps Disconnect's close and clear.
        /// </summary>
        private void OnSend(object sender, DoWorkEventArgs e)
        {
            while (clientSocket.Connected)
            {
                _send_event.WaitOne();

                Monitor.Enter(lockobj);
                // The socket closed while this worker waited. continue re-tests the loop
                // condition, which then ends the loop.
                if (!clientSocket.Connected) //called by server.
                {
                    Monitor.Exit(lockobj);
                    continue;
                }

                try
                {
                    byte[] low_buffer = null;
                    int iSendFrontPos = 0;
                    int iSendSize = 0;

                    if (!_send_queue.FrontData(ref low_buffer, out iSendFrontPos, out iSendSize)) {
                        // The reset happens under the lock so the worker sleeps until the next
                        // Send signals.
                        _send_event.Reset();
                        // A Send that enqueued and signalled just before the reset is not lost.
                        if (0 < _send_queue._Size)
                            _send_event.Set();
                        Monitor.Exit(lockobj);
                        continue;
                    }

                    // NetworkStream.Write blocks until every byte is written, so exactly iSendSize
                    // bytes are dequeued afterwards.
                    networkStream.Write(low_buffer, iSendFrontPos, iSendSize);
                    networkStream.Flush();
                    _send_queue.Dequeue(iSendSize);
                }
                catch (Exception network_exception)
                {
                    // The lock is released here because the return skips the Exit at the loop end.
                    // Disconnect(false) then raises eDisconnected.
                    Monitor.Exit(lockobj);
                    this.eError(network_exception.Message);
                    this.Disconnect(false);
                    return;
                }
                Monitor.Exit(lockobj);
            }
        }

        /// <summary>
        /// Blocking read loop for the receive worker. A zero-byte read or any exception ends the
        /// loop, and Disconnect(false) always follows.
        /// </summary>
        private unsafe void OnReceive(object sender, DoWorkEventArgs e)
        {
            while (clientSocket.Connected)
			{
                try {
                    if (!_buffer.recv_data_copy(networkStream)) break;

                    bool bRead = true;
                    // The same framing as the socket-callback session: the header is decrypted at
                    // the read position, its size is checked, and the loop stops when the packet
                    // is not complete.
                    while (_buffer.get_used_size() >= Constants.PacketheaderSize)
                    {
                        byte[] low_buffer = _buffer.get_buffer();
                        if (bRead) {
                            if (!Header_decrypt(low_buffer))
                                break;
                        }
                        fixed (byte* p = &low_buffer[_buffer.get_read_pos()]) {
                            Packet_HEADER* pt = (Packet_HEADER*)p;
                            if (pt->_Header.size < Constants.PacketheaderSize || pt->_Header.size > _buffer.get_max_size())
                                throw new Exception("invalid packet size");
                            bRead = _buffer.get_used_size() >= pt->_Header.size;
                            if (!bRead)
                                break;
                            // Example: with 300 unread bytes and a header size of 120, this queues
                            // 120 bytes and moves the read index to leave 180.
                            _queue.Enqueue(low_buffer, _buffer.get_read_pos(), pt->_Header.size);
                            _buffer.set_read_pos(pt->_Header.size);
                        }
                    }
                    // Moves the incomplete packet to offset 0 so the next read appends after it.
                    _buffer.arrange();
                } catch (Exception network_exception) {
                    this.eError(network_exception.Message);
                    if (clientSocket != null && clientSocket.Connected)
                        clientSocket.Disconnect(true); // called by client
                    break;
                }
			}
            // Raises eDisconnected only if bConnect is still true, that is, if the client has not
            // already called Disconnect.
            Disconnect(false);
        }

        /// <summary>
        /// Decrypts the header in place at the read position and throws on failure or length
        /// mismatch, so it only ever returns true.
        /// </summary>
        private bool Header_decrypt(byte[] low_buffer) {
            int len = 0;
            if (!_descrypt.decrypt(low_buffer, _buffer.get_read_pos(), Constants.PacketheaderSize,
                            low_buffer, _buffer.get_read_pos(), out len) || len != Constants.PacketheaderSize)
                throw new Exception("decrypt fail");
            return true;
        }

        private void Default_Error_Handler(string msg) { System.Console.WriteLine(msg); }
    }
}
