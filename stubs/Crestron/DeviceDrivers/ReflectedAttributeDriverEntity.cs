// Stand-in for the driver SDK's reflected entity: finds the [EntityCommand] methods and [EntityProperty]
// properties of the derived class, so the host can run a command by its id and read the properties.
using System;
using System.Collections.Generic;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public class ReflectedAttributeDriverEntity : IDisposable
    {
        private readonly Dictionary<string, EntityCommandExecutor> _commands = new Dictionary<string, EntityCommandExecutor>();
        private readonly Dictionary<string, Func<DriverEntityValue?>> _properties = new Dictionary<string, Func<DriverEntityValue?>>();

        public ReflectedAttributeDriverEntity(string controllerId)
        {
            ControllerId = controllerId;

            foreach (var method in GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                var command = method.GetCustomAttribute<EntityCommandAttribute>();
                if (command != null)
                {
                    _commands[command.Id] = new ReflectedCommandExecutor(this, method);
                }
            }

            foreach (var property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var entityProperty = property.GetCustomAttribute<EntityPropertyAttribute>();
                if (entityProperty != null)
                {
                    var getter = property;
                    _properties[entityProperty.Id] = () => new DriverEntityValue(getter.GetValue(this));
                }
            }
        }

        public string ControllerId { get; private set; }

        public event EventHandler<EntityValueChangedEventArgs> PropertyChanged;

        protected void AddProperty(object owner, string id, UiDefinitionProperty property)
        {
            _properties[id] = () => property.Read();
        }

        protected void AddCommand(object owner, string id, EntityCommandExecutor executor)
        {
            _commands[id] = executor;
        }

        protected void NotifyPropertyChanged(string id, DriverEntityValue value)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new EntityValueChangedEventArgs(id, value));
        }

        /// <summary>
        /// The command with this id, or null.
        /// </summary>
        public EntityCommandExecutor GetCommand(string id)
        {
            EntityCommandExecutor command;
            return _commands.TryGetValue(id, out command) ? command : null;
        }

        public IDictionary<string, DriverEntityValue?> ReadProperties()
        {
            var values = new Dictionary<string, DriverEntityValue?>();
            foreach (var property in _properties)
            {
                values[property.Key] = property.Value();
            }

            return values;
        }

        public virtual void Dispose()
        {
            PropertyChanged = null;
        }
    }
}
