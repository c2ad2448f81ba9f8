/*
 * Connects the main window's lifecycle, tray menu, timer and visibility events to the tunnel and
 * the saved settings. Tray actions run tunnel disconnects on a thread-pool task, then update
 * connection fields and send UI work back through the Dispatcher. Closing depends on the allowExit
 * flag: a normal close can be turned into hiding in the tray, while a real exit sets the flag,
 * hides the tray icon and disconnects the tunnel. One-line wrappers forward to tunnel calls so
 * they can be passed as delegates, as Task.Run does here.
 */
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
        private void TitleBarThemeHandler(object s,EventArgs e){ApplyTitleBarTheme();}
        private void RestoreFromTray(object s,EventArgs e){RestoreWindow();}
        /// <summary>
        /// The connection fields are reset, and snapshotFailureCount goes back to zero, only after
        /// the disconnect task completes. If the disconnect throws, the reset is skipped and the
        /// message is shown instead.
        /// </summary>
        private async void TrayDisconnectClick(object s,EventArgs e){try{await Task.Run(DisconnectFromTray);connected=false;connectedSince=null;connectionState="disconnected";snapshotFailureCount=0;Dispatcher.Invoke(ShowHomeIfVisible);}catch(Exception ex){Dispatcher.Invoke(()=>MessageBox.Show(ex.Message));}}
        /// <summary>
        /// Exit goes ahead even if the disconnect fails. Setting allowExit first stops
        /// WindowClosingHandler from cancelling the shutdown into the tray.
        /// </summary>
        private async void TrayExitClick(object s,EventArgs e){try{await Task.Run(DisconnectBeforeExit);}catch{}allowExit=true;tray.Visible=false;Dispatcher.Invoke(ShutdownApplication);}
        private void TrayOpenClick(object s,EventArgs e){RestoreWindow();}
        private void WindowStateChangedHandler(object s,EventArgs e){if(WindowState==WindowState.Minimized)MinimizeToTray();}
        /// <summary>
        /// With allowExit false and CloseToTray true, the close is cancelled and the window goes to
        /// the tray. With CloseToTray false, the tunnel is disconnected here and any error is
        /// ignored. When allowExit is already true, nothing runs.
        /// </summary>
        private void WindowClosingHandler(object s,CancelEventArgs e){if(!allowExit&&settings.CloseToTray){e.Cancel=true;MinimizeToTray();return;}if(!allowExit){allowExit=true;tray.Visible=false;try{tunnel.Disconnect();}catch{}}}
        private void WindowClosedHandler(object s,EventArgs e){tray.Visible=false;tray.Dispose();}
        private void UnsubscribePowerEvents(object s,EventArgs e){SystemEvents.PowerModeChanged -= new PowerModeChangedEventHandler(PowerModeChanged);}
        /// <summary>
        /// monitorTick counts timer ticks. Tunnel checks run on ticks 3, 6, 9 and so on, and server
        /// availability on ticks 60, 120 and so on. On tick 60 both run, with the tunnel check
        /// awaited first.
        /// </summary>
        private async void MonitorTimerTick(object s, EventArgs e) { UpdateElapsed(); RefreshVisibleLatency(); monitorTick++; if (monitorTick % 3 == 0) await MonitorTunnelAsync(); if (monitorTick % 60 == 0) await RefreshServerAvailability(); }
        /// <summary>
        /// Both latency caches are cleared on every visibility change, hide or show. The refresh is
        /// queued at Loaded priority instead of running inside this handler.
        /// </summary>
        private void VisibilityChangedHandler(object s, DependencyPropertyChangedEventArgs e) { latencyCache.Clear(); latencyMeasuredAt.Clear(); if (IsVisible) Dispatcher.BeginInvoke((Action)RefreshVisibleLatency, System.Windows.Threading.DispatcherPriority.Loaded); }
        private void SaveRefreshedToken(string t){SecureStore.UpdateToken(t,deviceId);}
        /// <summary>
        /// Minimizing and the update check wait until Restore has finished.
        /// </summary>
        private async void WindowLoadedHandler(object s,RoutedEventArgs e){await Restore();if(settings.StartMinimized)MinimizeToTray();await CheckForUpdates(false);}
        private void DisconnectFromTray(){tunnel.Disconnect();}
        private void ShowHomeIfVisible(){if(IsVisible)Home();}
        private void DisconnectBeforeExit(){tunnel.Disconnect();}
        private static void ShutdownApplication(){Application.Current.Shutdown();}
        private void DisconnectAction1(){tunnel.Disconnect();}
        private void RefreshLatencyClick(object s,RoutedEventArgs e){RefreshServerLatency(selected,serverLatencyValue);}
        /// <summary>
        /// A null favourites list counts as having no favourites.
        /// </summary>
        private bool IsFavoriteServer(Dictionary<string,object> x){return settings.FavoriteServers!=null&&settings.FavoriteServers.Contains(ServerPreferenceKey(x));}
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
