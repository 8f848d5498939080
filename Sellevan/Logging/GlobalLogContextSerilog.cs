using System.Collections.Concurrent;
using Serilog.Core;
using Serilog.Events;

namespace Sellevan.Logging
{
    /// <summary>
    /// Properties that every logger made by <see cref="LogFactory"/> adds to each of its events,
    /// including loggers made before the property was pushed.
    /// </summary>
    public static class GlobalLogContextSerilog
    {
        private static readonly ConcurrentDictionary<string, (object value, bool destructureObjects)> Properties =
            new ConcurrentDictionary<string, (object value, bool destructureObjects)>();

        /// <summary>
        /// Pushing a name again replaces its value. A property the event already carries is kept.
        /// </summary>
        public static void PushProperty(string name, object value, bool destructureObjects)
        {
            Properties[name] = (value, destructureObjects);
        }

        internal class Enricher : ILogEventEnricher
        {
            public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
            {
                foreach (var property in Properties)
                {
                    logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(property.Key, property.Value.value, property.Value.destructureObjects));
                }
            }
        }
    }
}
