using System.Collections.Generic;
using Sellevan.Logging.Abstractions;
using Serilog;
using Serilog.Core;
using Serilog.Formatting.Display;

namespace Sellevan.Logging
{
    /// <summary>
    /// Builds the Serilog loggers behind <see cref="ILog"/>.
    /// </summary>
    public static class LogFactory
    {
        private const string ConsoleTemplate = "[{Level:u3}] {SourceContext} {Message:lj}{NewLine}{Exception}";
        private const string FileTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext} {Message:lj} {Properties:j}{NewLine}{Exception}";

        /// <summary>
        /// localPath is the log file; a null localPath or null Seq parameters leave that sink out.
        /// outputTemplate, when given, replaces the layout of the console and file sinks. Every
        /// event carries the given properties and those pushed to GlobalLogContextSerilog. The
        /// logger starts at Information; the sinks' conditions are copied, so SetCondition leaves
        /// the caller's object alone.
        /// </summary>
        public static ILog GetLogger(string localPath, string outputTemplate, SerilogSeqParameters seqParameters, List<(string name, object property)> properties, SinkCondition sinkCondition)
        {
            var levelSwitch = new LoggingLevelSwitch();
            var condition = new SinkCondition
            {
                CrestronConsole = sinkCondition.CrestronConsole,
                File = sinkCondition.File,
                Console = sinkCondition.Console,
                SeqSink = sinkCondition.SeqSink
            };

            var configuration = new LoggerConfiguration()
                .MinimumLevel.ControlledBy(levelSwitch)
                .Enrich.With(new GlobalLogContextSerilog.Enricher())
                .WriteTo.Conditional(e => condition.CrestronConsole, sink => sink.Sink(new CrestronConsoleSink(new MessageTemplateTextFormatter(outputTemplate ?? ConsoleTemplate))))
                .WriteTo.Conditional(e => condition.Console, sink => sink.Console(outputTemplate: outputTemplate ?? ConsoleTemplate));

            if (localPath != null)
            {
                // Shared, because Connect may build a new logger on the same file while the old one lives.
                configuration.WriteTo.Conditional(e => condition.File, sink => sink.File(localPath, outputTemplate: outputTemplate ?? FileTemplate, shared: true));
            }

            if (seqParameters != null)
            {
                // An unreachable server only costs the batches; the sink reports its failures to SelfLog alone.
                configuration.WriteTo.Conditional(e => condition.SeqSink, sink => sink.Seq(seqParameters.ServerUrl, apiKey: seqParameters.ApiKey));
            }

            foreach (var (name, property) in properties)
            {
                configuration.Enrich.WithProperty(name, property);
            }

            var logger = configuration.CreateLogger();

            return new SerilogLog(logger, levelSwitch, condition, logger);
        }
    }
}
