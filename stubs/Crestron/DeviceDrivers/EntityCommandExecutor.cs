// Stand-in for the driver SDK's command executors: the base every entity command has, and the one that
// calls an [EntityCommand] method with its parameter, converted and checked against its range.
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public abstract class EntityCommandExecutor
    {
        public abstract void Execute(DriverEntityValue? parameter);
    }

    internal class ReflectedCommandExecutor : EntityCommandExecutor
    {
        private readonly object _target;
        private readonly MethodInfo _method;

        public ReflectedCommandExecutor(object target, MethodInfo method)
        {
            _target = target;
            _method = method;
        }

        public override void Execute(DriverEntityValue? parameter)
        {
            var parameters = _method.GetParameters();
            var arguments = new object[parameters.Length];

            if (parameters.Length == 1)
            {
                if (!parameter.HasValue)
                {
                    throw new ArgumentException("The command " + _method.Name + " needs a " + parameters[0].Name + ".");
                }

                arguments[0] = parameter.Value.GetValue(parameters[0].ParameterType);

                var range = parameters[0].GetCustomAttribute<EntityParameterAttribute>();
                if (range != null)
                {
                    var number = Convert.ToInt64(arguments[0]);
                    if (number < range.RangeMinimum || number > range.RangeMaximum)
                    {
                        throw new ArgumentOutOfRangeException(parameters[0].Name, number,
                            parameters[0].Name + " must be from " + range.RangeMinimum + " to " + range.RangeMaximum + ".");
                    }
                }
            }

            try
            {
                _method.Invoke(_target, arguments);
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }
    }
}
