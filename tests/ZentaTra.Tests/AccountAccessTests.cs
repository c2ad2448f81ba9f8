/*
 * Checks how AccountAccess reads the access catalog and judges keys. Parse turns the dictionary
 * from Json into an object that holds the AWG keys, the fetch time and the VLESS subscriptions.
 * VlessServers flattens each subscription's servers into copies stamped with that subscription's
 * fields. KeyDetails builds a key's display text from its plan and expiry. AccessActive decides
 * whether a single key still grants access.
 */
using System;
using System.Linq;
using Xunit;
using static ZentaTra.Tests.TestEnvironment;

namespace ZentaTra.Tests
{
    public class AccountAccessTests
    {
        /// <summary>
        /// Three subscriptions: s1 has every field, s2 has only a server so its fields fall back to
        /// defaults, and s3 has no servers and adds nothing to the flattened list.
        /// </summary>
        const string Catalog = "{'schema_version':1,'fetched_at':'2025-01-02T03:04:05','awg':{'keys':[{'id':7}]},'vless':{'enabled':true,'subscriptions':["
            + "{'id':'s1','status':'active','expires_at':'2099-01-01T00:00:00Z','config_version':3,'issued_at':'i1','servers':[{'server':'nl1','country_code':'NL'}]},"
            + "{'id':'s2','servers':[{'server':'de1'}]},{'id':'s3'}]}}";

        [Fact]
        public void ParseReadsKeysAndStampsVlessServersFromTheirSubscription() {
            var access = AccountAccess.Parse(Json(Catalog));
            Assert.Equal(7, access.AwgKeys.Single()["id"]);
            // fetched_at carries no zone, yet it is expected back with a zero offset.
            Assert.Equal(new DateTimeOffset(2025, 1, 2, 3, 4, 5, TimeSpan.Zero), access.FetchedAt);
            var servers = access.VlessServers();
            Assert.Equal(new[] { "nl1", "de1" }, servers.Select(x => x["server"]));
            // key_code comes from the server's country_code, and the other values come from the
            // subscription that holds the server.
            Assert.Equal(new object[] { "vless", "s1", "i1", "2099-01-01T00:00:00Z", "active", 3, "NL" },
                new[] { "protocol", "subscription_id", "issued_at", "expires_at", "status", "config_version", "key_code" }.Select(k => servers[0][k]));
            // Defaults for a sparse subscription: a null expiry, a "pending" status, version 0 and
            // an empty key_code. issued_at is left out entirely, as the next line checks.
            Assert.Equal(new object[] { "s2", null, "pending", 0, "" }, new[] { "subscription_id", "expires_at", "status", "config_version", "key_code" }.Select(k => servers[1][k]));
            Assert.False(servers[1].ContainsKey("issued_at"));
            // Stamping works on copies, so the server dictionary kept inside VlessSubscriptions
            // gains no protocol key.
            Assert.False(((System.Collections.Generic.IDictionary<string, object>)((System.Collections.IList)access.VlessSubscriptions[0]["servers"])[0]).ContainsKey("protocol"));
            // With VLESS disabled, no servers are returned even though the subscriptions are still
            // there.
            Assert.Empty(AccountAccess.Parse(Json(Catalog.Replace("'enabled':true", "'enabled':false"))).VlessServers());
        }

        /// <summary>
        /// Each case edits the catalog as text. Where a field is removed, its trailing comma goes
        /// with it, so the JSON stays valid and only the missing field causes the refusal.
        /// </summary>
        [Theory]
        [InlineData("'schema_version':1", "'schema_version':2", "Обновите приложение")]
        [InlineData("'schema_version':1,", "", "неполный")]
        [InlineData("'fetched_at':'2025-01-02T03:04:05'", "'fetched_at':'soon'", "неверное время")]
        [InlineData("'fetched_at':'2025-01-02T03:04:05',", "", "неполный")]
        [InlineData("'keys':[{'id':7}]", "'keys':null", "неполный")]
        [InlineData("'enabled':true,", "", "неполный")]
        public void ParseRefusesWrongSchemaAndMissingFields(string from, string to, string message) {
            var error = Assert.Throws<InvalidOperationException>(() => AccountAccess.Parse(Json(Catalog.Replace(from, to))));
            Assert.Contains(message, error.Message);
        }

        /// <summary>
        /// A blank plan_name falls back to tariff. With no expiry, or one that cannot be parsed, a
        /// fixed phrase is shown. With only a date, it appears as dd.MM.yyyy, so
        /// 2030-05-06T12:00:00Z shows as 06.05.2030.
        /// </summary>
        [Theory]
        [InlineData("{'plan_name':'Pro'}", "Pro · без срока")]
        [InlineData("{'plan_name':' ','tariff':'Basic','expires_at':'later'}", "Basic · срок недоступен")]
        [InlineData("{'plan_name':null,'expires_at':'2030-05-06T12:00:00Z'}", "ключ до 06.05.2030")]
        public void KeyDetailsShowsPlanAndExpiry(string key, string expected) {
            Assert.Equal(expected, AccountAccess.KeyDetails(Json(key)));
        }

        /// <summary>
        /// An empty key counts as active. Only a boolean false in access_active denies access; the
        /// string 'false' is ignored. Status is compared without regard to case, and an expiry that
        /// is past or cannot be parsed denies access.
        /// </summary>
        [Theory]
        [InlineData("{}", true)]
        [InlineData("{'access_active':false}", false)]
        [InlineData("{'access_active':'false','status':'ACTIVE','expires_at':'2099-01-01'}", true)]
        [InlineData("{'status':'suspended'}", false)]
        [InlineData("{'expires_at':'2001-01-01'}", false)]
        [InlineData("{'expires_at':'never'}", false)]
        public void AccessActiveNeedsActiveStatusAndFutureExpiry(string key, bool expected) {
            Assert.Equal(expected, AccountAccess.AccessActive(Json(key)));
        }
    }
}
