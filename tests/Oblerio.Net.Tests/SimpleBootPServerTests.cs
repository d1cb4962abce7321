/*
 * Checks SimpleBootPServer and BootPMessage against hand-built 300-byte BOOTP requests. The first
 * test runs the server over loopback sockets on ports 67 and 68 and checks the reply byte by byte.
 * The server tests after it use FakeUdpServer, which raises DataReceived on the calling thread and
 * records each Send, so Sent can be checked at once. The last two tests parse requests directly.
 */
namespace Oblerio.Net.Tests
{
    using Oblerio.Net.BootP;
    using Oblerio.Net.Udp;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using Xunit;

    public class SimpleBootPServerTests
    {
        private static readonly byte[] Mac = { 0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E };

        [Fact]
        public void AnswersARequestWithTheAssignedAddressAndOptions()
        {
            // The device binds the BOOTP client port 68, where the reply is sent, and the timeout
            // makes Receive throw instead of hanging if no reply comes.
            using var device = new UdpClient(new IPEndPoint(IPAddress.Loopback, 68));
            device.Client.ReceiveTimeout = 5000;
            using var server = new SimpleBootPServer(IPAddress.Parse("192.168.1.1"), args =>
            {
                // Computed before the fields are overwritten, so a reply is only sent if the
                // handler first saw the request's MAC address and its ciaddr.
                args.AssignNewIpAddress = args.MacAddress == "00:1A:2B:3C:4D:5E" && args.IpAddress == "127.0.0.1";
                args.IpAddress = "192.168.1.50";
                args.SubNetMask = "255.255.255.0";
                // 3600 is 0x0E10, so option 2 below carries 00 00 0E 10.
                args.TimeOffset = 3600;
                args.Routers.Add("192.168.1.254");
                args.TimeServers.Add("192.168.1.2");
                args.NameServers.AddRange(new[] { "192.168.1.3", "192.168.1.4" });
                args.NtpServers.Add("192.168.1.5");
                args.Hostname = "dev";
                args.Domain = "lan";
            });
            server.Start();
            // A request option that fills the area up to byte 299, which the reply must clear.
            byte[] request = Request(1, new byte[] { 12, 57 }.Concat(Enumerable.Repeat((byte)'x', 57)).Append((byte)0xFF).ToArray());

            device.Send(request, request.Length, new IPEndPoint(IPAddress.Loopback, 67));
            IPEndPoint sender = null;
            byte[] reply = device.Receive(ref sender);

            Assert.Equal(300, reply.Length);
            Assert.Equal(2, reply[0]);
            Assert.Equal(request[4..8], reply[4..8]);
            // ciaddr at 12 is zeroed even though the request held 127.0.0.1. yiaddr at 16 carries
            // the assigned address, and siaddr at 20 the server address given to the constructor.
            Assert.Equal(new byte[4], reply[12..16]);
            Assert.Equal(new byte[] { 192, 168, 1, 50 }, reply[16..20]);
            Assert.Equal(new byte[] { 192, 168, 1, 1 }, reply[20..24]);
            Assert.Equal(Mac, reply[28..34]);
            // Each option is code, length, data; the two name servers give option 6 a length of 8,
            // and 0xFF ends the list.
            byte[] options =
            {
                1, 4, 255, 255, 255, 0,
                2, 4, 0x00, 0x00, 0x0E, 0x10,
                3, 4, 192, 168, 1, 254,
                4, 4, 192, 168, 1, 2,
                6, 8, 192, 168, 1, 3, 192, 168, 1, 4,
                42, 4, 192, 168, 1, 5,
                12, 3, (byte)'d', (byte)'e', (byte)'v',
                15, 3, (byte)'l', (byte)'a', (byte)'n',
                0xFF,
            };
            Assert.Equal(options, reply[240..(240 + options.Length)]);
            // These 51 option bytes end at 291, so bytes 291 to 299, which held the request's 'x'
            // bytes, must be zero.
            Assert.All(reply[(240 + options.Length)..], b => Assert.Equal(0, b));
        }

        [Fact]
        public void IgnoresRepliesAndDhcpRequests()
        {
            var udpServer = new FakeUdpServer();
            var handled = 0;
            new SimpleBootPServer(udpServer, IPAddress.Loopback, args => { handled++; Assign(args); });

            udpServer.Receive(Request(2, 0xFF));
            // Option 53 with value 1 marks a DHCP discover; neither it nor the op 2 reply above
            // reaches the handler.
            udpServer.Receive(Request(1, 53, 1, 1, 0xFF));

            Assert.Equal(0, handled);
            Assert.Empty(udpServer.Sent);
        }

