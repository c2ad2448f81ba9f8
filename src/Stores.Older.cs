/*
 * Persists a session (token, device id, email) and a short list of known account emails, each
 * encrypted with Windows DPAPI for the current user under the local application data folder. Keeps
 * split-tunnel settings as JSON in the same folder, seeding them from an embedded default resource
 * when the file is absent or unreadable, and imports address lists from arbitrary JSON files.
 * SplitTunnel turns the settings' entries into IPv4 CIDR blocks and rewrites the AllowedIPs, DNS
 * and MTU lines of a WireGuard-style config. KillSwitchPolicy takes and returns the same config
 * text, splitting full-route entries when neither its flag nor split tunneling is on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Reflection;
using System.Collections;
using System.Text.RegularExpressions;
namespace ZentaTra {
    internal static class SecureStore {
        static readonly string Folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZentaTra");
        /// <summary>
        /// The session file holds token, device id and email joined by newlines and encrypted as
        /// one blob.
        /// </summary>
        static readonly string FilePath=Path.Combine(Folder,"session.dat");
        /// <summary>
        /// Fields are not escaped, so Load recovers them by splitting on the same newline
        /// character.
        /// </summary>
        public static void Save(string token,string deviceId,string email){
            Directory.CreateDirectory(Folder);
            byte[] data=Encoding.UTF8.GetBytes(token+"\n"+deviceId+"\n"+email);
            File.WriteAllBytes(FilePath,ProtectedData.Protect(data,null,DataProtectionScope.CurrentUser));
        }
        public static string[] Load(){
            // Any failure returns null: a missing file, unreadable bytes, or data protected for
            // another user. Callers must check both null and the array length.
            try{return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(FilePath),null,DataProtectionScope.CurrentUser)).Split('\n');}
            catch{return null;}
        }
        /// <summary>
        /// Replaces only the token and keeps the stored device id and email. A blank token does
        /// nothing. The device id falls back to the parameter when none is stored. The email falls
        /// back to the most recently remembered account, else empty.
        /// </summary>
        public static void UpdateToken(string token,string fallbackDeviceId){
            if(String.IsNullOrWhiteSpace(token))return;
            string[] old=Load();
            string deviceId=old!=null&&old.Length>1&&!String.IsNullOrWhiteSpace(old[1])?old[1]:fallbackDeviceId;
            string email=old!=null&&old.Length>2?old[2]:"";
            if(String.IsNullOrWhiteSpace(email))email=KnownAccountStore.Load().FirstOrDefault() ?? "";
            Save(token,deviceId,email);
        }
        /// <summary>
        /// Errors are swallowed, and File.Delete does not throw for a missing file.
        /// </summary>
        public static void Clear(){try{File.Delete(FilePath);}catch{}}
    }

    /// <summary>
    /// Keeps a most-recent-first list of at most ten lowercase emails in a separate DPAPI-protected
    /// file.
    /// </summary>
    internal static class KnownAccountStore {
        static readonly string Folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZentaTra");
        static readonly string FilePath=Path.Combine(Folder,"accounts.dat");
        public static List<string> Load(){
            try{
                byte[] protectedData=File.ReadAllBytes(FilePath);
                byte[] data=ProtectedData.Unprotect(protectedData,null,DataProtectionScope.CurrentUser);
                string[] lines=Encoding.UTF8.GetString(data).Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries);
                // Entries are trimmed, lowercased and deduplicated keeping the first occurrence,
                // then capped at ten. Any failure yields an empty list, so callers never get null.
                return lines.Select(x=>x.Trim().ToLowerInvariant()).Where(x=>x.Length>0).Distinct(StringComparer.OrdinalIgnoreCase).Take(10).ToList();
            }catch{return new List<string>();}
        }
        /// <summary>
        /// Moves the email to the front. For example, [a, b, c] after Remember("B ") becomes [b, a,
        /// c].
        /// </summary>
        public static void Remember(string email){
            email=(email ?? "").Trim().ToLowerInvariant();
            if(email.Length==0)return;
            var accounts=Load();
            accounts.RemoveAll(x=>string.Equals(x,email,StringComparison.OrdinalIgnoreCase));
            accounts.Insert(0,email);
            Save(accounts.Take(10));
        }
        /// <summary>
        /// Only trims here, because the comparison ignores case.
        /// </summary>
        public static void Forget(string email){
            email=(email ?? "").Trim();
            Save(Load().Where(x=>!string.Equals(x,email,StringComparison.OrdinalIgnoreCase)));
        }
        /// <summary>
        /// Write errors are ignored, so a failed Remember or Forget leaves the previous file in
        /// place.
        /// </summary>
        static void Save(System.Collections.Generic.IEnumerable<string> accounts){
            try{
                Directory.CreateDirectory(Folder);
                byte[] plain=Encoding.UTF8.GetBytes(string.Join("\n",accounts));
                File.WriteAllBytes(FilePath,ProtectedData.Protect(plain,null,DataProtectionScope.CurrentUser));
            }catch{}
        }
    }

    internal sealed class SplitTunnelSettings {
        public bool Enabled { get; set; }
        public string Mode { get; set; }
        public string Entries { get; set; }
    }

    internal static class SplitTunnelStore {
        static readonly string FilePath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZentaTra","split-tunnel.json");
        /// <summary>
        /// A missing or unparsable file, or a null result, writes the defaults to disk and returns
        /// them. A stored file with an empty Mode gets "only" in memory only.
        /// </summary>
        public static SplitTunnelSettings Load(){
            try{
                var settings=new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<SplitTunnelSettings>(File.ReadAllText(FilePath,Encoding.UTF8));
                if(settings!=null){if(String.IsNullOrEmpty(settings.Mode))settings.Mode="only";return settings;}
            }catch{}
            var defaults=LoadDefaults();
            Save(defaults);
            return defaults;
        }
        /// <summary>
        /// Takes Entries from the embedded resource but forces Enabled off and Mode "only". If the
        /// resource cannot be read or parsed, it falls back to empty entries.
        /// </summary>
        static SplitTunnelSettings LoadDefaults(){
            try{
                using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("ZentaTra.Resources.DefaultSplitTunnel.json")){
                    using(var reader=new StreamReader(stream,Encoding.UTF8)){
                        var settings=new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<SplitTunnelSettings>(reader.ReadToEnd());
                        if(settings!=null){settings.Enabled=false;settings.Mode="only";return settings;}
                    }
                }
            }catch{}
            return new SplitTunnelSettings{Enabled=false,Mode="only",Entries=""};
        }
        /// <summary>
        /// Unlike the DPAPI stores, IO errors propagate to the caller. UTF8Encoding(false) writes
        /// no byte order mark.
        /// </summary>
        public static void Save(SplitTunnelSettings value){
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath,new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(value),new UTF8Encoding(false));
        }
    }
    internal static class SplitTunnelImport {
        static readonly string[] AddressKeys={"hostname","ip","cidr","address","network","subnet","host"};
        /// <summary>
        /// Parse errors become an InvalidOperationException with a user-facing message. Results are
        /// trimmed and deduplicated case-insensitively in first-seen order. An empty result also
        /// throws.
        /// </summary>
        public static List<string> Read(string path){
            var serializer=new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=8*1024*1024,RecursionLimit=100};
            object root;
            try{root=serializer.DeserializeObject(File.ReadAllText(path,Encoding.UTF8));}
            catch{throw new InvalidOperationException("Файл не является корректным JSON.");}
            var values=new List<string>();
            Collect(root,values);
            values=values.Select(x=>x.Trim()).Where(x=>x!="").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if(values.Count==0)throw new InvalidOperationException("В JSON не найдены поля hostname, ip, cidr, address, network или subnet.");
            return values;
        }
        static void Collect(object node,List<string> values){
            var dict=node as Dictionary<string,object>;
            if(dict!=null){
                bool found=false;
                foreach(string key in AddressKeys){
                    object raw;
                    // Objects and arrays under an address key do not count as found. Recursion
                    // then visits them, but bare strings inside arrays are dropped, so a list of
                    // plain strings contributes nothing.
                    if(dict.TryGetValue(key,out raw)&&raw!=null&&!(raw is IDictionary)){
                        if(!(raw is IEnumerable)||raw is string){
                            string value=Convert.ToString(raw).Trim();
                            if(value!="")values.Add(value);
                            // An empty value still marks the object as found and stops descent.
                            found=true;
                        }
                    }
                }
                if(!found)foreach(object child in dict.Values)Collect(child,values);
                return;
            }
            if(node is string)return;
            var enumerable=node as IEnumerable;
            if(enumerable!=null)foreach(object item in enumerable)Collect(item,values);
        }
    }

    internal static class SplitTunnel {
        /// <summary>
        /// Network packs the four octets with the first octet in the highest bits. Summarize and
        /// TryCidr keep it masked to its prefix.
        /// </summary>
        struct Cidr { public uint Network; public int Prefix; public Cidr(uint n,int p){Network=n;Prefix=p;} }
        /// <summary>
        /// A null or disabled setting returns the config unchanged. Otherwise entries are resolved,
        /// the route set is built by mode, the server's own /32 is kept out, and the merged list
        /// replaces AllowedIPs.
        /// </summary>
        public static string Apply(string config,SplitTunnelSettings settings,string serverIp){
            if(settings==null||!settings.Enabled) return config;
            var hosts=Resolve(settings.Entries);
            if(hosts.Count==0)throw new InvalidOperationException("Добавьте хотя бы один сайт, IP-адрес или подсеть.");
            uint serverIpValue;bool hasServerIp=TryIp(serverIp,out serverIpValue);
            List<Cidr> allowed;
            // Bypass starts from the whole IPv4 space and carves out each entry, so everything
            // except the listed addresses goes through the tunnel.
            if(settings.Mode=="bypass"){
                allowed=new List<Cidr>{new Cidr(0,0)};
                foreach(var host in hosts) allowed=Subtract(allowed,host);
                if(hasServerIp)allowed=Subtract(allowed,new Cidr(serverIpValue,32));
                if(allowed.Count==0)throw new InvalidOperationException("Список исключений перекрывает весь интернет.");
            } else {
                allowed=hosts;
                if(hasServerIp)allowed=Subtract(allowed,new Cidr(serverIpValue,32));
            }
            allowed=Summarize(allowed);
            string allowedIps=String.Join(", ",allowed.OrderBy(x=>x.Network).ThenBy(x=>x.Prefix).Select(Format));
            // Every AllowedIPs line is replaced, so each peer section gets the same list.
            config=Regex.Replace(config,"(?im)^AllowedIPs\\s*=.*$","AllowedIPs = "+allowedIps);
            // Removes each DNS line together with its line break.
            if(settings.Mode=="only")config=Regex.Replace(config,"(?im)^DNS\\s*=.*(?:\\r?\\n)?","");
            // Forces MTU 1360 by replacing an existing line or inserting after each [Interface]
            // header. With neither present, the config keeps no MTU line.
            config=Regex.IsMatch(config,"(?im)^MTU\\s*=")
                ? Regex.Replace(config,"(?im)^MTU\\s*=.*$","MTU = 1360")
                : Regex.Replace(config,"(?im)^\\[Interface\\]\\s*$","[Interface]"+Environment.NewLine+"MTU = 1360");
            return config;
        }
        /// <summary>
        /// Entries split on newlines, commas, semicolons and spaces. Each is tried as IPv4 or CIDR
        /// first. Otherwise it is treated as a host name and resolved through blocking DNS calls,
        /// with every IPv4 address added as /32.
        /// </summary>
        static List<Cidr> Resolve(string entries){
            var result=new List<Cidr>();
            string[] parts=(entries ?? "").Split(new[]{'\r','\n',',',';',' '},StringSplitOptions.RemoveEmptyEntries);
            foreach(string raw in parts.Select(x=>x.Trim()).Where(x=>x!="")){
                // Strips the prefix and brackets only for the IPv6 check, for example
                // "[2001:db8::1]/64" becomes "2001:db8::1".
                string bare=raw.Split('/')[0].Trim();
                string address=bare.Trim('[',']');
                IPAddress parsedIp;
                if(IPAddress.TryParse(address,out parsedIp) && parsedIp.AddressFamily==System.Net.Sockets.AddressFamily.InterNetworkV6)throw new InvalidOperationException("IPv6-адреса пока не поддерживаются в раздельном туннелировании. Добавьте IPv4-адрес, IPv4-подсеть или название сайта.");
                Cidr cidr;
                if(TryCidr(raw,out cidr)) result.Add(cidr);
                else{
                    string host=NormalizeHost(raw);
                    try{
                        var addresses=Dns.GetHostAddresses(host);
                        var ipv4=addresses.Where(x=>x.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork).ToList();
                        if(ipv4.Count==0&&addresses.Any(x=>x.AddressFamily==System.Net.Sockets.AddressFamily.InterNetworkV6))throw new InvalidOperationException("Сайт «"+raw+"» доступен только по IPv6. Сейчас добавьте сайт или сервер с IPv4-адресом.");
                        if(ipv4.Count==0)throw new InvalidOperationException();
                        foreach(var item in ipv4){uint ip;if(TryIp(item.ToString(),out ip))result.Add(new Cidr(ip,32));}
                    }catch(InvalidOperationException ex){
                        if(ex.Message.IndexOf("IPv6",StringComparison.OrdinalIgnoreCase)>=0)throw;
                        throw new InvalidOperationException("Не удалось определить IPv4-адрес сайта: "+raw);
                    }catch{throw new InvalidOperationException("Не удалось определить IPv4-адрес сайта: "+raw);}
                }
            }
            return Summarize(result);
        }
        internal static string NormalizeHost(string value){
            string raw=(value ?? "").Trim();
            Uri uri;
            if(Uri.TryCreate(raw,UriKind.Absolute,out uri)&&!String.IsNullOrWhiteSpace(uri.Host))
                return uri.DnsSafeHost.TrimEnd('.');
            if(raw.Contains("/")||raw.Contains(":")){
                if(Uri.TryCreate("https://"+raw.TrimStart('/'),UriKind.Absolute,out uri)&&!String.IsNullOrWhiteSpace(uri.Host))
                    return uri.DnsSafeHost.TrimEnd('.');
            }
            return raw.TrimEnd('.');
        }
        /// <summary>
        /// Masks each block to its prefix, drops exact duplicates, then merges sibling pairs into
        /// their parent, one merge per pass until none remain. Finally it drops blocks contained in
        /// a broader one.
        /// </summary>
        static List<Cidr> Summarize(IEnumerable<Cidr> source){
            var dict=source.Select(x=>new Cidr(x.Network & Mask(x.Prefix),x.Prefix)).GroupBy(Key).ToDictionary(x=>x.Key,x=>x.First());
            bool changed;
            do{
                changed=false;
                foreach(var item in dict.Values.OrderByDescending(x=>x.Prefix).ToList()){
                    // A /0 block has no sibling.
                    if(item.Prefix==0)continue;
                    if(!dict.ContainsKey(Key(item)))continue;
                    var sibling=new Cidr(item.Network ^ (1u << (32-item.Prefix)),item.Prefix);
                    if(dict.ContainsKey(Key(sibling))){
                        dict.Remove(Key(item));dict.Remove(Key(sibling));
                        var parent=new Cidr(item.Network & Mask(item.Prefix-1),item.Prefix-1);
                        dict[Key(parent)]=parent;changed=true;break;
                    }
                }
            }while(changed);
            // Sorting broader prefixes first guarantees a containing block is already in the final
            // list before the blocks it contains are checked.
            var sorted=dict.Values.OrderBy(x=>x.Prefix).ThenBy(x=>x.Network).ToList();
            var final=new List<Cidr>();
            foreach(var item in sorted){
                bool inside=final.Any(parent=>parent.Prefix<=item.Prefix&&Contains(parent,item.Network));
                if(!inside)final.Add(item);
            }
            return final;
        }
        static string Key(Cidr c) { return c.Network+"/"+c.Prefix; }
        static bool TryCidr(string value,out Cidr cidr){
            cidr=default(Cidr);
            string[] p=value.Split('/');
            uint ip;
            if(p.Length==1&&TryIp(p[0],out ip)){cidr=new Cidr(ip,32);return true;}
            int prefix;
            if(p.Length!=2||!TryIp(p[0],out ip)||!Int32.TryParse(p[1],out prefix)||prefix<0||prefix>32)return false;
            cidr=new Cidr(ip&Mask(prefix),prefix);return true;
        }
        static bool TryIp(string value,out uint result){
            result=0;IPAddress address;
            if(!IPAddress.TryParse(value,out address)||address.AddressFamily!=System.Net.Sockets.AddressFamily.InterNetwork)return false;
            var b=address.GetAddressBytes();
            result=(uint)b[0]<<24 | (uint)b[1]<<16 | (uint)b[2]<<8 | b[3];return true;
        }
        /// <summary>
        /// Prefix 0 is special-cased because C# masks a uint shift count to its low five bits, so
        /// shifting by 32 would leave MaxValue instead of 0. A /24 gives 0xFFFFFF00.
        /// </summary>
        static uint Mask(int prefix){return prefix==0?0:uint.MaxValue<<(32-prefix);}
        /// <summary>
        /// Assumes c.Network is already masked.
        /// </summary>
        static bool Contains(Cidr c,uint ip){return (ip & Mask(c.Prefix))==c.Network;}
        static List<Cidr> Subtract(List<Cidr> source,Cidr excluded){
            var output=new List<Cidr>();
            foreach(var item in source) SubtractOne(item,excluded,output);
            return output;
        }
        static void SubtractOne(Cidr item,Cidr excluded,List<Cidr> output){
            if(!Overlaps(item,excluded)){output.Add(item);return;}
            if(excluded.Prefix<=item.Prefix&&Contains(excluded,item.Network))return;
            if(item.Prefix>=32)return;
            int nextPrefix=item.Prefix+1;uint half=1u<<(32-nextPrefix);
            SubtractOne(new Cidr(item.Network,nextPrefix),excluded,output);
            SubtractOne(new Cidr(item.Network+half,nextPrefix),excluded,output);
        }
        /// <summary>
        /// Two CIDR blocks overlap exactly when they agree on the bits of the shorter prefix, which
        /// means one contains the other.
        /// </summary>
        static bool Overlaps(Cidr a,Cidr b){int p=Math.Min(a.Prefix,b.Prefix);return (a.Network & Mask(p))==(b.Network & Mask(p));}
        static string Format(Cidr c){return (c.Network>>24 & 255)+"."+(c.Network>>16 & 255)+"."+(c.Network>>8 & 255)+"."+(c.Network & 255)+"/"+c.Prefix;}
    }
    internal static class KillSwitchPolicy {
        public static string Apply(string config,bool enabled,SplitTunnelSettings split){
            // Returns the config unchanged when the flag is set or split tunneling is enabled.
            if(enabled||split!=null&&split.Enabled)return config;
            return Regex.Replace(config,"(?im)^AllowedIPs\\s*=.*$",match=>{
                string line=match.Value;
                int eq=line.IndexOf('=');
                if(eq<0)return line;
                var entries=line.Substring(eq+1).Split(',').Select(x=>x.Trim()).Where(x=>x!="").ToList();
                var routes=new List<string>();
                foreach(string entry in entries){
                    if(entry=="0.0.0.0/0"){routes.Add("0.0.0.0/1");routes.Add("128.0.0.0/1");}
                    else if(entry=="::/0"){routes.Add("::/1");routes.Add("8000::/1");}
                    else routes.Add(entry);
                }
                return "AllowedIPs = "+String.Join(", ",routes);
            });
        }
    }
}
