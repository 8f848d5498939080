// PLACEHOLDER (issue 6): stand-in for the driver SDK's entity model; to be split and implemented.
using System;
using System.Collections.Generic;

namespace Crestron.DeviceDrivers.EntityModel
{
    public class PlaceholderEntityModel { }
}
namespace Crestron.DeviceDrivers.EntityModel.Data
{
    public struct DriverEntityValue { public DriverEntityValue(string s) { } public DriverEntityValue(bool b) { } public T GetValue<T>() => default(T); }
}
namespace Crestron.DeviceDrivers.SDK
{
    public class DriverControllerCreationArgs { public string DriverId { get; set; } public string DriverDataDirectoryPath { get; set; } }
    public abstract class DriverController { }
    public abstract class DriverAssemblyEntryPoint { public abstract DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args); }
    public class DriverImplementationResources { public static DriverImplementationResources FromCreationArgs(DriverControllerCreationArgs a, Type t) => new DriverImplementationResources(); public object InitLogger { get; } public object Logger { get; } }
}
namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    using Crestron.DeviceDrivers.EntityModel.Data;
    public class ReflectedAttributeDriverEntity : IDisposable
    {
        public ReflectedAttributeDriverEntity(string controllerId) { ControllerId = controllerId; }
        public string ControllerId { get; }
        protected void AddProperty(object owner, string id, UiDefinitionProperty p) { }
        protected void AddCommand(object owner, string id, object executor) { }
        protected void NotifyPropertyChanged(string id, DriverEntityValue v) { }
        protected object GetCommand(string id) => null;
        public virtual void Dispose() { }
    }
    public class ConfigurationItemErrors { public ConfigurationItemErrors(IDictionary<string, string> errors, object other) { } }
    public class DataDrivenConfigurationControllerArgs { public static DataDrivenConfigurationControllerArgs FromResources(DriverControllerCreationArgs a, DriverImplementationResources r, string id) => null; }
    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { Back, Next, Finish }
        public void NotifyValuesChanged(IDictionary<string, DriverEntityValue?> values) { }
    }
    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        public DelegateDataDrivenConfigurationController(DataDrivenConfigurationControllerArgs a, Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply) { }
    }
    public class UiDefinitionProperty { public UiDefinitionProperty(string path, object logger) { } }
    public class ExtensionDoCommandExecutor { public ExtensionDoCommandExecutor(Func<string, object> getCommand, object logger) { } }
    public class ExtensionSetPropertyValueExecutor { public ExtensionSetPropertyValueExecutor(Func<string, object> getCommand, object logger) { } }
    public class ConfigurableDriverEntity { public ConfigurableDriverEntity(string controllerId, ReflectedAttributeDriverEntity entity, DataDrivenConfigurationController cfg) { } }
    public class DispatchingDeviceController : DriverController { public DispatchingDeviceController(ConfigurableDriverEntity e, DriverControllerCreationArgs a, object third) { } }
}
namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
    public class EntityCommandAttribute : Attribute { public string Id { get; set; } }
    public class EntityCommandMetadataAttribute : Attribute { public bool Programmable { get; set; } }
    public class EntityParameterAttribute : Attribute { public long RangeMinimum { get; set; } public long RangeMaximum { get; set; } }
    public class EntityPropertyAttribute : Attribute { public string Id { get; set; } }
    public class EntityPropertyMetadataAttribute : Attribute { public bool ExtensionUiProperty { get; set; } }
}
