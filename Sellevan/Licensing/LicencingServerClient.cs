using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Sellevan.Core.Utils;
using Sellevan.Licencing.Common.Models;
using Sellevan.Logging.Abstractions;

namespace Sellevan.LicencingServer.Client
{
    /// <summary>
    /// Checks a product's licence key with the licence server and keeps the licence the server
    /// validated in a SQLite cache, which answers for the server while it cannot be reached.
    /// 
    /// The server is asked as GET &lt;url&gt;?woo_sl_action=...&amp;product_unique_id=...&amp;licence_key=...&amp;domain=...
    /// and answers a JSON array whose first entry holds status, status_code, licence_status and message.
    /// </summary>
    public class LicencingServerClient : IDisposable
    {
        private readonly IHttpClient _http;
        private readonly string _url;
        private readonly ILog _log;
        private readonly SqliteLicenceClientDbFactory _dbFactory;
        private readonly string _productId;
        private readonly string _licenceKey;
        private readonly CancellationTokenSource _disposing = new CancellationTokenSource();

        public LicencingServerClient(IHttpClient http, string url, ILog log, SqliteLicenceClientDbFactory dbFactory,
            string hardwareId, string productId, string licenceKey)
        {
            _http = http;
            _url = url;
            _log = log;
            _dbFactory = dbFactory;
            _productId = productId;
            _licenceKey = licenceKey;
            Domain = hardwareId;
            Sku = productId;
        }

        /// <summary>
        /// Raised when a licence check has settled Iset.
        /// </summary>
        public event EventHandler LicensingChanged;

        /// <summary>
        /// True while a licence the server validated is in force.
        /// </summary>
        public bool Iset { get; private set; }

        /// <summary>
        /// The licence in force; null until a check has found one.
        /// </summary>
        public LicenceEntity LicenceEntity { get; private set; }

        /// <summary>
        /// The key of the licence in force, else the key the client was given.
        /// </summary>
        public string ActiveLicenceKey
        {
            get { return LicenceEntity != null ? LicenceEntity.LicenceKey : _licenceKey; }
        }

        public string LicenceExpire
        {
            get { return LicenceEntity == null ? null : LicenceEntity.LicenceExpire; }
        }

        public string Sku { get; }

        /// <summary>
        /// The installation's domain as the licence server knows it.
        /// </summary>
        public string Domain { get; }

        /// <summary>
        /// Asks the licence server to activate the key on this domain; without a key, the cached
        /// licence's key is asked for. A licence the server validates is cached, one it refuses is
        /// dropped from the cache. When the server cannot be reached, the cached licence answers
        /// if it has not expired.
        /// </summary>
        public async Task<LicenceVerdict> CheckLicence()
        {
            var cached = LoadCachedLicence();
            if (cached != null && !string.IsNullOrEmpty(_licenceKey) && cached.LicenceKey != _licenceKey)
            {
                cached = null;
            }

            var licenceKey = string.IsNullOrEmpty(_licenceKey) && cached != null ? cached.LicenceKey : _licenceKey;
            if (string.IsNullOrEmpty(licenceKey))
            {
                return Settle(null, new LicenceVerdict { Status = "error", Message = "No licence key was given and none is cached." });
            }

            JObject answer;
            try
            {
                answer = await RequestAsync("activate", _productId, licenceKey);
            }
            catch (Exception e)
            {
                _log.Exception(e, "The licence server could not be reached.");
                var trusted = cached != null && !IsExpired(cached) ? cached : null;
                return Settle(trusted, new LicenceVerdict
                {
                    Status = trusted != null ? "cached" : "unreachable",
                    Message = e.GetBaseException().Message
                });
            }

            var status = (string)answer["status"];
            var statusCode = (string)answer["status_code"];
            var licenceStatus = (string)answer["licence_status"];
            var message = (string)answer["message"];

            LicenceEntity validated = null;
            if (string.Equals(status, "success", StringComparison.OrdinalIgnoreCase)
                || string.Equals(statusCode, "s100", StringComparison.OrdinalIgnoreCase)
                || string.Equals(licenceStatus, "active", StringComparison.OrdinalIgnoreCase))
            {
                validated = new LicenceEntity
                {
                    ProductId = _productId,
                    Domain = Domain,
                    LicenceKey = licenceKey,
                    Hash = (string)answer["hash"],
                    LicenceExpire = (string)answer["licence_expire"],
                    ValidatedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                };
                SaveCachedLicence(validated);
            }
            else
            {
                DeleteCachedLicence(licenceKey);
            }

            return Settle(validated, new LicenceVerdict { Status = status, Message = message });
        }

