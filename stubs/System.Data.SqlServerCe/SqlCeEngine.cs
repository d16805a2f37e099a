// Stand-in for SQL Server Compact's SqlCeEngine, handing the work to SQLite (Mono.Data.Sqlite).
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// LINQ to SQL's CreateDatabase finds this class by name, builds it from the connection string
    /// and calls CreateDatabase, then creates the tables itself over the connection.
    /// </summary>
    public sealed class SqlCeEngine : IDisposable
    {
        private readonly string connectionString;

        public SqlCeEngine(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// Refuses an existing file as SQL CE does, since SQLite's CreateFile would empty it.
        /// </summary>
        public void CreateDatabase()
        {
            var path = SqlCeConnection.DataSourceOf(connectionString);
            if (File.Exists(path))
                throw new InvalidOperationException("The database file already exists: " + path);
            SqliteConnection.CreateFile(path);
        }

        public void Dispose() { }
    }
}
