// Replaces the IR database's key service: hands out API keys for the lifetime set in Data/irdb/keys.json, and the connection details.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Newtonsoft.Json;

namespace Services
{
    public partial class IrDatabaseService
    {
        private readonly Dictionary<string, DateTimeOffset> _issuedKeys = new Dictionary<string, DateTimeOffset>();

        private partial bool HandleKeyService(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            if (path != "/key" && path != "/connection")
            {
                return false;
            }

            if (string.IsNullOrEmpty(context.Request.Headers["X-SELLEVAN-Authorization"]))
            {
                ReplyJson(context, 401, new { message = "The X-SELLEVAN-Authorization header is missing." });
                return true;
            }

            var settings = JsonConvert.DeserializeObject<KeySettings>(File.ReadAllText(Path.Combine(_dataDirectory, "irdb", "keys.json")));
            if (path == "/connection")
            {
                ReplyJson(context, 200, settings.Connection);
                return true;
            }

            var key = Guid.NewGuid().ToString("N");
            var expiresIn = DateTimeOffset.Now.AddSeconds(settings.KeyLifetimeSeconds);
            lock (_issuedKeys)
            {
                _issuedKeys[key] = expiresIn;
            }

            ReplyJson(context, 200, new { ApiKey = key, ExpiresIn = expiresIn });
            return true;
        }

        /// <summary>
        /// True for a key this service issued and that has not expired.
        /// </summary>
        private bool IsIssuedKey(string key)
        {
            DateTimeOffset expiresIn;
            lock (_issuedKeys)
            {
                return key != null && _issuedKeys.TryGetValue(key, out expiresIn) && expiresIn > DateTimeOffset.Now;
            }
        }

        private class KeySettings
        {
            [JsonProperty("keyLifetimeSeconds")] public int KeyLifetimeSeconds { get; set; }
            [JsonProperty("connection")] public ConnectionDetails Connection { get; set; }
        }

        private class ConnectionDetails
        {
            public string Url { get; set; }
            public string Port { get; set; }
        }
    }
}
