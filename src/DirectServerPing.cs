/*
 * Measures the round-trip time to an IPv4 server with one ICMP echo, sent from the address of the
 * physical uplink that currently routes to it. Measure returns milliseconds, or -1 on any failure.
 * IPv6 destinations and a missing uplink return -1 at once.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;

namespace ZentaTra
{
    internal static class DirectServerPing
    {
        [DllImport("iphlpapi.dll", SetLastError=true)] static extern IntPtr IcmpCreateFile();
        [DllImport("iphlpapi.dll")] static extern bool IcmpCloseHandle(IntPtr handle);
        [DllImport("iphlpapi.dll", SetLastError=true)]
        static extern uint IcmpSendEcho2Ex(IntPtr handle, IntPtr evt, IntPtr callback, IntPtr context,
            uint source, uint destination, byte[] data, ushort size, IntPtr options, IntPtr reply,
            uint replySize, uint timeout);

        public static long Measure(IPAddress destination)
        {
            if (destination.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return -1;
            // The address bytes, already in network order, are reinterpreted as a uint, which is
            // the in-memory form the ICMP API takes for IPv4 addresses.
            uint destinationAddress=BitConverter.ToUInt32(destination.GetAddressBytes(),0);
            // Waits synchronously for the uplink list before choosing the route to the
            // destination.
            var uplink=PhysicalUplinks.CurrentRoute(destination, PhysicalUplinks.GetAsync(System.Threading.CancellationToken.None).GetAwaiter().GetResult());
            if (uplink==null) return -1;
            uint sourceAddress=BitConverter.ToUInt32(uplink.Address.GetAddressBytes(),0);
            IntPtr icmp=IcmpCreateFile();
            // IcmpCreateFile signals failure with INVALID_HANDLE_VALUE (-1); zero is treated as a
            // failure too.
            if(icmp==new IntPtr(-1)||icmp==IntPtr.Zero) return -1;
            // 512 bytes holds the reply structure plus the 16-byte echo data.
            IntPtr reply=Marshal.AllocHGlobal(512);
            try
            {
                var data=new byte[16];
                // Sends 16 zero bytes with an 850 ms timeout and no event or callback, so the call
                // completes synchronously.
                uint status=IcmpSendEcho2Ex(icmp,IntPtr.Zero,IntPtr.Zero,IntPtr.Zero,sourceAddress,destinationAddress,
                    data,(ushort)data.Length,IntPtr.Zero,reply,512,850);
                // A positive return is the number of replies; Status at offset 4 must be 0 for
                // success, and RoundTripTime at offset 8 is read as an unsigned millisecond count.
                bool ok=status>0 && Marshal.ReadInt32(reply,4)==0;
                return ok?unchecked((uint)Marshal.ReadInt32(reply,8)):-1L;
            }
            finally { Marshal.FreeHGlobal(reply); IcmpCloseHandle(icmp); }
        }
    }
}
