// Stand-in for the driver SDK's data-driven configuration (the setup wizard): the host applies a step
// with its action, step id and values; the driver pushes item values back with NotifyValuesChanged.
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction
        {
            Back,
            Next,
            Finish
        }

        public event EventHandler<EntityValueChangedEventArgs> ValuesChanged;

        /// <summary>
        /// Null when the step passed; otherwise the errors to show beside its items.
        /// </summary>
        public abstract ConfigurationItemErrors ApplyConfiguration(
            ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, DriverEntityValue?> values);

        public void NotifyValuesChanged(IDictionary<string, DriverEntityValue?> values)
        {
            var handler = ValuesChanged;
            if (handler == null) return;

            foreach (var value in values)
            {
                handler(this, new EntityValueChangedEventArgs(value.Key, value.Value));
            }
        }
    }

    /// <summary>
    /// A wizard whose steps are applied by the driver's own method.
    /// </summary>
    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        private readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> _apply;

        public DelegateDataDrivenConfigurationController(
            DataDrivenConfigurationControllerArgs args,
            Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply)
        {
            _apply = apply;
        }

        public override ConfigurationItemErrors ApplyConfiguration(
            ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            return _apply(action, stepId, values);
        }
    }

    public class DataDrivenConfigurationControllerArgs
    {
        public static DataDrivenConfigurationControllerArgs FromResources(
            DriverControllerCreationArgs args,
            DriverImplementationResources resources,
            string entityId)
        {
            return new DataDrivenConfigurationControllerArgs();
        }
    }
}
