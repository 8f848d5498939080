/*
 * Each view model here derives from this, and it also serves alone as a link object: href maps to
 * Href.
 */
using Newtonsoft.Json;

namespace Sellevan.GlobalCache.RestApi.ViewModels
{
    public class ResponseBase
    {
        [JsonProperty(PropertyName = "href")]
        public string Href { get; set; }

    }
}
