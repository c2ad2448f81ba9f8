/*
 * Checks that Diagnostics.Write logs an exception chain with a short error code and masks bearer
 * tokens, email addresses and password values. The code stays the same when only the masked
 * secrets differ, and changes when the message itself changes.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ZentaTra.Tests
{
    // Alone, because the last error code is one file every logged error overwrites.
    [CollectionDefinition("Diagnostics", DisableParallelization = true)]
    public class DiagnosticsCollection { }

    [Collection("Diagnostics")]
    public class DiagnosticsTests
    {
        [Fact]
        public void LoggedErrorLeavesTheCodeTheDiagnosticsPageCopiesAndHidesSecrets() {
            Diagnostics.Write("Diagnostics test", new InvalidOperationException("outer", new IOException("Bearer abc.def user@example.org password=secret")));
            string code = Diagnostics.LastErrorCode;
            // The code is PV- followed by eight uppercase hexadecimal digits.
            Assert.Matches("^PV-[0-9A-F]{8}$", code);
            string line = File.ReadAllLines(Diagnostics.FilePath).Last(x => x.Contains("| Diagnostics test |"));
            // Inner exceptions follow the outer one after "<-", and each masked value is replaced
            // by a bracketed placeholder.
            Assert.EndsWith("| Diagnostics test | code=" + code + "; InvalidOperationException: outer <- IOException: Bearer [hidden] [email] password=[hidden]", line);
            // Once masked, this message reads like the first one, so the code must be the same.
            Diagnostics.Write("Diagnostics test", new InvalidOperationException("outer", new IOException("Bearer xyz other@example.org password=x")));
            Assert.Equal(code, Diagnostics.LastErrorCode);
            Diagnostics.Write("Diagnostics test", new InvalidOperationException("other"));
            Assert.NotEqual(code, Diagnostics.LastErrorCode);
        }
    }
}
