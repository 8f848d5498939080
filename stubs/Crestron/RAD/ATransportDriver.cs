// Stand-in for the driver framework's transport base class: a driver's transport overrides how a message is sent and how it starts and stops.
namespace Crestron.RAD.Common.Transports
{
    public abstract class ATransportDriver
    {
        public abstract void SendMethod(string message, object[] paramaters);

        public abstract void Start();

        public abstract void Stop();
    }
}
