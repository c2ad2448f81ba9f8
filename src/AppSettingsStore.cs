/*
 * Persists user settings as JSON in the per-user application data folder and registers start with
 * Windows under the current user's Run key. Load never throws: a missing, unreadable or invalid
 * file, or a file holding JSON null, yields defaults with KillSwitch and CloseToTray on and the
 * light theme. Save creates the folder and writes through AtomicFile.WriteText.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Web.Script.Serialization;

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
        public Dictionary<string,string> ServerNames { get; set; }
        public string Theme { get; set; }
        public Dictionary<string,string> HomeSortModes { get; set; }
        public Dictionary<string,List<string>> HomeManualOrders { get; set; }
        /// <summary>
        /// These defaults also apply to properties missing from a loaded file, because the
        /// serializer constructs the object before setting the properties that are present.
        /// </summary>
        public AppSettings() { KillSwitch=true; CloseToTray=true; Theme="light";}
    }

    internal static class AppSettingsStore
    {
        static readonly string FilePath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZentaTra","settings.json");

        public static AppSettings Load()
        {
            try { if(File.Exists(FilePath)) return new JavaScriptSerializer().Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();}
            catch {}
            return new AppSettings();
        }

        public static void Save(AppSettings value)
        {
            var directory=Path.GetDirectoryName(FilePath);
            Directory.CreateDirectory(directory);
            AtomicFile.WriteText(FilePath,new JavaScriptSerializer().Serialize(value));
        }

        public static void ApplyAutoStart(bool enabled)
        {
            using(var key=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                // The executable path is quoted so that a path containing spaces is read as one
                // command; passing false to DeleteValue makes removal succeed silently when the
                // value is absent.
                if(enabled) key.SetValue("ZentaTra","\""+Process.GetCurrentProcess().MainModule.FileName+"\"");
                else key.DeleteValue("ZentaTra",false);
            }
        }
    }
}
