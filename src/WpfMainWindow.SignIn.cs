/*
 * Signs the user in, restores a stored session, registers new accounts and installs updates for
 * the main window, building each form in code. RestoreAsync runs at startup and uses the stored
 * refresh token and device id; when it cannot, it falls back to the Login form. Login and Register
 * link to each other and pass along the typed email. Each successful sign-in stores the new
 * refresh token, loads the server list, picks the remembered server and shows Home. The methods
 * share the window fields deviceId, servers, selected and allowExit, and the UiPolish helpers
 * style every form.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ZentaTra {
 internal sealed partial class WpfMainWindow : Window {
  private async System.Threading.Tasks.Task CheckUpdatesAsync(bool manual = false) {
   // The flag is set before the first await, so a second call made while a check is still running
   // returns at once; the finally block clears it on every path, including the early returns.
   if(updateCheckRunning) return;updateCheckRunning=true;
   // Only a failure after the download screen replaced the view brings the session view back.
   bool loading=false;
   try {
    // When no update exists, only a manual check tells the user so; an automatic check stays
    // silent.
    try { var m=await UpdateManager.CheckAsync(); if(m==null){ if(manual) MessageBox.Show("Установлена последняя версия ZentaTra.","Обновления",MessageBoxButton.OK,MessageBoxImage.Information); return; }
     var text="Доступна версия "+m.version+".\n\n"+(m.notes??"")+"\n\nСкачать и установить обновление?";
     if(MessageBox.Show(text,"Обновление ZentaTra",MessageBoxButton.YesNo,MessageBoxImage.Information)!=MessageBoxResult.Yes)return;
     loading=true;
     // From here on the loading screen has replaced the current view, which is why the catch block
     // restores a view only when loading is true.
     Loading("Скачиваем и проверяем обновление…"); var installer=await UpdateManager.DownloadAsync(m);
     // An active tunnel is stopped before the installer starts, and the local
     // state is reset so nothing treats the session as still live during shutdown.
     if(connected){await System.Threading.Tasks.Task.Run(()=>tunnel.Disconnect());connected=false;connectedSince=null;connectionState="disconnected";}
     // The installer is started before Application.Current.Shutdown, and allowExit is set first so
     // this shutdown counts as a permitted exit; the tray icon is hidden so it does not linger
     // after the process ends.
     UpdateManager.StartInstaller(installer); allowExit=true;tray.Visible=false;Application.Current.Shutdown();
    }catch(Exception e){Diagnostics.Write("Update",e);if(manual)MessageBox.Show(e.Message,"Обновление ZentaTra",MessageBoxButton.OK,MessageBoxImage.Warning);if(loading){if(servers.Count>0)Home();else Login();}}
   } finally { updateCheckRunning=false; }
  }
  private async System.Threading.Tasks.Task RestoreAsync() {
   Loading("Запуск ZentaTra…");
   // The store holds the refresh token at index 0, the device id at 1 and, optionally, the account
   // email at 2; anything shorter than two entries cannot be restored and goes straight to Login.
   var saved=SecureStore.Load(); if(saved==null || saved.Length<2) { Login(); return; }
   deviceId=saved[1]; if(saved.Length>2)KnownAccountStore.Remember(saved[2]);
   // The refresh token held by api after Refresh replaces the stored one, with the same device id.
   // When no email was stored, for example saved = [token, id], an empty email is saved.
   try { await api.Refresh(saved[0]); SecureStore.Save(api.RefreshToken,deviceId,saved.Length>2?saved[2]:""); servers=await api.Servers();selected=RememberedServerOrFirst();
    // Auto-connect is tried only when a server is selected and it is not marked unavailable.
    // Otherwise Home is shown, and the tray balloon explains the skip only when the selected
    // server was the reason.
    if(settings.AutoConnect && selected!=null && Availability(selected)!="unavailable") await Toggle();
    else { Home(); RefreshProtocolLabel(selected); if(settings.AutoConnect && selected!=null && Availability(selected)=="unavailable") tray.ShowBalloonTip(3000,"ZentaTra","Автоподключение пропущено: выбранный сервер временно недоступен.",System.Windows.Forms.ToolTipIcon.Warning);}
   } catch(Exception e){ Diagnostics.Write("Restore session",e); if(IsRevokedSession(e)){ SecureStore.Clear(); deviceId=null; Login("Старая сессия отозвана. Войдите один раз для её обновления."); } else Login("Не удалось связаться с сервером. Проверьте интернет и повторите вход.");}
  }
  void Login(string notice="") {
   // A sign-in after the offline view's account switch must not keep its exit permission.
   allowExit=false;
   // An existing device id is reused so the server sees the same device again. Only when none
   // exists, as after a revoked session cleared it, is a new 32-hex-digit GUID created.
   deviceId=deviceId??Guid.NewGuid().ToString("N"); var container=new StackPanel{MaxWidth=350};
   var email=new TextBox{Margin=new Thickness(0,0,0,12),Padding=new Thickness(8),MaxLength=320}; AutomationProperties.SetName(email,"Почта"); System.Windows.Controls.Grid.SetRow(email,0); UiPolish.Placeholder(email,"Почта");
   container.Children.Add(email);
   var password=new PasswordBox{Padding=new Thickness(8),Margin=new Thickness(0,0,0,14)};AutomationProperties.SetName(password,"Пароль");UiPolish.Placeholder(password,"Пароль");
   container.Children.Add(password);
   var errorText=new TextBlock{Foreground=System.Windows.Media.Brushes.IndianRed,TextWrapping=TextWrapping.Wrap,FontSize=13,MinHeight=20};
   container.Children.Add(errorText);
   var login=new Button{Content="Войти",Height=42,Padding=new Thickness(12,0,12,0),FontWeight=FontWeights.Bold,Background=(System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#ff7a00"),Foreground=System.Windows.Media.Brushes.White,BorderThickness=new Thickness(0),Margin=new Thickness(0,8,0,14),Cursor=System.Windows.Input.Cursors.Hand};UiPolish.Primary(login);container.Children.Add(login);
   // The id is captured when the form is built, and each submit writes it back to deviceId, so the
   // login call and the saved store use this id even if the field changed while the form was open.
   var loginDevice=deviceId;
   Func<Task> submit=async delegate()
   {
    // Return in either box must not start a second login while the button is disabled.
    if(!login.IsEnabled)return;
    // Blank-only email text is rejected here, while the password only has to be non-empty.
    if(string.IsNullOrWhiteSpace(email.Text)||string.IsNullOrEmpty(password.Password)){errorText.Text="Введите почту и пароль";return;}
    login.IsEnabled=false;login.Content="Входим…";
    try{
     deviceId=loginDevice;
     KnownAccountStore.Remember(email.Text);
     // The trimmed email is stored with the refresh token, so a later RestoreAsync can remember
     // the account. The button stays disabled on success because Home replaces the form.
     await api.Login(email.Text.Trim(),password.Password,deviceId);SecureStore.Save(api.RefreshToken,deviceId,email.Text.Trim());servers=await api.Servers();selected=RememberedServerOrFirst();Home();RefreshProtocolLabel(selected);
    }catch(Exception e){Diagnostics.Write("Login",e);errorText.Text=e.Message+(Diagnostics.LastErrorCode==""?"":"\nКод: "+Diagnostics.LastErrorCode);login.IsEnabled=true;login.Content="Войти";}
   };
   login.Click+=async delegate {
    await submit();
   };
   email.KeyDown+=async delegate(object s,KeyEventArgs e){if(e.Key==Key.Return)await submit();};
   password.KeyDown+=async delegate(object s,KeyEventArgs e){if(e.Key==Key.Return)await submit();};
   // The email box is passed to ShowAuthCard alongside the card. Both links read the current email
   // text, so the next form opens prefilled with it.
   ShowAuthCard(AuthCard("ZentaTra","Вход в защищённый кабинет","Почта и пароль применяются ко всем серверам",new UIElement[]
    {
     UiPolish.Notice(notice), container,
     UiPolish.Link("Забыли пароль?",delegate{ForgotPassword(email.Text.Trim());}),
     UiPolish.Link("Создать учётную запись",delegate{Register(email.Text.Trim());})
    }),email);
  }
  void Register(string prefilled="") {
   var container=new StackPanel{MaxWidth=350};
   var email=new TextBox{Text=prefilled ?? "",Margin=new Thickness(0,0,0,12),Padding=new Thickness(8),MaxLength=320};UiPolish.Placeholder(email,"Почта");container.Children.Add(email);
   var password=new PasswordBox{Padding=new Thickness(8),Margin=new Thickness(0,0,0,12)};UiPolish.Placeholder(password,"Пароль (минимум 10 символов)");container.Children.Add(password);
   var repeat=new PasswordBox{Padding=new Thickness(8),Margin=new Thickness(0,0,0,12)};UiPolish.Placeholder(repeat,"Повторите пароль");container.Children.Add(repeat);
   var referral=new TextBox{Padding=new Thickness(8),FontSize=13,Margin=new Thickness(0,0,0,8),MaxLength=32};UiPolish.Placeholder(referral,"Реферальный код");container.Children.Add(referral);
   var errorText=new TextBlock{Foreground=System.Windows.Media.Brushes.IndianRed,TextWrapping=TextWrapping.Wrap,FontSize=13,MinHeight=20};container.Children.Add(errorText);
   var submit=new Button{Content="Зарегистрироваться",Height=42,Padding=new Thickness(12,0,12,0),FontWeight=FontWeights.Bold,Background=(System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#ff7a00"),Foreground=System.Windows.Media.Brushes.White,BorderThickness=new Thickness(0),Margin=new Thickness(0,8,0,14),Cursor=System.Windows.Input.Cursors.Hand};UiPolish.Primary(submit);container.Children.Add(submit);
   Func<Task> send=async delegate(){
    if(!submit.IsEnabled)return;
    var nextEmail=email.Text.Trim();
    // The checks run in order (empty fields, length, match), and only the first failing one is
    // shown. A 9-character password stops at the length check even if the repeat differs.
    if(nextEmail==""||password.Password==""){errorText.Text="Введите почту и пароль";return;}
    if(password.Password.Length<10){errorText.Text="Пароль должен содержать минимум 10 символов";return;}
    if(password.Password!=repeat.Password){errorText.Text="Пароли не совпадают";return;}
    submit.IsEnabled=false;submit.Content="Создаём аккаунт…";
    // The referral code is sent trimmed and may be empty. On success the view moves to mail
    // verification for the same address, so the disabled button is never restored.
    try{await api.Register(nextEmail,password.Password,referral.Text.Trim());VerifyRegistration(nextEmail);}
    catch(Exception e){Diagnostics.Write("Register",e);errorText.Text=e.Message;submit.IsEnabled=true;submit.Content="Зарегистрироваться";}
   };
   submit.Click+=async delegate {
    await send();
   };
   // Only Return in the referral box submits; the email and password boxes have no key handler on
   // this form.
   referral.KeyDown+=async delegate(object s,KeyEventArgs e){if(e.Key==Key.Return)await send();};
   ShowAuthCard(AuthCard("Создание аккаунта","Новая учётная запись ZentaTra","После регистрации потребуется проверка почты",new UIElement[]{container,UiPolish.Link("Уже есть аккаунт? Вернуться ко входу",delegate{Login();})}),email);
  }
  /// <summary>
  /// An async void wrapper fits the RoutedEventHandler signature while the report itself is awaited
  /// as a Task.
  /// </summary>
  private async void SaveDiagnosticReportClick(object sender,RoutedEventArgs e) { await SaveDiagnosticReport(); }
  /// <summary>
  /// The login and registration card: logo, title, subtitle and hint above the form elements.
  /// </summary>
  StackPanel AuthCard(string title,string subtitle,string hint,UIElement[] items){var card=AuthPanel(BrandImage(64),Heading(title,24,700,Text,TextAlignment.Center),Heading(subtitle,14,400,Muted,TextAlignment.Center,new Thickness(0,6,0,0)),Heading(hint,12,400,Muted,TextAlignment.Center,new Thickness(0,4,0,18)));foreach(var item in items)card.Children.Add(item);return card;}
  /// <summary>
  /// Styling of the login and registration forms. A placeholder is painted as the box background
  /// while the box is empty; a notice is collapsed when its text is blank.
  /// </summary>
  static class UiPolish {
   /// <summary>
   /// The hint text doubles as the automation help text. paint runs once immediately, so a box
   /// created with text, such as a prefilled email, starts without the placeholder. Clearing the
   /// local Background lets the control fall back to its normal background. The returned action is
   /// what the change handlers call.
   /// </summary>
   static Action Hint(Control box,string text,Func<bool> empty){AutomationProperties.SetHelpText(box,text);var hint=new VisualBrush(new TextBlock{Text=text,Foreground=Muted,FontSize=13,Padding=new Thickness(10,0,0,0)}){AlignmentX=AlignmentX.Left,AlignmentY=AlignmentY.Center,Stretch=Stretch.None};Action paint=()=>{if(empty())box.Background=hint;else box.ClearValue(Control.BackgroundProperty);};paint();return paint;}
   public static void Placeholder(TextBox box,string text){var paint=Hint(box,text,()=>box.Text.Length==0);box.TextChanged+=delegate{paint();};}
   public static void Placeholder(PasswordBox box,string text){var paint=Hint(box,text,()=>box.Password.Length==0);box.PasswordChanged+=delegate{paint();};}
   public static void Primary(Button button){button.Template=ButtonTemplate(12);}
   /// <summary>
   /// A null text becomes an empty string, so the block is still created but collapsed.
   /// </summary>
   public static UIElement Notice(string text){return new TextBlock{Text=text??"",Foreground=Orange,FontSize=13,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,12),Visibility=string.IsNullOrWhiteSpace(text)?Visibility.Collapsed:Visibility.Visible};}
   /// <summary>
   /// Links share the button template mechanism of Primary but with 8 instead of 12, and add the
   /// given handler as the click action.
   /// </summary>
   public static UIElement Link(string text,RoutedEventHandler click){var link=new Button{Content=text,Background=Brushes.Transparent,Foreground=Mint,BorderThickness=new Thickness(0),Cursor=Cursors.Hand,Padding=new Thickness(6),HorizontalAlignment=HorizontalAlignment.Center,Template=ButtonTemplate(8)};link.Click+=click;return link;}
  }
 }
}
