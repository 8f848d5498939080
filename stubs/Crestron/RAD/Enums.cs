// PLACEHOLDER (issue 5): stand-in for the driver framework's user attribute enums.
namespace Crestron.RAD.Common.Enums
{
    public enum UserAttributeType { DeviceId }
    public enum UserAttributeRequiredForConnectionType { Before }
    public enum UserAttributeDataType { String }
}
