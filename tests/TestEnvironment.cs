using System;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using Services;

namespace Tests
{
    /// <summary>
    /// Tests that change or need to themselves what the whole process shares (the chime library's
    /// static client; 127.0.0.1 with no stand-in unit listening or announcing) run after the
    /// parallel ones.
    /// </summary>
    [Xunit.CollectionDefinition(Name, DisableParallelization = true)]
    public class RunApartCollection
    {
        public const string Name = "Run apart";
    }

    /// <summary>
    /// Points the stand-in processor at a fresh root folder and a free web server port before any
    /// test runs; every test in the process shares that processor.
    /// </summary>
    public static class TestEnvironment
    {
        public static int CwsPort { get; private set; }

        public static string Root { get; private set; }

        /// <summary>
        /// Calls the stand-in processor's web server, e.g. GetAsync("cws/&lt;instance&gt;/...").
        /// </summary>
        public static HttpClient Processor { get; private set; }

        [ModuleInitializer]
        internal static void Initialize()
        {
            CwsPort = HttpService.FreePort();
            Root = Path.Combine(Path.GetTempPath(), "crestron-root-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("CRESTRON_CWS_PORT", CwsPort.ToString());
            Environment.SetEnvironmentVariable("CRESTRON_ROOT", Root);
            Processor = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + CwsPort + "/") };
        }
    }
}
