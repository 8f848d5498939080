using Microsoft.Data.Sqlite;

namespace Sellevan.Core.Data.Sqlite.Mono
{
    /// <summary>
    /// Opens connections to one SQLite database file, which is created on first use.
    /// </summary>
    public class SqliteInstanceCreator
    {
        private readonly string _connectionString;

        public SqliteInstanceCreator(string dbFilePath)
        {
            _connectionString = new SqliteConnectionStringBuilder { DataSource = dbFilePath }.ToString();
        }

        public SqliteConnection OpenConnection()
        {
            var connection = new SqliteConnection(_connectionString);
            connection.Open();
            return connection;
        }
    }
}
