/*
 * Holds the app-split settings handlers, the native monitor structures, and a TCP latency probe
 * that only uses physical adapters. SplitSave validates and stores the program list of the
 * app-split overlay, and if a tunnel is up it disconnects and reconnects.
 * DirectTcpLatency reads a server dictionary to get an IPv4 endpoint. It then times three TCP
 * connects, each bound to the physical uplink that currently routes to that address, and returns
 * their median or -1.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;
using DrawingColor = System.Drawing.Color;
using DrawingPoint = System.Drawing.Point;
using DrawingSize = System.Drawing.Size;
using FormBorderStyle = System.Windows.Forms.FormBorderStyle;
using NotifyIcon = System.Windows.Forms.NotifyIcon;

namespace ZentaTra
{
    sealed partial class WpfMainWindow : Window
    {
        /// <summary>
        /// Settings are validated before they are saved, so a bad list is never written. Any
        /// exception, including one from the reconnect, is shown in a message box instead of
        /// escaping this async void handler.
        /// </summary>
        async void SplitSave(CheckBox enabled, IEnumerable<string> values)
        {
            try
            {
                var settings = new ApplicationSplitSettings
                {
                    Enabled = enabled.IsChecked == true,
                    Applications = string.Join(Environment.NewLine, values)
                };
                ApplicationSplitStore.Validate(settings);
                ApplicationSplitStore.Save(settings);
                if (connected && selected != null)
                {
                    // The changingConnection flag stays set only while the background Disconnect
                    // runs. The local state is then reset to disconnected so that Toggle starts a
                    // fresh connect, which picks up the saved list.
                    changingConnection = true;
                    try
                    {
                        await Task.Run(() => tunnel.Disconnect());
                        connected = false;
                        connectedSince = null;
                        connectionState = "disconnected";
                        lastConfig = null;
                    }
                    finally { changingConnection = false; }
                    await Toggle();
                }
                else Home();
                ShowToast("Настройки приложений сохранены");
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "ZentaTra", MessageBoxButton.OK, MessageBoxImage.Exclamation); }
        }
        #region Native work area

        /// <summary>
        /// Field order matters here, because these structures mirror the native monitor-info and
        /// rectangle layouts they are marshalled to.
        /// </summary>
        struct MonitorInfo
        {
            public int Size;
            public NativeRect Monitor;
            public NativeRect Work;
            public uint Flags;
        }

        struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

        /// <summary>
        /// Work area of the window's monitor (nearest one) in device-independent units.
        /// </summary>
        Rect WorkArea()
        {
            var info = new MonitorInfo { Size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(MonitorInfo)) };
            var source = PresentationSource.FromVisual(this);
            IntPtr handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (handle == IntPtr.Zero || source == null || source.CompositionTarget == null || !GetMonitorInfo(MonitorFromWindow(handle, 2), ref info))
                return SystemParameters.WorkArea;
            var toDip = source.CompositionTarget.TransformFromDevice;
            return new Rect(toDip.Transform(new Point(info.Work.Left, info.Work.Top)), toDip.Transform(new Point(info.Work.Right, info.Work.Bottom)));
        }

        /// <summary>
        /// Shrinks the window to the work area if needed (never below its minimum size) and
        /// centres it there.
        /// </summary>
        void InitializeWindowBounds()
        {
            FitWindowToScreen();
            var area = WorkArea();
            Left = area.Left + (area.Width - Width) / 2;
            Top = area.Top + (area.Height - Height) / 2;
        }

        /// <summary>
        /// Shrinks the window to the work area if needed and moves it fully on screen.
        /// </summary>
        void FitWindowToScreen()
        {
            var area = WorkArea();
            Width = Math.Max(MinWidth, Math.Min(Width, area.Width));
            Height = Math.Max(MinHeight, Math.Min(Height, area.Height));
            Left = Math.Max(area.Left, Math.Min(Left, area.Right - Width));
            Top = Math.Max(area.Top, Math.Min(Top, area.Bottom - Height));
        }
        #endregion
    }
    /// <summary>
    /// Latency values follow one rule: a non-negative number is elapsed milliseconds, and -1 means
    /// no measurement could be made.
    /// </summary>
    static class DirectTcpLatency
    {
        /// <summary>
        /// Passed as a raw IP-level socket option id. Its value is the interface index in network
        /// byte order.
        /// </summary>
        const int UnicastInterface = 31;
        internal const int TimeoutMilliseconds = 1500;

        /// <summary>
        /// Reads the exception of a connect that lost the timeout race, so a later fault is not
        /// left unobserved.
        /// </summary>
        static void ObserveFailure(Task task)
        {
            task.ContinueWith(t => { var ignored = t.Exception; },
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled |
                TaskContinuationOptions.ExecuteSynchronously);
        }
        /// <summary>
        /// Returns the nested latency_probe dictionary, or null if it is missing or has another
        /// type.
        /// </summary>
        internal static Dictionary<string, object> Probe(Dictionary<string, object> server)
        { object value; return server != null && server.TryGetValue("latency_probe", out value) ?
            value as Dictionary<string, object> : null; }
        internal static bool UsesTcp(Dictionary<string, object> server)
        { var probe = Probe(server); object protocol;
          // VLESS servers always count as TCP. Other servers count as TCP only when their probe's
          // protocol is "tcp".
          return VlessProfile.IsVless(server) || (probe != null && probe.TryGetValue("protocol", out protocol) &&
            Convert.ToString(protocol) == "tcp"); }
        /// <summary>
        /// Succeeds only for an IPv4 server_ip. VLESS takes server_port. Any other server must be
        /// amneziawg with a TCP probe whose host equals server_ip, and the probe's port is used.
        /// NumberStyles.None rejects signs and whitespace. For example, "443" gives 443, while "0",
        /// "70000" and "-1" all fail.
        /// </summary>
        internal static bool Endpoint(Dictionary<string, object> server,out IPAddress address,out int port)
        { address=null;port=0; object endpoint; if(server==null || !server.TryGetValue("server_ip",out endpoint) ||
          !IPAddress.TryParse(Convert.ToString(endpoint),out address) ||
          address.AddressFamily!=AddressFamily.InterNetwork) return false; object rawPort;
          if(VlessProfile.IsVless(server)){ if(!server.TryGetValue("server_port",out rawPort)) return false; }
          else { var probe=Probe(server); object protocol,host; IPAddress probeHost;
            if(probe==null || !server.TryGetValue("protocol",out protocol) ||
              Convert.ToString(protocol)!="amneziawg" || !UsesTcp(server) ||
              !probe.TryGetValue("host",out host) || !IPAddress.TryParse(Convert.ToString(host),out probeHost) ||
              !probeHost.Equals(address) || !probe.TryGetValue("port",out rawPort)) return false; }
          return int.TryParse(Convert.ToString(rawPort,CultureInfo.InvariantCulture),NumberStyles.None,
            CultureInfo.InvariantCulture,out port) && port>=1 && port<=65535; }
        internal static long Median(IEnumerable<long> values)
        {
            // Failed samples (-1) are dropped before the middle is taken. If every sample failed,
            // the result is -1. For example, [9,-1,5] becomes [5,9], giving (5+9)/2 = 7.
            var sorted=values.Where(x=>x>=0).OrderBy(x=>x).ToArray();
            if(sorted.Length==0)return -1;
            var middle=sorted.Length/2;
            return sorted.Length%2==1?sorted[middle]:(sorted[middle-1]+sorted[middle])/2L;
        }
        internal static async Task<long> Samples(Func<CancellationToken,Task<long>> probe,CancellationToken cancellation)
        { var samples=new List<long>(); for(int attempt=0;attempt<3;attempt++){cancellation.ThrowIfCancellationRequested();
            samples.Add(await probe(cancellation).ConfigureAwait(false));
            if(attempt<2)await Task.Delay(100,cancellation).ConfigureAwait(false);} cancellation.ThrowIfCancellationRequested();
            return Median(samples); }

        internal static bool Physical(NetworkInterface adapter)
        {
            // An adapter counts only if it is up, is Ethernet or Wi-Fi, and neither its name nor
            // its description matches a tunnel or virtual keyword.
            return adapter.OperationalStatus == OperationalStatus.Up &&
                (adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                 adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) &&
                !Regex.IsMatch(adapter.Name + " " + adapter.Description,
                    "vpn|wireguard|wintun|amnezia|virtual|hyper-v|tap|tunnel",
                    RegexOptions.IgnoreCase);
        }

        internal static Task<long> Measure(IPAddress destination,int port,CancellationToken cancellation)
        {
            // Bad input returns -1 without starting any work.
            if(destination==null || destination.AddressFamily!=AddressFamily.InterNetwork ||
                port<1 || port>65535)
                return Task.FromResult(-1L);
            return Task.Run(()=>MeasureCore(destination,port,cancellation),cancellation);
        }

        static async Task<long> MeasureCore(IPAddress destination,int port,CancellationToken cancellation)
        {
            var probe=new PhysicalUplinkProbe{destination=destination,port=port};
            var uplinks=await PhysicalUplinks.GetAsync(cancellation).ConfigureAwait(false);
            // The source address and interface index of the current route are fixed here. Each
            // sample later checks that they are still the same.
            var source=PhysicalUplinks.CurrentRoute(probe.destination,uplinks);
            if(source==null)return -1;
            probe.source=source.Address;
            probe.index=source.Index;
            return await Samples(probe.MeasureAsync,cancellation).ConfigureAwait(false);
        }

        sealed class PhysicalUplinkProbe
        {
            public IPAddress source;
            public int index;
            public IPAddress destination;
            public int port;

            public async Task<long> MeasureAsync(CancellationToken token)
            {
                // The uplink is re-evaluated for every sample, so a Wi-Fi/VPN switch or
                // WireGuard route change cannot leave a stale socket bound to an old uplink.
                token.ThrowIfCancellationRequested();
                var uplinks = await PhysicalUplinks.GetAsync(token).ConfigureAwait(false);
                var selected = PhysicalUplinks.CurrentRoute(destination, uplinks);
                // If the route now uses a different address or interface, the sample fails with -1
                // rather than measuring another path.
                if (selected == null || !selected.Address.Equals(source) || selected.Index != index)
                    return -1;

                var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    socket.SetSocketOption(SocketOptionLevel.IP, (SocketOptionName)UnicastInterface,
                        IPAddress.HostToNetworkOrder(index));
                    // The socket is pinned to the chosen interface and source address before
                    // connecting, so the connect cannot go through a tunnel adapter.
                    socket.Bind(new IPEndPoint(source, 0));
                    // When cancelled, the socket is disposed, which breaks off a pending connect.
                    // The resulting ObjectDisposedException is then turned into a cancellation
                    // below.
                    using (token.Register(socket.Dispose))
                    {
                        var stopwatch = Stopwatch.StartNew();
                        var connect = Task.Factory.FromAsync<IPEndPoint>(socket.BeginConnect,
                            socket.EndConnect, new IPEndPoint(destination, port), null);
                        var race = await Task.WhenAny(connect, Task.Delay(TimeoutMilliseconds, token))
                            .ConfigureAwait(false);
                        // A timeout returns -1. A cancellation that caused the delay to finish
                        // throws instead.
                        if (race != connect) { ObserveFailure(connect); token.ThrowIfCancellationRequested(); return -1; }
                        await connect.ConfigureAwait(false);
                        token.ThrowIfCancellationRequested();
                        // A connect that finishes in under a millisecond is reported as 1, never
                        // 0.
                        return Math.Max(1, stopwatch.ElapsedMilliseconds);
                    }
                }
                catch (SocketException) { token.ThrowIfCancellationRequested(); return -1; }
                catch (ObjectDisposedException) { token.ThrowIfCancellationRequested(); return -1; }
                finally { socket.Dispose(); }
            }
        }
    }
    /// <summary>
    /// Holds an immutable pair: a source address and its interface index.
    /// </summary>
    sealed class PhysicalUplink
    {
        public readonly IPAddress Address;
        public readonly int Index;
        public PhysicalUplink(IPAddress address,int index){Address=address;Index=index;}
    }
}
