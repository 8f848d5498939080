using System;
using System.Net.Http;

namespace AzureFunction.Library.Service.Abstract
{
    /// <summary>
    /// All services share one static client, so the base address and headers set here apply to
    /// every instance.
    /// </summary>
    public abstract class IHardwareService
    {        
        public static HttpClient _client = new HttpClient();

        public IHardwareService SetUrl(string baseUrl)
        {
            // The base address is set only once; later base URLs are ignored for the lifetime of
            // the process.
            if (_client.BaseAddress == null)
            {
                _client.BaseAddress = new Uri(baseUrl);
            }
            else
            {
                // Clearing here keeps the key header from gathering a second value on each later
                // Call.
                _client.DefaultRequestHeaders.Clear();
            }
            return this;
        }

        public IHardwareService SetFunctionKey(string key)
        {
            _client.DefaultRequestHeaders.Add("x-functions-key", key);
            return this;
        }
    }
}
