/*
 * Event data telling whether a device connection is online.
 */
namespace GlobalCacheConfigurator
{
	public class DeviceConnectionEventArgs
	{
		public DeviceConnectionEventArgs()
		{
		}

		public bool Online { get; set; }
	}
}
