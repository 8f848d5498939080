using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Sellevan.Core.Data.Sqlite.Mono;
using Sellevan.Core.Utils;
using Sellevan.LicencingServer.Client;
using Sellevan.Selvilin.SonosChime.Cws;
using Services;
using Xunit;

namespace Tests
{
    public class LicencingServerClientTests
    {
        private const string ProductId = "test-product";

        /// <summary>
        /// Answers every request as the licence server answers a key it does not know.
        /// </summary>
        private sealed class RefusingLicenceServer : IHttpClient
        {
            public readonly List<Uri> Requests = new List<Uri>();

            public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken = default)
            {
                Requests.Add(request.RequestUri);
                // The refusal arrives with status 200, so the client must judge the key from the
                // body, not from the HTTP status.
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent("[{\"status\":\"error\",\"status_code\":\"e002\",\"licence_status\":\"invalid\",\"message\":\"Invalid licence key\"}]")
                });
            }

            /// <summary>
            /// Only SendAsync is expected; a call through either of these fails the test.
            /// </summary>
            public Task<Stream> GetStreamAsync(string requestUri, CancellationToken cancellationToken = default) => throw new NotSupportedException();

            public Task<byte[]> GetByteArrayAsync(string requestUri, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        }

        private static SqliteLicenceClientDbFactory NewCache()
        {
            // A new database file per call, so nothing cached in one test can reach another.
            return new SqliteLicenceClientDbFactory(new SqliteInstanceCreator(Path.Combine(TestEnvironment.Root, "licence-" + Guid.NewGuid().ToString("N") + "_db")));
        }

        private static LicencingServerClient Client(IHttpClient http, string url, SqliteLicenceClientDbFactory cache, string licenceKey)
        {
            // "localhost" is the domain sent to the server alongside the product id and key.
            return new LicencingServerClient(http, url, new CrestronConsoleLog(), cache, "localhost", ProductId, licenceKey);
        }

        private static string UnreachableServer()
        {
            // Nothing listens on this port.
            return "http://127.0.0.1:" + HttpService.FreePort() + "/licenceapi/";
        }

        [Fact]
        public async Task An_unreachable_server_with_nothing_cached_refuses()
        {
            using (var client = Client(new SellevanHttpClient(), UnreachableServer(), NewCache(), "KEY-1"))
            {
                var changed = 0;
                client.LicensingChanged += (s, a) => changed++;

                var verdict = await client.CheckLicence();

                Assert.Equal("unreachable", verdict.Status);
                Assert.False(client.Iset);
                Assert.Null(client.LicenceEntity);
                // The configured key stays the active key even though it was not verified.
                Assert.Equal("KEY-1", client.ActiveLicenceKey);
                // The change event fires once, even when the check ends unreachable.
                Assert.Equal(1, changed);
            }
        }

        [Fact]
        public async Task A_refused_key_is_asked_with_product_key_and_domain_and_nothing_is_cached()
        {
            var cache = NewCache();
            var server = new RefusingLicenceServer();
            using (var client = Client(server, "https://licence-server.example/licenceapi/", cache, "KEY-2"))
            {
                var verdict = await client.CheckLicence();

                Assert.Equal("error", verdict.Status);
                Assert.Equal("Invalid licence key", verdict.Message);
                Assert.False(client.Iset);
                // Exact query: action, product id, key and domain, in this order.
                Assert.Equal("?woo_sl_action=activate&product_unique_id=test-product&licence_key=KEY-2&domain=localhost", Assert.Single(server.Requests).Query);
            }

            // Had the refused key been cached, a client without a key would ask the server with it.
            var laterServer = new RefusingLicenceServer();
            using (var client = Client(laterServer, "https://licence-server.example/licenceapi/", cache, null))
            {
                var verdict = await client.CheckLicence();

                Assert.Equal("error", verdict.Status);
                Assert.False(client.Iset);
                // With no key given and none cached, the client never contacts the server.
                Assert.Null(client.ActiveLicenceKey);
                Assert.Empty(laterServer.Requests);
            }
        }
    }
}
