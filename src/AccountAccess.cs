/*
 * Turns the service's deserialised access-list reply into typed lists of AWG keys and VLESS
 * subscriptions, or wraps a legacy server's bare key list. Parse checks the schema version and
 * required fields, and throws with a user message when any is missing. VlessServers flattens
 * subscriptions into one server list stamped with subscription data. KeyDetails and AccessActive
 * read a single key dictionary to build its plan and expiry text and to decide whether it is
 * usable.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Web;
using Application = System.Windows.Application;
using ColorConverter = System.Windows.Media.ColorConverter;
using Forms = System.Windows.Forms;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using MediaBrush = System.Windows.Media.Brush;
using Orientation = System.Windows.Controls.Orientation;
using Point = System.Windows.Point;

namespace ZentaTra
{
    /// <summary>
    /// The access list of one account: AWG keys and VLESS subscriptions, or only keys from a legacy server.
    /// </summary>
    internal sealed class AccountAccess
    {
        public List<Dictionary<string, object>> AwgKeys { get; private set; }
        public List<Dictionary<string, object>> VlessSubscriptions { get; private set; }
        public bool VlessEnabled { get; private set; }
        public bool LegacyServer { get; private set; }
        public DateTimeOffset? FetchedAt { get; private set; }

        /// <summary>
        /// Instances come only from Parse or FromLegacy.
        /// </summary>
        private AccountAccess() { }

        /// <summary>
        /// A missing key, a null value or a null dictionary all throw the same incomplete-list
        /// error. ConvertToType reshapes the serializer's loose objects, such as arrays of
        /// dictionaries, into T.
        /// </summary>
        private static T Field<T>(Dictionary<string, object> data, string key, JavaScriptSerializer json)
        {
            if (data == null || !data.TryGetValue(key, out object value) || value == null)
                throw new InvalidOperationException("Сайт вернул неполный список доступов.");
            return json.ConvertToType<T>(value);
        }

        public static AccountAccess Parse(Dictionary<string, object> data)
        {
            var json = new JavaScriptSerializer();
            // Any schema other than 1 throws and asks the user to update, rather than misreading
            // another layout.
            if (Field<int>(data, "schema_version", json) != 1)
                throw new InvalidOperationException("Обновите приложение для загрузки доступов с сайта.");
            var awg = Field<Dictionary<string, object>>(data, "awg", json);
            var vless = Field<Dictionary<string, object>>(data, "vless", json);
            DateTimeOffset fetchedAt;
            // AssumeUniversal reads a timestamp with no offset as UTC, and an unparseable value
            // throws.
            if (!DateTimeOffset.TryParse(Field<string>(data, "fetched_at", json), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out fetchedAt))
                throw new InvalidOperationException("Сайт вернул неверное время обновления доступов.");
            return new AccountAccess
            {
                AwgKeys = Field<List<Dictionary<string, object>>>(awg, "keys", json),
                VlessSubscriptions = Field<List<Dictionary<string, object>>>(vless, "subscriptions", json),
                VlessEnabled = Field<bool>(vless, "enabled", json),
                FetchedAt = fetchedAt
            };
        }

        /// <summary>
        /// Legacy lists carry keys only, so VLESS stays disabled with an empty subscription list
        /// and FetchedAt stays null.
        /// </summary>
        public static AccountAccess FromLegacy(List<Dictionary<string, object>> keys)
        {
            return new AccountAccess
            {
                AwgKeys = keys,
                VlessSubscriptions = new List<Dictionary<string, object>>(),
                LegacyServer = true
            };
        }

        public List<Dictionary<string, object>> VlessServers()
        {
            var servers = new List<Dictionary<string, object>>();
            // With VLESS disabled no servers are returned, even when subscriptions are present.
            if (!VlessEnabled)
                return servers;
            var json = new JavaScriptSerializer();
            foreach (var subscription in VlessSubscriptions)
            {
                if (!subscription.TryGetValue("servers", out object raw) || raw == null)
                    continue;
                foreach (var server in json.ConvertToType<List<Dictionary<string, object>>>(raw))
                {
                    // Copies each server so the stamped fields never change the subscription's own
                    // server data.
                    var item = new Dictionary<string, object>(server);
                    item["protocol"] = "vless";
                    // Every subscription that lists servers must have an id, since the indexer
                    // throws otherwise.
                    item["subscription_id"] = subscription["id"];
                    if (subscription.TryGetValue("issued_at", out object issued)) item["issued_at"] = issued;
                    // Missing fields get defaults: a null expiry, status "pending", config version
                    // 0, and key_code "" when the server has no country_code.
                    item["expires_at"] = subscription.ContainsKey("expires_at") ? subscription["expires_at"] : null;
                    item["status"] = subscription.ContainsKey("status") ? subscription["status"] : "pending";
                    item["config_version"] = subscription.ContainsKey("config_version") ? subscription["config_version"] : 0;
                    item["key_code"] = item.ContainsKey("country_code") ? item["country_code"] : "";
                    servers.Add(item);
                }
            }
            return servers;
        }

        public static string KeyDetails(Dictionary<string, object> key)
        {
            object raw;
            // plan_name wins, and a null or blank plan_name falls back to tariff.
            string plan = key.TryGetValue("plan_name", out raw) && raw != null ? Convert.ToString(raw) : "";
            if (string.IsNullOrWhiteSpace(plan))
                plan = key.TryGetValue("tariff", out raw) && raw != null ? Convert.ToString(raw) : "";
            DateTimeOffset expiresAt;
            bool hasExpiry = key.TryGetValue("expires_at", out raw) && raw != null
                && !string.IsNullOrWhiteSpace(Convert.ToString(raw));
            // Example: plan "Pro" with no expires_at gives "Pro · без срока". A valid expiry shows
            // the local date as dd.MM.yyyy, and text that won't parse gives "срок недоступен".
            string expiry = !hasExpiry ? "без срока"
                : DateTimeOffset.TryParse(Convert.ToString(raw), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out expiresAt)
                ? "ключ до " + expiresAt.ToLocalTime().ToString("dd.MM.yyyy")
                : "срок недоступен";
            // With no plan the separator is dropped and only the expiry text remains.
            return (string.IsNullOrWhiteSpace(plan) ? "" : plan + " · ") + expiry;
        }

        public static bool AccessActive(Dictionary<string, object> key)
        {
            object raw;
            // Only a real boolean false disables the key, and a missing or non-bool access_active
            // is ignored.
            if (key.TryGetValue("access_active", out raw) && raw is bool && !(bool)raw) return false;
            // Any status other than "active", compared without case, makes the key inactive.
            if (key.TryGetValue("status", out raw) && raw != null
                && !string.Equals(Convert.ToString(raw), "active", StringComparison.OrdinalIgnoreCase))
                return false;
            DateTimeOffset expiresAt;
            // After those checks, a missing or null expires_at means no limit. Otherwise the value
            // must parse and lie after now, so an unparseable expiry counts as inactive.
            return !key.TryGetValue("expires_at", out raw) || raw == null
                || (DateTimeOffset.TryParse(Convert.ToString(raw), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out expiresAt) && expiresAt > DateTimeOffset.UtcNow);
        }
    }
}
