/*
 * Runs the account password reset, measures and caches server latency, starts the connect toggle,
 * and positions and closes the server menu popup. Latency requests go through
 * MeasureServerLatency, which checks a per-key cache, then joins an in-flight probe for the same
 * key, and only then starts a probe. ProbeServerLatency limits how many probes run at once with
 * latencySlots. The display methods capture latencyGeneration before awaiting and drop a result if
 * the generation, the selected server or the target text block has changed. ServerMenu subscribes
 * its close handlers to the window only while the popup is open.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace ZentaTra
{
    internal sealed partial class WpfMainWindow:Window
    {
        sealed partial class EnterToSend
        {
            public Func<Task> send;
            /// <summary>
            /// Only the Return key sends; other keys pass through without effect.
            /// </summary>
            public async void SendOnEnter(object s,KeyEventArgs e)
            {
                if(e.Key==Key.Return)await send();
            }
        }

        sealed class PasswordResetForm
        {
            public TextBox code;
            public PasswordBox password;
            public PasswordBox repeat;
            public TextBlock errorText;
            public Button submit;
            /// <summary>
            /// Shared entry point for both the click handler and the Enter handler, so both run the
            /// same reset path.
            /// </summary>
            public Func<Task> reset;
            public WpfMainWindow owner;
            public string email;

            /// <summary>
            /// The checks run in order and stop at the first failure: the trimmed code must be
            /// exactly 6 characters, the password at least 10, and the repeat must match. The
            /// button is disabled for the call and re-enabled only on failure, because success
            /// moves on to login.
            /// </summary>
            public async Task ResetAsync()
            {
                if(code.Text.Trim().Length!=6){errorText.Text="Введите шестизначный код";return;}
                if(password.Password.Length<10){errorText.Text="Пароль должен содержать минимум 10 символов";return;}
                if(password.Password!=repeat.Password){errorText.Text="Пароли не совпадают";return;}
                submit.IsEnabled=false;
                submit.Content="Сохраняем…";
                try{
                    await owner.api.ResetPassword(email,code.Text.Trim(),password.Password);
                    MessageBox.Show("Пароль изменён. Теперь войдите в аккаунт.","ZentaTra",MessageBoxButton.OK,MessageBoxImage.Information);
                    owner.Login("");
                }catch(Exception exception){
                    Diagnostics.Write("Reset password",exception);
                    errorText.Text=exception.Message;
                    submit.IsEnabled=true;
                    submit.Content="Изменить пароль";
                }
            }
            public async void ResetClicked(object s,RoutedEventArgs e)
            {
                await reset();
            }
            public async void ResetOnEnter(object s,KeyEventArgs e)
            {
                if(e.Key==Key.Return)await reset();
            }
        }

        /// <summary>
        /// Stale results are discarded after the await: the generation must be unchanged, the
        /// window still shown, and both the server and the target still current.
        /// </summary>
        async void ShowServerLatency(Dictionary<string,object> server,TextBlock target)
        {
            if(!IsVisible||WindowState==WindowState.Minimized)return;
            int generation=latencyGeneration;
            long latency=await MeasureServerLatency(server,false);
            if(generation==latencyGeneration&&IsVisible&&WindowState!=WindowState.Minimized&&ReferenceEquals(server,selected)&&ReferenceEquals(target,serverLatencyValue))
                SetLatencyText(target,latency,server);
        }

        async void RefreshVisibleLatency()
        {
            // The refreshingVisibleLatency flag keeps refreshes from overlapping, and the finally
            // block clears it even if measuring throws.
            if(refreshingVisibleLatency||!IsVisible||WindowState==WindowState.Minimized||selected==null||serverLatencyValue==null||!serverLatencyValue.IsVisible)return;
            refreshingVisibleLatency=true;
            var server=selected;
            var target=serverLatencyValue;
            int generation=latencyGeneration;
            try{
                long latency=await MeasureServerLatency(server,false);
                if(generation==latencyGeneration&&IsVisible&&WindowState!=WindowState.Minimized&&ReferenceEquals(server,selected)&&ReferenceEquals(target,serverLatencyValue))
                    SetLatencyText(target,latency,server);
            }finally{
                refreshingVisibleLatency=false;
            }
        }

        /// <summary>
        /// Returns -1 when the host is not an IP literal, the key is empty, or the window is
        /// hidden. When fresh is false, a cached value wins. Concurrent callers with the same key
        /// await one shared probe instead of starting new ones.
        /// </summary>
        async Task<long> MeasureServerLatency(Dictionary<string,object> server,bool fresh=false)
        {
            string host=V(server,"server_ip","");
            string key=LatencyKey(server);
            IPAddress address;
            if(!IPAddress.TryParse(host,out address))return -1;
            if(key==""||!IsVisible||WindowState==WindowState.Minimized){
                if(Environment.GetEnvironmentVariable("SYVEVEX_LATENCY_DIAGNOSTICS")=="1")
                    Diagnostics.Write("Latency probe skipped","endpoint="+host+";port="+V(server,"server_port","missing")+";visible="+IsVisible+";key_valid="+(key!=""));
                return -1;
            }
            long cached;
            if(!fresh&&TryCachedLatency(server,out cached))return cached;
            Task<long> pending;
            if(pendingLatency.TryGetValue(key,out pending))return await pending;
            int generation=latencyGeneration;
            CancellationToken token=latencyCancellation.Token;
            int port=0;
            // Port stays 0 for ping servers; a TCP server whose endpoint cannot be resolved yields
            // -1 without probing.
            if(DirectTcpLatency.UsesTcp(server)&&!DirectTcpLatency.Endpoint(server,out address,out port))return -1;
            Task<long> probe=ProbeServerLatency(address,port,token);
            pendingLatency[key]=probe;
            try{
                long latency=await probe;
                // A probe that outlived a generation change or a cancellation is not cached, so
                // old measurements cannot overwrite newer state.
                if(generation!=latencyGeneration||token.IsCancellationRequested)return -1;
                latencyCache[key]=latency;
                latencyMeasuredAt[key]=DateTime.UtcNow;
                if(Environment.GetEnvironmentVariable("SYVEVEX_LATENCY_DIAGNOSTICS")=="1")
                    Diagnostics.Write("Latency probe","endpoint="+key+";median_ms="+latency);
                return latency;
            }finally{
                // The entry is removed only if it is still this probe, so a newer probe stored
                // under the same key is left in place.
                if(pendingLatency.TryGetValue(key,out pending)&&ReferenceEquals(pending,probe))pendingLatency.Remove(key);
            }
        }

        /// <summary>
        /// A cancelled wait returns -1 before the slot is held, which is why the Release sits in a
        /// separate try that is entered only after WaitAsync succeeds.
        /// </summary>
        async Task<long> ProbeServerLatency(IPAddress address,int port,CancellationToken cancellation)
        {
            try{
                await latencySlots.WaitAsync(cancellation);
            }catch(OperationCanceledException){
                return -1;
            }
            try{
                try{
                    if(cancellation.IsCancellationRequested||!IsVisible||WindowState==WindowState.Minimized)return -1;
                    // A positive port selects the TCP measurement. Otherwise the blocking ping
                    // runs on the thread pool so the UI thread stays free, and any exception
                    // becomes -1.
                    if(port>0)return await DirectTcpLatency.Measure(address,port,cancellation);
                    return await Task.Run(()=>DirectServerPing.Measure(address));
                }catch{
                    return -1;
                }
            }finally{
                latencySlots.Release();
            }
        }

        /// <summary>
        /// Wraps Toggle so it can be fired from synchronous code.
        /// </summary>
        async void StartToggle()
        {
            await Toggle();
        }

        sealed class ServerMenu
        {
            public Button button;
            public Popup popup;
            public ScrollViewer scroll;
            public Border popupBorder;
            /// <summary>
            /// These handlers are attached in PopupOpened and detached in PopupClosed, so repeated
            /// openings do not stack subscriptions.
            /// </summary>
            public MouseButtonEventHandler closeOnOutside;
            public EventHandler closeOnDeactivate;
            public EventHandler closeOnWindowChange;
            public SizeChangedEventHandler closeOnSizeChange;
            public WpfMainWindow owner;

            public void OutsideMouseDown(object s,MouseButtonEventArgs e)
            {
                // Clicks on the menu button are ignored here so that ButtonClicked alone toggles
                // the popup; otherwise the preview handler would close it and the click would
                // reopen it.
                if(popup.IsOpen&&!button.IsMouseOver)popup.IsOpen=false;
            }
            public void WindowDeactivated(object s,EventArgs e)
            {
                popup.IsOpen=false;
            }
            public void WindowChanged(object s,EventArgs e)
            {
                popup.IsOpen=false;
            }
            public void WindowResized(object s,SizeChangedEventArgs e)
            {
                popup.IsOpen=false;
            }
            public void PopupOpened(object s,EventArgs e)
            {
                owner.root.PreviewMouseDown+=closeOnOutside;
                owner.Deactivated+=closeOnDeactivate;
                owner.LocationChanged+=closeOnWindowChange;
                owner.StateChanged+=closeOnWindowChange;
                owner.SizeChanged+=closeOnSizeChange;
            }
            public void PopupClosed(object s,EventArgs e)
            {
                owner.root.PreviewMouseDown-=closeOnOutside;
                owner.Deactivated-=closeOnDeactivate;
                owner.LocationChanged-=closeOnWindowChange;
                owner.StateChanged-=closeOnWindowChange;
                owner.SizeChanged-=closeOnSizeChange;
            }
            public void ButtonClicked(object s,RoutedEventArgs e)
            {
                if(popup.IsOpen){popup.IsOpen=false;return;}
                // Example: with root width 400, a button at X=300 and width 60, the popup width is
                // min(320, 376) = 320. Left is max(12, min(40, 68)) = 40, giving a
                // HorizontalOffset of -260, so the popup's right edge lines up with the button's.
                Point origin=button.TranslatePoint(new Point(0,0),owner.root);
                popupBorder.Width=Math.Min(320,Math.Max(1,owner.root.ActualWidth-24));
                double left=Math.Max(12,Math.Min(origin.X+button.ActualWidth-popupBorder.Width,owner.root.ActualWidth-popupBorder.Width-12));
                popup.HorizontalOffset=left-origin.X;
                double spaceBelow=owner.root.ActualHeight-origin.Y-button.ActualHeight-19;
                double spaceAbove=origin.Y-19;
                // The popup opens below when there is at least 180 of space there or when below
                // has at least as much room as above. The 19 leaves a margin from the root's
                // edges.
                bool below=spaceBelow>=180||spaceBelow>=spaceAbove;
                double available=Math.Max(1,below?spaceBelow:spaceAbove);
                popup.Placement=below?PlacementMode.Bottom:PlacementMode.Top;
                popup.VerticalOffset=below?7:-7;
                // The list height is capped at 294 and at the chosen space minus 14, and never
                // falls below 1.
                scroll.MaxHeight=Math.Max(1,Math.Min(294,available-14));
                popup.IsOpen=true;
            }
            public void ItemClicked(object s,RoutedEventArgs e)
            {
                popup.IsOpen=false;
            }
        }

        sealed partial class ServerMenuRow
        {
            public ServerMenu menu;
            public Dictionary<string,object> item;
            public Color normalColor;
            public Color hoverColor;
            public SolidColorBrush rowBrush;
            public Button entry;
            public TextBlock latencyText;
            public int measurementGeneration;
        }
    }
}
