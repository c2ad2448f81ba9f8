using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Runtime.CompilerServices;
using System.Text;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Shapes;
using IoPath = System.IO.Path;
using IoPathAlias = System.IO.Path;
using Path = System.IO.Path;
using Application = System.Windows.Application;

namespace ZentaTra
{
    internal sealed partial class WpfMainWindow : Window
    {
        async void postConnectVerification(Dictionary<string, object> server)
        {
            try
            {
                // This waits for the freshly connected tunnel's routes and handshake to settle
                // before probing. Probing too early can see the pre-tunnel address.
                await Task.Delay(2500);
                // After the delay the user may have disconnected or switched servers. Reporting
                // for a server that is no longer the selected, connected one would log results
                // against the wrong session.
                if (!connected || !ReferenceEquals(selected, server)) return;
                var internetTask = InternetIsReachable();
                var ipv4Task = ExternalAddress("https://v4.ident.me");
                var ipv6Task = ExternalAddress("https://v6.ident.me");
                // All three probes run concurrently, so the total wait is bounded by the slowest
                // one (about 5 s each for the address probes).
                await Task.WhenAll(internetTask, ipv4Task, ipv6Task);
                string ipv4 = await ipv4Task;
                string ipv6 = await ipv6Task;
                bool ipv6Through = ConfigurationRoutesAllIPv6(lastConfig);
                // A leak means the tunnel configuration does not route all IPv6 traffic and yet an
                // IPv6 echo service answered with an address. An empty result (blocked or
                // unreachable) never counts as a leak.
                bool leak = !ipv6Through && !string.IsNullOrWhiteSpace(ipv6);
                Diagnostics.Write("Post-connect verification",
                    "server=" + Display(server) +
                    "; internet=" + await internetTask +
                    "; external_ipv4=" + (ipv4 == "" ? "unavailable" : ipv4) +
                    "; external_ipv6=" + (ipv6 == "" ? "blocked_or_unavailable" : ipv6) +
                    "; ipv6_through_tunnel=" + ipv6Through +
                    "; ipv6_leak=" + leak +
                    "; split=" + split.Enabled + "; mode=" + split.Mode);
                if (leak)
                {
                    var ex = new InvalidOperationException("Обнаружен IPv6-адрес вне IPv4-туннеля: " + ipv6);
                    Diagnostics.Write("IPv6 leak protection", ex);
                    tray.ShowBalloonTip(4500, "ZentaTra",
                        "Обнаружена возможная утечка IPv6. Скопируйте код ошибки из настроек.",
                        ToolTipIcon.Error);
                }
            }
            catch (Exception ex)
            {
                Diagnostics.Write("Post-connect verification", ex);
            }
        }

