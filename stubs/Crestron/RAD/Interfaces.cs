// PLACEHOLDER (issue 5): stand-in for the driver framework's capability interfaces.
namespace Crestron.RAD.Common.Interfaces
{
    public interface ICloudConnected { }
    public interface ISerial { }
    public interface INavigation { }
    public interface IDeviceCapability { }
}

