using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using DatabaseExtend;
using SqlServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brineren.Safe.Controller.Tests
{
    /// <summary>
    /// One stand-in database for the whole run, made from the shipped schema and set as the default,
    /// as a host does at start. Tests use their own order and shop numbers.
    /// </summary>
    public static class TestDb
    {
        static TestDb()
        {
            string path = Path.Combine(Path.GetTempPath(), "brineren-tests-" + Guid.NewGuid().ToString("N") + ".db");
            Database.Default = new Database(SqlServerFactory.Instance, "Data Source=" + path);
            Database.Default.ExecuteNonQuery(null, null, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Sql", "schema.sql")));
        }

        public static Database Db => Database.Default;

        /// <summary>
        /// A fresh number, so tests don't share rows; it never starts with 0, so it reads back the same as a long
        /// </summary>
        public static string NewId(string prefix = "")
        {
            return prefix + "1" + DateTime.Now.Ticks.ToString().Substring(6) + Interlocked.Increment(ref _next);
        }

        private static int _next;

        /// <summary>
        /// Inserts one row whose columns are the properties of an anonymous object
        /// </summary>
        public static void Insert(string table, object row)
        {
            var props = row.GetType().GetProperties();
            Db.ExecuteNonQuery(null, null, "INSERT INTO " + table + " (" + string.Join(", ", props.Select(p => p.Name)) + ") VALUES ("
                + string.Join(", ", props.Select((p, i) => "@p" + i)) + ")", props.Select(p => p.GetValue(row)).ToArray());
        }

        public static DataTable Query(string sql, params object[] values)
        {
            return Db.ExecuteDataTable(null, null, sql, values);
        }

        /// <summary>
        /// A caller's table with these columns and one row per RetailOrderID
        /// </summary>
        public static DataTable Orders(string[] columns, params string[] retailOrderIds)
        {
            DataTable table = new DataTable();
            table.Columns.Add("RetailOrderID");
            foreach (string column in columns)
            {
                table.Columns.Add(column);
            }
            foreach (string id in retailOrderIds)
            {
                table.Rows.Add(id);
            }
            return table;
        }
    }
}
