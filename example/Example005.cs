// The host's part for the Global Cache driver: create it, Connect(), run until "quit", Dispose().
using System;

namespace Example
{
    public static class Example005
    {
        public static void Run()
        {
            var driver = new GlobalCacheDriver.GlobalCacheDriver();
            driver.Connect();

            Console.WriteLine("Driver connected; its configurator answers under /cws/" + driver._instanceId
                + "/SELLEVAN.GlobalCacheConfigurator/1/ on the processor's web server. Type quit to stop.");
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
            }

            driver.Dispose();
        }
    }
}
