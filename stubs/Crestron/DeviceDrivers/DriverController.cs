// Stand-in for the driver SDK's controller: the host's handle on a loaded driver.
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.DeviceDrivers.SDK
{
    public abstract class DriverController : IDisposable
    {
        /// <summary>
        /// An entity property changed its value.
        /// </summary>
        public event EventHandler<EntityValueChangedEventArgs> PropertyChanged;

        /// <summary>
        /// The driver pushed a new value into one of its setup wizard's items.
        /// </summary>
        public event EventHandler<EntityValueChangedEventArgs> ConfigurationValueChanged;

        /// <summary>
        /// Runs the entity command with this id; a command without a parameter takes null.
        /// </summary>
        public abstract void ExecuteCommand(string commandId, DriverEntityValue? parameter);

        /// <summary>
        /// Applies one wizard step; null means the step passed.
        /// </summary>
        public abstract ConfigurationItemErrors ApplyConfiguration(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, DriverEntityValue?> values);

        /// <summary>
        /// The current value of every entity property, by id.
        /// </summary>
        public abstract IDictionary<string, DriverEntityValue?> ReadProperties();

        public abstract void Dispose();

        protected void OnPropertyChanged(object sender, EntityValueChangedEventArgs args)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, args);
        }

        protected void OnConfigurationValueChanged(object sender, EntityValueChangedEventArgs args)
        {
            var handler = ConfigurationValueChanged;
            if (handler != null) handler(this, args);
        }
    }
}
