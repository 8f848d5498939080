/*
 * Flat, string-only copy of a device's identity and address fields, filled by
 * GlobalCacheDeviceInfoViewModel from the active device plus the caller's make, type and model.
 */
using Sellevan.GlobalCache.RestApi;
using System;

namespace GlobalCacheConfigurator.Models
{
	public class GlobalCacheDeviceInfoVm
	{
		public string UUID { get; set; }

		public string IpAddress { get; set; }

		public string ConfigUrl { get; set; }

		public string Make { get; set; }

		public string Type { get; set; }

		public string Model { get; set; }

		public string Revision { get; set; }

		public string Status { get; set; }

		public string PCB_PN { get; set; }

		public string MAC { get; set; }
	}
}
