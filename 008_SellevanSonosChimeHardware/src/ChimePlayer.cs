using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sellevan.SonosChime.Hardware.Models;

namespace Sellevan.SonosChime.Hardware
{
    /// <summary>
    /// Plays chimes as audio clips on Sonos players, and stops them again.
    /// </summary>
    public class ChimePlayer
    {
        private readonly SonosChimeClient _sonos;
        private readonly ChimeCatalogue _catalogue;
        private readonly Action<string> _log;

        // What each preset has started, by preset id, so Stop can end it.
        private readonly Dictionary<int, Playing> _playing = new Dictionary<int, Playing>();

        public ChimePlayer(SonosChimeClient sonos, ChimeCatalogue catalogue, Action<string> log)
        {
            _sonos = sonos;
            _catalogue = catalogue;
            _log = log ?? delegate { };
        }

        /// <summary>
        /// The volume a preset without its own volume plays at.
        /// </summary>
        public int Volume { get; set; }

        /// <summary>
        /// Plays the preset's chime on each of its players, at its volume or the default. With
        /// repeats enabled, the chime plays RepeatCount times in all, RepeatDelaySeconds apart; the
        /// first play is awaited and the rest run on until they finish or Stop ends them.
        /// </summary>
        public async Task<ChimeResult> PlayAsync(ChimePreset preset)
        {
            string url;

            try
            {
                url = await _catalogue.GetChimeUrlAsync(preset.Chime).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return ChimeResult.Fail(ex.GetBaseException().Message);
            }

            if (string.IsNullOrEmpty(url))
            {
                return ChimeResult.Fail("Could not resolve the chime '" + preset.Chime + "'.");
            }

            var volume = preset.Volume ?? Volume;
            var plays = preset.RepeatEnabled ? Math.Max(1, preset.RepeatCount) : 1;

            // A preset played again replaces its earlier run.
            Stop(preset.Id);

            var playing = new Playing();
            lock (_playing)
            {
                _playing[preset.Id] = playing;
            }

            var result = await PlayOnceAsync(preset.PlayerIds, url, volume, playing).ConfigureAwait(false);

            if (result.Success && plays > 1)
            {
                Task.Run(() => RepeatAsync(preset, url, volume, plays - 1, playing));
            }

            return result;
        }

        /// <summary>
        /// Plays a chime once on one player, for the setup app.
        /// </summary>
        public async Task<ChimeResult> PreviewAsync(string chime, string playerId, int? volume)
        {
            try
            {
                var url = await _catalogue.GetChimeUrlAsync(chime).ConfigureAwait(false);

                if (string.IsNullOrEmpty(url))
                {
                    return ChimeResult.Fail("Could not resolve the chime '" + chime + "'.");
                }

                await _sonos.PlayClipAsync(playerId, url, volume ?? Volume).ConfigureAwait(false);
                return ChimeResult.Ok();
            }
            catch (Exception ex)
            {
                _log("Preview failed: " + ex.GetBaseException().Message);
                return ChimeResult.Fail(ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Ends the preset's remaining repeats and stops the clips it started. The stops are sent in
        /// the background; a failed stop is only logged.
        /// </summary>
        public ChimeResult Stop(int presetId)
        {
            return StopPreset(presetId) == null
                ? ChimeResult.Fail("Chime " + presetId + " is not playing.")
                : ChimeResult.Ok();
        }

        /// <summary>
        /// Waits a few seconds for the stops, so they go out before the Sonos client is torn down.
        /// </summary>
        public void StopAll()
        {
            List<int> presetIds;

            lock (_playing)
            {
                presetIds = _playing.Keys.ToList();
            }

            var stops = presetIds.Select(StopPreset).Where(stop => stop != null).ToArray();
            Task.WaitAll(stops, TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// The stops of the preset's clips, or null when it is not playing.
        /// </summary>
        private Task StopPreset(int presetId)
        {
            Playing playing;

            lock (_playing)
            {
                if (!_playing.TryGetValue(presetId, out playing))
                {
                    return null;
                }

                _playing.Remove(presetId);
            }

            playing.Cancel.Cancel();

            return Task.WhenAll(playing.Clips().Select(clip => StopClipAsync(clip.Key, clip.Value)));
        }

        private async Task StopClipAsync(string playerId, string clipId)
        {
            try
            {
                await _sonos.StopClipAsync(playerId, clipId).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log("Could not stop the clip on " + playerId + ": " + ex.GetBaseException().Message);
            }
        }

        private async Task RepeatAsync(ChimePreset preset, string url, int volume, int repeats, Playing playing)
        {
            try
            {
                for (var i = 0; i < repeats; i++)
                {
                    await Task.Delay(TimeSpan.FromSeconds(preset.RepeatDelaySeconds), playing.Cancel.Token).ConfigureAwait(false);
                    await PlayOnceAsync(preset.PlayerIds, url, volume, playing).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // Stopped between two plays.
            }
        }

        /// <summary>
        /// Succeeds when at least one player took the clip; each player that refused it is logged.
        /// </summary>
        private async Task<ChimeResult> PlayOnceAsync(IList<string> playerIds, string url, int volume, Playing playing)
        {
            string failure = null;
            var played = 0;

            foreach (var playerId in playerIds)
            {
                try
                {
                    var clipId = await _sonos.PlayClipAsync(playerId, url, volume).ConfigureAwait(false);
                    playing.Add(playerId, clipId);
                    played++;
                }
                catch (Exception ex)
                {
                    failure = ex.GetBaseException().Message;
                    _log("Could not play on " + playerId + ": " + failure);
                }
            }

            return played > 0 ? ChimeResult.Ok() : ChimeResult.Fail(failure ?? "The chime has no players.");
        }

        /// <summary>
        /// The clips a preset has started, by player, and what cancels its repeats.
        /// </summary>
        private class Playing
        {
            private readonly Dictionary<string, string> _clips = new Dictionary<string, string>();

            public readonly CancellationTokenSource Cancel = new CancellationTokenSource();

            public void Add(string playerId, string clipId)
            {
                lock (_clips)
                {
                    _clips[playerId] = clipId;
                }
            }

            public List<KeyValuePair<string, string>> Clips()
            {
                lock (_clips)
                {
                    return _clips.ToList();
                }
            }
        }
    }
}
