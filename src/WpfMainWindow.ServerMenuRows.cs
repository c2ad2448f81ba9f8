/*
 * Drives the server list rows and the checks that run after connecting. Row handlers close the
 * popup before selecting or renaming, animate colour and padding on hover, and fill the popup with
 * measured latency. Each latency measurement is tagged with a generation number so that late
 * results are thrown away. RunVerification waits after a connection, probes reachability and the
 * public IPv4 and IPv6 addresses at the same time, logs the result and raises a tray warning when
 * IPv6 leaves outside the tunnel. Every step first rechecks connected, connectionGeneration and
 * selected.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;

namespace ZentaTra
{
    internal sealed partial class WpfMainWindow : Window
    {
        private sealed partial class ServerMenuRow
        {
            public async void Server_Select(object sender, RoutedEventArgs e)
            {
                menu.popup.IsOpen=false;
                await menu.owner.SelectServer(item);
            }
            public void Server_Rename(object sender, RoutedEventArgs e)
            {
                menu.popup.IsOpen=false;
                menu.owner.RenameServer(item);
            }
            public void Server_MouseEnter(object sender, MouseEventArgs e)
            {
                rowBrush.BeginAnimation(SolidColorBrush.ColorProperty,new ColorAnimation(hoverColor,TimeSpan.FromMilliseconds(150)){EasingFunction=new CubicEase{EasingMode=EasingMode.EaseOut}});
                // Left padding grows by 3 and right padding shrinks by 3, so the total stays at 16
                // and the text slides 3 px right without changing width; BeginAnimation replaces a
                // running animation and starts from its current value.
                entry.BeginAnimation(Button.PaddingProperty,new ThicknessAnimation(new Thickness(11,0,5,0),TimeSpan.FromMilliseconds(160)){EasingFunction=new CubicEase{EasingMode=EasingMode.EaseOut}});
            }
            public void Server_MouseLeave(object sender, MouseEventArgs e)
            {
                rowBrush.BeginAnimation(SolidColorBrush.ColorProperty,new ColorAnimation(normalColor,TimeSpan.FromMilliseconds(170)){EasingFunction=new CubicEase{EasingMode=EasingMode.EaseOut}});
                entry.BeginAnimation(Button.PaddingProperty,new ThicknessAnimation(new Thickness(8,0,8,0),TimeSpan.FromMilliseconds(170)){EasingFunction=new CubicEase{EasingMode=EasingMode.EaseOut}});
            }
            public void Server_Loaded(object sender, EventArgs e)
            {
                // Raising the counter on load makes any measurement already in flight for this row
                // fail its generation check.
                measurementGeneration++;
            }
            public async void Server_PopupOpened(object sender, EventArgs e)
            {
                // The counter and a snapshot of latencyGeneration are taken before the await, so a
                // result arriving late can be recognised as stale.
                int generation=++measurementGeneration;
                int startedLatencyGeneration=menu.owner.latencyGeneration;
                latencyText.Text="…";
                long measured=await menu.owner.MeasureServerLatency(item, false);
                // For example, if the popup opens as generation 4 and reopens as 5 before the
                // first measurement finishes, the first result has 4 != 5 and is dropped, as it is
                // if the popup closed or owner.latencyGeneration moved on.
                if(startedLatencyGeneration!=menu.owner.latencyGeneration
                    ||!menu.popup.IsOpen
                    ||generation!=measurementGeneration)
                    return;
                SetLatencyText(latencyText, measured, item);
                // The selected server's latency label is updated too, but only when this row is
                // that server and the label exists.
                if (ReferenceEquals(item, menu.owner.selected) && menu.owner.serverLatencyValue != null)
                    SetLatencyText(menu.owner.serverLatencyValue, measured, item);
            }
        }
        /// <summary>
        /// Tries each endpoint in turn and returns true at the first success status. Exceptions
        /// such as timeouts move on to the next endpoint, so false means every endpoint failed,
        /// which takes up to about 12 s.
        /// </summary>
        private static async Task<bool> InternetIsReachable()
        {
            string[] urls = { "https://www.msftconnecttest.com/connecttest.txt", "https://1.1.1.1/cdn-cgi/trace" };
            using (HttpClientHandler handler = new HttpClientHandler())
            {
                handler.UseProxy = false;
                handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                using (HttpClient http = new HttpClient(handler))
                {
                    http.Timeout = TimeSpan.FromSeconds(6);
                    http.DefaultRequestHeaders.UserAgent.ParseAdd("ZentaTra-Health/1.0");
                    foreach (string url in urls)
                    {
                        try
                        {
                            using (HttpResponseMessage response = await http.GetAsync(url))
                            {
                                if (response.IsSuccessStatusCode)
                                    return true;
                            }
                        }
                        catch { }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Returns the address in normalised form, or "" if the request fails or the body is not an
        /// address; for example " 2001:db8:0:0::1\n" becomes "2001:db8::1".
        /// </summary>
        private static async Task<string> ExternalAddress(string url)
        {
            try
            {
                using (HttpClientHandler handler = new HttpClientHandler())
                {
                    handler.UseProxy = false;
                    handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                    using (HttpClient http = new HttpClient(handler))
                    {
                        http.Timeout = TimeSpan.FromSeconds(5);
                        http.DefaultRequestHeaders.UserAgent.ParseAdd("ZentaTra-Diagnostics/1.0");
                        string value = (await http.GetStringAsync(url)).Trim();
                        IPAddress address;
                        return IPAddress.TryParse(value, out address) ? address.ToString() : "";
                    }
                }
            }
            catch { return ""; }
        }
        private async void RunVerification(Dictionary<string, object> server)
        {
            // The generation is captured before the delay so that a disconnect or reconnect during
            // any await is detected.
            int generation=connectionGeneration;
            try
            {
                await Task.Delay(2500);
                if(!connected || generation!=connectionGeneration || !ReferenceEquals(selected, server))
                    return;
                // The three probes run at once, so the wait lasts as long as the slowest probe;
                // each one handles its own request failures, so reading Result after WhenAll does
                // not block.
                Task<bool> internet=InternetIsReachable();
                Task<string> ipv4=ExternalAddress("https://v4.ident.me");
                Task<string> ipv6=ExternalAddress("https://v6.ident.me");
                await Task.WhenAll(internet, ipv4, ipv6);
                if(!connected || generation!=connectionGeneration || !ReferenceEquals(selected, server))
                    return;
                string addr4=ipv4.Result;
                string addr6=ipv6.Result;
                bool allRouted=ConfigurationRoutesAllIPv6(lastConfig);
                // A leak is flagged only when the configuration does not route all IPv6 and an
                // IPv6 address was still obtained: false plus "2001:db8::1" gives true, and false
                // plus "" gives false.
                bool leak=!allRouted && !string.IsNullOrWhiteSpace(addr6);
                Diagnostics.Write("Post-connect verification",
                    "server="+Display(server)
                    +"; internet="+internet.Result
                    +"; external_ipv4="+(addr4==""?"unavailable":addr4)
                    +"; external_ipv6="+(addr6==""?"blocked_or_unavailable":addr6)
                    +"; ipv6_through_tunnel="+allRouted
                    +"; ipv6_leak="+leak
                    +"; split="+(split.Enabled)+"; mode="+split.Mode);
                if(leak)
                {
                    // The exception is only passed to the log and is never thrown.
                    InvalidOperationException leakError=new InvalidOperationException("Обнаружен IPv6-адрес вне IPv4-туннеля: "+addr6);
                    Diagnostics.Write("IPv6 leak protection", leakError);
                    tray.ShowBalloonTip(4500,"ZentaTra","Обнаружена возможная утечка IPv6. Скопируйте код ошибки из настроек.",System.Windows.Forms.ToolTipIcon.Error);
                }
            }
            catch (Exception error)
            {
                // Any failure is logged here so that it does not escape this async void method.
                Diagnostics.Write("Post-connect verification", error);
            }
        }
    }
}
