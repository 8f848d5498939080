using System.Collections.Generic;
using System.IO;
using Sellevan.SonosChime.Hardware.Models;
using Newtonsoft.Json;

namespace Sellevan.Selvilin.SonosChime.Settings
{
    /// <summary>
    /// Keeps the driver's settings in one JSON file per driver instance:
    /// &lt;root&gt;/user/Data/ThirdParty/SELLEVAN/&lt;productId&gt;/&lt;instanceId&gt;/settings.json.
    /// </summary>
    public class SettingsStore
    {
        private readonly string _filePath;
        // Shared by every store, because the driver saves from different threads.
        private static readonly object FileLock = new object();

        public SettingsStore(string productId, string instanceId)
        {
            var root = global::Crestron.SimplSharp.CrestronIO.Directory.GetApplicationRootDirectory();

            _filePath = Path.Combine(root, "user/Data/ThirdParty/SELLEVAN", productId, instanceId, "settings.json");
        }

        /// <summary>
        /// The stored settings, or the defaults when there is no file yet. The lists and the auth
        /// state are never null, so callers can use them without a check.
        /// </summary>
        public DriverSettings Load()
        {
            DriverSettings settings = null;

            lock (FileLock)
            {
                if (File.Exists(_filePath))
                {
                    settings = JsonConvert.DeserializeObject<DriverSettings>(File.ReadAllText(_filePath));
                }
            }

            // An empty file deserializes to null and reads as the defaults.
            settings = settings ?? new DriverSettings();
            settings.Presets = settings.Presets ?? new List<ChimePreset>();
            settings.Auth = settings.Auth ?? new SonosAuthState();
            settings.CustomAudio = settings.CustomAudio ?? new List<CustomAudio>();

            return settings;
        }

        public void Save(DriverSettings settings)
        {
            lock (FileLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
                File.WriteAllText(_filePath, JsonConvert.SerializeObject(settings, Formatting.Indented));
            }
        }
    }
}
