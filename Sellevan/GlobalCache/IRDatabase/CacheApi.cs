using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Sellevan.Core.Utils;
using Sellevan.GlobalCache.IRDatabase.ViewModels;
using Sellevan.Logging.Abstractions;

namespace Sellevan.GlobalCache.IRDatabase
{
    /// <summary>
    /// Client of the IR database: brands, their types and models, and the IR codes of a code set.
    /// The code calls need a key from the key service (ApiClient.GetApiKeyAsync).
    /// </summary>
    public class CacheApi
    {
        /// <summary>
        /// Read on every request, so a change to SELLEVAN_IRDB_URL applies to the next call; when
        /// it is unset the built-in address is used.
        /// </summary>
        private static string Uri
        {
            get { return Environment.GetEnvironmentVariable("SELLEVAN_IRDB_URL") ?? "https://irdb.example"; }
        }

        private readonly IHttpClient _httpClient;
        private readonly ILog _log;

        public CacheApi(IHttpClient httpClient, ILog log)
        {
            _httpClient = httpClient;
            _log = log;
        }

        /// <summary>
        /// Any 2xx answer from the status call counts as online. A failure to connect is logged and
        /// answered with false, never thrown.
        /// </summary>
        public async Task<bool> CheckIsServerOnline()
        {
            try
            {
                var response = await _httpClient.SendAsync(new HttpRequestMessage(HttpMethod.Get, Uri + "/api/status"));
                return response.IsSuccessStatusCode;
            }
            catch (Exception e)
            {
                _log.Event(LogEventLevel.Debug, "IR database not reachable: " + e.Message);
                return false;
            }
        }

        public async Task<IList<Brand>> GetBrands()
        {
            // The listing calls send no key, and a non-success status throws to the caller.
            return await Get<List<Brand>>("/api/brands", null);
        }

        public async Task<IList<BrandType>> GetTypesForGivenBrand(string brand)
        {
            // Each path part is escaped, so a brand such as "A/V" stays one segment, "A%2FV".
            return await Get<List<BrandType>>("/api/brands/" + Escape(brand) + "/types", null);
        }

        public async Task<IList<Model>> GetModels(string brand, string type)
        {
            return await Get<List<Model>>("/api/brands/" + Escape(brand) + "/types/" + Escape(type) + "/models", null);
        }

        /// <summary>
        /// Every function of a code set with its codes; false and null when the database refuses.
        /// </summary>
        public async Task<(bool, IList<Code>)> GetFullCodeset(string codesetId, string output, string email, bool sandbox, bool hexCodes, string apiKey)
        {
            try
            {
                // Builds "?output=...&email=...&sandbox=false&hex=true". A bool prints as "True"
                // and is lowered to "true".
                var codes = await Get<List<Code>>("/api/codesets/" + Escape(codesetId) + Query(output, email, sandbox) + "&hex=" + hexCodes.ToString().ToLower(), apiKey);
                return (true, codes);
            }
            catch (Exception e)
            {
                // A failure in the network, the status or the JSON is logged and answered with
                // (false, null) rather than thrown.
                _log.Event(LogEventLevel.Information, "Code set " + codesetId + " not received: " + e.Message);
                return (false, null);
            }
        }

        public async Task<IList<IrFunction>> GetFunctionsOfCodeset(string codesetId)
        {
            return await Get<List<IrFunction>>("/api/codesets/" + Escape(codesetId) + "/functions", null);
        }

        public async Task<(bool, Code)> GetCodeOfFunction(string codesetId, string functionName, string output, string email, bool sandbox, string apiKey)
        {
            try
            {
                // Uses the same query as GetFullCodeset but without the hex flag.
                var code = await Get<Code>("/api/codesets/" + Escape(codesetId) + "/functions/" + Escape(functionName) + Query(output, email, sandbox), apiKey);
                return (true, code);
            }
            catch (Exception e)
            {
                _log.Event(LogEventLevel.Information, "Code of " + functionName + " not received: " + e.Message);
                return (false, null);
            }
        }

        private async Task<T> Get<T>(string path, string apiKey)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, Uri + path);
            // Only the code calls pass a key; with null the header is left out.
            if (apiKey != null)
            {
                request.Headers.Add("X-Api-Key", apiKey);
            }

            var response = await _httpClient.SendAsync(request);
            // Throws before the body is read when the status is not 2xx.
            response.EnsureSuccessStatusCode();
            // An empty body deserializes to null.
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
        }

        private static string Escape(string value)
        {
            // Throws on null, so a null email or output in a code call ends as (false, null).
            return System.Uri.EscapeDataString(value);
        }

        private static string Query(string output, string email, bool sandbox)
        {
            return "?output=" + Escape(output) + "&email=" + Escape(email) + "&sandbox=" + sandbox.ToString().ToLower();
        }
    }
}
