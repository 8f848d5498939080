using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace Sellevan.Selvilin.SonosChime.Startup
{
    /// <summary>
    /// Start-up steps that need the network, which may not be up yet when the processor boots.
    /// Both give up after a bounded number of tries.
    /// </summary>
    public static class NetworkReadiness
    {
        private const int Attempts = 3;
        private static readonly TimeSpan Pause = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Runs the attempt until it reports success, at most three times two seconds apart. False
        /// only when every attempt failed.
        /// </summary>
        public static async Task<bool> WithRetriesAsync(string description, Func<Task<bool>> attempt, Action<string> log)
        {
            for (var i = 1; i <= Attempts; i++)
            {
                if (await attempt())
                {
                    return true;
                }

                if (i < Attempts)
                {
                    log(description + ": attempt " + i + " of " + Attempts + " failed, trying again in " + Pause.TotalSeconds + "s.");
                    await Task.Delay(Pause);
                }
            }

            log(description + ": gave up after " + Attempts + " attempts.");
            return false;
        }

        /// <summary>
        /// Waits until a network interface that is up has a DNS server, or until the attempts run
        /// out; either way the caller carries on.
        /// </summary>
        public static async Task WaitForDnsAsync(Action<string> log)
        {
            for (var i = 1; i <= Attempts; i++)
            {
                if (HasDnsServer())
                {
                    return;
                }

                log("No DNS server yet (" + i + " of " + Attempts + ").");
                await Task.Delay(Pause);
            }

            log("Still no DNS server; carrying on without it.");
        }

        private static bool HasDnsServer()
        {
            return NetworkInterface.GetAllNetworkInterfaces().Any(adapter =>
                adapter.OperationalStatus == OperationalStatus.Up
                && adapter.GetIPProperties().DnsAddresses.Count > 0);
        }
    }
}
