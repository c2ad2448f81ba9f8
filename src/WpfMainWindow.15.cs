using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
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
        readonly ApiClient api = new ApiClient();
        readonly TunnelManager tunnel = new TunnelManager();
        readonly SplitTunnelSettings split = SplitTunnelStore.Load();
        readonly AppSettings settings = AppSettingsStore.Load();
        readonly Grid root = new Grid();
        readonly NotifyIcon tray;
        readonly DispatcherTimer statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        readonly Dictionary<string, Task<string>> configurationCache = new Dictionary<string, Task<string>>();
        readonly Dictionary<string, long> latencyCache = new Dictionary<string, long>();
        List<Dictionary<string, object>> servers = new List<Dictionary<string, object>>();
        Dictionary<string, object> selected;
        bool connected; bool allowExit; bool trayHintShown; bool changingConnection; bool reconnecting; bool monitoring; bool updateCheckRunning;
        string deviceId, connectionState = "disconnected", lastConfig;
        DateTime? connectedSince;
        TextBlock elapsedValue;
        TextBlock serverLatencyValue;
        int monitorTick, snapshotFailureCount, tunnelReadyChecks;
        DateTime lastAutomaticRecoveryUtc = DateTime.MinValue;
        static bool lightTheme;
        static SolidColorBrush Bg, Card, Card2, Text, Muted, Mint, Orange;
        bool refreshingVisibleLatency;
        readonly Dictionary<string, DateTime> latencyMeasuredAt = new Dictionary<string, DateTime>();
        readonly Dictionary<string, Task<long>> pendingLatency = new Dictionary<string, Task<long>>();
        readonly SemaphoreSlim latencySlots = new SemaphoreSlim(4);
        TextBlock protocolValue;
        bool sessionReady, refreshingHomeCatalog;
        int connectionGeneration, latencyGeneration, homeGeneration;
        CancellationTokenSource latencyCancellation = new CancellationTokenSource();
        string homeProtocolView = "awg", homeDraftProtocol, homeDraftFocus, awgWarningReason;
        Dictionary<string, TextBlock> homePings;
        List<string> homeOrderDraft;
        HomeDragPayload homeActiveDrag;
        readonly Dictionary<string, double> homeScrollOffsets = new Dictionary<string, double>();
        static ControlTemplate homeMenuTemplate;
        static Style homeMenuItemStyle, homeMenuCheckedItemStyle;
        static bool? homeMenuCacheTheme;
        readonly object connectionGate = new object();

        [DllImport("dwmapi.dll", PreserveSig = true)]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        /// <summary>
        /// Maps a colour key through the current palette table and passes it through unchanged when
        /// the table has no entry, so literal colour strings also work.
        /// </summary>
        static string ThemeColor(string value) { string mapped; return (lightTheme ? LightColors : DarkColors).TryGetValue(value, out mapped) ? mapped : value; }
        static Brush B(string value) { return (Brush)new BrushConverter().ConvertFromString(ThemeColor(value)); }
        static System.Windows.Media.Color C(string value) { return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(ThemeColor(value)); }
        /// <summary>
        /// Replaces the shared static brushes instead of editing them, so UI built earlier keeps
        /// its old colours. Callers must rebuild the screen after a switch.
        /// </summary>
        static void ApplyThemePalette(bool light) {
            lightTheme = light;
            Bg = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(light ? "#F5F3EB" : "#09130F"));
            Card = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(light ? "#FCFCF6" : "#102019"));
            Card2 = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(light ? "#E9EDE5" : "#172A22"));
            Text = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(light ? "#19362D" : "#E8F1EB"));
            Muted = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(light ? "#59665B" : "#A8BBB0"));
            Mint = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(light ? "#235C45" : "#46A77B"));
            Orange = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(light ? "#A66B24" : "#D2A04E"));
        }

        public WpfMainWindow()
        {
            // Any theme value other than "dark", including an empty or unknown one, gives the
            // light palette.
            ApplyThemePalette(!string.Equals(settings.Theme, "dark", StringComparison.OrdinalIgnoreCase));
            Title = "ZentaTra"; Icon = EmbeddedBitmap("ZentaTra.Resources.AppIcon.png"); Width = 400; Height = 760; MinWidth = MaxWidth = 400; MinHeight = MaxHeight = 760; ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen; Background = Bg; Foreground = Text; FontFamily = new System.Windows.Media.FontFamily("Segoe UI"); Content = root;
            SourceInitialized += delegate { ApplyTitleBarTheme(); };

            var menu = new ContextMenuStrip { ShowImageMargin = false };
            var open = new ToolStripMenuItem("Открыть ZentaTra"); open.Click += delegate { RestoreWindow(); }; menu.Items.Add(open);
            var disconnect = new ToolStripMenuItem("Отключить VPN"); disconnect.Click += async delegate { await DisconnectTrayAndExit(); }; menu.Items.Add(disconnect);
            menu.Items.Add(new ToolStripSeparator());
            var exit = new ToolStripMenuItem("Выйти"); exit.Click += async delegate { await DisconnectTrayAndExit(); }; menu.Items.Add(exit);
            System.Drawing.Icon icon = System.Drawing.Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule.FileName);
            tray = new NotifyIcon { Text = "ZentaTra", Icon = icon ?? SystemIcons.Shield, Visible = true, ContextMenuStrip = menu };
            tray.DoubleClick += delegate { RestoreWindow(); };

            StateChanged += delegate { if (WindowState == WindowState.Minimized) MinimizeToTray(); };
            Closing += delegate(object s, System.ComponentModel.CancelEventArgs e)
            {
                // With close-to-tray on, a close request hides the window instead; only paths that
                // set allowExit first really close it.
                if (!allowExit && settings.CloseToTray) { e.Cancel = true; MinimizeToTray(); return; }
                // Runs once: the flag is set before disconnecting, so a second Closing on the same
                // exit does not disconnect again. Disconnect failures are ignored so they cannot
                // block the window from closing.
                if (!allowExit) { allowExit = true; tray.Visible = false; try { tunnel.Disconnect(); } catch { } }
            };
            // The application process can remain alive after Closed; never leave a hidden tray icon behind.
            Closed += delegate { tray.Visible = false; tray.Dispose(); };
            Microsoft.Win32.SystemEvents.PowerModeChanged += PowerModeChanged;
            Closed += delegate { Microsoft.Win32.SystemEvents.PowerModeChanged -= PowerModeChanged; };
            // The tick fires every second, but snapshots are read only while connected.
            statusTimer.Tick += delegate { if (connected) RefreshSnapshot(); };
            statusTimer.Start();
            // Latency results are dropped on every show or hide, so readings taken while hidden
            // are never displayed. A new measurement is queued at Loaded priority only after the
            // window becomes visible.
            IsVisibleChanged += delegate {
                latencyCache.Clear();
                latencyMeasuredAt.Clear();
                if (IsVisible) Dispatcher.BeginInvoke((Action)RefreshVisibleLatency, DispatcherPriority.Loaded);
            };
            // Each new refresh token is stored together with the current deviceId, so deviceId
            // must be loaded before the first token refresh.
            api.RefreshTokenChanged = delegate(string t) { SecureStore.UpdateToken(t, deviceId); };
            // Restore is not awaited, so the automatic update check starts while the saved session
            // is still being checked. Passing false keeps failures silent.
            Loaded += async delegate { Restore(); await CheckForUpdates(false); };
        }

        void ApplyTitleBarTheme()
        {
            try
            {
                int dark = lightTheme ? 0 : 1;
                IntPtr handle = new WindowInteropHelper(this).Handle;
                // Attribute 20 is tried first; only when that call fails is the same dark flag
                // sent as attribute 19. Any exception, including a missing dwmapi.dll, is
                // swallowed so the theme switch still completes.
                if (DwmSetWindowAttribute(handle, 20, ref dark, 4) != 0)
                    DwmSetWindowAttribute(handle, 19, ref dark, 4);
            }
            catch { }
        }

        void SwitchTheme(bool useLightTheme)
        {
            settings.Theme = useLightTheme ? "light" : "dark";
            AppSettingsStore.Save(settings);
            ApplyThemePalette(useLightTheme);
            Background = Bg; Foreground = Text;
            ApplyTitleBarTheme();
            // Rebuilds the visible screen so it picks up the new brushes. With no server list
            // loaded the login screen is shown.
            if (servers.Count > 0) { Home(); OpenSettings(); }
            else Login("");
        }

        void MinimizeToTray()
        {
            Hide();
            ShowInTaskbar = false;
            // The balloon is shown only on the first minimize of this run.
            if (!trayHintShown)
            {
                tray.ShowBalloonTip(2200, "ZentaTra работает", "Приложение свёрнуто в область уведомлений.", ToolTipIcon.Info);
                trayHintShown = true;
            }
        }

        internal void RestoreWindow()
        {
            // Uses Dispatcher.Invoke so this can be called from threads other than the UI thread.
            Dispatcher.Invoke(new Action(() =>
            {
                // Setting Topmost on and then off brings the window in front of other windows
                // without leaving it always on top.
                ShowInTaskbar = true; Show(); WindowState = WindowState.Normal; Activate(); Topmost = true; Topmost = false; Focus();
            }));
        }

        async void PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            if (e.Mode != Microsoft.Win32.PowerModes.Resume) return;
            // Waits three seconds after resume before touching the tunnel, so the first check does
            // not run against a network that is still coming back.
            await Task.Delay(TimeSpan.FromSeconds(3));
            // Recovery order after resume: re-read tunnel state, keep the session if the tunnel
            // answers, otherwise rebuild it only when a saved token exists. Without a token the
            // user just sees an error and no reconnect is tried.
            try { tunnel.Refresh(); if (await EnsureTunnelReadyAsync()) RefreshSnapshot(); else if (SecureStore.HasToken()) await RestoreConnected(); else Error("Защищённый канал недоступен."); }
            catch (Exception ex) { Error(FriendlyConnectionError(ex)); }
        }

        async Task CheckForUpdates(bool manual)
        {
            // Allows only one update check at a time. A second automatic check is dropped
            // silently; a manual one tells the user.
            if (updateCheckRunning) { if (manual) MessageBox.Show("Обновления уже проверяются.", "ZentaTra"); return; }
            updateCheckRunning = true;
            // A manual check reloads the API address and token from storage first.
            if (manual) { api.BaseAddress = settings.ApiBase; api.SetToken(SecureStore.LoadToken()); }
            string remoteInfo = "";
            try
            {
                Dictionary<string, object> manifest = await api.GetPublicAsync("/client/update-manifest");
                var current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                var remote = new Version(Convert.ToString(manifest["version"]));
                remoteInfo = Convert.ToString(manifest["version"]);
                // Updates only to a strictly newer version that has a non-blank url. A missing
                // "version" key or a malformed version string throws and goes to the catch below.
                if (remote > current && !string.IsNullOrWhiteSpace(Convert.ToString(manifest["url"])))
                {
                    if (MessageBox.Show("Доступна новая версия ZentaTra " + remote + ". Обновить сейчас?", "ZentaTra", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                        await api.DownloadAndInstallAsync(manifest, settings.ApiBase);
                }
            }
            catch (Exception ex)
            {
                // Failures are reported only for manual checks; automatic checks fail silently.
                if (manual && MessageBox.Show("Не удалось проверить обновление. Открыть страницу установщика в браузере?", "ZentaTra", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    try { Process.Start(settings.ApiBase.TrimEnd('/') + "/install/windows"); } catch { MessageBox.Show(ex.Message); }
                }
            }
            finally { updateCheckRunning = false; }
        }

        static TextBlock T(string text, double size, Brush color, FontWeight? weight = null)
        {
            return new TextBlock { Text = text, FontSize = size, Foreground = color, FontWeight = weight ?? FontWeights.Normal, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        }

        static System.Windows.Controls.Image BrandImage(double size)
        {
            return new System.Windows.Controls.Image
            {
                Source = EmbeddedBitmap("ZentaTra.Resources.BrandIcon.png"), Width = size, Height = size,
                Stretch = System.Windows.Media.Stretch.Uniform, SnapsToDevicePixels = false
            };
        }

        /// <summary>
        /// Returns null when the resource is missing. OnLoad together with Freeze reads the whole
        /// image before the stream is disposed, so the bitmap can be used from any thread.
        /// </summary>
        static BitmapImage EmbeddedBitmap(string resourceName)
        {
            BitmapImage image = new BitmapImage();
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null) return null;
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
            }
            return image;
        }

        static Border Box(UIElement child, Brush background, CornerRadius radius, Thickness padding)
        {
            return new Border { Background = background, CornerRadius = radius, Padding = padding, Child = child, SnapsToDevicePixels = false };
        }

        Button Btn(string text, Brush background, RoutedEventHandler click, double height = 46)
        {
            // Buttons on the Mint background use Bg for their text so the label stays readable.
            // This is checked by reference, so it matches only the current Mint brush instance.
            var button = new Button { Content = text, Height = height, Background = background, Foreground = background == Mint ? Bg : Text, BorderThickness = new Thickness(0), FontWeight = FontWeights.SemiBold, FontSize = 14, Cursor = System.Windows.Input.Cursors.Hand, Template = ButtonTemplate(14) };
            if (click != null) button.Click += click;
            return button;
        }

        /// <summary>
        /// The template keeps only the background, border and content, so the default hover and
        /// press look is gone.
        /// </summary>
        static ControlTemplate ButtonTemplate(double radius)
        {
            var source = new RelativeSource(RelativeSourceMode.TemplatedParent);
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = source });
            border.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = source });
            border.SetBinding(Border.BorderThicknessProperty, new Binding("BorderThickness") { RelativeSource = source });
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetBinding(ContentPresenter.HorizontalAlignmentProperty, new Binding("HorizontalContentAlignment") { RelativeSource = source });
            presenter.SetBinding(ContentPresenter.VerticalAlignmentProperty, new Binding("VerticalContentAlignment") { RelativeSource = source });
            presenter.SetBinding(ContentPresenter.MarginProperty, new Binding("Padding") { RelativeSource = source });
            border.AppendChild(presenter);
            return new ControlTemplate(typeof(Button)) { VisualTree = border };
        }

        static Style DarkScrollBarStyle()
        {
            const string xaml =
                "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='{x:Type ScrollBar}'>" +
                "<Setter Property='Width' Value='9'/><Setter Property='Margin' Value='2,6,3,6'/><Setter Property='Background' Value='Transparent'/>" +
                "<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='{x:Type ScrollBar}'>" +
                "<Grid Background='Transparent'><Track x:Name='PART_Track' IsDirectionReversed='True'>" +
                "<Track.DecreaseRepeatButton><RepeatButton Command='{x:Static ScrollBar.PageUpCommand}' Background='Transparent' Opacity='0'/></Track.DecreaseRepeatButton>" +
                "<Track.Thumb><Thumb><Thumb.Template><ControlTemplate TargetType='{x:Type Thumb}'><Border Background='SCROLL_COLOR' CornerRadius='4'/></ControlTemplate></Thumb.Template></Thumb></Track.Thumb>" +
                "<Track.IncreaseRepeatButton><RepeatButton Command='{x:Static ScrollBar.PageDownCommand}' Background='Transparent' Opacity='0'/></Track.IncreaseRepeatButton>" +
                "</Track></Grid></ControlTemplate></Setter.Value></Setter></Style>";
            // The thumb colour is put into the XAML before parsing, so the style matches the theme
            // active when it is built.
            string styleXaml = xaml.Replace("SCROLL_COLOR", lightTheme ? "#75867A" : "#668476");
            return (Style)XamlReader.Parse(styleXaml);
        }

        void Clear() { root.Children.Clear(); }

        async Task Restore()
        {
            deviceId = SecureStore.LoadDeviceId();
            api.SetToken(SecureStore.LoadToken());
            // Shows the login screen unless both a token and a device id are saved.
            if (!SecureStore.HasToken() || string.IsNullOrWhiteSpace(deviceId)) { Login(""); return; }
            Loading("Проверяем защищённый профиль...");
            // A revoked session disconnects the tunnel and wipes stored credentials before going
            // back to login. Any other failure keeps the stored credentials and shows the error.
            try { await InitializeDeviceAfterLogin(); }
            catch (Exception ex) { if (IsRevokedSession(ex)) { tunnel.Disconnect(); SecureStore.Clear(); Login("Доступ отключён администратором."); return; } Error(ex.Message); }
        }

        static bool IsRevokedSession(Exception error)
        {
            // Walks the whole InnerException chain, because the revocation text may be wrapped by
            // other exceptions. Matching is case-insensitive and by substring.
            for (Exception item = error; item != null; item = item.InnerException)
            {
                string message = item.Message ?? "";
                if (message.IndexOf("Device revoked", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    message.IndexOf("Refresh token revoked", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    message.IndexOf("refresh token reuse", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        void Loading(string message)
        {
            Clear(); var p = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            var logo = BrandImage(82); logo.HorizontalAlignment = System.Windows.HorizontalAlignment.Center; p.Children.Add(logo);
            var text = T(message, 16, Muted); text.Margin = new Thickness(0, 18, 0, 0); p.Children.Add(text); root.Children.Add(p);
        }

        TextBox AuthTextField(StackPanel stack, string label, string value = "")
        {
            stack.Children.Add(T(label, 12, Muted));
            var input = new TextBox { Text = value, Height = 40, FontSize = 16, Background = System.Windows.Media.Brushes.Transparent, Foreground = Text, BorderThickness = new Thickness(0), Padding = new Thickness(10, 7, 10, 7) };
            var border = Box(input, Card2, new CornerRadius(11), new Thickness(0));
            border.Margin = new Thickness(0, 6, 0, 14);
            stack.Children.Add(border);
            return input;
        }
    }
}
