using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Sellevan.Core.Utils;
using Sellevan.GlobalCache.RestApi;
using Sellevan.Logging;
using Sellevan.Logging.Abstractions;
using Services;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Part 007 against the stand-in unit on its fixed ports: discovery on loopback, the HTTP API
    /// and the TCP port.
    /// </summary>
    [Collection(GlobalCacheUnitCollection.Name)]
    public class RestApiTests
    {
        /// <summary>
        /// An arbitrary IR body; the tests only check that it passes through unchanged.
        /// </summary>
        private const string IrCode = "38000,1,1,342,171,21,21,21,64,21,1524";

        private readonly GlobalCacheUnit _unit;

        public RestApiTests(GlobalCacheUnitFixture fixture)
        {
            _unit = fixture.Unit;
        }

        [Fact]
        public void DiscoversTheUnitOnLoopbackOnceWhateverItsRepeats()
        {
            // Runs for 3 seconds. The unit repeats its beacon, yet it is reported once.
            var devices = ITachDiscovery.DiscoverSocket(IPAddress.Parse("127.0.0.1"), 3);

            var device = Assert.Single(devices);
            Assert.Equal("iTachIP2IR", device.Model);
            Assert.Equal("http://127.0.0.1", device.ConfigURL);
            Assert.Equal("127.0.0.1", device.IpAddress);
        }

        [Fact]
        public async Task KeepsTheFirstAnnouncementOfEachUnit()
        {
            // Discovery runs for 2 seconds, long enough for both beacons sent below.
            var discovery = Task.Run(() => ITachDiscovery.DiscoverSocket(IPAddress.Parse("127.0.0.1"), 2));

            using (var sender = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                foreach (var status in new[] { "Ready", "Busy" })
                {
                    // The first wait gives discovery time to start listening before any beacon is
                    // sent.
                    await Task.Delay(400);
                    var beacon = Encoding.ASCII.GetBytes(Beacon("GlobalCache_000C1E0000AA", status));
                    sender.Send(beacon, beacon.Length, new IPEndPoint(IPAddress.Loopback, 9131));
                }
            }

            // The fixture's own unit also announces, so only the announcement sent here is picked
            // out.
            var device = Assert.Single(await discovery, d => d.UUID == "GlobalCache_000C1E0000AA");
            // The first announcement wins: "Ready", not the later "Busy".
            Assert.Equal("Ready", device.Status);
        }

        [Fact]
        public async Task ReadsTheUnitOverHttp()
        {
            // Port 80 on loopback is the fixture's unit.
            using (var device = new GlobalCacheDevice(new SellevanHttpClient(), "http://127.0.0.1"))
            {
                Assert.Equal("/api/host/LEDs", (await device.GetHost()).Leds.Href);
                Assert.Equal("iTachIP2IR", (await device.GetId()).Model);
                Assert.Equal("GC0006748201", (await device.GetIdUnit()).SN);
                Assert.Equal("/api/host/LEDs/6", (await device.GetLeds()).Sixth.Href);
                Assert.Equal("on", (await device.GetLedAttribute(1)).Sequence);
                Assert.Equal("/api/host/config/network", (await device.GetConfig()).Network.Href);
                Assert.Equal("127.0.0.1", (await device.GetNetwork()).IpAddress);
            }
        }

        [Fact]
        public async Task SetsAnLedAndTheConfig()
        {
            using (var device = new GlobalCacheDevice(new SellevanHttpClient(), "http://127.0.0.1"))
            {
                // Each setter returns the new value, and a later read confirms the unit kept it.
                // The unit is shared, so the change stays for later tests.
                Assert.Equal("blink", (await device.SetLedAttribute(3, "blink")).Sequence);
                Assert.Equal("blink", (await device.GetLedAttribute(3)).Sequence);
                Assert.Equal("true", (await device.SetConfig("true")).Secure);
                Assert.Equal("true", (await device.GetConfig()).Secure);
            }
        }

        [Fact]
        public async Task ANonSuccessStatusGivesNull()
        {
            using (var device = new GlobalCacheDevice(new SellevanHttpClient(), "http://127.0.0.1"))
            {
                // The unit has LEDs up to the sixth; a non-success answer gives null rather than
                // an exception.
                Assert.Null(await device.GetLedAttribute(7));
            }
        }

        [Fact]
        public async Task SendsIrRawAndAsCommandAndStops()
        {
            var messages = new List<string>();
            // Module 1, port 3 appear as "1:3". For example, SendCommand("sendir", "2," + IrCode)
            // sends "sendir,1:3,2," + IrCode.
            using (var iTach = new ITachApi(1, 3, SilentLog()))
            {
                iTach.ReceivedMessage += bytes => messages.Add(Encoding.ASCII.GetString(bytes));
                await iTach.Connect("127.0.0.1");

                Assert.Equal("completeir,1:3,1\r", Encoding.ASCII.GetString(await iTach.SendRaw("sendir,1:3,1," + IrCode)));
                Assert.Equal("completeir,1:3,2\r", Encoding.ASCII.GetString(await iTach.SendCommand("sendir", "2," + IrCode)));
                Assert.Equal("stopir,1:3\r", Encoding.ASCII.GetString(await iTach.StopCommand()));
            }

            // The unit's record is shared across the collection, so only the last three entries
            // belong to this test.
            Assert.Equal(new[] { "sendir,1:3,1," + IrCode, "sendir,1:3,2," + IrCode, "stopir,1:3" }, _unit.Received.TakeLast(3));
            // ReceivedMessage fires for every reply, and each reply keeps its trailing "\r".
            Assert.Equal(new[] { "completeir,1:3,1\r", "completeir,1:3,2\r", "stopir,1:3\r" }, messages);
        }

        [Fact]
        public async Task CommandsSentTogetherEachGetTheirOwnReply()
        {
            using (var iTach = new ITachApi(1, 3, SilentLog()))
            {
                await iTach.Connect("127.0.0.1");

                // Five commands are in flight at once with ids 1 to 5. Each reply must carry its
                // own command's id; they are sorted because the completion order is not fixed.
                var replies = await Task.WhenAll(Enumerable.Range(1, 5).Select(id => iTach.SendCommand("sendir", id + "," + IrCode)));

                Assert.Equal(Enumerable.Range(1, 5).Select(id => "completeir,1:3," + id + "\r"),
                    replies.Select(reply => Encoding.ASCII.GetString(reply)).OrderBy(reply => reply));
            }
        }

        [Fact]
        public async Task SendsNothingWhenNotConnected()
        {
            using (var iTach = new ITachApi(1, 3, SilentLog()))
            {
                // Without a connection each send yields null instead of throwing.
                Assert.Null(await iTach.SendRaw("sendir,1:3,1," + IrCode));
                Assert.Null(await iTach.SendCommand("sendir", "2," + IrCode));
                Assert.Null(await iTach.StopCommand());
            }
        }

        [Fact]
        public void ParsesAnAnnouncement()
        {
            var device = Parser.ParseDeviceInfo(Beacon("GlobalCache_000C1E067482", "Ready"));

            Assert.Equal("GlobalCache_000C1E067482", device.UUID);
            // The MAC is the UUID without its prefix, and the IP address is the host of the
            // Config-URL.
            Assert.Equal("000C1E067482", device.MAC);
            Assert.Equal("iTachIP2IR", device.Model);
            Assert.Equal("http://192.168.1.70", device.ConfigURL);
            Assert.Equal("192.168.1.70", device.IpAddress);
            Assert.Equal("Ready", device.Status);
        }

        [Fact]
        public void RejectsAMalformedAnnouncement()
        {
            // Renaming a single tag makes the whole announcement unparsable, giving null.
            Assert.Null(Parser.ParseDeviceInfo(Beacon("GlobalCache_000C1E067482", "Ready").Replace("<-Make=", "<-Maker=")));
        }

        private static string Beacon(string uuid, string status)
        {
            return "AMXB<-UUID=" + uuid + "><-SDKClass=Utility><-Make=GlobalCache><-Model=iTachIP2IR><-Revision=710-1005-05>"
                + "<-Pkg_Level=GCPK002><-Config-URL=http://192.168.1.70><-PCB_PN=025-0028-03><-Status=" + status + ">\r";
        }

        private static ILog SilentLog()
        {
            return LogFactory.GetLogger(null, null, null, new List<(string name, object property)>(), new SinkCondition());
        }
    }

    [Collection(RunApartCollection.Name)]
    public class DiscoveryTimeTests
    {
        [Fact]
        public async Task DiscoveryShorterThanASecondEndsWhenNoUnitAnnounces()
        {
            var discovery = Task.Run(() => ITachDiscovery.DiscoverSocket(IPAddress.Parse("127.0.0.1"), 0.5f));

            // WhenAny returns the discovery task only if it ends within 5 seconds.
            Assert.Same(discovery, await Task.WhenAny(discovery, Task.Delay(5000)));
            // With no announcement, the result is an empty list, not null.
            Assert.Empty(await discovery);
        }
    }
}
