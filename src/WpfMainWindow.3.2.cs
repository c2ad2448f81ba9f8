using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using WinForms = System.Windows.Forms;
using Microsoft.Win32;

namespace ZentaTra
{
    internal sealed partial class WpfMainWindow : Window
    {
        /// <summary>
        /// Maps each dark-palette hex colour to its light-theme replacement. Keys compare
        /// case-insensitively, so "#070e1e" matches "#070E1E".
        /// </summary>
        private static readonly Dictionary<string, string> LightColors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"#070E1E","#F5F3EB"},{"#08111F","#F5F3EB"},{"#091322","#FFFDF7"},{"#0A1424","#F5F3EB"},{"#0B1627","#F8F7F0"},{"#0C1628","#FAF9F3"},{"#0D1729","#FCFCF6"},{"#0E192B","#F5F3EB"},{"#111D31","#FCFCF6"},{"#111E32","#F8F7F0"},
            {"#14233A","#EEF1E9"},{"#14243B","#EEF1E9"},{"#152238","#F1F2EB"},{"#15233A","#E9EDE5"},{"#17263B","#E5EAE1"},{"#172944","#E7ECE3"},{"#182A47","#E3E8DE"},{"#183458","#DFE8DE"},{"#1A3B40","#D6E4D8"},{"#1B3047","#E0E8DF"},
            {"#1C3C46","#D4E5D9"},{"#203452","#E0E6DD"},{"#203557","#E0E8DF"},{"#243B60","#DCE5DC"},{"#254D43","#D7E5D9"},{"#26354E","#EBEEE7"},{"#263751","#D6DBCF"},{"#283A52","#D6DBCF"},{"#293B59","#D6DBCF"},{"#294064","#CBD5CB"},
            {"#29415F","#D6DBCF"},{"#2A3B58","#D6DBCF"},{"#2A3C55","#D6DBCF"},{"#304363","#C7D0C5"},{"#30445D","#C7D0C5"},{"#344863","#C7D0C5"},{"#43546F","#BBC5BA"},{"#526783","#829487"},{"#617996","#829487"},{"#8B9EBE","#59665B"},
            {"#8DBEB0","#39735A"},{"#A5B5CE","#66766B"},{"#B9DAD2","#F7FAF4"},{"#C4CFDF","#32483D"},{"#C4E5DA","#FFFFFF"},{"#E0F4EB","#FFFFFF"},{"#F6F9FF","#19362D"},{"#4CE1B8","#235C45"},{"#70D9BD","#39735A"},{"#89D4BB","#235C45"},
            {"#286D60","#39735A"},{"#2B665C","#39735A"},{"#326C60","#39735A"},{"#376F60","#39735A"},{"#306353","#39735A"},{"#14352F","#E0E9E0"},{"#10271F","#E2ECE2"},{"#0D1D23","#EDF0E9"},{"#193C38","#DCE9DE"},{"#30232D","#F2E4E6"},
            {"#382631","#F0DFE2"},{"#FF7183","#BD4668"},{"#FF91A1","#BD4668"},{"#F095A0","#BD4668"},{"#F2A342","#A66B24"},{"#2D2114","#F3E8D3"}
        };

        /// <summary>
        /// Same source keys as LightColors, mapped to the dark-theme shade. Both tables must hold a
        /// key for that colour to change when the theme switches.
        /// </summary>
        private static readonly Dictionary<string, string> DarkColors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"#070E1E","#09130F"},{"#08111F","#09130F"},{"#091322","#0C1813"},{"#0A1424","#0C1712"},{"#0B1627","#0D1B15"},{"#0C1628","#102019"},{"#0D1729","#102019"},{"#0E192B","#102019"},{"#111D31","#12251D"},{"#111E32","#12251D"},
            {"#14233A","#172A22"},{"#14243B","#172A22"},{"#152238","#172A22"},{"#15233A","#172A22"},{"#17263B","#1A3026"},{"#172944","#1A3026"},{"#182A47","#1A3026"},{"#183458","#183A2B"},{"#1A3B40","#1B3A2C"},{"#1B3047","#183A2B"},
            {"#1C3C46","#214637"},{"#203452","#20372D"},{"#203557","#1B352A"},{"#243B60","#294238"},{"#26354E","#203128"},{"#263751","#294238"},{"#283A52","#294238"},{"#293B59","#294238"},{"#294064","#294238"},{"#29415F","#294238"},
            {"#2A3B58","#294238"},{"#2A3C55","#294238"},{"#304363","#355347"},{"#30445D","#355347"},{"#344863","#355347"},{"#43546F","#476257"},{"#526783","#587365"},{"#617996","#668476"},{"#8B9EBE","#A8BBB0"},{"#8DBEB0","#76C99F"},
            {"#A5B5CE","#A8BBB0"},{"#B9DAD2","#D5E5DC"},{"#C4CFDF","#DCE9E1"},{"#C4E5DA","#DCE9E1"},{"#E0F4EB","#EEF7F1"},{"#F6F9FF","#E8F1EB"},{"#4CE1B8","#46A77B"},{"#70D9BD","#76C99F"},{"#89D4BB","#76C99F"},{"#286D60","#3E8063"},
            {"#2B665C","#3E8063"},{"#326C60","#3E8063"},{"#376F60","#4B8B6E"},{"#306353","#3E8063"},{"#14352F","#173429"},{"#10271F","#142C22"},{"#0D1D23","#10251D"},{"#193C38","#1D4635"},{"#254D43","#245A43"},{"#30232D","#3A252D"},
            {"#382631","#432B34"},{"#F2A342","#D2A04E"},{"#2D2114","#362B19"}
        };

        /// <summary>
        /// Turns the availability code into the status line shown under a server; any code other
        /// than the three listed shows the "still being checked" text.
        /// </summary>
        private static string AvailabilityLabel(Dictionary<string, object> server)
        {
            switch (Availability(server))
            {
                case "available": return "●  Сервер доступен";
                case "unavailable": return "●  Сервер временно недоступен";
                case "degraded": return "●  Сервер работает нестабильно";
                default: return "●  Статус сервера уточняется";
            }
        }

        /// <summary>
        /// Colour that goes with AvailabilityLabel; both switch on the same codes, so a new code
        /// must be added to both.
        /// </summary>
        private static Brush AvailabilityColor(Dictionary<string, object> server)
        {
            switch (Availability(server))
            {
                case "available": return Mint;
                case "unavailable": return B("#FF7183");
                case "degraded": return Orange;
                default: return Muted;
            }
        }

        private static string Country(Dictionary<string, object> s)
        {
            // Falls back from "label" to "server" to the literal "Server". The value is trimmed
            // and lower-cased so the lookup below ignores case and padding.
            string v = V(s, "label", V(s, "server", "Server")).Trim().ToLowerInvariant();
            Dictionary<string, string> map = new Dictionary<string, string>
            {
                {"польша", "Poland"}, {"poland", "Poland"}, {"германия", "Germany"}, {"germany", "Germany"}, {"чехия", "Czechia"}, {"czech", "Czechia"}, {"czechia", "Czechia"},
                {"швеция", "Sweden"}, {"sweden", "Sweden"}, {"финляндия", "Finland"}, {"finland", "Finland"}, {"латвия", "Latvia"}, {"latvia", "Latvia"},
                {"нидерланды", "Netherlands"}, {"netherlands", "Netherlands"}, {"эстония", "Estonia"}, {"estonia", "Estonia"}, {"сша", "USA"}, {"usa", "USA"}, {"united states", "USA"},
                {"румыния", "Romania"}, {"romania", "Romania"}, {"франция", "France"}, {"france", "France"}, {"россия", "Russia"}, {"russia", "Russia"}
            };
            string mapped;
            // Unknown names come back title-cased from the lower-cased text, e.g. "new zealand"
            // becomes "New Zealand". An all-caps code like "uae" becomes "Uae".
            return map.TryGetValue(v, out mapped) ? mapped : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(v);
        }
        private string Display(Dictionary<string, object> s)
        {
            string key = V(s, "key_code", "");
            // An empty key_code shows the bare name; otherwise, for example, key "pl1" gives "PL1
            // · " followed by the server name.
            return key == "" ? ServerName(s) : key.ToUpperInvariant() + " · " + ServerName(s);
        }
        private static string TunnelName(Dictionary<string, object> s)
        {
            // The first present value wins: key_code, then id, then label, then "ZentaTra".
            return V(s, "key_code", V(s, "id", V(s, "label", "ZentaTra")));
        }

        private void TitleBarThemeHandler(object s,EventArgs e){ApplyTitleBarTheme();}
        private void RestoreFromTray(object s,EventArgs e){RestoreWindow();}
        /// <summary>
        /// State is reset only after Disconnect returns without throwing; on failure the message is
        /// shown and connected stays as it was.
        /// </summary>
        private async void TrayDisconnectClick(object s,EventArgs e){try{await Task.Run(DisconnectFromTray);connected=false;connectedSince=null;connectionState="disconnected";snapshotFailureCount=0;Dispatcher.Invoke(ShowHomeIfVisible);}catch(Exception ex){Dispatcher.Invoke(()=>MessageBox.Show(ex.Message));}}
        /// <summary>
        /// allowExit is set after the disconnect attempt and whether or not it throws, so the
        /// shutdown that follows is not turned back into a hide-to-tray by the closing handler.
        /// </summary>
        private async void TrayExitClick(object s,EventArgs e){try{await Task.Run(DisconnectBeforeExit);}catch{}allowExit=true;tray.Visible=false;Dispatcher.Invoke(ShutdownApplication);}
        private void TrayOpenClick(object s,EventArgs e){RestoreWindow();}
        private void WindowStateChangedHandler(object s,EventArgs e){if(WindowState==WindowState.Minimized)MinimizeToTray();}
        /// <summary>
        /// The first branch cancels the close and hides to the tray, so the window survives.
        /// Otherwise allowExit is set before disconnecting, so a later closing event passes
        /// straight through; a failed disconnect must not block shutdown.
        /// </summary>
        private void WindowClosingHandler(object s,CancelEventArgs e){if(!allowExit&&settings.CloseToTray){e.Cancel=true;MinimizeToTray();return;}if(!allowExit){allowExit=true;tray.Visible=false;try{tunnel.Disconnect();}catch{}}}
        /// <summary>
        /// The tray icon is hidden before Dispose so it does not linger in the notification area
        /// after exit.
        /// </summary>
        private void WindowClosedHandler(object s,EventArgs e){tray.Visible=false;tray.Dispose();}
        private void UnsubscribePowerEvents(object s,EventArgs e){SystemEvents.PowerModeChanged -= new PowerModeChangedEventHandler(PowerModeChanged);}
        /// <summary>
        /// Runs once per timer tick: elapsed time and visible latency update every tick, the tunnel
        /// check runs every third tick and server availability every sixtieth. With a one-second
        /// interval that gives a tunnel check every 3 s and an availability refresh every 60 s. The
        /// counter wraps to negative after int.MaxValue ticks, and since C# % keeps the sign of the
        /// dividend, both checks still fire on exact multiples.
        /// </summary>
        private async void MonitorTimerTick(object s, EventArgs e) { UpdateElapsed(); RefreshVisibleLatency(); monitorTick++; if (monitorTick % 3 == 0) await MonitorTunnel(); if (monitorTick % 60 == 0) await RefreshServerAvailability(); }
        /// <summary>
        /// Cached latencies are dropped on every show or hide, so values measured while hidden are
        /// never shown as current. The refresh is queued at Loaded priority so it runs after
        /// layout, once the visible rows exist.
        /// </summary>
        private void VisibilityChangedHandler(object s, DependencyPropertyChangedEventArgs e) { latencyCache.Clear(); latencyMeasuredAt.Clear(); if (IsVisible) Dispatcher.BeginInvoke((Action)RefreshVisibleLatency, System.Windows.Threading.DispatcherPriority.Loaded); }
        private void SaveRefreshedToken(string t){SecureStore.UpdateToken(t,deviceId);}
        /// <summary>
        /// Restore is awaited before the start-minimized check, so the window state is settled
        /// first; the update check runs last with false passed to it.
        /// </summary>
        private async void WindowLoadedHandler(object s,RoutedEventArgs e){await Restore();if(settings.StartMinimized)MinimizeToTray();await CheckForUpdates(false);}
        private void DisconnectFromTray(){tunnel.Disconnect();}
        private void ShowHomeIfVisible(){if(IsVisible)Home();}
        private void DisconnectBeforeExit(){tunnel.Disconnect();}
        private static void ShutdownApplication(){Application.Current.Shutdown();}
        private void DisconnectAction1(){tunnel.Disconnect();}
        private void RefreshLatencyClick(object s,RoutedEventArgs e){RefreshServerLatency(selected,serverLatencyValue);}
        private bool IsFavoriteServer(Dictionary<string,object> x){return IsFavorite(x);}
        private string ReadIPv6ProtectionState1(){return tunnel.IPv6ProtectionState();}
        private TunnelSnapshot ReadSnapshot1(){return tunnel.Snapshot();}
        private static bool IsInterfaceUp(NetworkInterface x){return x.OperationalStatus==OperationalStatus.Up;}
        private static string AddressToString(System.Net.IPAddress x){return x.ToString();}
        private string ReadDiagnosticNetworkSummary(){return tunnel.DiagnosticNetworkSummary();}
        private TunnelSnapshot ReadSnapshot2(){return tunnel.Snapshot();}
        private string ReadNetworkSummary1(){return tunnel.NetworkSummary();}
        private void DisconnectAction2(){tunnel.Disconnect();}
        private void DisconnectAction3(){tunnel.Disconnect();}
        private string ReadNetworkSummary2(){return tunnel.NetworkSummary();}
        private void DisconnectAction4() { tunnel.Disconnect(); }
        private void DisconnectAction5() { tunnel.Disconnect(); }
        private void DisconnectAction6() { tunnel.Disconnect(); }
        private void DisconnectAction7() { tunnel.Disconnect(); }
        private TunnelSnapshot ReadSnapshot3() { return tunnel.Snapshot(); }
        private string ReadIPv6ProtectionState2() { return tunnel.IPv6ProtectionState(); }
        private NetworkRepairResult RunNetworkRepair() { return tunnel.RepairNetwork(); }
    }
}
