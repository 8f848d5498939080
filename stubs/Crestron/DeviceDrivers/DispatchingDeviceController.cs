// Stand-in for the driver SDK's dispatching controller: passes the host's calls to the driver's entity
// and its configuration controller, and the entity's changes back to the host.
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.DeviceDrivers.SDK
{
    public class DispatchingDeviceController : DriverController
    {
        private readonly ConfigurableDriverEntity _root;
        private readonly DriverLogger _logger;

        /// <param name="logger">Where dispatched calls are logged; null logs under the driver id.</param>
        public DispatchingDeviceController(ConfigurableDriverEntity root, DriverControllerCreationArgs args, DriverLogger logger)
        {
            _root = root;
            _logger = logger ?? new DriverLogger(args.DriverId);

            _root.Entity.PropertyChanged += OnPropertyChanged;
            _root.Configuration.ValuesChanged += OnConfigurationValueChanged;
        }

        public override void ExecuteCommand(string commandId, DriverEntityValue? parameter)
        {
            var command = _root.Entity.GetCommand(commandId);

            if (command == null)
            {
                throw new KeyNotFoundException("The entity " + _root.ControllerId + " has no command '" + commandId + "'.");
            }

            _logger.Log("Command " + commandId + (parameter.HasValue ? " " + parameter.Value : ""));
            command.Execute(parameter);
        }

        public override ConfigurationItemErrors ApplyConfiguration(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            _logger.Log("Configuration " + action + " " + stepId);
            return _root.Configuration.ApplyConfiguration(action, stepId, values);
        }

        public override IDictionary<string, DriverEntityValue?> ReadProperties()
        {
            return _root.Entity.ReadProperties();
        }

        public override void Dispose()
        {
            _root.Entity.PropertyChanged -= OnPropertyChanged;
            _root.Configuration.ValuesChanged -= OnConfigurationValueChanged;
            _root.Entity.Dispose();
        }
    }
}
