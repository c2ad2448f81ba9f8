/*
 * Manages the VPN tunnel's lifecycle: user connect and disconnect, server switches, sign-out, and
 * one automatic recovery after an unexpected drop. Each path checks the changingConnection and
 * reconnecting flags so that only one operation runs at a time. Each runs tunnel.Disconnect on a
 * worker thread, then resets connected, connectedSince and lastConfig before redrawing through
 * Home. Recovery stamps its start time, so a second drop within five minutes is marked as an error
 * instead of being retried. Progress and failures go to Diagnostics, tray balloons and message
 * boxes.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.ServiceProcess;
using WinForms = System.Windows.Forms;

namespace ZentaTra {
internal sealed partial class WpfMainWindow : Window {
  private async System.Threading.Tasks.Task ImmediatelyRestoreInterruptedProtection(string reason, TunnelSnapshot snapshot) {
    var cooldown=TimeSpan.FromMinutes(5);
    // Worked example: if the last recovery began 2 minutes ago, the attempt is suppressed and the
    // log reports 180 seconds left. Math.Max keeps a negative remainder at zero.
    if(DateTime.UtcNow-lastAutomaticRecoveryUtc<cooldown){
      connected=false;connectedSince=null;lastConfig=null;connectionState="error";snapshotFailureCount=0;
      Diagnostics.Write("Tunnel recovery suppressed","reason="+reason+"; cooldown_seconds="+Math.Max(0,(int)(cooldown-(DateTime.UtcNow-lastAutomaticRecoveryUtc)).TotalSeconds));
      tray.ShowBalloonTip(3500,"ZentaTra","VPN-служба остановилась повторно. Автоматические попытки приостановлены.",WinForms.ToolTipIcon.Error);
      if(IsVisible)Home();return;
    }
    // The timestamp is set before the attempt, so a failed recovery also starts the five-minute
    // cooldown.
    lastAutomaticRecoveryUtc=DateTime.UtcNow;reconnecting=true;connectionState="reconnecting";
    // Values read from a missing snapshot are logged as -1, and its service flag is logged as
    // false.
    var diagnosticContext="reason="+reason+"; server="+Display(selected)+"; service="+(snapshot?.Running==true)+"; handshake_age="+(snapshot?.HandshakeAgeSeconds??-1)+"; rx="+(snapshot?.RxBytes??-1)+"; tx="+(snapshot?.TxBytes??-1)+"; kill_switch="+settings.KillSwitch+"; split="+split.Enabled+"; split_mode="+split.Mode;
    Diagnostics.Write("Tunnel recovery started",diagnosticContext);
    var before=await System.Threading.Tasks.Task.Run(() => tunnel.NetworkSummary());Diagnostics.Write("Network routes before recovery",before);
    if(IsVisible)Home();
    tray.ShowBalloonTip(2500,"ZentaTra","VPN-соединение потеряно. Переподключаемся к выбранному серверу…",WinForms.ToolTipIcon.Warning);
    try {
      // A failed stop is only logged, because the reconnect attempt still goes ahead.
      try{await System.Threading.Tasks.Task.Run(() => tunnel.Disconnect());}catch(Exception ex){Diagnostics.Write("Tunnel recovery stop",ex);}
      connected=false;connectedSince=null;lastConfig=null;snapshotFailureCount=0;
      await System.Threading.Tasks.Task.Delay(900);
      // On success the method returns early; the finally block still clears reconnecting.
      if(await ConnectAsync(false)){Diagnostics.Write("Tunnel recovery complete","server="+Display(selected));tray.ShowBalloonTip(2200,"ZentaTra","Защищённое соединение восстановлено.",WinForms.ToolTipIcon.Info);if(IsVisible)Home();return;}
      var guard=await System.Threading.Tasks.Task.Run(() => tunnel.Snapshot());
      // If the guard is still active, the tunnel is left in place with connected true and the
      // state "blocked", and no cleanup follows.
      if(guard.GuardActive){connected=true;connectionState="blocked";if(IsVisible)Home();return;}
      // Without an active guard the tunnel is stopped again before the failure is reported.
      try{await System.Threading.Tasks.Task.Run(() => tunnel.Disconnect());}catch(Exception ex){Diagnostics.Write("Tunnel recovery cleanup",ex);}
      connected=false;connectedSince=null;lastConfig=null;connectionState="error";
      var after=await System.Threading.Tasks.Task.Run(() => tunnel.NetworkSummary());Diagnostics.Write("Network routes after cleanup",after);
      Diagnostics.Write("Tunnel recovery failed","VPN stopped; regular network access restored when Windows released tunnel rules");
      tray.ShowBalloonTip(3500,"ZentaTra","VPN отключён: восстановить соединение не удалось.",WinForms.ToolTipIcon.Error);
      if(IsVisible){Home();MessageBox.Show("VPN-соединение потеряно. Повторное подключение к выбранному серверу не удалось, поэтому туннель был отключён.","ZentaTra",MessageBoxButton.OK,MessageBoxImage.Warning);}
    } finally { reconnecting=false; if(IsVisible&&sessionReady)Home(); }
  }
  private async System.Threading.Tasks.Task Toggle() {
    // Leaves at once while another change or a recovery is in progress. Otherwise it takes the
    // flag, which the finally block always releases.
    if(changingConnection||reconnecting)return;changingConnection=true;
    // The generation counter is bumped for both the connect and the disconnect path.
    try{connectionGeneration++;if(connected) {
      var previousState=connectionState;connectionState="disconnecting";Home();
      // A failed stop leaves connected as it was and puts the previous state back.
      try{await System.Threading.Tasks.Task.Run(() => tunnel.Disconnect());connected=false;connectedSince=null;connectionState="disconnected";}catch(Exception ex){connectionState=previousState;MessageBox.Show(ex.Message);}
      Home();
    } else if(selected!=null){if(Availability(selected)=="unavailable"&&MessageBox.Show("Мониторинг сообщает, что выбранный сервер временно недоступен.\n\nПопробовать подключиться к нему всё равно?","Сервер недоступен",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes){
      Home();
    } else {await ConnectAsync(true);Home();}}}finally{changingConnection=false;if(IsVisible&&sessionReady)Home();}}
  /// <summary>
  /// The power button's disconnect, also used to cancel a connect or clear an error. The button
  /// does not await it, so changingConnection keeps the monitor out until the tunnel is down.
  /// </summary>
  private async void Disconnect() {
    bool own=!changingConnection;changingConnection=true;connectionGeneration++;var previousState=connectionState;connectionState="disconnecting";Home();
    try{await System.Threading.Tasks.Task.Run(() => tunnel.Disconnect());connected=false;connectedSince=null;lastConfig=null;connectionState="disconnected";snapshotFailureCount=0;tunnelReadyChecks=0;}
    catch(Exception ex){connectionState=previousState;Diagnostics.Write("Tunnel disconnect",ex);MessageBox.Show(ex.Message,"ZentaTra");}
    finally{if(own)changingConnection=false;if(IsVisible&&sessionReady)Home();}
  }
  private async System.Threading.Tasks.Task Logout() {
    // The server sign-out request starts first and is awaited only after the tunnel stop, so the
    // two overlap. Local credentials and cached configurations are cleared right away.
    if(changingConnection||reconnecting)return;changingConnection=true;homeOrderDraft=null;homeDraftProtocol=null;homeDraftFocus=null;homeActiveDrag=null;connectionGeneration++;sessionReady=false;var logoutRequest=api.Logout();SecureStore.Clear();configurationCache.Clear();
    try{await System.Threading.Tasks.Task.Run(() => tunnel.Disconnect());}catch(Exception ex){Diagnostics.Write("Logout disconnect",ex);MessageBox.Show("Аккаунт отключён, но VPN/защиту не удалось остановить. Повторите отключение VPN.");}
    await logoutRequest;
    // Every piece of session and server state is reset before returning to the login view.
    connected=false;connectedSince=null;lastConfig=null;connectionState="disconnected";awgWarningReason=null;servers.Clear();selected=null;deviceId=null;changingConnection=false;Login("");
  }
  private async void OnAutomaticLogout(object sender,RoutedEventArgs e){await Logout();}
  private async System.Threading.Tasks.Task Switch(Dictionary<string, object> value) {
    // A null value, a busy state, or the server that is already selected (matched by id) is
    // ignored.
    if(value==null||changingConnection||reconnecting||(selected!=null&&V(selected,"id","")==V(value,"id","")))return;
    if(connected&&Availability(value)=="unavailable"){
      MessageBox.Show("Этот сервер временно недоступен. Текущее VPN-соединение оставлено без изменений.","ZentaTra",MessageBoxButton.OK,MessageBoxImage.Warning);
      return;
    }
    // While disconnected, switching only changes the selection, remembers it and prepares its
    // configuration in advance; no tunnel call is made.
    if(!connected){selected=value;lastConfig=null;RememberServer(selected);Home();RefreshProtocolLabel(selected);return;}
    changingConnection=true;connectionGeneration++;
    // Any failure during the disconnect or reconnect leaves the state "error" with connected
    // false.
    try{connectionState="switching";Home();await System.Threading.Tasks.Task.Run(() => tunnel.Disconnect());connected=false;connectedSince=null;selected=value;lastConfig=null;RememberServer(selected);await ConnectAsync(true);}catch(Exception ex){connected=false;connectedSince=null;connectionState="error";Diagnostics.Write("Server switch",ex);MessageBox.Show(ex.Message,"Не удалось переключить сервер",MessageBoxButton.OK,MessageBoxImage.Warning);}finally{changingConnection=false;Home();}
  }
}
}
