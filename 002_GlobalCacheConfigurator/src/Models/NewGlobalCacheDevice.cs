/*
 * Config URL and IP address supplied for a new device.
 */
namespace GlobalCacheConfigurator.Models
{
	public class NewGlobalCacheDevice
	{
		public string ConfigURL { get; set; }

		public string IpAddress { get; set; }
	}
}
