/*
 * Runs the main window's connection check, its manual network repair, and the split-tunnel
 * settings page. The connection check and the repair both run blocking tunnel calls on a worker
 * thread, write their results to the diagnostics log, and report them in a message box.
 * SplitTunnelPage holds the page's controls and their event handlers. It edits an observable list
 * of entries and saves them into the owner's split settings, and if a server is connected it
 * disconnects and calls Toggle.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Forms = System.Windows.Forms;

namespace ZentaTra {
    internal sealed partial class WpfMainWindow : Window {
        /// <summary>
        /// Only the DNS and account-API probes catch their own exceptions, so a failure there
        /// becomes a result line and the later checks still run. A throw from the later awaits
        /// skips the message box, but the finally still restores the button. The message box shows
        /// a warning icon whenever the internet probe fails, whatever the other lines say.
        /// </summary>
        private async System.Threading.Tasks.Task TestConnection(Button button){
    button.IsEnabled=false;
    button.Content="Проверяем…";
    try{
        var result=new System.Collections.Generic.List<string>();
        System.Net.IPAddress[] addr=null;
        System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,object>> servers=null;
        TunnelSnapshot snap=null;
        bool reachable=false;
        string ipv4=null,ipv6=null,protection=null;
        try{addr=await System.Net.Dns.GetHostAddressesAsync("vpn-service.example");result.Add("DNS: "+(addr.Length>0?"работает":"нет адреса"));}
        catch(Exception x){result.Add("DNS: ошибка");Diagnostics.Write("Connection test DNS",x);}
        try{servers=await api.Servers();result.Add("Личный кабинет: доступен (серверов: "+servers.Count+")");}
        catch(Exception x){result.Add("Личный кабинет: недоступен");Diagnostics.Write("Connection test API",x);}
        snap=await System.Threading.Tasks.Task.Run(()=>tunnel.Snapshot());
        result.Add("VPN-служба: "+(snap.Running?"запущена":"остановлена"));
        // A negative HandshakeAgeSeconds with statistics present is reported as "no handshake yet"
        // rather than printed as a number.
        if(snap.Running)result.Add("Состояние туннеля: "+(snap.HasStatistics?(snap.HandshakeAgeSeconds>=0?"рукопожатие "+snap.HandshakeAgeSeconds+" сек. назад":"служба работает; статистика рукопожатия ещё не получена"):"служба работает; статистика недоступна"));
        reachable=await InternetIsReachable();result.Add("Интернет: "+(reachable?"доступен":"нет ответа от проверочных узлов"));
        ipv4=await ExternalAddress("https://v4.ident.me");ipv6=await ExternalAddress("https://v6.ident.me");
        // ExternalAddress is treated as returning an empty string when no address was found, so
        // the literal "" comparisons here and below stand for "none".
        result.Add("Внешний IPv4: "+(ipv4==""?"не определён":ipv4));result.Add("Внешний IPv6: "+(ipv6==""?"заблокирован или недоступен":ipv6));
        protection=await System.Threading.Tasks.Task.Run(()=>tunnel.IPv6ProtectionState());result.Add("Защита IPv6: "+protection);
        // A possible leak is flagged only when the last config does not route all IPv6 and an
        // external IPv6 address still came back. An absent config is passed through as lastConfig
        // stands.
        if(!ConfigurationRoutesAllIPv6(lastConfig)&&ipv6!=""){
            var leak=new InvalidOperationException("Обнаружена возможная утечка IPv6: "+ipv6);
            Diagnostics.Write("Connection test IPv6 leak",leak);
            // LastErrorCode is read right after the leak is written, so the code shown follows
            // that write.
            result.Add("ВНИМАНИЕ: возможна утечка IPv6; код "+Diagnostics.LastErrorCode);
        }
        var message=string.Join(Environment.NewLine,result);Diagnostics.Write("Connection test",message.Replace(Environment.NewLine,"; "));
        MessageBox.Show(message+"\n\nПодробности записаны в журнал диагностики.","Проверка соединения",MessageBoxButton.OK,reachable?MessageBoxImage.Information:MessageBoxImage.Warning);
    }finally{ button.IsEnabled=true;button.Content="Проверить соединение"; }
}
        /// <summary>
        /// The changingConnection and reconnecting flags make a click during another connection
        /// change do nothing. Because the flag is cleared in finally, a later repair can always
        /// start, even after a failure.
        /// </summary>
        private async System.Threading.Tasks.Task RepairNetworkButton(Button button){
            if(changingConnection||reconnecting)return;
            changingConnection=true;
            button.IsEnabled=false;button.Content="Восстанавливаем…";
            Diagnostics.Write("Manual network repair started","connected="+connected+"; kill_switch="+settings.KillSwitch+"; split="+split.Enabled+"; split_mode="+split.Mode);
            try{
                var result=await System.Threading.Tasks.Task.Run(()=>tunnel.RepairNetwork());
                // The in-memory connection state is reset only after RepairNetwork returns. If it
                // throws, the catch runs and these fields keep their old values.
                connected=false;connectedSince=null;lastConfig=null;connectionState="disconnected";snapshotFailureCount=0;
                Diagnostics.Write("Manual network repair routes before",result.RoutesBefore);
                Diagnostics.Write("Manual network repair routes after",result.RoutesAfter);
                // Waits one second before probing the internet, so the check runs after the route
                // and DNS changes rather than at the same moment.
                await System.Threading.Tasks.Task.Delay(1000);
                var internetAvailable=await InternetIsReachable();
                Diagnostics.Write("Manual network repair finished","service_was_running="+result.ServiceWasRunning+"; service_stopped="+result.ServiceStopped+"; dns_flushed="+result.DnsCacheFlushed+"; internet_available="+internetAvailable);
                Home();
                if(internetAvailable){tray.ShowBalloonTip(2200,"ZentaTra","Обычное подключение к интернету восстановлено.",Forms.ToolTipIcon.Info);MessageBox.Show("Туннель ZentaTra остановлен. Интернет снова доступен.","Восстановление завершено",MessageBoxButton.OK,MessageBoxImage.Information);}
                else MessageBox.Show("Туннель ZentaTra остановлен, но проверка интернета не получила ответ. Откройте журнал диагностики или проверьте подключение роутера/провайдера.","Интернет пока недоступен",MessageBoxButton.OK,MessageBoxImage.Warning);
            }catch(Exception x){
                Diagnostics.Write("Manual network repair failed",x);
                // The button is restored only on failure; on success the code goes on to Home()
                // and leaves the button as it is.
                button.IsEnabled=true;button.Content="Восстановить интернет";
                MessageBox.Show(x.Message+"\n\nПодробности сохранены в журнале диагностики.","Не удалось восстановить интернет",MessageBoxButton.OK,MessageBoxImage.Error);
            }finally{changingConnection=false;}
        }
        /// <summary>
        /// Groups the split-tunnel page's controls with their handlers. The selected mode lives in
        /// modeButton.Tag, and the entries live in values.
        /// </summary>
        private sealed class SplitTunnelPage {
            public TextBlock enabledLabel;
            public CheckBox enabled;
            public Button modeButton;
            public Popup modePopup;
            public StackPanel modeItems;
            public Border modeCard;
            /// <summary>
            /// Entries are kept free of duplicates by AddEntry and ImportEntries, so Remove on a
            /// selected string removes that single row.
            /// </summary>
            public System.Collections.ObjectModel.ObservableCollection<string> values;
            public ListBox list;
            public Button remove;
            public Button clear;
            public TextBox input;
            public Border inputBox;
            public Button add;
            /// <summary>
            /// Called by SelectionChanged and ValuesChanged; the shown handlers assume it is set to
            /// UpdateActions.
            /// </summary>
            public Action updateActions;
            public TextBlock placeholder;
            public WpfMainWindow owner;
            public void ShowEnabled(object s,RoutedEventArgs e){enabledLabel.Text="Включено";}
            public void ShowDisabled(object s,RoutedEventArgs e){enabledLabel.Text="Выключено";}
            public void AddModeOption(string value,string label){
    // Each option writes its value into modeButton.Tag, which Save later reads, then shows the
    // label and closes the popup.
    var b=owner.Btn(label,B("#0C1628"),delegate{modeButton.Tag=value;modeButton.Content=PickerContent(label,12);modePopup.IsOpen=false;},44);
    b.HorizontalContentAlignment=HorizontalAlignment.Left;
    b.Padding=new Thickness(16,0,16,0);
    b.FontWeight=FontWeights.Normal;
    modeItems.Children.Add(b);
}
            /// <summary>
            /// Keeps the popup card as wide as the button it drops from.
            /// </summary>
            public void MatchModeCardWidth(object s,RoutedEventArgs e){modeCard.Width=modeButton.ActualWidth;}
            public void ToggleModePopup(object s,RoutedEventArgs e){modePopup.IsOpen=!modePopup.IsOpen;}
            public void RemoveSelected(object s,RoutedEventArgs e){var item=list.SelectedItem as string;if(item!=null)values.Remove(item);}
            /// <summary>
            /// Imported entries already in the list are skipped. If Read throws, no entries are
            /// added and the message is shown.
            /// </summary>
            public void ImportEntries(object s,RoutedEventArgs e){var dialog=new Microsoft.Win32.OpenFileDialog{Filter="JSON (*.json)|*.json|Все файлы|*.*"};if(dialog.ShowDialog(owner)==true)try{foreach(var entry in SplitTunnelImport.Read(dialog.FileName))if(!values.Contains(entry))values.Add(entry);}catch(Exception x){MessageBox.Show(x.Message);}}
            public void ExportEntries(object s,RoutedEventArgs e){
    var dialog=new Microsoft.Win32.SaveFileDialog{Filter="JSON (*.json)|*.json",FileName="ZentaTra-sites.json"};
    if(dialog.ShowDialog(owner)==true){
        var items=values.Select(x=>new System.Collections.Generic.Dictionary<string,string>{{"address",x}}).ToList();
        // Writes a JSON array of objects such as [{"address":"a"}], encoded as UTF-8 without a
        // byte-order mark.
        System.IO.File.WriteAllText(dialog.FileName,new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(items),new System.Text.UTF8Encoding(false));
    }
}
            public void ClearEntries(object s,RoutedEventArgs e){if(MessageBox.Show("Удалить весь список?","ZentaTra",MessageBoxButton.YesNo)==MessageBoxResult.Yes)values.Clear();}
            /// <summary>
            /// The input is cleared even when the entry is a duplicate and was not added. For
            /// example, "  a  " is trimmed to "a", and blank input adds nothing.
            /// </summary>
            public void AddEntry(object s,RoutedEventArgs e){var value=input.Text.Trim();if(value!=""&&!values.Contains(value))values.Add(value);input.Clear();}
            public async void Save(object s,RoutedEventArgs e){
                // Convert.ToString turns a null Tag into an empty string, so Mode is "" if no
                // option was picked.
                var next=new SplitTunnelSettings{Enabled=enabled.IsChecked==true,Mode=Convert.ToString(modeButton.Tag),Entries=string.Join(Environment.NewLine,values)};
                try{
                    // Apply is run against a minimal peer config with a full IPv4 route, and its
                    // result is discarded. If it throws, the catch shows the error and nothing is
                    // saved or reconnected.
                    if(next.Enabled)SplitTunnel.Apply("[Peer]\r\nAllowedIPs = 0.0.0.0/0\r\n",next,owner.selected==null?"":V(owner.selected,"server_ip",""));
                    owner.split.Enabled=next.Enabled;owner.split.Mode=next.Mode;owner.split.Entries=next.Entries;SplitTunnelStore.Save(owner.split);
                    if(owner.connected&&owner.selected!=null){
                        owner.changingConnection=true;
                        // changingConnection is set during the disconnect and cleared before
                        // Toggle, so Toggle is not blocked by the guard the repair handler checks.
                        try{await System.Threading.Tasks.Task.Run(()=>owner.tunnel.Disconnect());owner.connected=false;owner.connectedSince=null;owner.connectionState="disconnected";owner.lastConfig=null;}
                        finally{owner.changingConnection=false;}
                        await owner.Toggle();
                    }else{owner.Home();}
                    owner.ShowToast("Настройки приватности сохранены");
                }catch(Exception ex){MessageBox.Show(ex.Message);}
            }
            /// <summary>
            /// Remove and clear are dimmed to 0.4 opacity when disabled. Remove depends only on the
            /// selection, and clear depends only on the list being non-empty.
            /// </summary>
            public void UpdateActions(){
                remove.IsEnabled=list.SelectedItem!=null;
                remove.Opacity=remove.IsEnabled?1:0.4;
                clear.IsEnabled=values.Count>0;
                clear.Opacity=clear.IsEnabled?1:0.4;
            }
            public void SelectionChanged(object s,SelectionChangedEventArgs e){updateActions();}
            public void ValuesChanged(object s,System.Collections.Specialized.NotifyCollectionChangedEventArgs e){updateActions();}
            public void InputChanged(object s,TextChangedEventArgs e){
                // The placeholder hides as soon as any character is typed, including whitespace.
                // The add button, however, stays disabled for whitespace-only input.
                placeholder.Visibility=input.Text.Length==0?Visibility.Visible:Visibility.Collapsed;
                add.IsEnabled=!string.IsNullOrWhiteSpace(input.Text);
                add.Opacity=add.IsEnabled?1:0.45;
            }
            public void InputFocused(object s,KeyboardFocusChangedEventArgs e){inputBox.BorderBrush=Mint;}
            public void InputUnfocused(object s,KeyboardFocusChangedEventArgs e){inputBox.BorderBrush=B("#30445D");}
            public void InputKeyDown(object s,KeyEventArgs e){
                // Enter only raises the add button's Click event while that button is enabled, and
                // the key is marked handled so the text box does not process it further.
                if(e.Key==Key.Return&&add.IsEnabled){add.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));e.Handled=true;}
            }
        }
    }
}
