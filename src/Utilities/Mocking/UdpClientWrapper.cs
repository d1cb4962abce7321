/*
 * Adapts UdpClient to IUdpClient so that UdpServer can take either a real socket or a test double.
 * Each member forwards straight to the wrapped client, which is bound in the constructor and
 * released by Close.
 */
namespace Oblerio.Utilities.Mocking
{
    using System;
    using System.Net;
    using System.Net.Sockets;

    /// <summary>
    /// Wraps a <see cref="UdpClient">UdpClient</see> bound to a local endpoint, with broadcast
    /// sending enabled so that a reply may go to 255.255.255.255.
    /// </summary>
    public class UdpClientWrapper : IUdpClient
    {
        private readonly UdpClient _udpClient;

        public UdpClientWrapper(IPEndPoint localIpEndPoint)
        {
            // Binding happens here, so a port already in use fails at construction rather than at
            // the first receive.
            _udpClient = new UdpClient(localIpEndPoint) { EnableBroadcast = true };
        }

        public IAsyncResult BeginReceive(AsyncCallback requestCallback, object state)
        {
            return _udpClient.BeginReceive(requestCallback, state);
        }

        public byte[] EndReceive(IAsyncResult asyncResult, out IPEndPoint remoteIpEndPoint)
        {
            // C# requires an out parameter to be assigned before it is passed by ref, and
            // EndReceive then overwrites it with the sender's endpoint.
            remoteIpEndPoint = null;
            return _udpClient.EndReceive(asyncResult, ref remoteIpEndPoint);
        }

        public int Send(byte[] dataBuffer, int bytes, IPEndPoint remoteIpEndPoint)
        {
            return _udpClient.Send(dataBuffer, bytes, remoteIpEndPoint);
        }

        public void Close()
        {
            _udpClient.Close();
        }
    }

    public interface IUdpClient
    {
        IAsyncResult BeginReceive(AsyncCallback requestCallback, object state);
        byte[] EndReceive(IAsyncResult asyncResult, out IPEndPoint remoteIpEndPoint);
        int Send(byte[] dataBuffer, int bytes, IPEndPoint remoteIpEndPoint);
        void Close();
    }
}
