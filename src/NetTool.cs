/*
 * Local network helpers: list each active interface's first IPv4 address, ping one host, and sweep
 * a range of a /24 subnet by pinging every address at once.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace RenlaRel
{
    internal class NetTool
    {
        static public Dictionary<string, string> GetAllNetworkInterfaceIPs()
        {
            var ipAddresses = new Dictionary<string, string>();

            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                var intfName = networkInterface.Name;
                if (networkInterface.OperationalStatus == OperationalStatus.Up)
                {
                    foreach (var ipAddress in networkInterface.GetIPProperties().UnicastAddresses)
                    {
                        if (ipAddress.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(ipAddress.Address))
                        {
                            var intfIP = ipAddress.Address.ToString();
                            // The interface name is the key, so an interface with more than one
                            // IPv4 address is listed with its first.
                            if (!ipAddresses.ContainsKey(intfName)) ipAddresses.Add(intfName, intfIP);
                        }
                    }
                }
            }

            return ipAddresses;
        }
        
        /// <summary>
        /// timeout is in milliseconds; only a Success reply gives true, while exceptions that
        /// SendPingAsync raises propagate.
        /// </summary>
        static public async Task<bool> Ping(string ip, int timeout=8000)
        {
            using (Ping ping = new Ping())
            {
                PingReply reply = await ping.SendPingAsync(ip, timeout);
                return reply.Status == IPStatus.Success;
            }
        }

        /// <summary>
        /// Keeps the first three parts of networkIP and pads missing ones with 0, e.g. "10.0" gives
        /// "10.0.0", then pings prefix.startRange through prefix.endRange inclusive, each with up
        /// to 8 seconds. Results are in completion order, not address order, and an exception from
        /// any ping fails the whole call.
        /// </summary>
        static public async Task<List<string>> DiscoverNetworkDevices(string networkIP="192.168.1.1", int startRange=2, int endRange=254)
        {
            List<Task> pingTasks = new List<Task>();

            string[] ipParts = networkIP.Split('.');
            string ipPrefix="";

            for (int i = 0; i < 3; i++)
            {
                if (i > 0)
                {
                    ipPrefix += ".";
                }

                if (i < ipParts.Length)
                {
                    ipPrefix += ipParts[i];
                }
                else
                    ipPrefix += "0";
            }

            List<string> networkDevices = new List<string>();
            for (int i = startRange; i <= endRange; i++)
            {
                string ip = $"{ipPrefix}.{i}";
                pingTasks.Add(Task.Run(async () =>
                {
                    if (await Ping(ip))
                    {
                        // The tasks finish on pool threads, so additions to the shared list are
                        // locked.
                        lock (networkDevices)
                        {
                            networkDevices.Add(ip);
                        }
                    }
                }));
            }

            // Waits for every ping, so the sweep lasts about as long as the slowest reply or
            // timeout.
            await Task.WhenAll(pingTasks);
            return networkDevices;
        }
    }
}
