/*
 * Reply of /api/host/id: identity strings, with the JSON key MACaddress mapped to MacAddress, and
 * a link object to the unit resource.
 */
using Newtonsoft.Json;

namespace Sellevan.GlobalCache.RestApi.ViewModels
{
    public class Id : ResponseBase
    {
        [JsonProperty(PropertyName = "MACaddress")]
        public string MacAddress { get; set; }
        public string Make { get; set; }
        public string Model { get; set; }
        public string Host { get; set; }
        public string Firmware { get; set; }
        public string Board { get; set; }
        public ResponseBase Unit { get; set; }
    }
}
