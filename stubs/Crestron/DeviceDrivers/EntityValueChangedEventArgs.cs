// Stand-in for the driver SDK's entity model: one changed value, a property's or a wizard item's.
using System;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.EntityModel
{
    public class EntityValueChangedEventArgs : EventArgs
    {
        public EntityValueChangedEventArgs(string id, DriverEntityValue? value)
        {
            Id = id;
            Value = value;
        }

        public string Id { get; private set; }

        public DriverEntityValue? Value { get; private set; }
    }
}
