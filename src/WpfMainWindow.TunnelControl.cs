/*
 * Manages the main window's VPN tunnel: the user toggling it, connecting the selected server,
 * periodic health polling, and automatic recovery when the tunnel service stops. The methods share
 * state through fields such as connected, connectionState, connectedSince and lastConfig, and
 * through the guard flags changingConnection, monitoring and reconnecting. Home() is called after
 * state changes to redraw the view. MonitorTunnel polls a tunnel snapshot and hands off to
 * RecoverTunnel when the service is not running. RecoverTunnel stops the tunnel, waits, then
 * reconnects through ConnectAsync, with a five-minute cooldown between automatic attempts.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using WF = System.Windows.Forms;

namespace ZentaTra
{
    internal sealed partial class WpfMainWindow : Window
    {
        /// <summary>
        /// changingConnection drops reentrant toggles and makes MonitorTunnel skip while a toggle
        /// runs; the finally block clears it even after the early return.
        /// </summary>
        async Task ToggleVpn() {
            if (changingConnection) return;
            changingConnection = true;
            try {
                if (connected) {
                    // Setting "disconnecting" and redrawing before the await lets the view show
                    // the transition while Disconnect runs on a worker thread.
                    connectionState = "disconnecting";
                    Home();
                    // State is reset only if Disconnect succeeds; on an exception connected stays
                    // true and the error message is shown.
                    try { await Task.Run(() => tunnel.Disconnect()); connected = false; connectedSince = null; connectionState = "disconnected"; }
                    catch (Exception ex) { MessageBox.Show(ex.Message); }
                    Home();
                } else if (selected != null) {
                    // Only the "unavailable" monitoring verdict prompts; declining redraws and
                    // returns, and the finally still clears the flag.
                    if (Availability(selected) == "unavailable" && MessageBox.Show("Мониторинг сообщает, что выбранный сервер временно недоступен.\n\nПопробовать подключиться к нему всё равно?", "Сервер недоступен", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) { Home(); return; }
                    await ConnectAsync(true);
                    Home();
                }
            } finally { changingConnection = false; }
        }

        /// <summary>
        /// Builds the server's configuration, layers split-tunnel and kill-switch rules onto it,
        /// starts the tunnel and reports success as a bool. candidate pins the selection so that
        /// logging and RememberServer refer to the server that was actually connected.
        /// </summary>
        async Task<bool> ConnectSelectedServer(bool showError) {
            if (selected == null) return false;
            var candidate = selected;
            connectionState = "connecting";
            Diagnostics.Write("Tunnel connect", "server=" + Display(candidate) + "; kill_switch=" + settings.KillSwitch + "; split=" + split.Enabled + "; split_mode=" + split.Mode);
            if (IsVisible) Home();
            try {
                string config = await ConfigurationFor(candidate, true);
                // Split tunnelling is applied first, then the kill-switch policy, which also
                // receives the split settings.
                config = SplitTunnel.Apply(config, split, V(candidate, "server_ip", ""));
                config = KillSwitchPolicy.Apply(config, settings.KillSwitch, split);
                lastConfig = config;
                await Task.Run(() => tunnel.Connect(config));
                // Success sets "waiting" rather than "connected"; MonitorTunnel promotes the state
                // once readiness is seen. The counters reset so each session's checks start from
                // zero.
                connected = true; connectedSince = DateTime.Now; connectionState = "waiting"; snapshotFailureCount = 0; tunnelReadyChecks = 0; RememberServer(candidate);
                Diagnostics.Write("Tunnel ready", "server=" + Display(candidate) + "; source=service-running; handshake_monitoring=background");
                RunVerification(candidate);
                return true;
            } catch (Exception ex) {
                // Any failure, in building the config or in connecting, sets "error" and makes a
                // best-effort disconnect whose own errors are swallowed.
                connected = false; connectedSince = null; lastConfig = null; connectionState = "error";
                try { tunnel.Disconnect(); } catch { }
                Diagnostics.Write("Tunnel connect failed " + Display(candidate), ex);
                if (showError) MessageBox.Show("Не удалось подключиться к серверу " + Display(candidate) + ".\n\n" + ex.Message, "ZentaTra", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }
        }

        /// <summary>
        /// A poll is skipped when not connected, while a toggle, a recovery or an earlier poll is
        /// still running, or when no server is selected.
        /// </summary>
        async Task MonitorTunnel() {
            if (!connected || changingConnection || reconnecting || monitoring || selected == null) return;
            monitoring = true;
            try {
                TunnelSnapshot snapshot = await Task.Run(() => tunnel.Snapshot());
                if (!snapshot.Running) {
                    tunnelReadyChecks = 0;
                    await RecoverTunnel("VPN-служба остановлена", snapshot);
                    return;
                }
                // Counts consecutive polls with the interface ready; any poll where it is not
                // ready resets the count to 0.
                tunnelReadyChecks = snapshot.InterfaceReady ? tunnelReadyChecks + 1 : 0;
                if (!snapshot.HasStatistics) {
                    snapshotFailureCount++;
                    if (!string.IsNullOrWhiteSpace(snapshot.Error)) Diagnostics.WriteRateLimited("Tunnel status", snapshot.Error, TimeSpan.FromMinutes(5));
                } else {
                    snapshotFailureCount = 0;
                }
                // Any one of three signals is enough: a handshake no older than 180 seconds, any
                // received or sent bytes, or the adapter ready on at least two consecutive polls.
                // Example: the interface is ready on two polls with no statistics, so
                // tunnelReadyChecks reaches 2 and the log shows source "service+adapter".
                bool handshakeReady = snapshot.HasStatistics && snapshot.HandshakeUnix > 0 && snapshot.HandshakeAgeSeconds <= 180;
                bool trafficReady = snapshot.HasStatistics && (snapshot.RxBytes > 0 || snapshot.TxBytes > 0);
                bool adapterReady = snapshot.InterfaceReady && tunnelReadyChecks >= 2;
                if ((handshakeReady || trafficReady || adapterReady) && connectionState != "connected") {
                    connectionState = "connected";
                    Diagnostics.Write("Tunnel ready", "server=" + Display(selected) + "; source=" + (handshakeReady ? "handshake" : trafficReady ? "traffic" : "service+adapter") + "; handshake_age=" + snapshot.HandshakeAgeSeconds + "; rx=" + snapshot.RxBytes + "; tx=" + snapshot.TxBytes);
                    if (IsVisible) Home();
                } else if (connectionState == "waiting" && connectedSince != null && (DateTime.Now - connectedSince.Value).TotalSeconds >= 24) {
                    connectionState = "warning";
                    Diagnostics.WriteRateLimited("Tunnel handshake pending", "server=" + Display(selected) + "; service_running=true; no automatic disconnect", TimeSpan.FromMinutes(5));
                    if (IsVisible) Home();
                }
            } catch (Exception ex) { Diagnostics.Write("Tunnel monitor", ex); } finally { monitoring = false; }
        }

        /// <summary>
        /// If the last automatic attempt was under five minutes ago, it gives up instead: the
        /// tunnel is marked disconnected with state "error" and the remaining cooldown is logged.
        /// Example: a last attempt 2 minutes ago logs cooldown_seconds=180.
        /// </summary>
        async Task RecoverTunnel(string reason, TunnelSnapshot snapshot) {
            TimeSpan cooldown = TimeSpan.FromMinutes(5);
            if (DateTime.UtcNow - lastAutomaticRecoveryUtc < cooldown) {
                connected = false; connectedSince = null; lastConfig = null; connectionState = "error"; snapshotFailureCount = 0;
                Diagnostics.Write("Tunnel recovery suppressed", "reason=" + reason + "; cooldown_seconds=" + Math.Max(0, (int)(cooldown - (DateTime.UtcNow - lastAutomaticRecoveryUtc)).TotalSeconds));
                tray.ShowBalloonTip(3500, "ZentaTra", "VPN-служба остановилась повторно. Автоматические попытки приостановлены.", WF.ToolTipIcon.Error);
                if (IsVisible) Home();
                return;
            }
            // The timestamp is recorded before the attempt, so a failed recovery also starts the
            // cooldown.
            lastAutomaticRecoveryUtc = DateTime.UtcNow;
            // While this flag is set MonitorTunnel skips its polls; the outer finally clears it.
            reconnecting = true;
            connectionState = "reconnecting";
            // snapshot may be null, in which case its numeric fields are logged as -1.
            string recoveryStart = "reason=" + reason + "; server=" + Display(selected) + "; service=" + (snapshot != null && snapshot.Running) + "; handshake_age=" + (snapshot == null ? -1 : snapshot.HandshakeAgeSeconds) + "; rx=" + (snapshot == null ? -1 : snapshot.RxBytes) + "; tx=" + (snapshot == null ? -1 : snapshot.TxBytes) + "; kill_switch=" + settings.KillSwitch + "; split=" + split.Enabled + "; split_mode=" + split.Mode;
            Diagnostics.Write("Tunnel recovery started", recoveryStart);
            Diagnostics.Write("Network routes before recovery", await Task.Run(() => tunnel.NetworkSummary()));
            if (IsVisible) Home();
            tray.ShowBalloonTip(2500, "ZentaTra", "VPN-соединение потеряно. Переподключаемся к выбранному серверу…", WF.ToolTipIcon.Warning);
            try {
                try { await Task.Run(() => tunnel.Disconnect()); } catch (Exception ex) { Diagnostics.Write("Tunnel recovery stop", ex); }
                // State is cleared after the stop even if Disconnect threw, so a failed stop still
                // leads into a fresh connect.
                connected = false; connectedSince = null; lastConfig = null; snapshotFailureCount = 0;
                await Task.Delay(900);
                if (await ConnectAsync(false)) {
                    Diagnostics.Write("Tunnel recovery complete", "server=" + Display(selected));
                    tray.ShowBalloonTip(2200, "ZentaTra", "Защищённое соединение восстановлено.", WF.ToolTipIcon.Info);
                    if (IsVisible) Home();
                } else {
                    // ConnectAsync already tries to disconnect on failure; this second
                    // stop runs on a worker thread and logs its error, so the route dump below
                    // reflects the state after cleanup.
                    try { await Task.Run(() => tunnel.Disconnect()); } catch (Exception ex) { Diagnostics.Write("Tunnel recovery cleanup", ex); }
                    // A failed recovery leaves the tunnel stopped in "error". The modal message
                    // appears only when the window is visible; otherwise the tray balloon alone
                    // reports it.
                    connected = false; connectedSince = null; lastConfig = null; connectionState = "error";
                    Diagnostics.Write("Network routes after cleanup", await Task.Run(() => tunnel.NetworkSummary()));
                    Diagnostics.Write("Tunnel recovery failed", "VPN stopped; regular network access restored when Windows released tunnel rules");
                    tray.ShowBalloonTip(3500, "ZentaTra", "VPN отключён: восстановить соединение не удалось.", WF.ToolTipIcon.Error);
                    if (IsVisible) {
                        Home();
                        MessageBox.Show("VPN-соединение потеряно. Повторное подключение к выбранному серверу не удалось, поэтому туннель был отключён.", "ZentaTra", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            } finally { reconnecting = false; }
        }

    }
}
