/*
 * Unit tests for VlessProfile.Build and VlessReadiness.Matches. Each test feeds a small
 * outbound/routing JSON profile, split-tunnel settings, server details and ping hosts into Build,
 * then reads the generated config back as nested dictionaries and lists. They check rule order,
 * added outbounds and inbounds, the "syvevex" metadata block, and which inputs make Build throw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;
using static ZentaTra.Tests.TestEnvironment;

namespace ZentaTra.Tests
{
    public class VlessTests
    {
        /// <summary>
        /// The shared profile is written with single quotes for readability; Build turns them into
        /// double quotes. It has one vless outbound and one freedom outbound, a private-IP direct
        /// rule, and an inbound that the output should drop.
        /// </summary>
        const string Source = "{'outbounds':[{'tag':'proxy','protocol':'vless','settings':{}},{'tag':'direct','protocol':'freedom'}],'routing':{'rules':[{'type':'field','ip':['geoip:private'],'outboundTag':'direct'}]},'inbounds':[{'tag':'old'}]}";
        static Dictionary<string, object> Server(string expires = "2099-01-01T00:00:00Z") => new Dictionary<string, object> { { "server_ip", "203.0.113.9" }, { "expires_at", expires } };
        /// <summary>
        /// Split tunnelling is enabled only when entries is non-null, always in "only" mode. The
        /// duplicated ping host "a" checks deduplication.
        /// </summary>
        static string Build(string source, string entries, string expires = "2099-01-01T00:00:00Z") =>
            VlessProfile.Build(source.Replace('\'', '"'), new SplitTunnelSettings { Enabled = entries != null, Mode = "only", Entries = entries }, true, Server(expires), new[] { "a", "a", "b" });

        [Fact]
        public void BuildRoutesOnlyModeThroughTheProxyAndReadinessMatchesItsOwnReport() {
            string built = Build(Source, "10.0.0.0/8 https://Example.com/path");
            var config = Json(built);
            var rules = ((IList)((Dictionary<string, object>)config["routing"])["rules"]).Cast<Dictionary<string, object>>().ToList();
            // The expected order is two leading proxy rules, then the DNS rule, then one proxy
            // rule per split entry (the subnet, then the domain), then the two direct rules. The
            // last direct rule keeps the source's geoip:private rule.
            Assert.Equal(new[] { "proxy", "proxy", "syvevex-dns", "proxy", "proxy", "direct", "direct" }, rules.Select(x => x["outboundTag"]));
            Assert.Equal("10.0.0.0/8", ((IList)rules[3]["ip"])[0]);
            // The URL is reduced to its lowercased host, with the scheme and path dropped.
            Assert.Equal("domain:example.com", ((IList)rules[4]["domain"])[0]);
            Assert.Equal("geoip:private", ((IList)rules[6]["ip"])[0]);
            Assert.Equal("syvevex-dns", ((IList)config["outbounds"]).Cast<Dictionary<string, object>>().Last()["tag"]);
            var inbounds = ((IList)config["inbounds"]).Cast<Dictionary<string, object>>().ToList();
            Assert.Equal(new[] { "syvevex-tun", "syvevex-check" }, inbounds.Select(x => x["tag"]));
            var own = (Dictionary<string, object>)config["syvevex"];
            var account = (Dictionary<string, object>)((IList)((Dictionary<string, object>)inbounds[1]["settings"])["accounts"])[0];
            Assert.Equal(own["check_password"], account["pass"]);
            // expires_unix is 4070908800, which is the default expiry 2099-01-01T00:00:00Z in Unix
            // seconds. kill_switch reads false here even though Build was passed true, because
            // split tunnelling is on.
            Assert.Equal(new object[] { "203.0.113.9", false, true, 4070908800L }, new[] { "endpoint_ip", "kill_switch", "split_enabled", "expires_unix" }.Select(k => own[k]));
            Assert.Equal(new[] { "a", "b" }, ((IList)own["ping_hosts"]).Cast<string>());
            string Report(string state, string id, string ip) => new JavaScriptSerializer().Serialize(new { state, connection_id = id, endpoint_ip = ip });
            string cid = (string)own["connection_id"];
            // A report matches only when the state, the connection id and the endpoint IP all
            // agree with the built config. The next three asserts each change exactly one of
            // these.
            Assert.True(VlessReadiness.Matches(built, Report("connected", cid, "203.0.113.9"), "connected"));
            Assert.False(VlessReadiness.Matches(built, Report("starting", cid, "203.0.113.9"), "connected"));
            Assert.False(VlessReadiness.Matches(built, Report("connected", Guid.NewGuid().ToString("N"), "203.0.113.9"), "connected"));
            Assert.False(VlessReadiness.Matches(built, Report("connected", cid, "203.0.113.10"), "connected"));
        }

        [Fact]
        public void BuildAddsDirectOutboundAndKeepsKillSwitchWithoutSplit() {
            // With a null entry list there is no split. Build adds its own direct outbound and
            // keeps the kill switch on.
            var config = Json(Build("{'outbounds':[{'tag':'p','protocol':'vless'}]}", null));
            Assert.Equal(new[] { "p", "syvevex-direct", "syvevex-dns" }, ((IList)config["outbounds"]).Cast<Dictionary<string, object>>().Select(x => x["tag"]));
            Assert.Equal(3, ((IList)((Dictionary<string, object>)config["routing"])["rules"]).Count);
            Assert.Equal(true, ((Dictionary<string, object>)config["syvevex"])["kill_switch"]);
        }

        [Theory]
        [InlineData("{'routing':{}}", "10.0.0.1", "2099-01-01", "Неверный профиль")]
        [InlineData("{'outbounds':[{'tag':'b','protocol':'freedom'}]}", "10.0.0.1", "2099-01-01", "нет выбранного")]
        [InlineData("{'outbounds':[{'tag':'a','protocol':'vless'},{'tag':'b','protocol':'vless'}]}", "10.0.0.1", "2099-01-01", "нет выбранного")]
        [InlineData(Source, "10.0.0.0/33", "2099-01-01", "Неверная подсеть")]
        [InlineData(Source, "bad_host!", "2099-01-01", "Неверное имя")]
        [InlineData(Source, ", ;", "2099-01-01", "хотя бы один")]
        [InlineData(Source, "10.0.0.1", "2001-01-01", "истёк")]
        [InlineData(Source, "10.0.0.1", "someday", "истёк")]
        public void BuildRefusesBadProfilesListsAndExpiredSubscriptions(string source, string entries, string expires, string message) {
            Assert.Contains(message, Assert.Throws<InvalidOperationException>(() => Build(source, entries, expires)).Message);
        }
    }
}
