/*
 * Checks that ApplicationSplitStore.Identity trims a picked path and keeps it only when it points
 * to an existing .exe given as a full path; every other input, null included, gives an empty
 * string. Validate must accept what Identity returns.
 */
using System.IO;
using Xunit;

namespace ZentaTra.Tests
{
    public class ApplicationIdentityTests
    {
        [Fact]
        public void PickedProgramIsKeptOnlyAsAPathValidateAccepts() {
            string app = Path.Combine(TestEnvironment.Root, "picked.exe"), text = Path.ChangeExtension(app, ".txt");
            File.WriteAllText(app, ""); File.WriteAllText(text, "");
            Assert.Equal(app, ApplicationSplitStore.Identity("  " + app + " "));
            Assert.Equal(new[] { app }, ApplicationSplitStore.Validate(new ApplicationSplitSettings { Enabled = true, Applications = ApplicationSplitStore.Identity(app) }));
            foreach (string bad in new[] { null, "picked.exe", Path.Combine(TestEnvironment.Root, "missing.exe"), text })
                Assert.Equal("", ApplicationSplitStore.Identity(bad));
        }
    }
}
