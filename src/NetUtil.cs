/*
 * Finds usable local IPv4 addresses and derives UDP broadcast endpoints from them. LocalIPv4 walks
 * interfaces that are up and not loopback, keeping unique IPv4 addresses other than loopback and
 * 169.254 link-local. If that yields nothing, including after an exception, it resolves the host
 * name through DNS instead. BroadcastTargets and LocalIPv4String both call LocalIPv4, so each call
 * enumerates interfaces again.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace MotionLink
{
    public static class NetUtil
    {
        /// <summary>LAN IPv4 addresses, best candidates first.</summary>
        public static List<IPAddress> LocalIPv4()
        {
            var result = new List<IPAddress>();
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

                    foreach (UnicastIPAddressInformation addr in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                        if (IPAddress.IsLoopback(addr.Address)) continue;
                        // Addresses starting 169.254 are IPv4 link-local.
                        if (addr.Address.GetAddressBytes()[0] == 169 && addr.Address.GetAddressBytes()[1] == 254) continue; // link-local
                        if (!result.Contains(addr.Address)) result.Add(addr.Address);
                    }
                }
            }
            catch (System.Exception) { /* fall through to fallback */ }

            // Mono's NetworkInterface can come back empty inside some app sandboxes.
            if (result.Count == 0)
            {
                // Runs only when the interface walk produced nothing. This path filters loopback
                // and duplicates but not link-local addresses.
                try
                {
                    foreach (var a in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                        if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(a) && !result.Contains(a))
                            result.Add(a);
                }
                catch (System.Exception) { }
            }
            return result;
        }

        /// <summary>
        /// Broadcast targets: the limited broadcast plus a directed .255 broadcast for every local address.
        /// </summary>
        public static List<IPEndPoint> BroadcastTargets(int port)
        {
            var list = new List<IPEndPoint> { new IPEndPoint(IPAddress.Broadcast, port) };
            foreach (var ip in LocalIPv4())
            {
                var b = ip.GetAddressBytes();
                b[3] = 255;
                var dir = new IPEndPoint(new IPAddress(b), port);
                bool dup = false;
                // IPEndPoint equality compares address and port, so two local addresses in the
                // same /24 produce a single directed target.
                foreach (var e in list) if (e.Equals(dir)) { dup = true; break; }
                if (!dup) list.Add(dir);
            }
            return list;
        }

        public static string LocalIPv4String()
        {
            var ips = LocalIPv4();
            // Returns "no network" when the list is empty. Otherwise the addresses are joined with
            // a spaced slash.
            return ips.Count == 0 ? "no network" : string.Join("  /  ", ips.ConvertAll(a => a.ToString()).ToArray());
        }
    }
}
