using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Sellevan.SonosChime.Hardware.Models;
using Newtonsoft.Json;

namespace Sellevan.SonosChime.Hardware
{
    /// <summary>
    /// Signs in to Sonos, keeps the tokens fresh, and plays and stops audio clips on the players.
    /// Sign-in failures come back as a failed result; a failed control call throws with Sonos'
    /// answer in the message.
    /// </summary>
    public class SonosChimeClient : IDisposable
    {
        private const string AppId = "com.sellevan.sonoschime";

        private readonly HttpClient _http;
        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly string _redirectUri;
        private readonly string _loginUrl;
        private readonly string _controlUrl;
        private readonly string _authState = Guid.NewGuid().ToString("N");
        private readonly Action<string> _log;

        // Replaced as a whole on every change, so a reader never sees half of an update.
        private SonosAuthState _state = new SonosAuthState();

        public SonosChimeClient(string clientId, string clientSecret, string redirectUri, Action<string> log)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
            _redirectUri = redirectUri;
            // An empty delegate lets every call site log without a null check.
            _log = log ?? delegate { };

            // SONOS_API_URL points both the sign-in and the control API at one other host.
            var apiUrl = Environment.GetEnvironmentVariable("SONOS_API_URL");
            _loginUrl = (apiUrl ?? "https://api.sonos.com").TrimEnd('/') + "/login/v3/oauth";
            _controlUrl = (apiUrl ?? "https://api.ws.sonos.com").TrimEnd('/') + "/control/api/v1";

            _http = new HttpClient();
            _http.Timeout = TimeSpan.FromSeconds(20);
        }

        /// <summary>
        /// Raised with the new state after every sign-in, token refresh and disconnect, so the
        /// caller can store the tokens.
        /// </summary>
        public event EventHandler<SonosAuthState> AuthStateChanged;

        public bool IsAuthenticated { get { return _state.IsAuthenticated; } }

        /// <summary>
        /// The Sonos sign-in page; after sign-in the browser is sent to the redirect URI with the
        /// code in its query string.
        /// </summary>
        public string GetAuthorizeUrl()
        {
            return _loginUrl
                + "?client_id=" + Uri.EscapeDataString(_clientId)
                + "&response_type=code"
                + "&state=" + _authState
                + "&scope=playback-control-all"
                + "&redirect_uri=" + Uri.EscapeDataString(_redirectUri);
        }

        /// <summary>Exchanges the code from the sign-in page for tokens.</summary>
        public Task<ChimeResult> AuthorizeAsync(string code)
        {
            return RequestTokensAsync(
                "grant_type=authorization_code&code=" + Uri.EscapeDataString(code)
                + "&redirect_uri=" + Uri.EscapeDataString(_redirectUri),
                null);
        }

        /// <summary>
        /// Reconnects from stored tokens. The refresh token gets a new access token, which also
        /// proves the stored sign-in still holds.
        /// </summary>
        public Task<ChimeResult> RestoreAsync(SonosAuthState state)
        {
            if (state == null || !state.HasRefreshToken)
            {
                return Task.FromResult(ChimeResult.Fail("No stored Sonos sign-in."));
            }

            return Refresh(state.RefreshToken);
        }

        public void Disconnect()
        {
            SetState(new SonosAuthState());
        }

        public async Task<IList<SonosHousehold>> GetHouseholdsAsync()
        {
            var body = await CallAsync<HouseholdsBody>(HttpMethod.Get, "/households", null).ConfigureAwait(false);

            // A missing list reads as no households.
            return body.Households ?? new List<SonosHousehold>();
        }

        public async Task<IList<SonosPlayer>> GetPlayersAsync(string householdId)
        {
            var body = await CallAsync<GroupsBody>(
                HttpMethod.Get, "/households/" + Uri.EscapeDataString(householdId) + "/groups", null).ConfigureAwait(false);

            return (body.Players ?? new List<PlayerBody>())
                .Select(player => new SonosPlayer
                {
                    Id = player.Id,
                    Name = player.Name,
                    SupportsAudioClip = player.Capabilities != null && player.Capabilities.Contains("AUDIO_CLIP")
                })
                .ToList();
        }

        /// <summary>
        /// Plays the audio at the URL on one player, over whatever it is playing, and returns the
        /// clip's id for StopClipAsync.
        /// </summary>
        public async Task<string> PlayClipAsync(string playerId, string streamUrl, int volume)
        {
            var clip = new ClipBody
            {
                Name = "Chime",
                AppId = AppId,
                StreamUrl = streamUrl,
                Volume = volume,
                Priority = "HIGH",
                ClipType = "CUSTOM"
            };

            var body = await CallAsync<ClipBody>(
                HttpMethod.Post, "/players/" + Uri.EscapeDataString(playerId) + "/audioClip", clip).ConfigureAwait(false);

            return body.Id;
        }

        public Task StopClipAsync(string playerId, string clipId)
        {
            return CallAsync<object>(
                HttpMethod.Delete,
                "/players/" + Uri.EscapeDataString(playerId) + "/audioClip/" + Uri.EscapeDataString(clipId),
                null);
        }

