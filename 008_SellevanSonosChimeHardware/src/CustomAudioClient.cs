/*
 * Calls a remote HTTP service that stores custom chime audio for a licence: it lists and deletes
 * entries, requests an upload ticket, commits an upload, turns text into speech, and fetches the
 * voice list. Every call except the voice list goes through PostAsync, which sends the body as
 * JSON to the base URL plus "/api/" plus the route and wraps the reply in a CustomAudioResult. A
 * non-success status becomes a Fail carrying MessageFrom's text, and a caught exception becomes
 * Unreachable's fixed Fail. Commit and speech replies are rewritten locally, so their Kind and Id
 * come from this client rather than from the service.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Sellevan.SonosChime.Hardware.Models;
using Newtonsoft.Json;

namespace Sellevan.SonosChime.Hardware
{
    public class CustomAudioClient
    {
        /// <summary>
        /// A single client per instance, so the function key header and the 30-second timeout apply
        /// to every request it sends.
        /// </summary>
        private readonly HttpClient _http;
        private readonly string _baseUrl;
        private readonly Action<string> _log;

        public CustomAudioClient(string baseUrl, string functionKey, Action<string> log)
        {
            // A null log becomes a no-op delegate, so later code can call _log without a null
            // check.
            _log = log ?? delegate { };
            // Trimming the trailing slash lets routes join with exactly one slash: a base of
            // "host/" becomes "host", giving "host/api/tickets".
            _baseUrl = (baseUrl ?? "").TrimEnd('/');
            _http = new HttpClient();
            _http.Timeout = TimeSpan.FromSeconds(30);

            // The key header is added only when a key is given; otherwise requests go out without
            // it.
            if (!string.IsNullOrEmpty(functionKey))
                _http.DefaultRequestHeaders.Add("x-functions-key", functionKey);
        }

        /// <summary>
        /// The identity itself is the request body, and the returned entries come back as the
        /// service sent them, without the Kind and Id rewriting that commit and speech apply.
        /// </summary>
        public Task<CustomAudioResult<System.Collections.Generic.IList<CustomAudio>>> ListAsync(LicenceIdentity identity)
        {
            return PostAsync<System.Collections.Generic.IList<CustomAudio>>("custom-chimes/list", identity);
        }

        /// <summary>
        /// The body copies the four identity fields and adds the slot and the file size.
        /// </summary>
        public Task<CustomAudioResult<UploadTicket>> CreateTicketAsync(LicenceIdentity identity, int slot, long sizeBytes)
        {
            var body = new TicketBody { Sku = identity.Sku, LicenceKey = identity.LicenceKey, Domain = identity.Domain, Hash = identity.Hash,
                Slot = slot, SizeBytes = sizeBytes };
            return PostAsync<UploadTicket>("tickets", body);
        }

        public async Task<CustomAudioResult<CustomAudio>> CommitAsync(LicenceIdentity identity, int slot, string uploadId, string displayName)
        {
            var body = new CommitBody { Sku = identity.Sku, LicenceKey = identity.LicenceKey, Domain = identity.Domain, Hash = identity.Hash,
                Slot = slot, UploadId = uploadId, DisplayName = displayName };

            var result = await PostAsync<CustomAudio>("commit", body).ConfigureAwait(false);
            // On success the entry passes through AsUpload; if the service returned no entry,
            // AsUpload gives null and the result is Ok(null). A failure is returned unchanged.
            return result.Success ? CustomAudioResult<CustomAudio>.Ok(AsUpload(result.Value)) : result;
        }

        public Task<CustomAudioResult<System.Collections.Generic.IList<CustomAudio>>> DeleteAsync(LicenceIdentity identity, int slot, string speechId)
        {
            var body = new SlotBody { Sku = identity.Sku, LicenceKey = identity.LicenceKey, Domain = identity.Domain, Hash = identity.Hash,
                Slot = slot, SpeechId = speechId };
            // The reply is read as a list of entries rather than as a single one.
            return PostAsync<System.Collections.Generic.IList<CustomAudio>>("custom-chimes/delete", body);
        }

        public async Task<CustomAudioResult<CustomAudio>> SpeakAsync(LicenceIdentity identity, string text, string voice)
        {
            var body = new SpeechBody { Sku = identity.Sku, LicenceKey = identity.LicenceKey, Domain = identity.Domain, Hash = identity.Hash,
                Text = text, Voice = voice };

            var result = await PostAsync<CustomAudio>("speech", body).ConfigureAwait(false);
            // A failed result is passed back untouched, so none of the rewriting below runs.
            if (!result.Success) return result;

            var audio = result.Value;
            audio.Kind = "speech";
            audio.Slot = 0;                                  // speech is text, not a library slot
            // The service's own id is replaced with the value ChimeSource.ForSpeech builds from
            // it, so callers see only the rewritten id.
            audio.Id = ChimeSource.ForSpeech(audio.Id);
            // A speech entry with no name shows its spoken text instead.
            if (string.IsNullOrEmpty(audio.DisplayName)) audio.DisplayName = audio.Text;

            return CustomAudioResult<CustomAudio>.Ok(audio);
        }

        /// <summary>
        /// Changes the given object in place and returns it. Its Id is rebuilt from the slot alone,
        /// so two entries with the same slot get the same Id, and a nameless entry in slot 3
        /// becomes "Custom chime 3".
        /// </summary>
        private static CustomAudio AsUpload(CustomAudio audio)
        {
            if (audio == null) return null;
            audio.Kind = "upload";
            audio.Id = ChimeSource.ForUpload(audio.Slot);
            if (string.IsNullOrEmpty(audio.DisplayName)) audio.DisplayName = "Custom chime " + audio.Slot;
            return audio;
        }

        /// <summary>
        /// This uses a plain GET instead of PostAsync, so a refusal here is not written to the log,
        /// though its failure result is built the same way.
        /// </summary>
        public async Task<CustomAudioResult<System.Collections.Generic.IList<ChimeVoice>>> GetVoicesAsync()
        {
            try
            {
                var response = await _http.GetAsync(_baseUrl + "/api/voices").ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                return response.IsSuccessStatusCode
                    ? CustomAudioResult<System.Collections.Generic.IList<ChimeVoice>>.Ok(
                        JsonConvert.DeserializeObject<System.Collections.Generic.IList<ChimeVoice>>(body))
                    : CustomAudioResult<System.Collections.Generic.IList<ChimeVoice>>.Fail(MessageFrom(body, response.StatusCode));
            }
            catch (Exception exception)
            {
                return Unreachable<System.Collections.Generic.IList<ChimeVoice>>(exception);
            }
        }

        /// <summary>
        /// For the route "commit", the request goes to the base URL followed by "/api/commit". The
        /// reply body is read before the status check so that MessageFrom has the error text.
        /// Because deserialisation sits inside the try, bad JSON in a success reply also ends up in
        /// Unreachable.
        /// </summary>
        private async Task<CustomAudioResult<T>> PostAsync<T>(string route, object body)
        {
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                var response = await _http.PostAsync(_baseUrl + "/api/" + route, content).ConfigureAwait(false);
                var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    var message = MessageFrom(responseBody, response.StatusCode);
                    _log("Custom audio: " + route + " refused — " + message);
                    return CustomAudioResult<T>.Fail(message);
                }

                return CustomAudioResult<T>.Ok(JsonConvert.DeserializeObject<T>(responseBody));
            }
            catch (Exception exception)
            {
                return Unreachable<T>(exception);
            }
        }

        /// <summary>
        /// Only the innermost exception's message is logged, and the caller always receives the
        /// same fixed text whatever the cause.
        /// </summary>
        private CustomAudioResult<T> Unreachable<T>(Exception exception)
        {
            var cause = exception.GetBaseException().Message;
            _log("Custom audio service unreachable: " + cause);
            return CustomAudioResult<T>.Fail("Could not reach the custom audio service. Check the processor's internet connection.");
        }

        private static string MessageFrom(string body, HttpStatusCode statusCode)
        {
            // Prefer the service's own message and fall back to the status code if the body
            // isn't what we expected.
            try
            {
                if (!string.IsNullOrEmpty(body))
                {
                    var error = JsonConvert.DeserializeObject<ErrorBody>(body);
                    if (error != null && !string.IsNullOrEmpty(error.Message)) return error.Message;
                }
            }
            catch { }

            // For example, a 404 whose body is HTML or has no "message" field yields "...refused
            // the request (404)." because parse errors are swallowed by the empty catch.
            return "The custom audio service refused the request (" + (int)statusCode + ").";
        }

        /// <summary>
        /// Reads only the "message" field of an error reply.
        /// </summary>
        private class ErrorBody
        {
            [JsonProperty("message")] public string Message { get; set; }
        }

        /// <summary>
        /// Each body class inherits LicenceIdentity, so the identity fields and the extra fields
        /// serialise together as one flat JSON object.
        /// </summary>
        private class TicketBody : LicenceIdentity
        {
            [JsonProperty("slot")] public int Slot { get; set; }
            [JsonProperty("sizeBytes")] public long SizeBytes { get; set; }
        }

        private class CommitBody : LicenceIdentity
        {
            [JsonProperty("slot")] public int Slot { get; set; }
            [JsonProperty("uploadId")] public string UploadId { get; set; }
            [JsonProperty("displayName")] public string DisplayName { get; set; }
        }

        private class SlotBody : LicenceIdentity
        {
            [JsonProperty("slot")] public int Slot { get; set; }
            [JsonProperty("speechId")] public string SpeechId { get; set; }
        }

        private class SpeechBody : LicenceIdentity
        {
            [JsonProperty("text")] public string Text { get; set; }
            [JsonProperty("voice")] public string Voice { get; set; }
        }
    }
}
