/*
 * Starts the local account API server process once for every class in the "engine" collection,
 * then runs real HTTP exchanges through ApiClient and UpdateManager. Verification and reset codes
 * are read back from the mail file that the server appends to. The tests cover registration, email
 * verification, login, the catalog, refresh-token rotation and revocation, password reset, and the
 * update signature and download checks. The fixture's constructor must finish before any test
 * runs, because it sets ZENTATRA_SERVER_URL only after the server reports that it is listening.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace ZentaTra.Tests
{
    // Runs the account API stand-in (stubs/ApiServer) on a free local port; ApiClient and UpdateManager reach it through the engine stand-in.
    public sealed class AccountServer : IDisposable
    {
        /// <summary>
        /// The mail file gets a new name for each fixture, so codes from another run are never
        /// matched.
        /// </summary>
        public readonly string Url, MailFile = Path.Combine(Path.GetTempPath(), "api-mail-" + Guid.NewGuid().ToString("N") + ".txt");
        readonly Process process;

        public AccountServer()
        {
            // Binding port 0 lets the OS choose a free port. The listener is stopped straight away
            // so the server process can bind that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            var ready = new ManualResetEventSlim();
            process = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ApiServer.exe"), port + " --mail \"" + MailFile + "\"") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true });
            // Readiness is a stdout line containing "listening". The handler is attached before
            // BeginOutputReadLine so the first line cannot be missed.
            process.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.Contains("listening")) ready.Set(); };
            process.BeginOutputReadLine();
            // The server gets 30 seconds to start; after that the fixture, and with it every test
            // in the collection, fails.
            if (!ready.Wait(30000)) throw new TimeoutException("The API stand-in did not start.");
            Environment.SetEnvironmentVariable("ZENTATRA_SERVER_URL", Url);
        }

        /// <summary>
        /// Finds lines of the form "to=&lt;email&gt; purpose=&lt;purpose&gt; code=&lt;six
        /// digits&gt;" and takes the last match, so a newer code of the same purpose replaces an
        /// older one. Last throws if no such line exists yet.
        /// </summary>
        public string Code(string email, string purpose) =>
            Regex.Matches(File.ReadAllText(MailFile), "to=" + Regex.Escape(email) + " purpose=" + purpose + " code=(\\d{6})").Cast<Match>().Last().Groups[1].Value;

        /// <summary>
        /// Kill can throw when the process has already exited. That is ignored so that Dispose
        /// always releases the handle.
        /// </summary>
        public void Dispose() { try { process.Kill(); } catch { } process.Dispose(); }
    }

    // One stand-in for every class that reaches it through the engine, which reads its address and tunnel state folder from the environment.
    [CollectionDefinition("engine")]
    public class EngineCollection : ICollectionFixture<AccountServer> { }

    [Collection("engine")]
    public class AccountServerTests
    {
        readonly AccountServer server;
        /// <summary>
        /// xUnit passes in the one AccountServer that is shared across the "engine" collection.
        /// </summary>
        public AccountServerTests(AccountServer server) { this.server = server; }

        /// <summary>
        /// Every test registers a fresh address, because all tests share one server and an address
        /// can be registered only once there.
        /// </summary>
        internal static string NewEmail() => "u" + Guid.NewGuid().ToString("N").Substring(0, 12) + "@example.org";

        [Fact]
        public async Task AccountJobsRunEndToEnd()
        {
            string email = NewEmail();
            var api = new ApiClient(); string announced = null;
            // The callback records every new refresh token the client announces, so the test can
            // check it after Refresh.
            api.RefreshTokenChanged = token => announced = token;
            await api.Register(email, "first-pass1", null);
            await api.VerifyEmail(email, server.Code(email, "verify"));
            await api.Login(email, "first-pass1", "device-1");

            // Servers returns the AWG keys and also fills AccountAccess, which the VLESS check on
            // the next lines reads.
            var keys = await api.Servers();
            Assert.Equal(new[] { "nl-ams", "de-fra" }, keys.Select(k => (string)k["server"]));
            var vless = api.AccountAccess.VlessServers();
            Assert.Equal(new[] { "nl-ams 198.51.100.10:443", "fi-hel 203.0.113.30:8443" }, vless.Select(v => v["server"] + " " + v["server_ip"] + ":" + v["server_port"]));

            string first = api.RefreshToken;
            // A refresh rotates the token. The new value must differ from the old one and must
            // reach the callback.
            await api.Refresh(first);
            Assert.NotEqual(first, api.RefreshToken);
            Assert.Equal(api.RefreshToken, announced);
            Assert.Equal(2, (await api.Servers()).Count);

            string last = api.RefreshToken;
            await api.Logout();
            // A fresh client with the token saved before logout shows that the server revoked it,
            // not just that this client forgot it.
            var refused = await Assert.ThrowsAsync<ApiException>(() => new ApiClient().Refresh(last));
            Assert.Equal(401, refused.StatusCode);
            Assert.Contains("Refresh token revoked", refused.Message);
        }

        [Fact]
        public async Task ServerRefusalsCarryItsMessage()
        {
            string email = NewEmail();
            var api = new ApiClient();
            await api.Register(email, "right-pass1", null);
            Assert.Equal("Email not verified", (await Assert.ThrowsAsync<ApiException>(() => api.Login(email, "right-pass1", "d"))).Message);
            string code = server.Code(email, "verify");
            // The wrong code is the real one plus one, modulo 1000000 and padded to six digits.
            // For example, 999999 becomes 000000, so it always differs from the real code.
            Assert.Equal("Invalid or expired code", (await Assert.ThrowsAsync<ApiException>(() => api.VerifyEmail(email, ((int.Parse(code) + 1) % 1000000).ToString("D6")))).Message);
            await api.VerifyEmail(email, code);
            Assert.Equal("Incorrect email or password", (await Assert.ThrowsAsync<ApiException>(() => api.Login(email, "wrong-pass1", "d"))).Message);
        }

        [Fact]
        public async Task ResetPasswordReplacesTheOldOne()
        {
            string email = NewEmail();
            var api = new ApiClient();
            await api.Register(email, "old-pass1", null);
            await api.VerifyEmail(email, server.Code(email, "verify"));
            await api.ForgotPassword(email);
            await api.ResetPassword(email, server.Code(email, "reset"), "new-pass1");
            await Assert.ThrowsAsync<ApiException>(() => api.Login(email, "old-pass1", "d"));
            await api.Login(email, "new-pass1", "d");
            Assert.NotNull(api.RefreshToken);
        }

        [Fact]
        public async Task UpdateCheckRefusesAForeignSignature()
        {
            // CheckAsync must refuse the envelope this server signs; the test looks for a fragment
            // of the refusal message.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateManager.CheckAsync());
            Assert.Contains("Подпись", error.Message);
        }

        /// <summary>
        /// Cases: the unchanged manifest downloads exactly one installer, a size one byte too large
        /// is refused by the size check, and an all-zero hash is refused by the checksum check.
        /// </summary>
        [Theory]
        [InlineData(0, false, null)]
        [InlineData(1, false, "Размер")]
        [InlineData(0, true, "Контрольная сумма")]
        public async Task DownloadKeepsOnlyAnInstallerMatchingItsManifest(int extraSize, bool wrongHash, string refusal)
        {
            var json = new JavaScriptSerializer();
            var envelope = json.Deserialize<UpdateEnvelope>(new WebClient().DownloadString(server.Url + "updates/latest.json"));
            // The payload is base64 of the manifest JSON. It is decoded here without CheckAsync,
            // so its size and hash can be altered before DownloadAsync.
            var manifest = json.Deserialize<UpdateManifest>(Encoding.UTF8.GetString(Convert.FromBase64String(envelope.payload)));
            manifest.size += extraSize;
            if (wrongHash) manifest.sha256 = new string('0', 64);
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZentaTra", "updates");
            Directory.CreateDirectory(folder); // CheckAsync, which runs first in the program, creates it
            // Installers are counted against a snapshot taken before the download, so files left
            // by other cases do not matter. A refused download must add none.
            Func<string[]> installers = () => Directory.GetFiles(folder, "ZentaTra-Setup-*");
            var before = installers();
            if (refusal == null) Assert.Equal(manifest.size, new FileInfo(await UpdateManager.DownloadAsync(manifest)).Length);
            else Assert.Contains(refusal, (await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateManager.DownloadAsync(manifest))).Message);
            Assert.Equal(refusal == null ? 1 : 0, installers().Except(before).Count());
        }
    }
}
