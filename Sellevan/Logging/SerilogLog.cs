using System;
using Sellevan.Logging.Abstractions;
using Serilog;
using Serilog.Core;
using SerilogLevel = Serilog.Events.LogEventLevel;

namespace Sellevan.Logging
{
    /// <summary>
    /// ILog over a Serilog logger. A logger from ForContext shares its parent's sinks, level switch
    /// and sink conditions, so changing any of them through one changes them for all.
    /// </summary>
    internal class SerilogLog : ILog
    {
        private readonly ILogger _logger;
        private readonly LoggingLevelSwitch _levelSwitch;
        private readonly SinkCondition _condition;

        // Only the logger LogFactory made owns the sinks; loggers from ForContext leave it null.
        private readonly Logger _owner;

        public SerilogLog(ILogger logger, LoggingLevelSwitch levelSwitch, SinkCondition condition, Logger owner)
        {
            _logger = logger;
            _levelSwitch = levelSwitch;
            _condition = condition;
            _owner = owner;
        }

        public LogEventLevel LogLevel
        {
            get { return FromSerilog(_levelSwitch.MinimumLevel); }
            set { _levelSwitch.MinimumLevel = ToSerilog(value); }
        }

        /// <summary>
        /// The context becomes the events' SourceContext.
        /// </summary>
        public ILog ForContext(string context)
        {
            return new SerilogLog(_logger.ForContext(Constants.SourceContextPropertyName, context), _levelSwitch, _condition, null);
        }

        /// <summary>
        /// Adds a property named context with the given value to every event.
        /// </summary>
        public ILog ForContext(string context, string value)
        {
            return new SerilogLog(_logger.ForContext(context, value), _levelSwitch, _condition, null);
        }

        public bool IsEnabledForLevel(LogEventLevel level)
        {
            return _logger.IsEnabled(ToSerilog(level));
        }

        public object GetUnderlyingLogger()
        {
            return _logger;
        }

        public void SetCondition(SinkConditionType condition, bool enabled)
        {
            switch (condition)
            {
                case SinkConditionType.CrestronConsole:
                    _condition.CrestronConsole = enabled;
                    break;
                case SinkConditionType.File:
                    _condition.File = enabled;
                    break;
                case SinkConditionType.Console:
                    _condition.Console = enabled;
                    break;
                case SinkConditionType.SeqSink:
                    _condition.SeqSink = enabled;
                    break;
            }
        }

        /// <summary>
        /// Activities are written at Information.
        /// </summary>
        public void Activity(string message)
        {
            _logger.Information(message);
        }

        public void Activity(string message, string context, params object[] args)
        {
            _logger.ForContext(Constants.SourceContextPropertyName, context).Information(message, args);
        }

        /// <summary>
        /// The message is a Serilog message template.
        /// </summary>
        public void Event(LogEventLevel level, string message)
        {
            _logger.Write(ToSerilog(level), message);
        }

        public void Event(LogEventLevel level, string message, params object[] args)
        {
            _logger.Write(ToSerilog(level), message, args);
        }

        /// <summary>
        /// Exceptions are written at Error.
        /// </summary>
        public void Exception(Exception exception, string message)
        {
            _logger.Error(exception, message);
        }

        public void Exception(Exception exception, string message, params object[] args)
        {
            _logger.Error(exception, message, args);
        }

        /// <summary>
        /// Flushes and closes the sinks; a logger from ForContext leaves them open.
        /// </summary>
        public void Dispose()
        {
            _owner?.Dispose();
        }

        // Info is the same value as Information, and Critical is Serilog's Fatal.
        private static SerilogLevel ToSerilog(LogEventLevel level)
        {
            switch (level)
            {
                case LogEventLevel.Verbose:
                    return SerilogLevel.Verbose;
                case LogEventLevel.Debug:
                    return SerilogLevel.Debug;
                case LogEventLevel.Information:
                    return SerilogLevel.Information;
                case LogEventLevel.Warning:
                    return SerilogLevel.Warning;
                case LogEventLevel.Error:
                    return SerilogLevel.Error;
                default:
                    return SerilogLevel.Fatal;
            }
        }

        private static LogEventLevel FromSerilog(SerilogLevel level)
        {
            switch (level)
            {
                case SerilogLevel.Verbose:
                    return LogEventLevel.Verbose;
                case SerilogLevel.Debug:
                    return LogEventLevel.Debug;
                case SerilogLevel.Information:
                    return LogEventLevel.Information;
                case SerilogLevel.Warning:
                    return LogEventLevel.Warning;
                case SerilogLevel.Error:
                    return LogEventLevel.Error;
                default:
                    return LogEventLevel.Critical;
            }
        }
    }
}
