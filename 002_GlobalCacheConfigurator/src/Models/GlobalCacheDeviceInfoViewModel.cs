/*
 * Snapshot of an active device for display: its current Port plus identity fields, together with
 * make, type and model supplied by the caller.
 */
using Sellevan.GlobalCache.RestApi;
using Newtonsoft.Json;

namespace GlobalCacheConfigurator.Models
{
	public class GlobalCacheDeviceInfoViewModel
	{
		public GlobalCacheDeviceInfoViewModel(GlobalCacheActiveDevice device, string make, string type, string model)
		{
			// Copied at construction, so a later SetPort on the device does not update this value.
			Port = device.Port;
			DeviceInfo = new GlobalCacheDeviceInfoVm
			{
				Make = make,
				Type = type,
				Model = model,
				IpAddress = device.DeviceInfo.IpAddress,
				ConfigUrl = device.DeviceInfo.ConfigURL,
				UUID = device.DeviceInfo.UUID,
				Revision = device.DeviceInfo.Revision,
				PCB_PN = device.DeviceInfo.PCB_PN,
				Status = device.DeviceInfo.Status,
				MAC = device.DeviceInfo.MAC
			};
		}

		public GlobalCacheDeviceInfoViewModel()
		{
		}

		public short Port { get; set; }

		public GlobalCacheDeviceInfoVm DeviceInfo { get; set; }
	}
}
