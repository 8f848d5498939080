// Replaces the Sonos sign-in and control API: an authorize page that hands a code back to the redirect
// URI, a token endpoint, the households and players of Data/sonos/households.json, and audio clips,
// which are printed instead of played.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Services
{
    public class SonosService : HttpService
    {
        private const int TokenLifetimeSeconds = 86400;

        private readonly JArray _households;

        // Codes are good for one exchange; refresh tokens for as long as this service runs.
        private readonly ConcurrentDictionary<string, bool> _codes = new ConcurrentDictionary<string, bool>();
        private readonly ConcurrentDictionary<string, bool> _refreshTokens = new ConcurrentDictionary<string, bool>();
        private readonly ConcurrentDictionary<string, bool> _accessTokens = new ConcurrentDictionary<string, bool>();

        public SonosService(int port, string dataDirectory) : base(port)
        {
            _households = JArray.Parse(File.ReadAllText(Path.Combine(dataDirectory, "sonos", "households.json")));
        }

        protected override void Handle(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath.TrimEnd('/');
            var method = context.Request.HttpMethod;

            if (method == "GET" && path == "/login/v3/oauth")
            {
                Authorize(context);
                return;
            }

            if (method == "POST" && path == "/login/v3/oauth/access")
            {
                IssueTokens(context);
                return;
            }

            if (!path.StartsWith("/control/api/v1/"))
            {
                ReplyJson(context, 404, new { errorCode = "ERROR_RESOURCE_GONE" });
                return;
            }

            var authorization = context.Request.Headers["Authorization"] ?? "";
            if (!authorization.StartsWith("Bearer ") || !_accessTokens.ContainsKey(authorization.Substring(7)))
            {
                ReplyJson(context, 401, new { errorCode = "ERROR_NOT_AUTHORIZED" });
                return;
            }

            Control(context, method, path.Substring("/control/api/v1".Length));
        }

        /// <summary>
        /// Signs the user straight in and sends the browser back to the redirect URI with a new code
        /// and the state it was given.
        /// </summary>
        private void Authorize(HttpListenerContext context)
        {
            var query = context.Request.QueryString;
            var redirectUri = query["redirect_uri"];

            if (query["response_type"] != "code" || string.IsNullOrEmpty(query["client_id"]) || string.IsNullOrEmpty(redirectUri))
            {
                Reply(context, 400, "The sign-in link needs client_id, response_type=code and redirect_uri.", "text/plain");
                return;
            }

            var code = NewToken();
            _codes[code] = true;
            Console.WriteLine("Sonos: sign-in for " + query["client_id"] + ", code " + code);

            context.Response.Redirect(redirectUri + (redirectUri.Contains("?") ? "&" : "?")
                + "code=" + code + "&state=" + Uri.EscapeDataString(query["state"] ?? ""));
            Reply(context, 302, "Signed in. Code: " + code, "text/plain");
        }

        /// <summary>
        /// Exchanges a code (once) or a refresh token for a new access token.
        /// </summary>
        private void IssueTokens(HttpListenerContext context)
        {
            // Only the Basic prefix is checked here; the client id and secret are never compared,
            // whereas Sonos answers wrong client credentials with invalid_client.
            if (!(context.Request.Headers["Authorization"] ?? "").StartsWith("Basic "))
            {
                ReplyJson(context, 401, new { error = "invalid_client" });
                return;
            }

            var form = ParseForm(ReadBody(context));
            string refreshToken;
            bool unused;

            switch (form.TryGetValue("grant_type", out var grant) ? grant : null)
            {
                case "authorization_code":
                    if (!form.TryGetValue("code", out var code) || !_codes.TryRemove(code, out unused))
                    {
                        ReplyJson(context, 400, new { error = "invalid_grant" });
                        return;
                    }

                    refreshToken = NewToken();
                    _refreshTokens[refreshToken] = true;
                    break;

                case "refresh_token":
                    if (!form.TryGetValue("refresh_token", out refreshToken) || !_refreshTokens.ContainsKey(refreshToken))
                    {
                        ReplyJson(context, 400, new { error = "invalid_grant" });
                        return;
                    }

                    break;

                default:
                    ReplyJson(context, 400, new { error = "unsupported_grant_type" });
                    return;
            }

            var accessToken = NewToken();
            // Access tokens here stay valid for as long as the service runs, although expires_in
            // reports 86400 seconds (one day); Sonos refuses an access token once that time has
            // passed.
            _accessTokens[accessToken] = true;

            ReplyJson(context, 200, new
            {
                access_token = accessToken,
                token_type = "Bearer",
                refresh_token = refreshToken,
                expires_in = TokenLifetimeSeconds,
                scope = "playback-control-all"
            });
        }

        private void Control(HttpListenerContext context, string method, string path)
        {
            if (method == "GET" && path == "/households")
            {
                ReplyJson(context, 200, new { households = _households.Select(h => new { id = (string)h["id"], name = (string)h["name"] }) });
                return;
            }

            var groups = Regex.Match(path, "^/households/([^/]+)/groups$");
            if (method == "GET" && groups.Success)
            {
                var household = _households.FirstOrDefault(h => (string)h["id"] == Uri.UnescapeDataString(groups.Groups[1].Value));
                if (household == null)
                {
                    ReplyJson(context, 404, new { errorCode = "ERROR_RESOURCE_GONE" });
                    return;
                }

                ReplyJson(context, 200, new { groups = new object[0], players = household["players"] });
                return;
            }

            var play = Regex.Match(path, "^/players/([^/]+)/audioClip$");
            if (method == "POST" && play.Success)
            {
                var player = FindPlayer(play.Groups[1].Value);
                if (player == null)
                {
                    ReplyJson(context, 404, new { errorCode = "ERROR_RESOURCE_GONE" });
                    return;
                }

                var clip = JObject.Parse(ReadBody(context));
                var clipId = NewToken();
                Console.WriteLine("Sonos: play on " + player["name"] + " (" + player["id"] + "): " + clip["streamUrl"] + " at volume " + clip["volume"] + ", clip " + clipId);

                ReplyJson(context, 200, new { id = clipId, name = (string)clip["name"], appId = (string)clip["appId"], status = "ACTIVE" });
                return;
            }

            var stop = Regex.Match(path, "^/players/([^/]+)/audioClip/([^/]+)$");
            if (method == "DELETE" && stop.Success)
            {
                var player = FindPlayer(stop.Groups[1].Value);
                if (player == null)
                {
                    ReplyJson(context, 404, new { errorCode = "ERROR_RESOURCE_GONE" });
                    return;
                }

                Console.WriteLine("Sonos: stop clip " + stop.Groups[2].Value + " on " + player["name"] + " (" + player["id"] + ")");
                ReplyJson(context, 200, new { });
                return;
            }

            ReplyJson(context, 404, new { errorCode = "ERROR_RESOURCE_GONE" });
        }

        private JToken FindPlayer(string escapedId)
        {
            var id = Uri.UnescapeDataString(escapedId);
            return _households.SelectMany(h => h["players"]).FirstOrDefault(p => (string)p["id"] == id);
        }

        private static Dictionary<string, string> ParseForm(string body)
        {
            return body.Split('&')
                .Select(pair => pair.Split(new[] { '=' }, 2))
                .Where(pair => pair.Length == 2)
                .ToDictionary(pair => Uri.UnescapeDataString(pair[0]), pair => Uri.UnescapeDataString(pair[1].Replace('+', ' ')));
        }

        private static string NewToken()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
