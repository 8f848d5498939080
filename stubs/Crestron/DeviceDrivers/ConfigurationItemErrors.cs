// Stand-in for the driver SDK's wizard errors: a message per item id.
using System.Collections.Generic;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public class ConfigurationItemErrors
    {
        public ConfigurationItemErrors(IDictionary<string, string> itemErrors, string stepError)
        {
            ItemErrors = itemErrors;
        }

        public IDictionary<string, string> ItemErrors { get; private set; }
    }
}
