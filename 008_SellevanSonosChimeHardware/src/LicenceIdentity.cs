/*
 * Maps four licence strings to fixed JSON keys through Newtonsoft.Json attributes, so instances
 * serialise and deserialise with those names; every property is publicly settable and starts null.
 */
namespace Sellevan.SonosChime.Hardware
{
    using Newtonsoft.Json;

    /// <summary>
    /// A licence's identifying fields: `sku`, `licenceKey`, `domain`
    /// and `hash`.
    /// </summary>
    public class LicenceIdentity
    {
        /// <summary>
        /// The attribute fixes the JSON key, so renaming a property keeps the serialised form
        /// unchanged.
        /// </summary>
        [JsonProperty("sku")]
        public string Sku
        {
            get;
            set;
        }

        [JsonProperty("licenceKey")]
        public string LicenceKey
        {
            get;
            set;
        }

        [JsonProperty("domain")]
        public string Domain
        {
            get;
            set;
        }

        [JsonProperty("hash")]
        public string Hash
        {
            get;
            set;
        }
    }
}
