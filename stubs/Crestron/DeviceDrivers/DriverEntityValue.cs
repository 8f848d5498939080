// Stand-in for the driver SDK's entity value: a string, a bool or a number passed between host and driver.
using System;
using System.Globalization;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    public struct DriverEntityValue
    {
        private readonly object _value;

        public DriverEntityValue(string value)
        {
            _value = value;
        }

        public DriverEntityValue(bool value)
        {
            _value = value;
        }

        public DriverEntityValue(long value)
        {
            _value = value;
        }

        internal DriverEntityValue(object value)
        {
            _value = value;
        }

        /// <summary>
        /// The value converted to T; a value that does not convert throws.
        /// </summary>
        public T GetValue<T>()
        {
            if (_value == null || _value is T)
            {
                return (T)_value;
            }

            return (T)Convert.ChangeType(_value, typeof(T), CultureInfo.InvariantCulture);
        }

        internal object GetValue(Type type)
        {
            return _value == null ? null : Convert.ChangeType(_value, type, CultureInfo.InvariantCulture);
        }

        public override string ToString()
        {
            return Convert.ToString(_value, CultureInfo.InvariantCulture);
        }
    }
}
