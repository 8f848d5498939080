using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Connect pushes process-wide log properties (e.g. DriverVersion), so the driver's tests run
    /// apart from the tests that read them, after the tests that share the stand-in unit's fixed ports.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class DriverConnectCollection
    {
        public const string Name = "Driver connect";
    }

    [Collection(DriverConnectCollection.Name)]
    public class GlobalCacheDriverTests : IClassFixture<GlobalCacheUnitFixture>
    {
        /// <summary>
        /// Appended to "cws/{instanceId}" to reach the configurator's routes.
        /// </summary>
        private const string Configurator = "/SELLEVAN.GlobalCacheConfigurator/1/";

        private static async Task<JObject> Send(HttpMethod method, string path, string json = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (json != null)
            {
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }

            var response = await TestEnvironment.Processor.SendAsync(request);
            // Every call in these tests expects 200. Refused plays, for example, still come back
            // as a 200 whose data carries the refusal text.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Connect_starts_the_configurator_under_the_instance_kept_in_settings()
        {
            var driver = new GlobalCacheDriver.GlobalCacheDriver();
            driver.Connect();

            Assert.True(driver.Connected);
            Assert.StartsWith("GC-", driver._instanceId);
            var config = await Send(HttpMethod.Get, "cws/" + driver._instanceId + Configurator + "configurator");
            Assert.Equal("ok", (string)config["status"]);
            Assert.NotEmpty(config["data"]["Commands"]["CommandList"]);

            // The first driver is disposed before a second one connects under the same instance
            // id.
            driver.Dispose();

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
                // The two plays answer with different wording ("Codes" and "Code"), and both are
                // compared exactly.
                Assert.Equal("Licence is not active No Codes Sent.", (string)(await Send(HttpMethod.Post, route + "commandplay/1"))["data"]);
                Assert.Equal("Licence is not active No Code Sent.", (string)(await Send(HttpMethod.Post, route + "commandeventplay/1/1"))["data"]);
                // Five rounds 200 ms apart check that the refusal still holds after the licence
                // check has finished.
                await Task.Delay(200);
            }

            driver.Dispose();
        }

        [Fact]
        public async Task The_configurators_events_reach_the_drivers_log_and_the_licence_key_attribute_is_added_again_after_the_check()
        {
            var console = new StringWriter();
            // The driver writes from other threads. Printed locks the same object that the
            // synchronized writer's methods lock, so a read never overlaps a write.
            var output = TextWriter.Synchronized(console);
            var original = Console.Out;
            Console.SetOut(output);
            string Printed() { lock (output) return console.ToString(); }
            var driver = new GlobalCacheDriver.GlobalCacheDriver();
            try
            {
                driver.Connect();
                Match removed = null;
                // Captures the name of the attribute the licence check removed, along with where
                // that line was printed.
                SonosChimeDriver.WaitUntil(() => (removed = Regex.Match(Printed(), @"\[GlobalCacheDriver\] User attribute (\S+) removed")).Success, "the licence check");
                // The search starts at the removal, so the re-added attribute must be printed
                // after it.
                SonosChimeDriver.WaitUntil(() => Printed().IndexOf("[GlobalCacheDriver] User attribute " + removed.Groups[1].Value + " (DeviceId, String)", removed.Index) > 0, "the licence key attribute");

                await Send(HttpMethod.Post, "cws/" + driver._instanceId + Configurator + "newdevice", "{\"IpAddress\":\"127.0.0.1\",\"ConfigURL\":\"http://127.0.0.1\"}");

                Assert.Contains("[GlobalCacheDriver] Global Cache unit 127.0.0.1 port 1", Printed());
                Assert.Contains("[GlobalCacheDriver] Global Cache unit online: True", Printed());
            }
            finally
            {
                // Console.Out is process-wide, so it is restored even if an assertion fails.
                Console.SetOut(original);
                driver.Dispose();
            }
        }
    }
}
