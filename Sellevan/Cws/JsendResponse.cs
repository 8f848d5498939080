using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Sellevan.Cws
{
    /// <summary>
    /// A JSend body: {"status": "success", "data": ...}.
    /// </summary>
    public class JsendResponse
    {
        /// <summary>
        /// The camel-case converter turns ApiStatus.Success into "success".
        /// </summary>
        [JsonProperty("status")]
        [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
        public ApiStatus Status { get; set; }

        /// <summary>
        /// Serialized as it is; null is written as "data": null.
        /// </summary>
        [JsonProperty("data")]
        public object Data { get; set; }
    }
}
