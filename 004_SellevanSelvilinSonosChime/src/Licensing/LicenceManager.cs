using System;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using Sellevan.Selvilin.SonosChime.Cws;
using Sellevan.Core.Data.Sqlite.Mono;
using Sellevan.Core.Utils;
using Sellevan.Licencing.Common.Models;
using Sellevan.Logging.Abstractions;
using Sellevan.LicencingServer.Client;
using Newtonsoft.Json.Linq;

namespace Sellevan.Selvilin.SonosChime.Licensing
{
    /// <summary>
    /// Owns the driver's licence lifecycle using the supplied SELLEVAN licensing libraries.
    /// 
    /// The LicencingServerClient is handed to the ProductWrapperComponent, which is what the
    /// tech reads the licence from.
    /// 
    /// Re-initialising with a NEW licence key disposes and rebuilds it; re-initialising with the
    /// SAME key reuses it, because tearing it down strands the Product Wrapper (it holds the
    /// instance it was constructed with).
    /// </summary>
    public class LicenceManager : IDisposable
    {
        private const string LicenceServerUrl = "https://licence-server.example/licenceapi/";
        private const string LicenceDbFileName = "SELLEVAN_db";

        /// <summary>
        /// How long the synchronous check waits on the licence server before concluding
        /// it is unreachable.
        /// </summary>
        private const int LicenceCheckTimeoutMs = 20000;

        /// <summary>
        /// How long we give the licensing client to fire LicensingChanged before treating
        /// the check as settled.
        /// </summary>
        private const int LicensingSettleMs = 2000;

        private readonly string _productId;
        private readonly ILog _log;

        private LicencingServerClient _client;
        private string _initialisedKey;

        /// <summary>
        /// A null log falls back to console logging.
        /// </summary>
        public LicenceManager(string productId, ILog log = null)
        {
            _productId = productId;
            _log = log ?? new CrestronConsoleLog();
        }

        /// <summary>The licence configuration state as last determined.</summary>
        public LicenceState State { get; private set; }

        /// <summary>Why the driver is not licensed, if State says so.</summary>
        public string FailureReason { get; private set; }

        /// <summary>True once a valid, licensed activation has been confirmed.</summary>
        public bool IsLicensed { get { return State == LicenceState.Licensed; } }

        /// <summary>The real licensing client. Null until Initialize() has run.</summary>
        public LicencingServerClient Client { get { return _client; } }

        /// <summary>The active licence key, as the client/server understands it.</summary>
        public string ActiveLicenceKey { get { return _client != null ? _client.ActiveLicenceKey : null; } }

        /// <summary>
        /// Raised when the licensing library reports a change in licence state.
        /// </summary>
        public event EventHandler LicensingChanged;

