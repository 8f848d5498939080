/*
 * Event data carrying a brand, type and model selection for the configurator.
 */
using System;

namespace GlobalCacheConfigurator
{
    public class ConfiguratorEventArgs:EventArgs
    {
        public ConfiguratorEventArgs()
	    {
        }

        public string Brand { get; set; }
        public string Type { get; set; }
        public string Model { get; set; }
    }
}
