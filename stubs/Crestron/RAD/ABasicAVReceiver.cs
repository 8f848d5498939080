// Stand-in for the driver framework's AV receiver base class: settings kept in a JSON file under the application root, user attributes and the driver's log printed to standard output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Crestron.RAD.Common.Enums;
using Crestron.SimplSharp;

namespace Crestron.RAD.DeviceTypes.RADAVReceiver
{
    public abstract class ABasicAVReceiver : IDisposable
    {
        private static readonly object SettingsLock = new object();

        public bool Connected { get; protected set; }

        /// <summary>
        /// The framework connects the driver's transport here; the drivers on this machine set none.
        /// </summary>
        public virtual void Connect()
        {
            Log("Connected: " + Connected);
        }

        public virtual void Dispose()
        {
            Connected = false;
            Log("Disposed");
        }

        /// <summary>
        /// The driver's settings survive a restart: one file per driver class, at
        /// &lt;root&gt;/RADSettings/&lt;driver class&gt;.json.
        /// </summary>
        private string SettingsFilePath
        {
            get
            {
                return Path.Combine(SimplSharp.CrestronIO.Directory.GetApplicationRootDirectory(), "RADSettings", GetType().FullName + ".json");
            }
        }

        protected object GetSetting(string key)
        {
            lock (SettingsLock)
            {
                string value;
                return ReadSettings().TryGetValue(key, out value) ? value : null;
            }
        }

        protected void SaveSetting(string key, string value)
        {
            lock (SettingsLock)
            {
                var settings = ReadSettings();
                settings[key] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath));
                File.WriteAllText(SettingsFilePath, JsonSerializer.Serialize(settings));
            }
        }

        private Dictionary<string, string> ReadSettings()
        {
            return File.Exists(SettingsFilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(SettingsFilePath))
                : new Dictionary<string, string>();
        }

        /// <summary>
        /// The framework shows a user attribute in the driver's setup; here it is printed.
        /// </summary>
        protected void AddUserAttribute(UserAttributeType type, string id, string label, string description, bool persistent,
            UserAttributeRequiredForConnectionType requiredForConnection, UserAttributeDataType dataType, string dataValue,
            string defaultValue = null)
        {
            Log("User attribute " + id + " (" + type + ", " + dataType + ") '" + label + "' = '" + (dataValue ?? defaultValue) + "'");
        }

        protected void RemoveUserAttribute(string id)
        {
            Log("User attribute " + id + " removed");
        }

        protected void Log(string message)
        {
            CrestronConsole.PrintLine("[" + GetType().Name + "] " + message);
        }
    }
}
