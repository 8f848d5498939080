/*
 * Reply of /api/host/id/unit: the unit's SN and Address strings.
 */
using Newtonsoft.Json;

namespace Sellevan.GlobalCache.RestApi.ViewModels
{
    public class IdUnit : ResponseBase
    {
        [JsonProperty(PropertyName = "SN")]
        public string SN { get; set; }
        public string Address { get; set; }
    }
}
