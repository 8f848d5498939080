// Example 002: the Global Cache configurator web component on the stand-in processor. Its page and
// routes are served by the processor's web server; standard input drives its public calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using GlobalCacheConfigurator;
using Newtonsoft.Json;
using Sellevan.Core.Utils;
using Sellevan.Crestron.Cws;
using Sellevan.Logging;

namespace Example
{
    public static class Example002
    {
        public static void Run()
        {
            // No file path and no Seq parameters, so those sinks are left out; only the console
            // sink is on.
            var log = LogFactory.GetLogger(null, null, null, new List<(string name, object property)>(), new SinkCondition { Console = true });
            var root = Crestron.SimplSharp.CrestronIO.Directory.GetApplicationRootDirectory();
            var webFolder = Path.Combine(root, "html");
            var cws = new CwsController("gcconfig", log);

            // The calling program's own commands; the configurator adds its SetChannel commands.
            var commands = new List<GcConfiguratorCommands>
            {
                new GcConfiguratorCommands { Id = 1, Name = "Power On", Alias = "POWER ON" },
                new GcConfiguratorCommands { Id = 2, Name = "Power Off", Alias = "POWER OFF" },
                new GcConfiguratorCommands { Id = 3, Name = "Volume Up", Alias = "VOLUME UP" },
                new GcConfiguratorCommands { Id = 4, Name = "Volume Down", Alias = "VOLUME DOWN" },
                new GcConfiguratorCommands { Id = 5, Name = "Mute", Alias = "MUTE" }
            };

            var configurator = new Entrypoint(log, cws, IPAddress.Loopback, new SellevanHttpClient(), "example", "1",
                webFolder, webFolder, Path.Combine(root, "user", "GlobalCacheConfigurator"), commands);
            // The handlers are attached before cws.Start(), so they are in place before any
            // request is served.
            configurator.CommandEvent += (s, e) => Console.WriteLine("CommandEvent: " + JsonConvert.SerializeObject(e));
            configurator.SetupEvent += (s, e) => Console.WriteLine("SetupEvent: " + JsonConvert.SerializeObject(e));
            configurator.DeviceEvent += (s, e) => Console.WriteLine("DeviceEvent: " + JsonConvert.SerializeObject(e.CurrentDevice));
            configurator.ConnectedEvent += (s, e) => Console.WriteLine("ConnectedEvent: online " + e.Online);
            cws.Start();

            // The leading slash replaces the base path, so a base whose path is /cws/ gives
            // /Components/SELLEVAN.GlobalCacheConfigurator/index.html?apiPath=/cws/&componentInstanceID=1.
            var page = new Uri(new Uri(cws.BaseUrlIp), "/Components/SELLEVAN.GlobalCacheConfigurator/index.html?apiPath=" + new Uri(cws.BaseUrlIp).AbsolutePath + "&componentInstanceID=1");
            Console.WriteLine("Page:   " + page);
            Console.WriteLine("Routes: " + cws.BaseUrlIp + configurator.ComponentApiName + "/1/");
            Console.WriteLine("Commands: run <command name> | channel <digits> | attempt <name or alias> | stop | info | quit");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // At most two parts, so "run Volume Up" gives "run" and the argument "Volume Up"
                // with its inner space kept.
                var parts = line.Trim().Split(new[] { ' ' }, 2);
                // A command typed without an argument gets an empty string, not null.
                var argument = parts.Length > 1 ? parts[1] : "";
                try
                {
                    switch (parts[0])
                    {
                        case "run": configurator.RunCommand(argument); break;
                        case "channel": configurator.SetChannel(argument); break;
                        case "attempt": Console.WriteLine("AttemptCommand: " + configurator.AttemptCommand(argument)); break;
                        case "stop": configurator.StopSend(); break;
                        case "info": configurator.GetInfo(); break;
                        case "quit": cws.Stop(); return;
                        // A blank line splits into one empty part and lands here.
                        case "": break;
                        default: Console.WriteLine("Unknown command: " + parts[0]); break;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(parts[0] + " failed: " + e.Message);
                }
            }

            // Reached only when standard input ends; quit stops the server itself and returns.
            cws.Stop();
        }
    }
}
