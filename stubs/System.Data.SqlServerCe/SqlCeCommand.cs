// Stand-in for SQL Server Compact's SqlCeCommand, handing the work to SQLite (Mono.Data.Sqlite).
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// Rewrites the few SQL CE forms that LINQ to SQL and Storage emit but SQLite does not take;
    /// parameters are SQLite's own, since LINQ to SQL only creates, fills and adds them.
    /// </summary>
    public sealed class SqlCeCommand : DbCommand
    {
        private static readonly Regex Top = new Regex(@"^(\s*SELECT\s+)TOP\s*\((\d+)\)", RegexOptions.IgnoreCase);
        private static readonly Regex IdentityValue = new Regex(@"CONVERT\s*\(\s*Int\s*,\s*@@IDENTITY\s*\)", RegexOptions.IgnoreCase);
        private static readonly Regex IdentityColumn = new Regex(@"(\[\w+\])\s+Int\s+NOT\s+NULL\s+IDENTITY\b", RegexOptions.IgnoreCase);
        private static readonly Regex PrimaryKeyConstraint = new Regex(@",\s*CONSTRAINT\s+\[[^\]]*\]\s+PRIMARY\s+KEY\s*\(\s*(\[\w+\])\s*\)", RegexOptions.IgnoreCase);
        private static readonly Regex SchemaColumns = new Regex(@"\bINFORMATION_SCHEMA\.COLUMNS\b", RegexOptions.IgnoreCase);

        private const string SchemaColumnsQuery =
            "(SELECT m.name AS TABLE_NAME, c.name AS COLUMN_NAME FROM sqlite_master AS m, pragma_table_info(m.name) AS c WHERE m.type = 'table')";

        private readonly SqliteCommand inner = new SqliteCommand();
        private SqlCeConnection connection;
        private SqlCeTransaction transaction;
        private string commandText;

        public override string CommandText
        {
            get => commandText;
            set
            {
                commandText = value;
                inner.CommandText = ToSqlite(value);
            }
        }

        /// <summary>
        /// TOP (n) becomes LIMIT n, @@IDENTITY becomes last_insert_rowid(), an IDENTITY key column
        /// becomes INTEGER PRIMARY KEY AUTOINCREMENT (dropping its separate PRIMARY KEY constraint),
        /// and INFORMATION_SCHEMA.COLUMNS is answered from sqlite_master and pragma_table_info.
        /// </summary>
        private static string ToSqlite(string sql)
        {
            if (string.IsNullOrEmpty(sql))
                return sql;

            // Only a TOP (n) at the very start of the statement is rewritten, with LIMIT appended
            // at the end: "SELECT TOP (1) [Id] FROM [T]" becomes "SELECT [Id] FROM [T] LIMIT 1". A
            // TOP anywhere else reaches SQLite unchanged.
            var top = Top.Match(sql);
            if (top.Success)
                sql = sql.Substring(0, top.Index) + top.Groups[1].Value + sql.Substring(top.Index + top.Length) + " LIMIT " + top.Groups[2].Value;

            var identity = IdentityColumn.Match(sql);
            if (identity.Success)
            {
                var column = identity.Groups[1].Value;
                sql = IdentityColumn.Replace(sql, "$1 INTEGER PRIMARY KEY AUTOINCREMENT");
                // SQLite allows one primary key per table and the rewritten column already is it,
                // so only a constraint on that same column is dropped; a key on another column, or
                // on several, is kept.
                sql = PrimaryKeyConstraint.Replace(sql, m => m.Groups[1].Value == column ? string.Empty : m.Value);
            }

            sql = IdentityValue.Replace(sql, "last_insert_rowid()");
            return SchemaColumns.Replace(sql, SchemaColumnsQuery);
        }

        public override int CommandTimeout
        {
            get => inner.CommandTimeout;
            set => inner.CommandTimeout = value;
        }

        public override CommandType CommandType
        {
            get => inner.CommandType;
            set => inner.CommandType = value;
        }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource
        {
            get => inner.UpdatedRowSource;
            set => inner.UpdatedRowSource = value;
        }

        protected override DbConnection DbConnection
        {
            get => connection;
            set
            {
                connection = (SqlCeConnection)value;
                inner.Connection = connection?.Inner;
            }
        }

        protected override DbTransaction DbTransaction
        {
            get => transaction;
            set
            {
                transaction = (SqlCeTransaction)value;
                inner.Transaction = transaction?.Inner;
            }
        }

        protected override DbParameterCollection DbParameterCollection => inner.Parameters;

        protected override DbParameter CreateDbParameter() => inner.CreateParameter();

        public override void Cancel() => inner.Cancel();

        public override void Prepare() => inner.Prepare();

        public override int ExecuteNonQuery() => inner.ExecuteNonQuery();

        public override object ExecuteScalar() => inner.ExecuteScalar();

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) =>
            new SqlCeDataReader(inner.ExecuteReader(behavior));

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
