/*
 * Drives the main window's connection lifecycle through shared fields: selected, connected,
 * connectionState, changingConnection, reconnecting, tunnelReadyChecks and snapshotFailureCount.
 * Toggle and SelectServer start or stop a tunnel through ConnectSelectedServer. MonitorTunnel
 * reads tunnel snapshots every five seconds and passes failures to RecoverTunnel, which retries
 * servers on a growing delay schedule. The changingConnection and reconnecting flags are the
 * shared guard: each entry point returns early or skips work while either is set, so connection
 * changes do not interleave. The chosen server is saved through RememberServer, and the rest of
 * the code builds the account overlay and the settings rows.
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

        private async Task RefreshServerAvailability()
        {
            // Skipped when there is no session or a connection change is running, so the server
            // list is not swapped under a connect or a recovery. A failed request is only logged,
            // and the previous list and screen stay as they were.
            if(!sessionReady || changingConnection || reconnecting) return;
            try
            {
                var updated=await Server<List<Dictionary<string,object>>>("availability");
                ApplyUpdatedServers(updated);
                Home();
            }
            catch(Exception ex)
            {
                Diagnostics.Write("Refresh server availability",ex);
            }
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

        private async Task<bool> ConnectSelectedServer(bool showError=true)
        {
            // Steps run in a fixed order: fetch the configuration, start the tunnel, start the
            // agent, apply DNS. The connected fields are set only after all of them succeed. Any
            // exception leaves connected false and the state "failed". showError only decides
            // whether a message box appears, which lets recovery call this silently.
            if(server==null || selected==null)return false;
            if(!AccountAccess.AccessActive(selected))
            {
                if(showError)MessageBox.Show("Доступ к выбранному серверу истёк.",ProductName);
                return false;
            }
            if(connected){connected=false;}
            try
            {
                var config=await GetServerConfiguration();
                if(VlessProfile.IsVless(selected))
                {
                    // VLESS starts with a null path. Other servers first have their configuration
                    // turned into a file path on a thread-pool thread, which keeps that work off
                    // the UI thread.
                    await tunnel.Start(null,V(selected,"name",""));
                }
                else
                {
                    string path=await Task.Run(()=>ConfigurationPath(config));
                    await tunnel.Start(path,V(selected,"name",""));
                }
                await tunnelMgr.StartAgent(dnsEncryptedProvider);
                await ApplyDns();
                connected = true;
                connectedSince=DateTime.Now;
                connectionState="connected";
                snapshotFailureCount=0;
                // A value of 10 marks the tunnel as fully ready. The monitor then reports a later
                // stop as "stopped" rather than "never started", and Toggle colours the delay dot
                // green only at 10 or above.
                tunnelReadyChecks=10;
                // Usage polling and diagnostics reporting each have their own catch, so a failure
                // in either cannot undo a connection that already succeeded.
                try{await UsageCapabilitiesPoller.Poll();}catch(Exception ex){Diagnostics.Write("Usage capabilities",ex);}
                try{await RemoteDiagnostics.ReportAsync("Connected", null, SelectedProtocolLabel()+" verified");}catch(Exception){}
                Home();
                return true;
            }
            catch(Exception ex)
            {
                connected=false;connectionState="failed";
                if(showError)MessageBox.Show("Не удалось подключить VPN:\n\n"+ex.Message,ProductName);
                return false;
            }
        }

        private async Task MonitorTunnel()
        {
            // The loop runs while the session lasts. Its five-second pause is made of one-second
            // waits that check sessionReady, so logout ends the loop within about a second.
            while(sessionReady)
            {
                try
                {
                    // Without a connection change in progress, the snapshot drives the state.
                    // During a change, only a connected session is checked, and a bad snapshot
                    // just raises the failure count.
                    bool operationInProgress=changingConnection || reconnecting;
                    if(!operationInProgress)
                    {
                        var snapshot=await TunnelManager.Snapshot();
                        if(TryRestoreRunningVless(snapshot)) Home();
                        if(connected)
                        {
                            // While connected, each running snapshot adds one to readiness, up to
                            // 10. A stop with readiness still 0 is reported as a tunnel that never
                            // started; any other stop is reported as a stopped tunnel.
                            if(snapshot.Running) {snapshotFailureCount=0;if(tunnelReadyChecks<10)tunnelReadyChecks++;connectionState="connected";}
                            else if(tunnelReadyChecks==0) RecoverTunnel("Туннель не стартовал после ожидания",snapshot);
                            else RecoverTunnel("Туннель остановился",snapshot);
                        }
                        else if(snapshot.Running)
                        {
                            // A tunnel running while the window is disconnected is handled in two
                            // ways. At readiness 10 it is passed to recovery. Below 10 the counter
                            // advances and the tunnel is stopped, with changingConnection held so
                            // other entry points stay out. A tunnel that keeps reappearing reaches
                            // 10 after enough passes.
                            snapshotFailureCount=0;
                            if(tunnelReadyChecks==10) RecoverTunnel("Обнаружен чужой туннель zentatra0",snapshot);
                            else if(tunnelReadyChecks<10) {tunnelReadyChecks++;changingConnection=true;try{await tunnel.Stop();}catch(Exception ex){Diagnostics.Write("Clear startup race",ex);}finally{changingConnection=false;}}
                        }
                        else if(connectionState=="reconnecting")
                        {
                            // The state says reconnecting, but nothing is connected or running, so
                            // recovery is started again.
                            RecoverTunnel("Туннель остановился",snapshot);
                        }
                    }
                    else if(connected)
                    {
                        var snapshot=await TunnelManager.Snapshot();
                        // The tunnel counts as suspect when it reports a fault, is not running,
                        // or, for non-VLESS, runs under a service name other than the current
                        // tunnel's. Setting the count to 2 means one failed snapshot after the
                        // change ends reaches the threshold of 3.
                        if(snapshot.Fault!="" || !snapshot.Running || (!snapshot.IsVless && !string.Equals(snapshot.ServiceName,tunnel.CurrentTunnelName,StringComparison.OrdinalIgnoreCase)))
                            snapshotFailureCount=2;
                        else if(snapshot.IsVless) Diagnostics.Write("VLESS metrics",new Exception(snapshot.ProcessCpuPercent+"/"+snapshot.NativeSocksCpuPercent+"/"+snapshot.XrayCpuPercent+"/"+snapshot.SystemCpuPercent+"/"+snapshot.ProcessPrivateBytes+"/"+snapshot.NativeSocksPrivateBytes+"/"+snapshot.XrayPrivateBytes));
                    }
                }
                catch(Exception)
                {
                    // Snapshot errors count only for a connected session outside a connection
                    // change. The third error without a running snapshot in between starts
                    // recovery, because every running snapshot resets the count to 0.
                    if(connected && !(changingConnection || reconnecting))
                    {
                        snapshotFailureCount++;
                        if(snapshotFailureCount>=3) RecoverTunnel("Контроль туннеля потерян",null);
                    }
                }
                for(int i=0;i<5 && sessionReady;i++) await Task.Delay(1000);
            }
        }

        private async Task RecoverTunnel(string reason,TunnelSnapshot snapshot)
        {
            if(!sessionReady || changingConnection || reconnecting) return;
            reconnecting=true;connected=false;connectionState=sessionReady?"reconnecting":"disconnected";
            // Candidates are the selected server first, then every other account server, with
            // duplicate ids removed.
            List<Dictionary<string,object>> candidates=new List<Dictionary<string,object>>();
            if(selected!=null) candidates.Add(selected);
            foreach(var candidate in AllAccountServers())
            {
                if(candidates.All(x=>V(x,"id","")!=V(candidate,"id",""))) candidates.Add(candidate);
            }
            // Before any retry, a non-empty access message from any candidate ends recovery. That
            // server becomes selected and remembered, the tunnel is stopped, the state becomes
            // "failed" and the message is shown.
            foreach(var candidate in candidates)
            {
                string message=AccountAccess.AccessMessage(candidate);
                if(message!="")
                {
                    selected=candidate;
                    RememberServer(candidate);
                    try{await tunnel.Stop();}catch(Exception ex){Diagnostics.Write("Recovery cleanup",ex);}
                    reconnecting=false;
                    connected=false;
                    connectedSince=null;
                    connectionState="failed";
                    Home();
                    MessageBox.Show(message,ProductName);
                    return;
                }
            }
            // The six attempts wait 0, 1, 3, 6, 10 and 15 seconds before connecting, about 35
            // seconds of waiting in total.
            var delays=new[]{0,1,3,6,10,15};
            for(int attempt=1;attempt<=delays.Length && sessionReady;attempt++)
            {
                selected=candidates.FirstOrDefault(x=>string.Equals(V(x,"country_code",""),V(selected,"country_code",""),StringComparison.OrdinalIgnoreCase)) ?? selected ?? candidates.FirstOrDefault();
                // Attempt n uses the candidate at index (n-1) modulo the candidate count unless
                // that server is already selected. With candidates A, B, C, attempts 1 to 3 try A,
                // B, C.
                if(candidates.Count>0 && !string.Equals(V(selected,"id",""),V(candidates[(attempt-1)%candidates.Count],"id",""),StringComparison.OrdinalIgnoreCase))
                    selected=candidates[(attempt-1)%candidates.Count];
                // On the fourth attempt, with more than one candidate, the pick moves one further.
                // With A, B, C the six attempts try A, B, C, B, B, C; with A, B they try A, B, A,
                // A, A, B.
                if(attempt==4 && candidates.Count>1)
                {
                    int next=(candidates.FindIndex(x=>V(x,"id","")==V(selected,"id",""))+1)%candidates.Count;
                    selected=candidates[next];
                }
                Home();
                if(delays[attempt-1]>0) await Task.Delay(delays[attempt-1]*1000);
                // Connects without a message box, so failed attempts stay silent until the final
                // report. A success returns at once.
                if(await ConnectSelectedServer(false)) return;
            }
            // Only these two exact reasons stop the tunnel before the report. For any other reason
            // the tunnel is left as the last connect attempt left it.
            bool terminalStop=reason=="UAPI пользователь удалён" || reason=="UAPI пользователь заблокирован";
            string failedReason=reason+".";
            // The extra message text depends on the cause: a terminal reason, a session that ended
            // during the retries, or, in every other case, the device-limit text.
            if(terminalStop) failedReason+="\n\nVPN остановлен. Проверьте аккаунт и сервер, затем подключитесь вручную.";
            else if(!sessionReady) failedReason+="\n\nСеанс аккаунта был завершён до окончания переподключения.";
            else failedReason+="\n\nВо всех доступных точках используется ограничение устройства.";
            if(terminalStop)
            {
                try{await tunnel.Stop();}catch(Exception ex){Diagnostics.Write("Final recovery cleanup",ex);}
            }
            reconnecting=false;
            connected=false;connectedSince=null;
            connectionState="failed";
            Home();
            MessageBox.Show(failedReason,ProductName);
        }

        private async Task Toggle()
        {
            // Connects when disconnected and disconnects when connected. It is ignored while
            // another change is running. The button stays disabled until the finally block.
            if(changingConnection || reconnecting)return;
            // The status text and delay dot are repainted right away, before Home rebuilds the
            // screen, so the click gives feedback at once.
            var panel=(Grid)Content;var status=(TextBlock)FindName("connectedSinceText");
            if(status!=null)
            {
                string recentWarning=tunnel==null ? "" : tunnel.LastRecoveryWarning ?? "";
                status.Text=connected ? "Статус: Подключено" : connectionState=="reconnecting" ? ((!string.IsNullOrWhiteSpace(tunnel.LastRecoveryWarning) ? tunnel.LastRecoveryWarning : "")!="" ? tunnel.LastRecoveryWarning : "Переключение сервера...") : (recentWarning!="" ? recentWarning : "Статус: Не подключено");
            }
            button.IsEnabled=false;
            var connectStatusBrush=connected ? Mint : (connectionState=="reconnecting" || changingConnection) ? B("#FFC857") : B("#7E8DA4");
            var delayBrush=(connected && tunnelReadyChecks>=10) ? B("#1E9E84") : B("#21344D");
            // The dot and its text are found by grid position, row 2 in columns 0 and 1. The home
            // layout must keep them there for these lookups to work.
            var connectDelayDot=FindVisualDescendant<Ellipse>(panel,delegate(Ellipse candidate){return System.Windows.Controls.Grid.GetRow(candidate)==2 && System.Windows.Controls.Grid.GetColumn(candidate)==0;});
            var connectDelayText=FindVisualDescendant<TextBlock>(panel,delegate(TextBlock candidate){return System.Windows.Controls.Grid.GetRow(candidate)==2 && System.Windows.Controls.Grid.GetColumn(candidate)==1;});
            if(connectDelayDot!=null)connectDelayDot.Fill=delayBrush;
            if(connectDelayText!=null)connectDelayText.Foreground=connectStatusBrush;
            bool previous=connected;
            changingConnection=true;
            try
            {
                if(!connected)
                {
                    // A click after a failed or interrupted connection counts as a required
                    // reconnect. ConnectSelectedServer then shows no message of its own, and any
                    // error is logged and shown as the timeout message.
                    connectionState=(connectionState=="reconnecting" || connectionState=="failed") ? "reconnecting" : "connecting";
                    Home();
                    // Home replaces the window content, so the panel, dot and text are looked up
                    // again in the new tree.
                    panel=(Grid)Content;
                    color=panel.Background as SolidColorBrush ?? color;
                    connectStatusBrush=connected ? Mint : (connectionState=="reconnecting" || changingConnection) ? B("#FFC857") : B("#7E8DA4");
                    delayBrush=(connected && tunnelReadyChecks>=10) ? B("#1E9E84") : B("#21344D");
                    connectDelayDot=FindVisualDescendant<Ellipse>(panel,delegate(Ellipse candidate){return System.Windows.Controls.Grid.GetRow(candidate)==2 && System.Windows.Controls.Grid.GetColumn(candidate)==0;});
                    connectDelayText=FindVisualDescendant<TextBlock>(panel,delegate(TextBlock candidate){return System.Windows.Controls.Grid.GetRow(candidate)==2 && System.Windows.Controls.Grid.GetColumn(candidate)==1;});
                    if(connectDelayDot!=null)connectDelayDot.Fill=delayBrush;
                    if(connectDelayText!=null)connectDelayText.Foreground=connectStatusBrush;
                    bool connectionRequired=connectionState=="reconnecting" || connectionState=="failed";
                    try
                    {
                        var connectTask=ConnectSelectedServer(!connectionRequired);
                        // The connect attempt races a delay of pingTimeoutMilliseconds. If the
                        // delay finishes first, or its token is cancelled, a timeout is thrown.
                        // The connect task is not cancelled and can still finish later.
                        if(await Task.WhenAny(connectTask,Task.Delay(pingTimeoutMilliseconds,tunnelCts.Token))!=connectTask)
                            throw new Exception("Таймаут. Сервер не выходит на связь");
                    }
                    catch(Exception ex)
                    {
                        if(connectionRequired)
                        {
                            connected=false;
                            connectedSince=null;
                            Diagnostics.Write("Automatic connect",ex);
                            MessageBox.Show("Таймаут. Сервер не выходит на связь",ProductName);
                        }
                        else
                        {
                            connectionState="disconnected";Home();MessageBox.Show(ex.Message,ProductName);
                        }
                    }
                    // The return runs the finally block, so the flag and button are restored on
                    // the connect path too.
                    return;
                }
                try
                {
                    // The state is set to "disconnecting" before the stop so the screen shows it.
                    // Stopping the agent, applying DNS and the two reports are best-effort steps
                    // after the tunnel is down. If the stop throws, the previous connected flag
                    // and state are restored.
                    connected=false;connectionState="disconnecting";Home();
                    await tunnel.Stop();connectionState="disconnected";connectedSince=null;snapshotFailureCount=0;
                    try{await tunnelMgr.StopAgent();await ApplyDns();}catch(Exception ex){Diagnostics.Write("Native disconnect cleanup",ex);}
                    try{await RemoteDiagnostics.ReportAsync("Disconnected");}catch(Exception){}
                    try{await DeviceUsage.ReportAsync("disconnected");}catch(Exception){}
                    Home();
                }
                catch(Exception ex){connected=previous;connectionState=previous?"connected":"disconnected";Home();MessageBox.Show(ex.Message,ProductName);}
            }
            finally
            {
                changingConnection=false;
                button.IsEnabled=true;
            }
        }

        private async Task LogoutSession()
        {
            // Usage display and the device report run first, while the session still exists. Next
            // the tunnel and agent stop if connected. Then all session state is cleared;
            // sessionReady=false also ends the MonitorTunnel loop.
            try{await new UsageCapabilitiesClient().DisableShowUsageAsync(settings);}catch(Exception ex){Diagnostics.Write("Disable show usage",ex);}
            try{await DeviceUsage.ReportAsync("disconnected");}catch(Exception){}
            if(connected){try{await tunnel.Stop();await tunnelMgr.StopAgent();}catch(Exception){}}
            sessionReady=false;servers=new List<Dictionary<string,object>>();selected=null;changingConnection=false;reconnecting=false;
            try{server.Dispose();}catch(Exception ex){Diagnostics.Write("Dispose logout server client",ex);}
            // A new client replaces the disposed one, so the next login does not use the disposed
            // instance.
            server=new ControlClient();
            ClearStoredControlToken();
            Login();
        }

        private async Task SelectServer(Dictionary<string,object> value)
        {
            // Choosing a server while connected is a switch. changingConnection is held for the
            // whole switch so the monitor, recovery and Toggle stay out while the old tunnel stops
            // and the new one starts. While disconnected, choosing a server also connects.
            bool switchConnection=connected;
            if(switchConnection) changingConnection=true;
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
                    MessageBox.Show(AccountAccess.AccessMessage(value),ProductName);
                    Servers();
                    return;
                }
                if(switchConnection)
                {
                    await tunnel.Stop();
                    try{await tunnelMgr.StopAgent();}catch(Exception ex){Diagnostics.Write("Switch native cleanup",ex);}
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
                bool started=await ConnectSelectedServer(switchConnection);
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
                MessageBox.Show("Не удалось переключить сервер:\n\n"+ex.Message,ProductName);
            }
            finally
            {
                if(switchConnection) changingConnection=false;
            }
        }

        private void Account()
        {
            Home();
            // The account overlay shows the size of the current server list. Its button runs
            // LogoutSession, which returns to the login screen.
            var overlay=Overlay("Аккаунт",350);var card=(StackPanel)overlay.Tag;
            card.Children.Add(T("ZentaTra Pro",24,Text,System.Windows.FontWeights.Bold));
            card.Children.Add(T("Серверов в аккаунте: "+servers.Count,14,Muted));
            var exit=Btn("Выйти из аккаунта",Card2,async delegate{await LogoutSession();},46);exit.Margin=new Thickness(0,24,0,0);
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
