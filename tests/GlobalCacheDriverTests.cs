using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Connect pushes process-wide log properties (e.g. DriverVersion), so the driver's tests run
    /// apart from the tests that read them.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class DriverConnectCollection
    {
        public const string Name = "Driver connect";
    }

    [Collection(DriverConnectCollection.Name)]
    public class GlobalCacheDriverTests
    {
        private const string Configurator = "/SELLEVAN.GlobalCacheConfigurator/1/";

        private static async Task<JObject> Send(HttpMethod method, string path)
        {
            var response = await TestEnvironment.Processor.SendAsync(new HttpRequestMessage(method, path));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Connect_starts_the_configurator_under_the_instance_kept_in_settings_and_Dispose_disconnects()
        {
            var driver = new GlobalCacheDriver.GlobalCacheDriver();
            driver.Connect();

            Assert.True(driver.Connected);
            Assert.StartsWith("GC-", driver._instanceId);
            var config = await Send(HttpMethod.Get, "cws/" + driver._instanceId + Configurator + "configurator");
            Assert.Equal("ok", (string)config["status"]);
            Assert.NotEmpty(config["data"]["Commands"]["CommandList"]);

            driver.Dispose();
            Assert.False(driver.Connected);

            // The host creates the driver again after a restart; the instance id comes back from its settings.
            var restarted = new GlobalCacheDriver.GlobalCacheDriver();
            restarted.Connect();
            Assert.Equal(driver._instanceId, restarted._instanceId);
            restarted.Dispose();
        }

        [Fact]
        public async Task Plays_answer_that_the_licence_is_not_active_while_the_licence_check_refuses()
        {
            var driver = new GlobalCacheDriver.GlobalCacheDriver();
            driver.Connect();
            var route = "cws/" + driver._instanceId + Configurator + "codeset/";

            // The check runs beside Connect and is refused within moments; the plays stay refused.
            for (var i = 0; i < 5; i++)
            {
                Assert.Equal("Licence is not active No Codes Sent.", (string)(await Send(HttpMethod.Post, route + "commandplay/1"))["data"]);
                Assert.Equal("Licence is not active No Code Sent.", (string)(await Send(HttpMethod.Post, route + "commandeventplay/1/1"))["data"]);
                await Task.Delay(200);
            }

            driver.Dispose();
        }
    }
}
