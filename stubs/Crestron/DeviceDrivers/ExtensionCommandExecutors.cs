// Stand-in for the driver SDK's extension executors: extension:doCommand runs another command of the
// entity by its id, extension:setPropertyValue runs the command named after the property with the value.
// Both take "<id>" or "<id> <value>".
using System;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public class ExtensionDoCommandExecutor : EntityCommandExecutor
    {
        private readonly Func<string, EntityCommandExecutor> _getCommand;
        private readonly DriverLogger _logger;

        public ExtensionDoCommandExecutor(Func<string, EntityCommandExecutor> getCommand, DriverLogger logger)
        {
            _getCommand = getCommand;
            _logger = logger;
        }

        public override void Execute(DriverEntityValue? parameter)
        {
            ExtensionCall.Run(_getCommand, _logger, "doCommand", parameter);
        }
    }

    public class ExtensionSetPropertyValueExecutor : EntityCommandExecutor
    {
        private readonly Func<string, EntityCommandExecutor> _getCommand;
        private readonly DriverLogger _logger;

        public ExtensionSetPropertyValueExecutor(Func<string, EntityCommandExecutor> getCommand, DriverLogger logger)
        {
            _getCommand = getCommand;
            _logger = logger;
        }

        public override void Execute(DriverEntityValue? parameter)
        {
            ExtensionCall.Run(_getCommand, _logger, "setPropertyValue", parameter);
        }
    }

    internal static class ExtensionCall
    {
        public static void Run(Func<string, EntityCommandExecutor> getCommand, DriverLogger logger, string name, DriverEntityValue? parameter)
        {
            var text = parameter.HasValue ? parameter.Value.GetValue<string>() : null;
            if (string.IsNullOrEmpty(text))
            {
                throw new ArgumentException("extension:" + name + " needs an id.");
            }

            var parts = text.Split(new[] { ' ' }, 2);
            var command = getCommand(parts[0]);
            if (command == null)
            {
                throw new ArgumentException("extension:" + name + ": no command '" + parts[0] + "'.");
            }

            logger.Log("extension:" + name + " " + text);
            command.Execute(parts.Length == 2 ? new DriverEntityValue(parts[1]) : (DriverEntityValue?)null);
        }
    }
}
