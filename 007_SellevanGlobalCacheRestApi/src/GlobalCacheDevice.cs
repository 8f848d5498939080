/*
 * Wraps a device's HTTP REST interface, reachable at Host, behind typed async calls that return
 * the JSON view models. Each public call builds a fixed or LED-numbered path and sends it through
 * SendGetRequest or SendPutRequest. It then returns null on a non-success status, or reads the
 * body as a string and deserializes it with Json.NET. Both send helpers join Host and the path in
 * CombineUrlAndEndpoint and pass the request to the injected IHttpClient with an empty
 * cancellation token, so nothing here can cancel a request. The class keeps no state beyond the
 * client and Host, so calls need no particular order.
 */
using System;
using Sellevan.Core.Utils;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Sellevan.GlobalCache.RestApi.ViewModels;
using Newtonsoft.Json;

namespace Sellevan.GlobalCache.RestApi
{
    public class GlobalCacheDevice : IDisposable
    {
        /// <summary>
        /// Injected transport; every request built in this class goes out through its SendAsync.
        /// </summary>
        private readonly IHttpClient _httpClient;

        /// <summary>
        /// A null client throws ArgumentNullException and a null or empty host throws
        /// ArgumentException, so Host is never empty after construction. The client is checked
        /// first, so when both are bad the null-client error is the one raised.
        /// </summary>
        public GlobalCacheDevice(IHttpClient httpClient, string host)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));

            if (string.IsNullOrEmpty(host))
            {
                throw new ArgumentException($"{nameof(host)} cannot be null or empty.");
            }

            Host = host;
        }

        public string Host { get; }

        public void Dispose()
        {
            
        }

        public async Task<Host> GetHost()
        {
            const string endpoint = "/api/host";

            var response = await SendGetRequest(endpoint);

            // A non-success status yields null rather than an exception, so callers do not see the
            // status code; transport and JSON errors still throw.
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var stringContent = await response.Content.ReadAsStringAsync();

            return JsonConvert.DeserializeObject<Host>(stringContent);
        }

        public async Task<Id> GetId()
        {
            const string endpoint = "/api/host/id";

            var response = await SendGetRequest(endpoint);

            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var stringContent = await response.Content.ReadAsStringAsync();

            return JsonConvert.DeserializeObject<Id>(stringContent);
        }

        public async Task<IdUnit> GetIdUnit()
        {
            const string endpoint = "/api/host/id/unit";

            var response = await SendGetRequest(endpoint);

            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var stringContent = await response.Content.ReadAsStringAsync();

            return JsonConvert.DeserializeObject<IdUnit>(stringContent);
        }

        public async Task<LedResource> GetLeds()
        {
            const string endpoint = "/api/host/LEDs";
            
            var response = await SendGetRequest(endpoint);

            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var stringContent = await response.Content.ReadAsStringAsync();

            return JsonConvert.DeserializeObject<LedResource>(stringContent);
        }
        
        /// <summary>
        /// ledNumber goes into the path as given; for 2 the path is /api/host/LEDs/2.
        /// </summary>
        public async Task<Led> GetLedAttribute(int ledNumber)
        {
            var endpoint = $"/api/host/LEDs/{ledNumber}";

            var response = await SendGetRequest(endpoint);

            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var stringContent = await response.Content.ReadAsStringAsync();

            return JsonConvert.DeserializeObject<Led>(stringContent);
        }

        public async Task<Led> SetLedAttribute(int ledNumber, string sequence)
        {
            var endpoint = $"/api/host/LEDs/{ledNumber}";

            // Serializing an anonymous object gives a body with a single lowercase sequence key,
            // named after the parameter; the reply is read back as a Led.
            var body = JsonConvert.SerializeObject(new { sequence });

            var response = await SendPutRequest(endpoint, body);

            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var stringContent = await response.Content.ReadAsStringAsync();

            return JsonConvert.DeserializeObject<Led>(stringContent);
        }

        public async Task<Config> GetConfig()
        {
            const string endpoint = "/api/host/config";

            var response = await SendGetRequest(endpoint);

            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var stringContent = await response.Content.ReadAsStringAsync();

            return JsonConvert.DeserializeObject<Config>(stringContent);
        }

        public async Task<Config> SetConfig(string secure)
        {
            const string endpoint = "/api/host/config";

            // Same shape as SetLedAttribute: the body is a JSON object with one secure key holding
            // the given string.
            var body = JsonConvert.SerializeObject(new { secure });

            var response = await SendPutRequest(endpoint, body);

            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var stringContent = await response.Content.ReadAsStringAsync();

            return JsonConvert.DeserializeObject<Config>(stringContent);
        }

        public async Task<Network> GetNetwork()
        {
            const string endpoint = "/api/host/config/network";

            var response = await SendGetRequest(endpoint);

            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var stringContent = await response.Content.ReadAsStringAsync();

            return JsonConvert.DeserializeObject<Network>(stringContent);
        }

        protected Task<HttpResponseMessage> SendGetRequest(string endpoint)
        {
            var completeUrl = CombineUrlAndEndpoint(endpoint);
            
            var request = new HttpRequestMessage(HttpMethod.Get, completeUrl);
            
            return _httpClient.SendAsync(request, default(CancellationToken));
        }

        protected Task<HttpResponseMessage> SendPutRequest(string endpoint, string content)
        {
            var completeUrl = CombineUrlAndEndpoint(endpoint);

            var request = new HttpRequestMessage(HttpMethod.Put, completeUrl);

            // A null or empty body leaves the request without content; otherwise the text goes as
            // UTF-8 StringContent with its default text/plain media type.
            if (!string.IsNullOrEmpty(content))
            {
                request.Content = new StringContent(content, System.Text.Encoding.UTF8);
            }

            return _httpClient.SendAsync(request, default(CancellationToken));
        }

        protected string CombineUrlAndEndpoint(string endpoint)
        {
            return $"{Host}/{endpoint.TrimStart('/')}";
        }
    }
}
