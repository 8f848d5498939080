using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace AzureFunction.Library.Service.Abstract
{
    /// <summary>
    /// All services share one static client, so the base address set here applies to every
    /// instance. The key stays with each service and goes out on each of its requests.
    /// </summary>
    public abstract class IHardwareService
    {        
        public static HttpClient _client = new HttpClient();
        private string _key;

        public IHardwareService SetUrl(string baseUrl)
        {
            // The base address is set only once; later base URLs are ignored for the lifetime of
            // the process.
            if (_client.BaseAddress == null)
            {
                _client.BaseAddress = new Uri(baseUrl);
            }
            return this;
        }

        public IHardwareService SetFunctionKey(string key)
        {
            _key = key;
            return this;
        }

        protected Task<HttpResponseMessage> GetAsync(string url)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("x-functions-key", _key);
            return _client.SendAsync(request);
        }
    }
}
