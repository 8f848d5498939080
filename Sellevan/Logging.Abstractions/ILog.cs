using System;

namespace Sellevan.Logging.Abstractions
{
    /// <summary>
    /// Disposing releases the sinks; loggers made by ForContext share their parent's.
    /// </summary>
    public interface ILog : IDisposable
    {
        LogEventLevel LogLevel { get; set; }

        ILog ForContext(string context);

        ILog ForContext(string context, string value);

        bool IsEnabledForLevel(LogEventLevel level);

        /// <summary>
        /// The implementation's own logger object; callers cast it to that type.
        /// </summary>
        object GetUnderlyingLogger();

        /// <summary>
        /// Switches one sink on or off without rebuilding the logger.
        /// </summary>
        void SetCondition(SinkConditionType condition, bool enabled);

        void Activity(string message);

        void Activity(string message, string context, params object[] args);

        void Event(LogEventLevel level, string message);

        void Event(LogEventLevel level, string message, params object[] args);

        void Exception(Exception exception, string message);

        void Exception(Exception exception, string message, params object[] args);
    }
}
