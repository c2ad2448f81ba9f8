/*
 * Stand-in for the real SyvevexEngine.exe, which cannot be had; it is not a VPN.
 * /api "<request>" "<response>" forwards {method,path,body,token} over HTTP to <server>api/v1/<path>
 * and writes {status,data}; /downloadupdate "<relative path>" "<destination>" fetches <server><path>.
 * <server> is ZENTATRA_SERVER_URL (default http://127.0.0.1:8787/). The tunnel verbs keep the
 * connected configuration ({configuration,applications} request), the bypass applications it was
 * handed and a plain device state (endpoint, routes, guard, handshake, counters)
 * in tunnel.json under ZENTATRA_ENGINE_STATE (default LocalApplicationData/ZentaTra/engine).
 * Errors go to stderr with exit code 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

static class Program {
    static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=int.MaxValue};
    static readonly Encoding Utf8=new UTF8Encoding(false);
    const long InitiationBytes=148, ResponseBytes=92, RekeySeconds=120;

    static int Main(string[] args){
        try{
            if(args.Length<3) throw new ArgumentException("usage: SyvevexEngine /api|/downloadupdate|/tunnel-connect|/tunnel-disconnect|/tunnel-status <a> <b>");
            switch(args[0]){
                case "/api": Api(args[1],args[2]); break;
                case "/downloadupdate": Download(args[1],args[2]); break;
                case "/tunnel-connect": Connect(Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(args[1],Encoding.UTF8))); break;
                case "/tunnel-disconnect": if(File.Exists(StateFile())) File.Delete(StateFile()); break;
                case "/tunnel-status": WriteAtomic(args[2],Json.Serialize(Status())); break;
                default: throw new ArgumentException("Неизвестная команда "+args[0]);
            }
            return 0;
        }catch(Exception error){
            var inner=error; while(inner.InnerException!=null) inner=inner.InnerException;
            Console.Error.WriteLine(error.Message.Contains(inner.Message)?error.Message:error.Message+" "+inner.Message);
            return 1;
        }
    }

    static string Server(){ var url=Environment.GetEnvironmentVariable("ZENTATRA_SERVER_URL"); url=string.IsNullOrWhiteSpace(url)?"http://127.0.0.1:8787/":url.Trim(); return url.EndsWith("/")?url:url+"/"; }
    static HttpClient Client(){ return new HttpClient{Timeout=TimeSpan.FromSeconds(20)}; }

    static void Api(string requestPath,string responsePath){
        var request=Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(requestPath,Encoding.UTF8));
        string method=Convert.ToString(request["method"]).ToUpperInvariant(), path=Convert.ToString(request["path"]).TrimStart('/');
        object body, token;
        var message=new HttpRequestMessage(new HttpMethod(method),Server()+"api/v1/"+path);
        if(request.TryGetValue("body",out body)&&body!=null) message.Content=new StringContent(Json.Serialize(body),Utf8,"application/json");
        if(request.TryGetValue("token",out token)&&!string.IsNullOrEmpty(Convert.ToString(token))) message.Headers.Authorization=new AuthenticationHeaderValue("Bearer",Convert.ToString(token));
        using(var client=Client()) using(var response=client.SendAsync(message).GetAwaiter().GetResult()){
            string text=response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            object data=null;
            try{ if(!string.IsNullOrWhiteSpace(text)) data=Json.DeserializeObject(text); }catch(ArgumentException){}
            WriteAtomic(responsePath,Json.Serialize(new Dictionary<string,object>{{"status",(int)response.StatusCode},{"data",data}}));
        }
    }

    static void Download(string relative,string destination){
        using(var client=Client()) using(var response=client.GetAsync(Server()+relative.TrimStart('/')).GetAwaiter().GetResult()){
            if(!response.IsSuccessStatusCode) throw new InvalidOperationException("Сервер обновлений ответил "+(int)response.StatusCode+" на "+relative);
            File.WriteAllBytes(destination,response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult());
        }
    }

    static void WriteAtomic(string path,string text){ File.WriteAllText(path+".tmp",text,Utf8); if(File.Exists(path)) File.Delete(path); File.Move(path+".tmp",path); }

    static string StateFile(){
        var folder=Environment.GetEnvironmentVariable("ZENTATRA_ENGINE_STATE");
        if(string.IsNullOrWhiteSpace(folder)) folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZentaTra","engine");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder,"tunnel.json");
    }

    /// <summary>Checks the request's configuration, takes the device state from it, records the bypass applications (routing nothing) and starts with a first handshake.</summary>
    static void Connect(Dictionary<string,object> request){
        string configuration=Convert.ToString(request["configuration"]);
        var state=configuration.TrimStart().StartsWith("{")?Vless(configuration):Awg(configuration);
        state["configuration"]=configuration; state["applications"]=Strings(request,"applications");
        state["handshake_unix"]=DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        state["tx_bytes"]=InitiationBytes; state["rx_bytes"]=ResponseBytes;
        WriteAtomic(StateFile(),Json.Serialize(state));
    }

    static Dictionary<string,object> Awg(string configuration){
        var sections=new Dictionary<string,Dictionary<string,string>>(StringComparer.OrdinalIgnoreCase); Dictionary<string,string> current=null;
        foreach(var raw in configuration.Split('\n')){
            var line=raw.Trim(); if(line==""||line.StartsWith("#")) continue;
            if(line.StartsWith("[")&&line.EndsWith("]")){ current=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase); sections[line.Trim('[',']')]=current; continue; }
            int eq=line.IndexOf('='); if(current==null||eq<0) throw new InvalidOperationException("Неверная строка конфигурации AmneziaWG: "+line);
            current[line.Substring(0,eq).Trim()]=line.Substring(eq+1).Trim();
        }
        Dictionary<string,string> face, peer; string endpoint;
        if(!sections.TryGetValue("Interface",out face)||!face.ContainsKey("PrivateKey")) throw new InvalidOperationException("В конфигурации AmneziaWG нет [Interface] с PrivateKey.");
        if(!sections.TryGetValue("Peer",out peer)||!peer.ContainsKey("PublicKey")||!peer.TryGetValue("Endpoint",out endpoint)) throw new InvalidOperationException("В конфигурации AmneziaWG нет [Peer] с PublicKey и Endpoint.");
        var match=Regex.Match(endpoint,@"^\[?([^\[\]]+?)\]?:(\d{1,5})$"); int port;
        if(!match.Success||!int.TryParse(match.Groups[2].Value,out port)||port<1||port>65535) throw new InvalidOperationException("Неверный Endpoint: "+endpoint);
        var routes=List(peer,"AllowedIPs");
        return new Dictionary<string,object>{{"protocol","awg"},{"endpoint_ip",match.Groups[1].Value},{"connection_id",""},{"routes",routes},{"dns",List(face,"DNS")},
            {"guard_active",routes.Contains("0.0.0.0/0")||routes.Contains("::/0")}};
    }
    static List<string> List(Dictionary<string,string> section,string key){ string v; return section.TryGetValue(key,out v)?v.Split(',').Select(x=>x.Trim()).Where(x=>x!="").ToList():new List<string>(); }

    static Dictionary<string,object> Vless(string configuration){
        Dictionary<string,object> config, own; object value;
        try{ config=Json.Deserialize<Dictionary<string,object>>(configuration); }catch(ArgumentException){ throw new InvalidOperationException("Конфигурация VLESS не является JSON."); }
        if(config==null||!config.TryGetValue("syvevex",out value)||(own=value as Dictionary<string,object>)==null||!own.ContainsKey("endpoint_ip")||!own.ContainsKey("connection_id"))
            throw new InvalidOperationException("В конфигурации VLESS нет раздела syvevex.");
        var tun=(config.TryGetValue("inbounds",out value)?value as IEnumerable:null)?.OfType<Dictionary<string,object>>().FirstOrDefault(x=>x.TryGetValue("tag",out value)&&Convert.ToString(value)=="syvevex-tun");
        if(tun==null||!(tun["settings"] is Dictionary<string,object>)) throw new InvalidOperationException("В конфигурации VLESS нет входа syvevex-tun.");
        var settings=(Dictionary<string,object>)tun["settings"];
        return new Dictionary<string,object>{{"protocol","vless"},{"endpoint_ip",Convert.ToString(own["endpoint_ip"])},{"connection_id",Convert.ToString(own["connection_id"])},
            {"routes",Strings(settings,"autoSystemRoutingTable")},{"dns",Strings(settings,"dns")},{"guard_active",own.TryGetValue("kill_switch",out value)&&value is bool&&(bool)value}};
    }
    static List<string> Strings(Dictionary<string,object> d,string key){ object v; return d.TryGetValue(key,out v)&&v is IEnumerable&&!(v is string)?((IEnumerable)v).Cast<object>().Select(Convert.ToString).ToList():new List<string>(); }

    /// <summary>Reports the device; a running one renews its handshake every 120 seconds, counting the handshake bytes.</summary>
    static Dictionary<string,object> Status(){
        var path=StateFile();
        if(!File.Exists(path)) return new Dictionary<string,object>{{"state","stopped"},{"running",false}};
        var state=Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(path,Encoding.UTF8));
        long now=DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if(now-Convert.ToInt64(state["handshake_unix"])>=RekeySeconds){
            state["handshake_unix"]=now; state["tx_bytes"]=Convert.ToInt64(state["tx_bytes"])+InitiationBytes; state["rx_bytes"]=Convert.ToInt64(state["rx_bytes"])+ResponseBytes;
            WriteAtomic(path,Json.Serialize(state));
        }
        state["state"]="running"; state["running"]=true; state["interface_ready"]=true; state["has_statistics"]=true;
        return state;
    }
}
