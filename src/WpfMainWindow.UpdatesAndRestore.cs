/*
 * Runs the main window's update, startup-restore, offline and sign-in flows. The update check asks
 * for confirmation and downloads the installer. It then takes the connection lock, stops a live
 * tunnel, starts the installer and shuts the app down. Restore signs in again from stored
 * credentials and loads the servers. It then keeps a verified running tunnel, auto-connects, or
 * shows home, and sends revoked sessions to login. The changingConnection flag and
 * connectionGeneration counter stop tunnel changes from overlapping.
 */
using System;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Forms=System.Windows.Forms;
using Drawing=System.Drawing;

namespace ZentaTra {
sealed partial class WpfMainWindow:Window{
 /// <summary>
 /// updateCheckRunning blocks overlapping checks. A null manifest means no update. The finally
 /// block releases changingConnection only if this call took it.
 /// </summary>
 async Task CheckForUpdates(bool manual){if(updateCheckRunning)return;updateCheckRunning=true;bool connectionLocked=false,loading=false;try{try{UpdateManifest manifest=await UpdateManager.CheckAsync();if(manifest==null){if(manual)MessageBox.Show("Установлена последняя версия ZentaTra.","Обновления",MessageBoxButton.OK,MessageBoxImage.Asterisk);return;}string prompt="Доступна версия "+manifest.version+".\n\n"+(manifest.notes??"")+"\n\nСкачать и установить обновление?";
// Installing is refused while a switch or reconnect runs. Bumping connectionGeneration makes a
// Restore that captured the old value skip keeping the running tunnel.
if(MessageBox.Show(prompt,"Обновление ZentaTra",MessageBoxButton.YesNo,MessageBoxImage.Asterisk)!=MessageBoxResult.Yes)return;Loading("Скачиваем и проверяем обновление…");loading=true;string installer=await UpdateManager.DownloadAsync(manifest);if(changingConnection||reconnecting)throw new InvalidOperationException("Дождитесь завершения переключения VPN и повторите установку.");changingConnection=true;connectionLocked=true;connectionGeneration++;
// The tunnel is stopped off the UI thread before the installer starts, and
// allowExit is set before Shutdown. On failure the message is shown only for manual checks, and
// the session view comes back when the download screen replaced it.
if(connected){await Task.Run(()=>tunnel.Disconnect());connected=false;connectedSince=null;connectionState="disconnected";}UpdateManager.StartInstaller(installer);allowExit=true;tray.Visible=false;Application.Current.Shutdown();}catch(Exception a){Diagnostics.Write("Update",a);if(manual)MessageBox.Show(a.Message,"Обновление ZentaTra",MessageBoxButton.OK,MessageBoxImage.Exclamation);if(loading)ReturnToSessionView();}}
finally{if(connectionLocked)changingConnection=false;updateCheckRunning=false;}}
 /// <summary>
 /// stored[0] is the refresh token, [1] the device id and [2] an optional email. Fewer than two
 /// entries goes to the sign-in form.
 /// </summary>
 async Task Restore(){sessionReady=false;Loading("Запуск ZentaTra…");string[] stored=SecureStore.Load();if(stored==null||stored.Length<2){Login("");return;}deviceId=stored[1];if(stored.Length>2)KnownAccountStore.Remember(stored[2]);
 // The offline view's buttons set allowExit; a restored session clears it, so closing hides again.
 allowExit=false;
 try{if(string.IsNullOrEmpty(api.AccessToken))await api.Refresh(stored[0]);
 // Writes back the current api.RefreshToken with the device id, and an empty string when no email
 // was stored.
 SecureStore.Save(api.RefreshToken,deviceId,stored.Length>2?stored[2]:"");
 servers=await api.Servers();selected=RememberedServerOrFirst();int generation=connectionGeneration;
 // The generation is captured before detection, so a change made meanwhile prevents reusing this
 // snapshot.
 TunnelSnapshot snapshot=await Task.Run(()=>{lock(connectionGate){return tunnel.Snapshot();}});
 if(generation==connectionGeneration&&TryRestoreRunningVless(snapshot)){
 Diagnostics.Write("VLESS startup restored","server="+Display(selected)+"; verified current connection retained without restart");Home();return;}
 // Auto-connect is skipped when the server is "unavailable", and a three-second tray warning says
 // so.
 if(settings.AutoConnect&&selected!=null&&Availability(selected)!="unavailable")await Toggle();
 else{Home();RefreshProtocolLabel(selected);if(settings.AutoConnect&&selected!=null&&Availability(selected)=="unavailable")tray.ShowBalloonTip(3000,"ZentaTra","Автоподключение пропущено: выбранный сервер временно недоступен.",Forms.ToolTipIcon.Warning);}
 }catch(Exception a){Diagnostics.Write("Restore session",a);if(IsRevokedSession(a)){try{await Task.Run(()=>tunnel.Disconnect());}catch(Exception e){Diagnostics.Write("Restore disconnect",e);}SecureStore.Clear();deviceId=null;Login("Сессия истекла или отозвана. Войдите снова, чтобы продолжить.");}else ShowOfflineSession();}
 }
 async void StartRestore(){await Restore();}
 /// <summary>
 /// Returns at once if a change is already running. It disconnects quietly under connectionGate.
 /// </summary>
 async void GoOffline(){if(changingConnection)return;changingConnection=true;try{await Task.Run(()=>{lock(connectionGate){try{tunnel.Disconnect();}catch(Exception e){Diagnostics.Write("Disconnect",e);}}});
 connected=false;ShowOfflineSession();}catch(Exception a){MessageBox.Show(a.Message);}finally{changingConnection=false;}}
 sealed partial class LoginForm{public string loginDevice;public TextBox email;public PasswordBox password;public TextBlock errorText;public Button login;public Func<Task>submit;public WpfMainWindow owner;
 public async Task SubmitAsync(){
 if(string.IsNullOrWhiteSpace(email.Text)||string.IsNullOrEmpty(password.Password)){errorText.Text="Введите почту и пароль";return;}
 // The button stays disabled after success and is re-enabled only when sign-in fails.
 login.IsEnabled=false;login.Content="Входим…";
 try{
 owner.deviceId=loginDevice;
 KnownAccountStore.Remember(email.Text);
 await owner.api.Login(email.Text.Trim(),password.Password,owner.deviceId);
 SecureStore.Save(owner.api.RefreshToken,owner.deviceId,email.Text.Trim());
 owner.servers=await owner.api.Servers();owner.selected=owner.RememberedServerOrFirst();owner.Home();owner.RefreshProtocolLabel(owner.selected);
 }catch(Exception a){Diagnostics.Write("Login",a);errorText.Text=a.Message+(Diagnostics.LastErrorCode==""?"":"\nКод: "+Diagnostics.LastErrorCode);login.IsEnabled=true;login.Content="Войти";}
 }
 /// <summary>
 /// The button and both Return-key handlers all go through the same submit delegate.
 /// </summary>
 public async void LoginClick(object s,RoutedEventArgs e)
  {await submit();}
 public async void PasswordKeyDown(object s,KeyEventArgs e)
  {if(e.Key==Key.Return)await submit();}
 public async void EmailKeyDown(object s,KeyEventArgs e)
  {if(e.Key==Key.Return)await submit();}
 public void ForgotPasswordClick(object s,RoutedEventArgs e)
  {owner.ForgotPassword(email.Text.Trim());}
 public void RegisterClick(object s,RoutedEventArgs e)
  {owner.Register(email.Text.Trim());}
 }
 }
}