        /// <summary>
        /// Performs the initial licence check and builds the long-lived client.
        /// 
        /// This runs its own explicit check against the licence server first (TryDirectLicenceCheck)
        /// and only falls back to the library's cached licence when the server cannot be reached.
        /// </summary>
        /// <returns>True if the driver is licensed and may run; false if it must not.</returns>
        public bool Initialize(string licenceKey)
        {
            // The match is ordinal and case-sensitive: "ABC" and "abc" count as different keys and
            // trigger a rebuild. A reused client is not checked again; the last State is returned.
            if (_client != null && string.Equals(_initialisedKey, licenceKey, StringComparison.Ordinal))
            {
                CrestronConsole.PrintLine("[SonosChime] Licence client already live for this key — reusing it. (Disposing it would strand the Product Wrapper, which holds this instance.)");
                return IsLicensed;
            }

            if (_client != null)
            {
                CrestronConsole.PrintLine("[SonosChime] Licence key changed — rebuilding the licensing client. The Product Wrapper still holds the previous one; restart the driver to re-seat it.");
            }

            // This clears _client and _initialisedKey, so the key can only be recorded after this
            // call.
            Dispose();

            _initialisedKey = licenceKey;
            // Reset before any check so an early return never reports the previous key's result.
            State = LicenceState.Unverified;
            FailureReason = null;

            // This runs after Dispose, so an empty key leaves Client null and the product wrapper
            // deploy gets no licensing client.
            if (string.IsNullOrEmpty(licenceKey))
            {
                State = LicenceState.Rejected;
                FailureReason = "No licence key was entered.";
                CrestronConsole.PrintLine("[SonosChime] Licence check: no key entered.");
                return false;
            }

            // The same value is sent as the domain in the direct check.
            var hardwareId = GetHardwareId();

            // The client writes its registry here; the folder must exist before construction.
            Directory.CreateDirectory(CrestronFileHelperClass.LicenceFolder);

            var dbFactory = new SqliteLicenceClientDbFactory(
                new SqliteInstanceCreator(CrestronFileHelperClass.LicenceFolder + "/" + LicenceDbFileName));

            _client = new LicencingServerClient(
                new SellevanHttpClient(),
                LicenceServerUrl,
                _log.ForContext("SELLEVAN.Licencing"),
                dbFactory,
                hardwareId,
                _productId,
                licenceKey);

            // Subscribe BEFORE the check below so we cannot miss the notification.
            var licensingSettled = new System.Threading.ManualResetEvent(false);
            // A new client is built for every key change, so this handler is attached once per
            // client.
            _client.LicensingChanged += (s, a) => {
                licensingSettled.Set();
                RaiseLicensingChanged();
            };

            CrestronConsole.PrintLine(
                "[SonosChime] Licence check starting. product='" + _productId
                + "' hardwareId='" + hardwareId + "' keyLength="
                + (licenceKey == null ? 0 : licenceKey.Length));

            // Explicit, bounded check against the licence server: sends the key and the
            // domain and waits only LicenceCheckTimeoutMs for an answer.
            var directCheck = TryDirectLicenceCheck(licenceKey);
            // Reached means the server answered, whatever its verdict. A rejection is final and
            // the cached licence is not consulted.
            if (directCheck.Reached)
            {
                if (directCheck.Licensed)
                {
                    // State is set before hydration finishes, so Initialize can return true while
                    // the client's own licensed flag is still unset.
                    State = LicenceState.Licensed;

                    // Lets the library client pick up the licensed state as well.
                    HydrateClientAsync(licensingSettled);
                }
                else
                {
                    State = LicenceState.Rejected;
                    FailureReason = !string.IsNullOrEmpty(directCheck.Message)
                        ? directCheck.Message : "The licence server rejected this licence key.";
                }
            }
            else
            {
                // Could not reach the licence server -- fall back to the library with the
                // same bounded wait before giving up.
                CrestronConsole.PrintLine("[SonosChime] Licence server unreachable (" + directCheck.Message + "). Falling back to cached licence.");
                try
                {
                    // A timeout or failure here only means the library check did not finish. The
                    // abandoned check keeps running, and the verdict is read from Iset below.
                    RunWithTimeout(() => _client.CheckLicence().GetAwaiter().GetResult(), LicenceCheckTimeoutMs);
                }
                catch (Exception ex)
                {
                    CrestronConsole.PrintLine("[SonosChime] Cached licence check failed: " + ex.GetBaseException().Message);
                }

                // Waits at most LicensingSettleMs and continues whether or not the event fired.
                licensingSettled.WaitOne(LicensingSettleMs);

                if (_client.Iset)
                {
                    State = LicenceState.Licensed;
                    CrestronConsole.PrintLine("[SonosChime] Using cached licence (server unreachable).");
                }
                else
                {
                    // Unverified rather than Rejected: the key was never judged, because the
                    // server was unreachable and nothing validated was cached.
                    State = LicenceState.Unverified;
                    FailureReason = "The licence server could not be reached (" + directCheck.Message
                        + ") and no validated licence is cached on this processor.";
                }
            }

            CrestronConsole.PrintLine(
                "[SonosChime] Licence resolved: State=" + State + (FailureReason == null ? "" : " reason='" + FailureReason + "'")
                + " activeKey='" + (ActiveLicenceKey ?? "(null)") + "'");

            return IsLicensed;
        }

