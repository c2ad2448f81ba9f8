/*
 * After a connection, waits briefly, then checks internet reachability and the external IPv4 and
 * IPv6 addresses in parallel. It logs the findings and raises a tray warning when an IPv6 address
 * is visible but the last configuration does not route all IPv6 through the tunnel. Configuration
 * fetches share a cache keyed by server, which the protocol label update awaits before refreshing.
 */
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
                await Task.Delay(2500);
                // Abandons the check if the connection dropped or another server object was
                // selected during the 2500 ms wait.
                if (!connected || !ReferenceEquals(selected, server)) return;
                var internetTask = InternetIsReachable();
                var ipv4Task = ExternalAddress("https://v4.ident.me");
                var ipv6Task = ExternalAddress("https://v6.ident.me");
                // The three requests run concurrently, so the later awaits only read finished
                // results; if any request throws, the catch below logs it.
                await Task.WhenAll(internetTask, ipv4Task, ipv6Task);
                string ipv4 = await ipv4Task;
                string ipv6 = await ipv6Task;
                bool ipv6Through = ConfigurationRoutesAllIPv6(lastConfig);
                // Example: a configuration routing only IPv4 plus a non-empty IPv6 reply gives
                // leak=true, while an empty IPv6 reply gives false.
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
                    // The exception is never thrown; it only carries the leak into the exception
                    // overload of the log.
                    var ex = new InvalidOperationException("Обнаружен IPv6-адрес вне IPv4-туннеля: " + ipv6);
                    Diagnostics.Write("IPv6 leak protection", ex);
                    tray.ShowBalloonTip(4500, "ZentaTra",
                        "Обнаружена возможная утечка IPv6. Скопируйте код ошибки из настроек.",
                        ToolTipIcon.Error);
                }
            }
            catch (Exception ex)
            {
                // In an async void method an escaping exception would be raised on the UI context,
                // so every failure is logged here instead.
                Diagnostics.Write("Post-connect verification", ex);
            }
        }

        async Task<string> ConfigurationFor(Dictionary<string, object> server)
        {
            // The cache drops a failed fetch, so the next call starts a new request instead of
            // replaying the same fault; concurrent callers for one server share a single request.
            return await configurationCache.Get(ConfigurationCacheKey(server), () => api.Configuration(server["id"]), false);
        }
        async void UpdateProtocolLabelAsync(Dictionary<string, object> server)
        {
            if (server == null) return;
            try
            {
                await ConfigurationFor(server);
                // The fetch may finish after the selection changes, so only the still-selected
                // server's label is refreshed.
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
