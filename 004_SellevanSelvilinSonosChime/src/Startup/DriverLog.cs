using System.Collections.Generic;
using System.IO;
using Sellevan.Logging;
using Sellevan.Logging.Abstractions;
using Sellevan.Selvilin.SonosChime.Licensing;

namespace Sellevan.Selvilin.SonosChime.Startup
{
    /// <summary>
    /// The log of one driver instance: the processor console and a file per instance in the
    /// product's log folder.
    /// </summary>
    public static class DriverLog
    {
        public static ILog Create(string productId, string instanceId)
        {
            // Example: product "CHSONOSCHIME" and instance "00_CHSONOSCHIME" write to
            // 00_CHSONOSCHIME.log in BaseLogPathTemplate's folder for CHSONOSCHIME.
            var logFolder = string.Format(CrestronFileHelperClass.BaseLogPathTemplate, productId);

            return LogFactory.GetLogger(
                Path.Combine(logFolder, instanceId + ".log"),
                null,
                null,
                new List<(string name, object property)>
                {
                    ("ProductId", productId),
                    ("InstanceId", instanceId)
                },
                new SinkCondition { CrestronConsole = true, File = true, Console = false, SeqSink = false });
        }
    }
}
