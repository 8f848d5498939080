// Stand-in for the driver SDK's logger: a line logged here is printed to the console.
using Crestron.SimplSharp;

namespace Crestron.DeviceDrivers.SDK
{
    public class DriverLogger
    {
        private readonly string _name;

        public DriverLogger(string name)
        {
            _name = name;
        }

        public void Log(string message)
        {
            CrestronConsole.PrintLine("[" + _name + "] " + message);
        }
    }
}
