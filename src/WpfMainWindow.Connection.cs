/*
 * Connects the window's selected server and then watches the running tunnel. ConnectAsync builds a
 * configuration on one of two paths, passes it to tunnel.Connect and records the new state; on any
 * failure a snapshot decides whether the kill switch block stays or the tunnel is disconnected.
 * MonitorTunnelAsync reads a snapshot on each call and moves connectionState among blocked,
 * waiting, warning and connected, or starts recovery when the service has stopped. Both share
 * selected, connected, connectionState and the counters, and connectionGeneration lets a monitor
 * pass that started before a new connect drop its stale result.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;

namespace ZentaTra
{
    internal sealed partial class WpfMainWindow
    {
        /// <summary>
        /// Returns true only when every step, including tunnel.Connect, finishes without throwing;
        /// returns false when nothing is selected or any step throws. showError only decides
        /// whether the failure also appears in a message box.
        /// </summary>
        private async Task<bool> ConnectAsync(bool showError)
        {
            if (selected == null) return false;
            // The server is captured once, so every await below works on the same server even if
            // selected changes meanwhile.
            var candidate = selected;
            // Bumping the generation makes a MonitorTunnelAsync pass that is already awaiting a
            // snapshot discard its result.
            connectionGeneration++;
            // The stopwatch first times configuration building, then after Restart times the
            // service start.
            var total = Stopwatch.StartNew();
            Exception failure = null;
            try
            {
                connectionState = "connecting";
                Diagnostics.Write("Tunnel connect", "server=" + Display(candidate) + "; kill_switch=" + settings.KillSwitch + "; split=" + split.Enabled + "; split_mode=" + split.Mode);
                if (IsVisible) Home();
                string configuration;
                if (VlessProfile.IsVless(candidate))
                {
                    // Throwing here sends an inactive account through the same failure path as any
                    // other connect error.
                    if (!AccountAccess.AccessActive(candidate))
                        throw new InvalidOperationException("Подписка VLESS неактивна или истекла.");
                    string profile = await api.VlessConfiguration(candidate);
                    // The non-blank V(x, "server_ip") value of every account server goes into
                    // Build, together with the split and kill switch settings.
                    configuration = VlessProfile.Build(profile, split, settings.KillSwitch, candidate,
                        AllAccountServers().Select(x => V(x, "server_ip", "")).Where(x => !string.IsNullOrWhiteSpace(x)));
                }
                else
                {
                    configuration = await ConfigurationFor(candidate, true);
                    var original = configuration;
                    // A fresh settings object is handed to the worker thread, so later changes to
                    // split's Enabled or Mode cannot reach it mid-run.
                    var settingsCopy = new SplitTunnelSettings { Enabled = split.Enabled, Mode = split.Mode, Entries = split.Entries };
                    var endpoint = V(candidate, "server_ip", "");
                    // Split tunnelling runs off the UI thread and is applied first; the kill
                    // switch policy is then applied to its output.
                    configuration = await Task.Run(() => SplitTunnel.Apply(original, settingsCopy, endpoint));
                    configuration = KillSwitchPolicy.Apply(configuration, settings.KillSwitch, settingsCopy);
                }
                // lastConfig is set before the service starts; if tunnel.Connect throws, the
                // failure path clears it again.
                lastConfig = configuration;
                Diagnostics.Write("Tunnel phase", "server=" + Display(candidate) + "; configuration_ms=" + total.ElapsedMilliseconds);
                total.Restart();
                await Task.Run(() => tunnel.Connect(configuration));
                selected = candidate;
                connected = true;
                connectedSince = DateTime.Now;
                // A VLESS connection counts as connected at once, while the other tunnel type
                // stays waiting until a monitor pass finds no warning.
                connectionState = VlessProfile.IsVless(candidate) ? "connected" : "waiting";
                // Resets the counters that MonitorTunnelAsync builds up, so they count only from
                // this connection.
                snapshotFailureCount = 0;
                tunnelReadyChecks = 0;
                RememberServer(candidate);
                Diagnostics.Write("Tunnel ready", "server=" + Display(candidate) + "; service_ms=" + total.ElapsedMilliseconds + "; source="
                    + (VlessProfile.IsVless(candidate) ? "verified-exit+connection-id" : "service-running") + "; handshake_monitoring=background");
                RunVerification(candidate);
                return true;
            }
            catch (Exception ex)
            {
                failure = ex;
            }
            TunnelSnapshot snap = await Task.Run(() => tunnel.Snapshot());
            // While the guard holds, connected stays true so the monitor keeps running, and the
            // state shows blocked instead of error.
            connected = snap.GuardActive;
            connectedSince = null;
            lastConfig = null;
            connectionState = snap.GuardActive ? "blocked" : "error";
            // Disconnect runs only when no guard is active, and its errors are swallowed so the
            // report and the false result still follow.
            if (!snap.GuardActive) { try { await Task.Run(() => tunnel.Disconnect()); } catch { } }
            Diagnostics.Write("Tunnel connect failed " + Display(candidate), failure);
            if (showError)
                System.Windows.MessageBox.Show("Не удалось подключиться к серверу " + Display(candidate) + ".\n\n" + failure.Message, "ZentaTra",
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
            return false;
        }

        private async Task MonitorTunnelAsync()
        {
            // The monitoring flag stops overlapping passes and is always reset in finally.
            if (!connected || changingConnection || reconnecting || monitoring || selected == null) return;
            monitoring = true;
            int generation = connectionGeneration;
            var candidate = selected;
            try
            {
                TunnelSnapshot snap = await Task.Run(() => tunnel.Snapshot());
                // Stops without changing anything if a connect, disconnect or server switch
                // happened while the snapshot was read.
                if (!connected || changingConnection || reconnecting || generation != connectionGeneration
                    || !ReferenceEquals(candidate, selected)) return;
                // The checks run in priority order: a guard block comes before a stopped service,
                // and a stopped service comes before health or identity. The balloon tip appears
                // only on entering blocked, not on every pass.
                if (snap.GuardActive && (!snap.Running || snap.HealthState == "blocked"))
                {
                    if (connectionState != "blocked")
                    {
                        connectionState = "blocked";
                        if (IsVisible) RefreshHomeConnectionStatus();
                        tray.ShowBalloonTip(4000, "ZentaTra", "Соединение потеряно. Kill Switch блокирует сеть. Нажмите «Отключить», чтобы снять блокировку.", ToolTipIcon.Warning);
                    }
                }
                else if (!snap.Running)
                {
                    tunnelReadyChecks = 0;
                    await ImmediatelyRestoreInterruptedProtection("VPN-служба остановлена", snap);
                }
                else if (snap.IsVless && snap.HealthState == "degraded")
                {
                    if (connectionState != "warning") { connectionState = "warning"; if (IsVisible) RefreshHomeConnectionStatus(); }
                }
                else if (snap.IsVless && (!snap.VerifiedReady
                    || !string.Equals(snap.EndpointIP, V(selected, "server_ip", ""), StringComparison.Ordinal)))
                {
                    // A VLESS connection whose snapshot is not verified ready, or whose EndpointIP
                    // differs from V(selected, "server_ip"), is held at waiting and logged once.
                    if (connectionState != "waiting")
                    {
                        connectionState = "waiting";
                        Diagnostics.Write("VLESS identity mismatch", "Selected server is not confirmed by the running connection; connected status withheld");
                        if (IsVisible) RefreshHomeConnectionStatus();
                    }
                }
                else
                {
                    // Counts consecutive passes with the interface ready; a single not-ready pass
                    // resets the count to zero.
                    tunnelReadyChecks = snap.InterfaceReady ? tunnelReadyChecks + 1 : 0;
                    if (snap.IsVless)
                    {
                        if (connectionState != "connected") { connectionState = "connected"; if (IsVisible) RefreshHomeConnectionStatus(); }
                        return;
                    }
                    if (!snap.HasStatistics)
                    {
                        // Counts consecutive passes without statistics, and the error is logged at
                        // most once every five minutes.
                        snapshotFailureCount++;
                        if (!string.IsNullOrWhiteSpace(snap.Error)) Diagnostics.WriteRateLimited("Tunnel status", snap.Error, TimeSpan.FromMinutes(5));
                    }
                    else
                    {
                        snapshotFailureCount = 0;
                    }

                    var warning = TunnelHealth.AwgWarningReason(snap, DateTimeOffset.UtcNow);
                    // A null warning moves the state to connected only once; passes that are
                    // already connected change nothing.
                    if (warning == null && connectionState != "connected")
                    {
                        awgWarningReason = null;
                        connectionState = "connected";
                        Diagnostics.Write("Tunnel ready", "server=" + Display(selected)
                            + "; source=fresh-handshake; handshake_age=" + snap.HandshakeAgeSeconds
                            + "; rx=" + snap.RxBytes + "; tx=" + snap.TxBytes);
                        if (IsVisible) RefreshHomeConnectionStatus();
                    }
                    else if (warning != null
                        && (connectionState == "connected" || connectionState == "warning"
                            || (connectionState == "waiting" && connectedSince.HasValue && DateTime.Now - connectedSince.Value >= TimeSpan.FromSeconds(24))))
                    {
                        // A warning shows from connected or warning, or from waiting only after 24
                        // seconds: a warning at 10 s stays waiting, while one at 30 s turns into a
                        // warning. The home view refreshes only when the state or the reason
                        // changes.
                        bool stateChanged = connectionState != "warning" || awgWarningReason != warning;
                        connectionState = "warning";
                        awgWarningReason = warning;
                        Diagnostics.WriteRateLimited("Tunnel confirmation pending", "server=" + Display(selected)
                            + "; reason=" + warning + "; has_statistics=" + snap.HasStatistics
                            + "; interface_ready=" + snap.InterfaceReady + "; handshake_age=" + snap.HandshakeAgeSeconds
                            + "; no automatic disconnect", TimeSpan.FromMinutes(5));
                        if (stateChanged && IsVisible) RefreshHomeConnectionStatus();
                    }
                }
            }
            catch (Exception ex) { Diagnostics.Write("Tunnel monitor", ex); }
            finally { monitoring = false; }
        }
    }
}
