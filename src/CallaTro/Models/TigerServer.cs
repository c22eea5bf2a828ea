/*
 * Holds one server's names, country, host, client address, coordinates, ping reply, latency text
 * and availability as settable properties, with no logic of its own.
 */
using System.Net.NetworkInformation;

namespace CallaTro.Models
{
    public class TigerServer
    {
        public string verbose_name { get; set; }
        public string customer_ip_address { get; set; }
        public PingReply PingInfo { get; set; }
        public string short_name { get; set; }
        public string country { get; set; }
        public string host_name { get; set; }
        public double lat { get; set; }
        public double lng { get; set; }
        /// <summary>
        /// Latency and availability are kept as strings, not numbers or flags.
        /// </summary>
        public string display_latency { get; set; }
        public string available { get; set; }
    }
}
