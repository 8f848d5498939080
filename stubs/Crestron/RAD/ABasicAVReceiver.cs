// PLACEHOLDER (issue 5): stand-in for the driver framework's AV receiver base class.
using System;
using Crestron.RAD.Common.Enums;

namespace Crestron.RAD.DeviceTypes.RADAVReceiver
{
    public abstract class ABasicAVReceiver : IDisposable
    {
        public bool Connected { get; protected set; }

        public virtual void Connect() { }

        public virtual void Dispose() { }

        protected object GetSetting(string key) { return null; }

        protected void SaveSetting(string key, object value) { }

        protected void AddUserAttribute(UserAttributeType type, string id, string label, string description, bool persistent,
            UserAttributeRequiredForConnectionType requiredForConnection, UserAttributeDataType dataType, string dataValue,
            string defaultValue = null) { }

        protected void RemoveUserAttribute(string id) { }

        protected void Log(string message) { }
    }
}
