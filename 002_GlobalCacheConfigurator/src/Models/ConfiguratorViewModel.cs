/*
 * Bundles the active device, its driver commands, a custom code set and a list of codes into one
 * model.
 */
using System.Collections.Generic;
using Sellevan.GlobalCache.IRDatabase.ViewModels;

namespace GlobalCacheConfigurator.Models
{
	public class ConfiguratorViewModel
	{
		public GlobalCacheDeviceInfoViewModel ActiveDeviceInfo { get; set; }
		public DriverCommands Commands { get; set; }
		public CodeSetViewModel CustomCodeset { get; set; }
		public IList<Code> Codeset { get; set; }
	}
}
