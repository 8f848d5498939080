// Stand-in for the driver framework's user attribute enums (the values drivers on this machine use).
namespace Crestron.RAD.Common.Enums
{
    public enum UserAttributeType
    {
        DeviceId
    }

    public enum UserAttributeRequiredForConnectionType
    {
        Before
    }

    public enum UserAttributeDataType
    {
        String
    }
}
