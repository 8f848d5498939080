// PLACEHOLDER (issue 5)
using System;
using System.Threading.Tasks;
using Sellevan.Core.Utils;
using Sellevan.Licencing.Common.Models;
using Sellevan.Logging.Abstractions;

namespace Sellevan.Licencing.Common.Models { public class LicenceEntity { public string Hash { get; set; } } public class LicenceVerdict { public string Status { get; set; } } public class VersionInfo { public object Message { get; set; } } }
namespace Sellevan.Core.Data.Sqlite.Mono { public class SqliteInstanceCreator { public SqliteInstanceCreator(string path) { } } }
namespace Sellevan.LicencingServer.Client
{
    public class SqliteLicenceClientDbFactory { public SqliteLicenceClientDbFactory(Sellevan.Core.Data.Sqlite.Mono.SqliteInstanceCreator c) { } }
    public class LicencingServerClient : IDisposable
    {
        public LicencingServerClient(IHttpClient http, string url, ILog log, SqliteLicenceClientDbFactory db, string hardwareId, string productId, string licenceKey) { }
        public string ActiveLicenceKey { get; }
        public event EventHandler LicensingChanged;
        public Task<LicenceVerdict> CheckLicence() => Task.FromResult<LicenceVerdict>(null);
        public bool Iset { get; }
        public string LicenceExpire { get; }
        public string Sku { get; }
        public string Domain { get; }
        public LicenceEntity LicenceEntity { get; }
        public Task<VersionInfo> GetVersionInfoAsync(string sku) => Task.FromResult<VersionInfo>(null);
        public void Dispose() { }
    }
}
