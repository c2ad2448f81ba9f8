/*
 * Checks for and fetches application updates by running a helper executable that sits beside the
 * assembly, which downloads files into a per-user updates folder. CheckAsync downloads a signed
 * envelope and verifies its RSA SHA-256 signature over the base64 payload using the embedded
 * public key. It then validates the decoded manifest and returns it only when its version is newer
 * than the running assembly's. DownloadAsync takes that manifest, downloads the installer to a
 * uniquely named file and deletes the file unless both its length and SHA-256 hash match the
 * manifest; StartInstaller is then given the returned path. Both paths go through
 * ValidateManifest, so a manifest that is null, malformed or outside the size bounds never reaches
 * a download.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ZentaTra
{
    internal static class UpdateManager
    {
        /// <summary>
        /// Only the public half of the signing key is embedded, so the client can verify manifests
        /// but cannot produce them.
        /// </summary>
        const string PublicKeyXml = "<RSAKeyValue><Modulus>szKJRMCz3Jpyz6L7g9uoroQzkiHv7coWNTiad48VUu9zujigt60rbj5J+nSE2PPZhbB63xSesG283PnnfvQqNhRvqLUaHRJK7i6QbvtGtg10KL6A1vNNwmfcpeeCjwoFyl0pYBiVukE0srWEAIJc7ruBVoEDUczT6xmJxAd+YktCzSK7v0mzrPeJ9HHZBPHWe9vdTz0MKMomCHBGxpcDQ//aUjTzM/p5HXp7GnN34cYgQ0Bmz2wEKg3harXZqq5VKK3K6nA84RileqgcCpFjrdTeTswI2Cpd7JAga9w8E78pluDnOimzsm4xdXX8iWHJmyR+tDFf0F5pK3l5/4l4qufYus1ZSk4+7NbZZaBet4UYNLtdJ8KdkQXv0g36uyl6rRJISZ1RhSgkkNTm5EWFs2VQegxU9fP+jBh4UTk4yxYxWBlX+izxQz6kLJf1MMFEUW9qgu5fdiEFYw4r+iFFX58S6GjxAqewvdLmfg/sXfCUOctTz5XEzuifG3Zr0zLR</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Accepts only a root-relative path to a setup executable with a three-part numeric
        /// version, such as /updates/ZentaTra-Setup-1.2.3.exe; any other directory, a query string or
        /// a fourth version part is rejected.
        /// </summary>
        static readonly Regex InstallerPath = new Regex("^/updates/ZentaTra-Setup-[0-9]+(?:\\.[0-9]+){2}\\.exe$", RegexOptions.CultureInvariant);

        public static async Task<UpdateManifest> CheckAsync()
        {
            var folder = UpdateFolder();
            Directory.CreateDirectory(folder);
            // A fresh GUID in the name keeps concurrent checks from overwriting each other's
            // metadata file.
            var metadata = Path.Combine(folder, "latest-" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                await DownloadWithEngine("updates/latest.json", metadata, 30000);
                var envelope = Json.Deserialize<UpdateEnvelope>(File.ReadAllText(metadata, Encoding.UTF8));
                if (envelope == null || string.IsNullOrWhiteSpace(envelope.payload) ||
                    string.IsNullOrWhiteSpace(envelope.signature))
                    throw new InvalidOperationException("Сервер обновлений вернул неверный манифест.");
                // The signature covers these exact payload bytes, so they are verified before
                // being decoded as JSON; malformed base64 throws FormatException.
                byte[] payload = Convert.FromBase64String(envelope.payload);
                byte[] signature = Convert.FromBase64String(envelope.signature);
                using (var rsa = new RSACryptoServiceProvider())
                {
                    // Keeps the imported key from being stored in a key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(PublicKeyXml);
                    if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
                        throw new InvalidOperationException("Подпись обновления ZentaTra недействительна.");
                }
                var manifest = Json.Deserialize<UpdateManifest>(Encoding.UTF8.GetString(payload));
                ValidateManifest(manifest);
                System.Version remote, current = Assembly.GetExecutingAssembly().GetName().Version;
                return Version.TryParse(manifest.version, out remote) && remote > current ? manifest : null;
            }
            finally
            {
                // Runs on success and on failure so the metadata file never stays behind; delete
                // errors are ignored.
                try { File.Delete(metadata); } catch { }
            }
        }

        public static async Task<string> DownloadAsync(UpdateManifest manifest)
        {
            // Checked again here so this method holds its own preconditions on url, size and hash
            // whatever the manifest's source.
            ValidateManifest(manifest);
            // The validated url fixes the base name, and the GUID suffix makes every download a
            // new file.
            string fileName = Path.GetFileNameWithoutExtension(manifest.url) + "-" + Guid.NewGuid().ToString("N") + ".exe";
            var destination = Path.Combine(UpdateFolder(), fileName);
            // Trimming the leading slash gives the same relative form as updates/latest.json.
            await DownloadWithEngine(manifest.url.TrimStart('/'), destination, 150000);
            var file = new FileInfo(destination);
            // Size is compared first as a cheap test before the whole file is hashed.
            if (file.Length != manifest.size)
            {
                TryDelete(destination);
                throw new InvalidOperationException("Размер загруженного обновления не совпадает с манифестом.");
            }
            // FileSHA256 returns uppercase hex, so the comparison ignores case and accepts a
            // lowercase manifest hash.
            string actual = FileSHA256(destination);
            if (!string.Equals(actual, manifest.sha256, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(destination);
                throw new InvalidOperationException("Контрольная сумма обновления не совпадает. Файл удалён.");
            }
            return destination;
        }

        public static void StartInstaller(string path)
        {
            // The working directory is the updates folder that holds the installer.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path) });
        }

        static void ValidateManifest(UpdateManifest manifest)
        {
            // Size must lie between 1 KiB and 128 MiB inclusive, and sha256 must be exactly 64 hex
            // digits; a null url or hash is tested as an empty string and so fails.
            if (manifest == null || string.IsNullOrWhiteSpace(manifest.version) ||
                !InstallerPath.IsMatch(manifest.url ?? "") || manifest.size < 1024 || manifest.size > 128L * 1024 * 1024 ||
                !Regex.IsMatch(manifest.sha256 ?? "", "^[A-Fa-f0-9]{64}$"))
                throw new InvalidOperationException("Параметры обновления ZentaTra недействительны.");
        }

        static async Task DownloadWithEngine(string relativePath, string destination, int timeoutMilliseconds)
        {
            // The engine is looked up next to this assembly, not on PATH.
            string engine = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "SyvevexEngine.exe");
            if (!File.Exists(engine)) throw new InvalidOperationException("Не найден системный компонент обновления ZentaTra.");
            await Task.Run(() =>
            {
                // Quotes are stripped from the relative path so it stays a single argument.
                var args = "/downloadupdate \"" + relativePath.Replace("\"", "") + "\" \"" + destination + "\"";
                var info = new ProcessStartInfo(engine, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, StandardErrorEncoding = Encoding.UTF8 };
                using (var process = Process.Start(info))
                {
                    // On timeout the process is killed and an error is thrown; a failed kill is
                    // ignored because the exception follows either way.
                    // Stderr is drained while the engine runs, so a full pipe cannot stall it.
                    var errorOutput = process.StandardError.ReadToEndAsync();
                    if (!process.WaitForExit(timeoutMilliseconds)) { try { process.Kill(); } catch { } throw new InvalidOperationException("Сервер обновлений не ответил вовремя."); }
                    // Any stderr text becomes the exception message when the exit code is
                    // non-zero.
                    var error = errorOutput.Result.Trim();
                    if (process.ExitCode != 0) throw new InvalidOperationException(string.IsNullOrWhiteSpace(error) ? "Не удалось скачать обновление ZentaTra." : error);
                }
            });
            // A zero exit code alone is not enough; the output file must also exist.
            if (!File.Exists(destination)) throw new InvalidOperationException("Модуль обновления не сохранил файл.");
        }

        static string UpdateFolder()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZentaTra", "updates");
        }

        static string FileSHA256(string path)
        {
            // Produces 64 uppercase hex characters, the form compared against manifest.sha256.
            using (var stream = File.OpenRead(path))
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }

        static void TryDelete(string path)
        {
            try { File.Delete(path); } catch { }
        }
    }
}
