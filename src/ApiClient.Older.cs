/*
 * Sends JSON API requests through a helper executable that sits beside the app. Each request is
 * written to a file in a temp folder, and the helper writes the reply to a matching response file.
 * The in-process HttpClient is used only when the helper times out or reports a dropped
 * connection. Both transports return the reply's JSON object as a dictionary and throw
 * InvalidOperationException with a user-facing message on failure. On a 401, both refresh the
 * tokens once under a shared semaphore and retry through Send. Login and every refresh store both
 * tokens and pass the new refresh token to RefreshTokenChanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Forms;
using Forms = System.Windows.Forms;

namespace ZentaTra
{
    internal sealed class ApiClient
    {
        private readonly HttpClient client;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// One-slot gate that serializes token refreshes, so that several requests rejected at once
        /// cause a single auth/refresh call. RefreshCore relies on its callers already holding it.
        /// </summary>
        private readonly SemaphoreSlim refreshGate = new SemaphoreSlim(1, 1);
        public string AccessToken { get; private set; }
        public string RefreshToken { get; private set; }
        /// <summary>
        /// Receives the new refresh token after Login and after each successful refresh, so the
        /// host can persist it. When null, nobody is notified.
        /// </summary>
        public Action<string> RefreshTokenChanged { get; set; }
        public ApiClient()
        {
            var handler = new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate, UseProxy = true };
            // The 8-second timeout applies only to SendDirect; the helper path waits up to 25
            // seconds instead. Relative paths such as "auth/login" resolve under this base because
            // it ends with a slash.
            client = new HttpClient(handler) { BaseAddress = new Uri("https://zentatra.com/api/v1/"), Timeout = TimeSpan.FromSeconds(8) };
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.UserAgent.ParseAdd("ZentaTra-Windows/1.1");
        }
        /// <summary>
        /// The auth flag decides whether the current AccessToken travels with the request. Retries
        /// pass allowRefresh false, so a second 401 surfaces as an error instead of refreshing
        /// again.
        /// </summary>
        private async Task<Dictionary<string, object>> Send(string method, string path, object body, bool auth, bool allowRefresh = true)
        {
            // The token is captured before sending so that RefreshAfterUnauthorized can tell
            // whether another caller has already replaced it.
            string requestToken = auth ? AccessToken : "";
            string helper = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SyvevexEngine.exe");
            // A missing helper is not a fallback case: it throws here and SendDirect is never
            // tried.
            if (!File.Exists(helper)) throw new InvalidOperationException("Не найден системный компонент ZentaTra.");
            string folder = Path.Combine(Path.GetTempPath(), "ZentaTra", "ipc");
            Directory.CreateDirectory(folder);
            // A fresh 32-hex-digit id gives each call its own request and response files, so
            // concurrent calls sharing the folder do not overwrite each other.
            string id = Guid.NewGuid().ToString("N");
            string requestPath = Path.Combine(folder, id + ".request"), responsePath = Path.Combine(folder, id + ".response");
            try
            {
                try
                {
                    // The helper reads a UTF-8 file directly.  Do not expose private API traffic
                    // as command-line text.
                    File.WriteAllText(requestPath, json.Serialize(new { method, path, body, token = requestToken }), new UTF8Encoding(false));
                    bool serviceUnavailable = false;
                    try
                    {
                        await Task.Run(() =>
                        {
                            // The paths are quoted because the temp folder may contain spaces.
                            // Only standard error is redirected; standard output is not read.
                            ProcessStartInfo info = new ProcessStartInfo(helper, "/api \"" + requestPath + "\" \"" + responsePath + "\"")
                            {
                                UseShellExecute = false, CreateNoWindow = true,
                                RedirectStandardError = true,
                                StandardErrorEncoding = Encoding.UTF8
                            };
                            using (Process process = Process.Start(info))
                            {
                                if (!process.WaitForExit(25000))
                                {
                                    try { process.Kill(); } catch { }
                                    throw new InvalidOperationException("Сервер ZentaTra не ответил вовремя.");
                                }
                                string error = process.StandardError.ReadToEnd().Trim();
                                if (process.ExitCode != 0)
                                {
                                    // The helper's stderr text is classified by substring. These
                                    // markers count as a dropped connection; any other non-empty
                                    // text becomes the exception message as it stands.
                                    bool connectionClosed = error.Contains("wsarecv") || error.Contains("forcibly closed") || error.Contains("read tcp") || error.Contains("connection reset");
                                    throw new InvalidOperationException(connectionClosed ? "Соединение с ZentaTra было прервано. Повторите попытку через несколько секунд." : string.IsNullOrWhiteSpace(error) ? "Локальный сетевой модуль завершился с ошибкой." : error);
                                }
                            }
                        });
                    }
                    catch (InvalidOperationException ex)
                    {
                        // These fragments match the timeout message thrown above and the
                        // dropped-connection message. Every other helper failure is rethrown and
                        // does not fall back to SendDirect.
                        if (!ex.Message.Contains("не ответил вовремя") && !ex.Message.Contains("было прервано")) throw;
                        serviceUnavailable = true;
                    }
                    // The fallback runs outside the filtered try, so its own failures are logged
                    // and rethrown by the outer catch. The finally block still deletes the
                    // exchange files after this return.
                    if (serviceUnavailable)
                        return await SendDirect(method, path, body, auth, allowRefresh);
                    if (!File.Exists(responsePath)) throw new InvalidOperationException("Сетевой модуль ZentaTra не вернул ответ.");
                    Dictionary<string, object> envelope;
                    try { envelope = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(responsePath, Encoding.UTF8)); }
                    catch { throw new InvalidOperationException("Сетевой модуль ZentaTra вернул неверный ответ."); }
                    if (envelope == null || !envelope.ContainsKey("status")) throw new InvalidOperationException("Сетевой модуль ZentaTra не вернул ответ.");
                    // Convert.ToInt32 accepts whichever numeric type the serializer produced for
                    // "status".
                    int status = Convert.ToInt32(envelope["status"]); Dictionary<string, object> data = null;
                    // A missing or null "data" becomes an empty dictionary, so later lookups never
                    // need a null check.
                    object raw; if (envelope.TryGetValue("data", out raw) && raw != null) data = json.ConvertToType<Dictionary<string, object>>(raw); if (data == null) data = new Dictionary<string, object>();
                    // Example: the first call gets 401, the tokens are refreshed, and Send runs
                    // again with allowRefresh false. If that call also gets 401, it reaches the
                    // status check below and throws.
                    if (status == 401 && auth && allowRefresh && !string.IsNullOrEmpty(RefreshToken))
                    {
                        await RefreshAfterUnauthorized(requestToken);
                        return await Send(method, path, body, true, false);
                    }
                    // Outside 2xx, the server's "detail" field becomes the message. A missing
                    // detail gives one generic text, and a blank detail gives another.
                    if (status < 200 || status >= 300) { object detail; string message = data.TryGetValue("detail", out detail) ? Convert.ToString(detail) : "Ошибка сервера"; throw new InvalidOperationException(string.IsNullOrWhiteSpace(message) ? "Сервер отклонил запрос" : message); }
                    return data;
                }
                catch (Exception ex) { Diagnostics.Write("API " + method + " " + path, ex); throw; }
            }
            finally { try { File.Delete(requestPath); } catch { } try { File.Delete(responsePath); } catch { } try { File.Delete(responsePath + ".tmp"); } catch { } }
        }

        // Fallback transport used when the bundled helper times out or its connection is interrupted.
        private async Task<Dictionary<string, object>> SendDirect(string method, string path, object body, bool auth, bool allowRefresh)
        {
            string requestToken = auth ? AccessToken : "";
            // InvalidOperationExceptions built here pass through unchanged. Any other exception,
            // such as the HttpClient timeout or an HttpRequestException, is rewrapped with a
            // message from NetworkFailureMessage.
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), path))
                {
                    if (body != null) request.Content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json");
                    // When the token is empty, no Authorization header is added and the request
                    // goes out unauthenticated.
                    if (auth && !string.IsNullOrEmpty(requestToken)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", requestToken);
                    HttpResponseMessage response = await client.SendAsync(request);
                    using (response)
                    {
                        string text = await response.Content.ReadAsStringAsync();
                        Dictionary<string, object> data;
                        // An empty body, such as on 204, yields an empty dictionary instead of a
                        // deserialization error.
                        try { data = string.IsNullOrWhiteSpace(text) ? new Dictionary<string, object>() : json.Deserialize<Dictionary<string, object>>(text); }
                        catch { throw new InvalidOperationException("Сервер ZentaTra вернул неверный ответ."); }
                        if (data == null) data = new Dictionary<string, object>();
                        if (response.StatusCode == HttpStatusCode.Unauthorized && auth && allowRefresh && !string.IsNullOrEmpty(RefreshToken))
                        {
                            await RefreshAfterUnauthorized(requestToken);
                            // The retry goes back through Send, so it tries the helper first again
                            // rather than staying on the direct transport.
                            return await Send(method, path, body, true, false);
                        }
                        if (!response.IsSuccessStatusCode)
                        {
                            object detail;
                            string message = data.TryGetValue("detail", out detail) ? Convert.ToString(detail) : "Ошибка сервера";
                            throw new InvalidOperationException(string.IsNullOrWhiteSpace(message) ? "Сервер отклонил запрос" : message);
                        }
                        return data;
                    }
                }
            }
            catch (InvalidOperationException) { throw; }
            catch (Exception ex) { throw new InvalidOperationException(NetworkFailureMessage(ex), ex); }
        }

        /// <summary>
        /// A TaskCanceledException at the top, which is how an HttpClient timeout surfaces, maps
        /// straight to the timeout text. Otherwise the inner-exception chain is walked outward-in,
        /// and the first recognized WebException status or SocketException HostNotFound decides the
        /// message. Anything else gets the generic text.
        /// </summary>
        private static string NetworkFailureMessage(Exception error)
        {
            if (error is TaskCanceledException) return "Сервер ZentaTra не ответил вовремя.";
            // Example: an HttpRequestException wrapping a WebException with NameResolutionFailure
            // gets past the first iteration and matches on the inner exception.
            for (Exception value = error; value != null; value = value.InnerException)
            {
                WebException web = value as WebException;
                if (web != null)
                {
                    if (web.Status == WebExceptionStatus.NameResolutionFailure) return "Не удалось найти доступный шлюз ZentaTra. Проверьте интернет или блокировку сети.";
                    if (web.Status == WebExceptionStatus.TrustFailure || web.Status == WebExceptionStatus.SecureChannelFailure) return "Не удалось установить защищённое TLS-соединение. Проверьте дату Windows и антивирус.";
                    if (web.Status == WebExceptionStatus.Timeout) return "Сервер ZentaTra не ответил вовремя.";
                    if (web.Status == WebExceptionStatus.ConnectFailure) return "Соединение со шлюзами ZentaTra отклонено или заблокировано.";
                }
                System.Net.Sockets.SocketException socket = value as System.Net.Sockets.SocketException;
                if (socket != null && socket.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound)
                    return "Не удалось найти доступный шлюз ZentaTra. Проверьте интернет или блокировку сети.";
            }
            return "Не удалось связаться с ZentaTra. Проверьте интернет и повторите попытку.";
        }
        /// <summary>
        /// Login is sent without authentication. Both token keys must be present in the reply, or
        /// the indexer throws KeyNotFoundException before anything is stored.
        /// </summary>
        public async Task Login(string email, string password, string deviceId)
        {
            Dictionary<string,object> result = await Send("POST", "auth/login", new { email, password, device_id = deviceId, device_name = Environment.MachineName }, false);
            AccessToken = Convert.ToString(result["access_token"]); RefreshToken = Convert.ToString(result["refresh_token"]);
            if (RefreshTokenChanged != null) RefreshTokenChanged(RefreshToken);
        }
        /// <summary>
        /// A blank referral code is sent as null; any other code is sent trimmed.
        /// </summary>
        public async Task Register(string email, string password, string referralCode) => await Send("POST", "auth/register", new { email, password, referral_code = string.IsNullOrWhiteSpace(referralCode) ? null : referralCode.Trim() }, false);
        public async Task VerifyEmail(string email, string code) => await Send("POST", "auth/verify-email", new { email, code }, false);
        public async Task ResendVerification(string email) => await Send("POST", "auth/resend-verification", new { email }, false);
        public async Task ForgotPassword(string email) => await Send("POST", "auth/forgot-password", new { email }, false);
        public async Task ResetPassword(string email, string code, string newPassword) => await Send("POST", "auth/reset-password", new { email, code, new_password = newPassword }, false);

        /// <summary>
        /// Checks under the gate, so that only the first of several rejected requests actually
        /// refreshes.
        /// </summary>
        private async Task RefreshAfterUnauthorized(string rejectedAccessToken)
        {
            await refreshGate.WaitAsync();
            try
            {
                // Example: two requests are rejected with token A, and the first refreshes it to
                // B. The second then sees B, which differs from A, returns, and its retry uses B.
                if (!string.IsNullOrEmpty(AccessToken) && !string.Equals(AccessToken, rejectedAccessToken, StringComparison.Ordinal))
                    return;
                // Reached when the refresh token was cleared, for instance by a failed refresh,
                // while this caller waited.
                if (string.IsNullOrEmpty(RefreshToken))
                    throw new InvalidOperationException("Сессия истекла. Войдите снова.");
                await RefreshCore(RefreshToken);
            }
            finally { refreshGate.Release(); }
        }

        // Does not take the refresh gate; callers hold it.
        private async Task RefreshCore(string token)
        {
            // Sent with auth false, so a 401 here never starts another refresh and simply throws.
            Dictionary<string,object> result = await Send("POST", "auth/refresh", new { refresh_token = token }, false);
            AccessToken = Convert.ToString(result["access_token"]); RefreshToken = Convert.ToString(result["refresh_token"]);
            if (RefreshTokenChanged != null) RefreshTokenChanged(RefreshToken);
        }

        /// <summary>
        /// Public entry for refreshing with a given token, for example a stored one. It does
        /// nothing when a different non-empty RefreshToken is already held, which means the
        /// supplied token is outdated. When no token is held yet, the supplied one is used.
        /// </summary>
        public async Task Refresh(string token)
        {
            await refreshGate.WaitAsync();
            try
            {
                if (!string.IsNullOrEmpty(RefreshToken) && !string.Equals(RefreshToken, token, StringComparison.Ordinal))
                    return;
                await RefreshCore(token);
            }
            finally { refreshGate.Release(); }
        }
        public async Task<List<Dictionary<string,object>>> Servers()
        {
            Dictionary<string,object> data = await Send("GET", "vpn-servers", null, true);
            // The list is accepted under any of four keys, checked in this order. When none is
            // present, an empty list is returned.
            object raw; if (!data.TryGetValue("vpn_servers", out raw) && !data.TryGetValue("_list", out raw) && !data.TryGetValue("items", out raw) && !data.TryGetValue("servers", out raw)) return new List<Dictionary<string,object>>();
            return json.ConvertToType<List<Dictionary<string,object>>>(raw);
        }
        /// <summary>
        /// Makes up to three attempts, waiting 700 ms and then 1400 ms between them, with no wait
        /// after the last. Every exception is retried, including server rejections. A reply with
        /// none of the known keys returns "" at once without a retry.
        /// </summary>
        public async Task<string> Configuration(object id)
        {
            Exception last = null;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    Dictionary<string,object> data = await Send("GET", "vpn-servers/" + id + "/configuration", null, true);
                    string[] names = new string[]{"configuration", "config", "wireguard_config"}; object raw;
                    foreach (string name in names) if (data.TryGetValue(name, out raw)) return NormalizeConfiguration(Convert.ToString(raw));
                    return "";
                }
                catch (Exception ex) { last = ex; }
                if (attempt < 2) await Task.Delay(700 * (attempt + 1));
            }
            throw new InvalidOperationException("Не удалось загрузить конфигурацию VPN после трёх попыток. Проверьте интернет и повторите подключение.", last);
        }

        /// <summary>
        /// Example: a value of "[Interface]\\nPrivateKey=..." containing a literal backslash-n
        /// comes back as real lines joined with Environment.NewLine.
        /// </summary>
        private static string NormalizeConfiguration(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            // Strip a BOM and escaped or mixed line endings so the WireGuard
            // configuration starts with a clean section header.
            value = value.Trim().TrimStart('\uFEFF');
            // Escapes are decoded only when a literal backslash-n is present. A lone escaped
            // backslash-r with no backslash-n is left as text.
            if (value.IndexOf("\\n", StringComparison.Ordinal) >= 0)
                value = value.Replace("\\r\\n", "\r\n").Replace("\\n", "\n").Replace("\\r", "\r");
            // All line endings are first reduced to LF and then expanded to Environment.NewLine,
            // and the result is trimmed again.
            return value.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", Environment.NewLine).Trim();
        }
        /// <summary>
        /// Revocation is best-effort and any failure is swallowed. The tokens held in memory are
        /// not cleared here.
        /// </summary>
        public async Task Logout()
        {
            if (!string.IsNullOrEmpty(RefreshToken))
            {
                try { await Send("POST", "auth/logout/revoke", new { refresh_token = RefreshToken }, false); }
                catch { }
            }
        }
    }
}
