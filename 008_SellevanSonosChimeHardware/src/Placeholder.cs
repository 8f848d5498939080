// PLACEHOLDER (issue 6)
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Sellevan.SonosChime.Hardware.Models;

namespace Sellevan.SonosChime.Hardware
{
    public static class SonosCredentials { public static string RedirectUri(string instanceId) => null; }
    public class SonosChimeClient : IDisposable
    {
        public SonosChimeClient(string clientId, string clientSecret, string redirectUri, Action<string> log) { }
        public event EventHandler<SonosAuthState> AuthStateChanged;
        public bool IsAuthenticated { get; }
        public string GetAuthorizeUrl() => null;
        public Task<ChimeResult> AuthorizeAsync(string code) => Task.FromResult(ChimeResult.Fail("placeholder"));
        public Task<ChimeResult> RestoreAsync(SonosAuthState s) => Task.FromResult(ChimeResult.Fail("placeholder"));
        public void Disconnect() { }
        public Task<IList<SonosHousehold>> GetHouseholdsAsync() => null;
        public Task<IList<SonosPlayer>> GetPlayersAsync(string householdId) => null;
        public void Dispose() { }
    }
    public class ChimeCatalogue
    {
        public ChimeCatalogue(string baseUrl, string apiKey, Action<string> log, Func<string, string> resolveCustomAudio) { }
        public Task<IList<ChimeCatalogueEntry>> GetChimesAsync() => null;
        public Task<string> GetChimeUrlAsync(string chime) => null;
    }
    public class ChimePlayer
    {
        public ChimePlayer(SonosChimeClient sonos, ChimeCatalogue catalogue, Action<string> log) { }
        public int Volume { get; set; }
        public ChimeResult Stop(int presetId) => ChimeResult.Ok();
        public void StopAll() { }
        public Task<ChimeResult> PlayAsync(ChimePreset preset) => null;
        public Task<ChimeResult> PreviewAsync(string chime, string playerId, int? volume) => null;
    }
}