        /// <summary>
        /// Asks the licence server for a product's version information.
        /// </summary>
        public async Task<VersionInfo> GetVersionInfoAsync(string sku)
        {
            var answer = await RequestAsync("code_version", sku, ActiveLicenceKey);
            return new VersionInfo { Message = answer["message"] };
        }

        private LicenceVerdict Settle(LicenceEntity licence, LicenceVerdict verdict)
        {
            LicenceEntity = licence;
            Iset = licence != null;
            _log.Event(LogEventLevel.Information, "Licence check: " + verdict.Status + " (" + verdict.Message + "), licensed: " + Iset);
            LicensingChanged?.Invoke(this, EventArgs.Empty);
            return verdict;
        }

        private async Task<JObject> RequestAsync(string action, string productId, string licenceKey)
        {
            var url = _url
                + "?woo_sl_action=" + action
                + "&product_unique_id=" + Uri.EscapeDataString(productId ?? "")
                + "&licence_key=" + Uri.EscapeDataString(licenceKey ?? "")
                + "&domain=" + Uri.EscapeDataString(Domain ?? "");

            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            using (var response = await _http.SendAsync(request, _disposing.Token))
            {
                response.EnsureSuccessStatusCode();
                var answer = JArray.Parse(await response.Content.ReadAsStringAsync()).First as JObject;
                if (answer == null)
                {
                    throw new InvalidDataException("The licence server returned an empty response.");
                }

                return answer;
            }
        }

        private static bool IsExpired(LicenceEntity licence)
        {
            DateTime expire;
            return !string.IsNullOrEmpty(licence.LicenceExpire)
                && (!DateTime.TryParse(licence.LicenceExpire, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out expire)
                    || expire.Date < DateTime.UtcNow.Date);
        }

        #region licence cache

        private LicenceEntity LoadCachedLicence()
        {
            using (var connection = _dbFactory.Open())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT LicenceKey, Hash, LicenceExpire, ValidatedUtc FROM Licence WHERE ProductId = $productId AND Domain = $domain";
                command.Parameters.AddWithValue("$productId", _productId);
                command.Parameters.AddWithValue("$domain", Domain);
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        return null;
                    }

                    return new LicenceEntity
                    {
                        ProductId = _productId,
                        Domain = Domain,
                        LicenceKey = reader.GetString(0),
                        Hash = reader.IsDBNull(1) ? null : reader.GetString(1),
                        LicenceExpire = reader.IsDBNull(2) ? null : reader.GetString(2),
                        ValidatedUtc = reader.GetString(3)
                    };
                }
            }
        }

        /// <summary>
        /// Only a licence the server has just validated is written here.
        /// </summary>
        private void SaveCachedLicence(LicenceEntity licence)
        {
            using (var connection = _dbFactory.Open())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "INSERT OR REPLACE INTO Licence (ProductId, Domain, LicenceKey, Hash, LicenceExpire, ValidatedUtc) "
                    + "VALUES ($productId, $domain, $licenceKey, $hash, $licenceExpire, $validatedUtc)";
                command.Parameters.AddWithValue("$productId", licence.ProductId);
                command.Parameters.AddWithValue("$domain", licence.Domain);
                command.Parameters.AddWithValue("$licenceKey", licence.LicenceKey);
                command.Parameters.AddWithValue("$hash", (object)licence.Hash ?? DBNull.Value);
                command.Parameters.AddWithValue("$licenceExpire", (object)licence.LicenceExpire ?? DBNull.Value);
                command.Parameters.AddWithValue("$validatedUtc", licence.ValidatedUtc);
                command.ExecuteNonQuery();
            }
        }

        private void DeleteCachedLicence(string licenceKey)
        {
            using (var connection = _dbFactory.Open())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "DELETE FROM Licence WHERE ProductId = $productId AND Domain = $domain AND LicenceKey = $licenceKey";
                command.Parameters.AddWithValue("$productId", _productId);
                command.Parameters.AddWithValue("$domain", Domain);
                command.Parameters.AddWithValue("$licenceKey", licenceKey);
                command.ExecuteNonQuery();
            }
        }

        #endregion

        public void Dispose()
        {
            _disposing.Cancel();
        }
    }
}
