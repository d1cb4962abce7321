namespace Oblerio.Net.Tests
{
    using Oblerio.Net.Udp;
    using Oblerio.Utilities.Mocking;
    using System.Collections.Concurrent;
    using System.Net;
    using System.Net.Sockets;
    using Xunit;

    public class UdpServerTests
    {
        [Fact]
        public void HandsDatagramsToSubscribersAndSendsToTheGivenEndpoint()
        {
            var serverEndPoint = new IPEndPoint(IPAddress.Loopback, FreePort());
            using var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            peer.Client.ReceiveTimeout = 5000;
            var peerEndPoint = (IPEndPoint)peer.Client.LocalEndPoint;
            var received = new BlockingCollection<DataReceivedHandlerArgs>();
            using var server = new UdpServer(new UdpClientWrapper(serverEndPoint));
            server.DataReceived += (sender, args) => received.Add(args);
            server.Start();

            peer.Send(new byte[0], 0, serverEndPoint);
            peer.Send(new byte[] { 1, 2, 3 }, 3, serverEndPoint);

            // The empty datagram came first and is not handed on.
            Assert.True(received.TryTake(out var first, 5000));
            Assert.Equal(new byte[] { 1, 2, 3 }, first.ReceivedData);
            Assert.Equal(peerEndPoint, first.RemoteIpEndPoint);

            server.Send(new byte[] { 4, 5 }, peerEndPoint);
            IPEndPoint sender = null;
            Assert.Equal(new byte[] { 4, 5 }, peer.Receive(ref sender));
            Assert.Equal(serverEndPoint, sender);
            server.Stop();
        }

        internal static int FreePort()
        {
            using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        }
    }
}
