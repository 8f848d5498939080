/*
 * Creates configured chime services: Call builds a new service, points the shared client at the
 * base URL and gives the service the function key.
 */
using AzureFunction.Library.Service.Abstract;
using System;

namespace AzureFunction.Library
{
    public class Hardware
    {
        private string _baseUrl;
        private string _key;

        public Hardware(string baseUrl, string key)
        {
            _baseUrl = baseUrl;
            _key = key;
        }

        /// <summary>
        /// Use this method to call only one service
        /// </summary>
        public T Call<T>() where T : IHardwareService, new()
        {

            // A null or empty key throws NotImplementedException before any service is created.
            if (string.IsNullOrEmpty(_key))
            {
                throw new NotImplementedException("Token could not be obtained !");
            }

            var s = new T();
            // Only the first service sets the URL, because the static client keeps the first base
            // address it receives.
            s.SetUrl(_baseUrl).SetFunctionKey(_key);
            return s;
        }
    }
}
