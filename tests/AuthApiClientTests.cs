using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Sellevan.Core.Utils;
using Sellevan.GlobalCache.AuthApiClient;
using Services;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Part 003 against the IR database's key service. Every key fetch waits four seconds first.
    /// </summary>
    public class AuthApiClientTests
    {
        public AuthApiClientTests()
        {
            // Points SELLEVAN_IRDB_URL at the shared IR database.
            _ = SharedServices.IrDatabase;
        }

        [Fact]
        public async Task GetsAnApiKeyAndAnswersTheSecondCallFromTheCache()
        {
            var client = new ApiClient(new SellevanHttpClient());

            var first = await client.GetApiKeyAsync();
            var second = await client.GetApiKeyAsync();

            Assert.NotNull(first);
            // The service hands out a new key on every fetch, so the same key means no second fetch.
            Assert.Equal(first, second);
        }

        [Fact]
        public async Task GetsTheConnectionDetails()
        {
            var details = await new ApiClient(new SellevanHttpClient()).GetConnectionDetailsAsync();

            Assert.Equal("http://127.0.0.1", details.Url);
            Assert.Equal("7073", details.Port);
        }

        [Fact]
        public async Task RenewsAKeyPastItsExpiry()
        {
            // A key service of its own whose keys are already past the client's three seconds' grace.
            var data = Path.Combine(Path.GetTempPath(), "irdb-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(data, "irdb"));
            File.WriteAllText(Path.Combine(data, "irdb", "keys.json"), "{ \"keyLifetimeSeconds\": -4, \"connection\": {} }");
            using (var service = new IrDatabaseService(HttpService.FreePort(), data))
            {
                var client = new ApiClient(new RedirectingHttpClient(service.BaseUrl));

                var first = await client.GetApiKeyAsync();
                var second = await client.GetApiKeyAsync();

                Assert.NotNull(first);
                Assert.NotNull(second);
                Assert.NotEqual(first, second);
            }

            Directory.Delete(data, true);
        }

        [Fact]
        public async Task AnswersNullWhenTheKeyServiceIsUnreachable()
        {
            var client = new ApiClient(new RedirectingHttpClient("http://127.0.0.1:" + HttpService.FreePort() + "/"));

            var key = client.GetApiKeyAsync();
            var details = client.GetConnectionDetailsAsync();

            Assert.Null(await key);
            Assert.Null(await details);
        }

        /// <summary>
        /// Sends each request to the same path on another host, since the client's address is
        /// process-wide.
        /// </summary>
        private class RedirectingHttpClient : IHttpClient
        {
            private readonly HttpClient _http = new HttpClient();
            private readonly Uri _baseUrl;

            public RedirectingHttpClient(string baseUrl)
            {
                _baseUrl = new Uri(baseUrl);
            }

            public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken = default)
            {
                request.RequestUri = new Uri(_baseUrl, request.RequestUri.PathAndQuery);
                return _http.SendAsync(request, cancellationToken);
            }

            public Task<Stream> GetStreamAsync(string requestUri, CancellationToken cancellationToken = default)
            {
                throw new NotSupportedException();
            }

            public Task<byte[]> GetByteArrayAsync(string requestUri, CancellationToken cancellationToken = default)
            {
                throw new NotSupportedException();
            }
        }
    }
}
