using System.Collections.Generic;
using System.Threading.Tasks;
using Sellevan.SonosChime.Hardware;
using Sellevan.SonosChime.Hardware.Models;

namespace Sellevan.Selvilin.SonosChime.Cws
{
    /// <summary>
    /// What the setup API asks of the driver.
    /// </summary>
    public interface IChimeConfig
    {
        bool IsAuthorized { get; }

        bool IsLicensed { get; }

        Task<IList<ChimeCatalogueEntry>> GetChimesAsync();

        Task<IList<SonosHousehold>> GetHouseholdsAsync();

        Task<IList<SonosPlayer>> GetPlayersAsync(string householdId);

        IList<ChimePreset> GetPresets();

        void SavePresets(IList<ChimePreset> presets);

        /// <summary>
        /// A null volume leaves the choice of volume to the implementation.
        /// </summary>
        Task<ChimeResult> PreviewAsync(string chime, string playerId, int? volume);

        Task<string> ResolveChimeUrlAsync(string chime);

        int GetDefaultVolume();

        void SetDefaultVolume(int volume);

        /// <summary>
        /// The custom audio calls return their data inside a CustomAudioResult rather than on its
        /// own.
        /// </summary>
        Task<CustomAudioResult<IList<CustomAudio>>> GetCustomAudioAsync();

        /// <summary>
        /// Takes the slot and the size in bytes before any audio is sent; CommitUploadAsync takes
        /// the upload id for the same slot.
        /// </summary>
        Task<CustomAudioResult<UploadTicket>> CreateUploadTicketAsync(int slot, long sizeBytes);

        Task<CustomAudioResult<CustomAudio>> CommitUploadAsync(int slot, string uploadId, string displayName);

        Task<CustomAudioResult<IList<CustomAudio>>> DeleteCustomAudioAsync(int slot, string id);

        Task<CustomAudioResult<IList<ChimeVoice>>> GetVoicesAsync();

        Task<CustomAudioResult<CustomAudio>> SpeakAsync(string text, string voice);
    }
}
