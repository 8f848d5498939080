// Stand-in for the driver framework's capability interfaces; a driver declares them and the base class carries their members, of which the drivers on this machine use none.
namespace Crestron.RAD.Common.Interfaces
{
    public interface ICloudConnected
    {
    }

    public interface ISerial
    {
    }

    public interface INavigation
    {
    }

    public interface IDeviceCapability
    {
    }
}
