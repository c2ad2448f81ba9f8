/*
 * Holds the main window's shared state and its theme and notice helpers. The static brushes and
 * the lightTheme flag are set together by ApplyThemePalette and read by every instance, while
 * ThemeColor, B and C pass any color string through the lookup table for the current theme before
 * converting it. ShowToast and CloseTopOverlay manage layered children of the root grid by
 * z-index: sheets sit at 50 and toasts at 60, so a toast stays visible over an open sheet.
 * AccountErrorMessage logs an exception and reports its message in a warning box.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Forms;
using Brush = System.Windows.Media.Brush;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using Binding = System.Windows.Data.Binding;
using MessageBox = System.Windows.MessageBox;

namespace ZentaTra
{
    internal sealed partial class WpfMainWindow : Window
    {
        readonly ApiClient api;
        readonly TunnelManager tunnel;
        readonly SplitTunnelSettings split;
        readonly AppSettings settings;
        readonly Grid root;
        readonly NotifyIcon tray;
        readonly DispatcherTimer statusTimer;
        readonly AwgConfigurationCache configurationCache;
        readonly Dictionary<string, long> latencyCache;
        List<Dictionary<string, object>> servers;
        Dictionary<string, object> selected;
        bool connected; bool allowExit; bool trayHintShown; bool changingConnection; bool reconnecting; bool monitoring; bool updateCheckRunning;
        string deviceId, connectionState, lastConfig;
        DateTime? connectedSince;
        TextBlock elapsedValue;
        TextBlock serverLatencyValue;
        int monitorTick, snapshotFailureCount, tunnelReadyChecks;
        DateTime lastAutomaticRecoveryUtc;
        /// <summary>
        /// Static, so the theme and the brushes below are shared by every window instance; the
        /// brushes stay null until ApplyThemePalette first runs.
        /// </summary>
        static bool lightTheme;
        static SolidColorBrush Bg, Card, Card2, Text, Muted, Mint, Orange;
        bool refreshingVisibleLatency;
        readonly Dictionary<string, DateTime> latencyMeasuredAt;
        readonly Dictionary<string, Task<long>> pendingLatency;
        readonly SemaphoreSlim latencySlots;
        TextBlock protocolValue;
        bool sessionReady, refreshingHomeCatalog;
        int connectionGeneration, latencyGeneration, homeGeneration;
        CancellationTokenSource latencyCancellation;
        string homeProtocolView = "awg", homeDraftProtocol, homeDraftFocus, awgWarningReason;
        Dictionary<string, TextBlock> homePings;
        List<string> homeOrderDraft;
        HomeDragPayload homeActiveDrag;
        readonly Dictionary<string, double> homeScrollOffsets = new Dictionary<string, double>();
        static ControlTemplate homeMenuTemplate;
        static Style homeMenuItemStyle, homeMenuCheckedItemStyle;
        static bool? homeMenuCacheTheme;
        readonly object connectionGate = new object();

        /// <summary>
        /// PreserveSig keeps the native HRESULT as the int return value instead of raising
        /// exceptions, so callers must check it themselves.
        /// </summary>
        [DllImport("dwmapi.dll", PreserveSig = true)]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        /// <summary>
        /// A value found in the active table is replaced, and anything not found passes through
        /// unchanged to the converter, so callers can mix table keys with raw color strings.
        /// </summary>
        static string ThemeColor(string value) { string mapped; return (lightTheme ? LightColors : DarkColors).TryGetValue(value, out mapped) ? mapped : value; }
        static Brush B(string value) { return (Brush)new BrushConverter().ConvertFromString(ThemeColor(value)); }
        static System.Windows.Media.Color C(string value) { return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(ThemeColor(value)); }
        static void ApplyThemePalette(bool light) {
            // Set first so that later B and C calls map through the table that matches the brushes
            // built here.
            lightTheme = light;
            // Each brush is a new object rather than a recolored one, so elements already holding
            // the old brushes keep the previous colors until they are rebuilt.
            Bg = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(light ? "#F5F3EB" : "#09130F"));
            Card = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(light ? "#FCFCF6" : "#102019"));
            Card2 = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(light ? "#E9EDE5" : "#172A22"));
            Text = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(light ? "#19362D" : "#E8F1EB"));
            Muted = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(light ? "#59665B" : "#A8BBB0"));
            Mint = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(light ? "#235C45" : "#46A77B"));
            Orange = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(light ? "#A66B24" : "#D2A04E"));
        }

        /// <summary>
        /// Shows a short notice at the bottom of the window for 2.5 seconds, above overlays and
        /// replacing one already shown; it takes no clicks.
        /// </summary>
        void ShowToast(string message)
        {
            // ToList copies the matches first, since removing from root.Children while enumerating
            // it would break the enumeration; this keeps at most one toast on screen.
            foreach (var old in root.Children.OfType<Border>().Where(x => x.Name == "Toast").ToList()) root.Children.Remove(old);
            var toast = new Border { Name = "Toast", Background = Card2, CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 9, 14, 9), Margin = new Thickness(16, 0, 16, 24),
                Child = T(message, 12.5, Text), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, IsHitTestVisible = false };
            // 60 is above the overlay sheets at 50, so the notice shows over an open sheet and
            // CloseTopOverlay never picks it up as one.
            System.Windows.Controls.Panel.SetZIndex(toast, 60);
            root.Children.Add(toast);
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            // Stopping on the first tick makes the timer one-shot; each toast owns its own timer,
            // so a replaced toast's timer still fires but only targets that old element.
            timer.Tick += delegate { timer.Stop(); root.Children.Remove(toast); };
            timer.Start();
        }

        /// <summary>
        /// Removes the topmost overlay sheet (z-index 50), if one is open.
        /// </summary>
        void CloseTopOverlay()
        {
            // LastOrDefault takes the latest-added child at z-index 50, so with two sheets open
            // the newer one closes first.
            var overlay = root.Children.OfType<UIElement>().LastOrDefault(x => System.Windows.Controls.Panel.GetZIndex(x) == 50);
            if (overlay != null) root.Children.Remove(overlay);
        }

        void AccountErrorMessage(Exception ex)
        {
            Diagnostics.Write("Account", ex);
            // Passing this window as owner makes the box modal to it; only the message text is
            // shown, and the full exception goes to the log above.
            MessageBox.Show(this, ex.Message, "ZentaTra", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
