/*
 * Drives ApiClient through a delegate that takes the place of its transport. The delegate receives
 * the method, path, body and an auth flag and returns parsed dictionaries. The tests check which
 * requests are made, the fallback when the catalog is missing, the dropping of answers that arrive
 * after a session change, the configuration retries, and AwgConfigurationCache sharing one load
 * per key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using static ZentaTra.Tests.TestEnvironment;

namespace ZentaTra.Tests
{
    public class ApiClientTests
    {
        /// <summary>
        /// The subscription id contains a space, so the test can check that it is escaped in the
        /// request path.
        /// </summary>
        const string Catalog = "{'schema_version':1,'fetched_at':'2025-01-02T03:04:05Z','awg':{'keys':[{'id':7}]},'vless':{'enabled':true,'subscriptions':[{'id':'s 1','status':'active','expires_at':'2099-01-01T00:00:00Z','servers':[{'server':'nl1'},{'server':'de1'}]}]}}";

        [Fact]
        public async Task ServersReadsTheCatalogWithVlessEndpoints() {
            var paths = new List<string>();
            // Records every call. Any path other than the catalog gets a servers answer for nl1.
            var api = new ApiClient((method, path, body, auth) => {
                paths.Add(method + " " + path + " " + auth);
                return Task.FromResult(Json(path == "access-catalog" ? Catalog : "{'servers':[{'server':'nl1','server_ip':'203.0.113.9','server_port':443}]}"));
            });
            Assert.Equal(7, (await api.Servers()).Single()["id"]);
            // Both requests are authenticated, and the id "s 1" goes into the path as "s%201".
            Assert.Equal(new[] { "GET access-catalog True", "GET vless-subscriptions/s%201/servers True" }, paths);
            var servers = api.AccountAccess.VlessServers();
            Assert.Equal(new object[] { "203.0.113.9", 443 }, new[] { servers[0]["server_ip"], servers[0]["server_port"] });
            // Address data is merged by server name, so only nl1 gains server_ip and server_port;
            // de1 stays without them.
            Assert.False(servers[1].ContainsKey("server_ip"));
        }

        [Theory]
        [InlineData(404)]
        [InlineData(500)]
        public async Task ServersFallsBackToVpnServersOnlyWhenTheCatalogIsMissing(int status) {
            var api = new ApiClient(async (method, path, body, auth) => {
                // Yielding first makes the failure asynchronous, the way a real request would
                // fail.
                await Task.Yield();
                if (path == "access-catalog") throw new ApiException(status, "catalog");
                return Json(path == "vpn-servers" ? "{'items':[{'id':3}]}" : "{}");
            });
            // Only a 404 triggers the fallback. Any other status reaches the caller, and
            // AccountAccess stays null.
            if (status != 404) { Assert.Equal(status, (await Assert.ThrowsAsync<ApiException>(() => api.Servers())).StatusCode); Assert.Null(api.AccountAccess); return; }
            Assert.Equal(3, (await api.Servers()).Single()["id"]);
            // The fallback reads the vpn-servers items as AWG keys and marks the access as legacy.
            Assert.True(api.AccountAccess.LegacyServer);
            Assert.Equal(3, api.AccountAccess.AwgKeys.Single()["id"]);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task LoginOrLogoutDuringARequestDiscardsTheOldAnswer(bool login) {
            // The catalog answer is held back until after the second login or the logout, so it
            // arrives for a session that has already ended.
            var catalog = new TaskCompletionSource<Dictionary<string, object>>();
            int logins = 0;
            // Each login increments the counter, so the first session gets a1/r1 and the second
            // gets a2/r2.
            var api = new ApiClient((method, path, body, auth) =>
                path == "auth/login" ? Task.FromResult(Json("{'access_token':'a" + ++logins + "','refresh_token':'r" + logins + "'}"))
                : path == "auth/logout/revoke" ? Task.FromResult(new Dictionary<string, object>()) : catalog.Task);
            await api.Login("a@example.com", "pw", "d");
            var servers = api.Servers();
            if (login) await api.Login("b@example.com", "pw", "d"); else await api.Logout();
            catalog.SetResult(Json(Catalog));
            // The late answer is dropped with OperationCanceledException. It must neither fill
            // AccountAccess nor bring back the old tokens.
            await Assert.ThrowsAsync<OperationCanceledException>(() => servers);
            Assert.Null(api.AccountAccess);
            Assert.Equal(login ? "a2" : null, api.AccessToken);
            Assert.Equal(login ? "r2" : null, api.RefreshToken);
        }

        [Theory]
        [InlineData(2)]
        [InlineData(3)]
        public async Task ConfigurationTriesThreeTimes(int failures) {
            int calls = 0;
            var api = new ApiClient((method, path, body, auth) => {
                Assert.Equal("vpn-servers/7/configuration", path);
                if (++calls <= failures) throw new IOException("busy " + calls);
                // The answer starts with a byte-order mark, contains a literal backslash-n and
                // ends in CRLF. The expected result has the mark removed, the backslash-n turned
                // into a real newline and the trailing line break trimmed.
                return Task.FromResult(new Dictionary<string, object> { { "config", "\uFEFF[Interface]\\nAddress = 10.0.0.2/32\r\n" } });
            });
            if (failures < 3) Assert.Equal("[Interface]" + Environment.NewLine + "Address = 10.0.0.2/32", await api.Configuration(7));
            else Assert.Equal("busy 3", (await Assert.ThrowsAsync<InvalidOperationException>(() => api.Configuration(7))).InnerException.Message);
            Assert.Equal(3, calls);
        }

        [Fact]
        public async Task ConfigurationCacheSharesOneLoadAndForgetsFailures() {
            var cache = new AwgConfigurationCache();
            var pending = new TaskCompletionSource<string>();
            int loads = 0;
            Func<Task<string>> load = () => { loads++; return pending.Task; };
            // Two Gets for the same key before the load finishes share one load; the counter
            // checked later stays at 1.
            var first = cache.Get("k", load, false); var second = cache.Get("k", load, false);
            pending.SetResult("cfg");
            Assert.Equal(new[] { "cfg", "cfg" }, await Task.WhenAll(first, second));
            // With true, the cached value is replaced by a new load. That load is a separate
            // function, so the counter is not increased.
            Assert.Equal("new", await cache.Get("k", () => Task.FromResult("new"), true));
            Assert.Equal(1, loads);
            // A failed load is not kept: the key is absent afterwards and the next Get loads
            // again.
            await Assert.ThrowsAsync<IOException>(() => cache.Get("f", async () => { await Task.Yield(); throw new IOException(); }, false));
            Assert.False(cache.TryGetValue("f", out _));
            Assert.Equal("ok", await cache.Get("f", () => Task.FromResult("ok"), false));
        }
    }
}
