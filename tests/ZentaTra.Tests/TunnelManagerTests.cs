/*
 * Runs TunnelManager against the SyvevexEngine executable, with its tunnel state in a temporary
 * folder chosen for each test through ZENTATRA_ENGINE_STATE. That state is shared between
 * TunnelManager instances: a new instance reports a tunnel that another instance started. The
 * tests cover connecting the account's AWG and VLESS servers, which configuration verification
 * belongs to, passing the application bypass list on, disconnecting, network repair, engine error
 * text and the handshake-age warning.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace ZentaTra.Tests
{
    // Runs the SyvevexEngine stand-in copied beside the tests, its tunnel state in a temporary folder.
    [Collection("engine")]
    public class TunnelManagerTests : IDisposable
    {
        const string Awg = "[Interface]\nPrivateKey = k\nAddress = 10.8.0.2/32\n\n[Peer]\nPublicKey = p\nAllowedIPs = 0.0.0.0/0, ::/0\nEndpoint = 203.0.113.5:51820\n";
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own state folder.
        /// </summary>
        readonly string state = Path.Combine(Path.GetTempPath(), "ZentaTra.Tests.engine." + Guid.NewGuid().ToString("N"));

        readonly AccountServer server;

        /// <summary>
        /// The variable is set before any TunnelManager starts the engine.
        /// </summary>
        public TunnelManagerTests(AccountServer server) { this.server = server; Environment.SetEnvironmentVariable("ZENTATRA_ENGINE_STATE", state); }
        public void Dispose() { try { Directory.Delete(state, true); } catch (IOException) { } }

        static string Vless() {
            // The expiry lies a day ahead so the server still counts as active, and server_ip is
            // the address the snapshot reports as the endpoint.
            var server = new Dictionary<string, object> { { "server_ip", "198.51.100.7" }, { "expires_at", DateTimeOffset.UtcNow.AddDays(1).ToString("O") } };
            return VlessProfile.Build("{\"outbounds\":[{\"tag\":\"proxy\",\"protocol\":\"vless\"}]}", null, true, server, new string[0]);
        }

        // ConnectAsync's two paths with the kill switch on and split tunnelling off, then a switch to the VLESS server the window finds again by id.
        [Fact]
        public async Task ConnectRunsTheAccountsServersThroughTheEngine() {
            string email = AccountServerTests.NewEmail();
            var api = new ApiClient(); var split = new SplitTunnelSettings(); var tunnel = new TunnelManager();
            await api.Register(email, "connect-pass1", null);
            await api.VerifyEmail(email, server.Code(email, "verify"));
            await api.Login(email, "connect-pass1", "device-c");
            // The first AWG key is connected. The VLESS servers are appended after it, so
            // all.Last() is the last VLESS server.
            var all = await api.Servers(); var key = all[0];
            all.AddRange(api.AccountAccess.VlessServers());
            // The key's server_ip is passed so that split tunnelling keeps the server's address
            // out of the tunnel.
            string awg = SplitTunnel.Apply(await api.Configuration(key["id"]), split, (string)key["server_ip"]);
            tunnel.Connect(KillSwitchPolicy.Apply(awg, true, split));
            var s = tunnel.Snapshot();
            Assert.True(s.Running && s.GuardActive && s.HasStatistics && !s.IsVless && s.HandshakeAgeSeconds >= 0);
            Assert.Equal(key["server_ip"], s.EndpointIP);
            // A fresh handshake gives no warning reason.
            Assert.Null(TunnelHealth.AwgWarningReason(s, DateTimeOffset.UtcNow));

            tunnel.Disconnect();
            // The server is looked up again by id in a new VlessServers list, the way the window
            // finds it.
            var vless = api.AccountAccess.VlessServers().Single(x => x["id"].Equals(all.Last()["id"]));
            Assert.True(VlessProfile.IsVless(vless) && AccountAccess.AccessActive(vless));
            // Every known server address is passed, skipping entries that have no server_ip.
            tunnel.Connect(VlessProfile.Build(await api.VlessConfiguration(vless), split, true, vless, all.Select(x => x.TryGetValue("server_ip", out var ip) ? Convert.ToString(ip) : "").Where(x => x != "")));
            s = tunnel.Snapshot();
            Assert.True(s.VerifiedReady && s.GuardActive);
            // The endpoint is the address the account server gives for fi-hel.
            Assert.Equal("203.0.113.30", s.EndpointIP);
            tunnel.Disconnect();
            Assert.False(tunnel.Snapshot().Running);
        }

        [Fact]
        public void VlessIsVerifiedOnlyForTheConfigurationThatStartedIt() {
            var first = new TunnelManager();
            first.Connect(Vless());
            // A new manager reads the state the first one left behind and still sees the VLESS
            // tunnel as verified.
            var restarted = new TunnelManager().Snapshot();
            Assert.True(restarted.IsVless && restarted.VerifiedReady);
            Assert.Equal("198.51.100.7", restarted.EndpointIP);
            new TunnelManager().Connect(Vless());
            // Once another manager has started its own configuration, the first one's snapshot is
            // no longer verified.
            Assert.False(first.Snapshot().VerifiedReady);
        }

        // The applications page's saved list reaches the engine with every connect; with the page off none does, and a list that no longer validates stops the connect.
        [Fact]
        public void ConnectHandsTheSavedBypassListToTheEngine() {
            // The executable lives in the state folder, which Dispose removes. The finally block
            // below clears the saved list so later connects carry no applications.
            string app = Path.Combine(state, "Bypass.exe"); Directory.CreateDirectory(state); File.WriteAllText(app, "");
            try {
                ApplicationSplitStore.Save(new ApplicationSplitSettings { Enabled = true, Applications = app });
                new TunnelManager().Connect(Awg);
                Assert.Equal(new[] { app }, EngineApplications());
                File.Delete(app);
                // Connect checks the list again, so a deleted file now stops the connect.
                Assert.Equal("Файл приложения не найден: " + app, Assert.Throws<InvalidOperationException>(() => new TunnelManager().Connect(Awg)).Message);
                ApplicationSplitStore.Save(new ApplicationSplitSettings { Enabled = false, Applications = app });
                new TunnelManager().Connect(Awg);
                Assert.Empty(EngineApplications());
            } finally { ApplicationSplitStore.Save(new ApplicationSplitSettings { Enabled = false, Applications = "" }); }
        }

        // The engine's own /tunnel-status report.
        IEnumerable<object> EngineApplications() {
            string report = Path.Combine(state, "status.json");
            // Runs the engine with /tunnel-status and waits for it to finish writing the report
            // before it is read.
            using (var engine = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SyvevexEngine.exe"), "/tunnel-status - \"" + report + "\"") { UseShellExecute = false })) engine.WaitForExit();
            return ((System.Collections.IEnumerable)TestEnvironment.Json(File.ReadAllText(report))["applications"]).Cast<object>();
        }

        [Fact]
        public void DisconnectStopsTheTunnelAndIsQuietWhenIdle() {
            var tunnel = new TunnelManager();
            tunnel.Connect(Awg);
            // A second Disconnect with nothing running must return quietly.
            tunnel.Disconnect(); tunnel.Disconnect();
            var s = new TunnelManager().Snapshot();
            Assert.False(s.Running || s.GuardActive);
        }

        // The diagnostics page's repair: the running tunnel and its Kill Switch guard are stopped, the routes recorded around it.
        [Fact]
        public void RepairStopsTheTunnelAndItsGuard() {
            var tunnel = new TunnelManager();
            // Kill switch on, with no split-tunnel settings.
            tunnel.Connect(KillSwitchPolicy.Apply(Awg, true, null));
            Assert.Equal("весь IPv6 идёт через туннель, Kill Switch активен", tunnel.IPv6ProtectionState());
            var result = tunnel.RepairNetwork();
            Assert.True(result.ServiceWasRunning && result.ServiceStopped);
            // The route reports are text, checked here only for fragments naming the running
            // tunnel with its server and then the stopped tunnel.
            Assert.Contains("запущен, сервер 203.0.113.5", result.RoutesBefore);
            Assert.Contains("Туннель: остановлен", result.RoutesAfter);
            Assert.Equal("VPN не подключён, IPv6 идёт напрямую", tunnel.IPv6ProtectionState());
        }

        [Fact]
        public void EngineErrorTextBecomesTheExceptionMessage() {
            // The config has no [Interface], and the engine's error text must come back unchanged
            // as the exception message.
            var error = Assert.Throws<InvalidOperationException>(() => new TunnelManager().Connect("[Peer]\nEndpoint = 203.0.113.5:51820\n"));
            Assert.Equal("В конфигурации AmneziaWG нет [Interface] с PrivateKey.", error.Message);
        }

        /// <summary>
        /// A handshake 10 seconds old passes, one 600 seconds old warns, and -1 stands for
        /// HandshakeUnix 0, meaning no handshake, which also warns.
        /// </summary>
        [Theory]
        [InlineData(10, false)]
        [InlineData(600, true)]
        [InlineData(-1, true)]
        public void AwgWarningFollowsHandshakeAge(int age, bool warns) {
            var now = DateTimeOffset.UtcNow;
            var s = new TunnelSnapshot { Running = true, HasStatistics = true, HandshakeUnix = age < 0 ? 0 : now.ToUnixTimeSeconds() - age };
            Assert.Equal(warns, TunnelHealth.AwgWarningReason(s, now) != null);
        }
    }
}
