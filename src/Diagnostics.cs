/*
 * Appends diagnostic lines to a log file under the user's local application data folder. For
 * exceptions, it also stores a short hashed error code in a separate file, which LastErrorCode
 * reads back. An exception's inner-exception chain is flattened, the code is derived from the area
 * plus redacted details, and the result goes through the plain message writer. Every message is
 * redacted and flattened to one line first. One shared lock guards both the file appends and the
 * rate-limit table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace ZentaTra
{
    internal static class Diagnostics
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// Maps area plus redacted message to the UTC time it was last written.
        /// </summary>
        private static readonly Dictionary<string, DateTime> LastWritten = new Dictionary<string, DateTime>();
        public static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZentaTra", "diagnostics.log");
        private static readonly string CodePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZentaTra", "last-error-code.txt");

        public static string LastErrorCode
        {
            get
            {
                // Yields an empty string when the file is missing or cannot be read.
                try { return File.Exists(CodePath) ? File.ReadAllText(CodePath, Encoding.UTF8).Trim() : ""; }
                catch { return ""; }
            }
        }

        public static void Write(string area, Exception error)
        {
            string details = ErrorDetails(error);
            string code = ErrorCode(area, details);
            try
            {
                string directory = Path.GetDirectoryName(CodePath);
                Directory.CreateDirectory(directory);
                // Overwrites the file, so only the latest exception's code is kept; if this fails,
                // the log line is still written.
                File.WriteAllText(CodePath, code, new UTF8Encoding(false));
            }
            catch { }
            Write(area, "code=" + code + "; " + details);
        }

        public static void Write(string area, string message)
        {
            try
            {
                string directory = Path.GetDirectoryName(FilePath);
                Directory.CreateDirectory(directory);
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " | " + area + " | " + Redact(message) + Environment.NewLine;
                lock (Sync)
                {
                    // Once the log passes 512 KiB (524,288 bytes), it is emptied before appending,
                    // so earlier lines are discarded rather than rotated.
                    if (File.Exists(FilePath) && new FileInfo(FilePath).Length > 512 * 1024)
                    {
                        File.WriteAllText(FilePath, "", new UTF8Encoding(false));
                    }
                    File.AppendAllText(FilePath, line, new UTF8Encoding(false));
                }
            }
            catch { }
        }

        public static void WriteRateLimited(string area, string message, TimeSpan interval)
        {
            string key = area + "|" + Redact(message);
            DateTime last;
            // Checking and stamping under one lock stops two threads from both passing; a repeat
            // within the interval is dropped without moving its timestamp.
            lock (Sync) { if (LastWritten.TryGetValue(key, out last) && DateTime.UtcNow - last < interval) return; LastWritten[key] = DateTime.UtcNow; }
            Write(area, message);
        }

        private static string ErrorDetails(Exception error)
        {
            StringBuilder details = new StringBuilder();
            Exception cursor = error;
            int depth = 0;
            // Depth 0 through 3 pass, so at most four exceptions are joined, outermost first,
            // separated by " <- ".
            while (cursor != null && depth++ < 4)
            {
                if (details.Length > 0) details.Append(" <- ");
                details.Append(cursor.GetType().Name).Append(": ").Append(cursor.Message);
                cursor = cursor.InnerException;
            }
            return details.ToString();
        }

        private static string ErrorCode(string area, string details)
        {
            try
            {
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes((area ?? "") + "|" + Redact(details ?? "")));
                    // Uses the first four hash bytes as eight uppercase hex digits; for example,
                    // 1A 2B 3C 4D gives "PV-1A2B3C4D", and identical inputs give identical codes.
                    return "PV-" + BitConverter.ToString(hash, 0, 4).Replace("-", "");
                }
            }
            catch { return "PV-UNKNOWN"; }
        }

        private static string Redact(string value)
        {
            value = Regex.Replace(value ?? "", @"[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}", "[email]", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"(?i)\bbearer\s+[A-Za-z0-9._~+/-]+=*", "Bearer [hidden]");
            // Keeps the keyword through $1 and normalizes the separator, so "password: x" becomes
            // "password=[hidden]".
            value = Regex.Replace(value, @"(?i)(bearer|token|password|privatekey|presharedkey)\s*[:=]\s*[^\s,;]+", "$1=[hidden]");
            return value.Replace("\r", " ").Replace("\n", " ");
        }
    }
}
