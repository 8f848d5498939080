using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Crestron.SimplSharp;

using Sellevan.Cws.Interfaces;
using Sellevan.SonosChime.Hardware.Models;

using Newtonsoft.Json;

namespace Sellevan.Selvilin.SonosChime.Cws
{
    /// <summary>
    /// The older route scheme, kept for panels and programs written against it:
    /// SELLEVAN.SonosChime/1/presets lists the presets, and SELLEVAN.SonosChime/1/play/{n} plays
    /// preset n through the driver's play function, which keeps the licence check.
    /// </summary>
    public class LegacyChimeApi : IDisposable
    {
        private const string LogPrefix = "[SonosChime] ";
        private const string RouteBase = "SELLEVAN.SonosChime/1/";

        private readonly Func<List<ChimePreset>> _presets;
        private readonly Func<int, Task<ChimeResult>> _play;

        private bool _disposed;

        public LegacyChimeApi(Func<List<ChimePreset>> presets, Func<int, Task<ChimeResult>> play)
        {
            _presets = presets;
            _play = play;
        }

        public void RegisterOn(Sellevan.Crestron.Cws.CwsController controller)
        {
            controller.RegisterHandler(RouteBase + "presets", HandlePresets);
            controller.RegisterHandler(RouteBase + "play/(?<n>[0-9]+)", HandlePlay);

            CrestronConsole.PrintLine(LogPrefix + "Legacy API registered at " + RouteBase);
        }

        /// <summary>
        /// Each preset as the older panels know it: its number, its name and whether it can play.
        /// </summary>
        private void HandlePresets(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            if (_disposed)
            {
                Respond(response, 503, Sellevan.Cws.ApiStatus.Fail, "The chime driver is stopping.");
                return;
            }

            var presets = _presets()
                .Select(preset => new { Number = preset.Id, preset.Name, Playable = preset.IsPlayable })
                .ToList();

            Respond(response, 200, Sellevan.Cws.ApiStatus.Success, presets);
        }

        /// <summary>
        /// Plays the preset whatever the method, so a panel's plain link can ring the chime.
        /// </summary>
        private void HandlePlay(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            if (_disposed)
            {
                Respond(response, 503, Sellevan.Cws.ApiStatus.Fail, "The chime driver is stopping.");
                return;
            }

            try
            {
                var task = _play(int.Parse(request.match.Groups["n"].Value));

                if (!task.Wait(TimeSpan.FromSeconds(30)))
                {
                    Respond(response, 504, Sellevan.Cws.ApiStatus.Fail, "Sonos did not respond in time.");
                    return;
                }

                if (task.Result.Success)
                    Respond(response, 200, Sellevan.Cws.ApiStatus.Success, "Playing.");
                else
                    Respond(response, 200, Sellevan.Cws.ApiStatus.Fail, task.Result.Message);
            }
            catch (Exception ex)
            {
                // An overlong number fails int.Parse and ends here too.
                CrestronConsole.PrintLine(LogPrefix + "Legacy play failed: " + ex.GetBaseException().Message);
                Respond(response, 500, Sellevan.Cws.ApiStatus.Error, ex.GetBaseException().Message);
            }
        }

        private static void Respond(IHttpCwsResponse response, int statusCode, Sellevan.Cws.ApiStatus status, object data)
        {
            var body = new Sellevan.Cws.JsendResponse
            {
                Status = status,
                Data = data
            };

            response.SetStatusCode(statusCode);
            response.SetContentType("application/json");
            response.SetContent(JsonConvert.SerializeObject(body));
        }

        /// <summary>
        /// The routes stay registered with the controller; after this they answer 503.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
        }
    }
}
