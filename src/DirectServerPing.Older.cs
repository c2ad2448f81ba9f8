/*
 * Measures the round-trip time of one IPv4 ICMP echo to a server, sent from a physical Ethernet or
 * Wi-Fi adapter so the ping avoids virtual and tunnel interfaces. It walks the adapters that are
 * up and have an IPv4 gateway. For each IPv4 address on them, it asks the routing table for the
 * best route to the target from that source. The first address whose route leaves through its own
 * adapter sends the echo, and its outcome is final. The result is milliseconds, or -1 for failure.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace ZentaTra
{
    internal static class DirectServerPing
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct Route
        {
            /// <summary>
            /// Fields follow the fourteen DWORDs of MIB_IPFORWARDROW so GetBestRoute can fill the
            /// struct. Only InterfaceIndex is read.
            /// </summary>
            public uint Destination, Mask, Policy, NextHop, InterfaceIndex, Type, Protocol, Age, NextHopAS, Metric1, Metric2, Metric3, Metric4, Metric5;
        }
        [DllImport("iphlpapi.dll")]
        private static extern uint GetBestRoute(uint destination, uint source, out Route route);
        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern IntPtr IcmpCreateFile();
        [DllImport("iphlpapi.dll")]
        private static extern bool IcmpCloseHandle(IntPtr handle);
        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint IcmpSendEcho2Ex(IntPtr handle, IntPtr evt, IntPtr callback, IntPtr context, uint source, uint destination, byte[] data, ushort size, IntPtr options, IntPtr reply, uint replySize, uint timeout);

        public static long Measure(IPAddress destination)
        {
            if (destination.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return -1;
            uint target = BitConverter.ToUInt32(destination.GetAddressBytes(), 0);
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up) continue;
                if (adapter.NetworkInterfaceType != NetworkInterfaceType.Ethernet && adapter.NetworkInterfaceType != NetworkInterfaceType.Wireless80211) continue;
                // Skips, case-insensitively, any adapter whose name or description matches the
                // pattern.
                if (Regex.IsMatch(adapter.Name + " " + adapter.Description, "vpn|wireguard|wintun|amnezia|virtual|hyper-v|tap|tunnel", RegexOptions.IgnoreCase)) continue;
                var properties = adapter.GetIPProperties();
                var ipv4 = properties.GetIPv4Properties();
                // Requires a non-zero IPv4 gateway, because an adapter without one cannot reach a
                // remote server directly.
                if (ipv4 == null || !properties.GatewayAddresses.Any(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any))) continue;
                foreach (var address in properties.UnicastAddresses)
                {
                    if (address.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                    uint source = BitConverter.ToUInt32(address.Address.GetAddressBytes(), 0);
                    Route route;
                    // A non-zero return is an error. A route through a different interface means
                    // packets from this source would not leave through this adapter.
                    if (GetBestRoute(target, source, out route) != 0 || (int)route.InterfaceIndex != ipv4.Index) continue;
                    IntPtr handle = IcmpCreateFile();
                    // Both INVALID_HANDLE_VALUE and null count as failure, and the whole
                    // measurement stops instead of trying other addresses.
                    if (handle == new IntPtr(-1) || handle == IntPtr.Zero) return -1;
                    // 512 bytes holds the reply structure plus the 16 echoed data bytes.
                    IntPtr reply = Marshal.AllocHGlobal(512);
                    try
                    {
                        byte[] data = new byte[16];
                        // A null event and a null callback make the call block until a reply
                        // arrives or the 850 ms timeout passes. No IP options are set.
                        uint result = IcmpSendEcho2Ex(handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, source, target, data, (ushort)data.Length, IntPtr.Zero, reply, 512, 850);
                        // The return value counts replies. In the reply, offset 4 is Status, where
                        // 0 means success, and offset 8 is RoundTripTime in milliseconds. Status 0
                        // with a time of 23 returns 23.
                        return result > 0 && Marshal.ReadInt32(reply, 4) == 0 ? (uint)Marshal.ReadInt32(reply, 8) : -1L;
                    }
                    finally { Marshal.FreeHGlobal(reply); IcmpCloseHandle(handle); }
                }
            }
            // Reached when no adapter address passes every check.
            return -1;
        }
    }
}
