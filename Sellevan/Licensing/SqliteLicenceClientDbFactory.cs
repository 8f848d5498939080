using Microsoft.Data.Sqlite;
using Sellevan.Core.Data.Sqlite.Mono;

namespace Sellevan.LicencingServer.Client
{
    /// <summary>
    /// Opens the licensing client's cache of licences the licence server has validated, creating
    /// its table on first use. One row per product and domain.
    /// </summary>
    public class SqliteLicenceClientDbFactory
    {
        private const string CreateLicenceTable =
            "CREATE TABLE IF NOT EXISTS Licence (" +
            "ProductId TEXT NOT NULL, " +
            "Domain TEXT NOT NULL, " +
            "LicenceKey TEXT NOT NULL, " +
            "Hash TEXT, " +
            "LicenceExpire TEXT, " +
            "ValidatedUtc TEXT NOT NULL, " +
            "PRIMARY KEY (ProductId, Domain))";

        private readonly SqliteInstanceCreator _instanceCreator;

        public SqliteLicenceClientDbFactory(SqliteInstanceCreator instanceCreator)
        {
            _instanceCreator = instanceCreator;
        }

        public SqliteConnection Open()
        {
            var connection = _instanceCreator.OpenConnection();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = CreateLicenceTable;
                command.ExecuteNonQuery();
            }

            return connection;
        }
    }
}
