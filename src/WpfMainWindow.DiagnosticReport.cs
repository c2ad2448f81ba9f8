/*
 * Builds a plain-text diagnostics report one section at a time in a StringBuilder and saves it as
 * UTF-8 without a BOM to a path the user picks. Blocking probes run on the thread pool, while the
 * asynchronous network probes run side by side. A background refresh fetches the server list again
 * and discards the result if the session or authorization changed while the request was out.
 * Configuration lookups go through a per-server cache and refuse servers whose access has lapsed.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.ServiceProcess;
using System.Windows.Media.Animation;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
namespace ZentaTra
{
sealed partial class WpfMainWindow : Window {
 async Task<string> BuildDiagnosticReport(){var b=new StringBuilder();
  b.AppendLine("ZentaTra — диагностический отчёт");b.AppendLine("Создан: "+DateTimeOffset.Now.ToString("O"));b.AppendLine("Версия приложения: "+System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);b.AppendLine("Windows: "+Environment.OSVersion+"; 64-bit OS: "+Environment.Is64BitOperatingSystem);b.AppendLine("Последний код ошибки: "+(Diagnostics.LastErrorCode==""?"нет":Diagnostics.LastErrorCode));b.AppendLine();
  // The IPv6 state and the tunnel snapshot below are wrapped in Task.Run so they do not block the
  // window while the report is built.
  b.AppendLine("=== VPN ===");b.AppendLine("Выбранный сервер: "+(selected==null?"нет":Display(selected)));b.AppendLine("IP сервера: "+(selected==null?"нет":V(selected,"server_ip","нет")));b.AppendLine("Статус сервера API: "+(selected==null?"нет":Availability(selected)));b.AppendLine("Раздельное туннелирование: "+split.Enabled+"; режим: "+split.Mode);b.AppendLine("Kill Switch: "+settings.KillSwitch);b.AppendLine("IPv6-защита: "+await Task.Run(()=>tunnel.IPv6ProtectionState()));
  var snapshot=await Task.Run(()=>tunnel.Snapshot());
  b.AppendLine("VPN-служба: "+(snapshot.Running?"запущена":"остановлена"));b.AppendLine("Адаптер: "+(snapshot.InterfaceReady?"активен":"не подтверждён"));b.AppendLine("Статистика: "+(snapshot.HasStatistics?"доступна":"недоступна")+"; handshake age: "+snapshot.HandshakeAgeSeconds+"; RX: "+snapshot.RxBytes+"; TX: "+snapshot.TxBytes);
  if(!string.IsNullOrWhiteSpace(snapshot.Error))b.AppendLine("Ошибка статистики: "+snapshot.Error);b.AppendLine();
  b.AppendLine("=== ДОСТУПНОСТЬ ===");
  // A failure here is written into the report instead of thrown, so an unreachable API does not
  // stop the remaining sections.
  try{var servers=await api.Servers();b.AppendLine("API ZentaTra: доступен; серверов в аккаунте: "+servers.Count);}
  catch(Exception exception){b.AppendLine("API ZentaTra: недоступен; "+exception.Message);}
  // All three probes start before anything is awaited, so they run at the same time; after
  // WhenAll, reading .Result no longer blocks.
  var internet=InternetIsReachable();var external=ExternalAddress("https://v4.ident.me");var externalV6=ExternalAddress("https://v6.ident.me");await Task.WhenAll(internet,external,externalV6);
  // A leak is flagged only when ConfigurationRoutesAllIPv6 returns false for lastConfig and an
  // external IPv6 address was still obtained.
  b.AppendLine("Интернет: "+(internet.Result?"доступен":"нет ответа"));b.AppendLine("Внешний IPv4: "+(external.Result==""?"не определён":external.Result));b.AppendLine("Внешний IPv6: "+(externalV6.Result==""?"заблокирован или недоступен":externalV6.Result));b.AppendLine("Возможная утечка IPv6: "+((!ConfigurationRoutesAllIPv6(lastConfig)&&externalV6.Result!="")?"ДА":"нет"));b.AppendLine();
  b.AppendLine("=== DNS ===");
  // Only adapters that are Up and have at least one DNS server are listed; any enumeration error
  // replaces the rest of this section with its message.
  try{foreach(var adapter in NetworkInterface.GetAllNetworkInterfaces().Where(a=>a.OperationalStatus==OperationalStatus.Up)){var dns=adapter.GetIPProperties().DnsAddresses;if(dns.Count>0)b.AppendLine(adapter.Name+": "+string.Join(", ",dns.Select(a=>a.ToString())));}}catch(Exception exception){b.AppendLine("Ошибка чтения DNS: "+exception.Message);}b.AppendLine();
  b.AppendLine(await Task.Run(()=>tunnel.DiagnosticNetworkSummary()));
  b.AppendLine();b.AppendLine("=== ЖУРНАЛ ПРИЛОЖЕНИЯ ===");
  try{b.AppendLine(File.Exists(Diagnostics.FilePath)?File.ReadAllText(Diagnostics.FilePath,Encoding.UTF8):"Журнал пуст.");}catch(Exception exception){b.AppendLine("Не удалось прочитать журнал: "+exception.Message);}return b.ToString();
 }
 /// <summary>
 /// A cancelled dialog returns before the loading view appears; both the success path and the error
 /// path call ReturnToSessionView, so the loading view does not stay on screen.
 /// </summary>
 async Task SaveDiagnosticReport(){try{var dialog=new SaveFileDialog{Title="Сохранить диагностический отчёт",Filter="Текстовый файл (*.txt)|*.txt",FileName="ZentaTra-diagnostics-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".txt"};if(dialog.ShowDialog(this)!=true)return;Loading("Собираем диагностику…");var report=await BuildDiagnosticReport();File.WriteAllText(dialog.FileName,report,new UTF8Encoding(false));ReturnToSessionView();MessageBox.Show("Отчёт сохранён:\n"+dialog.FileName,"Диагностика",MessageBoxButton.OK,MessageBoxImage.Information);}catch(Exception x){Diagnostics.Write("Save diagnostic report",x);ReturnToSessionView();MessageBox.Show(x.Message,"Диагностика",MessageBoxButton.OK,MessageBoxImage.Error);}}
 /// <summary>
 /// Builds the report and writes it to the desktop as UTF-8 without a BOM; returns the saved path.
 /// </summary>
 async Task<string> SaveDiagnosticReportToDesktop(){var path=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"ZentaTra-diagnostics-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".txt");File.WriteAllText(path,await BuildDiagnosticReport(),new UTF8Encoding(false));return path;}
 /// <summary>
 /// The generation is captured before the await so a list fetched under an older authorization is
 /// dropped; Home is redrawn only when the window is visible and root holds exactly one child.
 /// </summary>
 async Task RefreshServerAvailability(){try{if(!sessionReady||string.IsNullOrEmpty(api.AccessToken)||changingConnection||reconnecting)return;var generation=api.AuthorizationGeneration;var updated=await api.Servers();if(!sessionReady||generation!=api.AuthorizationGeneration)return;if(ApplyUpdatedServers(updated)){RememberServer(selected);if(IsVisible&&root.Children.Count==1)Home();}}catch(Exception x){Diagnostics.Write("Server availability refresh",x);}}
 async Task<string> ConfigurationFor(Dictionary<string,object> server,bool refresh)
 {
  if(!AccountAccess.AccessActive(server))
   throw new InvalidOperationException("Срок ключа истёк или доступ приостановлен. Обновите список и продлите ключ на сайте.");
  return await configurationCache.Get(ConfigurationCacheKey(server),()=>api.Configuration(server["id"]),refresh);
 }
 async void RefreshProtocolLabel(Dictionary<string,object> server)
 {
  if(server==null||VlessProfile.IsVless(server))return;
  // This method is async void, so every exception must be caught here; ReferenceEquals skips the
  // label update if the selection changed during the fetch.
  try{await ConfigurationFor(server,false);if(ReferenceEquals(server,selected))UpdateProtocolLabel();}
  catch{if(ReferenceEquals(server,selected)&&protocolValue!=null)protocolValue.Text="AWG —";}
 }
}
}
