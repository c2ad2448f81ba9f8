/*
 * Builds and drives the main window of the VPN client: the constructor creates the API client,
 * tunnel manager, stored settings and latency bookkeeping, wires tray, power, network and window
 * events, and starts sign-in restoration once the window has loaded. Restore decides which view
 * fills the root grid: the signed-in home view, the offline view for a saved session, or the login
 * form. Views are rebuilt by clearing root and adding fresh elements built with the current
 * palette brushes, so a theme switch regenerates the current view. The connectionGeneration,
 * changingConnection and allowExit flags are shared between the tray menu, the Closing handler and
 * the offline view.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using SImage=System.Windows.Controls.Image;
using SColor=System.Windows.Media.Color;
using SBrushes=System.Windows.Media.Brushes;
using SCheckBox=System.Windows.Controls.CheckBox;
using SButton=System.Windows.Controls.Button;
using Forms=System.Windows.Forms;

namespace ZentaTra
{
    internal sealed partial class WpfMainWindow : Window
    {
        /// <summary>
        /// Every field is created before any event is wired, because the handlers attached below
        /// read these fields as soon as they fire.
        /// </summary>
        public WpfMainWindow()
        {
            api=new ApiClient();
            tunnel=new TunnelManager();
            split=SplitTunnelStore.Load();
            settings=AppSettingsStore.Load();
            root=new Grid();
            statusTimer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};
            configurationCache=new AwgConfigurationCache();
            latencyCache=new Dictionary<string,long>();
            servers=new List<Dictionary<string,object>>();
            connectionState="disconnected";
            lastAutomaticRecoveryUtc=DateTime.MinValue;
            latencyMeasuredAt=new Dictionary<string,DateTime>();
            pendingLatency=new Dictionary<string,Task<long>>();
            // Allows at most four latency measurements to hold a slot at the same time.
            latencySlots=new SemaphoreSlim(4);
            latencyCancellation=new CancellationTokenSource();
            // The light palette is chosen unless the stored theme equals "dark" ignoring case, so
            // a null or unknown value gives the light theme.
            ApplyThemePalette(!string.Equals(settings.Theme,"dark",StringComparison.OrdinalIgnoreCase));
            Title="ZentaTra";
            Icon=EmbeddedBitmap("ZentaTra.Resources.AppIcon.png");
            Width=400;Height=760;MinWidth=320;MinHeight=430;ResizeMode=ResizeMode.CanResize;WindowStartupLocation=WindowStartupLocation.CenterScreen;
            Background=Bg;Foreground=Text;FontFamily=new System.Windows.Media.FontFamily("Segoe UI");
            Content=root;
            // The title bar and window bounds are applied here because a window handle only exists
            // once the source is initialized.
            SourceInitialized+=delegate{ApplyTitleBarTheme();InitializeWindowBounds();};
            var menu=new Forms.ContextMenuStrip{ShowImageMargin=false};
            var open=new Forms.ToolStripMenuItem("Открыть ZentaTra");
            open.Click+=delegate{RestoreWindow();};
            menu.Items.Add(open);
            var disconnect=new Forms.ToolStripMenuItem("Отключить VPN");
            disconnect.Click+=delegate{TrayDisconnectRequested();};
            menu.Items.Add(disconnect);
            menu.Items.Add(new Forms.ToolStripSeparator());
            var exit=new Forms.ToolStripMenuItem("Выйти");
            // Bumping connectionGeneration and setting allowExit before the await lets the Closing
            // handler pass without cancelling; the disconnect runs off the UI thread, its failures
            // are swallowed, and shutdown happens in finally whatever the result.
            exit.Click+=async delegate {changingConnection=true;connectionGeneration++;allowExit=true;tray.Visible=false;try{await Task.Run(()=>tunnel.Disconnect());}catch{}finally{System.Windows.Application.Current.Shutdown();}};
            menu.Items.Add(exit);
            // The tray icon is taken from the running executable, with the system shield icon as a
            // fallback when extraction returns null.
            System.Drawing.Icon trayIcon=System.Drawing.Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule.FileName);
            tray=new Forms.NotifyIcon{Text="ZentaTra",Icon=trayIcon??System.Drawing.SystemIcons.Shield,Visible=true,ContextMenuStrip=menu};
            tray.DoubleClick+=delegate{RestoreWindow();};
            StateChanged+=delegate{if(WindowState==WindowState.Minimized)MinimizeToTray();};
            // The order matters: close-to-tray is checked first and only hides the window;
            // otherwise a close during a connection change or reconnect is cancelled, and a free
            // close disconnects synchronously on the UI thread before the window is allowed to
            // close.
            Closing+=delegate(object s,System.ComponentModel.CancelEventArgs e)
            {
                if(!allowExit&&settings.CloseToTray)
                {
                    e.Cancel=true;MinimizeToTray();return;
                }
                if(!allowExit)
                {
                    if(changingConnection||reconnecting){e.Cancel=true;return;}
                    // allowExit is set here so any later Closing pass, for example from
                    // Application.Shutdown, goes straight through.
                    changingConnection=true;connectionGeneration++;allowExit=true;tray.Visible=false;try{tunnel.Disconnect();}catch{}
                }
            };
            Closed+=delegate{tray.Visible=false;tray.Dispose();};
            // SystemEvents is static and keeps its handlers alive, so the matching unsubscription
            // on Closed releases the window.
            Microsoft.Win32.SystemEvents.PowerModeChanged+=new Microsoft.Win32.PowerModeChangedEventHandler(PowerModeChanged);
            Closed+=delegate{Microsoft.Win32.SystemEvents.PowerModeChanged-=new Microsoft.Win32.PowerModeChangedEventHandler(PowerModeChanged);};
            // DispatcherTimer does not wait for the async handler, so a refresh that takes longer
            // than a second can overlap the next tick.
            statusTimer.Tick+=WindowTimer_Tick;statusTimer.Start();
            NetworkChange.NetworkAddressChanged+=LatencyNetworkChanged;
            NetworkChange.NetworkAvailabilityChanged+=LatencyAvailabilityChanged;
            // Cancelling latencyCancellation on close stops measurements still running after the
            // window is gone.
            Closed+=delegate{NetworkChange.NetworkAddressChanged-=LatencyNetworkChanged;NetworkChange.NetworkAvailabilityChanged-=LatencyAvailabilityChanged;latencyCancellation.Cancel();};
            // Cached latencies are dropped on every show or hide; when shown, the latency refresh
            // is queued at Loaded priority so it runs after the rebuilt layout is in place.
            IsVisibleChanged+=delegate{InvalidateLatencies();if(IsVisible){RefreshHomeConnectionStatus();Dispatcher.BeginInvoke(new Action(delegate{RefreshHomeLatencies();RefreshVisibleLatency();}),System.Windows.Threading.DispatcherPriority.Loaded);}};
            // Each rotated refresh token is saved together with the current deviceId, which
            // Restore sets from the stored session.
            api.RefreshTokenChanged=new Action<string>(delegate(string t){SecureStore.UpdateToken(t,deviceId);});
            Loaded+=Window_Loaded;
        }

        private void ApplyTitleBarTheme()
        {
            try
            {
                int dark=lightTheme?0:1;
                IntPtr handle=new System.Windows.Interop.WindowInteropHelper(this).Handle;
                // Attribute 20 is tried first, and 19 is used only when the first call returns a
                // nonzero result; any exception is ignored, so the title bar simply keeps its
                // default look.
                int result=DwmSetWindowAttribute(handle,20,ref dark,4);
                if(result!=0)DwmSetWindowAttribute(handle,19,ref dark,4);
            }
            catch{}
        }
        /// <summary>
        /// The choice is saved before the palette changes; the view is then rebuilt because
        /// existing elements still hold the old brushes, and a signed-in user is put back on the
        /// settings screen through Home then OpenSettings.
        /// </summary>
        private void SwitchTheme(bool useLightTheme)
        {
            settings.Theme=useLightTheme?"light":"dark";
            AppSettingsStore.Save(settings);
            ApplyThemePalette(useLightTheme);
            Background=Bg;
            Foreground=Text;
            ApplyTitleBarTheme();
            if(sessionReady){Home();OpenSettings();}else ReturnToSessionView();
        }
        private void MinimizeToTray()
        {
            // Hiding and removing the taskbar button leaves the tray icon as the only way back to
            // the window.
            Hide();
            ShowInTaskbar=false;
            // trayHintShown is only set in memory, so the balloon appears on the first minimize of
            // each run.
            if(!trayHintShown)
            {
                tray.ShowBalloonTip(2200,"ZentaTra работает","Приложение свёрнуто в область уведомлений.",Forms.ToolTipIcon.Info);
                trayHintShown=true;
            }
        }
        /// <summary>
        /// All work is marshalled through Dispatcher.Invoke so the method can be called from
        /// threads other than the window's own.
        /// </summary>
        internal void RestoreWindow()
        {
            Dispatcher.Invoke(new Action(delegate
            {
                // Setting Topmost to true and then false brings the window to the front without
                // leaving it pinned above other windows.
                ShowInTaskbar=true;WindowState=WindowState.Normal;Show();FitWindowToScreen();Activate();Topmost=true;Topmost=false;Focus();
            }));
        }
        private async void PowerModeChanged(object sender,Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            if(e==null)return;
            switch(e.Mode)
            {
                case Microsoft.Win32.PowerModes.Suspend:
                    // On suspend the generation counter is bumped and pending latency work is
                    // cancelled, and a live tunnel is marked waiting (otherwise disconnected), so
                    // the monitor confirms it again after waking instead of trusting stale results.
                    connectionGeneration++;latencyCancellation.Cancel();
                    connectionState=connected?"waiting":"disconnected";
                    break;
                case Microsoft.Win32.PowerModes.Resume:
                    // A fresh token source is required because the one cancelled on suspend stays
                    // cancelled.
                    latencyCancellation=new CancellationTokenSource();
                    RefreshHomeConnectionStatus();
                    InvalidateLatencies();
                    if(IsVisible){RefreshHomeLatencies();RefreshVisibleLatency();}
                    // The three-second pause gives the network time to return before the tunnel
                    // status is queried.
                    await Task.Delay(3000);
                    await MonitorTunnelAsync();
                    break;
            }
        }
        private static TextBlock T(string text,double size,System.Windows.Media.Brush color,FontWeight? weight=null)
        {
            return new TextBlock{Text=text,FontSize=size,Foreground=color,FontWeight=weight??FontWeights.Normal,TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center};
        }
        private static SImage BrandImage(double size)
        {
            return new SImage{Source=EmbeddedBitmap("ZentaTra.Resources.BrandIcon.png"),Width=size,Height=size,Stretch=Stretch.Uniform,SnapsToDevicePixels=false};
        }
        /// <summary>
        /// Returns null when the resource name is not in the assembly; OnLoad caching reads the
        /// whole image before the using block closes the stream, and Freeze makes the bitmap
        /// immutable and usable from any thread.
        /// </summary>
        private static BitmapImage EmbeddedBitmap(string resourceName)
        {
            BitmapImage image=new BitmapImage();
            using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if(stream==null)return null;
                image.BeginInit();
                image.CacheOption=BitmapCacheOption.OnLoad;
                image.StreamSource=stream;
                image.EndInit();
                image.Freeze();
            }
            return image;
        }
        private static Border Box(System.Windows.UIElement child,System.Windows.Media.Brush background,CornerRadius radius,Thickness padding)
        {
            return new Border{Background=background,CornerRadius=radius,Padding=padding,Child=child,SnapsToDevicePixels=false};
        }

        private SButton Btn(string text,System.Windows.Media.Brush background,RoutedEventHandler click,double height=46)
        {
            // The text turns to the background colour only when the background is the very same
            // Mint brush instance (reference equality), giving dark text on the accent buttons.
            SButton b=new SButton{Content=text,Height=height,Background=background,Foreground=object.ReferenceEquals(background,Mint)?Bg:Text,BorderThickness=new Thickness(0),FontWeight=FontWeights.SemiBold,FontSize=14,Cursor=System.Windows.Input.Cursors.Hand,Template=ButtonTemplate(14)};
            if(click!=null)b.Click+=click;
            return b;
        }
        /// <summary>
        /// Replaces the stock button chrome with a rounded border whose background, border brush
        /// and thickness are bound to the button, and whose content uses the button's alignment
        /// settings with its Padding as margin.
        /// </summary>
        private static ControlTemplate ButtonTemplate(double radius)
        {
            RelativeSource source=new RelativeSource(RelativeSourceMode.TemplatedParent);
            var border=new FrameworkElementFactory(typeof(Border));
            border.SetBinding(Border.BackgroundProperty,new Binding("Background"){RelativeSource=source});
            border.SetBinding(Border.BorderBrushProperty,new Binding("BorderBrush"){RelativeSource=source});
            border.SetBinding(Border.BorderThicknessProperty,new Binding("BorderThickness"){RelativeSource=source});
            border.SetValue(Border.CornerRadiusProperty,new CornerRadius(radius));
            var content=new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetBinding(FrameworkElement.HorizontalAlignmentProperty,new Binding("HorizontalContentAlignment"){RelativeSource=source});
            content.SetBinding(FrameworkElement.VerticalAlignmentProperty,new Binding("VerticalContentAlignment"){RelativeSource=source});
            content.SetBinding(FrameworkElement.MarginProperty,new Binding("Padding"){RelativeSource=source});
            border.AppendChild(content);
            return new ControlTemplate(typeof(SButton)){VisualTree=border};
        }

        private static Style DarkScrollBarStyle()
        {
            // SCROLL_COLOR is a placeholder replaced with the theme's thumb colour before the
            // markup is parsed; the page repeat buttons have zero opacity yet still respond to
            // clicks.
            string markup="<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='{x:Type ScrollBar}'>"
                +"<Setter Property='Width' Value='9'/><Setter Property='Margin' Value='2,6,3,6'/><Setter Property='Background' Value='Transparent'/>"
                +"<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='{x:Type ScrollBar}'>"
                +"<Grid Background='Transparent'><Track x:Name='PART_Track' IsDirectionReversed='True'>"
                +"<Track.DecreaseRepeatButton><RepeatButton Command='{x:Static ScrollBar.PageUpCommand}' Background='Transparent' Opacity='0'/></Track.DecreaseRepeatButton>"
                +"<Track.Thumb><Thumb><Thumb.Template><ControlTemplate TargetType='{x:Type Thumb}'><Border Background='SCROLL_COLOR' CornerRadius='4'/></ControlTemplate></Thumb.Template></Thumb></Track.Thumb>"
                +"<Track.IncreaseRepeatButton><RepeatButton Command='{x:Static ScrollBar.PageDownCommand}' Background='Transparent' Opacity='0'/></Track.IncreaseRepeatButton>"
                +"</Track></Grid></ControlTemplate></Setter.Value></Setter></Style>";
            string thumb=lightTheme?"#75867A":"#668476";
            return (Style)System.Windows.Markup.XamlReader.Parse(markup.Replace("SCROLL_COLOR",thumb));
        }

        private void Clear(){root.Children.Clear();}

        /// <summary>
        /// sessionReady is cleared so a theme switch or ReturnToSessionView comes back to this view
        /// instead of Home.
        /// </summary>
        private void ShowOfflineSession()
        {
            sessionReady=false;Clear();
            StackPanel p=new StackPanel();
            p.Children.Add(T("Нет связи с сервером",24,Text,FontWeights.Bold));
            TextBlock txt=T("Сессия сохранена. Проверьте интернет и повторите попытку — вводить пароль заново не требуется.",13,Muted);
            txt.Margin=new Thickness(0,12,0,20);p.Children.Add(txt);
            p.Children.Add(Btn("Повторить подключение",Mint,async delegate{await Restore();},46));
            p.Children.Add(Btn("Отключить VPN / снять Kill Switch",Card2,async delegate{changingConnection=true;try{allowExit=true;await Task.Run(delegate{tunnel.Disconnect();});}catch(Exception ex){MessageBox.Show(ApiFailurePolicy.Describe(ex.Message),"ZentaTra",MessageBoxButton.OK,MessageBoxImage.Warning);}finally{changingConnection=false;}},40));
            // The session store, API session and server list are cleared in finally, so switching
            // accounts proceeds even when the disconnect throws.
            p.Children.Add(Btn("Войти в другой аккаунт",SBrushes.Transparent,async delegate{changingConnection=true;try{allowExit=true;await Task.Run(delegate{tunnel.Disconnect();});}catch(Exception ex){MessageBox.Show(ApiFailurePolicy.Describe(ex.Message),"ZentaTra",MessageBoxButton.OK,MessageBoxImage.Warning);}finally{SecureStore.Clear();_=api.Logout();servers=new List<Dictionary<string,object>>();changingConnection=false;Login("");}},38));
            ShowAuthCard(p,null);
        }
        /// <summary>
        /// Walks the exception and its inner chain; for example, a wrapper whose inner exception is
        /// an ApiException with status 401, or whose message contains "Device revoked" in any case,
        /// returns true.
        /// </summary>
        private static bool IsRevokedSession(Exception error)
        {
            for(Exception current=error;current!=null;current=current.InnerException)
            {
                ApiException api=current as ApiException;
                if(api!=null&&api.StatusCode==401)return true;
                string message=current.Message??"";
                if(message.IndexOf("Device revoked",StringComparison.OrdinalIgnoreCase)>=0
                    ||message.IndexOf("Refresh token revoked",StringComparison.OrdinalIgnoreCase)>=0
                    ||message.IndexOf("refresh token reuse",StringComparison.OrdinalIgnoreCase)>=0)return true;
            }
            return false;
        }

        private void Loading(string message)
        {
            Clear();
            StackPanel p=new StackPanel{HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};
            SImage brand=BrandImage(82);
            brand.HorizontalAlignment=HorizontalAlignment.Center;
            p.Children.Add(brand);
            TextBlock loadingText=T(message,16,Muted);
            loadingText.Margin=new Thickness(0,18,0,0);
            p.Children.Add(loadingText);
            root.Children.Add(p);
        }
        /// <summary>
        /// Picks the view from current state: the home view when signed in, the offline view when a
        /// stored session exists, otherwise an empty login form.
        /// </summary>
        private void ReturnToSessionView()
        {
            if(sessionReady) Home();
            else if(SecureStore.Load()!=null) ShowOfflineSession();
            else Login("");
        }
        /// <summary>
        /// Adds a muted label and a rounded, padded text box to the given stack and returns the box
        /// so the caller can read what the user typed.
        /// </summary>
        private TextBox AuthTextField(StackPanel stack,string label,string value="")
        {
            stack.Children.Add(T(label,12,Muted));
            TextBox box=new TextBox{Text=value,Height=40,FontSize=16,Background=SBrushes.Transparent,Foreground=Text,BorderThickness=new Thickness(0),Padding=new Thickness(10,7,10,7)};
            Border b=Box(box,Card2,new CornerRadius(11),new Thickness(0));b.Margin=new Thickness(0,6,0,14);stack.Children.Add(b);
            return box;
        }
    }
}
