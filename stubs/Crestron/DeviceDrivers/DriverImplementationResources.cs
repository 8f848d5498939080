// Stand-in for the driver SDK's implementation resources: the loggers the SDK hands a driver.
using System;

namespace Crestron.DeviceDrivers.SDK
{
    public class DriverImplementationResources
    {
        private DriverImplementationResources(string driverName)
        {
            Logger = new DriverLogger(driverName);
            InitLogger = new DriverLogger(driverName + " init");
        }

        public static DriverImplementationResources FromCreationArgs(DriverControllerCreationArgs args, Type driverType)
        {
            return new DriverImplementationResources(driverType.Name + " " + args.DriverId);
        }

        /// <summary>
        /// For what happens while the driver starts.
        /// </summary>
        public DriverLogger InitLogger { get; private set; }

        public DriverLogger Logger { get; private set; }
    }
}