        /// <summary>
        /// Re-runs the library's licence check in the background so the client's own licensed
        /// flag, which the Product Wrapper reports, is set as well.
        /// </summary>
        private void HydrateClientAsync(System.Threading.ManualResetEvent licensingSettled)
        {
            // Captured so the task keeps the client it was started for, even if a later Initialize
            // replaces _client.
            var client = _client;
            if (client == null) return;

            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    var verdict = client.CheckLicence().GetAwaiter().GetResult();
                    // The event is manual-reset, so if it already fired during the check this
                    // returns at once.
                    licensingSettled.WaitOne(LicensingSettleMs);

                    CrestronConsole.PrintLine(
                        "[SonosChime] Client licence state hydrated. Iset=" + client.Iset
                        + " expires='" + (client.LicenceExpire ?? "(none)") + "'"
                        + (verdict == null ? "" : " status='" + verdict.Status + "'"));
                }
                catch (Exception ex)
                {
                    // Logged, not swallowed: when this fails the Product Wrapper reports the
                    // driver as unlicensed even though our own State is Licensed.
                    CrestronConsole.PrintLine("[SonosChime] Client licence hydration failed — the Product Wrapper will report the driver as unlicensed:");
                    CrestronConsole.PrintLine(Describe(ex));
                }
            });
        }

        #region explicit licence server check

        /// <summary>
        /// GETs the licence server's activation endpoint and reads the response.
        /// Parses the JSON array: [0].status=="success", [0].status_code, [0].licence_status, [0].message.
        /// </summary>
        private DirectCheckResult TryDirectLicenceCheck(string licenceKey)
        {
            try
            {
                var domain = GetLicenceDomain();
                var url = LicenceServerUrl
                    + "?woo_sl_action=activate"
                    + "&product_unique_id=" + Uri.EscapeDataString(_productId)
                    + "&licence_key=" + Uri.EscapeDataString(licenceKey)
                    + "&domain=" + Uri.EscapeDataString(domain);

                CrestronConsole.PrintLine("[SonosChime] Direct licence check. domain='" + domain + "'");

                // Timed so the log shows how long the server actually took.
                var timer = System.Diagnostics.Stopwatch.StartNew();
                // Two limits apply: this wait and the HttpClient timeout, both
                // LicenceCheckTimeoutMs, so the wait ends after about 20 s either way.
                var body = RunWithTimeout(() => HttpGet(url), LicenceCheckTimeoutMs);
                // Masks any "hash" string value before logging, so "hash":"9f2c" is logged as
                // "hash":"***".
                var redacted = System.Text.RegularExpressions.Regex.Replace(body, @"(""hash""\s*:\s*"")[^""]*""", "$1***\"");
                CrestronConsole.PrintLine("[SonosChime] Direct licence check responded in " + timer.ElapsedMilliseconds + "ms. Body: " + redacted);

                // A body that is not a JSON array throws here. It is then treated as unreachable,
                // which leads to the cached-licence fallback.
                var payload = JArray.Parse(body);
                // An empty array also counts as unreachable, not as a rejection.
                if (payload.Count == 0)
                    return new DirectCheckResult { Reached = false, Message = "the server returned an empty response" };

                var first = payload[0];
                var status = (string)first["status"];
                var statusCode = (string)first["status_code"];
                var licenceStatus = (string)first["licence_status"];
                var message = (string)first["message"];

                // Any one field is enough: status "error" with licence_status "active" still
                // counts as licensed.
                var licensed = string.Equals(status, "success", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(statusCode, "s100", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(licenceStatus, "active", StringComparison.OrdinalIgnoreCase);

                CrestronConsole.PrintLine("[SonosChime] Direct licence check parsed. status='" + status + "' status_code='" + statusCode
                    + "' licence_status='" + licenceStatus + "' => licensed=" + licensed);

                return new DirectCheckResult
                {
                    Reached = true,
                    Licensed = licensed,
                    Message = string.IsNullOrEmpty(message) ? "the licence server reported '" + (licenceStatus ?? status) + "'" : message
                };
            }
            catch (Exception ex)
            {
                // Full chain, not just the outer message.
                CrestronConsole.PrintLine("[SonosChime] Direct licence check could not reach the server:");
                CrestronConsole.PrintLine(Describe(ex));
                // Only the base message is returned; the full chain has already been logged above.
                return new DirectCheckResult { Reached = false, Message = ex.GetBaseException().Message };
            }
        }

        /// <summary>Whole-chain exception report: type and message, one per wrapped level.</summary>
        private static string Describe(System.Exception exception)
        {
            var sb = new System.Text.StringBuilder();
            var depth = 0;
            for (var current = exception; current != null; current = current.InnerException, depth++)
                sb.AppendLine("  " + new string(' ', depth * 2) + current.GetType().Name + ": " + current.Message);
            return sb.ToString();
        }

        /// <summary>
        /// Synchronous GET over HttpClient, using TLS 1.2.
        /// </summary>
        private static string HttpGet(string url)
        {
            // This setting is process-wide and applies to every later ServicePointManager
            // connection, not only this request.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            // Logged because a wrong processor clock breaks TLS.
            CrestronConsole.PrintLine("[SonosChime] Processor time is " + System.DateTime.Now.ToString("u") + " (a wrong clock breaks TLS).");
            using (var client = new System.Net.Http.HttpClient())
            {
                client.Timeout = TimeSpan.FromMilliseconds(LicenceCheckTimeoutMs);

                // GetAsync does not throw on an HTTP error status. The error body is returned and
                // then either fails to parse or is judged on its fields.
                var response = client.GetAsync(url).GetAwaiter();
                var content = response.GetResult().Content.ReadAsStringAsync().GetAwaiter();
                return content.GetResult();
            }
        }

        /// <summary>
        /// The domain identifying this installation to the licence server.
        /// </summary>
        private static string GetLicenceDomain()
        {
            return CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_DOMAIN_NAME, (short)0);
        }

        #endregion

        /// <summary>
        /// Runs a function that could block on the network, abandoning the WAIT (not the
        /// function) once the timeout elapses.
        /// </summary>
        private static T RunWithTimeout<T>(Func<T> func, int timeoutMs)
        {
            var task = System.Threading.Tasks.Task.Run(func);
            // Task.Wait rethrows a failure of func as AggregateException, so callers use
            // GetBaseException to reach the underlying message.
            if (!task.Wait(timeoutMs))
                throw new TimeoutException();
            return task.Result;
        }

        private void RaiseLicensingChanged()
        {
            // Copied to a local so that a handler removed between the null check and the call is
            // still invoked safely from the copy.
            var handler = LicensingChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private static string GetHardwareId()
        {
            return GetLicenceDomain();
        }

        /// <summary>
        /// Disposes the licensing client.
        /// </summary>
        public void Dispose()
        {
            // Calling this again is a no-op. State and FailureReason are left as they were.
            if (_client == null) return;
            _client.Dispose();
            _client = null;
            _initialisedKey = null;
        }

        private class DirectCheckResult
        {
            /// <summary>
            /// False sends Initialize to the cached-licence fallback. Licensed only matters when
            /// this is true.
            /// </summary>
            public bool Reached { get; set; }
            public bool Licensed { get; set; }
            public string Message { get; set; }
        }
    }
}
