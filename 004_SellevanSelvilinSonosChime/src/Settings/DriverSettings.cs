using System.Collections.Generic;
using Sellevan.SonosChime.Hardware.Models;

namespace Sellevan.Selvilin.SonosChime.Settings
{
    /// <summary>
    /// Everything the driver keeps between restarts, stored as one JSON file by SettingsStore.
    /// </summary>
    public class DriverSettings
    {
        /// <summary>
        /// The default chime volume, 1-100.
        /// </summary>
        public int Volume { get; set; } = 50;

        public List<ChimePreset> Presets { get; set; } = new List<ChimePreset>();

        /// <summary>
        /// The Sonos tokens, so a restart reconnects without a new sign-in.
        /// </summary>
        public SonosAuthState Auth { get; set; } = new SonosAuthState();

        public List<CustomAudio> CustomAudio { get; set; } = new List<CustomAudio>();

        /// <summary>
        /// Stored only once the key has validated.
        /// </summary>
        public string LicenceKey { get; set; }
    }
}