        async Task<string> BuildDiagnosticReport()
        {
            var sb = new StringBuilder();
            sb.AppendLine("ZentaTra — диагностический отчёт");
            sb.AppendLine("Создан: " + DateTimeOffset.Now.ToString("O"));
            sb.AppendLine("Версия приложения: " + Assembly.GetExecutingAssembly().GetName().Version);
            sb.AppendLine("Windows: " + Environment.OSVersion + "; 64-bit OS: " + Environment.Is64BitOperatingSystem);
            sb.AppendLine("Последний код ошибки: " + (Diagnostics.LastErrorCode == "" ? "нет" : Diagnostics.LastErrorCode));
            sb.AppendLine();

            sb.AppendLine("=== VPN ===");
            sb.AppendLine("Выбранный сервер: " + (selected == null ? "нет" : Display(selected)));
            sb.AppendLine("IP сервера: " + (selected == null ? "нет" : V(selected, "server_ip", "нет")));
            sb.AppendLine("Статус сервера API: " + (selected == null ? "нет" : Availability(selected)));
            sb.AppendLine("Раздельное туннелирование: " + split.Enabled + "; режим: " + split.Mode);
            sb.AppendLine("Kill Switch: " + settings.KillSwitch);
            sb.AppendLine("IPv6-защита: " + await Task.Run(ipv6ProtectionSummary));
            var snapshot = await Task.Run(tunnelSnapshot);
            sb.AppendLine("VPN-служба: " + (snapshot.Running ? "запущена" : "остановлена"));
            sb.AppendLine("Адаптер: " + (snapshot.InterfaceReady ? "активен" : "не подтверждён"));
            sb.AppendLine("Статистика: " + (snapshot.HasStatistics ? "доступна" : "недоступна") +
                "; handshake age: " + snapshot.HandshakeAgeSeconds +
                "; RX: " + snapshot.RxBytes +
                "; TX: " + snapshot.TxBytes);
            if (!string.IsNullOrWhiteSpace(snapshot.Error)) sb.AppendLine("Ошибка статистики: " + snapshot.Error);
            sb.AppendLine();

            sb.AppendLine("=== ДОСТУПНОСТЬ ===");
            try
            {
                // A failing API call only adds a line to the report. The rest of the report is
                // still built.
                var account = await api.Servers();
                sb.AppendLine("API ZentaTra: доступен; серверов в аккаунте: " + account.Count);
            }
            catch (Exception ex) { sb.AppendLine("API ZentaTra: недоступен; " + ex.Message); }
            var internetTask = InternetIsReachable();
            var ipv4Task = ExternalAddress("https://v4.ident.me");
            var ipv6Task = ExternalAddress("https://v6.ident.me");
            await Task.WhenAll(internetTask, ipv4Task, ipv6Task);
            sb.AppendLine("Интернет: " + (internetTask.Result ? "доступен" : "нет ответа"));
            sb.AppendLine("Внешний IPv4: " + (ipv4Task.Result == "" ? "не определён" : ipv4Task.Result));
            sb.AppendLine("Внешний IPv6: " + (ipv6Task.Result == "" ? "заблокирован или недоступен" : ipv6Task.Result));
            // This uses the same leak rule as the post-connect check, so the report and the tray
            // warning agree.
            sb.AppendLine("Возможная утечка IPv6: " + ((!ConfigurationRoutesAllIPv6(lastConfig) && ipv6Task.Result != "") ? "ДА" : "нет"));
            sb.AppendLine();

            sb.AppendLine("=== DNS ===");
            try
            {
                foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces().Where(a => a.OperationalStatus == OperationalStatus.Up))
                {
                    var dns = adapter.GetIPProperties().DnsAddresses;
                    if (dns.Count > 0) sb.AppendLine(adapter.Name + ": " + string.Join(", ", dns.Select(d => d.ToString())));
                }
            }
            catch (Exception ex) { sb.AppendLine("Ошибка чтения DNS: " + ex.Message); }
            sb.AppendLine();
            sb.AppendLine(await Task.Run(dnsDiagnostics));
            sb.AppendLine();
            sb.AppendLine("=== ЖУРНАЛ ПРИЛОЖЕНИЯ ===");
            try
            {
                // The whole log file is embedded as-is. If the log does not exist, a placeholder
                // line is written instead.
                sb.AppendLine(File.Exists(Diagnostics.FilePath)
                    ? File.ReadAllText(Diagnostics.FilePath, Encoding.UTF8)
                    : "Журнал пуст.");
            }
            catch (Exception ex) { sb.AppendLine("Не удалось прочитать журнал: " + ex.Message); }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the address reported by the echo service at url, or "" on any failure: a
        /// timeout, an HTTP error, a non-address body, or the absence of a route over v4 or v6.
        /// Callers treat "" as "unavailable", never as an error.
        /// </summary>
        static async Task<string> ExternalAddress(string url)
        {
            try
            {
                // The proxy is bypassed so the reported address belongs to this machine's own
                // route, not the proxy's exit.
                using (var handler = new HttpClientHandler { UseProxy = false, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate })
                using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) })
                {
                    client.DefaultRequestHeaders.UserAgent.ParseAdd("ZentaTra-Diagnostics/1.0");
                    var value = (await client.GetStringAsync(url)).Trim();
                    IPAddress address;
                    // The parsed address is re-serialized, so only a valid IPv4/IPv6 literal is
                    // ever returned, never arbitrary response text.
                    return IPAddress.TryParse(value, out address) ? address.ToString() : "";
                }
            }
            catch { return ""; }
        }

        async Task SaveDiagnosticReport()
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { Title = "Сохранить диагностический отчёт", Filter = "Текстовый файл (*.txt)|*.txt", FileName = "ZentaTra-diagnostics-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt" };
            // Cancelling the dialog returns before any diagnostics are collected.
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                Loading("Собираем диагностику…");
                string report = await BuildDiagnosticReport();
                // UTF-8 is written without a byte-order mark.
                File.WriteAllText(dialog.FileName, report, new System.Text.UTF8Encoding(false));
                // This restores the screen that Loading replaced. It goes to the server list when
                // servers are known and to login otherwise, and the error path does the same.
                if (servers.Count > 0) Home(); else Login("");
                System.Windows.MessageBox.Show("Отчёт сохранён:\n" + dialog.FileName, "Диагностика", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Diagnostics.Write("Save diagnostic report", ex);
                if (servers.Count > 0) Home(); else Login("");
                System.Windows.MessageBox.Show(ex.Message, "Диагностика", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        async Task<string> ConfigurationFor(Dictionary<string, object> server)
        {
            string id = V(server, "id", "");
            Task<string> task;
            if (!configurationCache.TryGetValue(id, out task))
            {
                task = api.Configuration(server["id"]);
                configurationCache[id] = task;
            }
            // A failed fetch is evicted from the cache before rethrowing, so the next call for
            // this id starts a new request instead of replaying the same fault. Successful tasks
            // stay cached, and concurrent callers for one id share a single request.
            try { return await task; }
            catch { configurationCache.Remove(id); throw; }
        }
        /// <summary>
        /// This is async void. All failures are caught here so that none can escape to the
        /// dispatcher.
        /// </summary>
        async void UpdateProtocolLabelAsync(Dictionary<string, object> server)
        {
            if (server == null) return;
            try
            {
                await ConfigurationFor(server);
                // The label is touched only if the server is still selected, because another
                // selection may have happened while the configuration loaded.
                if (ReferenceEquals(server, selected)) UpdateProtocolLabel();
            }
            catch
            {
                if (ReferenceEquals(server, selected) && protocolValue != null)
                    protocolValue.Text = "AWG —";
            }
        }
    }
}
