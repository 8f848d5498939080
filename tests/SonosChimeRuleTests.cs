using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Sellevan.Selvilin.SonosChime.Settings;
using Sellevan.SonosChime.Hardware;
using Sellevan.SonosChime.Hardware.Models;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The rules the chime driver's jobs rest on.
    /// </summary>
    [Collection(SonosChimeCollection.Name)]
    public class SonosChimeRuleTests
    {
        private const string Api = "SELLEVAN.SonosChime/2/";

        [Fact]
        public async Task InstanceIds_AreSanitised_AndUniqueInTheProcess_UntilReleased()
        {
            // This is the driver's sanitised form of DriverId, as the diag route reports it.
            const string Id = "00_CHSONOSCHIME_FrontDoor-Chime2";
            const string DriverId = "Front Door-Chime #2 (hall)";

            // This driver is not in a using block, so it can be released partway through the test.
            var first = new SonosChimeDriver(DriverId);
            using (var second = new SonosChimeDriver(DriverId))
            {
                // Ids are given literally here because driver.InstanceId is built from the raw
                // DriverId and does not match the sanitised one.
                Assert.Equal(Id, await DiagInstanceId(Id));
                // A second live driver with the same id gets the suffix "_2".
                Assert.Equal(Id + "_2", await DiagInstanceId(Id + "_2"));

                first.Dispose();
                using (var third = new SonosChimeDriver(DriverId))
                {
                    // Once the first driver is released, its unsuffixed id is free again.
                    Assert.Equal(Id, await DiagInstanceId(Id));
                }
            }
        }

        /// <summary>
        /// The volume is kept within 1..100: 0 becomes 1 and 150 becomes 100.
        /// </summary>
        [Theory]
        [InlineData(0, 1)]
        [InlineData(150, 100)]
        public async Task Volume_IsClampedAndStored(int sent, int kept)
        {
            using (var driver = new SonosChimeDriver("Volume"))
            {
                var answer = await driver.Call("PUT", Api + "volume", "{\"Volume\":" + sent + "}");

                Assert.Equal(kept, (int)answer.body["data"]);
                Assert.Equal(kept, new SettingsStore("CHSONOSCHIME", driver.InstanceId).Load().Volume);
            }
        }

        /// <summary>
        /// The household key matches whatever its case, other parameters are ignored, and %5F
        /// decodes to "_". An empty value, a value containing "=", or no household at all gives
        /// 400.
        /// </summary>
        [Theory]
        [InlineData("players?x=1&HOUSEHOLD=Sonos%5FHH%5FHome", 200)]
        [InlineData("players?household=", 400)]
        [InlineData("players?household=a=b", 400)]
        [InlineData("players", 400)]
        public async Task PlayersRoute_ReadsTheHouseholdFromTheQuery(string route, int code)
        {
            using (var driver = new SonosChimeDriver("Query"))
            {
                // The driver is signed in first, so only the query decides the status.
                await driver.Connect();

                Assert.Equal(code, (await driver.Call("GET", Api + route)).code);
            }
        }

        /// <summary>
        /// "catalogue" is a marker meaning a URL under the catalogue's files path, not a literal
        /// value.
        /// </summary>
        [Theory]
        [InlineData("ding-dong.wav", "catalogue")]
        [InlineData("custom:2", "https://stored.example/custom:2")]
        [InlineData("url:https://audio.example/a.mp3", "https://audio.example/a.mp3")]
        [InlineData("no-such.wav", null)]
        [InlineData("", null)]
        public async Task ChimeUrl_ComesFromTheCatalogue_TheStoredChimes_OrTheUrlValue(string chime, string expected)
        {
            var catalogue = new ChimeCatalogue(SharedServices.Catalogue.BaseUrl, "key", null, id => "https://stored.example/" + id);

            var url = await catalogue.GetChimeUrlAsync(chime);

            if (expected == "catalogue")
                Assert.Matches("^" + Regex.Escape(SharedServices.Catalogue.BaseUrl) + "files/.+/ding-dong\\.wav$", url);
            else
                Assert.Equal(expected, url);
        }

        [Fact]
        public async Task Player_PlaysAPresetOnItsPlayers_AndStopsIt_Once()
        {
            using (var sonos = new SonosChimeClient("client", "secret", "https://redirect.example/", null))
            {
                Assert.True((await sonos.AuthorizeAsync(await Code(sonos))).Success);
                var player = new ChimePlayer(sonos, new ChimeCatalogue(SharedServices.Catalogue.BaseUrl, "key", null, id => null), null) { Volume = 20 };
                var preset = new ChimePreset
                {
                    Id = 4,
                    Chime = "ding-dong.wav",
                    PlayerIds = new List<string> { "RINCON_KITCHEN01400", "RINCON_HALLWAY01400" },
                    Enabled = true,
                    RepeatEnabled = true,
                    RepeatCount = 3,
                    RepeatDelaySeconds = 30
                };

                Assert.True((await player.PlayAsync(preset)).Success);
                // A preset stops once; a second stop reports that it is not playing.
                Assert.True(player.Stop(4).Success);
                Assert.Equal("Chime 4 is not playing.", player.Stop(4).Message);

                preset.PlayerIds = new List<string> { "RINCON_NOWHERE" };
                // An unknown player gives back Sonos's own error code in the message.
                Assert.Contains("ERROR_RESOURCE_GONE", (await player.PlayAsync(preset)).Message);
            }
        }

        [Fact]
        public async Task SonosClient_RefusesControlCallsBeforeSignIn()
        {
            using (var sonos = new SonosChimeClient("client", "secret", "https://redirect.example/", null))
            {
                // Control calls before sign-in throw rather than return a failed result.
                await Assert.ThrowsAsync<InvalidOperationException>(() => sonos.GetHouseholdsAsync());
            }
        }

        private static async Task<string> DiagInstanceId(string instanceId)
        {
            var diag = await TestEnvironment.Processor.GetStringAsync("cws/" + instanceId + "/" + Api + "diag");
            return (string)Newtonsoft.Json.Linq.JObject.Parse(diag)["data"]["InstanceId"];
        }

        private static async Task<string> Code(SonosChimeClient sonos)
        {
            using (var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                var response = await browser.GetAsync(sonos.GetAuthorizeUrl());
                return Regex.Match(response.Headers.Location.ToString(), "[?&]code=([^&]+)").Groups[1].Value;
            }
        }
    }
}
