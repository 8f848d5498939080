// PLACEHOLDER (issue 3)
using System;
using System.Collections.Generic;
using Sellevan.Logging.Abstractions;

namespace Sellevan.Logging
{
    public class SinkCondition { public bool CrestronConsole { get; set; } public bool File { get; set; } public bool Console { get; set; } public bool SeqSink { get; set; } }
    public class SerilogSeqParameters { public string ApiKey { get; set; } public string ServerUrl { get; set; } }
    public static class LogFactory { public static ILog GetLogger(string path, object second, SerilogSeqParameters seq, List<(string name, object property)> props, SinkCondition cond) => null; }
    public static class GlobalLogContextSerilog { public static IDisposable PushProperty(string name, object value, bool destructure) => null; }
}
