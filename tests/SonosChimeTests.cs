using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Newtonsoft.Json.Linq;
using Sellevan.Selvilin.SonosChime.Settings;
using Sellevan.Selvilin.SonosChime.Startup;
using Xunit;
using Action = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace Tests
{
    /// <summary>
    /// The chime driver's jobs, each through the driver as its entry point creates it.
    /// </summary>
    [Collection(SonosChimeCollection.Name)]
    public class SonosChimeTests
    {
        private const string Api = "SELLEVAN.SonosChime/2/";

        [Fact]
        public async Task Start_WritesTheUi_ServesRoutesAndTheSetupApp_NotConnected()
        {
            using (var driver = new SonosChimeDriver("Start"))
            {
                // The status is waited for rather than read at once, so the test does not depend
                // on when the driver sets it.
                driver.WaitForProperty("chimeStatus", "Not connected to Sonos");

                var ui = File.ReadAllText(Path.Combine(driver.DataFolder, "uidefinitions.xml"));
                Assert.Contains("<uidefinitions>", ui);
                // The UI property holds the same text as the file.
                Assert.Equal(ui, driver.Controller.ReadProperties()["extension:uiDefinition"].ToString());

                var version = await driver.Call("GET", Api + "version");
                Assert.Equal(DriverManifest.DriverVersion, (string)version.body["data"]["DriverVersion"]);

                var page = Path.Combine(TestEnvironment.Root, "html/Components/SELLEVAN.SonosChime/index.html");
                // The setup app lands in the shared html folder. The file is waited for until it
                // is non-empty, not just until it exists.
                SonosChimeDriver.WaitUntil(() => File.Exists(page) && new FileInfo(page).Length > 0, "the setup app");
                var served = await TestEnvironment.Processor.GetStringAsync("Components/SELLEVAN.SonosChime/index.html?apiPath=cws/" + driver.InstanceId);
                Assert.Contains("/SELLEVAN.SonosChime/2/", served);
            }
        }

        [Fact]
        public async Task Plays_FromCommandsAndTheLegacyRoute_AreRefusedWithoutALicence()
        {
            using (var driver = new SonosChimeDriver("Plays"))
            {
                // An unlicensed play shows only through the status change.
                driver.Controller.ExecuteCommand("TriggerChime", new DriverEntityValue(1));
                driver.WaitForChange("chimeStatus=Not licensed");

                var legacy = await driver.Call("GET", "SELLEVAN.SonosChime/1/play/3");
                Assert.Equal("fail", (string)legacy.body["status"]);
                Assert.Equal("The Sonos Chime driver is not licensed.", (string)legacy.body["data"]);
            }
        }

        [Fact]
        public async Task UiButton_RunsItsPlayChimeCommand_WhichIsRefusedWithoutALicence()
        {
            using (var driver = new SonosChimeDriver("Button"))
            {
                // One enabled preset gives exactly one button; Single throws on none or on
                // several.
                await driver.Call("PUT", Api + "presets", "[{\"Id\":3,\"Name\":\"Front door\",\"Chime\":\"ding-dong.wav\",\"PlayerIds\":[\"RINCON_KITCHEN01400\"],\"Enabled\":true}]");
                var button = XDocument.Load(Path.Combine(driver.DataFolder, "uidefinitions.xml")).Descendants("button").Single();

                // The command and parameter come from the written UI, so this runs whatever the
                // button is wired to.
                driver.Controller.ExecuteCommand((string)button.Attribute("command"), new DriverEntityValue((string)button.Attribute("parameter")));

                driver.WaitForChange("chimeStatus=Not licensed");
            }
        }

        [Fact]
        public void StopChime_ReportsAChimeThatIsNotPlaying()
        {
            using (var driver = new SonosChimeDriver("Stop"))
            {
                // A stop of a chime that is not playing shows only in the driver's log.
                driver.Controller.ExecuteCommand("StopChime", new DriverEntityValue(1L));

                var log = Path.Combine(TestEnvironment.Root, "user/Data/ThirdParty/SELLEVAN/CHSONOSCHIME/Logs", driver.InstanceId + ".log");
                SonosChimeDriver.WaitUntil(() => ReadShared(log).Contains("StopChime 1: Chime 1 is not playing."), "the stop in the driver's log");
            }
        }

        [Fact]
        public async Task ChimeLevel_SetsTheDefaultVolume_OfItsOwnDriver()
        {
            using (var driver = new SonosChimeDriver("Level"))
            using (var other = new SonosChimeDriver("OtherLevel"))
            {
                driver.Controller.ExecuteCommand("ChimeLevel", new DriverEntityValue(40));
                // The other driver's level must not leak into this driver's volume.
                other.Controller.ExecuteCommand("ChimeLevel", new DriverEntityValue(60));

                Assert.Equal(40, (int)(await driver.Call("GET", Api + "volume")).body["data"]);
                Assert.Equal(40, new SettingsStore("CHSONOSCHIME", driver.InstanceId).Load().Volume);
            }

            // A second driver in the process keeps its own settings, so a restart restores this one's level.
            using (var restarted = new SonosChimeDriver("Level", clearSettings: false))
            {
                Assert.Equal(40, (int)(await restarted.Call("GET", Api + "volume")).body["data"]);
            }
        }

        [Fact]
        public void LicenceStep_AndFinish_AreRefused_WithTheReason()
        {
            using (var driver = new SonosChimeDriver("Licence"))
            {
                // The status item carries the failure reason after the em dash.
                var next = driver.Apply(Action.Next, "Licence", ("LicenceKey", "PERP-1234"));
                Assert.StartsWith("The licence could not be verified.", next.ItemErrors["LicenceKey"]);
                Assert.StartsWith("LicenceStatus=FAILED — ", driver.LastChange("LicenceStatus="));

                // Finish with an empty key is refused, and no key is stored: null, not an empty
                // string.
                var finish = driver.Apply(Action.Finish, "Setup", ("LicenceKey", ""));
                Assert.Equal("Licensing failed — a valid licence is required. No licence key was entered.", finish.ItemErrors["LicenceKey"]);
                Assert.Null(new SettingsStore("CHSONOSCHIME", driver.InstanceId).Load().LicenceKey);
            }
        }

        [Fact]
        public async Task SetupStep_NeedsSonos_ConnectsWithACode_ThenPassesWithoutOne()
        {
            using (var driver = new SonosChimeDriver("Setup"))
            {
                driver.WaitForProperty("chimeStatus", "Not connected to Sonos");
                // Before sign-in the Setup step is refused, and the AuthUrl item points at the
                // Sonos service.
                Assert.StartsWith("Not connected to Sonos yet.", driver.Apply(Action.Next, "Setup").ItemErrors["AuthCode"]);
                Assert.StartsWith("AuthUrl=" + System.Environment.GetEnvironmentVariable("SONOS_API_URL"), driver.LastChange("AuthUrl="));

                // Null errors mean the step was accepted.
                Assert.Null(driver.Apply(Action.Next, "Setup", ("AuthCode", await driver.SonosCode())));
                driver.WaitForProperty("chimeStatus", "Connected to Sonos");
                Assert.Equal("True", driver.Controller.ReadProperties()["onlineIndicator:isOnline"].ToString());

                // Once connected, the step passes without a code.
                Assert.Null(driver.Apply(Action.Next, "Setup"));
            }
        }

        [Fact]
        public async Task AuthRoutes_ReportTakeACodeAndDisconnect()
        {
            using (var driver = new SonosChimeDriver("Auth"))
            {
                Assert.False((bool)(await driver.Call("GET", Api + "auth")).body["data"]["Authorized"]);

                var wrong = await driver.Call("POST", Api + "auth", "{\"Code\":\"wrong\"}");
                Assert.Equal(400, wrong.code);
                Assert.Equal("Sonos refused the sign-in (invalid_grant).", (string)wrong.body["data"]);

                await driver.Connect();
                Assert.True((bool)(await driver.Call("GET", Api + "auth")).body["data"]["Authorized"]);
                // The refresh token is stored on connect and removed on disconnect.
                Assert.True(new SettingsStore("CHSONOSCHIME", driver.InstanceId).Load().Auth.HasRefreshToken);

                var disconnected = await driver.Call("POST", Api + "auth/disconnect");
                Assert.False((bool)disconnected.body["data"]["Authorized"]);
                Assert.False(new SettingsStore("CHSONOSCHIME", driver.InstanceId).Load().Auth.HasRefreshToken);
                driver.WaitForProperty("chimeStatus", "Not connected to Sonos");
            }
        }

        [Fact]
        public async Task Diag_ReportsTheInstance_TheLicence_AndEveryRegisteredRoute()
        {
            using (var driver = new SonosChimeDriver("Diag"))
            {
                var diag = (JObject)(await driver.Call("GET", Api + "diag")).body["data"];

                Assert.Equal(driver.InstanceId, (string)diag["InstanceId"]);
                Assert.False((bool)diag["IsLicensed"]);
                Assert.Equal("no licensing client (driver unlicensed)", (string)diag["ProductMetadata"]);

                var routes = diag["RegisteredRoutes"].Select(route => (string)route).ToList();
                // This is every route the driver registers. Adding or removing one changes the
                // count.
                Assert.Equal(19, routes.Count);
                Assert.Contains(Api + "diag", routes);
                // The v1 play route is registered as a pattern with the named group n.
                Assert.Contains("SELLEVAN.SonosChime/1/play/(?<n>[0-9]+)", routes);
            }
        }

        [Fact]
        public async Task SetupRoutes_AskForSonosFirst_ThenListChimesHouseholdsAndPlayers_AndPreview()
        {
            using (var driver = new SonosChimeDriver("Routes"))
            {
                var early = await driver.Call("GET", Api + "households");
                Assert.Equal("Not connected to Sonos.", (string)early.body["data"]);

                await driver.Connect();

                var chimes = (await driver.Call("GET", Api + "chimes")).body["data"];
                Assert.Contains(chimes, chime => (string)chime["FileName"] == "ding-dong.wav" && !string.IsNullOrEmpty((string)chime["Description"]));

                var households = (await driver.Call("GET", Api + "households")).body["data"];
                Assert.Equal(new[] { "Home", "Office" }, households.Select(h => (string)h["Name"]));

                var players = (await driver.Call("GET", Api + "players?household=Sonos_HH_Home")).body["data"];
                // The Home household has three players, and only the first two support audio
                // clips.
                Assert.Equal(new[] { true, true, false }, players.Select(p => (bool)p["SupportsAudioClip"]));

                var missing = await driver.Call("GET", Api + "players?household=Sonos_HH_Nowhere");
                // An unknown household is a Sonos error (500), unlike a missing query value (400).
                Assert.Equal(500, missing.code);
                Assert.Contains("ERROR_RESOURCE_GONE", (string)missing.body["data"]);

                var preview = await driver.Call("POST", Api + "preview", "{\"Chime\":\"ding-dong.wav\",\"PlayerId\":\"RINCON_KITCHEN01400\",\"Volume\":30}");
                Assert.Equal("success", (string)preview.body["status"]);

                // Volume is optional in a preview.
                var unknown = await driver.Call("POST", Api + "preview", "{\"Chime\":\"no-such.wav\",\"PlayerId\":\"RINCON_KITCHEN01400\"}");
                Assert.Equal("Could not resolve the chime 'no-such.wav'.", (string)unknown.body["data"]);

                var url = (string)(await driver.Call("GET", Api + "chime-url?name=ding-dong.wav")).body["data"];
                // The chime URL is served by the processor itself.
                Assert.Equal("audio/wav", (await TestEnvironment.Processor.GetAsync(url)).Content.Headers.ContentType.MediaType);
            }
        }

        [Fact]
        public async Task Presets_RoundTrip_AreStored_AndOfferedByIdInTheUiAndTheLegacyList()
        {
            using (var driver = new SonosChimeDriver("Presets"))
            {
                var presets = "[{\"Id\":7,\"Name\":\"Front door\",\"Chime\":\"ding-dong.wav\",\"PlayerIds\":[\"RINCON_KITCHEN01400\"],\"Volume\":35,\"Enabled\":true},"
                    + "{\"Id\":2,\"Name\":\"Back door\",\"Chime\":\"single-bell.wav\",\"PlayerIds\":[],\"Enabled\":true}]";

                var saved = await driver.Call("PUT", Api + "presets", presets);
                var read = await driver.Call("GET", Api + "presets");
                // The two bodies are compared as JSON text, so the order is kept: 7 before 2.
                Assert.Equal(saved.body["data"].ToString(), read.body["data"].ToString());
                Assert.Equal(35, new SettingsStore("CHSONOSCHIME", driver.InstanceId).Load().Presets.Single(p => p.Id == 7).Volume);

                var ui = File.ReadAllText(Path.Combine(driver.DataFolder, "uidefinitions.xml"));
                // Preset 2 has no players, so it gets no button and reads "2:False" in the legacy
                // list.
                Assert.Contains("parameter=\"playChime_7\"", ui);
                Assert.DoesNotContain("playChime_2", ui);

                var legacy = (await driver.Call("GET", "SELLEVAN.SonosChime/1/presets")).body["data"];
                Assert.Equal(new[] { "7:True", "2:False" }, legacy.Select(p => p["Number"] + ":" + p["Playable"]));
            }
        }

        /// <summary>
        /// Every custom-audio route goes through one licence guard; one of them stands for all.
        /// </summary>
        [Fact]
        public async Task CustomAudioRoutes_AreRefusedWithoutALicence()
        {
            using (var driver = new SonosChimeDriver("Custom"))
            {
                var answer = await driver.Call("POST", Api + "speech", "{\"Text\":\"Someone is at the door\"}");

                Assert.Equal("fail", (string)answer.body["status"]);
                Assert.StartsWith("Custom chimes and announcements need a licence.", (string)answer.body["data"]);
            }
        }

        [Fact]
        public async Task Restart_RestoresTheSonosConnectionFromStoredTokens()
        {
            using (var driver = new SonosChimeDriver("Restart"))
            {
                // The driver is disposed after connecting, so the next one can only find the
                // tokens in stored settings.
                await driver.Connect();
            }

            using (var restarted = new SonosChimeDriver("Restart", clearSettings: false))
            {
                restarted.WaitForProperty("chimeStatus", "Connected to Sonos");
                Assert.True((bool)(await restarted.Call("GET", Api + "auth")).body["data"]["Authorized"]);
            }
        }

        /// <summary>
        /// The driver's log file is still open for writing.
        /// </summary>
        private static string ReadShared(string path)
        {
            // An empty string while the log does not exist yet keeps WaitUntil polling.
            if (!File.Exists(path)) return "";
            // The driver holds the log open for writing, so without FileShare.ReadWrite this open
            // throws an IOException.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
