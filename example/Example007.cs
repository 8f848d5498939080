// Part 007: find a Global Cache unit on loopback, read and set it over HTTP, and send IR over its TCP port.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Sellevan.Core.Utils;
using Sellevan.GlobalCache.RestApi;
using Sellevan.Logging;

namespace Example
{
    public static class Example007
    {
        // A short IR code: frequency 38000, repeat 1, offset 1, then on/off pairs.
        private const string IrCode = "38000,1,1,342,171,21,21,21,64,21,21,21,64,21,1524";

        public static void Run()
        {
            // Searches only on 127.0.0.1.
            var devices = ITachDiscovery.DiscoverSocket(IPAddress.Parse("127.0.0.1"), 3);
            foreach (var found in devices)
            {
                Console.WriteLine("Discovered: " + JsonConvert.SerializeObject(found));
            }

            // The first iTachIP2IR found; other models are listed but not used.
            var unit = devices.FirstOrDefault(d => d.Model == "iTachIP2IR");
            if (unit == null)
            {
                Console.WriteLine("No iTachIP2IR announced itself; start it with: dotnet run --project stubs/Services");
                return;
            }

            // The using block disposes the device before the TCP part begins.
            using (var device = new GlobalCacheDevice(new SellevanHttpClient(), unit.ConfigURL))
            {
                Print("Host", AsyncHelper.RunSync(() => device.GetHost()));
                Print("Id", AsyncHelper.RunSync(() => device.GetId()));
                Print("Unit", AsyncHelper.RunSync(() => device.GetIdUnit()));
                Print("LEDs", AsyncHelper.RunSync(() => device.GetLeds()));
                Print("LED 1", AsyncHelper.RunSync(() => device.GetLedAttribute(1)));
                Print("Config", AsyncHelper.RunSync(() => device.GetConfig()));
                Print("Network", AsyncHelper.RunSync(() => device.GetNetwork()));
                Print("Set LED 2", AsyncHelper.RunSync(() => device.SetLedAttribute(2, "blink")));
                Print("LED 2", AsyncHelper.RunSync(() => device.GetLedAttribute(2)));
            }

            var log = LogFactory.GetLogger(null, null, null, new List<(string name, object property)>(), new SinkCondition { Console = true });
            using (var iTach = new ITachApi(1, 1, log))
            {
                AsyncHelper.RunSync(() => iTach.Connect(unit.IpAddress));
                Console.WriteLine("Connected: " + iTach.IsConnectionActive);
                // SendRaw takes the whole line; SendCommand is given the command name and the rest
                // separately.
                Print("SendRaw", AsyncHelper.RunSync(() => iTach.SendRaw("sendir,1:1,1," + IrCode)));
                Print("SendCommand", AsyncHelper.RunSync(() => iTach.SendCommand("sendir", "2," + IrCode)));
                Print("StopCommand", AsyncHelper.RunSync(() => iTach.StopCommand()));
                // Disconnects before the using block disposes the connection.
                iTach.Disconnect();
            }

            // The logger is the owner, so this closes its console sink.
            log.Dispose();
        }

        private static void Print(string what, object answer)
        {
            Console.WriteLine(what + ": " + JsonConvert.SerializeObject(answer));
        }

        /// <summary>
        /// Chosen over the object overload when the answer's static type is byte[], so replies
        /// print as text instead of JSON base64.
        /// </summary>
        private static void Print(string what, byte[] reply)
        {
            // A trailing carriage return is trimmed before printing; a null reply prints "(none)".
            Console.WriteLine(what + ": " + (reply == null ? "(none)" : Encoding.ASCII.GetString(reply).TrimEnd('\r')));
        }
    }
}
