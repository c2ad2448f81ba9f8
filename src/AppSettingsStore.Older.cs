/*
 * Stores user preferences as JSON in the per-user local application data folder, and switches
 * launch at logon on or off through the current user's Run registry key. Load never throws. A
 * missing, unreadable or malformed file, or a null result from deserializing, gives fresh
 * defaults. Save creates the folder first and then replaces the whole file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace ZentaTra
{
    internal sealed class AppSettings
    {
        public bool AutoStart { get; set; }
        public bool AutoConnect { get; set; }
        public bool KillSwitch { get; set; }
        public bool StartMinimized { get; set; }
        public bool CloseToTray { get; set; }
        public string LastServerId { get; set; }
        public List<string> FavoriteServers { get; set; }
        public Dictionary<string, string> ServerNames { get; set; }
        public string Theme { get; set; }
        /// <summary>
        /// These defaults apply when no file exists or a property is absent from the JSON: kill
        /// switch and close-to-tray are on and the theme is light. The server list and the name
        /// dictionary start as null.
        /// </summary>
        public AppSettings() { KillSwitch = true; CloseToTray = true; Theme = "light"; }
    }

    internal static class AppSettingsStore
    {
        private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZentaTra", "settings.json");

        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return new JavaScriptSerializer().Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
            }
            catch { }
            return new AppSettings();
        }

        public static void Save(AppSettings value)
        {
            var folder = Path.GetDirectoryName(FilePath);
            Directory.CreateDirectory(folder);
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(value), new UTF8Encoding(false));
        }

        public static void ApplyAutoStart(bool enabled)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                // The executable path is wrapped in quotes so a path with spaces still launches.
                // DeleteValue with false does not throw when the value is already absent.
                if (enabled) key.SetValue("ZentaTra", "\"" + Process.GetCurrentProcess().MainModule.FileName + "\"");
                else key.DeleteValue("ZentaTra", false);
            }
        }
    }
}
