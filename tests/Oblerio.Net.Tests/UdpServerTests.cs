/*
 * Tests UdpServer over real loopback sockets and with FakeUdpClient. FakeUdpClient's BeginReceive
 * only counts calls and never fires a callback, so a test drives the receive loop by calling
 * ReceiveCallback itself. The Receives count shows how many receives the server has posted, which
 * is how the tests see what Start, Stop and Dispose do to the loop.
 */
namespace Oblerio.Net.Tests
{
    using Oblerio.Net.Udp;
    using Oblerio.Utilities.Mocking;
    using System;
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
            // The reply comes from the server's bound endpoint, so Send uses the same client that
            // receives.
            Assert.Equal(serverEndPoint, sender);
        }

        [Fact]
        public void DisposingARunningServerPostsNoReceiveOnTheClosedClient()
        {
            var client = new FakeUdpClient();
            var server = new UdpServer(client);
            server.Start();

            server.Dispose();
            // A callback can still arrive after Dispose. It must post no receive on the closed
            // client, so Receives stays at the 1 posted by Start.
            server.ReceiveCallback(null);

            Assert.True(client.Closed);
            Assert.Equal(1, client.Receives);
        }

        [Fact]
        public void DataArrivingAfterStopIsNotHandedOn()
        {
            var client = new FakeUdpClient();
            var server = new UdpServer(client);
            var handedOn = 0;
            server.DataReceived += (sender, args) => handedOn++;
            server.Start();
            // One callback hands on one datagram and posts the next receive, making Receives 2.
            server.ReceiveCallback(null);

            server.Stop();
            // A callback after Stop hands nothing on and posts no receive, so the counts stay at 1
            // and 2.
            server.ReceiveCallback(null);

            Assert.Equal(1, handedOn);
            Assert.Equal(2, client.Receives);
        }

        [Fact]
        public void StartRightAfterStopKeepsOneReceiveLoop()
        {
            var client = new FakeUdpClient();
            var server = new UdpServer(client);
            var handedOn = 0;
            server.DataReceived += (sender, args) => handedOn++;
            server.Start();
            server.Stop();
            // Start posted receive 1, which is still pending, and the second Start must not post
            // another. The one callback therefore brings Receives to 2, not 3.
            server.Start();

            server.ReceiveCallback(null);

            Assert.Equal(1, handedOn);
            Assert.Equal(2, client.Receives);
        }

        private static int FreePort()
        {
            // Port 0 lets the OS choose a free port, which the probe releases before the server
            // binds it.
            using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        }

        /// <summary>
        /// Hands one datagram to every receive and, like a real client, refuses calls once closed.
        /// </summary>
        private class FakeUdpClient : IUdpClient
        {
            public int Receives { get; private set; }

            public bool Closed { get; private set; }

            public IAsyncResult BeginReceive(AsyncCallback requestCallback, object state)
            {
                ObjectDisposedException.ThrowIf(Closed, this);
                Receives++;
                return null;
            }

            public byte[] EndReceive(IAsyncResult asyncResult, out IPEndPoint remoteIpEndPoint)
            {
                ObjectDisposedException.ThrowIf(Closed, this);
                remoteIpEndPoint = new IPEndPoint(IPAddress.Loopback, 68);
                return new byte[] { 1 };
            }

            public int Send(byte[] dataBuffer, int bytes, IPEndPoint remoteIpEndPoint) => bytes;

            public void Close() => Closed = true;
        }
    }
}
