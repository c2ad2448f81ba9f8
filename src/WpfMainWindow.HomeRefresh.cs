/*
 * Measures and shows server latency on the home page, refreshes the server list from the site,
 * rechecks the tunnel on a timer and after resume, and handles startup, the tray disconnect action
 * and exit. Pings capture generation counters before awaiting and drop results once those counters
 * change. The flags changingConnection, reconnecting and refreshingHomeCatalog act as shared busy
 * guards that make other actions return early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
namespace ZentaTra
{
    internal sealed partial class WpfMainWindow : System.Windows.Window
{
    async Task PingHomeRow(Dictionary<string, object> server, bool awg, int generation, bool fresh)
    {
        // Rows without a registered latency label are skipped before any measurement starts.
        if (homePings == null || !homePings.TryGetValue(HomeRowId(server, awg), out var label)) return;
        var currentGeneration = latencyGeneration;
        var latency = await MeasureServerLatency(server, fresh);
        // Discards the result if a newer latency round or home rebuild began during the await, or
        // if the window was hidden or minimized.
        if (currentGeneration != latencyGeneration || generation != homeGeneration || !IsVisible || WindowState == System.Windows.WindowState.Minimized) return;
        SetLatencyText(label, latency, server);
    }
    async void RefreshHomeLatencies()
    {
        if (!IsVisible || WindowState == System.Windows.WindowState.Minimized || homePings == null) return;
        // Pings run only while a Grid named HomeProtocolLayout is a direct child of root.
        var activePage = root.Children.OfType<System.Windows.Controls.Grid>().Any(x => x.Name == "HomeProtocolLayout");
        if (!activePage) return;
        var awg = homeProtocolView == "awg";
        var generation = homeGeneration;
        // The awg view uses servers, treating null as an empty list.
        var entries = awg ? servers ?? new List<Dictionary<string, object>>() : HomeVlessServers();
        await System.Threading.Tasks.Task.WhenAll(entries.Select(x => PingHomeRow(x, awg, generation, false)));
    }
    async Task PingProtocolServers(List<Dictionary<string, object>> entries, System.Windows.Controls.Button button)
    {
        // Shows one toast when the list is empty and another when entries exist but none has a
        // server_ip.
        if (!entries.Any(x => V(x, "server_ip", "") != "")) { ShowToast(entries.Count == 0 ? "Нет серверов для проверки пинга" : "Адреса серверов пока недоступны. Обновите список"); return; }
        // The finally block re-enables the button even when a ping throws.
        button.IsEnabled = false;
        var generation = homeGeneration;
        // Any protocol other than vless, including a missing one that defaults to amneziawg, is
        // pinged as an awg row.
        try { await System.Threading.Tasks.Task.WhenAll(entries.Where(x => V(x, "server_ip", "") != "").Select(x => PingHomeRow(x, V(x, "protocol", "amneziawg")!= "vless", generation, true))); }
        finally { button.IsEnabled = true; }
    }
    async Task RefreshHomeCatalog()
    {
        if (refreshingHomeCatalog || changingConnection || reconnecting) return;
        refreshingHomeCatalog = true;
        try
        {
            var entries = await api.Servers();
            // When ApplyUpdatedServers returns false, the page is not rebuilt and no toast is
            // shown.
            if (!ApplyUpdatedServers(entries)) return;
            Home();
            ShowToast("Доступы обновлены с сайта");
        }
        catch (Exception ex) { System.Windows.MessageBox.Show(this, ex.Message, "Не удалось обновить доступы"); }
        finally { refreshingHomeCatalog = false; }
    }
    async void WindowsPower_ResumedAsync(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        if (e.Mode != Microsoft.Win32.PowerModes.Resume || !connected) return;
        // Waits 3.5 seconds after resume before checking the tunnel.
        await System.Threading.Tasks.Task.Delay(3500);
        await MonitorTunnelAsync();
    }
    async void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        await Restore();
        if (settings.StartMinimized) MinimizeToTray();
        await CheckForUpdates(false);
    }
    async void ExitNow()
    {
        if (changingConnection || reconnecting)
        {
            tray.ShowBalloonTip(2000, "ZentaTra", "Дождитесь завершения переключения сервера.", System.Windows.Forms.ToolTipIcon.Info);
            return;
        }
        // Setting the flag makes later exit, toggle and catalog calls return early.
        changingConnection = true;
        connectionGeneration++;
        try
        {
            // Any exception from Disconnect is ignored, so exit still proceeds.
            await System.Threading.Tasks.Task.Run(() => tunnel.Disconnect());
        }
        catch { }
        allowExit = true;
        tray.Visible = false;
        Dispatcher.Invoke(() => System.Windows.Application.Current.Shutdown());
    }
    async void TrayDisconnectRequested()
    {
        if (connected && !changingConnection && !reconnecting) await Toggle();
    }
    async void WindowTimer_Tick(object sender, EventArgs e)
    {
        // One tick counter drives all periodic work; tick 60 runs the tunnel check (every 3rd),
        // the home latencies (every 30th) and the availability refresh (every 60th).
        UpdateElapsed(); RefreshVisibleLatency(); monitorTick++;
        if (monitorTick % 30 == 0) RefreshHomeLatencies();
        if (monitorTick % 3 == 0) await MonitorTunnelAsync();
        if (monitorTick % 60 == 0) await RefreshServerAvailability();
    }
}
}
