using System.IO;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;

namespace Sellevan.Logging
{
    /// <summary>
    /// Writes each event as one entry on the processor console.
    /// </summary>
    internal class CrestronConsoleSink : ILogEventSink
    {
        private readonly ITextFormatter _formatter;

        public CrestronConsoleSink(ITextFormatter formatter)
        {
            _formatter = formatter;
        }

        public void Emit(LogEvent logEvent)
        {
            var writer = new StringWriter();
            _formatter.Format(logEvent, writer);

            // PrintLine ends the line itself.
            global::Crestron.SimplSharp.CrestronConsole.PrintLine(writer.ToString().TrimEnd());
        }
    }
}
