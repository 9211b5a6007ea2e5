/*
 * Runs SQL through any ADO.NET provider factory. The three public methods each pass a delegate to
 * the private Execute, which binds the parameters and either uses the caller's connection or opens
 * one for the call. A connection opened here is disposed after the call; one passed in is left
 * open for its owner.
 */
using System;
using System.Data;
using System.Data.Common;

namespace DatabaseExtend
{
    /// <summary>
    /// 数据库访问：一个 DbProviderFactory 加一个连接字符串。宿主程序启动时创建并设为 Default，
    /// 不传 db/conn 的调用都走 Default；传入 conn（和 trans）时命令在该连接和事务上执行。
    /// 参数按位置命名为 @p0、@p1 …
    /// </summary>
    public class Database
    {
        /// <summary>
        /// 默认数据库，由宿主程序设置
        /// </summary>
        public static Database Default { get; set; }

        private readonly DbProviderFactory _factory;
        private readonly string _connectionString;

        public Database(DbProviderFactory factory, string connectionString)
        {
            _factory = factory;
            _connectionString = connectionString;
        }

        /// <summary>
        /// 打开一个新连接
        /// </summary>
        public DbConnection OpenConnection()
        {
            DbConnection conn = _factory.CreateConnection();
            conn.ConnectionString = _connectionString;
            conn.Open();
            return conn;
        }

        /// <summary>
        /// 查询，返回可写的 DataTable
        /// </summary>
        public DataTable ExecuteDataTable(DbConnection conn, DbTransaction trans, string sql, params object[] values)
        {
            return Execute(conn, trans, sql, values, cmd =>
            {
                DataTable table = new DataTable();
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    // Load reads the whole result before the reader and any connection opened here
                    // are closed.
                    table.Load(reader);
                }
                return table;
            });
        }

        /// <summary>
        /// 返回第一行第一列
        /// </summary>
        public object ExecuteScalar(DbConnection conn, DbTransaction trans, string sql, params object[] values)
        {
            return Execute(conn, trans, sql, values, cmd => cmd.ExecuteScalar());
        }

        /// <summary>
        /// 执行语句，返回影响行数
        /// </summary>
        public int ExecuteNonQuery(DbConnection conn, DbTransaction trans, string sql, params object[] values)
        {
            return Execute(conn, trans, sql, values, cmd => cmd.ExecuteNonQuery());
        }

        private T Execute<T>(DbConnection conn, DbTransaction trans, string sql, object[] values, Func<DbCommand, T> run)
        {
            // ownConnection is set only when the caller passed none, so finally disposes only a
            // connection created here.
            DbConnection ownConnection = conn == null ? OpenConnection() : null;
            try
            {
                using (DbCommand cmd = (conn ?? ownConnection).CreateCommand())
                {
                    cmd.CommandText = sql;
                    // A transaction is attached only to a caller's connection, because a freshly
                    // opened connection cannot belong to it; trans is ignored when conn is null.
                    cmd.Transaction = conn == null ? null : trans;
                    for (int i = 0; i < values.Length; i++)
                    {
                        DbParameter parameter = cmd.CreateParameter();
                        // The value at zero-based index n must appear in the text as @pn; values
                        // ("C001", 29) bind @p0 and @p1.
                        parameter.ParameterName = "@p" + i;
                        // Null is sent as DBNull.Value, which providers need to pass SQL NULL.
                        parameter.Value = values[i] ?? DBNull.Value;
                        cmd.Parameters.Add(parameter);
                    }
                    return run(cmd);
                }
            }
            finally
            {
                ownConnection?.Dispose();
            }
        }
    }
}
