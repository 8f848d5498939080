/*
 * Reply of /api/host/config/network: addressing settings as strings. Explicit names map
 * MACaddress, serverID and IPaddress, whose casing differs from the properties; the other fields
 * bind by property name, which Json.NET matches case-insensitively.
 */
using System;
using Newtonsoft.Json;

namespace Sellevan.GlobalCache.RestApi.ViewModels
{
    public class Network : ResponseBase
    {
        [JsonProperty(PropertyName = "MACaddress")]
        public string MacAddress { get; set; }
        public string Type { get; set; }
        [JsonProperty(PropertyName = "DHCP")]
        public string DHCP { get; set; }
        [JsonProperty(PropertyName = "serverID")]
        public string ServerId { get; set; }
        [JsonProperty(PropertyName = "IPaddress")]
        public string IpAddress { get; set; }
        public string Gateway { get; set; }
        public string SubnetMask { get; set; }
        [JsonProperty(PropertyName = "DNS1")]
        public string DNS1 { get; set; }
        [JsonProperty(PropertyName = "DNS2")]
        public string DNS2 { get; set; }
        public string Hostname { get; set; }
    }
}
