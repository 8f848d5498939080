/*
 * Pairs a function with a set id that is serialized as JSON "SetID".
 */
using Newtonsoft.Json;

namespace GlobalCacheConfigurator
{
	public class CodeViewModel
	{
		[JsonProperty(PropertyName = "SetID")]
		public string SetId { get; set; }

		public string Function { get; set; }
	}
}
