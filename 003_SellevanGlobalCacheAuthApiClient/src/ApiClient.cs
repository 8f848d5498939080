/*
 * Fetches an API key and connection details over HTTP from a base address taken from the
 * SELLEVAN_IRDB_URL environment variable, or from the built-in constant when the variable is
 * unset. GetKeyFromServer stores the key response in a field that GetApiKeyAsync checks, so
 * repeated calls reuse one key until it nears expiry. Both public methods print any exception to
 * the console and return null instead of throwing.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Sellevan.Core.Utils;
using Newtonsoft.Json;

namespace Sellevan.GlobalCache.AuthApiClient
{
    public class ApiClient
    {
        private const string Uri = "https://irdb.example"; // live

        private readonly IHttpClient _httpClient;
        /// <summary>
        /// Null until a key has been fetched. ExpiresIn is compared with the current time, so it
        /// holds an absolute moment, not a duration.
        /// </summary>
        private ApiKeyResponse _keyResponse;

        public ApiClient(IHttpClient httpClient)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        }

        public async Task<string> GetApiKeyAsync()
        {
            try
            {
                // Renew when nothing is cached or when the expiry time is less than three seconds
                // away, so a key is never handed out after its stated expiry.
                if (_keyResponse == null || _keyResponse.ExpiresIn.AddSeconds(-3) < DateTimeOffset.Now)
                {
                    // For example, a key that expires at 12:00:10 is renewed by a call at
                    // 12:00:08. Each renewal first waits four seconds and then replaces the cached
                    // response.
                    await Task.Delay(4000);
                    await GetKeyFromServer();
                }

                // The null-conditional covers a body that deserializes to null. That leaves the
                // cache empty, so the next call fetches again.
                return _keyResponse?.ApiKey;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

            return null;
        }

        public async Task<ApiConnectionDetailResponse> GetConnectionDetailsAsync()
        {
            try
            {
                return await GetConnectionServer();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

            return null;
        }

        private async Task<ApiKeyResponse> GetKeyFromServer()
        {
            // The variable is read on every request, so a change takes effect without a new
            // instance.
            var url = (Environment.GetEnvironmentVariable("SELLEVAN_IRDB_URL") ?? Uri) + "/key";
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("X-SELLEVAN-Authorization", "<auth-token>");

            var response = await _httpClient.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();

            var apiResponse = JsonConvert.DeserializeObject<ApiKeyResponse>(content);
            _keyResponse = apiResponse;
            return apiResponse;
        }

        private async Task<ApiConnectionDetailResponse> GetConnectionServer()
        {
            var url = (Environment.GetEnvironmentVariable("SELLEVAN_IRDB_URL") ?? Uri) + "/connection";
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("X-SELLEVAN-Authorization", "<auth-token>");

            var response = await _httpClient.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();

            // Url and Port both come from the JSON body as strings. Unlike the key, this result is
            // not cached.
            return JsonConvert.DeserializeObject<ApiConnectionDetailResponse>(content);
        }
    }

    public class ApiKeyResponse
    {
        public string ApiKey { get; set; }

        public DateTimeOffset ExpiresIn { get; set; }
    }

    public class ApiConnectionDetailResponse
    {
        public string Url { get; set; }

        public string Port { get; set; }
    }
}
