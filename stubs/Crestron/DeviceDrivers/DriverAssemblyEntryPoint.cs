// Stand-in for the driver SDK's entry point base: the host creates one controller per loaded driver through it.
namespace Crestron.DeviceDrivers.SDK
{
    public abstract class DriverAssemblyEntryPoint
    {
        public abstract DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args);
    }
}
