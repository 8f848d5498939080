// PLACEHOLDER (issue 5): stand-in for the driver framework's transport base class.
namespace Crestron.RAD.Common.Transports
{
    public abstract class ATransportDriver
    {
        public abstract void SendMethod(string message, object[] paramaters);
        public abstract void Start();
        public abstract void Stop();
    }
}
