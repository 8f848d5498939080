/*
 * Event data carrying the view model of the current device.
 */
using GlobalCacheConfigurator.Models;

namespace GlobalCacheConfigurator
{
	public class DeviceEventArgs
	{
		public DeviceEventArgs()
		{
		}

		public GlobalCacheDeviceInfoViewModel CurrentDevice { get; set; }
	}
}
