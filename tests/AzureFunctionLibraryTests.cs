using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AzureFunction.Library;
using AzureFunction.Library.Service.Abstract;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Part 001 against the shared catalogue service (the library's one static HttpClient keeps the
    /// first base address it is given).
    /// </summary>
    public class AzureFunctionLibraryTests
    {
        private static ChimeService Chimes()
        {
            // Any non-null key will do; a null key makes Call throw, as
            // RefusesToBuildAServiceWithoutAKey shows.
            return new Hardware(SharedServices.Catalogue.BaseUrl, "test-key").Call<ChimeService>();
        }

        [Fact]
        public async Task ListsTheCataloguesChimes()
        {
            var chimes = await Chimes().GetAllChimesEndpoint();

            // Assert.Equal on sequences compares order as well, so the expected names are sorted
            // and the service has to list its files in that same order.
            var expected = Directory.GetFiles(Path.Combine(SharedServices.Data, "catalogue"), "*.wav").Select(Path.GetFileName).OrderBy(name => name);
            Assert.Equal(200, chimes.StatusCode);
            Assert.Equal("chimes", chimes.container);
            Assert.Equal(expected, chimes.files);
        }

        [Fact]
        public async Task ListsChimeNamesWithTheirDescriptions()
        {
            var names = await Chimes().GetAllChimeNamesEndpoint();

            Assert.Equal(200, names.StatusCode);
            // This is tied to the shipped catalogue data; adding or removing a chime there changes
            // this count.
            Assert.Equal(3, names.files.Count);
            Assert.Equal("Two-tone door chime", names.files.Single(file => file.filename == "ding-dong.wav").description);
        }

        [Fact]
        public async Task GetsAChimeByFileNameAsAnAddressThatServesIt()
        {
            var chime = await Chimes().GetChimeByFileNameEndpoint("chimes", "single-bell.wav");

            Assert.Equal(200, chime.StatusCode);
            using (var http = new HttpClient())
            {
                // On success, filename holds an address rather than a name, and fetching it has to
                // give the file's exact bytes.
                Assert.Equal(File.ReadAllBytes(Path.Combine(SharedServices.Data, "catalogue", "single-bell.wav")), await http.GetByteArrayAsync(chime.filename));
            }
        }

        [Fact]
        public async Task RecordsAFailedStatusAndTheServicesMessageOnTheDto()
        {
            var chime = await Chimes().GetChimeByFileNameEndpoint("chimes", "no-such-chime.wav");

            Assert.Equal(404, chime.StatusCode);
            // On failure, filename stays null and the service's message is kept in ErrorMessage.
            Assert.Null(chime.filename);
            Assert.Contains("no-such-chime.wav", chime.ErrorMessage.message);
        }

        [Fact]
        public void RefusesToBuildAServiceWithoutAKey()
        {
            // The library reports a missing key as NotImplementedException with this exact text,
            // so both the type and the text are pinned.
            var exception = Assert.Throws<NotImplementedException>(() => new Hardware(SharedServices.Catalogue.BaseUrl, null).Call<ChimeService>());

            Assert.Equal("Token could not be obtained !", exception.Message);
        }
    }

    /// <summary>
    /// Swaps the library's static client for one whose every answer is 401 with no body, as the
    /// function host answers a wrong key, and that records the key each request carried.
    /// </summary>
    [Collection(RunApartCollection.Name)]
    public class AzureFunctionLibraryRefusalTests
    {
        private sealed class Refusing : HttpMessageHandler
        {
            public readonly List<string> Keys = new List<string>();

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // GetValues throws when the header is absent, so a request sent without
                // x-functions-key fails the test instead of being recorded. Repeated headers are
                // joined into one entry, such as "a,a".
                Keys.Add(string.Join(",", request.Headers.GetValues("x-functions-key")));
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Unauthorized));
            }
        }

        [Fact]
        public async Task EachServiceSendsItsOwnKeyAndRecordsARefusalWithNoBody()
        {
            // The static client is kept so the finally block can put it back. Every Hardware in
            // the process sends through this one client.
            var shared = IHardwareService._client;
            var refusing = new Refusing();
            // BaseAddress matches the shared catalogue's, so relative request paths resolve as
            // they do on the usual client.
            IHardwareService._client = new HttpClient(refusing) { BaseAddress = new Uri(SharedServices.Catalogue.BaseUrl) };
            try
            {
                var first = new Hardware(SharedServices.Catalogue.BaseUrl, "first-key").Call<ChimeService>();
                var second = new Hardware(SharedServices.Catalogue.BaseUrl, "second-key").Call<ChimeService>();

                Assert.Equal(401, (await first.GetAllChimesEndpoint()).StatusCode);
                Assert.Equal(401, (await second.GetAllChimeNamesEndpoint()).StatusCode);
                Assert.Equal(401, (await first.GetChimeByFileNameEndpoint("chimes", "ding-dong.wav")).StatusCode);
                // Both services send through the one swapped client, so each key has to travel on
                // its own request. A key stored on the shared client would show up under the other
                // service.
                Assert.Equal(new[] { "first-key", "second-key", "first-key" }, refusing.Keys);
            }
            finally
            {
                // This runs even when an assertion fails, so later tests never inherit the
                // refusing client.
                IHardwareService._client = shared;
            }
        }
    }
}
