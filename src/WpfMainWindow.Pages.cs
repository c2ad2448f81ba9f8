/*
 * Builds the slide-up sheets for settings, issued access and diagnostics on top of the main
 * window, and runs the diagnostic actions they trigger. Every page starts from Overlay, which adds
 * a dimmed layer to root, puts a sheet in it and returns the layer with its scrollable content
 * StackPanel stored in Tag; each page casts Tag and appends its rows. Settings reads the current
 * settings object and the secure store, then saves the toggles through SaveSettingsAndRestart, and
 * it opens the other two pages. The diagnostics buttons disable themselves while their async work runs and
 * re-enable in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZentaTra {
    internal sealed partial class WpfMainWindow {
        /// <summary>
        /// The theme toggle takes effect at once through its Checked and Unchecked handlers; the
        /// other toggles only take effect when the save button stores them in the settings object.
        /// </summary>
        private void OpenSettings() {
            var overlay=Overlay("Настройки",690,true);
            var panel=(StackPanel)overlay.Tag;
            var appearance=T("ОФОРМЛЕНИЕ",10,Muted,System.Windows.FontWeights.Bold); appearance.Margin=new System.Windows.Thickness(2,10,0,8); panel.Children.Add(appearance);
            CheckBox lightCheck; var theme=SettingRow("◐","Светлая тема","Палитра обновлённого сайта",lightTheme,out lightCheck); theme.BorderThickness=new System.Windows.Thickness(0); panel.Children.Add(SettingsGroup(theme));
            lightCheck.Checked += (s,e)=>SwitchTheme(true);
            lightCheck.Unchecked += (s,e)=>SwitchTheme(false);
            var connect=T("СОЕДИНЕНИЕ",10,Muted,System.Windows.FontWeights.Bold); connect.Margin=new System.Windows.Thickness(2,16,0,8); panel.Children.Add(connect);
            // Slot 0 is filled with the theme checkbox here, and slots 1–5 are filled through the
            // out arguments below, so all six entries are set by the time the toggle template loop
            // runs over the array.
            CheckBox[] rowCheckBoxes={lightCheck,null,null,null,null,null};
            panel.Children.Add(SettingsGroup(
                SettingRow("↗","Автоподключение","Подключаться к последнему серверу при запуске",settings.AutoConnect,out rowCheckBoxes[1]),
                SettingRow("!","Kill Switch","Блокировать интернет при обрыве полного VPN-туннеля",settings.KillSwitch,out rowCheckBoxes[2])));
            var app=T("ПРИЛОЖЕНИЕ",10,Muted,System.Windows.FontWeights.Bold); app.Margin=new System.Windows.Thickness(2,16,0,8); panel.Children.Add(app);
            panel.Children.Add(SettingsGroup(
                SettingRow("W","Автозапуск Windows","Запускать после входа в систему",settings.AutoStart,out rowCheckBoxes[3]),
                SettingRow("▣","Запускать в трее","Не показывать окно после запуска",settings.StartMinimized,out rowCheckBoxes[4]),
                SettingRow("×","Закрывать в трей","Кнопка × не отключает VPN",settings.CloseToTray,out rowCheckBoxes[5])));
            // The display name is the third stored token when the array has at least three entries
            // and that entry is not blank; a null, short or blank result falls back to the generic
            // account label.
            var tokens=SecureStore.Load();
            var accountName=tokens!=null && tokens.Length>2 && !string.IsNullOrWhiteSpace(tokens[2])?tokens[2]:"Аккаунт ZentaTra";
            var account=T("АККАУНТ",10,Muted,System.Windows.FontWeights.Bold); account.Margin=new System.Windows.Thickness(2,16,0,8); panel.Children.Add(account);
            var accountGrid=new Grid(); accountGrid.ColumnDefinitions.Add(new ColumnDefinition{Width=new System.Windows.GridLength(46)}); accountGrid.ColumnDefinitions.Add(new ColumnDefinition()); accountGrid.ColumnDefinitions.Add(new ColumnDefinition{Width=new System.Windows.GridLength(92)});
            var avatar=Box(SettingsGlyph("P"),B("#1B3047"),new System.Windows.CornerRadius(11),new System.Windows.Thickness(0)); avatar.Width=34; avatar.Height=34; avatar.Margin=new System.Windows.Thickness(-6,0,0,0); accountGrid.Children.Add(avatar);
            var name=new StackPanel{VerticalAlignment=System.Windows.VerticalAlignment.Center}; name.Children.Add(T(accountName,13,Text,System.Windows.FontWeights.SemiBold));
            // The server count comes from AllAccountServers at the moment the page is built, so it
            // does not change until the page is opened again.
            var meta=T(AllAccountServers().Count+" доступных серверов",10.5,Muted); meta.Margin=new System.Windows.Thickness(0,3,0,0); name.Children.Add(meta); Grid.SetColumn(name,1); accountGrid.Children.Add(name);
            // Refresh waits for RefreshHomeCatalog, which shows its own notice or error, before it
            // closes the top overlay, so the sheet stays open during the network call.
            var refresh=Btn("Обновить",B("#203557"),async (s,e)=>{await RefreshHomeCatalog();CloseTopOverlay();},38); refresh.FontSize=12; Grid.SetColumn(refresh,2); accountGrid.Children.Add(refresh);
            var accountCard=Box(accountGrid,B("#0C1628"),new System.Windows.CornerRadius(18),new System.Windows.Thickness(12,11,10,11)); panel.Children.Add(accountCard);
            var help=T("ПОМОЩЬ",10,Muted,System.Windows.FontWeights.Bold); help.Margin=new System.Windows.Thickness(2,16,0,8); panel.Children.Add(help);
            var support=new StackPanel();
            var diagnostics=SettingsActionRow("⌁","Диагностика соединения","Проверка и восстановление сети",(s,e)=>OpenDiagnostics());
            // The informational version attribute is preferred; the assembly version number is
            // used only when that attribute is absent or blank.
            var informational=(System.Reflection.AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(System.Reflection.Assembly.GetExecutingAssembly(),typeof(System.Reflection.AssemblyInformationalVersionAttribute));
            var version=informational!=null && !string.IsNullOrWhiteSpace(informational.InformationalVersion)?informational.InformationalVersion:System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            var updates=SettingsActionRow("i","Обновления","Версия "+version,async(s,e)=>await CheckForUpdates(true)); updates.BorderThickness=new System.Windows.Thickness(0);
            support.Children.Add(diagnostics); support.Children.Add(updates); panel.Children.Add(Box(support,Card2,new System.Windows.CornerRadius(18),new System.Windows.Thickness(0)));
            // The five behaviour flags are saved from the toggles; the theme is saved by SwitchTheme.
            var save=Btn("Сохранить изменения",Mint,(s,e)=>SaveSettingsAndRestart(rowCheckBoxes[1],rowCheckBoxes[2],rowCheckBoxes[3],rowCheckBoxes[4],rowCheckBoxes[5]),46); save.Margin=new System.Windows.Thickness(0,16,0,0); panel.Children.Add(save);
            // The handler returns early unless the user confirms with OK.
            var signOut=Btn("Выйти из аккаунта",Brushes.Transparent,async(s,e)=>{
                if(MessageBox.Show("Отключить VPN и выйти из аккаунта?","ZentaTra",MessageBoxButton.OKCancel,MessageBoxImage.Warning)!=MessageBoxResult.OK)return;
                // Logout stops the tunnel, revokes the session, clears the stored tokens and opens
                // the sign-in form, where another account can be used.
                await Logout();
            },42); signOut.Foreground=B("#FF91A1"); signOut.Margin=new System.Windows.Thickness(0,5,0,0); panel.Children.Add(signOut);
            // This runs after every SettingRow call has filled its slot, so all six checkboxes,
            // the theme toggle included, get the same toggle template.
            foreach (var check in rowCheckBoxes) check.Template=ToggleTemplate(true);
            save.Height=40; save.FontSize=13; save.Template=ButtonTemplate(10); save.BorderBrush=B("#376F60"); save.BorderThickness=new System.Windows.Thickness(1);
            AnimatePrivacyButton(save,"#254D43","#306353","#C4E5DA","#E0F4EB");
            refresh.Template=ButtonTemplate(10); AnimatePrivacyButton(refresh,"#17263B","#193C38","#C4CFDF","#89D4BB");
            AnimatePrivacyButton(signOut,"#0D1729","#30232D","#C78F9C","#F095A0");
            var issuedAccess=SettingsActionRow("↗","Доступы с сайта","AWG-ключи и подписки VLESS",(s,e)=>OpenIssuedAccess()); issuedAccess.BorderThickness=new System.Windows.Thickness(0);
            // This row is inserted after the account card rather than appended, so it appears
            // between the account card and the help heading even though it is built last.
            panel.Children.Insert(panel.Children.IndexOf(accountCard)+1,issuedAccess);
        }
        private void OpenIssuedAccess(){
            Home();
            var overlay=Overlay("Доступы с сайта",690,true); var panel=(StackPanel)overlay.Tag;
            var access=api.AccountAccess;
            Button refresh=null;
            // The click handler is attached separately so the lambda can disable and re-enable the
            // same button.
            refresh=Btn("Обновить с сайта",Card2,null,40);
            // After RefreshHomeCatalog the page is rebuilt by calling OpenIssuedAccess again; the
            // finally block re-enables the button even if the refresh throws.
            refresh.Click += async (s,e)=>{refresh.IsEnabled=false;try{await RefreshHomeCatalog();OpenIssuedAccess();}finally{refresh.IsEnabled=true;}};
            panel.Children.Add(refresh);
            // The fetch time is shown only when the access data exists and has a timestamp,
            // converted to local time.
            if(access!=null && access.FetchedAt.HasValue){var fetched=T("Обновлено: "+access.FetchedAt.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),10,Muted); fetched.Margin=new System.Windows.Thickness(0,7,0,10); panel.Children.Add(fetched);}
            var awg=T("AWG",19,Text,System.Windows.FontWeights.Bold); awg.Margin=new System.Windows.Thickness(0,12,0,8); panel.Children.Add(awg);
            // The key list is built from the servers collection, not from the access object, so
            // keys can appear even when access is null.
            if(servers.Count==0) panel.Children.Add(T("Выданных AWG-ключей пока нет",12,Muted));
            foreach(var server in servers){
                var info=new StackPanel();
                info.Children.Add(T(Display(server),13,Text,System.Windows.FontWeights.SemiBold));
                info.Children.Add(T(AccountAccess.KeyDetails(server),11,Muted));
                // Keys that AccountAccess.AccessActive rejects still get a card, with an extra
                // warning line under the details.
                if(!AccountAccess.AccessActive(server)) info.Children.Add(T("Доступ неактивен",10,B("#FF91A1")));
                var card=Box(info,Card2,new System.Windows.CornerRadius(12),new System.Windows.Thickness(12,9,12,9)); card.Margin=new System.Windows.Thickness(0,0,0,6); panel.Children.Add(card);
            }
            var vless=T("VLESS",19,Text,System.Windows.FontWeights.Bold); vless.Margin=new System.Windows.Thickness(0,16,0,8); panel.Children.Add(vless);
            // Both checks return early, so a missing access object, a legacy server or disabled
            // subscriptions leave only a single notice under the subscriptions heading.
            if(access==null || access.LegacyServer){panel.Children.Add(T("Сайт пока не передаёт подписки VLESS",12,Muted));return;}
            if(!access.VlessEnabled){panel.Children.Add(T("VLESS пока доступен в тесте администратора",12,Muted));return;}
            if(access.VlessSubscriptions.Count==0) panel.Children.Add(T("Выданных подписок VLESS пока нет",12,Muted));
            // One serializer instance is reused to convert each subscription's nested server list.
            var serializer=new System.Web.Script.Serialization.JavaScriptSerializer();
            foreach(var subscription in access.VlessSubscriptions){
                var info=new StackPanel();
                DateTimeOffset expires;
                // The expiry is parsed with the invariant culture, and a value with no offset is
                // treated as UTC. A missing or unparseable value shows the still-being-prepared
                // heading instead of a date.
                var heading=DateTimeOffset.TryParse(V(subscription,"expires_at",""),System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.AssumeUniversal,out expires)?"Подписка до "+expires.ToLocalTime().ToString("dd.MM.yyyy"):"Подписка ещё готовится";
                info.Children.Add(T(heading,12,Text,System.Windows.FontWeights.SemiBold));
                var status=V(subscription,"status","pending");
                // Status "active" adds no suffix and "expired" adds the expired note. Any other
                // value, including the "pending" default passed in, adds the inactive note.
                info.Children.Add(T("Подключений: "+V(subscription,"connections","—")+(status=="active"?"":status=="expired"?" · срок истёк":" · неактивна"),10.5,Muted));
                object list;
                // Subscriptions without a "servers" entry, or with a null one, get a card with no
                // location lines.
                if(subscription.TryGetValue("servers",out list) && list!=null){
                    // Each list element is converted to a dictionary and shown as one line: the
                    // location, or the server when there is no location.
                    foreach(var location in serializer.ConvertToType<List<Dictionary<string,object>>>(list)){
                        var line=T(V(location,"location",V(location,"server","")),12,Text); line.Margin=new System.Windows.Thickness(0,7,0,0); info.Children.Add(line);
                    }
                }
                var card=Box(info,Card2,new System.Windows.CornerRadius(12),new System.Windows.Thickness(12)); card.Margin=new System.Windows.Thickness(0,0,0,8); panel.Children.Add(card);
            }
        }
        private void OpenDiagnostics(){
            var overlay=Overlay("Диагностика",610,true); var panel=(StackPanel)overlay.Tag;
            // Children[0] is the subtitle just added, because the panel returned by Overlay starts
            // empty.
            panel.Children.Add(T("Проверка соединения и восстановление сети",11,Muted)); ((TextBlock)panel.Children[0]).Margin=new System.Windows.Thickness(2,6,0,16);
            var test=Btn("Проверить соединение",Card2,null,44); panel.Children.Add(test);
            var repair=Btn("Восстановить интернет",Card2,null,44); repair.Margin=new System.Windows.Thickness(0,8,0,0); panel.Children.Add(repair);
            var reports=T("ОТЧЁТЫ",10,Muted,System.Windows.FontWeights.Bold); reports.Margin=new System.Windows.Thickness(2,18,0,8); panel.Children.Add(reports);
            // The sender is cast back to the button so it can be disabled for the length of report
            // generation.
            var generateReport=Btn("Сохранить отчёт диагностики",Card2,async(s,e)=>{
                var button=(Button)s;
                button.IsEnabled=false;
                try{
                    var path=await SaveDiagnosticReportToDesktop();
                    ShowToast("Отчёт сохранён на рабочий стол");
                    // Failing to open Explorer is logged under its own key and caught here, so it
                    // does not trigger the report-failure dialog after the report was already
                    // saved.
                    try{System.Diagnostics.Process.Start("explorer.exe","/select,\""+path+"\"");}catch(Exception openError){Diagnostics.Write("WPF.DiagnosticReport.Open",openError);}
                }catch(Exception reportError){
                    Diagnostics.Write("WPF.DiagnosticReport",reportError);
                    MessageBox.Show("Не удалось сформировать отчёт. Проверьте доступ к папке рабочего стола.","ZentaTra",MessageBoxButton.OK,MessageBoxImage.Warning);
                }finally{button.IsEnabled=true;}
            },44); panel.Children.Add(generateReport);
            var copyCode=Btn("Скопировать код ошибки",Card2,(s,e)=>CopyLastErrorCode(),44);copyCode.Margin=new System.Windows.Thickness(0,8,0,0);panel.Children.Add(copyCode);
            // The log folder and a placeholder file (UTF-8 without BOM) are created first, so
            // Notepad always has an existing file to open; any exception is shown as its message.
            var openLog=Btn("Открыть журнал приложения",Card2,(s,e)=>{try{var folder=System.IO.Path.GetDirectoryName(Diagnostics.FilePath);System.IO.Directory.CreateDirectory(folder);if(!System.IO.File.Exists(Diagnostics.FilePath))System.IO.File.WriteAllText(Diagnostics.FilePath,"Ошибок пока не зарегистрировано."+Environment.NewLine,new System.Text.UTF8Encoding(false));System.Diagnostics.Process.Start("notepad.exe",Diagnostics.FilePath);}catch(Exception error){MessageBox.Show(error.Message);}},44);openLog.Margin=new System.Windows.Thickness(0,8,0,0);panel.Children.Add(openLog);
            // The test and repair handlers are attached after all buttons are built, and each
            // receives its own button so the method can disable it during the run.
            test.Click += async (s,e)=>await TestConnection(test); repair.Click += async (s,e)=>await RepairNetworkButton(repair);
        }
        private async System.Threading.Tasks.Task RunConnectionTest(Button button){
            button.IsEnabled=false;
            // The public info is trimmed and parsed as a JSON object. If that works, the message
            // lists IP, country (country_name, else country), a city line only when a city is
            // present, and ISP (organization, else isp). If parsing fails or yields no object, the
            // raw text is shown, or "IP: —" when it is blank. A parse error is logged but does not
            // abort, and the ping is awaited while the message text is being built.
            try{ShowToast("Checking");var info=await ExternalAddress("https://v4.ident.me");string parsed=null,text=((info??"")+"").Trim();try{var obj=new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(text)as System.Collections.Generic.Dictionary<string,object>;if(obj!=null)parsed="IP: "+V(obj,"ip","—")+Environment.NewLine+"Country: "+V(obj,"country_name",V(obj,"country","—"))+(V(obj,"city","")==""?"":Environment.NewLine+"City: "+V(obj,"city",""))+Environment.NewLine+"ISP: "+V(obj,"organization",V(obj,"isp","—"));}catch(Exception parseError){Diagnostics.Write("WPF.PublicInfo.Parse",parseError);}MessageBox.Show((string.IsNullOrWhiteSpace(parsed)?(string.IsNullOrWhiteSpace(text)?"IP: —":text):parsed)+Environment.NewLine+Environment.NewLine+"Ping: "+(selected==null?-1:await MeasureServerLatency(selected,true))+" ms","Диагностика сети");}
            catch(Exception error){Diagnostics.Write("WPF.Diagnostics.PublicInfo",error);MessageBox.Show("Не удалось выполнить диагностику. Код ошибки: "+Diagnostics.LastErrorCode+Environment.NewLine+"Журнал: "+Diagnostics.FilePath,"ZentaTra",MessageBoxButton.OK,MessageBoxImage.Warning);}
            finally{button.IsEnabled=true;}
        }
        /// <summary>
        /// Whether repair succeeds or fails, the state ends as Disconnected and the status is
        /// rebuilt, so the UI never stays stuck in Disconnecting.
        /// </summary>
        private async System.Threading.Tasks.Task RepairInternet(Button button){
            button.IsEnabled=false;
            try{
                // When the tunnel is not running, Disconnect is still awaited. When it is running,
                // only the state is set to Disconnecting and no disconnect call is made here.
                if(!connected) await System.Threading.Tasks.Task.Run(()=>tunnel.Disconnect());
                else connectionState="disconnecting";
                RefreshHomeConnectionStatus();
                var repaired=await System.Threading.Tasks.Task.Run(()=>tunnel.RepairNetwork());var result="Служба остановлена: "+(repaired.ServiceStopped?"да":"нет")+"; DNS-кэш очищен: "+(repaired.DnsCacheFlushed?"да":"нет");
                // The repair result text is logged and then shown in full in the dialog.
                Diagnostics.Write("WPF.RepairInternet.Result",result);
                connectionState="disconnected";
                RefreshHomeConnectionStatus();
                ShowToast("Готово. Рекомендуется перезагрузка Windows");
                MessageBox.Show(result+Environment.NewLine+Environment.NewLine+"После перезагрузки проверьте соединение.","ZentaTra",MessageBoxButton.OK,MessageBoxImage.Information);
            }catch(Exception error){
                Diagnostics.Write("WPF.RepairInternet",error);
                connectionState="disconnected";
                RefreshHomeConnectionStatus();
                ShowToast("Не удалось выполнить восстановление");
                MessageBox.Show("Не удалось выполнить автоматическое восстановление. Не перезагружайте систему вслепую: проверьте, отключены ли VPN и работает ли доступ к интернету. Код ошибки: "+Diagnostics.LastErrorCode,"ZentaTra",MessageBoxButton.OK,MessageBoxImage.Warning);
            }finally{button.IsEnabled=true;}
        }
        /// <summary>
        /// The layer is added to root at z-index 50 with a translucent scrim that follows the
        /// current theme. Its close button removes this exact layer, which lets sheets stack on top
        /// of one another. The content StackPanel is returned through Tag, so every caller must
        /// cast Tag to StackPanel.
        /// </summary>
        private System.Windows.Controls.Grid Overlay(string title,double height,bool scrollable=false){
            var overlay=new Grid{Background=new SolidColorBrush(lightTheme?Color.FromArgb(225,245,243,235):Color.FromArgb(225,9,19,15))}; root.Children.Add(overlay); Panel.SetZIndex(overlay,50);
            var content=new Grid();
            content.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            content.RowDefinitions.Add(new RowDefinition());
            var header=new Grid{Margin=new System.Windows.Thickness(0,0,0,10)};
            var title_text=T(title,22,Text,System.Windows.FontWeights.Bold);
            title_text.Margin=new System.Windows.Thickness(0,0,48,0);
            header.Children.Add(title_text);
            var close=IconButton("M3,3 L12,12 M12,3 L3,12",B("#182A47"),Text,36,(s,e)=>root.Children.Remove(overlay));
            close.HorizontalAlignment=System.Windows.HorizontalAlignment.Right;
            header.Children.Add(close);
            content.Children.Add(header);
            // The scrollable flag only adds a 4-pixel right margin beside the scrollbar; the
            // ScrollViewer is always created.
            var panel=new StackPanel{Margin=new System.Windows.Thickness(0,0,scrollable?4:0,0)}; overlay.Tag=panel;
            var scroll=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,PanningMode=PanningMode.VerticalOnly,CanContentScroll=false};
            scroll.Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)]=DarkScrollBarStyle();
            System.Windows.UIElement scrollElement = scroll;
            Grid.SetRow(scroll,1);
            content.Children.Add(scrollElement);
            // The sheet keeps its requested height but is capped at the layer height minus 20,
            // which matches its 10-pixel margin on each side. For example, a 690-tall sheet in a
            // 600-tall window is capped to 580 and scrolls its content.
            var sheet=Box(content,Card,new System.Windows.CornerRadius(26),new System.Windows.Thickness(20)); sheet.Height=height; sheet.Margin=new System.Windows.Thickness(10); sheet.VerticalAlignment=System.Windows.VerticalAlignment.Bottom; overlay.SizeChanged += (s,e)=>sheet.MaxHeight=Math.Max(0,overlay.ActualHeight-20); overlay.Children.Add(sheet);
            // The sheet starts height+30 below its place (720 for a height of 690) and slides up
            // to 0 over 280 ms with an ease-out curve.
            var slide=new System.Windows.Media.TranslateTransform(0,height+30); sheet.RenderTransform=slide; slide.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,new System.Windows.Media.Animation.DoubleAnimation(0,System.TimeSpan.FromMilliseconds(280)){EasingFunction=new System.Windows.Media.Animation.CubicEase{EasingMode=System.Windows.Media.Animation.EasingMode.EaseOut}});
            return overlay;
        }
    }
}
