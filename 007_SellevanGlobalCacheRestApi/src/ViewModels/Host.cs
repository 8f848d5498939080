/*
 * Reply of /api/host: mostly link objects to sub-resources, with the JSON key LEDs mapped to Leds,
 * plus the device time read as DateTimeOffset.
 */
using Newtonsoft.Json;
using System;

namespace Sellevan.GlobalCache.RestApi.ViewModels
{
    public class Host : ResponseBase
    {
        public ResponseBase Id { get; set; }
        public ResponseBase Config { get; set; }
        public ResponseBase Modules { get; set; }
        public ResponseBase Storage { get; set; }
        [JsonProperty(PropertyName = "LEDs")]
        public ResponseBase Leds { get; set; }
        public DateTimeOffset Time { get; set; }
        public ResponseBase Reset { get; set; }
    }
}
