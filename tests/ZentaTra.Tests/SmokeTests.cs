using Xunit;

namespace ZentaTra.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void AccessCatalogWithWrongSchemaIsRefused()
        {
            var catalog = new System.Collections.Generic.Dictionary<string, object> { { "schema_version", 2 } };
            Assert.ThrowsAny<System.Exception>(() => AccountAccess.Parse(catalog));
        }
    }
}
