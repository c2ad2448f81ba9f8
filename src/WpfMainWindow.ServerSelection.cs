/*
 * Drives the main window's connection lifecycle through shared fields: selected, connected,
 * connectionState, changingConnection, reconnecting, tunnelReadyChecks and snapshotFailureCount.
 * SelectServer stops a running tunnel and connects the chosen server through ConnectAsync, and
 * TryRestoreRunningVless adopts a VLESS tunnel left running. The changingConnection and
 * reconnecting flags are the shared guard: each entry point returns early or skips work while
 * either is set, so connection changes do not interleave. The chosen server is saved through
 * RememberServer, and the rest of the code builds the account overlay and the settings rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using MessageBox = System.Windows.MessageBox;
using Clipboard = System.Windows.Clipboard;
using Application = System.Windows.Application;

namespace ZentaTra
{
    internal sealed partial class WpfMainWindow : Window
    {
        /// <summary>
        /// Reads the cached configuration only when its task has already run to completion, so
        /// Result never blocks the UI thread. A pending, faulted or missing entry gives the
        /// placeholder label. VLESS servers are labelled without any configuration.
        /// </summary>
        private string SelectedProtocolLabel()
        {
            if(selected==null) return "AWG —";
            if(VlessProfile.IsVless(selected)) return "VLESS / REALITY";
            Task<string> cached;
            if(configurationCache!=null && configurationCache.TryGetValue(ConfigurationCacheKey(selected),out cached) && cached.Status==TaskStatus.RanToCompletion)
                return ConfigurationProtocolLabel(cached.Result);
            return "AWG …";
        }

        /// <summary>
        /// Labels an INI-style configuration by which keys appear in its [Interface] section. The
        /// newest feature is checked first, so a config with both 2.0 and 1.0 keys is labelled 2.0.
        /// Null input is treated as empty text and gives the placeholder label.
        /// </summary>
        private static string ConfigurationProtocolLabel(string config)
        {
            var parameters=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            bool inInterface=false;
            foreach(var raw in (config??"").Split('\n')){
                // Text after the first '#' or ';' is dropped before trimming, so "Jc = 4 # note"
                // becomes "Jc = 4".
                string line=raw.Split('#',';')[0].Trim();
                // Every section header resets inInterface, so keys from [Peer] or any other
                // section never reach the dictionary. The header comparison ignores case.
                if(line.StartsWith("[")){inInterface=line.Equals("[Interface]",StringComparison.OrdinalIgnoreCase);continue;}
                int pos=line.IndexOf('=');
                // pos>0 skips lines without '=' and lines with nothing before it. A repeated key
                // keeps its last value, and keys compare case-insensitively through the
                // dictionary's comparer.
                if(inInterface && pos>0) parameters[line.Substring(0,pos).Trim()]=line.Substring(pos+1).Trim();
            }
            string value;
            if(parameters.TryGetValue("HeaderProtectionKey",out value) && value!="") return "AWG 3.x";
            // H1 to H4 count towards 2.0 only when the value is a numeric range such as "100 -
            // 200". A single number like "100" falls through to the later checks.
            if(new[]{"S3","S4"}.Any(k=>parameters.TryGetValue(k,out value) && value!="") ||
               new[]{"H1","H2","H3","H4"}.Any(k=>parameters.TryGetValue(k,out value) && System.Text.RegularExpressions.Regex.IsMatch(value,@"^\d+\s*-\s*\d+$"))) return "AWG 2.0";
            if(new[]{"I1","I2","I3","I4","I5"}.Any(k=>parameters.TryGetValue(k,out value) && value!="")) return "AWG 1.5";
            // Unlike the checks above, this one needs only the key to be present, even with an
            // empty value.
            if(new[]{"Jc","Jmin","Jmax","S1","S2","H1","H2","H3","H4"}.Any(k=>parameters.ContainsKey(k))) return "AWG 1.0";
            return "AWG —";
        }

        /// <summary>
        /// Picks the remembered server by exact, case-sensitive id match. Without one it takes the
        /// first server with active access, then the first server of any kind; with no servers the
        /// result is null. The pick is written back as the remembered server, so a fallback becomes
        /// the choice on the next start.
        /// </summary>
        private Dictionary<string,object> RememberedServerOrFirst()
        {
            string rememberedId=settings.LastServerId??"";
            var accountServers=AllAccountServers();
            var found=rememberedId==""?null:accountServers.FirstOrDefault(s=>string.Equals(V(s,"id",""),rememberedId,StringComparison.Ordinal));
            var result=found ?? accountServers.FirstOrDefault(s=>AccountAccess.AccessActive(s)) ?? accountServers.FirstOrDefault();
            RememberServer(result);
            return result;
        }

        private void RememberServer(Dictionary<string,object> server)
        {
            string id=V(server,"id","");
            // An empty id, or the id already stored, returns before any disk write, so selecting
            // the same server again costs nothing. If the save fails, the error is logged and the
            // in-memory id still holds the new value.
            if(id=="" || string.Equals(settings.LastServerId,id,StringComparison.Ordinal)) return;
            settings.LastServerId=id;
            try{AppSettingsStore.Save(settings);}catch(Exception ex){Diagnostics.Write("Save last server",ex);}
        }

        private bool TryRestoreRunningVless(TunnelSnapshot snapshot)
        {
            // Treats a running, verified VLESS tunnel as this window's connection when its
            // endpoint IP matches a VLESS account server with active access.
            if(changingConnection || reconnecting || snapshot==null || !snapshot.Running || !snapshot.IsVless || !snapshot.VerifiedReady) return false;
            var candidates=AllAccountServers()
                .Where(s=>VlessProfile.IsVless(s) &&
                          AccountAccess.AccessActive(s) &&
                          V(s,"server_ip","")==snapshot.EndpointIP)
                .ToList();
            // The currently selected server wins if it is among the matches. Otherwise the match
            // must be unique: two servers sharing the endpoint IP, with neither selected, leave
            // the state untouched and return false.
            var match=selected!=null ? candidates.FirstOrDefault(s=>V(s,"id","")==V(selected,"id","")) : null;
            if(match==null && candidates.Count==1) match=candidates[0];
            if(match==null) return false;
            selected=match;
            connected=true;
            connectedSince=DateTime.Now;
            connectionState="connected";
            snapshotFailureCount=0;
            // The readiness counter starts again from 0. If the tunnel stops before the monitor
            // sees it running again, recovery reports that the tunnel never started.
            tunnelReadyChecks=0;
            return true;
        }

        private bool ApplyUpdatedServers(List<Dictionary<string,object>> updated)
        {
            // With no session the list is ignored and false is returned.
            if(!sessionReady) return false;
            servers=updated;
            // During a connection change only the list is replaced, so the operation in progress
            // keeps its server object.
            if(changingConnection || reconnecting) return true;
            string id=selected==null?"":V(selected,"id","");
            // Looks up the selected server by id in the new list so that selected points at the
            // fresh dictionary. If the server is gone, a connected window keeps the old object,
            // while a disconnected one falls back to the remembered or first server.
            selected=AllAccountServers().FirstOrDefault(s=>V(s,"id","")==id) ?? (connected?selected:RememberedServerOrFirst());
            return true;
        }

        private async Task LogoutSession()
        {
            // The tunnel stops first if connected. Then all session state is cleared, the session
            // is revoked and the stored credentials are removed.
            if(connected){try{await Task.Run(()=>tunnel.Disconnect());}catch(Exception){}}
            sessionReady=false;servers=new List<Dictionary<string,object>>();selected=null;changingConnection=false;reconnecting=false;
            try{await api.Logout();}catch(Exception ex){Diagnostics.Write("Logout",ex);}
            SecureStore.Clear();
            Login();
        }

        private async Task SelectServer(Dictionary<string,object> value)
        {
            // Choosing a server while connected is a switch. changingConnection is held for the
            // whole switch so the monitor, recovery and Toggle stay out while the old tunnel stops
            // and the new one starts. While disconnected, choosing a server also connects, under the
            // same flag; a choice made while another change or a recovery runs is ignored.
            if(changingConnection||reconnecting) return;
            bool switchConnection=connected;
            changingConnection=true;
            var accessLabel=FindName("subLabel") as TextBlock;
            var accessBar=FindName("subBar") as ProgressBar;
            if(accessLabel!=null) accessLabel.Text="Доступы · …";
            if(accessBar!=null) {accessBar.Maximum=100;accessBar.Value=0;}
            try
            {
                // A server without active access is refused with its access message, and the
                // server list is shown again. Any current connection keeps running.
                if(!AccountAccess.AccessActive(value))
                {
                    MessageBox.Show(VlessProfile.IsVless(value)?"Подписка VLESS неактивна или истекла.":"Срок ключа истёк или доступ приостановлен. Обновите список и продлите ключ на сайте.","ZentaTra");
                    RefreshServers();
                    return;
                }
                if(switchConnection)
                {
                    await Task.Run(()=>tunnel.Disconnect());
                    connected=false;
                    connectedSince=null;
                    connectionState="disconnected";
                    Home();
                }
                selected=value;
                RememberServer(value);
                Home();
                // The error box appears only when switching; a choice made while disconnected
                // connects without a message.
                bool started=await ConnectAsync(switchConnection);
                if(switchConnection && !started)
                {
                    selected=value;
                    Home();
                }
            }
            catch(Exception ex)
            {
                // Errors from stopping the old tunnel also land here and leave the window
                // disconnected.
                connected=false;
                connectedSince=null;
                connectionState="disconnected";
                Home();
                MessageBox.Show("Не удалось переключить сервер:\n\n"+ex.Message,"ZentaTra");
            }
            finally
            {
                changingConnection=false;
            }
        }

        private void Account()
        {
            Home();
            // The account overlay shows the size of the current server list. Its button runs
            // Logout, which returns to the login screen.
            var overlay=Overlay("Аккаунт",350);var card=(StackPanel)overlay.Tag;
            card.Children.Add(T("ZentaTra Pro",24,Text,System.Windows.FontWeights.Bold));
            card.Children.Add(T("Серверов в аккаунте: "+servers.Count,14,Muted));
            var exit=Btn("Выйти из аккаунта",Card2,async delegate{await Logout();},46);exit.Margin=new Thickness(0,24,0,0);
            card.Children.Add(exit);
        }
        private static ControlTemplate ToggleTemplate(bool subdued=false)
        {
            // Builds a switch look for a CheckBox: a 42x24 rounded track holding an 18-pixel
            // thumb. When IsChecked is true, a trigger recolours the track and moves the thumb to
            // the right, reaching both parts by their names "track" and "thumb". subdued swaps in
            // muted thumb and checked-track colours.
            var track=new FrameworkElementFactory(typeof(Border));
            track.Name="track";track.SetValue(FrameworkElement.WidthProperty,42.0);track.SetValue(FrameworkElement.HeightProperty,24.0);track.SetValue(Border.CornerRadiusProperty,new CornerRadius(12));track.SetValue(Border.BackgroundProperty,B("#43546F"));
            var thumb=new FrameworkElementFactory(typeof(Border));
            thumb.Name="thumb";thumb.SetValue(FrameworkElement.WidthProperty,18.0);thumb.SetValue(FrameworkElement.HeightProperty,18.0);thumb.SetValue(Border.CornerRadiusProperty,new CornerRadius(9));thumb.SetValue(Border.BackgroundProperty,Text);thumb.SetValue(FrameworkElement.HorizontalAlignmentProperty,HorizontalAlignment.Left);thumb.SetValue(FrameworkElement.VerticalAlignmentProperty,VerticalAlignment.Center);thumb.SetValue(FrameworkElement.MarginProperty,new Thickness(3,0,3,0));
            track.AppendChild(thumb);
            // Runs after the default thumb colour is set, so in subdued mode it replaces that
            // colour.
            if(subdued)thumb.SetValue(Border.BackgroundProperty,B("#B9DAD2"));
            var template=new ControlTemplate(typeof(CheckBox)){VisualTree=track};
            var checkedState=new Trigger{Property=System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,Value=true};
            checkedState.Setters.Add(new Setter(Border.BackgroundProperty,subdued?B("#326C60"):Mint,"track"));
            checkedState.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty,HorizontalAlignment.Right,"thumb"));
            template.Triggers.Add(checkedState);return template;
        }
        /// <summary>
        /// Creates a settings switch with the non-subdued template. This overload with a bool
        /// differs from the parameterless Toggle, which connects and disconnects.
        /// </summary>
        private static CheckBox Toggle(bool value){return new CheckBox{IsChecked=value,Width=42,Height=24,HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Center,Cursor=System.Windows.Input.Cursors.Hand,Template=ToggleTemplate()};}
        private static TextBlock SettingsGlyph(string glyph)
        {
            return new TextBlock{Text=glyph,Width=34,Height=34,FontSize=15,FontWeight=FontWeights.SemiBold,Foreground=B("#8DBEB0"),Background=Brushes.Transparent,TextAlignment=TextAlignment.Center,Padding=new Thickness(0,7,0,0),VerticalAlignment=VerticalAlignment.Center};
        }
        private Border SettingRow(string glyph,string title,string subtitle,bool value,out CheckBox check)
        {
            // Columns are 46 px for the icon, the remaining width for the text and 52 px for the
            // switch. The negative left margin shifts the icon into the row padding.
            var grid=new Grid();grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(46)});grid.ColumnDefinitions.Add(new ColumnDefinition());grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(52)});
            var icon=Box(SettingsGlyph(glyph),B("#1B3047"),new CornerRadius(11),new Thickness(0));icon.Width=34;icon.Height=34;icon.Margin=new Thickness(-6,0,0,0);icon.VerticalAlignment=VerticalAlignment.Center;grid.Children.Add(icon);
            var copy=new StackPanel{VerticalAlignment=VerticalAlignment.Center};copy.Children.Add(T(title,13,Text,FontWeights.SemiBold));
            var detail=T(subtitle,10.5,Muted);detail.Margin=new Thickness(0,3,0,0);copy.Children.Add(detail);Grid.SetColumn(copy,1);grid.Children.Add(copy);
            // The CheckBox is handed out so the caller can read and watch it, while only the row
            // Border is returned.
            check=Toggle(value);Grid.SetColumn(check,2);grid.Children.Add(check);
            // Every row gets a bottom divider; SettingsGroup removes it from the last row.
            var row=Box(grid,Brushes.Transparent,new CornerRadius(0),new Thickness(12,10,8,10));row.MinHeight=62;row.BorderBrush=B("#293B59");row.BorderThickness=new Thickness(0,0,0,1);return row;
        }
        private Border SettingsGroup(params Border[] rows)
        {
            // Removes the divider from the last row so lines appear only between rows. This
            // changes the Border objects passed in. Zero rows give an empty card.
            var panel=new StackPanel();for(int i=0;i<rows.Length;i++){if(i==rows.Length-1)rows[i].BorderThickness=new Thickness(0);panel.Children.Add(rows[i]);}
            return Box(panel,Card2,new CornerRadius(18),new Thickness(0));
        }
        private Button SettingsActionRow(string glyph,string title,string subtitle,RoutedEventHandler click)
        {
            // Uses the same icon and text layout as SettingRow, with a chevron column instead of a
            // switch, wrapped in a clickable Button.
            var grid=new Grid();grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(46)});grid.ColumnDefinitions.Add(new ColumnDefinition());grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(24)});
            var icon=Box(SettingsGlyph(glyph),B("#1B3047"),new CornerRadius(11),new Thickness(0));icon.Width=34;icon.Height=34;icon.Margin=new Thickness(-6,0,0,0);grid.Children.Add(icon);
            var copy=new StackPanel{VerticalAlignment=VerticalAlignment.Center};copy.Children.Add(T(title,13,Text,FontWeights.SemiBold));
            // A blank subtitle adds no second line, so a title-only row centres its title
            // vertically.
            if(!string.IsNullOrWhiteSpace(subtitle)){var detail=T(subtitle,10.5,Muted);detail.Margin=new Thickness(0,3,0,0);copy.Children.Add(detail);}
            Grid.SetColumn(copy,1);grid.Children.Add(copy);var arrow=T("›",22,Muted,FontWeights.Normal);arrow.HorizontalAlignment=HorizontalAlignment.Center;Grid.SetColumn(arrow,2);grid.Children.Add(arrow);
            var button=new Button{Content=grid,MinHeight=62,Padding=new Thickness(12,10,8,10),Background=Brushes.Transparent,Foreground=Text,BorderBrush=B("#293B59"),BorderThickness=new Thickness(0,0,0,1),HorizontalContentAlignment=HorizontalAlignment.Stretch,Cursor=System.Windows.Input.Cursors.Hand,Template=ButtonTemplate(0)};
            // The click handler is attached only when one is given.
            if(click!=null)button.Click+=click;return button;
        }
    }
}
