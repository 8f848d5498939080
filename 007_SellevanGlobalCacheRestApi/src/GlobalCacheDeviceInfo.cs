/*
 * Holds the fields that Parser.ParseDeviceInfo reads from one discovery beacon; MAC is cut from
 * the UUID and IpAddress from the Config-URL, not sent as separate fields.
 */
namespace Sellevan.GlobalCache.RestApi
{
    public class GlobalCacheDeviceInfo
    {
        public string UUID { get; set; }
        public string SDKClass { get; set; }
        public string Make { get; set; }
        public string Model { get; set; }
        public string Revision { get; set; }
        public string PackageLevel { get; set; }
        public string ConfigURL { get; set; }
        public string PCB_PN { get; set; }
        public string Status { get; set; }
        public string MAC { get; set; }
        public string IpAddress { get; set; }
    }
}
