/*
 * Turns a source tunnel profile in JSON into a runtime configuration by rewriting its outbounds,
 * routing, DNS and inbounds, and adds a private syvevex section that VlessReadiness reads back.
 * Build requires exactly one vless outbound and makes sure a freedom outbound exists for direct
 * traffic. It places fixed rules first, so health-check and DNS-query traffic use the proxy and
 * port 53 traffic from the tun inbound goes to a dns outbound. Split-tunnel entries are then
 * sorted into IP/CIDR and domain rules, and the profile's own routing rules follow after all of
 * these. The server dictionary supplies the endpoint IP and an expiry that must still lie in the
 * future, and a random runtime id becomes the password of a local SOCKS inbound.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Web.Script.Serialization;

namespace ZentaTra
{
    internal static class VlessProfile
    {
        public static bool IsVless(Dictionary<string,object> server)
        {
            // This comparison ignores case, while Build matches outbound protocol values exactly
            // against "vless".
            object protocol;
            return server != null && server.TryGetValue("protocol", out protocol) &&
                   string.Equals(Convert.ToString(protocol), "vless", StringComparison.OrdinalIgnoreCase);
        }

        public static string Build(string source, SplitTunnelSettings split, bool killSwitch,
                                   Dictionary<string,object> server, IEnumerable<string> pingHosts)
        {
            // Raises the limit to 2,097,152 characters so larger profiles deserialize; the same
            // limit applies when the result is serialized.
            var js=new JavaScriptSerializer{MaxJsonLength=2097152};
            var config=js.Deserialize<Dictionary<string,object>>(source);
            object outboundsValue;
            if (config==null||!config.TryGetValue("outbounds", out outboundsValue))
                throw new InvalidOperationException("Неверный профиль VLESS.");
            var outbounds=js.ConvertToType<List<Dictionary<string,object>>>(outboundsValue);
            var candidates=outbounds.Where(x=>x.ContainsKey("protocol")&&Convert.ToString(x["protocol"])=="vless").ToList();
            // Both zero and several vless outbounds fail, because the tag of the single match is
            // the target of every proxied rule.
            if (candidates.Count!=1) throw new InvalidOperationException("В профиле нет выбранного сервера VLESS.");
            string proxyTag=Convert.ToString(candidates[0]["tag"]);
            // Only the first freedom outbound is used for direct traffic; if there is none, one
            // tagged syvevex-direct is appended.
            var direct=outbounds.FirstOrDefault(x=>Convert.ToString(x["protocol"])=="freedom");
            if (direct==null){
                direct=new Dictionary<string,object>{{"tag","syvevex-direct"},{"protocol","freedom"},{"settings",new Dictionary<string,object>()}};
                outbounds.Add(direct);
            }
            string directTag=Convert.ToString(direct["tag"]);
            // A dns outbound is always appended and is the target of the port 53 rule below.
            outbounds.Add(new Dictionary<string,object>{{"tag","syvevex-dns"},{"protocol","dns"},{"settings",new Dictionary<string,object>()}});
            // outboundsValue is reused as the out variable for routing and, later, for its rules.
            var routing=config.TryGetValue("routing", out outboundsValue)?js.ConvertToType<Dictionary<string,object>>(outboundsValue):new Dictionary<string,object>();
            // These rules are placed ahead of the split-tunnel and profile rules.
            var rules=new List<object>{
                new{type="field",inboundTag=new[]{"syvevex-check"},outboundTag=proxyTag},
                new{type="field",inboundTag=new[]{"syvevex-dns-query"},outboundTag=proxyTag},
                new{type="field",inboundTag=new[]{"syvevex-tun"},port="53",network="tcp,udp",outboundTag="syvevex-dns"}
            };
            if (split!=null&&split.Enabled){
                var ipList=new List<string>();
                var domainList=new List<string>();
                // Entries may be separated by newlines, commas, semicolons or spaces; empty pieces
                // are dropped.
                foreach(var raw in (split.Entries??"").Split(new[]{'\r','\n',',',';',' '},StringSplitOptions.RemoveEmptyEntries)){
                    var entry=raw.Trim(); if(entry=="") continue;
                    var ipPart=entry.Split('/')[0];
                    IPAddress address;
                    if(IPAddress.TryParse(ipPart,out address)){
                        var parts=entry.Split('/');
                        int bits;
                        if(parts.Length>2||(parts.Length==2&&(!int.TryParse(parts[1],out bits)||bits<0||bits>address.GetAddressBytes().Length*8)))
                            throw new InvalidOperationException("Неверная подсеть в раздельном туннелировании: "+entry);
                        ipList.Add(entry);
                    } else {
                        // Anything else is normalized as a host name, must pass Uri.CheckHostName,
                        // and becomes a domain: rule.
                        string host=SplitTunnel.NormalizeHost(entry);
                        if(Uri.CheckHostName(host)==UriHostNameType.Unknown) throw new InvalidOperationException("Неверное имя сайта: "+entry);
                        domainList.Add("domain:"+host);
                    }
                }
                if(ipList.Count==0&&domainList.Count==0) throw new InvalidOperationException("Добавьте хотя бы один сайт, IP-адрес или подсеть.");
                // In only mode the listed destinations go through the proxy and a catch-all
                // TCP/UDP rule sends the rest direct; in any other mode the listed destinations go
                // direct and everything else falls through to later rules.
                string destinationTag=string.Equals(split.Mode,"only",StringComparison.OrdinalIgnoreCase)?proxyTag:directTag;
                if(ipList.Count>0) rules.Add(new{type="field",ip=ipList,outboundTag=destinationTag});
                if(domainList.Count>0) rules.Add(new{type="field",domain=domainList,outboundTag=destinationTag});
                if(string.Equals(split.Mode,"only",StringComparison.OrdinalIgnoreCase))
                    rules.Add(new{type="field",network="tcp,udp",outboundTag=directTag});
            }
            // Existing profile rules are kept but appended after every generated rule.
            if (routing.TryGetValue("rules", out outboundsValue)&&outboundsValue!=null)
                rules.AddRange(js.ConvertToType<List<object>>(outboundsValue));
            routing["rules"]=rules;
            // The same random id is the local SOCKS password and is exposed as check_password in
            // the private section, so each built configuration has its own credential.
            var runtimeId=Guid.NewGuid().ToString("N");
            const string tun="syvevex-tun";
            const string tunnelName="tun";
            const string adapterName="ZentaTra-VLESS";
            const string title="ZentaTra VLESS";
            const int mtu=1400;
            var addresses=new[]{"169.254.86.1/30","fd72:7061:6c6f::1/64"};
            var dns=new[]{"1.1.1.1","8.8.8.8"};
            var allNetworks=new[]{"0.0.0.0/0","::/0"};
            const string strategy="auto";
            var acceptedProtocols=new[]{"dns","misconfigtun"};
            var tunInbound=new{
                tag=tun,
                protocol=tunnelName,
                settings=new{name=adapterName,desc=title,mtu=mtu,gateway=addresses,dns=dns,autoSystemRoutingTable=allNetworks,autoOutboundsInterface=strategy,autoSystemWfpBlockLeak=acceptedProtocols},
                sniffing=new{enabled=true,destOverride=new[]{"http","tls","quic"},routeOnly=true}
            };
            // A password-protected SOCKS listener on loopback port 19085, tagged syvevex-check,
            // which the first routing rule sends through the proxy.
            var checkInbound=new{
                tag="syvevex-check",
                listen="127.0.0.1",
                port=19085,
                protocol="socks",
                settings=new{auth="password",accounts=new[]{new{user="syvevex",pass=runtimeId}},udp=true}
            };
            DateTimeOffset expiresAt;
            // The expiry is parsed with the invariant culture and read as UTC when it has no
            // offset; a missing, unparsable or past value stops the build before any section of
            // config is replaced.
            if (!server.ContainsKey("expires_at") ||
                !DateTimeOffset.TryParse(Convert.ToString(server["expires_at"]), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out expiresAt) || expiresAt <= DateTimeOffset.UtcNow)
                throw new InvalidOperationException("Срок подписки VLESS истёк. Обновите доступы с сайта.");
            // Logging is switched off in the generated configuration.
            config["log"]=new{loglevel="none"};
            config["routing"]=routing;
            config["outbounds"]=outbounds;
            // DNS queries carry the syvevex-dns-query tag, which the second routing rule sends
            // through the proxy, and ask for IPv4 only.
            config["dns"]=new{
                tag="syvevex-dns-query",
                queryStrategy="UseIPv4",
                enableParallelQuery=true,
                servers=new object[]{
                    new{address="https://1.1.1.1/dns-query",timeoutMs=2500},
                    new{address="https://8.8.8.8/dns-query",timeoutMs=2500}
                }
            };
            // Any inbounds in the source profile are replaced by just these two.
            config["inbounds"]=new object[]{tunInbound,checkInbound};
            config["syvevex"]=new{
                protocol="vless",
                endpoint_ip=Convert.ToString(server["server_ip"]),
                connection_id=Guid.NewGuid().ToString("N"),
                expires_unix=expiresAt.ToUnixTimeSeconds(),
                kill_switch=killSwitch&&(split==null||!split.Enabled),
                split_enabled=split!=null&&split.Enabled,
                check_user="syvevex",
                check_password=runtimeId,
                ping_hosts=pingHosts.Distinct().Take(32).ToArray()
            };
            return js.Serialize(config);
        }

        public static bool IsRuntimeConfiguration(string value)
        {
            // Only checks that the text begins with an opening brace after leading whitespace; the
            // JSON is not parsed.
            return !string.IsNullOrWhiteSpace(value) && value.TrimStart().StartsWith("{");
        }
    }
}