        private Task<ChimeResult> Refresh(string refreshToken)
        {
            return RequestTokensAsync("grant_type=refresh_token&refresh_token=" + Uri.EscapeDataString(refreshToken), refreshToken);
        }

        /// <summary>
        /// POSTs the grant to the token endpoint with the app's credentials and keeps the tokens
        /// that come back. A refresh answer without a refresh token keeps the one it was given.
        /// </summary>
        private async Task<ChimeResult> RequestTokensAsync(string form, string refreshToken)
        {
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Post, _loginUrl + "/access"))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                        Convert.ToBase64String(Encoding.UTF8.GetBytes(_clientId + ":" + _clientSecret)));
                    request.Content = new StringContent(form, Encoding.UTF8, "application/x-www-form-urlencoded");

                    var response = await _http.SendAsync(request).ConfigureAwait(false);
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if (!response.IsSuccessStatusCode)
                    {
                        var message = "Sonos refused the sign-in (" + ErrorFrom(body, (int)response.StatusCode) + ").";
                        _log(message);
                        return ChimeResult.Fail(message);
                    }

                    var tokens = JsonConvert.DeserializeObject<TokenBody>(body);

                    SetState(new SonosAuthState
                    {
                        IsAuthenticated = true,
                        AccessToken = tokens.AccessToken,
                        RefreshToken = tokens.RefreshToken ?? refreshToken,
                        ExpiresIn = tokens.ExpiresIn,
                        LastModificationDate = DateTimeOffset.UtcNow
                    });

                    return ChimeResult.Ok("Connected to Sonos.");
                }
            }
            catch (Exception exception)
            {
                // The innermost message is logged because HttpClient wraps socket errors.
                _log("Sonos unreachable: " + exception.GetBaseException().Message);
                return ChimeResult.Fail("Could not reach Sonos. Check the processor's internet connection.");
            }
        }

        private void SetState(SonosAuthState state)
        {
            _state = state;

            var handler = AuthStateChanged;
            if (handler != null) handler(this, state);
        }

        /// <summary>
        /// One call to the control API with the bearer token, refreshed first when it has expired.
        /// </summary>
        private async Task<T> CallAsync<T>(HttpMethod method, string path, object body)
        {
            var state = _state;

            if (!state.IsAuthenticated)
            {
                throw new InvalidOperationException("Not connected to Sonos.");
            }

            // A minute early, so a token does not expire on its way to Sonos.
            if (state.LastModificationDate.AddSeconds(state.ExpiresIn - 60) < DateTimeOffset.UtcNow)
            {
                var refreshed = await Refresh(state.RefreshToken).ConfigureAwait(false);

                if (!refreshed.Success)
                {
                    throw new InvalidOperationException(refreshed.Message);
                }

                state = _state;
            }

            using (var request = new HttpRequestMessage(method, _controlUrl + path))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", state.AccessToken);

                if (body != null)
                {
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                }

                var response = await _http.SendAsync(request).ConfigureAwait(false);
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException("Sonos refused " + method + " " + path + " (" + ErrorFrom(text, (int)response.StatusCode) + ").");
                }

                return JsonConvert.DeserializeObject<T>(text);
            }
        }

        /// <summary>
        /// Sonos' own error code when the body has one, else the status code.
        /// </summary>
        private static string ErrorFrom(string body, int statusCode)
        {
            try
            {
                var error = JsonConvert.DeserializeObject<ErrorBody>(body);
                if (error != null && !string.IsNullOrEmpty(error.ErrorCode)) return error.ErrorCode;
                if (error != null && !string.IsNullOrEmpty(error.Error)) return error.Error;
            }
            catch { }

            return statusCode.ToString();
        }

        public void Dispose()
        {
            _http.Dispose();
        }

        private class TokenBody
        {
            [JsonProperty("access_token")] public string AccessToken { get; set; }
            [JsonProperty("refresh_token")] public string RefreshToken { get; set; }
            [JsonProperty("expires_in")] public int ExpiresIn { get; set; }
        }

        private class ErrorBody
        {
            [JsonProperty("errorCode")] public string ErrorCode { get; set; }
            [JsonProperty("error")] public string Error { get; set; }
        }

        private class HouseholdsBody
        {
            [JsonProperty("households")] public List<SonosHousehold> Households { get; set; }
        }

        private class GroupsBody
        {
            [JsonProperty("players")] public List<PlayerBody> Players { get; set; }
        }

        private class PlayerBody
        {
            [JsonProperty("id")] public string Id { get; set; }
            [JsonProperty("name")] public string Name { get; set; }
            [JsonProperty("capabilities")] public List<string> Capabilities { get; set; }
        }

        private class ClipBody
        {
            [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)] public string Id { get; set; }
            [JsonProperty("name")] public string Name { get; set; }
            [JsonProperty("appId")] public string AppId { get; set; }
            [JsonProperty("streamUrl")] public string StreamUrl { get; set; }
            [JsonProperty("volume")] public int Volume { get; set; }
            [JsonProperty("priority")] public string Priority { get; set; }
            [JsonProperty("clipType")] public string ClipType { get; set; }
        }
    }
}
