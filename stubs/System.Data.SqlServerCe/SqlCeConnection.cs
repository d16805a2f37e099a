// Stand-in for SQL Server Compact's SqlCeConnection, handing the work to SQLite (Mono.Data.Sqlite).
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : DbConnection
    {
        private string connectionString;

        internal SqliteConnection Inner { get; private set; }

        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// Keeps the SQL CE string as given, since LINQ to SQL reads the .sdf path back from it;
        /// only its Data Source reaches SQLite, every other SQL CE setting is ignored.
        /// </summary>
        public override string ConnectionString
        {
            get => connectionString;
            set
            {
                Inner?.Dispose();
                connectionString = value ?? string.Empty;
                Inner = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DataSourceOf(connectionString) }.ToString());
            }
        }

        internal static string DataSourceOf(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            return builder.TryGetValue("Data Source", out var path) ? path.ToString() : string.Empty;
        }

        public override string Database => DataSource;

        public override string DataSource => DataSourceOf(connectionString);

        public override string ServerVersion => Inner.ServerVersion;

        public override ConnectionState State => Inner.State;

        public override void Open() => Inner.Open();

        public override void Close() => Inner.Close();

        public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) =>
            new SqlCeTransaction(this, Inner.BeginTransaction());

        protected override DbCommand CreateDbCommand() => new SqlCeCommand { Connection = this };

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
