/*
 * Measures and shows server latency, checks whether the internet can be reached, and runs a
 * server-chooser popup whose rows animate on hover, measure their own latency and toggle
 * favourites. Latency requests go through MeasureServerLatency, which gives concurrent callers for
 * the same IP one shared probe and, for non-fresh calls, reuses results under a second old. It
 * hands off to ProbeServerLatency, which throttles through the shared latencySlots semaphore and
 * runs DirectServerPing off the UI thread. ServerChooserPopup subscribes its close handlers to the
 * owner window when the popup opens and removes them when it closes. FavouriteAnimation keeps
 * per-row state and uses a generation counter so stale latency results are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using Encoding = System.Text.Encoding;
using Path = System.Windows.Shapes.Path;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseButton = System.Windows.Input.MouseButton;

namespace ZentaTra
{
    internal sealed partial class WpfMainWindow : Window
    {
        private async void LatencyBadge_MouseDown(object sender, MouseButtonEventArgs e)
        {
            await Toggle();
        }

        /// <summary>
        /// Re-measures the selected server with a fresh probe and writes the result into the header
        /// latency label. It does nothing while hidden, minimised, with no selection or label, or
        /// while another refresh is still running.
        /// </summary>
        private async void RefreshVisibleLatencyAsync()
        {
            if (refreshingVisibleLatency || !IsVisible || WindowState == WindowState.Minimized ||
                selected == null || serverLatencyValue == null || !serverLatencyValue.IsVisible)
            {
                return;
            }

            // Guards against overlapping refreshes; it is reset in finally, so a throwing
            // measurement cannot block later refreshes.
            refreshingVisibleLatency = true;
            // Selection and label are captured before the await, so a result that arrives after
            // the user switched server or the label was replaced is discarded.
            var server = selected;
            var target = serverLatencyValue;
            try
            {
                // fresh=true skips the one-second cache, but it still joins an in-flight probe for
                // the same IP.
                var latency = await MeasureServerLatency(V(server, "server_ip", ""), true);
                if (IsVisible && WindowState != WindowState.Minimized && ReferenceEquals(server, selected) && ReferenceEquals(target, serverLatencyValue))
                    SetLatencyText(target, latency);
            }
            finally
            {
                refreshingVisibleLatency = false;
            }
        }

        /// <summary>
        /// Returns -1 when ip is not an IP literal or the window is hidden or minimised. A
        /// non-fresh call reuses a cached value measured under one second ago: measured at 10.0 s,
        /// a call at 10.4 s returns the cache, and a call at 11.2 s probes again.
        /// </summary>
        private async Task<long> MeasureServerLatency(string ip, bool fresh)
        {
            System.Net.IPAddress address;
            if (!System.Net.IPAddress.TryParse(ip, out address))
                return -1;
            if (!IsVisible || WindowState == WindowState.Minimized)
                return -1;

            long cachedLatency;
            DateTime measuredAt;
            if (!fresh && latencyCache.TryGetValue(ip, out cachedLatency) &&
                latencyMeasuredAt.TryGetValue(ip, out measuredAt) && DateTime.UtcNow - measuredAt < TimeSpan.FromSeconds(1))
                return cachedLatency;
            Task<long> pending;
            // Concurrent callers for one IP await the same task, so each address has at most one
            // probe running at a time.
            if (pendingLatency.TryGetValue(ip, out pending))
                return await pending;

            pending = ProbeServerLatency(address);
            // Registered before awaiting, so callers arriving during the probe find and share it.
            pendingLatency[ip] = pending;
            // The pending entry is removed in finally, so a later call starts a new probe even if
            // this one threw.
            try
            {
                var latency = await pending;
                // Failed probes come back as -1 and are cached like any other result.
                latencyCache[ip] = latency;
                latencyMeasuredAt[ip] = DateTime.UtcNow;
                return latency;
            }
            finally { pendingLatency.Remove(ip); }
        }

        /// <summary>
        /// Waits for a slot in latencySlots to limit how many pings run at once, and always
        /// releases it in finally. Any exception from the measurement becomes -1.
        /// </summary>
        private async Task<long> ProbeServerLatency(System.Net.IPAddress address)
        {
            await latencySlots.WaitAsync();
            try
            {
                // Visibility is checked again after the wait, because the window may have been
                // minimised while this call was queued.
                if (!IsVisible || WindowState == WindowState.Minimized) return -1;
                // Runs the measurement on a thread-pool thread so the UI thread is not held by it.
                return await Task.Run(() => DirectServerPing.Measure(address));
            }
            catch { return -1; }
            finally { latencySlots.Release(); }
        }

        /// <summary>
        /// Tries the URLs in order and returns true at the first 2xx response. Errors and the
        /// 6-second timeout are swallowed and the next URL is tried; the result is false if none
        /// succeed. The proxy is disabled so the check reflects a direct connection.
        /// </summary>
        private static async Task<bool> CheckInternetAsync()
        {
            var urls = new[]
            {
                "https://www.msftconnecttest.com/connecttest.txt",
                "https://1.1.1.1/cdn-cgi/trace"
            };
            using (var handler = new HttpClientHandler
            {
                UseProxy = false,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            })
            using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(6) })
            {
                client.DefaultRequestHeaders.UserAgent.ParseAdd("ZentaTra-Health/1.0");
                foreach (var url in urls)
                {
                    try
                    {
                        using (var response = await client.GetAsync(url))
                        {
                            if (response.IsSuccessStatusCode)
                                return true;
                        }
                    }
                    catch { }
                }
            }
            return false;
        }

        /// <summary>
        /// Holds the chooser's controls and its close-handler delegates. The delegate fields must
        /// hold the same instances during Opened and Closed, so that += and -= pair up.
        /// </summary>
        private sealed class ServerChooserPopup
        {
            public Button button;
            public Popup popup;
            public ScrollViewer scroll;
            public Border popupBorder;
            public MouseButtonEventHandler closeOnOutside;
            public EventHandler closeOnDeactivate;
            public EventHandler closeOnWindowChange;
            public SizeChangedEventHandler closeOnSizeChange;
            public WpfMainWindow owner;

            public void CloseOnOutside(object s, MouseButtonEventArgs e)
            {
                // Clicks on the chooser button itself are ignored here, so the button's own
                // handler decides whether to close or reopen.
                if (popup.IsOpen && !button.IsMouseOver)
                    popup.IsOpen = false;
            }

            public void CloseOnDeactivate(object s, EventArgs e)
            {
                popup.IsOpen = false;
            }

            public void CloseOnWindowChange(object s, EventArgs e)
            {
                popup.IsOpen = false;
            }

            public void CloseOnSizeChange(object s, SizeChangedEventArgs e)
            {
                popup.IsOpen = false;
            }

            /// <summary>
            /// While the popup is open, clicks elsewhere, deactivation, moving, state changes or
            /// resizing of the owner close it. Closed detaches these handlers again.
            /// </summary>
            public void ServerChooser_Opened(object o, EventArgs x)
            {
                owner.root.PreviewMouseDown += closeOnOutside;
                owner.Deactivated += closeOnDeactivate;
                owner.LocationChanged += closeOnWindowChange;
                owner.StateChanged += closeOnWindowChange;
                owner.SizeChanged += closeOnSizeChange;
            }

            public void ServerChooser_Closed(object o, EventArgs x)
            {
                owner.root.PreviewMouseDown -= closeOnOutside;
                owner.Deactivated -= closeOnDeactivate;
                owner.LocationChanged -= closeOnWindowChange;
                owner.StateChanged -= closeOnWindowChange;
                owner.SizeChanged -= closeOnSizeChange;
            }

            public void ServerChooser_OpenButton(object b, RoutedEventArgs x)
            {
                if (popup.IsOpen)
                {
                    popup.IsOpen = false;
                    return;
                }

                var position = button.TranslatePoint(new Point(0, 0), owner.root);
                const double gap = 7;

                // Width is at most 320 and leaves a 12 px margin on each side; a 300 px root gives
                // 276.
                popupBorder.Width = Math.Min(320, Math.Max(1, owner.root.ActualWidth - 24));
                // Right-aligns the popup with the button, clamps it inside the 12 px margins and
                // converts it to an offset from the button's left edge. With root 800, button at
                // X=600 and width 40: left=320, which is within [12, 468], so the offset is -280.
                var left = position.X + button.ActualWidth - popupBorder.Width;
                var targetLeft = Math.Max(12, Math.Min(left, owner.root.ActualWidth - popupBorder.Width - 12));
                popup.HorizontalOffset = targetLeft - position.X;

                // Space below and above, each reduced by a 19 px margin. The popup opens below if
                // there are at least 180 px there or below is no smaller than above; with 150
                // below and 400 above it opens above.
                var below = owner.root.ActualHeight - position.Y - button.ActualHeight - 19;
                var above = position.Y - 19;
                var openBelow = below >= 180 || below >= above;
                var available = Math.Max(1, openBelow ? below : above);
                popup.Placement = openBelow ? PlacementMode.Bottom : PlacementMode.Top;
                popup.VerticalOffset = openBelow ? gap : -gap;
                // The list height is capped at 294 and kept 14 px under the available space, with
                // a minimum of 1; 200 px available gives 186.
                scroll.MaxHeight = Math.Max(1, Math.Min(294, available - 14));
                popup.IsOpen = true;
            }

            public void ServerChooser_CloseButton(object o, RoutedEventArgs a)
            {
                popup.IsOpen = false;
            }
        }

        /// <summary>
        /// Per-row state for one server entry in the chooser; item is the server record the row
        /// acts on.
        /// </summary>
        private sealed class FavouriteAnimation
        {
            public ServerChooserPopup chooser;
            public Dictionary<string, object> item;
            public Color normalColor;
            public Color hoverColor;
            public SolidColorBrush rowBrush;
            public Button entry;
            public TextBlock latencyText;
            public int measurementGeneration;

            /// <summary>
            /// The popup is closed before the selection is awaited.
            /// </summary>
            public async void Entry_Click(object s, RoutedEventArgs e)
            {
                chooser.popup.IsOpen = false;
                await chooser.owner.SelectServer(item);
            }

            public void Entry_MouseEnter(object s, MouseEventArgs e)
            {
                rowBrush.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(hoverColor, TimeSpan.FromMilliseconds(150)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
                entry.BeginAnimation(Control.PaddingProperty, new ThicknessAnimation(new Thickness(11, 0, 5, 0), TimeSpan.FromMilliseconds(160)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            }

            public void Entry_MouseLeave(object s, MouseEventArgs e)
            {
                rowBrush.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(normalColor, TimeSpan.FromMilliseconds(170)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
                entry.BeginAnimation(Control.PaddingProperty, new ThicknessAnimation(new Thickness(8, 0, 8, 0), TimeSpan.FromMilliseconds(170)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            }

            /// <summary>
            /// Bumping the generation makes any measurement still in flight discard its result.
            /// </summary>
            public void CancelMeasurement(object s, EventArgs e)
            {
                measurementGeneration++;
            }

            public async void MeasureLatency(object s, EventArgs e)
            {
                // For example, a measurement starts as generation 3. If a cancel or a new
                // measurement raises the counter to 4 before it finishes, the result is dropped.
                var generation = ++measurementGeneration;
                latencyText.Text = "…";
                var latency = await chooser.owner.MeasureServerLatency(V(item, "server_ip", ""), false);
                if (chooser.popup.IsOpen && generation == measurementGeneration)
                {
                    SetLatencyText(latencyText, latency);
                    // When this row is the selected server, the header label is updated with the
                    // same value.
                    if (ReferenceEquals(item, chooser.owner.selected) && chooser.owner.serverLatencyValue != null)
                        SetLatencyText(chooser.owner.serverLatencyValue, latency);
                }
            }

            public void ToggleFavourite(object s, RoutedEventArgs e)
            {
                try
                {
                    // Works on a copy and toggles this server's key, so the stored list only
                    // changes once the new list is assigned.
                    var favourites = new List<string>(chooser.owner.settings.FavoriteServers ?? new List<string>());
                    var key = ServerPreferenceKey(item);
                    if (favourites.Contains(key))
                        favourites.Remove(key);
                    else
                        favourites.Add(key);

                    // If saving fails, the previous list is restored and the error is rethrown to
                    // the outer catch, which shows it. In that case the popup stays open and Home
                    // is not called.
                    var previous = chooser.owner.settings.FavoriteServers;
                    chooser.owner.settings.FavoriteServers = favourites;
                    try
                    {
                        AppSettingsStore.Save(chooser.owner.settings);
                    }
                    catch
                    {
                        chooser.owner.settings.FavoriteServers = previous;
                        throw;
                    }
                    chooser.popup.IsOpen = false;
                    chooser.owner.Home();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(chooser.owner, ex.Message, "Не удалось сохранить избранное");
                }
            }

            /// <summary>
            /// Closes the popup before handing the server record to RenameServer.
            /// </summary>
            public void Rename(object s, RoutedEventArgs e)
            {
                chooser.popup.IsOpen = false;
                chooser.owner.RenameServer(item);
            }
        }
    }
}
