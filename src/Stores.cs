/*
 * Keeps the client's per-user data in the local application data folder and rewrites the tunnel
 * configuration text before use. The session and the recent sign-in list are encrypted with DPAPI
 * for the current Windows user, while split-tunnel and per-application settings are stored as
 * JSON; every write goes through AtomicFile. SplitTunnelImport pulls address strings out of
 * arbitrary JSON so they can become split-tunnel entries. SplitTunnel.Apply turns those entries
 * into IPv4 ranges, keeps or subtracts them depending on the mode, merges them and rewrites the
 * AllowedIPs, DNS and MTU lines. KillSwitchPolicy only changes AllowedIPs when neither the kill
 * switch nor site splitting is on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace ZentaTra
{
    /// <summary>
    /// Holds the token, device id and email as one newline-joined UTF-8 string, encrypted with
    /// DPAPI for the current user, so only that Windows account can read it back.
    /// </summary>
    internal static class SecureStore
    {
        static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZentaTra");
        static readonly string FilePath = Path.Combine(Folder, "session.dat");
        public static void Save(string token, string deviceId, string email)
        {
            Directory.CreateDirectory(Folder);
            // Fields are expected to contain no newline, because Load splits on it and relies on
            // position: index 0 is the token, 1 the device id and 2 the email.
            byte[] data = Encoding.UTF8.GetBytes(token + "\n" + deviceId + "\n" + email);
            AtomicFile.Write(FilePath, ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser));
        }
        public static string[] Load()
        {
            try
            {
                // Any failure returns null, including a missing file, data protected by another
                // user or a corrupted blob, so callers must check for null before indexing.
                string raw = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser));
                return raw.Split('\n');
            }
            catch { return null; }
        }

        /// <summary>
        /// Replaces only the token and keeps the stored device id and email. A blank token is
        /// ignored. If the stored device id is missing, the fallback is used. If the email is
        /// empty, the most recent known account is used. Example: the stored text "old\nd1\n" gives
        /// parts ["old","d1",""], so the result keeps d1 and takes the first entry from
        /// KnownAccountStore.
        /// </summary>
        public static void UpdateToken(string token, string fallbackDeviceId)
        {
            if (string.IsNullOrWhiteSpace(token)) return;
            var parts = Load();
            string deviceId = parts != null && parts.Length > 1 && !string.IsNullOrWhiteSpace(parts[1]) ? parts[1] : fallbackDeviceId;
            string email = parts != null && parts.Length > 2 ? parts[2] : "";
            if (string.IsNullOrWhiteSpace(email)) email = KnownAccountStore.Load().FirstOrDefault() ?? "";
            Save(token, deviceId, email);
        }

        public static void Clear()
        {
            try { File.Delete(FilePath); } catch { }
        }
    }

    // Локальный список входов, чтобы в лаунчере можно было быстро выбрать аккаунт.
    // Сам список сохраняется под DPAPI в отдельном безопасном файле.
    internal static class KnownAccountStore
    {
        static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZentaTra");
        static readonly string FilePath = Path.Combine(Folder, "accounts.dat");

        /// <summary>
        /// Entries are trimmed, lowercased, deduplicated and capped at ten, in stored order, so the
        /// first item is the most recent sign-in. Any read or decrypt failure gives an empty list
        /// rather than an exception.
        /// </summary>
        public static List<string> Load()
        {
            try
            {
                var raw = File.ReadAllBytes(FilePath);
                var bytes = ProtectedData.Unprotect(raw, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(bytes)
                    .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim().ToLowerInvariant())
                    .Where(x => x.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(10)
                    .ToList();
            }
            catch { return new List<string>(); }
        }

        /// <summary>
        /// Moves the email to the front: with [a, b], remembering b gives [b, a]. A blank email is
        /// ignored, and the list stays capped at ten by dropping the oldest.
        /// </summary>
        public static void Remember(string email)
        {
            email = (email ?? "").Trim().ToLowerInvariant();
            if (email.Length == 0) return;
            var items = Load();
            items.RemoveAll(x => string.Equals(x, email, StringComparison.OrdinalIgnoreCase));
            items.Insert(0, email);
            Save(items.Take(10));
        }

        /// <summary>
        /// The email is not lowercased here, but the case-insensitive comparison still matches the
        /// lowercased stored entries.
        /// </summary>
        public static void Forget(string email)
        {
            email = (email ?? "").Trim();
            Save(Load().Where(x => !string.Equals(x, email, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// All errors are swallowed, so a failed write never reaches the caller. SecureStore.Save,
        /// by contrast, lets its errors propagate.
        /// </summary>
        static void Save(IEnumerable<string> accounts)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                var bytes = Encoding.UTF8.GetBytes(string.Join("\n", accounts));
                AtomicFile.Write(FilePath, ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
            }
            catch { }
        }
    }

    /// <summary>
    /// Entries holds free text that SplitTunnel.Resolve splits on line breaks, commas, semicolons
    /// and spaces.
    /// </summary>
    internal sealed class SplitTunnelSettings
    {
        public bool Enabled { get; set; }
        // bypass: сайты направляются в обычный интернет.
        // only: через VPN ходят только перечисленные сайты.
        public string Mode { get; set; }
        /// <summary>
        /// Apply treats any mode other than "bypass" like "only" when building routes. It removes
        /// DNS lines only for the exact value "only".
        /// </summary>
        public string Entries { get; set; }
    }

    internal sealed class ApplicationSplitSettings
    {
        public bool Enabled { get; set; }
        public string Applications { get; set; }
    }

    internal sealed class ApplicationSplitStatus
    {
        public string State { get; set; }
        public string Error { get; set; }
    }

    internal static class ApplicationSplitStore
    {
        static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZentaTra", "split-apps.json");

        /// <summary>
        /// A missing or unreadable file gives disabled settings with an empty list. Unlike
        /// SplitTunnelStore.Load, nothing is written back.
        /// </summary>
        public static ApplicationSplitSettings Load()
        {
            try
            {
                var result = new System.Web.Script.Serialization.JavaScriptSerializer()
                    .Deserialize<ApplicationSplitSettings>(File.ReadAllText(FilePath, Encoding.UTF8));
                if (result != null)
                {
                    if (result.Applications == null) result.Applications = "";
                    return result;
                }
            }
            catch { }
            return new ApplicationSplitSettings { Enabled = false, Applications = "" };
        }

        public static void Save(ApplicationSplitSettings value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            AtomicFile.WriteText(FilePath,
                new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(value));
        }

        /// <summary>
        /// The full path of a local, existing .exe file; "" for anything else. Validate uses the same rules.
        /// </summary>
        public static string Identity(string path)
        {
            path = (path ?? "").Trim();
            // Each path must be rooted, must not start with two backslashes (a network share),
            // must end in .exe in any case, and must exist right now.
            if (!Path.IsPathRooted(path) || path.StartsWith(@"\\", StringComparison.Ordinal)
                || !string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase)
                || !File.Exists(path))
                return "";
            return Path.GetFullPath(path);
        }

        /// <summary>
        /// Returns the trimmed, case-insensitively deduplicated list only when enabled; disabled or
        /// null settings give an empty list without any checks. When enabled, an empty list or any
        /// bad path throws with a user-facing message.
        /// </summary>
        public static List<string> Validate(ApplicationSplitSettings value)
        {
            string[] rows = (value == null ? "" : value.Applications ?? "")
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var result = rows.Select(x => x.Trim()).Where(x => x != "")
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (value == null || !value.Enabled) return new List<string>();
            if (result.Count == 0)
                throw new InvalidOperationException("Выберите хотя бы одно приложение для обхода VPN.");
            foreach (string path in result)
            {
                if (Identity(path) == "")
                {
                    throw new InvalidOperationException("Файл приложения не найден: " + path);
                }
            }
            return result;
        }
    }

    internal static class SplitTunnelStore
    {
        static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZentaTra", "split-tunnel.json");

        /// <summary>
        /// An empty Mode is read as "only". If the file is missing or does not parse, the embedded
        /// defaults are written back, so later calls read the file. That Save is outside the try,
        /// so a write failure reaches the caller.
        /// A file that exists but cannot be read (locked, access denied) gets the defaults for this
        /// call only and is left as it is.
        /// </summary>
        public static SplitTunnelSettings Load()
        {
            bool unreadable = false;
            try
            {
                var result = new System.Web.Script.Serialization.JavaScriptSerializer()
                    .Deserialize<SplitTunnelSettings>(File.ReadAllText(FilePath, Encoding.UTF8));
                if (result != null)
                {
                    if (string.IsNullOrEmpty(result.Mode)) result.Mode = "only";
                    return result;
                }
            }
            catch (Exception error) { unreadable = error is UnauthorizedAccessException || error is IOException && File.Exists(FilePath); }
            // Первый запуск получает готовые параметры сборки; дальше пользователь может изменить их.
            var defaults = LoadDefaults();
            if (!unreadable) Save(defaults);
            return defaults;
        }

        /// <summary>
        /// Reads the embedded default list but forces Enabled to false and Mode to "only", so the
        /// resource only seeds Entries. A missing resource makes the reader constructor throw; the
        /// catch then falls back to empty settings.
        /// </summary>
        static SplitTunnelSettings LoadDefaults()
        {
            try
            {
                using (var source = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("ZentaTra.Resources.DefaultSplitTunnel.json"))
                using (var reader = new StreamReader(source, Encoding.UTF8))
                {
                    var result = new System.Web.Script.Serialization.JavaScriptSerializer()
                        .Deserialize<SplitTunnelSettings>(reader.ReadToEnd());
                    if (result != null)
                    {
                        result.Enabled = false;
                        result.Mode = "only";
                        return result;
                    }
                }
            }
            catch { }
            return new SplitTunnelSettings { Enabled = false, Mode = "only", Entries = "" };
        }

        public static void Save(SplitTunnelSettings value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            AtomicFile.WriteText(FilePath,
                new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(value));
        }
    }

    internal static class SplitTunnelImport
    {
        /// <summary>
        /// Accepts up to 8 MiB of JSON nested at most 100 levels deep. Any read or parse error
        /// becomes one generic message. The collected values are trimmed and deduplicated
        /// case-insensitively, and an empty result throws.
        /// </summary>
        public static List<string> Read(string path)
        {
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer
            {
                MaxJsonLength = 8 * 1024 * 1024,
                RecursionLimit = 100
            };
            object root;
            try { root = serializer.DeserializeObject(File.ReadAllText(path, Encoding.UTF8)); }
            catch { throw new InvalidOperationException("Файл не является корректным JSON."); }
            var values = new List<string>();
            Collect(root, values);
            values = values.Select(x => x.Trim()).Where(x => x != "")
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (values.Count == 0)
                throw new InvalidOperationException("В JSON не найдены поля hostname, ip, cidr, address, network или subnet.");
            return values;
        }

        /// <summary>
        /// Values are collected in this key order within each object.
        /// </summary>
        static readonly string[] AddressKeys = { "hostname", "ip", "cidr", "address", "network", "subnet", "host" };

        static void Collect(object node, List<string> values)
        {
            var dictionary = node as Dictionary<string, object>;
            if (dictionary != null)
            {
                // Ключ address есть и у родительского описания, и у дочерней network-версии
                // CIDR. Берём только поля выбранной строки, чтобы не добавлять её повторно.
                bool foundOwnAddress = false;
                foreach (string key in AddressKeys)
                {
                    object value;
                    if (!dictionary.TryGetValue(key, out value) || value == null
                        || value is System.Collections.IDictionary
                        || value is System.Collections.IEnumerable && !(value is string)) continue;
                    string text = Convert.ToString(value).Trim();
                    if (text != "") values.Add(text);
                    foundOwnAddress = true;
                }
                if (!foundOwnAddress)
                    foreach (object child in dictionary.Values) Collect(child, values);
                return;
            }
            // Loose strings that are not under a known key are ignored. This check must come
            // before the IEnumerable test because a string is itself enumerable.
            if (node is string) return;
            var enumerable = node as System.Collections.IEnumerable;
            if (enumerable != null) foreach (object child in enumerable) Collect(child, values);
        }
    }

    internal static class SplitTunnel
    {
        public static string Apply(string config, SplitTunnelSettings settings, string serverIp)
        {
            if (settings == null || !settings.Enabled) return config;
            var included = Resolve(settings.Entries);
            if (included.Count == 0)
                throw new InvalidOperationException("Добавьте хотя бы один сайт, IP-адрес или подсеть.");

            uint server;
            bool hasServer = TryIp(serverIp, out server);
            List<Cidr> networks;
            if (settings.Mode == "bypass")
            {
                networks = new List<Cidr> { new Cidr(0, 0) };
                foreach (var item in included) networks = Subtract(networks, item);
                if (hasServer) networks = Subtract(networks, new Cidr(server, 32));
                if (networks.Count == 0)
                    throw new InvalidOperationException("Список исключений перекрывает весь интернет.");
            }
            else
            {
                networks = included;
                if (hasServer) networks = Subtract(networks, new Cidr(server, 32));
            }
            networks = Summarize(networks);
            // Sorting by network and then prefix makes the written line stable for the same input.
            string allowed = string.Join(", ", networks.OrderBy(x => x.Network).ThenBy(x => x.Prefix).Select(Format));
            // Every AllowedIPs line is rewritten, matched case-insensitively in multiline mode, so
            // each peer section gets the same list.
            config = Regex.Replace(config, @"(?im)^AllowedIPs\s*=.*$", "AllowedIPs = " + allowed);
            if (settings.Mode == "only")
                config = Regex.Replace(config, @"(?im)^DNS\s*=.*(?:\r?\n)?", "");
            // При раздельном туннелировании используем консервативный MTU.
            config = Regex.IsMatch(config, @"(?im)^MTU\s*=")
                ? Regex.Replace(config, @"(?im)^MTU\s*=.*$", "MTU = 1360")
                : Regex.Replace(config, @"(?im)^\[Interface\]\s*$", "[Interface]" + Environment.NewLine + "MTU = 1360");
            return config;
        }

        /// <summary>
        /// Each entry becomes IPv4 ranges. An IPv6 literal, bracketed or with a prefix, is rejected
        /// at once. IPv4 addresses and CIDRs are parsed directly. Anything else is treated as a
        /// site name, resolved synchronously through DNS, and each IPv4 answer is added as a /32.
        /// </summary>
        static List<Cidr> Resolve(string entries)
        {
            var result = new List<Cidr>();
            var values = (entries ?? "").Split(new[] { '\r', '\n', ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x != "");
            foreach (var row in values)
            {
                // Адрес до "/" проверяется отдельно, чтобы IPv6-адреса и подсети
                // не принимались за название сайта.
                string address = row.Split('/')[0].Trim();
                // Brackets are stripped so a form like "[::1]" is still recognised as IPv6.
                string hostText = address.Trim('[', ']');
                IPAddress directAddress;
                if (IPAddress.TryParse(hostText, out directAddress)
                    && directAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                {
                    throw new InvalidOperationException("IPv6-адреса пока не поддерживаются в раздельном туннелировании. Добавьте IPv4-адрес, IPv4-подсеть или название сайта.");
                }
                Cidr cidr;
                if (TryCidr(row, out cidr)) { result.Add(cidr); continue; }
                string host = NormalizeHost(row);
                try
                {
                    var addresses = Dns.GetHostAddresses(host);
                    var resolved = addresses.Where(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToList();
                    if (resolved.Count == 0 && addresses.Any(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6))
                        throw new InvalidOperationException("Сайт «" + row + "» доступен только по IPv6. Сейчас добавьте сайт или сервер с IPv4-адресом.");
                    // This exception carries the default message. The handler below replaces it
                    // with the "cannot determine IPv4" message.
                    if (resolved.Count == 0) throw new InvalidOperationException();
                    foreach (var item in resolved)
                    {
                        uint value;
                        if (TryIp(item.ToString(), out value)) result.Add(new Cidr(value, 32));
                    }
                }
                catch (InvalidOperationException ex)
                {
                    // Only the IPv6-only message passes through unchanged. Every other failure,
                    // including DNS socket errors caught by the bare catch, becomes one message
                    // naming the entry.
                    if (ex.Message.IndexOf("IPv6", StringComparison.OrdinalIgnoreCase) >= 0) throw;
                    throw new InvalidOperationException("Не удалось определить IPv4-адрес сайта: " + row);
                }
                catch { throw new InvalidOperationException("Не удалось определить IPv4-адрес сайта: " + row); }
            }
            return Summarize(result);
        }

        internal static string NormalizeHost(string value)
        {
            string text = (value ?? "").Trim();
            Uri uri;
            if (Uri.TryCreate(text, UriKind.Absolute, out uri) && !string.IsNullOrWhiteSpace(uri.Host))
                return uri.DnsSafeHost.TrimEnd('.');
            if ((text.Contains("/") || text.Contains(":"))
                && Uri.TryCreate("https://" + text.TrimStart('/'), UriKind.Absolute, out uri)
                && !string.IsNullOrWhiteSpace(uri.Host)) return uri.DnsSafeHost.TrimEnd('.');
            return text.TrimEnd('.');
        }

        // Схлопывает одинаковые и соседние подсети перед записью в конфиг
        // WireGuard. Последовательное слияние сохраняет корректность каждого
        // результирующего диапазона.
        static List<Cidr> Summarize(IEnumerable<Cidr> source)
        {
            // Clears host bits so equal ranges share a key, then keeps one range per key.
            var by = source.Select(x => new Cidr(x.Network & Mask(x.Prefix), x.Prefix))
                .GroupBy(Key).ToDictionary(x => x.Key, x => x.First());
            bool changed;
            do
            {
                changed = false;
                foreach (var item in by.Values.OrderByDescending(x => x.Prefix).ToList())
                {
                    // Prefix 0 has no sibling. It must be skipped because 1u << 32 in C# masks the
                    // shift count to 0 and would flip bit 0.
                    if (item.Prefix == 0 || !by.ContainsKey(Key(item))) continue;
                    var brother = new Cidr(item.Network ^ (1u << (32 - item.Prefix)), item.Prefix);
                    if (!by.ContainsKey(Key(brother))) continue;
                    by.Remove(Key(item)); by.Remove(Key(brother));
                    var parent = new Cidr(item.Network & Mask(item.Prefix - 1), item.Prefix - 1);
                    by[Key(parent)] = parent;
                    changed = true;
                    // Restarts the scan after each merge, because the snapshot no longer matches
                    // the dictionary.
                    break;
                }
            } while (changed);
            // После слияния могли остаться мелкие диапазоны уже внутри
            // добавленных крупных. Удаляем их.
            var values = by.Values.OrderBy(x => x.Prefix).ThenBy(x => x.Network).ToList();
            var result = new List<Cidr>();
            foreach (var item in values)
                if (!result.Any(parent => parent.Prefix <= item.Prefix && Contains(parent, item.Network)))
                    result.Add(item);
            return result;
        }
        /// <summary>
        /// The network is written as a decimal uint, so the key is unique per range once host bits
        /// are cleared.
        /// </summary>
        static string Key(Cidr c) { return c.Network + "/" + c.Prefix; }

        static bool TryCidr(string value, out Cidr cidr)
        {
            cidr = default(Cidr);
            string[] parts = value.Split('/');
            uint ip;
            if (parts.Length == 1 && TryIp(parts[0], out ip)) { cidr = new Cidr(ip, 32); return true; }
            int prefix;
            if (parts.Length != 2 || !TryIp(parts[0], out ip) || !int.TryParse(parts[1], out prefix) || prefix < 0 || prefix > 32) return false;
            cidr = new Cidr(ip & Mask(prefix), prefix); return true;
        }

        static bool TryIp(string value, out uint result)
        {
            result = 0; IPAddress address;
            if (!IPAddress.TryParse(value, out address) || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return false;
            byte[] b = address.GetAddressBytes();
            result = ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
            return true;
        }
        /// <summary>
        /// Prefix 0 needs a special case because a uint shift by 32 is masked to a shift of 0 and
        /// would give all ones. Mask(24) is 0xFFFFFF00.
        /// </summary>
        static uint Mask(int prefix) { return prefix == 0 ? 0u : 0xffffffffu << (32 - prefix); }
        /// <summary>
        /// Assumes the range's network already has its host bits cleared.
        /// </summary>
        static bool Contains(Cidr c, uint ip) { return (ip & Mask(c.Prefix)) == c.Network; }
        static List<Cidr> Subtract(List<Cidr> source, Cidr excluded)
        {
            var result = new List<Cidr>();
            foreach (var item in source) SubtractOne(item, excluded, result);
            return result;
        }
        /// <summary>
        /// A range that does not overlap the excluded one is kept, and a range fully inside it is
        /// dropped. Otherwise the range is split into its two halves and each half is handled
        /// again, so at most 32 levels of recursion occur.
        /// </summary>
        static void SubtractOne(Cidr item, Cidr excluded, List<Cidr> output)
        {
            if (!Overlaps(item, excluded)) { output.Add(item); return; }
            if (excluded.Prefix <= item.Prefix && Contains(excluded, item.Network)) return;
            // At /32 any overlap already means containment, so this guard only bounds the
            // recursion.
            if (item.Prefix >= 32) return;
            int next = item.Prefix + 1; uint bit = 1u << (32 - next);
            SubtractOne(new Cidr(item.Network, next), excluded, output);
            SubtractOne(new Cidr(item.Network + bit, next), excluded, output);
        }
        /// <summary>
        /// Two blocks overlap exactly when they agree on the bits of the shorter prefix, since the
        /// broader one then contains the other.
        /// </summary>
        static bool Overlaps(Cidr a, Cidr b)
        {
            int common = Math.Min(a.Prefix, b.Prefix);
            return (a.Network & Mask(common)) == (b.Network & Mask(common));
        }
        static string Format(Cidr c) { return ((c.Network >> 24) & 255) + "." + ((c.Network >> 16) & 255) + "." + ((c.Network >> 8) & 255) + "." + (c.Network & 255) + "/" + c.Prefix; }
        /// <summary>
        /// Network is stored as a host-order uint. Most paths clear its host bits before use.
        /// </summary>
        struct Cidr { public uint Network; public int Prefix; public Cidr(uint network, int prefix) { Network = network; Prefix = prefix; } }
    }

    // Если kill switch выключен и раздельный туннель не используется, маршруты
    // по умолчанию заменяются двумя половинами адресного пространства.
    internal static class KillSwitchPolicy
    {
        public static string Apply(string config, bool enabled, SplitTunnelSettings split)
        {
            if (enabled || (split != null && split.Enabled)) return config;
            return Regex.Replace(config, @"(?im)^AllowedIPs\s*=.*$", delegate(Match match)
            {
                string line = match.Value;
                int separator = line.IndexOf('=');
                if (separator < 0) return line;
                var values = line.Substring(separator + 1).Split(',')
                    .Select(x => x.Trim()).Where(x => x != "").ToList();
                var result = new List<string>();
                foreach (string value in values)
                {
                    // Matching is by exact text, so other spellings of the default route are kept
                    // as they are.
                    if (value == "0.0.0.0/0") { result.Add("0.0.0.0/1"); result.Add("128.0.0.0/1"); }
                    else if (value == "::/0") { result.Add("::/1"); result.Add("8000::/1"); }
                    else result.Add(value);
                }
                return "AllowedIPs = " + string.Join(", ", result);
            });
        }
    }
}
