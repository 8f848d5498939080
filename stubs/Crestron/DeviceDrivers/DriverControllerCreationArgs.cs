// Stand-in for the driver SDK's creation arguments: what the host tells a driver when it creates it.
namespace Crestron.DeviceDrivers.SDK
{
    public class DriverControllerCreationArgs
    {
        public DriverControllerCreationArgs(string driverId, string driverDataDirectoryPath)
        {
            DriverId = driverId;
            DriverDataDirectoryPath = driverDataDirectoryPath;
        }

        public string DriverId { get; private set; }

        /// <summary>
        /// The folder the host gives this driver for its own files.
        /// </summary>
        public string DriverDataDirectoryPath { get; private set; }
    }
}
