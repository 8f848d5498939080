/*
 * Exposes the chime's setup and custom-audio operations as JSON routes on a CWS controller, all
 * registered in the constructor under one shared route base. Every handler runs inside Guard,
 * which turns any exception into a 500 response, and the custom-audio handlers go through
 * LicensedGuard, which checks the licence before doing any work. Handlers read a query value or a
 * JSON body, call the driver, block on its task through Await with a 30-second limit, and reply
 * through Respond in a JSend-style envelope. Expected states such as no Sonos connection, no
 * licence or a driver-reported failure return 200 with a Fail status; bad input returns 400 and an
 * unsupported method returns 405.
 */
using System;
using System.Collections.Generic;

using Crestron.SimplSharp;

using Sellevan.Selvilin.SonosChime;
using Sellevan.Selvilin.SonosChime.Cws;
using Sellevan.Cws.Interfaces;
using Sellevan.SonosChime.Hardware;
using Sellevan.SonosChime.Hardware.Models;

using Newtonsoft.Json;

namespace Sellevan.Selvilin.SonosChime.Cws
{
    /// <summary>
    /// The chime's setup API: the catalogue, the Sonos networks and their speakers,
    /// the preset list, and the preview button.
    /// </summary>
    public class ChimeConfigApi
    {
        /// <summary>
        /// Prepended to every console line this class writes, so its messages can be picked out on
        /// the processor console.
        /// </summary>
        private const string LogPrefix = "[SonosChime] ";

        /// <summary>
        /// Every route reads from or writes through this one driver, and the class keeps no other
        /// state between requests.
        /// </summary>
        private readonly IChimeConfig _driver;

        public ChimeConfigApi(Sellevan.Crestron.Cws.CwsController controller, IChimeConfig driver)
        {
            _driver = driver;

            // All routes share this prefix, so the presets handler, for example, answers at
            // SELLEVAN.SonosChime/2/presets.
            string routeBase = "SELLEVAN.SonosChime/2/";

            controller.RegisterHandler(routeBase + "chimes", HandleChimes);
            controller.RegisterHandler(routeBase + "households", HandleHouseholds);
            controller.RegisterHandler(routeBase + "players", HandlePlayers);
            controller.RegisterHandler(routeBase + "presets", HandlePresets);
            controller.RegisterHandler(routeBase + "preview", HandlePreview);
            controller.RegisterHandler(routeBase + "chime-url", HandleChimeUrl);
            controller.RegisterHandler(routeBase + "volume", HandleVolume);

            // These six routes reach the driver only through LicensedGuard, so without a licence
            // each one returns the same Fail message.
            controller.RegisterHandler(routeBase + "custom-audio", HandleCustomAudio);
            controller.RegisterHandler(routeBase + "custom-audio/ticket", HandleTicket);
            controller.RegisterHandler(routeBase + "custom-audio/commit", HandleCommit);
            controller.RegisterHandler(routeBase + "custom-audio/delete", HandleDelete);
            controller.RegisterHandler(routeBase + "voices", HandleVoices);
            controller.RegisterHandler(routeBase + "speech", HandleSpeech);
            CrestronConsole.PrintLine(LogPrefix + "Config API registered at " + routeBase);
        }

