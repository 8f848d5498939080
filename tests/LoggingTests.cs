using System;
using System.Collections.Generic;
using System.IO;
using Sellevan.Logging;
using Sellevan.Logging.Abstractions;
using Xunit;

namespace Tests
{
    public class LoggingTests
    {
        /// <summary>
        /// What the driver's log file gets: events from LogLevel up, Critical as Serilog's Fatal,
        /// the logger's and the pushed properties on each, and nothing while its sink is off.
        /// </summary>
        [Fact]
        public void TheFileGetsEventsFromTheLevelUpWithTheirPropertiesWhileSwitchedOn()
        {
            var path = Path.Combine(Path.GetTempPath(), "sellevan-log-" + Guid.NewGuid().ToString("N") + ".log");
            var log = LogFactory.GetLogger(path, null, null, new List<(string name, object property)> { ("InstanceId", "GC-test") }, new SinkCondition { File = true });
            GlobalLogContextSerilog.PushProperty("DriverVersion", "9.8.7", false);

            log.Event(LogEventLevel.Debug, "dropped at the starting level");
            log.LogLevel = LogEventLevel.Verbose;
            log.ForContext("GC ITachApi").Event(LogEventLevel.Debug, "kept {Count}", 3);
            log.Event(LogEventLevel.Critical, "critical");
            log.SetCondition(SinkConditionType.File, false);
            log.Event(LogEventLevel.Error, "dropped while the file is off");
            log.Dispose();

            var lines = File.ReadAllLines(path);
            File.Delete(path);
            Assert.Equal(2, lines.Length);
            Assert.Contains("[DBG] GC ITachApi kept 3", lines[0]);
            Assert.Contains("[FTL]", lines[1]);
            Assert.All(lines, line => Assert.Contains("\"DriverVersion\":\"9.8.7\",\"InstanceId\":\"GC-test\"", line));
        }
    }
}
