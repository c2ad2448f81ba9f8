/*
 * Tests how SplitTunnel.Apply rewrites a WireGuard-style config: in "bypass" mode the listed
 * ranges leave the tunnel, and in "only" mode only they enter it. The server's own address is
 * always kept out of the tunnel, and MTU is set to 1360. The file also covers the lists Apply
 * refuses, how KillSwitchPolicy splits the default routes, which address fields SplitTunnelImport
 * reads from JSON, and how ApplicationSplitStore.Validate checks application paths.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace ZentaTra.Tests
{
    public class SplitTunnelTests
    {
        const string Config = "[Interface]\nPrivateKey = k\nDNS = 1.1.1.1\n\n[Peer]\nAllowedIPs = 0.0.0.0/0, ::/0\nEndpoint = 203.0.113.5:51820\n";

        static bool Routed(string config, string ip) {
            uint value = Ip(ip);
            return config.Split('\n').Single(x => x.StartsWith("AllowedIPs")).Substring(13).Split(new[] { ", " }, 0).Any(c => {
                // A prefix of 0 needs its own case, because C# masks a 32-bit shift count to five
                // bits: shifting by 32 would leave all ones instead of zero.
                int prefix = int.Parse(c.Split('/')[1]); uint mask = prefix == 0 ? 0 : uint.MaxValue << (32 - prefix);
                return (value & mask) == Ip(c.Split('/')[0]);
            });
        }
        static uint Ip(string ip) { var b = IPAddress.Parse(ip).GetAddressBytes(); return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]); }

        [Fact]
        public void BypassRoutesAllButTheListAndTheServer() {
            string result = SplitTunnel.Apply(Config, new SplitTunnelSettings { Enabled = true, Mode = "bypass", Entries = "10.0.0.0/8;192.168.1.9" }, "203.0.113.5");
            Assert.False(Routed(result, "10.200.1.1") || Routed(result, "192.168.1.9") || Routed(result, "203.0.113.5"));
            Assert.True(Routed(result, "0.0.0.0") && Routed(result, "11.0.0.1") && Routed(result, "192.168.1.8") && Routed(result, "203.0.113.4") && Routed(result, "255.255.255.255"));
            // MTU 1360 is inserted directly after [Interface], and the other lines keep their
            // order.
            Assert.StartsWith("[Interface]\nMTU = 1360\nPrivateKey = k\nDNS = 1.1.1.1\n", result);
        }

        [Fact]
        public void OnlyRoutesTheMergedListWithoutTheServerAndDropsDns() {
            string result = SplitTunnel.Apply(Config.Replace("DNS", "MTU = 1420\nDNS"), new SplitTunnelSettings { Enabled = true, Mode = "only", Entries = "192.168.1.7\r\n192.168.1.6, 203.0.113.0/30" }, "203.0.113.1");
            Assert.Equal("[Interface]\nPrivateKey = k\nMTU = 1360\n\n[Peer]\nAllowedIPs = 192.168.1.6/31, 203.0.113.0/32, 203.0.113.2/31\nEndpoint = 203.0.113.5:51820\n", result);
        }

        /// <summary>
        /// Refused: IPv6 entries in either mode, a list made only of separators, and a bypass list
        /// whose halves cover the whole IPv4 space.
        /// </summary>
        [Theory]
        [InlineData("only", "2001:db8::/32", "IPv6")]
        [InlineData("bypass", "[::1]", "IPv6")]
        [InlineData("only", " ;, ", "хотя бы один")]
        [InlineData("bypass", "0.0.0.0/1 128.0.0.0/1", "весь интернет")]
        public void ApplyRefusesUnusableLists(string mode, string entries, string message) {
            var error = Assert.Throws<InvalidOperationException>(() => SplitTunnel.Apply(Config, new SplitTunnelSettings { Enabled = true, Mode = mode, Entries = entries }, "203.0.113.5"));
            Assert.Contains(message, error.Message);
        }

        /// <summary>
        /// With both the kill switch and split tunnelling off, the two default routes become their
        /// /1 halves and other entries stay. If either one is on, the line is left exactly as it
        /// was.
        /// </summary>
        [Theory]
        [InlineData(false, false, "AllowedIPs = 0.0.0.0/1, 128.0.0.0/1, ::/1, 8000::/1, 10.0.0.0/8")]
        [InlineData(true, false, "AllowedIPs = 0.0.0.0/0, ::/0,10.0.0.0/8")]
        [InlineData(false, true, "AllowedIPs = 0.0.0.0/0, ::/0,10.0.0.0/8")]
        public void KillSwitchOffSplitsOnlyTheDefaultRoutes(bool killSwitch, bool split, string expected) {
            string config = "[Peer]\nAllowedIPs = 0.0.0.0/0, ::/0,10.0.0.0/8\n";
            Assert.Equal("[Peer]\n" + expected + "\n", KillSwitchPolicy.Apply(config, killSwitch, new SplitTunnelSettings { Enabled = split }));
        }

        static string File(string name, string text) { string path = Path.Combine(TestEnvironment.Root, name); System.IO.File.WriteAllText(path, text); return path; }

        [Fact]
        public void ImportTakesAddressFieldsOfEachObjectOnce() {
            // Nested objects and arrays are searched as well. The duplicate ip is trimmed away,
            // EXAMPLE.com is treated as equal to example.com, and the bare string 'loose' is
            // ignored. The nested network address does not appear in the expected result.
            string path = File("import.json", "[{'hostname':'example.com','address':'198.51.100.1','network':{'address':'198.51.100.0/24'}},{'items':[{'cidr':'10.0.0.0/8'},{'ip':' 10.0.0.0/8 '},'loose']},{'host':'EXAMPLE.com'}]".Replace('\'', '"'));
            Assert.Equal(new[] { "example.com", "198.51.100.1", "10.0.0.0/8" }, SplitTunnelImport.Read(path));
        }

        /// <summary>
        /// Broken JSON is refused, and so is valid JSON whose only addresses sit under a field the
        /// reader does not recognise, such as "list".
        /// </summary>
        [Theory]
        [InlineData("{oops", "корректным JSON")]
        [InlineData("{\"name\":\"x\",\"list\":[\"10.0.0.1\"]}", "не найдены")]
        public void ImportRefusesBadOrEmptyJson(string text, string message) {
            Assert.Contains(message, Assert.Throws<InvalidOperationException>(() => SplitTunnelImport.Read(File("bad.json", text))).Message);
        }

        [Fact]
        public void ApplicationListIsCheckedOnlyWhenEnabled() {
            string app = File("app.exe", "");
            // A path repeated in another case with blank lines between counts once, and an
            // applications page that is turned off skips the checks entirely.
            Assert.Equal(new[] { app }, ApplicationSplitStore.Validate(new ApplicationSplitSettings { Enabled = true, Applications = " " + app + "\r\n\r\n" + app.ToUpperInvariant() }));
            Assert.Empty(ApplicationSplitStore.Validate(new ApplicationSplitSettings { Enabled = false, Applications = "nothing.exe" }));
            // Refused: an empty list, a relative name, a missing file, a file that is not .exe,
            // and a UNC network path.
            foreach (string bad in new[] { "", "app.exe", Path.Combine(TestEnvironment.Root, "missing.exe"), File("app.txt", ""), @"\\server\share\app.exe" })
                Assert.Throws<InvalidOperationException>(() => ApplicationSplitStore.Validate(new ApplicationSplitSettings { Enabled = true, Applications = bad }));
        }
    }
}
