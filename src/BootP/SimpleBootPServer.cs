/*
 * Answers BootP requests that arrive on a UDP server. Each datagram is screened, then the client
 * hardware address and client IP are read from fixed offsets, and a caller-supplied handler fills
 * in a BootPRequestHandlerArgs. When the handler sets AssignNewIpAddress, a BootPReply built from
 * the request and those args is sent to port 68. Start and Stop only gate the underlying UDP
 * server, and Dispose releases it. The handler runs on whatever thread raises the DataReceived
 * event.
 */
namespace Oblerio.Net.BootP
{
    using Oblerio.Net.Udp;
    using Oblerio.Utilities.Mocking;
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.Net;

    /// <summary>
    /// Carries the request to the handler and the handler's answer back; the four server lists
    /// start empty, never null, so the handler can add to them directly.
    /// </summary>
    public class BootPRequestHandlerArgs
    {
        public BootPRequestHandlerArgs(string macAddress, string ipAddress)
        {
            MacAddress = macAddress;
            IpAddress = ipAddress;
            Routers = new List<string>();
            TimeServers = new List<string>();
            NameServers = new List<string>();
            NtpServers = new List<string>();
        }

        /// <summary>
        /// Stays false unless the handler sets it, and while false no reply is sent.
        /// </summary>
        public bool AssignNewIpAddress { get; set; }

        public string MacAddress { get; private set; }

        /// <summary>
        /// Starts as the client address read from the request; the handler may overwrite it with
        /// the address to assign.
        /// </summary>
        public string IpAddress { get; set; }

        public string SubNetMask { get; set; }

        public int TimeOffset { get; set; }

        public List<string> Routers { get; set; }

        public List<string> TimeServers { get; set; }

        public List<string> NameServers { get; set; }

        public List<string> NtpServers { get; set; }

        public string Hostname { get; set; }

        public string Domain { get; set; }
    }

    /// <summary>
    /// Simple implementation of a BootP server.
    /// Parses the MAC ID of the requesting device and returns a BOOTREPLY.
    /// </summary>
    public class SimpleBootPServer : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SimpleBootPServer));
        private readonly BootPRequestHandler _requestHandler;
        private readonly IPAddress _serverAddress;
        private readonly IUdpServer _udpServer;
        private bool _isRunning;

        public delegate void BootPRequestHandler(BootPRequestHandlerArgs args);

        /// <summary>
        /// Creates a server that receives on port 67 of every local address.
        /// </summary>
        public SimpleBootPServer(IPAddress serverAddress, BootPRequestHandler requestHandler)
            : this(new UdpServer(new UdpClientWrapper(new IPEndPoint(IPAddress.Any, 67))), serverAddress, requestHandler)
        {
        }

        /// <summary>
        /// Only the handler is checked for null. Subscribing here means datagrams reach
        /// OnDataReceived once the UDP server is started.
        /// </summary>
        internal SimpleBootPServer(IUdpServer udpServer, IPAddress serverAddress, BootPRequestHandler requestHandler)
        {
            if (requestHandler == null)
            {
                throw new ArgumentNullException(StringResources.LookupString(1979113094));
            }
            _serverAddress = serverAddress;
            _udpServer = udpServer;
            _udpServer.DataReceived += OnDataReceived;
            _requestHandler = requestHandler;
        }

        public void Dispose()
        {
            if (_udpServer != null)
            {
                _udpServer.Dispose();
            }
        }

        /// <summary>
        /// Starts the BootP server
        /// </summary>
        public void Start()
        {
            if (_isRunning)
            {
                return;
            }
            // Setting the flag first makes repeated Start calls no-ops.
            _isRunning = true;
            _udpServer.Start();
            Log.Debug(StringResources.LookupString(1979113116));
        }

        /// <summary>
        /// Stops the BootP server.
        /// </summary>
        public void Stop()
        {
            if (!_isRunning)
            {
                return;
            }
            _udpServer.Stop();
            _isRunning = false;
            Log.Debug(StringResources.LookupString(1979113142));
        }

        /// <summary>
        /// Returns the client IP address contained in the request as text.
        /// </summary>
        /// <param name="receivedData">The received BootP request.</param>
        /// <returns>The IP address.</returns>
        private static string GetClientIpAddressString(byte[] receivedData)
        {
            byte[] addressBytes = new byte[4];
            Array.Copy(receivedData, 12, addressBytes, 0, 4);
            return new IPAddress(addressBytes).ToString();
        }

        /// <summary>
        /// This function extracts a MAC ID from the received BootP request.
        /// </summary>
        /// <param name="receivedData">This is the BootP request send to the server which contains
        /// the MAC ID of the requesting device at the position 28ff</param>
        private static string GetMacAddress(byte[] receivedData)
        {
            // Reads six bytes from offset 28 regardless of the hardware length declared in the
            // packet; BitConverter gives "00-1A-2B-3C-4D-5E", which becomes "00:1A:2B:3C:4D:5E".
            return BitConverter.ToString(receivedData, 28, 6).Replace('-', ':');
        }

        private static IPAddress GetReplyAddress(byte[] receivedData)
        {
            IPAddress address = GetClientIpAddress(receivedData);
            // When the client address text matches the looked-up string, the reply is broadcast
            // instead of sent to that address.
            if (address.ToString() == StringResources.LookupString(1979113160))
            {
                address = IPAddress.Broadcast;
            }
            return address;
        }

        private static IPAddress GetClientIpAddress(byte[] receivedData)
        {
            byte[] addressBytes = new byte[4];
            Array.Copy(receivedData, 12, addressBytes, 0, 4);
            return new IPAddress(addressBytes);
        }

        private static bool IsIgnoredRequest(byte[] receivedData)
        {
            // Only BOOTREQUEST packets (op code 1) pass; any packet carrying option 53, the DHCP
            // message type, is left alone, so this server answers plain BootP only.
            return receivedData[0] != 1 || new BootPMessage(receivedData).Options.ContainsKey(53);
        }

        private void SendReply(BootPReply reply, IPAddress address)
        {
            // Port 68 is the BootP client port.
            _udpServer.Send(reply.ToBytes(), new IPEndPoint(address, 68));
        }

        private void OnDataReceived(object sender, DataReceivedHandlerArgs args)
        {
            if (IsIgnoredRequest(args.ReceivedData))
            {
                return;
            }

            // Parsing errors here fall outside the try below, so they propagate to the UDP
            // server's receive callback, which logs them and keeps receiving.
            string macAddress = GetMacAddress(args.ReceivedData);
            string ipAddress = GetClientIpAddressString(args.ReceivedData);
            Log.DebugFormat(StringResources.LookupString(1979113178), macAddress, ipAddress);
            BootPRequestHandlerArgs requestArgs = new BootPRequestHandlerArgs(macAddress, ipAddress);
            // A handler failure is logged and processing continues, so a reply still goes out if
            // the handler set AssignNewIpAddress before throwing.
            try
            {
                _requestHandler.Invoke(requestArgs);
            }
            catch (Exception ex)
            {
                Log.FatalFormat(StringResources.LookupString(1979112995), ex.Message);
            }

            if (requestArgs.AssignNewIpAddress)
            {
                IPAddress replyAddress = GetReplyAddress(args.ReceivedData);
                // The server's own address is passed to the reply as text.
                BootPReply reply = new BootPReply(args.ReceivedData, requestArgs, _serverAddress.ToString());
                Log.DebugFormat(StringResources.LookupString(1979113051), macAddress, requestArgs.IpAddress);
                SendReply(reply, replyAddress);
            }
        }
    }
}
