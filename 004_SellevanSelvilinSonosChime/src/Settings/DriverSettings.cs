// PLACEHOLDER (issue 6)
using System.Collections.Generic;
using Sellevan.SonosChime.Hardware.Models;

namespace Sellevan.Selvilin.SonosChime.Settings
{
    public class DriverSettings { public int Volume { get; set; } public List<ChimePreset> Presets { get; set; } = new List<ChimePreset>(); public SonosAuthState Auth { get; set; } = new SonosAuthState(); public List<CustomAudio> CustomAudio { get; set; } = new List<CustomAudio>(); public string LicenceKey { get; set; } }
    public class SettingsStore { public SettingsStore(string productId) { } public DriverSettings Load() => new DriverSettings { Volume = 50 }; public void Save(DriverSettings s) { } }
}
