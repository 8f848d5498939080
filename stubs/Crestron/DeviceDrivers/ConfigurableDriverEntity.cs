// Stand-in for the driver SDK's entity model: an entity together with its setup wizard, under one controller id.
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.DeviceDrivers.EntityModel
{
    public class ConfigurableDriverEntity
    {
        public ConfigurableDriverEntity(string controllerId, ReflectedAttributeDriverEntity entity, DataDrivenConfigurationController configuration)
        {
            ControllerId = controllerId;
            Entity = entity;
            Configuration = configuration;
        }

        public string ControllerId { get; private set; }

        public ReflectedAttributeDriverEntity Entity { get; private set; }

        public DataDrivenConfigurationController Configuration { get; private set; }
    }
}
