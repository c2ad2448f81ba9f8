using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ZentaTra.Tests
{
    // Runs the SyvevexEngine stand-in copied beside the tests, its tunnel state in a temporary folder.
    public class TunnelManagerTests : IDisposable
    {
        const string Awg = "[Interface]\nPrivateKey = k\nAddress = 10.8.0.2/32\n\n[Peer]\nPublicKey = p\nAllowedIPs = 0.0.0.0/0, ::/0\nEndpoint = 203.0.113.5:51820\n";
        readonly string state = Path.Combine(Path.GetTempPath(), "ZentaTra.Tests.engine." + Guid.NewGuid().ToString("N"));

        public TunnelManagerTests() { Environment.SetEnvironmentVariable("ZENTATRA_ENGINE_STATE", state); }
        public void Dispose() { try { Directory.Delete(state, true); } catch (IOException) { } }

        static string Vless() {
            var server = new Dictionary<string, object> { { "server_ip", "198.51.100.7" }, { "expires_at", DateTimeOffset.UtcNow.AddDays(1).ToString("O") } };
            return VlessProfile.Build("{\"outbounds\":[{\"tag\":\"proxy\",\"protocol\":\"vless\"}]}", null, true, server, new string[0]);
        }

        [Fact]
        public void AwgConnectRunsWithTheConfigurationsEndpoint() {
            var tunnel = new TunnelManager();
            tunnel.Connect(KillSwitchPolicy.Apply(Awg, true, null));
            var s = tunnel.Snapshot();
            Assert.True(s.Running && s.GuardActive && s.HasStatistics && !s.IsVless && s.HandshakeAgeSeconds >= 0);
            Assert.Equal("203.0.113.5", s.EndpointIP);
            Assert.Null(TunnelHealth.AwgWarningReason(s, DateTimeOffset.UtcNow));
        }

        [Fact]
        public void VlessIsVerifiedOnlyForTheConfigurationThatStartedIt() {
            var first = new TunnelManager();
            first.Connect(Vless());
            var restarted = new TunnelManager().Snapshot();
            Assert.True(restarted.IsVless && restarted.VerifiedReady);
            Assert.Equal("198.51.100.7", restarted.EndpointIP);
            new TunnelManager().Connect(Vless());
            Assert.False(first.Snapshot().VerifiedReady);
        }

        [Fact]
        public void DisconnectStopsTheTunnelAndIsQuietWhenIdle() {
            var tunnel = new TunnelManager();
            tunnel.Connect(Awg);
            tunnel.Disconnect(); tunnel.Disconnect();
            var s = new TunnelManager().Snapshot();
            Assert.False(s.Running || s.GuardActive);
        }

        [Fact]
        public void EngineErrorTextBecomesTheExceptionMessage() {
            var error = Assert.Throws<InvalidOperationException>(() => new TunnelManager().Connect("[Peer]\nEndpoint = 203.0.113.5:51820\n"));
            Assert.Equal("В конфигурации AmneziaWG нет [Interface] с PrivateKey.", error.Message);
        }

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
