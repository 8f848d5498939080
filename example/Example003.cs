// Fetches an IR database key twice (the second from the cache) and the connection details (start stubs/Services first).
using System;
using System.Diagnostics;
using Sellevan.Core.Utils;
using Sellevan.GlobalCache.AuthApiClient;

namespace Example
{
    public static class Example003
    {
        public static void Run()
        {
            var client = new ApiClient(new SellevanHttpClient());

            for (var call = 1; call <= 2; call++)
            {
                var watch = Stopwatch.StartNew();
                var key = client.GetApiKeyAsync().GetAwaiter().GetResult();
                Console.WriteLine("API key " + key + " after " + watch.ElapsedMilliseconds + " ms");
            }

            var details = client.GetConnectionDetailsAsync().GetAwaiter().GetResult();
            Console.WriteLine("Connection: " + details?.Url + " port " + details?.Port);
        }
    }
}
