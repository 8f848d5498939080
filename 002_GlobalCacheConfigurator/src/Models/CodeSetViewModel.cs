/*
 * A custom code set; Model is always "CUSTOM" and BrandLabel prefixes Brand, so "X" gives
 * "CUSTOM:X", and both are left out of JSON.
 */
using System.Collections.Generic;
using Sellevan.GlobalCache.IRDatabase.ViewModels;
using Newtonsoft.Json;

namespace GlobalCacheConfigurator.Models
{
	public class CodeSetViewModel
	{
		public string Brand { get; set; }
		public string Type { get; set; }

		public IList<Code> codeset { get; set; }
		[JsonIgnore] public string Model => "CUSTOM";
		[JsonIgnore] public string BrandLabel => "CUSTOM:" + Brand;
	}
}