        private void HandleChimes(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                // Unlike the households and players routes, the catalogue is served without
                // checking the Sonos authorization.
                var chimes = Await(_driver.GetChimesAsync());

                Respond(response, 200, Sellevan.Cws.ApiStatus.Success, chimes);
            });
        }

        private void HandleHouseholds(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                if (!_driver.IsAuthorized)
                {
                    // Not an error the panel page should treat as a failure - it simply tells the
                    // tech that the connection needs doing first.
                    Respond(response, 200, Sellevan.Cws.ApiStatus.Fail, "Not connected to Sonos.");
                    return;
                }

                var households = Await(_driver.GetHouseholdsAsync());

                Respond(response, 200, Sellevan.Cws.ApiStatus.Success, households);
            });
        }

        private void HandlePlayers(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                if (!_driver.IsAuthorized)
                {
                    Respond(response, 200, Sellevan.Cws.ApiStatus.Fail, "Not connected to Sonos.");
                    return;
                }

                // The id comes from the query string, as in players?household=abc. A missing or
                // empty value is a 400, because it is bad caller input rather than a connection
                // state.
                string householdId = QueryValue(request.Url, "household");

                if (string.IsNullOrEmpty(householdId))
                {
                    Respond(response, 400, Sellevan.Cws.ApiStatus.Fail, "A household id is required.");
                    return;
                }

                var players = Await(_driver.GetPlayersAsync(householdId));

                Respond(response, 200, Sellevan.Cws.ApiStatus.Success, players);
            });
        }

        private void HandlePresets(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                // ToUpper makes the method match ignore case. PUT and POST both replace the preset
                // list.
                switch (request.HttpMethod.ToUpper())
                {
                    case "GET":
                        Respond(response, 200, Sellevan.Cws.ApiStatus.Success, _driver.GetPresets());
                        break;

                    case "PUT":
                    case "POST":
                        SavePresets(request, response);
                        break;

                    default:
                        Respond(response, 405, Sellevan.Cws.ApiStatus.Fail, "Method not allowed.");
                        break;
                }
            });
        }

        private void SavePresets(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            // SavePresets has no Guard of its own and runs inside HandlePresets' Guard. A
            // malformed body that makes DeserializeObject throw therefore becomes a 500, while a
            // body that parses to null, such as the literal null, gets the 400 below.
            string body = request.GetContents();

            if (string.IsNullOrEmpty(body))
            {
                Respond(response, 400, Sellevan.Cws.ApiStatus.Fail, "No body.");
                return;
            }

            var presets = JsonConvert.DeserializeObject<List<ChimePreset>>(body);

            if (presets == null)
            {
                Respond(response, 400, Sellevan.Cws.ApiStatus.Fail, "Could not read the presets.");
                return;
            }

            _driver.SavePresets(presets);

            // Hand it back as it now stands, so the panel carries on from what was stored.
            Respond(response, 200, Sellevan.Cws.ApiStatus.Success, _driver.GetPresets());
        }

        private void HandlePreview(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                string body = request.GetContents();

                if (string.IsNullOrEmpty(body))
                {
                    Respond(response, 400, Sellevan.Cws.ApiStatus.Fail, "No body.");
                    return;
                }

                var preview = JsonConvert.DeserializeObject<PreviewRequest>(body);

                // Volume may be absent, in which case it stays null and is passed on as null. The
                // chime and the player must both be present.
                if (preview == null || string.IsNullOrEmpty(preview.Chime) || string.IsNullOrEmpty(preview.PlayerId))
                {
                    Respond(response, 400, Sellevan.Cws.ApiStatus.Fail, "A chime and a player are required.");
                    return;
                }

                var result = Await(_driver.PreviewAsync(preview.Chime, preview.PlayerId, preview.Volume));

                if (result.Success)
                {
                    Respond(response, 200, Sellevan.Cws.ApiStatus.Success, "Playing.");
                }
                else
                {
                    // The driver's own message is shown to the tech, still with 200 so the page
                    // treats it as an expected outcome.
                    Respond(response, 200, Sellevan.Cws.ApiStatus.Fail, result.Message);
                }
            });
        }

        /// <summary>
        /// Resolves a chime name to the link it is played from.
        /// </summary>
        private void HandleChimeUrl(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                string chime = QueryValue(request.Url, "name");

                if (string.IsNullOrEmpty(chime))
                {
                    Respond(response, 400, Sellevan.Cws.ApiStatus.Fail, "A chime name is required.");
                    return;
                }

                // A null or empty link from the driver means the name did not resolve, which is
                // reported as Fail rather than as an error.
                string url = Await(_driver.ResolveChimeUrlAsync(chime));

                if (string.IsNullOrEmpty(url))
                {
                    Respond(response, 200, Sellevan.Cws.ApiStatus.Fail, "Could not resolve that chime.");
                    return;
                }

                Respond(response, 200, Sellevan.Cws.ApiStatus.Success, url);
            });
        }

        private void HandleVolume(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                switch (request.HttpMethod.ToUpper())
                {
                    case "GET":
                        Respond(response, 200, Sellevan.Cws.ApiStatus.Success, _driver.GetDefaultVolume());
                        break;

                    case "PUT":
                    case "POST":
                        // ReadBody has already written a 400 when it returns null, so the handler
                        // only needs to stop. The return leaves the Guard lambda, not just the
                        // switch.
                        var body = ReadBody<VolumeRequest>(request, response);

                        if (body == null) return;

                        // If the JSON omits volume, the non-nullable int binds as 0 and 0 is
                        // stored.
                        _driver.SetDefaultVolume(body.Volume);

                        // The stored value is read back rather than echoing the request, so the
                        // reply shows what the driver kept.
                        Respond(response, 200, Sellevan.Cws.ApiStatus.Success, _driver.GetDefaultVolume());
                        break;

                    default:
                        Respond(response, 405, Sellevan.Cws.ApiStatus.Fail, "Method not allowed.");
                        break;
                }
            });
        }

        // ---------------------------------------------------------------------
        // Custom audio and announcements - all gated on the licence

        private void HandleCustomAudio(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            LicensedGuard(response, () =>
            {
                var result = Await(_driver.GetCustomAudioAsync());

                // RespondResult sends Value only on success. On failure, only the driver's message
                // is returned.
                RespondResult(response, result, result.Value);
            });
        }

        private void HandleTicket(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            LicensedGuard(response, () =>
            {
                var body = ReadBody<TicketRequest>(request, response);

                if (body == null) return;

                // Slot and size default to 0 when they are absent from the JSON, and the driver
                // decides what to make of them.
                var result = Await(_driver.CreateUploadTicketAsync(body.Slot, body.SizeBytes));

                RespondResult(response, result, result.Value);
            });
        }

        private void HandleCommit(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            LicensedGuard(response, () =>
            {
                var body = ReadBody<CommitRequest>(request, response);

                if (body == null) return;

                var result = Await(_driver.CommitUploadAsync(body.Slot, body.UploadId, body.DisplayName));

                RespondResult(response, result, result.Value);
            });
        }

        private void HandleDelete(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            LicensedGuard(response, () =>
            {
                var body = ReadBody<SlotRequest>(request, response);

                if (body == null) return;

                var result = Await(_driver.DeleteCustomAudioAsync(body.Slot, body.Id));

                RespondResult(response, result, result.Value);
            });
        }

        private void HandleVoices(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            LicensedGuard(response, () =>
            {
                var result = Await(_driver.GetVoicesAsync());

                RespondResult(response, result, result.Value);
            });
        }

        private void HandleSpeech(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            LicensedGuard(response, () =>
            {
                var body = ReadBody<SpeechRequest>(request, response);

                if (body == null) return;

                var result = Await(_driver.SpeakAsync(body.Text, body.Voice));

                RespondResult(response, result, result.Value);
            });
        }

        /// <summary>
        /// The custom-audio routes only do anything if the chime has its licence.
        /// </summary>
        private void LicensedGuard(IHttpCwsResponse response, Action action)
        {
            Guard(response, () =>
            {
                // The licence is checked on every request and before the body is read, so an
                // unlicensed call never parses its input or reaches the driver.
                if (!_driver.IsLicensed)
                {
                    // Not an error the panel page should treat as a failure - it asks the tech
                    // to add a licence key.
                    Respond(response, 200, Sellevan.Cws.ApiStatus.Fail, "Custom chimes and announcements need a licence. Enter your licence key in the driver settings.");
                    return;
                }

                // The action runs inside the same Guard, so its exceptions also become 500
                // responses.
                action();
            });
        }

        /// <summary>
        /// The data is passed separately from the result so the caller chooses what to send. Every
        /// caller here passes result.Value.
        /// </summary>
        private static void RespondResult<T>(IHttpCwsResponse response, CustomAudioResult<T> result, object data)
        {
            if (result.Success)
            {
                Respond(response, 200, Sellevan.Cws.ApiStatus.Success, data);
            }
            else
            {
                Respond(response, 200, Sellevan.Cws.ApiStatus.Fail, result.Message);
            }
        }

        private static T ReadBody<T>(IHttpCwsRequest request, IHttpCwsResponse response) where T : class
        {
            string body = request.GetContents();

            // Any failure in this method writes the response itself and returns null, so callers
            // must return without writing again.
            if (string.IsNullOrEmpty(body))
            {
                Respond(response, 400, Sellevan.Cws.ApiStatus.Fail, "No body.");
                return null;
            }

            // Newtonsoft matches property names ignoring case, so volume and Volume both bind. A
            // body of null parses to null and gets the 400 below, while invalid JSON throws and
            // reaches the caller's Guard as a 500.
            var parsed = JsonConvert.DeserializeObject<T>(body);

            if (parsed == null)
            {
                Respond(response, 400, Sellevan.Cws.ApiStatus.Fail, "Could not read the request.");
            }

            return parsed;
        }

        /// <summary>
        /// These private classes give the shapes of the JSON bodies. Fields absent from a body keep
        /// their defaults: null for strings and for Volume here, 0 for ints and longs.
        /// </summary>
        private class PreviewRequest
        {
            public string Chime { get; set; }

            public string PlayerId { get; set; }

            public int? Volume { get; set; }
        }

        private class TicketRequest
        {
            public int Slot { get; set; }

            public long SizeBytes { get; set; }
        }

        private class CommitRequest
        {
            public int Slot { get; set; }

            public string UploadId { get; set; }

            public string DisplayName { get; set; }
        }

        private class SlotRequest
        {
            public int Slot { get; set; }

            public string Id { get; set; }
        }

        private class VolumeRequest
        {
            public int Volume { get; set; }
        }

        private class SpeechRequest
        {
            public string Text { get; set; }

            public string Voice { get; set; }
        }

        /// <summary>
        /// The driver's calls are tasks; the handler waits up to 30 seconds for the result.
        /// </summary>
        private static T Await<T>(System.Threading.Tasks.Task<T> task)
        {
            // Wait returns false if the task has not completed within 30 seconds, and the
            // TimeoutException then reaches Guard as a 500 with this message. If the task faulted,
            // Wait throws an AggregateException instead.
            if (!task.Wait(TimeSpan.FromSeconds(30)))
            {
                throw new TimeoutException("Sonos did not respond in time.");
            }

            // Result is read only after Wait has returned true, so it does not block a second
            // time.
            return task.Result;
        }

        private static void Guard(IHttpCwsResponse response, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps the AggregateException that Wait raises, so the log and
                // the reply carry the underlying message rather than the wrapper's.
                string message = ex.GetBaseException().Message;

                CrestronConsole.PrintLine(LogPrefix + "Config API failed: " + message);

                // Error, as opposed to the Fail used for expected outcomes, marks an unexpected
                // failure in the envelope.
                Respond(response, 500, Sellevan.Cws.ApiStatus.Error, message);
            }
        }

        private static string QueryValue(string url, string key)
        {
            if (string.IsNullOrEmpty(url)) return null;

            // Only the text after the first '?' is searched. A URL with no query yields null,
            // which the handlers treat as a missing value.
            string[] parts = url.Split('?');

            if (parts.Length < 2) return null;

            foreach (string pair in parts[1].Split('&'))
            {
                // A pair must split into exactly two parts, so a bare key, or a value that
                // contains '=', is passed over. The first key that matches, ignoring case, wins.
                string[] bits = pair.Split('=');

                if (bits.Length == 2 && string.Equals(bits[0], key, StringComparison.OrdinalIgnoreCase))
                {
                    // The value is percent-decoded, so name=door%20bell yields "door bell".
                    return System.Uri.UnescapeDataString(bits[1]);
                }
            }

            return null;
        }

        private static void Respond(IHttpCwsResponse response, int statusCode, Sellevan.Cws.ApiStatus status, object data)
        {
            // Every route answers with this envelope: a status plus a data payload that is a list,
            // a value or a message.
            var body = new Sellevan.Cws.JsendResponse
            {
                Status = status,
                Data = data
            };

            // The status code and content type are set before the content is written.
            response.SetStatusCode(statusCode);
            response.SetContentType("application/json");
            response.SetContent(JsonConvert.SerializeObject(body));
        }
    }
}
