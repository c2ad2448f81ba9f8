/*
 * Builds the main window's server drop-down, the rename dialog, the plan and connection cards, and
 * small helpers for the elapsed timer, IPv6 routing checks, error-code copying and cache keys. The
 * picker and the cards read shared window state: selected, servers, settings, connectionState and
 * connected. Picking or renaming a server persists settings and then calls Home(), which rebuilds
 * these elements from that state. StatsCard and ConnectionStatusCard keep references to their
 * value text blocks in fields, so UpdateElapsed and UpdateProtocolLabel can refresh the text later
 * without rebuilding the card.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Web.Script.Serialization;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input.StylusPlugIns;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace ZentaTra {
    internal sealed partial class WpfMainWindow : Window {
        /// <summary>
        /// Returns a grid holding the picker button and its popup. The button shows the chosen
        /// server, and each popup row offers a choice, a latency reading and a rename action. Each
        /// call builds fresh controls, so the selected server and the rows always reflect the state
        /// at the moment Home() builds the picker.
        /// </summary>
        UIElement ServerPicker() {
            var grid = new Grid();
            // The flag column collapses to zero width when no server is selected, so the
            // placeholder label starts at the left edge of the button.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(selected==null?0:38) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(42) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(17) });
            if (selected != null) grid.Children.Add(CountryFlag(selected));
            var labels=new StackPanel{VerticalAlignment=VerticalAlignment.Center};
            var country=T(selected==null?"Выберите сервер":Country(selected),15,Text,FontWeights.SemiBold);
            country.TextWrapping=TextWrapping.NoWrap;
            labels.Children.Add(country);
            if (selected != null) {
                var keyCode=T(V(selected,"key_code","").ToUpperInvariant(),11,Muted,FontWeights.SemiBold);
                keyCode.TextWrapping=TextWrapping.NoWrap;
                keyCode.Margin=new Thickness(0,1,0,0);
                labels.Children.Add(keyCode);
            }
            Grid.SetColumn(labels,1);grid.Children.Add(labels);
            // Each rebuild overwrites the shared serverLatencyValue field, so only the newest
            // picker's label receives latency results for the selected server.
            serverLatencyValue=T(selected==null?"":"…",10.5,selected==null?Muted:Mint,FontWeights.Bold);
            serverLatencyValue.TextWrapping=TextWrapping.NoWrap;serverLatencyValue.HorizontalAlignment=System.Windows.HorizontalAlignment.Center;
            Grid.SetColumn(serverLatencyValue,2);grid.Children.Add(serverLatencyValue);
            var chevron=ChevronDownIcon(11,Muted);chevron.HorizontalAlignment=System.Windows.HorizontalAlignment.Center;chevron.VerticalAlignment=System.Windows.VerticalAlignment.Center;Grid.SetColumn(chevron,3);grid.Children.Add(chevron);
            var button=Btn("",Card2,null,52);
            button.Content=grid;button.HorizontalContentAlignment=System.Windows.HorizontalAlignment.Stretch;button.Padding=new Thickness(8,0,7,0);
            // Latency is measured only once the button is loaded into the visual tree, so the
            // result has a live label to write into.
            var pickerLatency=serverLatencyValue;if(selected!=null)button.Loaded+=(s,e)=>RefreshServerLatency(selected,pickerLatency);
            // The label was first created with Country(selected) so that the shared styling
            // applies. It is then switched to the local custom name, and the tooltip keeps the
            // full display name.
            if (selected != null) { country.Text=ServerName(selected);country.TextTrimming=TextTrimming.CharacterEllipsis;country.ToolTip=Display(selected); }
            var popup = new System.Windows.Controls.Primitives.Popup{Placement=System.Windows.Controls.Primitives.PlacementMode.Bottom,PlacementTarget=button,VerticalOffset=7,StaysOpen=true,AllowsTransparency=true,PopupAnimation=System.Windows.Controls.Primitives.PopupAnimation.Fade};
            var list = new StackPanel();
            foreach (var server in servers) {
                // Each row's handlers capture this per-row local, so every closure acts on its own
                // server.
                var item=server;
                // Only the "unavailable" and "degraded" availability values add a suffix. Any
                // other value leaves the row text plain.
                var availability=Availability(item)=="unavailable"?"  ·  недоступен":Availability(item)=="degraded"?"  ·  нестабильно":"";
                var normalColor=C("#0C1628");
                var hoverColor=C("#183458");
                // Each row gets its own brush, so the hover handlers further down recolour only
                // that row.
                var rowBrush=new SolidColorBrush(normalColor);
                // Choosing a row closes the popup and switches to that server: Switch remembers
                // it, and a live tunnel reconnects to it.
                var entry = Btn("", rowBrush, (s,e) => { popup.IsOpen=false;_=Switch(item); },62);
                entry.HorizontalContentAlignment=System.Windows.HorizontalAlignment.Stretch;entry.Padding=new Thickness(8,0,8,0);entry.Foreground=AvailabilityColor(item);
                var content=new Grid();content.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(13)});content.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(33)});content.ColumnDefinitions.Add(new ColumnDefinition());
                // The dot is matched by reference, so it appears only on the dictionary instance
                // held in selected, not on one with equal contents.
                var statusIndicator=T(ReferenceEquals(item,selected)?"●":"",10,AvailabilityColor(item),FontWeights.Bold);statusIndicator.VerticalAlignment=System.Windows.VerticalAlignment.Center;content.Children.Add(statusIndicator);
                var flag=CountryFlag(item);flag.HorizontalAlignment=System.Windows.HorizontalAlignment.Left;Grid.SetColumn(flag,1);content.Children.Add(flag);
                var text=new StackPanel{VerticalAlignment=VerticalAlignment.Center};
                var serverTitle=T(ServerName(item),13,AvailabilityColor(item),FontWeights.SemiBold);
                serverTitle.TextWrapping=TextWrapping.NoWrap;serverTitle.TextTrimming=TextTrimming.CharacterEllipsis;
                text.Children.Add(serverTitle);
                // The key line uses the muted colour when there is no availability note. Otherwise
                // it takes the server's availability colour, for example when "  ·  недоступен" is
                // appended.
                var keyLine=T(V(item,"key_code","").ToUpperInvariant()+availability,10,availability=="" ?Muted:AvailabilityColor(item),null);
                keyLine.TextWrapping=TextWrapping.NoWrap;keyLine.TextTrimming=TextTrimming.CharacterEllipsis;keyLine.Margin=new Thickness(0,2,0,0);
                text.Children.Add(keyLine);
                var details=T(AccountAccess.KeyDetails(item),9.5,Muted,null);
                details.TextWrapping=TextWrapping.NoWrap;details.TextTrimming=TextTrimming.CharacterEllipsis;details.ToolTip=details.Text;
                text.Children.Add(details);
                Grid.SetColumn(text,2);content.Children.Add(text);
                entry.Content=content;
                var normal=normalColor;var hover=hoverColor;
                entry.MouseEnter+=(s,e)=>rowBrush.Color=hover;entry.MouseLeave+=(s,e)=>rowBrush.Color=normal;
                entry.ToolTip=Display(item)+availability;

                // Columns end up as star, 47 and 30 pixels, because the 47-pixel column is
                // inserted at index 1 after the 30-pixel column was added. The entry sits in the
                // star column, the latency text in column 1 and the rename button in column 2.
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(30)});
                row.Children.Add(entry);
                row.ColumnDefinitions.Insert(1,new ColumnDefinition{Width=new GridLength(47)});
                var latencyText=T("…",10.5,Muted,FontWeights.SemiBold);
                latencyText.TextWrapping=TextWrapping.NoWrap;latencyText.HorizontalAlignment=System.Windows.HorizontalAlignment.Center;latencyText.VerticalAlignment=System.Windows.VerticalAlignment.Center;
                Grid.SetColumn(latencyText,1);row.Children.Add(latencyText);
                // A per-row generation counter discards stale latency requests. Closing the popup
                // bumps it, and opening bumps it and captures the value. For example, if the popup
                // opens (generation 1) and closes (generation 2) before the background callback
                // runs, 1 no longer equals 2 and no measurement starts.
                var measurementGeneration=0;
                popup.Closed+=(s,e)=>measurementGeneration++;
                // The measurement is queued at Background priority, so the popup can render before
                // any latency work begins.
                popup.Opened+=(s,e)=>{int generation=++measurementGeneration;Dispatcher.BeginInvoke(new Action(()=>{if(generation==measurementGeneration&&popup.IsOpen)RefreshServerLatency(item,latencyText);}),DispatcherPriority.Background);};
                // The passed content is replaced with a 14-pixel LineIcon built from the same
                // path, and clicking opens the rename dialog for this row's server.
                var settingsButton=IconButton("M3,12 L2,17 L7,16 L17,6 L13,2 Z M11,4 L15,8",Brushes.Transparent,Muted,28,(s,e)=>RenameServer(item));settingsButton.Content=LineIcon("M3,12 L2,17 L7,16 L17,6 L13,2 Z M11,4 L15,8",14,Muted);settingsButton.VerticalAlignment=System.Windows.VerticalAlignment.Center;settingsButton.ToolTip="Переименовать сервер";
                Grid.SetColumn(settingsButton,2);row.Children.Add(settingsButton);
                list.Children.Add(row);
            }
            var scroll=new ScrollViewer{Content=list,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,MaxHeight=420};
            // A zero MinWidth is added to the dark scrollbar style, so no minimum width can force
            // the bar wider than the 6 pixels set in the template below.
            scroll.Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)]=DarkScrollBarStyle();((Style)scroll.Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)]).Setters.Add(new Setter(FrameworkElement.MinWidthProperty,0.0));
            // The template has only a content presenter and a thin vertical bar, with no
            // horizontal bar part. CanContentScroll is False, so the list scrolls by pixels rather
            // than by whole rows.
            scroll.Template=(ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='{x:Type ScrollViewer}'><Grid><Grid.ColumnDefinitions><ColumnDefinition/><ColumnDefinition Width='Auto'/></Grid.ColumnDefinitions><ScrollContentPresenter x:Name='PART_ScrollContentPresenter' Content='{TemplateBinding Content}' CanContentScroll='False'/><ScrollBar x:Name='PART_VerticalScrollBar' Grid.Column='1' Width='6' Margin='3,6,2,6' Minimum='0' Maximum='{TemplateBinding ScrollableHeight}' ViewportSize='{TemplateBinding ViewportHeight}' Value='{Binding VerticalOffset, RelativeSource={RelativeSource TemplatedParent}, Mode=OneWay}' Visibility='{TemplateBinding ComputedVerticalScrollBarVisibility}'/></Grid></ControlTemplate>");
            var popupBorder=Box(scroll,B("#0C1628"),new CornerRadius(16),new Thickness(6));popupBorder.BorderBrush=B("#304363");popupBorder.BorderThickness=new Thickness(1);
            popupBorder.Effect=new System.Windows.Media.Effects.DropShadowEffect{Color=Colors.Black,BlurRadius=22,ShadowDepth=7,Opacity=.55};
            popup.Child=popupBorder;
            // The handlers are stored in variables so that the exact same delegate instances can
            // later be unsubscribed from the window's events.
            MouseButtonEventHandler closeOnOutside=null;EventHandler closeOnDeactivate=null,closeOnWindowChange=null;SizeChangedEventHandler closeOnSizeChange=null;
            // Clicks on the picker button itself are excluded. Without this, PreviewMouseDown
            // would close the popup and the button's Click toggle would immediately reopen it.
            closeOnOutside=(s,e)=>{if(!IsDescendantOf(e.OriginalSource as DependencyObject,popup.Child)&&!IsDescendantOf(e.OriginalSource as DependencyObject,button))popup.IsOpen=false;};
            closeOnDeactivate=(s,e)=>popup.IsOpen=false;
            closeOnWindowChange=(s,e)=>popup.IsOpen=false;
            closeOnSizeChange=(s,e)=>popup.IsOpen=false;
            // The window-level listeners are attached only while the popup is open. They close it
            // on an outside click, on window deactivation, on a move or on a resize, any of which
            // could leave it floating detached from the button.
            popup.Opened+=(s,e)=>{PreviewMouseDown+=closeOnOutside;Deactivated+=closeOnDeactivate;LocationChanged+=closeOnWindowChange;SizeChanged+=closeOnSizeChange;};
            popup.Closed+=(s,e)=>{PreviewMouseDown-=closeOnOutside;Deactivated-=closeOnDeactivate;LocationChanged-=closeOnWindowChange;SizeChanged-=closeOnSizeChange;};
            // Unloaded also detaches the window handlers, so a picker discarded by a rebuild while
            // its popup is open leaves no listeners behind on the window.
            button.Click+=(s,e)=>popup.IsOpen=!popup.IsOpen;button.Unloaded+=(s,e)=>{PreviewMouseDown-=closeOnOutside;Deactivated-=closeOnDeactivate;LocationChanged-=closeOnWindowChange;SizeChanged-=closeOnSizeChange;};
            return new Grid{Children={button,popup}};
        }
        /// <summary>
        /// Walks up the visual (or, for content elements, logical) tree from node to ancestor.
        /// </summary>
        static bool IsDescendantOf(DependencyObject node,DependencyObject ancestor) {
            for(;node!=null&&ancestor!=null;node=node is Visual||node is System.Windows.Media.Media3D.Visual3D?VisualTreeHelper.GetParent(node):LogicalTreeHelper.GetParent(node))if(node==ancestor)return true;
            return false;
        }
        /// <summary>
        /// Builds the key under which a custom name is stored. A non-empty code is trimmed and
        /// upper-cased, so " ab12 " becomes "code:AB12" and names survive changes in case and
        /// spacing. Servers without a code fall back to an "id:" key.
        /// </summary>
        static string ServerPreferenceKey(Dictionary<string,object> server) {
            string code=V(server,"key_code","").Trim().ToUpperInvariant();
            return code=="" ? "id:"+V(server,"id",V(server,"server_ip","")) : "code:"+code;
        }
        /// <summary>
        /// Uses the stored custom name only when one exists for this server's key and is not blank.
        /// In every other case, including a null ServerNames, it shows the country.
        /// </summary>
        string ServerName(Dictionary<string,object> server) {
            string value;
            return settings.ServerNames!=null && settings.ServerNames.TryGetValue(ServerPreferenceKey(server),out value) && !string.IsNullOrWhiteSpace(value) ? value : Country(server);
        }
        /// <summary>
        /// Shows a modal dialog for a local server name. Save and reset share one closure, and
        /// Home() rebuilds the window only after a successful save.
        /// </summary>
        void RenameServer(Dictionary<string,object> server) {
            var dialog=new Window{Owner=this,Title="Название сервера",Width=360,SizeToContent=SizeToContent.Height,ResizeMode=ResizeMode.NoResize,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=Bg,Foreground=Text,ShowInTaskbar=false};
            var content=new StackPanel{Margin=new Thickness(20)};dialog.Content=content;
            content.Children.Add(T(V(server,"key_code","")+" · "+Country(server),14,Muted,null));
            var input=AuthTextField(content,"Ваше название",ServerName(server));input.MaxLength=40;
            content.Children.Add(T("Название сохраняется только на этом компьютере.",12,Muted,null));
            var error=T("",12,B("#FF7183"),null);content.Children.Add(error);
            Action<bool> save=reset=>{
                // Reset skips validation. A normal save rejects an empty name or any control
                // character, such as a line break or tab, and keeps the dialog open with the error
                // shown.
                string name=input.Text.Trim();if(!reset&&(name.Length==0||name.Any(char.IsControl))){error.Text="Введите название без переносов строк.";return;}
                // The edit is made on a copy of the dictionary, so on failure the untouched
                // previous reference can be restored. Reset removes the key, so ServerName falls
                // back to the country.
                var previous=settings.ServerNames;var updated=new Dictionary<string,string>(previous??new Dictionary<string,string>());var key=ServerPreferenceKey(server);
                if(reset)updated.Remove(key);else updated[key]=name;
                settings.ServerNames=updated;
                // Setting DialogResult closes the dialog with true. If saving throws, the
                // in-memory names are rolled back, and the exception message is shown in the
                // dialog.
                try{AppSettingsStore.Save(settings);dialog.DialogResult=true;}catch(Exception exception){settings.ServerNames=previous;error.Text="Не удалось сохранить: "+exception.Message;}
            };
            var save_button=Btn("Сохранить",Mint,(s,e)=>save(false),40);save_button.IsDefault=true;save_button.Margin=new Thickness(0,12,0,8);content.Children.Add(save_button);
            content.Children.Add(Btn("Вернуть исходное название",Card2,(s,e)=>save(true),38));
            var cancel=Btn("Отмена",Brushes.Transparent,(s,e)=>dialog.Close(),36);cancel.IsCancel=true;content.Children.Add(cancel);
            dialog.Loaded+=(s,e)=>{input.Focus();input.SelectAll();};
            // Cancel, closing the window or a failed save all return something other than true, so
            // the window is not rebuilt.
            if(dialog.ShowDialog()==true)Home();
        }
        Border StatsCard() {
            var grid=new Grid();for(int i=0;i<3;i++)grid.ColumnDefinitions.Add(new ColumnDefinition());
            // Expiry stays "Бессрочно" unless expires_at is present, non-null and parses as a
            // DateTimeOffset. A parsed value is converted to local time and formatted as day,
            // abbreviated month and year using Russian month names.
            string plan=selected==null?"—":V(selected,"plan_name",V(selected,"tariff","—")),expiry="Бессрочно";object raw;DateTimeOffset expires;if(selected!=null&&selected.TryGetValue("expires_at",out raw)&&raw!=null&&DateTimeOffset.TryParse(Convert.ToString(raw),out expires)){var d=expires.ToLocalTime();expiry=d.ToString("dd MMM yyyy",new CultureInfo("ru-RU"));}
            string[] names={"СЕРВЕР","ТАРИФ","ДО"},values={selected==null?"—":Display(selected),plan,expiry};
            for(int i=0;i<3;i++){var panel=new StackPanel{Margin=new Thickness(5,11,5,11),HorizontalAlignment=System.Windows.HorizontalAlignment.Center};
                var title=T(names[i],9,Muted,FontWeights.Bold);title.TextAlignment=TextAlignment.Center;title.HorizontalAlignment=System.Windows.HorizontalAlignment.Center;panel.Children.Add(title);
                var value=T(values[i],14,Text,FontWeights.Bold);value.Margin=new Thickness(0,10,0,0);value.TextAlignment=TextAlignment.Center;value.HorizontalAlignment=System.Windows.HorizontalAlignment.Center;panel.Children.Add(value);
                Grid.SetColumn(panel,i);grid.Children.Add(panel);
            }
            return Box(grid,Card,new CornerRadius(24),new Thickness(4));
        }
        Border ConnectionStatusCard() {
            // The named connection states are checked before the connected flag, so a "warning" or
            // "error" state wins even while connected is true.
            string status=connectionState=="switching"?"Выбор рабочего сервера…":connectionState=="connecting"||connectionState=="waiting"?"Запускаем VPN…":connectionState=="warning"?"VPN запущен":connectionState=="reconnecting"?"Восстанавливаем VPN-службу…":connectionState=="error"?"Соединение потеряно":connected?"Соединение защищено":"VPN не подключён";
            Brush color=connectionState=="switching"||connectionState=="connecting"||connectionState=="waiting"||connectionState=="reconnecting"?Orange:connectionState=="error"?B("#FF7183"):connected?Mint:Muted;
            var panel=new StackPanel();
            var top=new Grid();top.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(18)});top.ColumnDefinitions.Add(new ColumnDefinition());
            var dot=new Ellipse{Width=10,Height=10,Fill=color,HorizontalAlignment=System.Windows.HorizontalAlignment.Left,VerticalAlignment=System.Windows.VerticalAlignment.Center};
            // The dot pulses from 35% to full opacity over 850 ms each way, repeating forever.
            // This is driven by the reconnecting flag or the connecting, waiting and switching
            // states, while the colour comes from connectionState alone.
            if(reconnecting || connectionState=="connecting" || connectionState=="waiting" || connectionState=="switching")dot.BeginAnimation(UIElement.OpacityProperty,new DoubleAnimation(.35,1,TimeSpan.FromMilliseconds(850)){AutoReverse=true,RepeatBehavior=RepeatBehavior.Forever});
            top.Children.Add(dot);var statusText=T(status,15,Text,FontWeights.Bold);Grid.SetColumn(statusText,1);top.Children.Add(statusText);
            panel.Children.Add(top);
            var stats=new Grid{Margin=new Thickness(0,14,0,0)};for(int i=0;i<3;i++)stats.ColumnDefinitions.Add(new ColumnDefinition());
            // Time reads "—" until connected and connectedSince are both set. Traffic mode shows
            // "Раздельный" when split tunnelling is enabled and "Весь" otherwise.
            var titles=new[]{"ВРЕМЯ","ПРОТОКОЛ","ТРАФИК"};var values=new[]{connected&&connectedSince!=null?FormatElapsed(DateTime.Now-connectedSince.Value):"—",SelectedProtocolLabel(),split.Enabled?"Раздельный":"Весь"};
            for(int i=0;i<3;i++){var cell=new StackPanel{HorizontalAlignment=System.Windows.HorizontalAlignment.Center};
                var title=T(titles[i],9,Muted,FontWeights.Bold);title.HorizontalAlignment=System.Windows.HorizontalAlignment.Center;cell.Children.Add(title);
                var value=T(values[i],12,Text,FontWeights.SemiBold);value.Margin=new Thickness(0,7,0,0);value.HorizontalAlignment=System.Windows.HorizontalAlignment.Center;
                // The protocol and time text blocks are kept in fields, so UpdateProtocolLabel and
                // UpdateElapsed can change them in place.
                if(i==1){protocolValue=value;value.ToolTip="Версия профиля AWG из конфигурации сервера";}
                if(i==0)elapsedValue=value;
                cell.Children.Add(value);Grid.SetColumn(cell,i);stats.Children.Add(cell);
            }
            panel.Children.Add(stats);
            return Box(panel,Card,new CornerRadius(22),new Thickness(18,15,18,15));
        }
        /// <summary>
        /// Hours come from TotalHours and are not wrapped at 24, so 26 hours, 5 minutes and 9
        /// seconds format as "26:05:09".
        /// </summary>
        static string FormatElapsed(TimeSpan elapsed) {
            return ((int)elapsed.TotalHours).ToString("00")+":"+elapsed.Minutes.ToString("00")+":"+elapsed.Seconds.ToString("00");
        }
        /// <summary>
        /// When not connected, this writes "00:00:00", whereas the freshly built card shows "—".
        /// </summary>
        void UpdateElapsed() {
            if(elapsedValue!=null)elapsedValue.Text=connected&&connectedSince!=null?FormatElapsed(DateTime.Now-connectedSince.Value):"00:00:00";
        }
        /// <summary>
        /// Runtime configurations recognised by VlessProfile always count as routing all IPv6
        /// traffic. Otherwise, only the first AllowedIPs line is read.
        /// </summary>
        static bool ConfigurationRoutesAllIPv6(string config) {
            if(VlessProfile.IsRuntimeConfiguration(config))return true;
            var match=Regex.Match(config??"","(?im)^AllowedIPs\\s*=\\s*(.+)$");var allowed=match.Success?match.Groups[1].Value.Trim():"";
            return Regex.IsMatch(allowed,"(^|,\\s*)::/0(\\s*,|$)")||(Regex.IsMatch(allowed,"(^|,\\s*)::/1(\\s*,|$)")&&Regex.IsMatch(allowed,"(^|,\\s*)8000::/1(\\s*,|$)"));
        }
        void CopyLastErrorCode() {
            string code=Diagnostics.LastErrorCode;
            // A blank or missing code shows an information box instead of copying.
            if(String.IsNullOrWhiteSpace(code)){MessageBox.Show("Ошибки пока не зарегистрированы.","Диагностика",MessageBoxButton.OK,MessageBoxImage.Information);return;}
            try {
                // Clipboard access can throw, for example when another process holds the
                // clipboard, and that exception's message is shown in a plain message box.
                Clipboard.SetText(code);
                ShowToast("Код ошибки скопирован: "+code);
            } catch(Exception exception){
                MessageBox.Show(exception.Message);
            }
        }
        static string ConfigurationCacheKey(Dictionary<string,object> server) {
            // Joins id, config_version, server, key_code and server_ip with colons, so a change in
            // any of these fields produces a different cache key.
            return V(server,"id","")+":"+V(server,"config_version","1")+":"+V(server,"server","")+":"+V(server,"key_code","")+":"+V(server,"server_ip","");
        }
        /// <summary>
        /// Does nothing until ConnectionStatusCard has created the protocol text block.
        /// </summary>
        void UpdateProtocolLabel(){if(protocolValue!=null)protocolValue.Text=SelectedProtocolLabel();}
    }
}