        [Fact]
        public void SendsNothingUnlessTheHandlerAssigns()
        {
            var udpServer = new FakeUdpServer();
            new SimpleBootPServer(udpServer, IPAddress.Loopback, args => args.IpAddress = "10.0.0.5");

            udpServer.Receive(Request(1, 0xFF));

            Assert.Empty(udpServer.Sent);
        }

        [Fact]
        public void AnswersWhenTheHandlerThrowsAfterAssigning()
        {
            var udpServer = new FakeUdpServer();
            new SimpleBootPServer(udpServer, IPAddress.Loopback, args =>
            {
                Assign(args);
                // The exception stays inside the server, and the values set before it still go
                // out.
                throw new InvalidOperationException();
            });

            udpServer.Receive(Request(1, 0xFF));

            var (data, endPoint) = Assert.Single(udpServer.Sent);
            // The reply goes to the endpoint the fake reports as the request's sender.
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, 68), endPoint);
            Assert.Equal(new byte[] { 10, 0, 0, 5 }, data[16..20]);
        }

        [Fact]
        public void GrowsAReplyWhoseOptionsDoNotFitIn300Bytes()
        {
            var udpServer = new FakeUdpServer();
            new SimpleBootPServer(udpServer, IPAddress.Loopback, args =>
            {
                Assign(args);
                // Option 12 now takes 62 bytes, so 240 + 62 + 1 end byte is 303. The reply grows
                // past 300, with nothing after 0xFF.
                args.Hostname = new string('h', 60);
            });

            udpServer.Receive(Request(1, 0xFF));

            var (data, _) = Assert.Single(udpServer.Sent);
            Assert.Equal(new byte[] { 12, 60 }.Concat(Enumerable.Repeat((byte)'h', 60)).Append((byte)0xFF), data[240..]);
        }

        [Fact]
        public void RefusesANullHandler()
        {
            Assert.Throws<ArgumentNullException>(() => new SimpleBootPServer(new FakeUdpServer(), IPAddress.Loopback, null));
        }

        [Fact]
        public void ParsesOptionsPastPadBytesUpToTheEndMarkerKeepingTheLastOfARepeatedCode()
        {
            // After two pad bytes, code 1 is read as 7 and a pad is skipped. Code 1 again gives 8
            // and replaces 7, and 0xFF stops parsing before option 3.
            var message = new BootPMessage(Request(1, 0, 0, 1, 1, 7, 0, 1, 1, 8, 0xFF, 3, 1, 9));

            Assert.Equal(new[] { 1 }, message.Options.Keys);
            Assert.Equal(new byte[] { 8 }, message.Options[1].Value);
        }

        [Fact]
        public void StopsParsingAtATruncatedOption()
        {
            // Cut at 246, byte 245 leaves only one of option 3's four data bytes, so option 3 is
            // dropped while option 1 survives.
            var message = new BootPMessage(Request(1, 1, 1, 7, 3, 4, 1, 2, 3, 4)[..246]);

            Assert.Equal(new[] { 1 }, message.Options.Keys);
        }

        private static void Assign(BootPRequestHandlerArgs args)
        {
            args.IpAddress = "10.0.0.5";
            args.AssignNewIpAddress = true;
        }

        /// <summary>
        /// A 300-byte request from <see cref="Mac"/> with transaction id DEADBEEF, ciaddr
        /// 127.0.0.1, the magic cookie and the given option bytes.
        /// </summary>
        private static byte[] Request(byte op, params byte[] options)
        {
            var request = new byte[300];
            request[0] = op;
            new byte[] { 0xDE, 0xAD, 0xBE, 0xEF }.CopyTo(request, 4);
            IPAddress.Loopback.GetAddressBytes().CopyTo(request, 12);
            Mac.CopyTo(request, 28);
            new byte[] { 99, 130, 83, 99 }.CopyTo(request, 236);
            // Options may hold at most 60 bytes, from 240 to 299, and the rest stays zero.
            options.CopyTo(request, 240);
            return request;
        }

        private class FakeUdpServer : IUdpServer
        {
            public event UdpServer.DataReceivedHandler DataReceived;

            public List<(byte[] Data, IPEndPoint EndPoint)> Sent { get; } = new List<(byte[], IPEndPoint)>();

            public void Receive(byte[] data)
            {
                DataReceived(this, new DataReceivedHandlerArgs(data, new IPEndPoint(IPAddress.Loopback, 68)));
            }

            public void Send(byte[] dataBuffer, IPEndPoint remoteIpEndPoint)
            {
                Sent.Add((dataBuffer, remoteIpEndPoint));
            }

            public void Start() { }

            public void Stop() { }

            public void Dispose() { }
        }
    }
}
