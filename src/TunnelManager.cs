/*
 * Drives the VPN engine SyvevexEngine.exe beside the program, the way ApiClient.Send does: each
 * call runs one verb, passes data in files under %TEMP%\ZentaTra\ipc, reads error text from stderr
 * and kills a helper that does not answer in time. The engine keeps the running configuration, so
 * a later TunnelManager sees a tunnel started by an earlier run. Every member blocks and is
 * serialized by one lock; callers run them in Task.Run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Web.Script.Serialization;

namespace ZentaTra {
    /// <summary>
    /// Holds one status report turned into fields by Snapshot; HandshakeAgeSeconds stays -1 when
    /// the engine reports no handshake, and HealthState stays "ok" unless the report or the guard
    /// rule says otherwise.
    /// </summary>
    internal sealed class TunnelSnapshot {
        public bool Running, GuardActive, IsVless, VerifiedReady, InterfaceReady, HasStatistics;
        public string HealthState="ok", EndpointIP="", Error="";
        public long HandshakeUnix, HandshakeAgeSeconds=-1, RxBytes, TxBytes;
    }
    /// <summary>
    /// Filled by RepairNetwork; both route fields hold NetworkSummary text, taken before and after
    /// the tunnel is stopped.
    /// </summary>
    internal sealed class NetworkRepairResult {
        public bool ServiceWasRunning, ServiceStopped, DnsCacheFlushed;
        public string RoutesBefore, RoutesAfter;
    }
    internal static class TunnelHealth {
        /// <summary>Null while a running AWG tunnel has a handshake at most 180 seconds old, otherwise why not.</summary>
        public static string AwgWarningReason(TunnelSnapshot snapshot,DateTimeOffset now){
            // The checks run in order, so a stopped tunnel is reported as stopped even when its
            // statistics are missing too.
            if(snapshot==null||!snapshot.Running) return "VPN-служба остановлена";
            if(!snapshot.HasStatistics) return "статистика туннеля недоступна";
            if(snapshot.HandshakeUnix<=0) return "рукопожатие с сервером ещё не получено";
            // For example, with now at 1000 and the handshake at 900, age is 100 and the result is
            // null; with the handshake at 700, age is 300 and a warning is returned.
            long age=now.ToUnixTimeSeconds()-snapshot.HandshakeUnix;
            return age>180?"последнее рукопожатие было "+age+" сек. назад":null;
        }
    }
    internal sealed class TunnelManager {
        /// <summary>The state VlessReadiness expects in a report of a running VLESS connection.</summary>
        const string RunningState="running";
        /// <summary>
        /// A C# lock can be taken again by the thread that holds it, so RepairNetwork and
        /// DiagnosticNetworkSummary can call the other public members inside their own lock.
        /// </summary>
        readonly object sync=new object();
        /// <summary>
        /// The limit applies to both serializing requests and reading status replies; a larger
        /// status reply throws, which Snapshot turns into a degraded snapshot.
        /// </summary>
        readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=2097152};
        /// <summary>The configuration this instance started, or the one the engine ran when this instance first looked.</summary>
        string configuration;

        /// <summary>
        /// The stored configuration changes only after Run returns without throwing, so a failed
        /// connect keeps the previous value.
        /// </summary>
        public void Connect(string configuration){
            if(string.IsNullOrWhiteSpace(configuration)) throw new ArgumentException("Пустая конфигурация туннеля.");
            // The application bypass list goes with the configuration: empty when the page is off, Validate's message when it no longer holds.
            var applications=ApplicationSplitStore.Validate(ApplicationSplitStore.Load());
            lock(sync){ Run("/tunnel-connect",json.Serialize(new Dictionary<string,object>{{"configuration",configuration},{"applications",applications}}),60000); this.configuration=configuration; }
        }
        public void Disconnect(){
            lock(sync){
                // Clearing the field first makes the next Snapshot take the configuration from the
                // engine's report again; a missing engine returns here quietly instead of throwing
                // from Run.
                configuration=null;
                if(!File.Exists(Engine())) return;
                Run("/tunnel-disconnect",null,15000);
            }
        }
        public TunnelSnapshot Snapshot(){
            lock(sync){
                Dictionary<string,object> report; string text;
                // A missing engine, timeout, non-zero exit or unreadable JSON all end here as a
                // snapshot with Running false and the message in Error.
                try{ report=Status(out text); }
                catch(Exception error){ return new TunnelSnapshot{HealthState="degraded",Error=error.Message}; }
                var s=new TunnelSnapshot{Running=Flag(report,"running"),GuardActive=Flag(report,"guard_active"),InterfaceReady=Flag(report,"interface_ready"),
                    HasStatistics=Flag(report,"has_statistics"),EndpointIP=Text(report,"endpoint_ip",""),Error=Text(report,"error",""),
                    HandshakeUnix=Number(report,"handshake_unix"),RxBytes=Number(report,"rx_bytes"),TxBytes=Number(report,"tx_bytes")};
                // The engine's own health value wins; without it, an active guard on a stopped
                // tunnel means traffic is blocked.
                s.HealthState=Text(report,"health",s.GuardActive&&!s.Running?"blocked":"ok");
                // Math.Max turns a handshake stamp that is ahead of the local clock into an age of
                // 0 instead of a negative one.
                if(s.HandshakeUnix>0) s.HandshakeAgeSeconds=Math.Max(0,DateTimeOffset.UtcNow.ToUnixTimeSeconds()-s.HandshakeUnix);
                // The field is filled only while null, so a configuration passed to Connect takes
                // precedence over the one the engine reports.
                if(configuration==null) configuration=Text(report,"configuration",null);
                s.IsVless=VlessProfile.IsRuntimeConfiguration(configuration);
                // AWG tunnels never count as verified here; only a VLESS configuration whose raw
                // status text matches the running state does.
                s.VerifiedReady=s.IsVless&&VlessReadiness.Matches(configuration,text,RunningState);
                return s;
            }
        }
        public string IPv6ProtectionState(){
            lock(sync){
                Dictionary<string,object> report; string text;
                try{ report=Status(out text); }catch(Exception error){ return "не определена: "+error.Message; }
                // A stopped tunnel is split by the guard flag: blocked traffic versus IPv6 going
                // out directly.
                if(!Flag(report,"running")) return Flag(report,"guard_active")?"трафик заблокирован Kill Switch":"VPN не подключён, IPv6 идёт напрямую";
                var routes=Routes(report);
                // Full coverage is either the default route or the two halves ::/1 and 8000::/1,
                // which together span the whole IPv6 space; matching is exact string comparison on
                // the route list.
                bool all=routes.Contains("::/0")||(routes.Contains("::/1")&&routes.Contains("8000::/1"));
                return all?(Flag(report,"guard_active")?"весь IPv6 идёт через туннель, Kill Switch активен":"весь IPv6 идёт через туннель"):"IPv6 идёт мимо туннеля";
            }
        }
        public string NetworkSummary(){
            lock(sync){
                var b=new StringBuilder();
                try{
                    string text; var report=Status(out text);
                    b.AppendLine("Туннель: "+(Flag(report,"running")?"запущен, сервер "+Text(report,"endpoint_ip","")+"; маршруты: "+string.Join(", ",Routes(report)):"остановлен")+"; Kill Switch: "+(Flag(report,"guard_active")?"активен":"снят"));
                }catch(Exception error){ b.AppendLine("Туннель: состояние не получено; "+error.Message); }
                try{
                    // Only adapters that are Up are listed; an error while reading them adds one
                    // line and keeps the tunnel line already written.
                    foreach(var adapter in NetworkInterface.GetAllNetworkInterfaces().Where(a=>a.OperationalStatus==OperationalStatus.Up)){
                        var ip=adapter.GetIPProperties();
                        b.AppendLine(adapter.Name+": "+string.Join(", ",ip.UnicastAddresses.Select(a=>a.Address.ToString()))+"; шлюз: "+string.Join(", ",ip.GatewayAddresses.Select(a=>a.Address.ToString())));
                    }
                }catch(Exception error){ b.AppendLine("Ошибка чтения адаптеров: "+error.Message); }
                // TrimEnd drops the newline left by the last AppendLine.
                return b.ToString().TrimEnd();
            }
        }
        public string DiagnosticNetworkSummary(){
            lock(sync){
                // Each of the three sections queries the engine on its own, so one call can start
                // up to three status runs.
                var b=new StringBuilder("=== СЕТЬ VPN ===").AppendLine();
                try{
                    string text; var report=Status(out text);
                    b.AppendLine("Протокол: "+Text(report,"protocol","нет")+"; состояние: "+Text(report,"state","")+"; DNS туннеля: "+string.Join(", ",Strings(report,"dns")));
                    b.AppendLine("Рукопожатие: "+Number(report,"handshake_unix")+"; RX: "+Number(report,"rx_bytes")+"; TX: "+Number(report,"tx_bytes"));
                }catch(Exception error){ b.AppendLine("Состояние VPN не получено: "+error.Message); }
                b.AppendLine("IPv6: "+IPv6ProtectionState());
                return b.Append(NetworkSummary()).ToString();
            }
        }
        /// <summary>Stops the tunnel and its guard, then flushes the DNS cache, recording the routes around it.</summary>
        public NetworkRepairResult RepairNetwork(){
            lock(sync){
                // Snapshot never throws, so the state before repair is always recorded even when
                // the engine cannot be reached.
                var result=new NetworkRepairResult{RoutesBefore=NetworkSummary(),ServiceWasRunning=Snapshot().Running};
                // An exception from the disconnect run is not caught here and leaves RepairNetwork
                // without a result.
                Disconnect();
                var after=Snapshot();
                // Counts as stopped only when the second status read succeeded (empty Error) and
                // neither the tunnel nor the guard is active.
                result.ServiceStopped=!after.Running&&!after.GuardActive&&after.Error=="";
                try{
                    var info=new ProcessStartInfo("ipconfig","/flushdns"){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true};
                    // Standard output is read to the end before waiting, so ipconfig cannot stall
                    // on a full pipe; any failure to start leaves DnsCacheFlushed false.
                    using(var process=Process.Start(info)){ process.StandardOutput.ReadToEnd(); result.DnsCacheFlushed=process.WaitForExit(15000)&&process.ExitCode==0; }
                }catch{}
                result.RoutesAfter=NetworkSummary();
                return result;
            }
        }

        Dictionary<string,object> Status(out string text){
            text=Run("/tunnel-status",null,10000);
            // A null deserialization result becomes an empty dictionary, so the Flag, Number and
            // Text helpers fall back to their defaults.
            return json.Deserialize<Dictionary<string,object>>(text)??new Dictionary<string,object>();
        }
        static string Engine(){ return Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"SyvevexEngine.exe"); }
        /// <summary>Runs one engine verb with the request text in a file and returns the response file's text.</summary>
        static string Run(string verb,string request,int timeout){
            string engine=Engine();
            if(!File.Exists(engine)) throw new InvalidOperationException("Не найден системный компонент ZentaTra.");
            string folder=Path.Combine(Path.GetTempPath(),"ZentaTra","ipc");
            Directory.CreateDirectory(folder);
            // A fresh GUID per call keeps the request and response files of different calls and
            // processes apart in the shared folder.
            string id=Guid.NewGuid().ToString("N"), requestPath=Path.Combine(folder,id+".request"), responsePath=Path.Combine(folder,id+".response");
            // The finally block removes both files whether the engine succeeded, failed or was
            // killed.
            try{
                // A null request still writes an empty file, so the engine always receives an
                // existing request path.
                File.WriteAllText(requestPath,request??"",new UTF8Encoding(false));
                var info=new ProcessStartInfo(engine,verb+" \""+requestPath+"\" \""+responsePath+"\""){UseShellExecute=false,CreateNoWindow=true,RedirectStandardError=true,StandardErrorEncoding=Encoding.UTF8};
                using(var process=Process.Start(info)){
                    // Standard error is read asynchronously before waiting, so the engine does not
                    // block on a full pipe while the timeout runs.
                    var errorOutput=process.StandardError.ReadToEndAsync();
                    // A failure to kill is ignored; the caller still gets the timeout error.
                    if(!process.WaitForExit(timeout)){ try{process.Kill();}catch{} throw new InvalidOperationException("Модуль VPN не ответил вовремя."); }
                    string error=errorOutput.Result.Trim();
                    if(process.ExitCode!=0) throw new InvalidOperationException(string.IsNullOrWhiteSpace(error)?"Модуль VPN завершился с ошибкой.":error);
                }
                // An engine that exits cleanly without writing a response file yields an empty
                // string.
                return File.Exists(responsePath)?File.ReadAllText(responsePath,Encoding.UTF8):"";
            }finally{ try{File.Delete(requestPath);}catch{} try{File.Delete(responsePath);}catch{} }
        }
        /// <summary>
        /// Only a real JSON boolean counts, so a value such as the string "true" or the number 1
        /// reads as false.
        /// </summary>
        static bool Flag(Dictionary<string,object> d,string key){ object v; return d.TryGetValue(key,out v)&&v is bool&&(bool)v; }
        /// <summary>
        /// Convert.ToInt64 accepts the int, long or decimal values the serializer produces; a
        /// decimal such as 2.5 rounds to even (2), and a non-numeric string throws.
        /// </summary>
        static long Number(Dictionary<string,object> d,string key){ object v; return d.TryGetValue(key,out v)&&v!=null?Convert.ToInt64(v):0; }
        static string Text(Dictionary<string,object> d,string key,string fallback){ object v; return d.TryGetValue(key,out v)&&v!=null?Convert.ToString(v):fallback; }
        static List<string> Strings(Dictionary<string,object> d,string key){ object v; return d.TryGetValue(key,out v)&&v is IEnumerable&&!(v is string)?((IEnumerable)v).Cast<object>().Select(Convert.ToString).ToList():new List<string>(); }
        static List<string> Routes(Dictionary<string,object> d){ return Strings(d,"routes"); }
    }
}
