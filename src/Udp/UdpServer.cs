namespace Oblerio.Net.Udp
{
    using Oblerio.Utilities.Mocking;
    using log4net;
    using System;
    using System.Net;

    public class DataReceivedHandlerArgs
    {
        public DataReceivedHandlerArgs(byte[] receivedData, IPEndPoint remoteIpEndPoint)
        {
            ReceivedData = receivedData;
            RemoteIpEndPoint = remoteIpEndPoint;
        }

        public byte[] ReceivedData { get; private set; }

        public IPEndPoint RemoteIpEndPoint { get; private set; }
    }

    /// <summary>
    /// The server uses the <see cref="DataReceivedHandler">DataReceived</see> event to pass the data receieved to the client that created the server.
    /// </summary>
    public class UdpServer : IUdpServer, IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(UdpServer));
        private readonly object _stoppingLock;
        private readonly IUdpClient _udpClient;
        private bool _serverIsRunning;
        private bool _stopping;
        private bool _receivePosted;

        public delegate void DataReceivedHandler(object sender, DataReceivedHandlerArgs args);

        /// <summary>
        /// The empty default delegate keeps Invoke from hitting null when nothing is subscribed.
        /// </summary>
        public event DataReceivedHandler DataReceived = delegate { };

        public UdpServer(IUdpClient udpClient)
        {
            _stoppingLock = new object();
            _udpClient = udpClient;
        }

        /// <summary>
        /// Stopping is read on the callback thread and written from Start and Stop, so every access
        /// takes the lock.
        /// </summary>
        internal bool Stopping
        {
            get
            {
                lock (_stoppingLock)
                {
                    return _stopping;
                }
            }
            set
            {
                lock (_stoppingLock)
                {
                    _stopping = value;
                }
            }
        }

        public void Dispose()
        {
            Stop();
            if (_udpClient != null)
            {
                _udpClient.Close();
            }
        }

        public void Send(byte[] dataBuffer, IPEndPoint remoteIpEndPoint)
        {
            _udpClient.Send(dataBuffer, dataBuffer.Length, remoteIpEndPoint);
        }

        /// <summary>
        /// Start the server
        /// </summary>
        public void Start()
        {
            if (_serverIsRunning)
            {
                return;
            }
            _serverIsRunning = true;
            // A receive still pending from before a Stop is kept: its callback sees Stopping
            // cleared and posts the next one, so only one receive loop runs.
            lock (_stoppingLock)
            {
                Stopping = false;
                if (!_receivePosted)
                {
                    _receivePosted = true;
                    _udpClient.BeginReceive(new AsyncCallback(ReceiveCallback), null);
                }
            }
        }

        /// <summary>
        /// Stop the server
        /// </summary>
        public void Stop()
        {
            if (!_serverIsRunning)
            {
                return;
            }
            // Stop only sets the flag. A receive already posted still completes, but unless Start
            // has run again by then, its callback hands no data on and declines to post another one.
            Stopping = true;
            _serverIsRunning = false;
        }

        /// <summary>
        /// Callback for the BeginReceive
        /// </summary>
        /// <param name="ar">The <see cref="IAsyncResult">IAsyncResult</see> created when the receive was initiated.</param>
        internal void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                IPEndPoint remoteIpEndPoint = null;
                Log.DebugFormat(StringResources.LookupString(1979113380));
                byte[] receivedData = _udpClient.EndReceive(ar, out remoteIpEndPoint);
                // An empty datagram or one with no sender is logged and skipped, so subscribers
                // never see it.
                if (receivedData.Length <= 0 || remoteIpEndPoint == null)
                {
                    Log.Debug(StringResources.LookupString(1979113456));
                }
                else if (!Stopping)
                {
                    Log.Debug(StringResources.LookupString(1979113418));
                    // Subscribers run on the receive callback thread, and the next receive is not
                    // posted until they return.
                    DataReceived.Invoke(this, new DataReceivedHandlerArgs(receivedData, remoteIpEndPoint));
                }
            }
            catch (Exception ex)
            {
                Log.FatalFormat(StringResources.LookupString(1979113244), ex.Message);
            }

            // Checking Stopping and posting the next receive under the same lock keeps Stop from
            // slipping in between the check and the BeginReceive.
            lock (_stoppingLock)
            {
                if (!Stopping)
                {
                    Log.Debug(StringResources.LookupString(1979113275));
                    _udpClient.BeginReceive(new AsyncCallback(ReceiveCallback), null);
                }
                else
                {
                    _receivePosted = false;
                    Log.Debug(StringResources.LookupString(1979113312));
                }
            }
        }
    }

    public interface IUdpServer : IDisposable
    {
        void Start();
        void Stop();
        event UdpServer.DataReceivedHandler DataReceived;
        void Send(byte[] dataBuffer, IPEndPoint remoteIpEndPoint);
    }
}
