// PLACEHOLDER (issue 6)
using System;
using System.Threading.Tasks;

namespace Sellevan.Selvilin.SonosChime.Startup
{
    public static class DriverManifest { public static string DriverVersion { get; } = "0.0.0"; }
    public static class DriverLog { public static Sellevan.Logging.Abstractions.ILog Create(string productId, string instanceId) => new Sellevan.Selvilin.SonosChime.Cws.CrestronConsoleLog(); }
    public static class NetworkReadiness { public static Task<bool> WithRetriesAsync(string what, Func<Task<bool>> attempt, Action<string> log) => attempt(); public static Task WaitForDnsAsync(Action<string> log) => Task.CompletedTask; }
    public static class ChimeAppDeployer { public static void Deploy() { } }
}
