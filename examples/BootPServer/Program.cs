/*
 * Runs a console BOOTP server. The first three arguments give the server address, subnet mask and
 * router, and each later mac=ip pair fills a table. For each request, the handler looks up the MAC
 * address. On a hit it fills in the reply and sets AssignNewIpAddress; on a miss it returns and
 * nothing is sent.
 */
namespace Oblerio.Net.Examples.BootPServer
{
    using Oblerio.Net.BootP;
    using log4net.Config;
    using System;
    using System.Collections.Generic;
    using System.Net;

    /// <summary>
    /// Answers the listed MAC addresses with their IP address, the subnet mask and the router.
    /// Usage: BootPServer server-ip subnet-mask router mac=ip [mac=ip ...]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: BootPServer <server-ip> <subnet-mask> <router> <mac>=<ip> [<mac>=<ip> ...]");
                return 1;
            }

            // Case-insensitive keys let 00:1a:... and 00:1A:... match one entry, and a repeated
            // MAC keeps its last address.
            var assignments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 3; i < args.Length; i++)
            {
                string[] pair = args[i].Split('=');
                assignments[pair[0]] = pair[1];
            }

            BasicConfigurator.Configure();
            using (var server = new SimpleBootPServer(IPAddress.Parse(args[0]), request =>
            {
                if (!assignments.TryGetValue(request.MacAddress, out string ipAddress))
                {
                    return;
                }
                request.IpAddress = ipAddress;
                request.SubNetMask = args[1];
                request.Routers.Add(args[2]);
                // Without this flag no reply is sent, even with IpAddress set.
                request.AssignNewIpAddress = true;
                Console.WriteLine("Assigning {0} to {1}", ipAddress, request.MacAddress);
            }))
            {
                server.Start();
                Console.WriteLine("BootP server listening on port 67; press Enter to stop.");
                Console.ReadLine();
                server.Stop();
            }
            return 0;
        }
    }
}
