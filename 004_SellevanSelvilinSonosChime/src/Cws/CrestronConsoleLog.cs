using Sellevan.Logging.Abstractions;

using System;
using System.Text.RegularExpressions;

using Crestron.SimplSharp;

namespace Sellevan.Selvilin.SonosChime.Cws
{
    /// <summary>
    /// A minimal logger - the CWS class library writes through <see cref="ILog"/>, and these
    /// lines go straight to the processor console.
    /// </summary>
    public class CrestronConsoleLog : ILog
    {
        // Named holes in a message template, such as "{Path}".
        private static readonly Regex TemplateToken = new Regex(@"\{[^{}]+\}", RegexOptions.Compiled);

        public LogEventLevel LogLevel { get; set; }

        /// <summary>
        /// The context is discarded and the same instance is returned.
        /// </summary>
        public ILog ForContext(string context)
        {
            return this;
        }

        public ILog ForContext(string context, string value)
        {
            return this;
        }

        /// <summary>
        /// The threshold is fixed at Info, matching the check in Event, and setting LogLevel does
        /// not move it.
        /// </summary>
        public bool IsEnabledForLevel(LogEventLevel level)
        {
            return level >= LogEventLevel.Info;
        }

        public object GetUnderlyingLogger()
        {
            return null;
        }

        public void SetCondition(SinkConditionType condition, bool enabled)
        {
        }

        public void Activity(string message)
        {
        }

        public void Activity(string message, string context, params object[] args)
        {
        }

        public void Event(LogEventLevel level, string message)
        {
            if (level >= LogEventLevel.Info)
            {
                CrestronConsole.PrintLine("[SonosChime] " + message);
            }
        }

        public void Event(LogEventLevel level, string message, params object[] args)
        {
            Event(level, SafeFormat(message, args));
        }

        public void Exception(Exception exception, string message)
        {
            // Printed whatever the level; the exception's ToString adds its type and stack trace.
            CrestronConsole.PrintLine("[SonosChime] " + message + " : " + exception);
        }

        public void Exception(Exception exception, string message, params object[] args)
        {
            Exception(exception, SafeFormat(message, args));
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Formats a Serilog-style message - {Name} holes filled with the arguments in order -
        /// and never throws, whatever the template looks like.
        /// </summary>
        private static string SafeFormat(string message, object[] args)
        {
            if (args == null || args.Length == 0)
            {
                return message;
            }

            int i = 0;

            // Holes are filled left to right by position, not by name. "Opened {Path} in {Ms}"
            // with ("/a", 5) gives "Opened /a in 5", and with ("/a") alone gives "Opened /a in
            // {Ms}". Extra arguments are dropped, and a null argument prints "(null)".
            string formatted = TemplateToken.Replace(message, m => i < args.Length ? (args[i++]?.ToString() ?? "(null)") : m.Value);

            // i stays 0 only when the template matched no hole.
            if (i == 0)
            {
                // No {holes} to fill - keep whatever was passed, named values and all.
                return message + " [" + string.Join(", ", Array.ConvertAll(args, a => a == null ? "(null)" : a.ToString())) + "]";
            }

            return formatted;
        }
    }
}
