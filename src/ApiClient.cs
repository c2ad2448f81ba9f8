/*
 * Wraps the account and VPN web service behind async calls that return JSON objects parsed into
 * dictionaries. Each call goes through Send. Send normally writes a request file and runs the
 * helper executable next to the app, which writes a response file. For replayable methods, a
 * helper timeout or dropped connection makes Send retry over HttpClient in SendDirect. An
 * authorization generation counter, guarded by authorizationSync, makes late results from before a
 * login or logout throw instead of being applied. A 401 triggers a single token refresh,
 * serialized by refreshGate, and then one retry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace ZentaTra {
    internal sealed class ApiClient {
        private readonly JavaScriptSerializer json=new JavaScriptSerializer();
        /// <summary>
        /// Lets only one refresh run at a time, so concurrent 401s rotate the refresh token once
        /// instead of each spending it.
        /// </summary>
        private readonly SemaphoreSlim refreshGate=new SemaphoreSlim(1,1);
        /// <summary>
        /// Held while tokens, AccountAccess and the generation counter change together, so readers
        /// never see a half-applied account switch.
        /// </summary>
        private readonly object authorizationSync=new object();
        private readonly HttpClient client;
        private readonly Func<string,string,object,bool,Task<Dictionary<string,object>>> transportOverride;
        /// <summary>
        /// Login and Logout increment this counter; refreshes do not. Any operation that captured
        /// an older value discards its result.
        /// </summary>
        private int authorizationGeneration;
        public int AuthorizationGeneration { get { return Volatile.Read(ref authorizationGeneration); } }
        public string AccessToken { get; private set; }
        public string RefreshToken { get; private set; }
        public Action<string> RefreshTokenChanged { get; set; }
        public AccountAccess AccountAccess { get; private set; }

        public ApiClient():this(null){}
        /// <summary>
        /// A non-null transport replaces both the helper and HttpClient. Its result is returned as
        /// is, so no 401 refresh or status check happens on that path.
        /// </summary>
        internal ApiClient(Func<string,string,object,bool,Task<Dictionary<string,object>>> transport) {
            transportOverride=transport;
            var handler=new HttpClientHandler { AutomaticDecompression=DecompressionMethods.GZip|DecompressionMethods.Deflate, UseProxy=true };
            // The 8-second timeout applies only to the direct HTTPS path; the helper gets its own
            // 25-second wait.
            client=new HttpClient(handler) { BaseAddress=new Uri("https://vpnservice.example/api/v1/"), Timeout=TimeSpan.FromSeconds(8) };
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.UserAgent.ParseAdd("ZentaTra-Windows/1.1");
        }

        /// <summary>
        /// allowRefresh is false on the retry after a refresh, so a second 401 becomes an
        /// ApiException instead of looping.
        /// </summary>
        private async Task<Dictionary<string,object>> Send(string method,string path,object body,bool auth,bool allowRefresh=true){
            int generation=authorizationGeneration;
            if(transportOverride!=null){ var transportResult=await transportOverride(method,path,body,auth); if(auth&&generation!=authorizationGeneration) throw new OperationCanceledException("Аккаунт изменён."); return transportResult; }
            // The token is captured now so RefreshAfterUnauthorized can tell whether someone
            // already replaced the token this request was rejected with.
            string tokenForRequest=auth?AccessToken:"";
            string helper=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"SyvevexEngine.exe");
            if(!File.Exists(helper)) throw new InvalidOperationException("Не найден системный компонент ZentaTra.");
            string ipcDirectory=Path.Combine(Path.GetTempPath(),"ZentaTra","ipc");
            Directory.CreateDirectory(ipcDirectory);
            // A fresh GUID per call keeps concurrent exchanges from sharing request or response
            // files.
            string exchangeId=Guid.NewGuid().ToString("N");
            string requestPath=Path.Combine(ipcDirectory,exchangeId+".request");
            string responsePath=Path.Combine(ipcDirectory,exchangeId+".response");
            try{
                // UTF-8 without a byte-order mark; the token goes in the file rather than on the
                // command line.
                File.WriteAllText(requestPath,json.Serialize(new { method=method,path=path,body=body,token=tokenForRequest}),new UTF8Encoding(false));
                System.Action workerAction=delegate{
                    var info=new ProcessStartInfo(helper,"/api \""+requestPath+"\" \""+responsePath+"\"");
                    info.UseShellExecute=false; info.CreateNoWindow=true; info.RedirectStandardError=true; info.StandardErrorEncoding=Encoding.UTF8;
                    using(Process process=Process.Start(info)){
                        // After 25 seconds the helper is killed. The resulting message text is
                        // what the transient-failure filter below matches on.
                        // Stderr is drained while the helper runs, so a full pipe cannot stall it.
                        var errorOutput=process.StandardError.ReadToEndAsync();
                        if(!process.WaitForExit(25000)){ try{process.Kill();}catch{} throw new InvalidOperationException("Сервер ZentaTra не ответил вовремя."); }
                        string error=errorOutput.Result.Trim();
                        // A non-zero exit is classified by stderr text. Socket-reset wording maps
                        // to a retry-later message, empty stderr maps to a generic one, and
                        // anything else goes to ApiFailurePolicy.Describe.
                        if(process.ExitCode!=0){ bool connectionReset=error.Contains("wsarecv")||error.Contains("forcibly closed")||error.Contains("read tcp")||error.Contains("connection reset"); throw new InvalidOperationException(connectionReset?"Соединение с ZentaTra было прервано. Повторите попытку через несколько секунд.":string.IsNullOrWhiteSpace(error)?"Локальный сетевой модуль завершился с ошибкой.":ApiFailurePolicy.Describe(error)); }
                    }
                };
                bool transientTransportFailure=false;
                try { await System.Threading.Tasks.Task.Run(workerAction); }
                catch (InvalidOperationException error) when(ApiFailurePolicy.CanReplay(method)&&(error.Message.Contains("не ответил вовремя")||error.Message.Contains("было прервано"))){
                    transientTransportFailure=true;
                }

                // This runs before the fallback and before the response is read. Example: if
                // Logout runs while the helper is working, the caller gets
                // OperationCanceledException rather than data for the old account.
                if(auth && generation!=authorizationGeneration) throw new OperationCanceledException("Аккаунт изменён; устаревший ответ отброшен.");
                if(transientTransportFailure) return await SendDirect(method,path,body,auth,allowRefresh);
                if(!File.Exists(responsePath)) throw new InvalidOperationException("Сетевой модуль ZentaTra не вернул ответ.");
                Dictionary<string,object> envelope;
                try { envelope=json.Deserialize<Dictionary<string,object>>(File.ReadAllText(responsePath,Encoding.UTF8)); }
                catch { throw new InvalidOperationException("Сетевой модуль ZentaTra вернул неверный ответ."); }
                if(envelope==null || !envelope.ContainsKey("status")) throw new InvalidOperationException("Сетевой модуль ZentaTra не вернул ответ.");
                // The helper's envelope carries the HTTP status in "status" and the body in
                // "data". A missing or null "data" becomes an empty dictionary.
                int statusCode=Convert.ToInt32(envelope["status"]);
                Dictionary<string,object> data=null;
                object rawData;
                if(envelope.TryGetValue("data",out rawData)&&rawData!=null) data=json.ConvertToType<Dictionary<string,object>>(rawData);
                if(data==null)data=new Dictionary<string,object>();
                // A 401 is refreshed only for authenticated calls that still hold a refresh token.
                // Otherwise it falls through to ApiException below.
                if(statusCode==401&&auth&&allowRefresh&&!String.IsNullOrEmpty(RefreshToken)){
                    await RefreshAfterUnauthorized(tokenForRequest);
                    return await Send(method,path,body,true,false);
                }
                if(statusCode<200||statusCode>=300){
                    object detail;
                    // The server's "detail" text becomes the exception message; blank details get
                    // a generic one.
                    string message=data.TryGetValue("detail",out detail)?Convert.ToString(detail):"Ошибка сервера";
                    throw new ApiException(statusCode,String.IsNullOrWhiteSpace(message)?"Сервер отклонил запрос":message);
                }
                return data;
            }catch(Exception error){Diagnostics.Write("API "+method+" "+path,error);throw;}
            finally{ try{File.Delete(requestPath);}catch{} try{File.Delete(responsePath);}catch{} try{File.Delete(responsePath+".tmp");}catch{} }
        }

        /// <summary>
        /// Same contract as Send but over HttpClient: JSON body, Bearer header, "detail" as the
        /// error message. An empty response body counts as an empty object.
        /// </summary>
        private async Task<Dictionary<string,object>> SendDirect(string method,string path,object body,bool auth,bool allowRefresh){
            int generation=authorizationGeneration;
            string tokenForRequest=auth?AccessToken:"";
            try{
                using(var request=new HttpRequestMessage(new HttpMethod(method),path)){
                    if(body!=null)request.Content=new StringContent(json.Serialize(body),Encoding.UTF8,"application/json");
                    if(auth && !String.IsNullOrEmpty(tokenForRequest))request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",tokenForRequest);
                    using(HttpResponseMessage response=await client.SendAsync(request)){
                        if(auth && generation!=authorizationGeneration) throw new OperationCanceledException("Аккаунт изменён; устаревший ответ отброшен.");
                        string responseJson=await response.Content.ReadAsStringAsync();
                        Dictionary<string,object> data;
                        try{data=String.IsNullOrWhiteSpace(responseJson)?new Dictionary<string,object>():json.Deserialize<Dictionary<string,object>>(responseJson);}
                        catch{throw new InvalidOperationException("Сервер ZentaTra вернул неверный ответ.");}
                        if(data==null)data=new Dictionary<string,object>();
                        if(response.StatusCode==HttpStatusCode.Unauthorized&&auth&&allowRefresh&&!String.IsNullOrEmpty(RefreshToken)){
                            await RefreshAfterUnauthorized(tokenForRequest);
                            // The retry after refresh goes back through Send, the helper path,
                            // with refresh disabled.
                            return await Send(method,path,body,true,false);
                        }
                        if(!response.IsSuccessStatusCode){
                            object detail;
                            string message=data.TryGetValue("detail",out detail)?Convert.ToString(detail):"Ошибка сервера";
                            throw new ApiException((int)response.StatusCode,String.IsNullOrWhiteSpace(message)?"Сервер отклонил запрос":message);
                        }
                        return data;
                    }
                }
            }catch(InvalidOperationException){ throw; }
            // The account-change cancellation reaches the caller as it is; HttpClient's timeout
            // (a TaskCanceledException) still becomes the network message.
            catch(OperationCanceledException error) when(!(error is TaskCanceledException)){ throw; }
            catch(Exception error){throw new InvalidOperationException(NetworkFailureMessage(error),error);}
        }

        private static string NetworkFailureMessage(Exception error){
            // HttpClient reports its own Timeout as TaskCanceledException, so that case is checked
            // before walking inner exceptions.
            if(error is TaskCanceledException) return "Сервер ZentaTra не ответил вовремя.";
            // Walks the inner-exception chain and returns the first recognized WebException status
            // or host-not-found socket error. Example: HttpRequestException wrapping a
            // NameResolutionFailure returns the gateway-not-found message.
            for(Exception current=error;current!=null;current=current.InnerException){
                WebException web=current as WebException;
                if(web!=null){
                    if(web.Status==WebExceptionStatus.NameResolutionFailure) return "Не удалось найти доступный шлюз ZentaTra. Проверьте интернет или блокировку сети.";
                    if(web.Status==WebExceptionStatus.TrustFailure||web.Status==WebExceptionStatus.SecureChannelFailure) return "Не удалось установить защищённое TLS-соединение. Проверьте дату Windows и антивирус.";
                    if(web.Status==WebExceptionStatus.Timeout) return "Сервер ZentaTra не ответил вовремя.";
                    if(web.Status==WebExceptionStatus.ConnectFailure) return "Соединение со шлюзами ZentaTra отклонено или заблокировано.";
                }
                var socket=current as System.Net.Sockets.SocketException;
                if(socket!=null&&socket.SocketErrorCode==System.Net.Sockets.SocketError.HostNotFound) return "Не удалось найти доступный шлюз ZentaTra. Проверьте интернет или блокировку сети.";
            }
            return "Не удалось связаться с ZentaTra. Проверьте интернет и повторите попытку.";
        }
        public async Task Login(string email,string password,string deviceId){
            int generation;
            lock(authorizationSync){
                // Bumping the generation and clearing tokens first makes any in-flight
                // authenticated response from the previous account be discarded.
                generation=Interlocked.Increment(ref authorizationGeneration);
                AccessToken=null; RefreshToken=null; AccountAccess=null;
            }
            // Sent unauthenticated, so Send's generation check does not apply. ApplyTokenPair
            // performs it instead.
            var result=await Send("POST","auth/login",new {email=email,password=password,device_id=deviceId,device_name=Environment.MachineName},false);
            ApplyTokenPair(result,generation);
        }
        public async Task Register(string email,string password,string referralCode){
            // A blank referral code is sent as null; others are trimmed.
            await Send("POST","auth/register",new {email=email,password=password,referral_code=String.IsNullOrWhiteSpace(referralCode)?null:referralCode.Trim()},false);
        }
        public async Task VerifyEmail(string email,string code){
            await Send("POST","auth/verify-email",new {email=email,code=code},false);
        }
        public async Task ResendVerification(string email){
            await Send("POST","auth/resend-verification",new {email=email},false);
        }
        public async Task ForgotPassword(string email){
            await Send("POST","auth/forgot-password",new {email=email},false);
        }
        public async Task ResetPassword(string email,string code,string newPassword){
            await Send("POST","auth/reset-password",new {email=email,code=code,new_password=newPassword},false);
        }
        private async Task RefreshAfterUnauthorized(string rejectedAccessToken){
            await refreshGate.WaitAsync();
            try{
                // If the current access token is non-empty and differs from the rejected one,
                // another caller already refreshed while this one waited at the gate. The caller
                // just retries with the new token.
                if(!String.IsNullOrEmpty(AccessToken)&&!String.Equals(AccessToken,rejectedAccessToken,StringComparison.Ordinal)) return;
                if(String.IsNullOrEmpty(RefreshToken)) throw new InvalidOperationException("Сессия истекла. Войдите снова.");
                await RefreshCore(RefreshToken);
            }finally{ refreshGate.Release(); }
        }

        private async Task RefreshCore(string token){
            int generation=authorizationGeneration;
            // Unauthenticated call. The generation captured before it makes a Login or Logout
            // during the refresh win over the returned pair.
            var result=await Send("POST","auth/refresh",new {refresh_token=token},false);
            ApplyTokenPair(result,generation);
        }
        /// <summary>
        /// Both tokens are replaced together under the lock. Missing keys throw
        /// KeyNotFoundException, and RefreshTokenChanged is invoked while the lock is still held.
        /// </summary>
        private void ApplyTokenPair(Dictionary<string,object> pair,int generation){
            lock(authorizationSync){
                if(generation!=authorizationGeneration) throw new OperationCanceledException("Авторизация изменена.");
                AccessToken=Convert.ToString(pair["access_token"]);
                RefreshToken=Convert.ToString(pair["refresh_token"]);
                if(RefreshTokenChanged!=null)RefreshTokenChanged(RefreshToken);
            }
        }
        public async Task Refresh(string token){
            await refreshGate.WaitAsync();
            try{
                // Skips when a different refresh token is already held, meaning it rotated since
                // the caller read it. With no token held, the given token is used.
                if(!String.IsNullOrEmpty(RefreshToken)&&!String.Equals(RefreshToken,token,StringComparison.Ordinal)) return;
                await RefreshCore(token);
            }finally{ refreshGate.Release(); }
        }
        public async Task<List<Dictionary<string,object>>> Servers(){
            int generation=authorizationGeneration;
            try{
                // The access catalog comes first. A 404 from it, caught below, switches to the
                // plain vpn-servers list.
                var accessCatalog=await Send("GET","access-catalog",null,true);
                var access=AccountAccess.Parse(accessCatalog);
                if(access.VlessEnabled){
                    foreach(Dictionary<string,object> subscription in access.VlessSubscriptions){
                        object status;
                        // Only subscriptions whose status is exactly "active" get endpoint
                        // details.
                        if(!subscription.TryGetValue("status",out status)||Convert.ToString(status)!="active")continue;
                        try{
                            var endpoints=await Send("GET","vless-subscriptions/"+Uri.EscapeDataString(Convert.ToString(subscription["id"]))+"/servers",null,true);
                            var endpointRows=json.ConvertToType<List<Dictionary<string,object>>>(endpoints["servers"]);
                            var catalogRows=json.ConvertToType<List<Dictionary<string,object>>>(subscription["servers"]);
                            foreach(Dictionary<string,object> row in catalogRows){
                                // Catalog rows are matched to endpoint rows by their "server"
                                // values compared as strings. Unmatched rows keep no address
                                // fields.
                                var endpoint=endpointRows.FirstOrDefault(x=>Convert.ToString(x["server"])==Convert.ToString(row["server"]));
                                if(endpoint!=null){ row["server_ip"]=endpoint["server_ip"]; row["server_port"]=endpoint["server_port"]; }
                            }
                            subscription["servers"]=catalogRows;
                        }catch(Exception error){ Diagnostics.Write("VLESS endpoint metadata",error); }
                    }
                }
                // The parsed access is published only if no login or logout happened since the
                // call began.
                lock(authorizationSync){ if(generation!=authorizationGeneration) throw new OperationCanceledException("Устаревший список доступов отброшен."); AccountAccess=access; }
                return access.AwgKeys;
            }catch(ApiException error){ if(error.StatusCode!=404) throw; }
            var result=await Send("GET","vpn-servers",null,true);
            object raw;
            // The list is taken from the first key present, in order: "vpn_servers", "_list",
            // "items", "servers".
            if(!result.TryGetValue("vpn_servers",out raw)&&!result.TryGetValue("_list",out raw)&&!result.TryGetValue("items",out raw)&&!result.TryGetValue("servers",out raw))
                throw new InvalidOperationException("Сайт вернул неполный список серверов.");
            var servers=json.ConvertToType<List<Dictionary<string,object>>>(raw);
            lock(authorizationSync){ if(generation!=authorizationGeneration) throw new OperationCanceledException("Устаревший список доступов отброшен."); AccountAccess=AccountAccess.FromLegacy(servers); }
            return servers;
        }
        public async Task<string> Configuration(object id){
            Exception lastError = null;
            // Up to three attempts, with waits of 700 ms after the first and 1400 ms after the
            // second. Any exception, including ApiException, is retried.
            for(int attempt=0;attempt<3;attempt++){
                try{
            var result=await Send("GET","vpn-servers/"+id+"/configuration",null,true);
            Dictionary<string,object> data=result;
            string[] keys={"configuration","config","wireguard_config"};
            foreach(string key in keys){
                object value;
                if(data.TryGetValue(key,out value))return NormalizeConfiguration(Convert.ToString(value));
            }
            // A successful response with none of the known keys returns an empty string and is not
            // retried.
            return "";
                }catch(Exception error){ lastError=error; }
                if(attempt<2) await Task.Delay(700*(attempt+1));
            }
            throw new InvalidOperationException("Не удалось загрузить конфигурацию VPN после трёх попыток. Проверьте интернет и повторите подключение.", lastError);
        }
        public async Task<string> VlessConfiguration(Dictionary<string,object> server){
            string path="vless-subscriptions/"+Uri.EscapeDataString(Convert.ToString(server["subscription_id"]))+"/servers/"+Uri.EscapeDataString(Convert.ToString(server["server"]))+"/configuration";
            var result=await Send("GET",path,null,true);
            // Writes the returned address, port and expiry back into the caller's dictionary. Any
            // missing response key throws.
            server["server_ip"]=result["server_ip"];
            server["server_port"]=result["server_port"];
            server["expires_at"]=result["expires_at"];
            return Convert.ToString(result["configuration"]);
        }
        private static string NormalizeConfiguration(string value){
            if(String.IsNullOrWhiteSpace(value))return "";
            value=value.Trim().TrimStart('\uFEFF');
            // Handles configurations that arrive with escaped line breaks. Example: the text a\nb
            // with a literal backslash becomes "a", newline, "b".
            if(value.IndexOf("\\n",StringComparison.Ordinal)>=0)
                value=value.Replace("\\r\\n","\r\n").Replace("\\n","\n").Replace("\\r","\r");
            // Every line-ending style is unified to Environment.NewLine. On Windows "a\nb" ends as
            // "a\r\nb".
            return value.Replace("\r\n","\n").Replace("\r","\n").Replace("\n",Environment.NewLine).Trim();
        }
        public async Task Logout() {
            string token;
            // Local state is cleared and the generation bumped before the network call, so
            // sign-out takes effect even if revocation fails.
            lock(authorizationSync){
                token=RefreshToken;
                Interlocked.Increment(ref authorizationGeneration);
                AccessToken=null; RefreshToken=null; AccountAccess=null;
            }
            // Revocation errors are swallowed; the refresh token travels in the body of an
            // unauthenticated request.
            if(!String.IsNullOrEmpty(token)){try{await Send("POST","auth/logout/revoke",new{refresh_token=token},false);}catch{}}
        }
    }
}
