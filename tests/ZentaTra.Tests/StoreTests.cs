/*
 * Round-trips the per-user stores in the redirected data folder. SecureStore keeps the session
 * encrypted on disk, and KnownAccountStore keeps recently used addresses newest first.
 * SplitTunnelStore falls back to defaults when its file is locked and creates the file when it is
 * missing. AppSettingsStore gives defaults for absent, null, broken or partial settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace ZentaTra.Tests
{
    [Collection("data folder")]
    public class StoreTests
    {
        // Read in the test body: a static field would be set before the module initializer redirects the folder.
        static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZentaTra");

        [Fact]
        public void SessionAndKnownAccountsRoundTripEncrypted() {
            SecureStore.Clear();
            KnownAccountStore.Forget("a@example.com"); KnownAccountStore.Forget("b@example.com");
            // Addresses are trimmed and lowercased, blanks are ignored, and remembering an address
            // again moves it to the front.
            KnownAccountStore.Remember(" B@Example.com "); KnownAccountStore.Remember("a@example.com"); KnownAccountStore.Remember("b@example.com"); KnownAccountStore.Remember(" ");
            Assert.Equal(new[] { "b@example.com", "a@example.com" }, KnownAccountStore.Load());
            KnownAccountStore.Forget("A@EXAMPLE.COM ");
            Assert.Equal(new[] { "b@example.com" }, KnownAccountStore.Load());
            SecureStore.Save("token1", "device1", "");
            // The saved token must not appear as plain text in session.dat.
            Assert.DoesNotContain("token1", Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(Folder, "session.dat"))));
            SecureStore.UpdateToken("token2", "fallback");
            // A blank token is ignored. The fallback device is used only when no session exists,
            // so device1 stays.
            SecureStore.UpdateToken(" ", "fallback");
            // The third value is the most recently remembered account.
            Assert.Equal(new[] { "token2", "device1", "b@example.com" }, SecureStore.Load());
            SecureStore.Clear();
            Assert.Null(SecureStore.Load());
            // After Clear, UpdateToken starts a new session using the fallback device.
            SecureStore.UpdateToken("token3", "fallback");
            Assert.Equal(new[] { "token3", "fallback", "b@example.com" }, SecureStore.Load());
            for (int i = 0; i < 12; i++) KnownAccountStore.Remember("u" + i + "@example.com");
            Assert.Equal(Enumerable.Range(2, 10).Reverse().Select(i => "u" + i + "@example.com"), KnownAccountStore.Load());
            SecureStore.Clear();
        }

        // A split-tunnel file that is there but cannot be read now gives the defaults and keeps the saved list; a missing one is seeded.
        [Fact]
        public void SplitSettingsKeepAFileThatCannotBeRead() {
            string path = Path.Combine(Folder, "split-tunnel.json");
            SplitTunnelStore.Save(new SplitTunnelSettings { Enabled = true, Mode = "bypass", Entries = "10.0.0.0/8" });
            // An exclusive lock makes reading fail. Load then gives disabled defaults, but the
            // file stays untouched, as the next Load shows.
            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Assert.False(SplitTunnelStore.Load().Enabled);
            var kept = SplitTunnelStore.Load();
            Assert.Equal(new object[] { true, "bypass", "10.0.0.0/8" }, new object[] { kept.Enabled, kept.Mode, kept.Entries });
            File.Delete(path);
            // A missing file gives the default "only" mode and is written out again.
            Assert.Equal("only", SplitTunnelStore.Load().Mode);
            Assert.True(File.Exists(path));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("null")]
        [InlineData("{oops")]
        [InlineData("{\"AutoConnect\":true}")]
        public void SettingsFallBackToDefaults(string file) {
            string path = Path.Combine(Folder, "settings.json");
            Directory.CreateDirectory(Folder);
            if (file == null) File.Delete(path); else File.WriteAllText(path, file);
            var settings = AppSettingsStore.Load();
            Assert.Equal(new object[] { true, true, "light", file != null && file.Contains("AutoConnect"), false },
                new object[] { settings.KillSwitch, settings.CloseToTray, settings.Theme, settings.AutoConnect, settings.AutoStart });
        }
    }
}
