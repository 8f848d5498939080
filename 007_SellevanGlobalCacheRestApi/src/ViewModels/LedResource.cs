/*
 * Reply of /api/host/LEDs: the JSON keys 1 through 6, which cannot be C# identifiers, map to First
 * through Sixth, each a link object; Json.NET ignores any other keys by default.
 */
using Newtonsoft.Json;

namespace Sellevan.GlobalCache.RestApi.ViewModels
{
    public class LedResource : ResponseBase
    {
        [JsonProperty(PropertyName = "1")]
        public ResponseBase First { get; set; }

        [JsonProperty(PropertyName = "2")]
        public ResponseBase Second { get; set; }

        [JsonProperty(PropertyName = "3")]
        public ResponseBase Third { get; set; }

        [JsonProperty(PropertyName = "4")]
        public ResponseBase Fourth { get; set; }

        [JsonProperty(PropertyName = "5")]
        public ResponseBase Fifth { get; set; }

        [JsonProperty(PropertyName = "6")]
        public ResponseBase Sixth { get; set; }
    }
}
