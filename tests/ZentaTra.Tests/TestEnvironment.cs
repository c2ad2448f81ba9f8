using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace System.Runtime.CompilerServices { [AttributeUsage(AttributeTargets.Method, Inherited = false)] sealed class ModuleInitializerAttribute : Attribute { } }

namespace ZentaTra.Tests
{
    // Points the per-user data folder (XDG_DATA_HOME under Mono) at a fresh temporary folder before any store initialises.
    static class TestEnvironment
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "ZentaTra.Tests." + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Init() {
            Directory.CreateDirectory(Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            string data = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            EventHandler clean = (s, e) => { try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } };
            AppDomain.CurrentDomain.ProcessExit += clean; AppDomain.CurrentDomain.DomainUnload += clean;
            if (!data.StartsWith(Root, StringComparison.Ordinal)) throw new InvalidOperationException("LocalApplicationData is not redirected: " + data);
        }
    }
}
