using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Newtonsoft.Json.Linq;
using Sellevan.Selvilin.SonosChime;
using Services;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The chime drivers' tests run one at a time, against one Sonos stand-in and the shared
    /// catalogue and custom audio services.
    /// </summary>
    [CollectionDefinition(Name)]
    public class SonosChimeCollection : ICollectionFixture<SonosChimeFixture>
    {
        public const string Name = "Sonos chime";
    }

    public sealed class SonosChimeFixture : IDisposable
    {
        public SonosChimeFixture()
        {
            Sonos = new SonosService(HttpService.FreePort(), Path.Combine(AppContext.BaseDirectory, "Data"));
            Environment.SetEnvironmentVariable("SONOS_API_URL", Sonos.BaseUrl.TrimEnd('/'));

            // Started here, so SELLEVAN_CATALOGUE_URL and SELLEVAN_AUDIO_URL point at them before a driver starts.
            Assert.NotNull(SharedServices.Catalogue);
            Assert.NotNull(SharedServices.CustomAudio);
        }

        public SonosService Sonos { get; }

        public void Dispose()
        {
            Sonos.Dispose();
        }
    }

    /// <summary>
    /// One driver as the host creates it through the entry point, with calls on its CWS routes.
    /// </summary>
    internal sealed class SonosChimeDriver : IDisposable
    {
        private readonly List<string> _changes = new List<string>();

        /// <param name="driverId">Letters and digits only, so the instance id is predictable.</param>
        public SonosChimeDriver(string driverId, bool clearSettings = true)
        {
            InstanceId = "00_CHSONOSCHIME_" + driverId;
            var settingsFile = Path.Combine(TestEnvironment.Root, "user/Data/ThirdParty/SELLEVAN/CHSONOSCHIME", InstanceId, "settings.json");
            if (clearSettings && File.Exists(settingsFile))
            {
                File.Delete(settingsFile);
            }

            DataFolder = Path.Combine(TestEnvironment.Root, "drivers", Guid.NewGuid().ToString("N"));
            Controller = new SonosChimeEntryPoint().CreateDriverControllerInstance(new DriverControllerCreationArgs(driverId, DataFolder));
            Controller.PropertyChanged += (sender, change) => Record(change.Id + "=" + change.Value);
            Controller.ConfigurationValueChanged += (sender, change) => Record(change.Id + "=" + change.Value);
        }

        public string InstanceId { get; }

        public string DataFolder { get; }

        public DriverController Controller { get; }

        /// <summary>
        /// Waits until the property reads the value.
        /// </summary>
        public void WaitForProperty(string id, string value)
        {
            WaitUntil(() => Controller.ReadProperties()[id].ToString() == value, id + " = " + value);
        }

        /// <summary>
        /// Waits until "id=value" has been reported (by a property or a wizard item) count times
        /// since this driver was created.
        /// </summary>
        public void WaitForChange(string change, int count = 1)
        {
            WaitUntil(() => Count(change) >= count, change);
        }

        public int Count(string change)
        {
            lock (_changes) return _changes.Count(c => c == change);
        }

        public string LastChange(string prefix)
        {
            lock (_changes) return _changes.LastOrDefault(c => c.StartsWith(prefix));
        }

        public ConfigurationItemErrors Apply(DataDrivenConfigurationController.ApplyConfigurationAction action, string step, params (string id, string value)[] values)
        {
            return Controller.ApplyConfiguration(action, step, values.ToDictionary(v => v.id, v => (DriverEntityValue?)new DriverEntityValue(v.value)));
        }

        /// <summary>
        /// A route below this driver's controller; the answer's HTTP status and JSend body.
        /// </summary>
        public async Task<(int code, JObject body)> Call(string method, string route, string json = null)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), "cws/" + InstanceId + "/" + route);
            if (json != null)
            {
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }

            var response = await TestEnvironment.Processor.SendAsync(request);
            return ((int)response.StatusCode, JObject.Parse(await response.Content.ReadAsStringAsync()));
        }

        /// <summary>
        /// Signs in at the Sonos stand-in through the driver's own authorize link and returns the
        /// code it hands back to the redirect URI.
        /// </summary>
        public async Task<string> SonosCode()
        {
            var status = await Call("GET", "SELLEVAN.SonosChime/2/auth");
            using (var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                var response = await browser.GetAsync((string)status.body["data"]["AuthorizeUrl"]);
                return Regex.Match(response.Headers.Location.ToString(), "[?&]code=([^&]+)").Groups[1].Value;
            }
        }

        public async Task Connect()
        {
            var answer = await Call("POST", "SELLEVAN.SonosChime/2/auth", "{\"Code\":\"" + await SonosCode() + "\"}");
            Assert.Equal("success", (string)answer.body["status"]);
        }

        public static void WaitUntil(Func<bool> condition, string what)
        {
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                {
                    throw new TimeoutException("Timed out waiting for " + what);
                }

                Thread.Sleep(50);
            }
        }

        private void Record(string change)
        {
            lock (_changes) _changes.Add(change);
        }

        public void Dispose()
        {
            Controller.Dispose();
        }
    }
}
