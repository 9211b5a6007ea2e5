/*
 * Helpers over Database. Each overload without a db argument forwards to Database.Default with no
 * connection or transaction; the others run on the caller's. GetTableData assembles its SELECT
 * from raw text fragments rather than parameters, so a non-empty where must begin with a connector
 * such as AND.
 */
using System.Data;
using System.Data.Common;
using CommonExtend;
using DatabaseExtend;

namespace Brineren.Tool
{
    /// <summary>
    /// 通用数据读取
    /// </summary>
    public class Tool
    {
        /// <summary>
        /// 读取系统级（不属于任何客户）的 KS2_Options 配置值，没有时为空字符串
        /// </summary>
        public static string GetOptionsData(string key)
        {
            // COALESCE makes NULL and empty KSCustomer_ID both count as system-level.
            // ExecuteScalar yields null when no row matches, and ConvertToString turns that into
            // an empty string.
            return ConvertService.ConvertToString(Database.Default.ExecuteScalar(null, null, "SELECT [Data] FROM KS2_Options WHERE [Key]=@p0 AND COALESCE(KSCustomer_ID,'')=''", key));
        }

        /// <summary>
        /// 在默认数据库上返回第一行第一列
        /// </summary>
        public static object GetScalar(string sql)
        {
            return GetScalar(Database.Default, null, null, sql);
        }

        /// <summary>
        /// 在调用方的连接和事务上返回第一行第一列
        /// </summary>
        public static object GetScalar(Database db, DbConnection conn, DbTransaction trans, string sql)
        {
            return db.ExecuteScalar(conn, trans, sql);
        }

        /// <summary>
        /// 在默认数据库上执行 SELECT {fields} FROM {tableName} WHERE 1=1 {where}
        /// </summary>
        /// <param name="isNoLock">调用方的脏读提示；语句照原样执行，返回的数据不受影响</param>
        public static DataSet GetTableData(string tableName, string fields, string where, bool isNoLock)
        {
            return GetTableData(Database.Default, null, null, tableName, fields, where, isNoLock);
        }

        /// <summary>
        /// 在调用方的连接和事务上执行 SELECT {fields} FROM {tableName} WHERE 1=1 {where}
        /// </summary>
        /// <param name="isNoLock">调用方的脏读提示；语句照原样执行，返回的数据不受影响</param>
        public static DataSet GetTableData(Database db, DbConnection conn, DbTransaction trans, string tableName, string fields, string where, bool isNoLock)
        {
            DataSet ds = new DataSet();
            // An empty where selects every row; where "AND Id=1" with fields "*" and table "T"
            // gives "SELECT * FROM T WHERE 1=1 AND Id=1".
            ds.Tables.Add(db.ExecuteDataTable(conn, trans, "SELECT " + fields + " FROM " + tableName + " WHERE 1=1 " + where));
            return ds;
        }
    }
}
