using System.Collections.Generic;
using Newtonsoft.Json;

namespace WebAccessLibrary
{
    /// <summary>
    /// Builds the JSON messages that the router publishes: flat objects whose values are all
    /// strings.
    /// </summary>
    public static class WebAccess
    {
        public enum RouterTransport
        {
            MQTT
        }

        /// <summary>
        /// One tag of the router table, given as mac,rssi,type,data, with the count of the table.
        /// </summary>
        public static string BuildJsonString(RouterTransport type, int selvelorRouterCount, string tag)
        {
            string[] fields = tag.Split(',', 4);

            Dictionary<string, string> values = new Dictionary<string, string>()
            {
                { "mac", fields[0] },
                { "rssi", fields[1] },
                { "tag_type", fields[2] },
                { "data", fields[3] },
                { "router_count", $"{selvelorRouterCount}" }
            };

            return JsonConvert.SerializeObject(values, Formatting.None);
        }

        /// <summary>
        /// The message of a scan that heard no tags: the router alone.
        /// </summary>
        public static string BuildTaglessJsonString(string MAC, float lat, float lon, int major, int minor)
        {
            Dictionary<string, string> values = new Dictionary<string, string>()
            {
                { "router_mac", MAC ?? "" },
                { "router_lat", $"{lat}" },
                { "router_long", $"{lon}" },
                { "router_major", $"{major}" },
                { "router_minor", $"{minor}" }
            };

            return JsonConvert.SerializeObject(values, Formatting.None);
        }
    }
}
