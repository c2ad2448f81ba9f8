/*
 * Declares ModuleInitializerAttribute here, so the C# compiler accepts [ModuleInitializer] and
 * runs Init when the test assembly loads, before any test or store reads a folder. Init also
 * deletes the temporary root when the process exits. Json gives the tests short JSON literals as
 * dictionaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using System.Runtime.CompilerServices;

namespace System.Runtime.CompilerServices { [AttributeUsage(AttributeTargets.Method, Inherited = false)] sealed class ModuleInitializerAttribute : Attribute { } }

namespace ZentaTra.Tests
{
    // Points the per-user data folder (XDG_DATA_HOME under Mono) and Mono's DPAPI key folder (XDG_CONFIG_HOME) at a fresh temporary folder before any store initialises.
    static class TestEnvironment
    {
        /// <summary>
        /// A new root for every test run, so leftovers from an earlier run never show up.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "ZentaTra.Tests." + Guid.NewGuid().ToString("N"));

        // Single quotes stand for double quotes, to keep JSON literals short.
        internal static Dictionary<string, object> Json(string text) => new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text.Replace('\'', '"'));

        [ModuleInitializer]
        internal static void Init() {
            // Both folders are created before the variables that point to them are set.
            Directory.CreateDirectory(Path.Combine(Root, "data")); Directory.CreateDirectory(Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            // Read after the variables are set, so the check below sees the redirected value.
            string data = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Deletion is best effort: files still in use when the process ends are left behind.
            EventHandler clean = (s, e) => { try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } };
            AppDomain.CurrentDomain.ProcessExit += clean; AppDomain.CurrentDomain.DomainUnload += clean;
            // Both per-user folders must lie under Root, otherwise every test stops here instead
            // of writing to the real user's data.
            if (!Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).StartsWith(Root, StringComparison.Ordinal) || !data.StartsWith(Root, StringComparison.Ordinal)) throw new InvalidOperationException("The per-user folders are not redirected: " + data);
        }
    }
}
