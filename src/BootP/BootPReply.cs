/*
 * Turns a received request into a reply. The base constructor copies the bytes and parses their
 * options. The fixed header fields are then rewritten in place, and every parsed option is
 * replaced by ones built from the handler arguments. The caller gets the wire form from the
 * inherited ToBytes, which lays the new options out from offset 240.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;

namespace Oblerio.Net.BootP
{
    class BootPReply : BootPMessage
    {
        public const int BOOT_P_REPLY_MESSAGE_TYPE = 2;
        private readonly BootPRequestHandlerArgs _bootPRequestHandlerArgs;

        /// <summary>
        /// The steps work on the copy made by the base constructor. InsertOptions has to come after
        /// the base parsing, because it drops whatever options the request carried.
        /// </summary>
        public BootPReply(byte[] dataBuffer, BootPRequestHandlerArgs bootPRequestHandlerArgs, string serverIpAddress ) : base(dataBuffer)
        {
            _bootPRequestHandlerArgs = bootPRequestHandlerArgs;
            SetBootPMessageTypeToResponse();
            ClearClientIpAddress();
            InsertNewClientIpAddress();
            InsertOwnIpAdress(serverIpAddress);
            InsertOptions();
            
        }

        private void ClearClientIpAddress()
        {
            // Offset 12 holds the four address bytes the client sent. They are zeroed so the
            // request's value does not go back out.
            Array.Clear(DataBuffer, 12, 4);
        }

        private void InsertDomainName()
        {
            // ASCII encoding turns each non-ASCII character into a question mark.
            if (!String.IsNullOrEmpty(_bootPRequestHandlerArgs.Domain))
                Options.Add(15, new BootPOption {Code = 15, Value = Encoding.ASCII.GetBytes(_bootPRequestHandlerArgs.Domain) });
        }

        private void InsertHostName()
        {
            if (!String.IsNullOrEmpty(_bootPRequestHandlerArgs.Hostname))
                Options.Add(12, new BootPOption { Code = 12, Value = Encoding.ASCII.GetBytes(_bootPRequestHandlerArgs.Hostname) });
        }

        private void InsertNameServers()
        {
            InsertServerOption(0x06, _bootPRequestHandlerArgs.NameServers);
        }

        private void InsertNewClientIpAddress()
        {
            // Writes the assigned address at offset 16. IPAddress.Parse throws on a malformed
            // string, which aborts the whole constructor.
            Array.Copy(IPAddress.Parse(_bootPRequestHandlerArgs.IpAddress).GetAddressBytes(), 0, DataBuffer, 16, 4);
        }

        private void InsertNtpServers()
        {
            InsertServerOption(0x2A, _bootPRequestHandlerArgs.NtpServers);
        }

        private void InsertOptions()
        {
            Options.Clear(); // to guarantee that no other option is send:  
            // Each call adds a distinct code to the emptied dictionary, so no Add meets an
            // existing key. Their order is the order in which the entries are added.
            InsertSubNetmask();
            InsertTimeOffset();
            InsertRouters();
            InsertTimeServers();
            InsertNameServers();
            InsertNtpServers();
            InsertHostName();
            InsertDomainName();
        }

        private void InsertOwnIpAdress(string serverIpAddress)
        {
            // Offset 20 receives the server's own address, in the same four-byte form as the
            // client's.
            Array.Copy(IPAddress.Parse(serverIpAddress).GetAddressBytes(), 0, DataBuffer, 20, 4);
        }

        private void InsertRouters()
        {
            InsertServerOption(0x03, _bootPRequestHandlerArgs.Routers );
        } 

        private void InsertServerOption(byte optionCode, IEnumerable<string> ipAddresses)
        {
            // Addresses are concatenated into one value, four bytes each for IPv4, so two servers
            // give an 8-byte value.
            var ipAdressesBytes = new List<byte>();
            foreach (string ipAddress in ipAddresses)
            {
                ipAdressesBytes.AddRange(IPAddress.Parse(ipAddress).GetAddressBytes());
            }
            // An empty address list adds no option at all, instead of an option with zero length.
            if (ipAdressesBytes.Count > 0)
            {
                Options.Add(optionCode, new BootPOption { Code = optionCode, Value = ipAdressesBytes.ToArray() });
            }
        }

        private void InsertSubNetmask()
        {
            // The mask is parsed only when the string is non-empty, and its bytes become option 1.
            if (!String.IsNullOrEmpty(_bootPRequestHandlerArgs.SubNetMask))
            Options.Add(0x01, new BootPOption { Code = 1, Value = IPAddress.Parse(_bootPRequestHandlerArgs.SubNetMask).GetAddressBytes() });
        }

        private void InsertTimeOffset()
        {
            // A zero offset is never sent. The offset goes out in network byte order.
            if (_bootPRequestHandlerArgs.TimeOffset != 0)
                Options.Add(0x02, new BootPOption { Code = 2, Value = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(_bootPRequestHandlerArgs.TimeOffset)) });
        }

        private void InsertTimeServers()
        {
            InsertServerOption(0x04, _bootPRequestHandlerArgs.TimeServers);
        }

        private void SetBootPMessageTypeToResponse()
        {
            // Byte 0 is the op field, and 2 marks a reply. It overwrites the request's value.
            DataBuffer[0] = BOOT_P_REPLY_MESSAGE_TYPE;
        }
    }
}
