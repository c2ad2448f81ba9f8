/*
 * Handles the main window's lifecycle for the VPN client and holds its static lookup tables. A
 * close either hides the window to the tray or shuts the tunnel down once and lets the window
 * close. Unloading detaches the power and network handlers and cancels pending latency work.
 * Becoming visible drops cached latencies, refreshes the connection status at once and refreshes
 * latency after layout. Many small members pass straight through to tunnel for snapshots,
 * summaries, IPv6 state, repair and disconnect, and a nested comparer orders strings with embedded
 * numbers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Media;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using DrawingColor = System.Drawing.Color;

namespace ZentaTra {
    internal sealed partial class WpfMainWindow : Window {
        /// <summary>
        /// Each row holds a Russian display name, a lowercase English name and a lowercase
        /// two-letter code for one home-screen country.
        /// </summary>
        static readonly string[][] HomeCountryNames = new[] {
            new[] { "Германия", "germany", "de" }, new[] { "Нидерланды", "netherlands", "nl" }, new[] { "Франция", "france", "fr" },
            new[] { "Швеция", "sweden", "se" }, new[] { "Эстония", "estonia", "ee" }, new[] { "США", "usa", "us" },
            new[] { "Финляндия", "finland", "fi" }, new[] { "Латвия", "latvia", "lv" }, new[] { "Польша", "poland", "pl" },
            new[] { "Чехия", "czech", "cz" }, new[] { "Румыния", "romania", "ro" }, new[] { "Россия", "russia", "ru" }
        };
        /// <summary>
        /// Maps each base palette colour, as a hex string, to its light-theme colour; keys ignore
        /// case, so "#0a1424" finds the same entry as "#0A1424".
        /// </summary>
        static readonly Dictionary<string, string> LightColors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            { "#070E1E", "#F5F3EB" }, { "#08111F", "#F5F3EB" }, { "#091322", "#FFFDF7" }, { "#0A1424", "#F5F3EB" }, { "#0B1627", "#F8F7F0" }, { "#0C1628", "#FAF9F3" }, { "#0D1729", "#FCFCF6" }, { "#0E192B", "#F5F3EB" },
            { "#111D31", "#FCFCF6" }, { "#111E32", "#F8F7F0" }, { "#14233A", "#EEF1E9" }, { "#14243B", "#EEF1E9" }, { "#152238", "#F1F2EB" }, { "#15233A", "#E9EDE5" }, { "#17263B", "#E5EAE1" }, { "#172944", "#E7ECE3" },
            { "#182A47", "#E3E8DE" }, { "#183458", "#DFE8DE" }, { "#1A3B40", "#D6E4D8" }, { "#1B3047", "#E0E8DF" }, { "#1C3C46", "#D4E5D9" }, { "#203452", "#E0E6DD" }, { "#203557", "#E0E8DF" }, { "#243B60", "#DCE5DC" },
            { "#254D43", "#D7E5D9" }, { "#26354E", "#EBEEE7" }, { "#263751", "#D6DBCF" }, { "#283A52", "#D6DBCF" }, { "#293B59", "#D6DBCF" }, { "#294064", "#CBD5CB" }, { "#29415F", "#D6DBCF" },
            { "#2A3B58", "#D6DBCF" }, { "#2A3C55", "#D6DBCF" }, { "#304363", "#C7D0C5" }, { "#30445D", "#C7D0C5" }, { "#344863", "#C7D0C5" }, { "#43546F", "#BBC5BA" }, { "#526783", "#829487" }, { "#617996", "#829487" },
            { "#8B9EBE", "#59665B" }, { "#8DBEB0", "#39735A" }, { "#A5B5CE", "#66766B" }, { "#B9DAD2", "#F7FAF4" }, { "#C4CFDF", "#32483D" }, { "#C4E5DA", "#FFFFFF" }, { "#E0F4EB", "#FFFFFF" }, { "#F6F9FF", "#19362D" },
            { "#4CE1B8", "#235C45" }, { "#70D9BD", "#39735A" }, { "#89D4BB", "#235C45" }, { "#286D60", "#39735A" }, { "#2B665C", "#39735A" }, { "#326C60", "#39735A" }, { "#376F60", "#39735A" }, { "#306353", "#39735A" },
            { "#14352F", "#E0E9E0" }, { "#10271F", "#E2ECE2" }, { "#0D1D23", "#EDF0E9" }, { "#193C38", "#DCE9DE" }, { "#30232D", "#F2E4E6" }, { "#382631", "#F0DFE2" }, { "#FF7183", "#BD4668" }, { "#FF91A1", "#BD4668" },
            { "#F095A0", "#BD4668" }, { "#F2A342", "#A66B24" }, { "#2D2114", "#F3E8D3" }
        };
        /// <summary>
        /// Maps base palette colours to dark-theme colours; its keys are not the same set as the
        /// light table's, for example "#FF7183" has a light entry but no dark one.
        /// </summary>
        static readonly Dictionary<string, string> DarkColors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            { "#070E1E", "#09130F" }, { "#08111F", "#09130F" }, { "#091322", "#0C1813" }, { "#0A1424", "#0C1712" }, { "#0B1627", "#0D1B15" }, { "#0C1628", "#102019" }, { "#0D1729", "#102019" }, { "#0E192B", "#102019" },
            { "#111D31", "#12251D" }, { "#111E32", "#12251D" }, { "#14233A", "#172A22" }, { "#14243B", "#172A22" }, { "#152238", "#172A22" }, { "#15233A", "#172A22" }, { "#17263B", "#1A3026" }, { "#172944", "#1A3026" },
            { "#182A47", "#1A3026" }, { "#183458", "#183A2B" }, { "#1A3B40", "#1B3A2C" }, { "#1B3047", "#183A2B" }, { "#1C3C46", "#214637" }, { "#203452", "#20372D" }, { "#203557", "#1B352A" }, { "#243B60", "#294238" },
            { "#26354E", "#203128" }, { "#263751", "#294238" }, { "#283A52", "#294238" }, { "#293B59", "#294238" }, { "#294064", "#294238" }, { "#29415F", "#294238" }, { "#2A3B58", "#294238" }, { "#2A3C55", "#294238" },
            { "#304363", "#355347" }, { "#30445D", "#355347" }, { "#344863", "#355347" }, { "#43546F", "#476257" }, { "#526783", "#587365" }, { "#617996", "#668476" }, { "#8B9EBE", "#A8BBB0" }, { "#8DBEB0", "#76C99F" },
            { "#A5B5CE", "#A8BBB0" }, { "#B9DAD2", "#D5E5DC" }, { "#C4CFDF", "#DCE9E1" }, { "#C4E5DA", "#DCE9E1" }, { "#E0F4EB", "#EEF7F1" }, { "#F6F9FF", "#E8F1EB" }, { "#4CE1B8", "#46A77B" }, { "#70D9BD", "#76C99F" },
            { "#89D4BB", "#76C99F" }, { "#286D60", "#3E8063" }, { "#2B665C", "#3E8063" }, { "#326C60", "#3E8063" }, { "#376F60", "#4B8B6E" }, { "#306353", "#3E8063" }, { "#14352F", "#173429" }, { "#10271F", "#142C22" },
            { "#0D1D23", "#10251D" }, { "#193C38", "#1D4635" }, { "#254D43", "#245A43" }, { "#30232D", "#3A252D" }, { "#382631", "#432B34" }, { "#F2A342", "#D2A04E" }, { "#2D2114", "#362B19" }
        };
        /// <summary>
        /// Matches names such as "РФ → Франция" or "Россия - США", optionally after a "Белый список
        /// ·" prefix, and captures the destination in group 1 with trailing spaces left out by the
        /// lazy match; a name not starting with РФ or Россия does not match.
        /// </summary>
        static readonly Regex RouteNamePattern = new Regex(@"^(?:Белый\s+список\s*[·.]\s*)?(?:РФ|Россия)\s*(?:→|–|—|-)\s*(.+?)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Destination country names map to upper-case flag codes, ignoring case; unlike the home
        /// table, Россия has no entry.
        /// </summary>
        static readonly Dictionary<string, string> RouteFlagCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            { "Франция", "FR" }, { "Латвия", "LV" }, { "Швеция", "SE" }, { "Нидерланды", "NL" }, { "Эстония", "EE" }, { "Германия", "DE" },
            { "Финляндия", "FI" }, { "Чехия", "CZ" }, { "Польша", "PL" }, { "Румыния", "RO" }, { "США", "US" }
        };

        /// <summary>
        /// RestoreWindow runs on every activation, not only when returning from the tray.
        /// </summary>
        void Window_Activated(object s, EventArgs e) {
            RestoreWindow();
        }

        /// <summary>
        /// A minimize from any source is routed to MinimizeToTray.
        /// </summary>
        void Window_StateChanged(object s, EventArgs e) {
            if (WindowState == WindowState.Minimized) MinimizeToTray();
        }

        void Window_Closing(object s, System.ComponentModel.CancelEventArgs e) {
            // With CloseToTray set, a close only hides the window; once allowExit is true this
            // branch is skipped and the close goes through.
            if (!allowExit && settings.CloseToTray) { e.Cancel = true; MinimizeToTray(); return; }
            if (!allowExit) {
                // While a connection change or reconnect is running, the close is refused and
                // nothing is torn down; the user has to close again later.
                if (changingConnection || reconnecting) { e.Cancel = true; return; }
                // Setting changingConnection means a second close in the meantime is refused by
                // the check above; connectionGeneration is advanced before the disconnect.
                changingConnection = true; connectionGeneration++;
                // allowExit is set before Disconnect, so even if Disconnect fails, later closes
                // are not intercepted.
                allowExit = true; tray.Visible = false;
                // Disconnect errors are swallowed and e.Cancel stays false, so the window closes
                // either way.
                try { tunnel.Disconnect(); } catch { }
            }
        }

        /// <summary>
        /// The icon is hidden before it is disposed so it is removed from the notification area.
        /// </summary>
        void Window_Closed(object s, EventArgs e) { tray.Visible = false; tray.Dispose(); }
        void WpfMainWindow_Unloaded(object s, EventArgs e) { SystemEvents.PowerModeChanged -= PowerModeChanged; }

        void Window_Unloaded(object s, EventArgs e) {
            // Detaches both network handlers and cancels latencyCancellation, so latency checks
            // still in flight are signalled to stop.
            NetworkChange.NetworkAddressChanged -= LatencyNetworkChanged; NetworkChange.NetworkAvailabilityChanged -= LatencyAvailabilityChanged; latencyCancellation.Cancel();
        }

        void Page_IsVisibleChanged(object s, DependencyPropertyChangedEventArgs e) {
            // Cached latencies are dropped on every visibility change, whether the page is hidden
            // or shown.
            InvalidateLatencies();
            if (!IsVisible) return;
            RefreshHomeConnectionStatus();
            // Latency refresh is queued at Loaded priority so it runs after the dispatcher's
            // layout pass, while the status refresh above runs immediately.
            Dispatcher.BeginInvoke(new Action(() => { RefreshHomeLatencies(); RefreshVisibleLatency(); }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Stores the token together with deviceId through SecureStore.
        /// </summary>
        void SaveAccount(string t) { SecureStore.UpdateToken(t, deviceId); }

        void DisconnectVpn() { tunnel.Disconnect(); }
        static void ExitApp() { Application.Current.Shutdown(); }
        void StopTunnel() { tunnel.Disconnect(); }
        TunnelSnapshot TakeSnapshot() => tunnel.Snapshot();
        void DropTunnel() { tunnel.Disconnect(); }
        /// <summary>
        /// Clicking the health row measures latency again for the selected server and writes it
        /// into serverLatencyValue.
        /// </summary>
        void HealthRowClick(object s, RoutedEventArgs e) { RefreshServerLatency(selected, serverLatencyValue); }
        string IPv6Protection() { return tunnel.IPv6ProtectionState(); }
        TunnelSnapshot HealthSnapshot() { return tunnel.Snapshot(); }
        /// <summary>
        /// Only Up counts; Down, Dormant, Testing and Unknown interfaces all return false.
        /// </summary>
        static bool Active(NetworkInterface item) { return item.OperationalStatus == OperationalStatus.Up; }
        static string Address(IPAddress item) { return item.ToString(); }

        string NetworkDiagnostics() { return tunnel.DiagnosticNetworkSummary(); }

        /// <summary>
        /// Reads the server_ip key through V and falls back to an empty string, which HasIp reports
        /// as having no address.
        /// </summary>
        static string SelectedIp(Dictionary<string, object> item) { return V(item, "server_ip", ""); }
        static bool HasIp(string value) { return value != ""; }
        TunnelSnapshot LiveSnapshot() { return tunnel.Snapshot(); }
        void DisconnectNow() { tunnel.Disconnect(); }
        TunnelSnapshot CurrentSnapshot() { return tunnel.Snapshot(); }
        string Summary() { return tunnel.NetworkSummary(); }
        void DisconnectTunnel() { tunnel.Disconnect(); }
        TunnelSnapshot StatusSnapshot() { return tunnel.Snapshot(); }
        void StopTunnelNow() { tunnel.Disconnect(); }
        string CurrentSummary() { return tunnel.NetworkSummary(); }
        void EndTunnel() { tunnel.Disconnect(); }
        void CloseTunnel() { tunnel.Disconnect(); }
        void ShutdownTunnel() { tunnel.Disconnect(); }
        TunnelSnapshot RepairSnapshot() { return tunnel.Snapshot(); }
        string CurrentIPv6Protection() { return tunnel.IPv6ProtectionState(); }
        NetworkRepairResult Repair() { return tunnel.RepairNetwork(); }

        /// <summary>
        /// Carries a Token, Id and Protocol string together with an int Generation.
        /// </summary>
        sealed class HomeDragPayload { public string Token, Id, Protocol; public int Generation; }
        /// <summary>
        /// Splits each string into alternating digit and non-digit runs and compares them pair by
        /// pair. A pair where both runs parse as long is compared as numbers; otherwise the runs
        /// are compared case-insensitively under ru-RU rules. The first unequal pair decides the
        /// result. For example, "Сервер 2" against "Сервер 10" gives runs "Сервер ", "2" and
        /// "Сервер ", "10"; the text runs are equal and 2 &lt; 10, so the first sorts earlier. A
        /// digit run too long for long fails to parse and is compared as text. Null is treated as
        /// "", which has no runs, and when all shared runs are equal the string with fewer runs
        /// sorts first.
        /// </summary>
        sealed class HomeNaturalComparer : IComparer<string> { readonly CompareInfo compare = CultureInfo.GetCultureInfo("ru-RU").CompareInfo; public int Compare(string a, string b) { a = a ?? ""; b = b ?? ""; var one = Regex.Matches(a, @"\d+|\D+"); var two = Regex.Matches(b, @"\d+|\D+"); for (int i = 0; i < Math.Min(one.Count, two.Count); i++) { string oneText = one[i].Value, twoText = two[i].Value; long oneNumber, twoNumber; int result = long.TryParse(oneText, out oneNumber) && long.TryParse(twoText, out twoNumber) ? oneNumber.CompareTo(twoNumber) : compare.Compare(oneText, twoText, CompareOptions.IgnoreCase); if (result != 0) return result; } return one.Count.CompareTo(two.Count); } }
    }
}
