using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using GlobalCacheConfigurator;
using Newtonsoft.Json.Linq;
using Sellevan.Core.Utils;
using Sellevan.Crestron.Cws;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One configurator on the stand-in processor, reached over HTTP as its page reaches it.
    /// </summary>
    public sealed class ConfiguratorHost : IDisposable
    {
        /// <summary>
        /// Percent-encoded because the offline brand name holds a colon and a space. It serves as
        /// codeset, brand and model segment alike.
        /// </summary>
        public const string Sony = "Sony%3A%20SELLEVAN";

        private readonly CwsController _cws;

        /// <summary>
        /// Passing an earlier host's StorageId lets this host read what that one saved. Otherwise
        /// the fresh instance name is used, so tests share no stored commands.
        /// </summary>
        public ConfiguratorHost(string storageId = null)
        {
            // Reading the property runs SharedServices' static setup before the entry point is
            // built. The string itself is discarded.
            SharedServices.IrDatabase.ToString();
            // A unique instance name gives each host its own route, so hosts running side by side
            // do not collide.
            var instance = "gc" + Guid.NewGuid().ToString("N");
            StorageId = storageId ?? instance;
            _cws = new CwsController(instance, CwsControllerTests.Log());
            var web = Path.Combine(TestEnvironment.Root, "html");
            Entrypoint = new Entrypoint(CwsControllerTests.Log(), _cws, IPAddress.Loopback, new SellevanHttpClient(), StorageId, "1", web, web,
                Path.Combine(TestEnvironment.Root, "user", "GlobalCacheConfigurator"),
                new List<GcConfiguratorCommands>
                {
                    new GcConfiguratorCommands { Id = 1, Name = "Power On", Alias = "POWER ON" },
                    new GcConfiguratorCommands { Id = 2, Name = "Power Off", Alias = "POWER OFF,POWER TOGGLE" },
                    new GcConfiguratorCommands { Id = 3, Name = "Mute" }
                });
            _cws.Start();
            // Every call is relative to this prefix, which ends in the same "1" given to the entry
            // point.
            Route = "cws/" + instance + "/SELLEVAN.GlobalCacheConfigurator/1/";
        }

        public Entrypoint Entrypoint { get; }

        public string StorageId { get; }

        public string Route { get; }

        /// <summary>
        /// The body is parsed before the status is checked, so a reply that is not JSON fails in
        /// parsing. Refusals arrive as a string in "data", which is why tests compare strings.
        /// </summary>
        public async Task<JToken> Call(HttpMethod method, string route, object body = null, HttpStatusCode expected = HttpStatusCode.OK)
        {
            var request = new HttpRequestMessage(method, Route + route)
            {
                Content = new StringContent(body == null ? "" : body as string ?? JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json")
            };
            var response = await TestEnvironment.Processor.SendAsync(request);
            var answer = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal(expected, response.StatusCode);
            return answer["data"];
        }

        public Task<JToken> Get(string route)
        {
            return Call(HttpMethod.Get, route);
        }

        public Task<JToken> Post(string route, object body = null)
        {
            return Call(HttpMethod.Post, route, body);
        }

        public async Task<JArray> Commands()
        {
            return (JArray)(await Get("codeset/commands"))["CommandList"];
        }

        public async Task<JObject> Command(string name)
        {
            // Single fails when no command, or more than one, has this name.
            return (JObject)(await Commands()).Single(c => (string)c["Name"] == name);
        }

        public static string[] Functions(JToken command)
        {
            return command["Events"].Select(e => (string)e["IrFunction"]).ToArray();
        }

        public void Dispose()
        {
            _cws.Stop();
        }
    }

    public class ConfiguratorTests
    {
        [Fact]
        public async Task Starts_with_the_callers_and_the_SetChannel_commands_and_keeps_them_in_storage()
        {
            using (var host = new ConfiguratorHost())
            {
                var names = (await host.Commands()).Select(c => (string)c["Name"]).ToArray();
                Assert.Equal(new[] { "Power On", "Power Off", "Mute", "SetChannel: Before" }, names.Take(4));
                // Digits 0 to 9 sit at indexes 4 to 13, followed by Between and After, giving 16
                // commands in all.
                Assert.Equal(new[] { "SetChannel: 0", "SetChannel: 9", "SetChannel: Between", "SetChannel: After" }, names.Where((n, i) => i == 4 || i > 12));

                await host.Post("codeset/" + ConfiguratorHost.Sony + "/" + ConfiguratorHost.Sony + "/TV/" + ConfiguratorHost.Sony);
                var mute = await host.Command("Mute");
                await host.Call(HttpMethod.Delete, "codeset/commands/" + mute["Id"] + "/" + mute["Events"][0]["Id"]);
                // Deleting Mute's event changes only the working list. The persistent copy keeps
                // MUTE until save.
                var persistent = await host.Get("codeset/commandspersistant");
                Assert.Equal(new[] { "MUTE" }, ConfiguratorHost.Functions(persistent["CommandList"].Single(c => (string)c["Name"] == "Mute")));

                Assert.Equal("Success Saved to persistent Storage", (string)await host.Post("codeset/save"));
                persistent = await host.Get("codeset/commandspersistant");
                Assert.Empty(ConfiguratorHost.Functions(persistent["CommandList"].Single(c => (string)c["Name"] == "Mute")));

                // A new host on the same storage id loads what was saved, so Mute stays empty and
                // 8 codes come back.
                using (var restarted = new ConfiguratorHost(host.StorageId))
                {
                    Assert.Equal(new[] { "POWER ON" }, ConfiguratorHost.Functions(await restarted.Command("Power On")));
                    Assert.Empty(ConfiguratorHost.Functions(await restarted.Command("Mute")));
                    Assert.Equal(8, (await restarted.Get("codeset/getcodes")).Count());
                }
            }
        }

        [Fact]
        public async Task Brands_types_and_models_come_from_the_IR_database_and_the_offline_sets()
        {
            using (var host = new ConfiguratorHost())
            {
                // The offline sets are merged among the database brands, and all are sorted by
                // name.
                Assert.Equal(new[] { "LG", "Panasonic: SELLEVAN", "Philips", "Samsung: SELLEVAN", "Sharp", "Sony", "Sony: SELLEVAN" },
                    (await host.Get("brands")).Select(b => (string)b["Name"]));
                Assert.Equal("Projector", (string)(await host.Get("type/Sharp"))[0]["Type"]);
                Assert.Equal("C3001", (string)(await host.Get("model/Sharp/Projector"))[0]["Id"]);
                // A refusal comes back as data with status 200, because Get expects OK.
                Assert.Equal("IrDB Type Requested and IrDB not responding", (string)await host.Get("model/Sharp/TV"));
                Assert.Equal("TV", (string)(await host.Get("type/" + ConfiguratorHost.Sony))[0]["Type"]);
                Assert.Equal("Sony: SELLEVAN", (string)(await host.Get("model/" + ConfiguratorHost.Sony + "/TV"))[0]["Id"]);
            }
        }

        [Fact]
        public async Task Applying_an_offline_codeset_gives_each_command_the_first_function_its_name_or_alias_matches()
        {
            using (var host = new ConfiguratorHost())
            {
                var applied = await host.Post("codeset/Samsung%3A%20SELLEVAN/Samsung%3A%20SELLEVAN/TV/Samsung%3A%20SELLEVAN");
                // Applying returns the set's codes in their own order, Delay included, and
                // getcodes then returns the same list.
                Assert.Equal(new[] { "Delay", "POWER ON", "POWER OFF", "POWER TOGGLE", "VOLUME UP", "VOLUME DOWN", "MUTE" }, applied.Select(c => (string)c["Function"]));
                Assert.Equal(applied.ToString(), (await host.Get("codeset/getcodes")).ToString());

                var commands = await host.Commands();
                // Each caller's command takes the first function its name or alias matches. Power
                // Off takes POWER OFF ahead of POWER TOGGLE. The SetChannel commands stay empty
                // because this set has no digits.
                Assert.Equal(new[] { "POWER ON" }, ConfiguratorHost.Functions(commands[0]));
                Assert.Equal(new[] { "POWER OFF" }, ConfiguratorHost.Functions(commands[1]));
                Assert.Equal(new[] { "MUTE" }, ConfiguratorHost.Functions(commands[2]));
                Assert.StartsWith("sendir,1:1,1,38000,1,1,171,171,", (string)commands[2]["Events"][0]["data"]["Code1"]);
                Assert.All(commands.Skip(3), c => Assert.Empty(c["Events"]));
            }
        }

        [Fact]
        public async Task Applying_an_IR_database_codeset_fills_the_SetChannel_commands_by_their_aliases()
        {
            using (var host = new ConfiguratorHost())
            {
                var applied = await host.Post("codeset/C1001/LG/TV/55UN7300");
                Assert.Equal(15, applied.Count());

                var commands = await host.Commands();
                // SetChannel commands match by alias: each digit takes DIGIT n, and After takes
                // ENTER. Mute stays empty because this set has no MUTE.
                Assert.Equal(new[] { "DIGIT 0" }, ConfiguratorHost.Functions(commands.Single(c => (string)c["Name"] == "SetChannel: 0")));
                Assert.Equal(new[] { "DIGIT 7" }, ConfiguratorHost.Functions(commands.Single(c => (string)c["Name"] == "SetChannel: 7")));
                Assert.Equal(new[] { "ENTER" }, ConfiguratorHost.Functions(commands.Single(c => (string)c["Name"] == "SetChannel: After")));
                Assert.Empty(ConfiguratorHost.Functions(commands.Single(c => (string)c["Name"] == "Mute")));

                // A set of 10 or more codes is tested by its power and volume codes only.
                var test = await host.Get("codeset/tests/C1001");
                Assert.Equal(new[] { "POWER ON", "POWER OFF", "VOLUME UP" }, ConfiguratorHost.Functions(test["CommandList"][0]));
                test = await host.Get("codeset/tests/" + ConfiguratorHost.Sony);
                // The offline set has only 8 codes, fewer than 10, so its test is not cut down to
                // power and volume codes.
                Assert.Equal(7, test["CommandList"][0]["Events"].Count());

                // An unknown codeset id gives this refusal with status 200.
                Assert.Equal("Error Getting Codeset From Online Database", (string)await host.Post("codeset/C9999/LG/TV/None"));
            }
        }

        [Fact]
        public async Task Events_of_a_command_can_be_added_read_changed_and_deleted()
        {
            using (var host = new ConfiguratorHost())
            {
                var mute = await host.Command("Mute");
                var add = "codeset/commands/" + mute["Id"] + "/Add/Event";
                // Adding an event is refused before any codeset is applied, and also for a
                // function the applied set lacks.
                Assert.Equal("Codeset must be set before adding events", (string)await host.Call(HttpMethod.Put, add, new { IrFunction = "MUTE" }));
                await host.Post("codeset/" + ConfiguratorHost.Sony + "/" + ConfiguratorHost.Sony + "/TV/" + ConfiguratorHost.Sony);
                Assert.Equal("IrFunction not found in current codeset", (string)await host.Call(HttpMethod.Put, add, new { IrFunction = "EJECT" }));

                var added = await host.Call(HttpMethod.Put, add, new { IrFunction = "VOLUME UP", MsDelay = 200 });
                // A new event takes the order after the existing ones. Mute already has one event,
                // so this one is 2.
                Assert.Equal(2, (int)added["Order"]);
                var eventRoute = "codeset/commands/" + mute["Id"] + "/" + added["Id"];
                // GET on an event's route returns all of the command's events, the same as the
                // command's own route.
                Assert.Equal(new[] { "MUTE", "VOLUME UP" }, (await host.Get(eventRoute)).Select(e => (string)e["IrFunction"]));
                Assert.Equal(new[] { "MUTE", "VOLUME UP" }, (await host.Get("codeset/commands/" + mute["Id"])).Select(e => (string)e["IrFunction"]));

                var changed = await host.Call(HttpMethod.Patch, eventRoute, new { IrFunction = "VOLUME DOWN", Repeat = 3 });
                Assert.Equal("VOLUME DOWN", (string)changed["IrFunction"]);
                Assert.Equal(3, (int)changed["Repeat"]);
                // The new function takes its code from the set, and Repeat is written into the
                // code itself, after the 40000.
                Assert.Contains(",40000,3,1,96,24,", (string)changed["data"]["Code1"]);

                Assert.Equal("Event Deleted", (string)await host.Call(HttpMethod.Delete, eventRoute));
                Assert.Equal("Command or Event not found", (string)await host.Call(HttpMethod.Delete, eventRoute));
                Assert.Equal(new[] { "MUTE" }, ConfiguratorHost.Functions(await host.Command("Mute")));

                // POST replaces the command's events, each taking its code from the code set.
                var replaced = await host.Post("codeset/commands/" + mute["Id"], new[] { new { IrFunction = "POWER ON", Order = 1 }, new { IrFunction = "INPUT HDMI 1", Order = 2 } });
                Assert.Equal(new[] { "POWER ON", "INPUT HDMI 1" }, ConfiguratorHost.Functions(replaced));
                // INPUT HDMI 1 matches no caller command, yet it still takes its code from the
                // set.
                Assert.NotNull(replaced["Events"][1]["data"]["Code1"]);
            }
        }

        /// <summary>
        /// Power On holds POWER ON, MUTE and VOLUME UP at orders 1 to 3. A patch whose orders
        /// repeat or are zero is refused. A lone move onto an order another event holds, or past 3,
        /// is refused. Swapping the first two succeeds, and the answer keeps list order: 2, 1, 3.
        /// </summary>
        [Theory]
        [InlineData(1, 1, "Order field must be unique and non-zero for all elements")]
        [InlineData(0, 2, "Order field must be unique and non-zero for all elements")]
        [InlineData(3, 0, "Order is included in another existing element")]
        [InlineData(4, 0, "Order is outwith exsisting Range")]
        [InlineData(2, 1, null)]
        public async Task Patching_a_commands_events_checks_their_order(int firstOrder, int secondOrder, string refusal)
        {
            using (var host = new ConfiguratorHost())
            {
                await host.Post("codeset/" + ConfiguratorHost.Sony + "/" + ConfiguratorHost.Sony + "/TV/" + ConfiguratorHost.Sony);
                var power = await host.Command("Power On");
                var route = "codeset/commands/" + power["Id"];
                await host.Call(HttpMethod.Put, route + "/Add/Event", new { IrFunction = "MUTE" });
                await host.Call(HttpMethod.Put, route + "/Add/Event", new { IrFunction = "VOLUME UP" });
                var events = (await host.Command("Power On"))["Events"];

                var patch = new List<object> { new { Id = (string)events[0]["Id"], Order = firstOrder } };
                // A second order of 0 means the patch names only the first event.
                if (secondOrder != 0)
                {
                    patch.Add(new { Id = (string)events[1]["Id"], Order = secondOrder });
                }

                var answer = await host.Call(HttpMethod.Patch, route, patch);
                if (refusal != null)
                {
                    Assert.Equal(refusal, (string)answer);
                    return;
                }

                Assert.Equal(new[] { 2, 1, 3 }, answer.Select(e => (int)e["Order"]));
            }
        }

        [Fact]
        public async Task Commands_can_be_replaced_in_bulk()
        {
            using (var host = new ConfiguratorHost())
            {
                // An empty body is refused with 400 and leaves the commands unchanged.
                await host.Call(HttpMethod.Patch, "codeset/commands", "", HttpStatusCode.BadRequest);
                Assert.Equal("Power On", (string)(await host.Commands())[0]["Name"]);
                // The replacement drops every earlier command, SetChannel ones included. Its Alias
                // is used when a set is applied later.
                var replaced = await host.Call(HttpMethod.Patch, "codeset/commands", new { CommandList = new[] { new { Id = "a", Name = "Input 1", Alias = "INPUT HDMI 1", Order = 1, Events = new object[0] } } });
                Assert.Equal("Input 1", (string)replaced["CommandList"].Single()["Name"]);
                await host.Post("codeset/" + ConfiguratorHost.Sony + "/" + ConfiguratorHost.Sony + "/TV/" + ConfiguratorHost.Sony);
                Assert.Equal(new[] { "INPUT HDMI 1" }, ConfiguratorHost.Functions((await host.Commands()).Single()));
            }
        }

        [Theory]
        [InlineData("configurator")]
        [InlineData("commands")]
        public async Task A_backup_restores_into_another_configurator(string route)
        {
            using (var source = new ConfiguratorHost())
            using (var target = new ConfiguratorHost())
            {
                await source.Post("codeset/" + ConfiguratorHost.Sony + "/" + ConfiguratorHost.Sony + "/TV/" + ConfiguratorHost.Sony);
                var mute = await source.Command("Mute");
                await source.Call(HttpMethod.Put, "codeset/commands/" + mute["Id"] + "/Add/Event", new { IrFunction = "POWER OFF" });
                var backup = await source.Get(route);

                // Both backup routes refuse a Commands value that is not a list and a file with no
                // command list. A valid backup then restores events, codes and command count.
                Assert.StartsWith("Restore File no", (string)await target.Post(route, "{\"Commands\": 5}"));
                Assert.Equal("Restore Failed : Command List Missing in your configuration", (string)await target.Post(route, "{}"));
                await target.Post(route, backup.ToString());

                Assert.Equal(new[] { "MUTE", "POWER OFF" }, ConfiguratorHost.Functions(await target.Command("Mute")));
                Assert.Equal(new[] { "POWER ON" }, ConfiguratorHost.Functions(await target.Command("Power On")));
                Assert.Equal((await source.Get("codeset/getcodes")).ToString(), (await target.Get("codeset/getcodes")).ToString());
                Assert.Equal((await source.Commands()).Count, (await target.Commands()).Count);
            }
        }

        [Fact]
        public async Task An_uploaded_codeset_is_offered_as_a_custom_brand_and_can_be_applied()
        {
            using (var host = new ConfiguratorHost())
            {
                Assert.Equal("Custom Codeset is Null you Must upload a Codeset Before applying it", (string)await host.Post("codeset/CUSTOM/CUSTOM%3ACustomBrand/TV/CUSTOM"));
                var sample = await host.Get("codeset/sample");
                Assert.Equal("CustomBrand", (string)sample["Brand"]);
                // The sample's second code is renamed MUTE, so Mute has a function to match once
                // the set is applied.
                sample["codeset"][1]["Function"] = "MUTE";
                await host.Post("codeset/upload", sample.ToString());

                // An uploaded set is listed as CUSTOM: plus its brand and sorts ahead of the
                // database brands.
                Assert.Equal("CUSTOM:CustomBrand", (string)(await host.Get("brands"))[0]["Name"]);
                Assert.Equal("TV", (string)(await host.Get("type/CUSTOM%3ACustomBrand"))[0]["Type"]);
                Assert.Equal("CUSTOM", (string)(await host.Get("model/CUSTOM%3ACustomBrand/TV"))[0]["Name"]);
                Assert.Equal(new[] { "POWER ON", "MUTE" }, ConfiguratorHost.Functions((await host.Get("codeset/tests/CUSTOM"))["CommandList"][0]));

                await host.Post("codeset/CUSTOM/CUSTOM%3ACustomBrand/TV/CUSTOM");
                Assert.Equal(new[] { "MUTE" }, ConfiguratorHost.Functions(await host.Command("Mute")));
            }
        }

        [Fact]
        public async Task Plays_are_refused_while_the_licence_is_not_active()
        {
            using (var host = new ConfiguratorHost())
            {
                var power = await host.Command("Power On");
                // Both plays are refused while the licence is off, each with its own wording. The
                // licence is checked before the device, so with it on, the missing device is
                // reported.
                Assert.Equal("Licence is not active No Codes Sent.", (string)await host.Post("codeset/commandplay/" + power["Id"]));
                Assert.Equal("Licence is not active No Code Sent.", (string)await host.Post("codeset/commandeventplay/" + power["Id"] + "/x"));

                host.Entrypoint.SetLicence(true);
                Assert.Equal("Device is not set", (string)await host.Post("codeset/commandplay/" + power["Id"]));
            }
        }

        [Fact]
        public async Task Test_connection_pings_the_address()
        {
            using (var host = new ConfiguratorHost())
            {
                // True for an address that replies. An empty address is refused with status 200,
                // and GET is not allowed.
                Assert.True((bool)await host.Post("testconnection", new { IpAddress = "127.0.0.1" }));
                Assert.Equal("Ip Address not correctly formed", (string)await host.Post("testconnection", new { IpAddress = "" }));
                await host.Call(HttpMethod.Get, "testconnection", null, HttpStatusCode.MethodNotAllowed);
            }
        }

        [Fact]
        public async Task Public_calls_report_the_setup_and_match_commands_by_name_or_alias()
        {
            using (var host = new ConfiguratorHost())
            {
                var setups = new List<ConfiguratorEventArgs>();
                var commands = new List<CommandEventArgs>();
                host.Entrypoint.SetupEvent += (s, e) => setups.Add(e);
                host.Entrypoint.CommandEvent += (s, e) => commands.Add(e);

                await host.Post("codeset/" + ConfiguratorHost.Sony + "/" + ConfiguratorHost.Sony + "/TV/" + ConfiguratorHost.Sony);
                Assert.Equal("Sony: SELLEVAN", setups.Last().Brand);
                // Applying a set raises a command event for each command, carrying its event
                // count.
                Assert.Contains(commands, c => c.CommandName == "Power On" && c.HasEvents && c.Count == 1);

                commands.Clear();
                // GetInfo raises a setup event and one command event for each of the 16 commands.
                host.Entrypoint.GetInfo();
                Assert.Equal("TV", setups.Last().Type);
                Assert.Equal(16, commands.Count);

                // True only for a known command name or alias, matched regardless of case, as
                // "power toggle" shows later.
                Assert.True(host.Entrypoint.AttemptCommand("Mute"));
                Assert.False(host.Entrypoint.AttemptCommand("EJECT"));
            }
        }

        [Fact]
        public async Task The_web_page_is_installed_and_served_by_the_processor()
        {
            using (var host = new ConfiguratorHost())
            {
                var page = "Components/SELLEVAN.GlobalCacheConfigurator/index.html";
                // The page is installed in the background, so this waits up to 50 × 100 ms = 5 s
                // for it to appear.
                for (var i = 0; i < 50 && !File.Exists(Path.Combine(TestEnvironment.Root, "html", page)); i++)
                {
                    await Task.Delay(100);
                }

                var response = await TestEnvironment.Processor.GetAsync(page + "?apiPath=/cws/x/&componentInstanceID=1");
                Assert.Equal("text/html", response.Content.Headers.ContentType.MediaType);
                Assert.Contains("SELLEVAN.GlobalCacheConfigurator/", await response.Content.ReadAsStringAsync());
                Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(TestEnvironment.Root, "html", "Components", "SELLEVAN.GlobalCacheConfigurator", "version.txt")).Trim());
                Assert.True(File.Exists(Path.Combine(TestEnvironment.Root, "html", "assets", "SELLEVAN.GlobalCacheConfigurator", "icon.svg")));
            }
        }
    }

    [Collection(GlobalCacheUnitCollection.Name)]
    public class ConfiguratorDeviceTests
    {
        private readonly GlobalCacheUnitFixture _unit;

        public ConfiguratorDeviceTests(GlobalCacheUnitFixture unit)
        {
            _unit = unit;
            while (_unit.Unit.Received.TryDequeue(out _))
            {
            }
        }

        /// <summary>
        /// Waits up to tries × 100 ms (5 s by default) for count lines, then drains and returns all
        /// lines received. The result may hold more or fewer than count, so callers check the
        /// length.
        /// </summary>
        private async Task<string[]> Received(int count, int tries = 50)
        {
            for (var i = 0; i < tries && _unit.Unit.Received.Count < count; i++)
            {
                await Task.Delay(100);
            }

            var lines = new List<string>();
            while (_unit.Unit.Received.TryDequeue(out var line))
            {
                lines.Add(line);
            }

            return lines.ToArray();
        }

        [Fact]
        public async Task Discovery_finds_the_unit_and_it_can_be_made_the_current_device()
        {
            using (var host = new ConfiguratorHost())
            {
                var online = new List<bool>();
                host.Entrypoint.ConnectedEvent += (s, e) => online.Add(e.Online);

                var unit = (await host.Get("getdevices")).Single();
                Assert.Equal("iTachIP2IR", (string)unit["Model"]);
                Assert.Equal("127.0.0.1", (string)unit["IpAddress"]);

                await host.Post("currentdevice", unit);
                Assert.Equal("GlobalCache_000C1E067482", (string)(await host.Get("currentdevice"))["DeviceInfo"]["UUID"]);
                // Making the unit current raises exactly one online event.
                Assert.Equal(new[] { true }, online);
            }
        }

        [Fact]
        public async Task A_unit_set_by_address_plays_tests_commands_and_stops_on_its_port()
        {
            using (var host = new ConfiguratorHost())
            {
                var devices = new List<DeviceEventArgs>();
                host.Entrypoint.DeviceEvent += (s, e) => devices.Add(e);
                // A port can be set only once a device exists. A new device starts on port 1, as
                // the two device events show.
                Assert.Equal("Device Not Set", (string)await host.Post("currentdevice/port/2"));

                await host.Post("newdevice", new { IpAddress = "127.0.0.1", ConfigURL = "http://127.0.0.1" });
                Assert.Equal("Port Set", (string)await host.Post("currentdevice/port/2"));
                Assert.Equal(2, (int)(await host.Get("currentdevice"))["Port"]);
                Assert.Equal(new short[] { 1, 2 }, devices.Select(d => d.CurrentDevice.Port));

                await host.Post("codeset/" + ConfiguratorHost.Sony + "/" + ConfiguratorHost.Sony + "/TV/" + ConfiguratorHost.Sony);
                var test = await host.Get("codeset/tests/" + ConfiguratorHost.Sony);
                // A test event plays alone, with the requested repeats, on port 2.
                Assert.Equal("Sent IR for Single Event POWER ON Repeats: 2", (string)await host.Post("codeset/tests/play/" + test["CommandList"][0]["Events"][0]["Id"] + "/2"));
                Assert.StartsWith("sendir,1:2,1,40000,2,1,96,24,24,24,48,24,48,24,48,24,24,24,48,24,24,24,48,24,", (await Received(1)).Single());

                var mute = await host.Command("Mute");
                Assert.Equal("Success", (string)(await host.Post("codeset/commands/" + mute["Id"] + "/" + mute["Events"][0]["Id"] + "/Test"))["Status"]);
                // Unlike the page's play routes, these two calls send before the licence is on. Of
                // the five lines below, three are Mute's code (test, command play, event play) and
                // two come from these calls.
                host.Entrypoint.RunCommand("Power On");
                Assert.True(host.Entrypoint.AttemptCommand("power toggle"));
                host.Entrypoint.SetLicence(true);
                Assert.Equal("Sent IR for Complete Command", (string)await host.Post("codeset/commandplay/" + mute["Id"]));
                Assert.Equal("Sent IR for Single Event", (string)await host.Post("codeset/commandeventplay/" + mute["Id"] + "/" + mute["Events"][0]["Id"]));
                var sent = await Received(5);
                Assert.Equal(5, sent.Length);
                // The stored code carries "1:1" while the unit plays on port 2, so the line
                // actually sent reads "1:2".
                Assert.Equal(3, sent.Count(l => l == ((string)mute["Events"][0]["data"]["Code1"]).Replace("1:1,", "1:2,")));

                // Stopping sends stopir for the current device's port only.
                host.Entrypoint.StopSend();
                Assert.Equal(new[] { "stopir,1:2" }, await Received(1));
            }
        }

        [Fact]
        public async Task A_bad_port_or_a_restore_without_a_device_keeps_the_unit_connected()
        {
            using (var host = new ConfiguratorHost())
            {
                var online = new List<bool>();
                host.Entrypoint.ConnectedEvent += (s, e) => online.Add(e.Online);
                await host.Post("newdevice", new { IpAddress = "127.0.0.1", ConfigURL = "http://127.0.0.1" });
                // A non-numeric port fails with 500, but the unit stays online. Each GetInfo
                // reports it again, making three online events with the one from newdevice.
                await host.Call(HttpMethod.Post, "currentdevice/port/abc", null, HttpStatusCode.InternalServerError);
                host.Entrypoint.GetInfo();
                Assert.Equal("Restore Failed : Command List Missing in your configuration", (string)await host.Post("configurator", "{}"));
                host.Entrypoint.GetInfo();
                Assert.Equal(new[] { true, true, true }, online);
            }
        }

        [Fact]
        public async Task SetChannel_sends_each_digit_and_the_after_command()
        {
            using (var host = new ConfiguratorHost())
            {
                await host.Post("newdevice", new { IpAddress = "127.0.0.1", ConfigURL = "http://127.0.0.1" });
                var codes = (await host.Post("codeset/C1001/LG/TV/55UN7300")).Select(c => (string)c["Function"]).ToList();
                Assert.Contains("DIGIT 4", codes);
                var digits = await host.Commands();
                string Code(string name) => (string)digits.Single(c => (string)c["Name"] == name)["Events"][0]["data"]["Code1"];

                host.Entrypoint.SetChannel("42");
                // Each digit, then After, is sent. Only the set of lines is compared, not their
                // order.
                Assert.Equal(new[] { Code("SetChannel: 4"), Code("SetChannel: 2"), Code("SetChannel: After") }.OrderBy(c => c), (await Received(3)).OrderBy(c => c));
                host.Entrypoint.SetChannel("4a");
                // A channel with a non-digit sends nothing. The wait here is cut to 5 × 100 ms.
                Assert.Empty(await Received(1, 5));
            }
        }
    }

    /// <summary>
    /// Runs apart, so no stand-in unit listens on 127.0.0.1 while it plays.
    /// </summary>
    [Collection(RunApartCollection.Name)]
    public class ConfiguratorNoUnitTests
    {
        [Fact]
        public async Task A_test_play_that_reaches_no_unit_is_reported_as_failed()
        {
            using (var host = new ConfiguratorHost())
            {
                await host.Post("newdevice", new { IpAddress = "127.0.0.1", ConfigURL = "http://127.0.0.1" });
                await host.Post("codeset/" + ConfiguratorHost.Sony + "/" + ConfiguratorHost.Sony + "/TV/" + ConfiguratorHost.Sony);
                var mute = await host.Command("Mute");
                // With nothing listening, the test play reports Fail in its answer rather than an
                // error status.
                Assert.Equal("Fail", (string)(await host.Post("codeset/commands/" + mute["Id"] + "/" + mute["Events"][0]["Id"] + "/Test"))["Status"]);
            }
        }
    }
}
