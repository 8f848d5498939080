// Stand-in for the driver SDK's wizard errors: a message per item id, and one for the whole step.
using System.Collections.Generic;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public class ConfigurationItemErrors
    {
        public ConfigurationItemErrors(IDictionary<string, string> itemErrors, string stepError)
        {
            ItemErrors = itemErrors;
            StepError = stepError;
        }

        public IDictionary<string, string> ItemErrors { get; private set; }

        public string StepError { get; private set; }
    }
}
