// Stand-in for the driver SDK's attributes that mark an entity's commands, properties and parameters.
using System;

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
    [AttributeUsage(AttributeTargets.Method)]
    public class EntityCommandAttribute : Attribute
    {
        public string Id { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class EntityCommandMetadataAttribute : Attribute
    {
        /// <summary>
        /// Offered to the programmer as a command they can use.
        /// </summary>
        public bool Programmable { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class EntityParameterAttribute : Attribute
    {
        public long RangeMinimum { get; set; }

        public long RangeMaximum { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class EntityPropertyAttribute : Attribute
    {
        public string Id { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class EntityPropertyMetadataAttribute : Attribute
    {
        public bool ExtensionUiProperty { get; set; }
    }
}
