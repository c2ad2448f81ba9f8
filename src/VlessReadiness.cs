/*
 * Decides whether a status report belongs to a given runtime configuration and reports the
 * expected state. Matches reads connection_id and endpoint_ip from the private section written by
 * VlessProfile.Build and requires both, plus the state string, to match the report exactly; any
 * parse error or missing key yields false.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace ZentaTra
{
    internal static class VlessReadiness
    {
        public static bool Matches(string configuration,string status,string state)
        {
            try
            {
                var js=new JavaScriptSerializer{MaxJsonLength=2097152};
                var config=js.Deserialize<Dictionary<string,object>>(configuration);
                var syvevex=js.ConvertToType<Dictionary<string,object>>(config["syvevex"]);
                var report=js.Deserialize<Dictionary<string,object>>(status);
                string connectionId=Convert.ToString(syvevex["connection_id"]);
                // Build writes a 32-character id from Guid.ToString("N"), so an empty or foreign
                // value fails here.
                return connectionId.Length==32 && Convert.ToString(report["state"])==state &&
                    string.Equals(connectionId,Convert.ToString(report["connection_id"]),StringComparison.Ordinal) &&
                    string.Equals(Convert.ToString(syvevex["endpoint_ip"]),Convert.ToString(report["endpoint_ip"]),StringComparison.Ordinal);
            }
            catch { return false; }
        }
    }
}
