// Stand-in for SQL Server, which production runs on and which doesn't run here: a DbProviderFactory
// over SQLite (Microsoft.Data.Sqlite) whose commands turn the T-SQL that the library sends into
// SQLite's: "SELECT TOP n ..." becomes "... LIMIT n", an inner TOP n is dropped (a scalar subquery
// takes the first row) and ISNULL( becomes IFNULL(. [Key] and [Data] are taken by SQLite as they are.
// DECIMAL(p, s) becomes REAL, so amounts keep their fractions in every row (SQLite would store 30.00 as
// an integer, and the reader types a column from the most common storage class in its table). Like SQL
// Server, which takes no lock at BEGIN and lets a reader's transaction go on beside a writer,
// connections open in WAL journal mode and begin their transactions deferred.
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public class SqlServerFactory : DbProviderFactory
    {
        public static readonly SqlServerFactory Instance = new SqlServerFactory();

        public override DbConnection CreateConnection()
        {
            return new SqlServerConnection();
        }

        public override DbCommand CreateCommand()
        {
            return new SqlServerCommand();
        }

        public override DbParameter CreateParameter()
        {
            return new SqliteParameter();
        }
    }

    public class SqlServerConnection : SqliteConnection
    {
        public override SqliteCommand CreateCommand()
        {
            return new SqlServerCommand { Connection = this, Transaction = Transaction, CommandTimeout = DefaultTimeout };
        }

        public override void Open()
        {
            base.Open();
            using (SqliteCommand walMode = CreateCommand())
            {
                walMode.CommandText = "PRAGMA journal_mode=WAL";
                walMode.ExecuteNonQuery();
            }
        }

        public override SqliteTransaction BeginTransaction(IsolationLevel isolationLevel, bool deferred)
        {
            return base.BeginTransaction(isolationLevel, true);
        }
    }

    public class SqlServerCommand : SqliteCommand
    {
        private static readonly Regex _leadingTop = new Regex(@"^\s*SELECT\s+TOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
        private static readonly Regex _innerTop = new Regex(@"\bSELECT\s+TOP\s+\d+\s+", RegexOptions.IgnoreCase);
        private static readonly Regex _isNull = new Regex(@"\bISNULL\s*\(", RegexOptions.IgnoreCase);
        private static readonly Regex _decimal = new Regex(@"\bDECIMAL\s*\(\s*\d+\s*,\s*\d+\s*\)", RegexOptions.IgnoreCase);

        public override string CommandText
        {
            get { return base.CommandText; }
            set { base.CommandText = ToSqlite(value); }
        }

        /// <summary>
        /// T-SQL to SQLite, for the forms the library uses
        /// </summary>
        public static string ToSqlite(string sql)
        {
            if (string.IsNullOrEmpty(sql))
            {
                return sql;
            }
            Match top = _leadingTop.Match(sql);
            string limit = top.Success ? " LIMIT " + top.Groups[1].Value : string.Empty;
            sql = _innerTop.Replace(sql, "SELECT ");
            sql = _decimal.Replace(sql, "REAL");
            return _isNull.Replace(sql, "IFNULL(") + limit;
        }
    }
}
