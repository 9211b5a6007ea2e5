/*
 * Reads and writes order rows for receiver-data encryption. Each query gets its WHERE clause from
 * the RetailOrderID values of a caller's DataTable through SelectByRetailOrderID, which appends an
 * IN list of positional @p parameters after any parameters the SQL already uses. Overloads without
 * a Database argument pass Database.Default with no connection or transaction, so Default must be
 * set first. GetSendWmsOrder chains two such queries and feeds the orders it found into the goods
 * query. The insert methods run each statement on its own connection from the default database.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using CommonExtend;
using DatabaseExtend;

namespace Brineren.Safe.Dal.Process
{
    /// <summary>
    /// 订单加解密相关的数据读写
    /// </summary>
    public class KS2_OrderSafeProcess
    {
        /// <summary>
        /// 订单加密信息：订单的收件人、买家、加密与检索列，店铺的授权信息，以及店铺的 KS2_JDAlwaysDecryptMobile 配置
        /// </summary>
        private const string _orderEncryptInfoSql = "SELECT o.RetailOrderID, o.EOrderID, o.OldEOrderID, o.KSCustomer_ID, o.PlatformID, o.OrderType, o.OrderStatusID,"
            + " o.IsSplit, o.IsManual, o.IsManualUpdateReceiverInfo, o.IsOMSEncryption, o.oaid,"
            + " o.ReceiverName, o.ReceiverMobile, o.ReceiverPhone, o.ReceiverAddress,"
            + " o.ReceiverNameEncrypt, o.ReceiverMobileEncrypt, o.ReceiverPhoneEncrypt, o.ReceiverAddressEncrypt,"
            + " o.ReceiverNameStringIndex, o.ReceiverMobileStringIndex, o.ReceiverPhoneStringIndex, o.ReceiverAddressStringIndex,"
            + " o.BuyerNo, o.BuyerAlipayNo, o.BuyerEmail, o.BuyerNoEncrypt, o.BuyerAlipayNoEncrypt, o.BuyerEmailEncrypt,"
            + " c.SessionKey, c.SessionKeyOverdue, c.AppKey, c.AppSecret, c.SellerNo,"
            + " (SELECT op.[Data] FROM KS2_Options op WHERE op.KSCustomer_ID=o.KSCustomer_ID AND op.[Key]='KS2_JDAlwaysDecryptMobile') AS KS2_JDAlwaysDecryptMobile"
            + " FROM KS2_RetailOrder o LEFT JOIN KSCustomerEx c ON c.KSCustomer_ID=o.KSCustomer_ID";

        /// <summary>
        /// 推送 WMS 的订单：订单信息和店铺的卖家昵称、SessionKey
        /// </summary>
        private const string _sendWmsOrderSql = "SELECT o.RetailOrderID, o.EOrderID, o.OldEOrderID, o.Warehouse_No, o.RetailOrderDate, o.PayTime, o.PaymentAmount,"
            + " o.SellerRemark, o.BuyerRemark, o.ReceiverState, o.ReceiverCity, o.ReceiverDistrict,"
            + " o.ReceiverName, o.ReceiverMobile, o.ReceiverPhone, o.ReceiverAddress,"
            + " o.ReceiverNameEncrypt, o.ReceiverMobileEncrypt, o.ReceiverPhoneEncrypt, o.ReceiverAddressEncrypt,"
            + " o.ReceiverNameStringIndex, o.ReceiverMobileStringIndex, o.ReceiverPhoneStringIndex, o.ReceiverAddressStringIndex,"
            + " c.SellerNo, c.SessionKey"
            + " FROM KS2_RetailOrder o LEFT JOIN KSCustomerEx c ON c.KSCustomer_ID=o.KSCustomer_ID";

        /// <summary>
        /// 按调用方数据中的 RetailOrderID 读取订单加密信息（默认数据库）
        /// </summary>
        public DataTable GetOrderEncryptInfo(DataTable retailOrderData)
        {
            return GetOrderEncryptInfo(retailOrderData, Database.Default, null, null);
        }

        /// <summary>
        /// 按调用方数据中的 RetailOrderID 读取订单加密信息（调用方的连接和事务）
        /// </summary>
        public DataTable GetOrderEncryptInfo(DataTable retailOrderData, Database db, DbConnection conn, DbTransaction trans)
        {
            // Appending " WHERE" leaves SelectByRetailOrderID to finish the clause. An input table
            // with no rows returns an empty DataTable with no columns, and no query runs.
            return SelectByRetailOrderID(db, conn, trans, _orderEncryptInfoSql + " WHERE", retailOrderData);
        }

        /// <summary>
        /// 店铺的接口授权信息（AppKey、AppSecret、SellerNo、SessionKey），没有时为 null
        /// </summary>
        public DataRow GetApiInfo(string ksCustomerId)
        {
            // When several KSCustomerEx rows share the id, only the first one returned is used.
            DataTable dt = Database.Default.ExecuteDataTable(null, null, "SELECT AppKey, AppSecret, SellerNo, SessionKey FROM KSCustomerEx WHERE KSCustomer_ID=@p0", ksCustomerId);
            return dt.Rows.Count > 0 ? dt.Rows[0] : null;
        }

        /// <summary>
        /// 读取要推送 WMS 的订单和商品（默认数据库）
        /// </summary>
        public DataSet GetSendWmsOrder(DataTable dtRetailOrder, string platformId)
        {
            return GetSendWmsOrder(dtRetailOrder, Database.Default, null, null, platformId);
        }

        /// <summary>
        /// 读取要推送 WMS 的订单（表 KS2_RetailOrder，只取该平台的）和商品（表 KS2_RetailOrderGoods）
        /// </summary>
        public DataSet GetSendWmsOrder(DataTable dtRetailOrder, Database db, DbConnection conn, DbTransaction trans, string platformId)
        {
            DataSet ds = new DataSet();
            // platformId becomes @p0, so the order ids are numbered from @p1; two ids give "WHERE
            // o.PlatformID=@p0 AND RetailOrderID IN (@p1, @p2)".
            DataTable orders = SelectByRetailOrderID(db, conn, trans, _sendWmsOrderSql + " WHERE o.PlatformID=@p0 AND", dtRetailOrder, platformId);
            orders.TableName = "KS2_RetailOrder";
            ds.Tables.Add(orders);
            // Goods are selected by the ids of the orders actually found, already filtered by
            // platform, not by the caller's list. If no order matched, the goods table is empty
            // and no goods query runs.
            DataTable goods = SelectByRetailOrderID(db, conn, trans, "SELECT RetailOrderID, BarCode, Quantity, DiscountPrice FROM KS2_RetailOrderGoods WHERE", orders);
            goods.TableName = "KS2_RetailOrderGoods";
            ds.Tables.Add(goods);
            return ds;
        }

        /// <summary>
        /// 保存推送 WMS 订单的检索值
        /// </summary>
        public void SaveSendOrderIndex(Dictionary<string, string> sentOrder)
        {
            // All five keys must be present or the indexer throws KeyNotFoundException. The
            // ReceiverAddress column receives the ReceiverAddressStringIndex entry.
            Database.Default.ExecuteNonQuery(null, null, "INSERT INTO KS2_SendOrderIndex (RetailOrderID, ReceiverName, ReceiverPhone, ReceiverMobile, ReceiverAddress) VALUES (@p0, @p1, @p2, @p3, @p4)",
                sentOrder["RetailOrderID"], sentOrder["ReceiverName"], sentOrder["ReceiverPhone"], sentOrder["ReceiverMobile"], sentOrder["ReceiverAddressStringIndex"]);
        }

        /// <summary>
        /// 保存订单的隐私号信息，每行一条
        /// </summary>
        public void SaveOrderSecretInfoAysn(DataTable table)
        {
            List<string> columns = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
            // Column names go into the SQL text unquoted, so they must match KS2_OrderSecretInfo's
            // columns. Parameter i lines up with column i: columns (A, B) give "INSERT INTO
            // KS2_OrderSecretInfo (A, B) VALUES (@p0, @p1)".
            string sql = "INSERT INTO KS2_OrderSecretInfo (" + string.Join(", ", columns) + ") VALUES (" + string.Join(", ", columns.Select((c, i) => "@p" + i)) + ")";
            foreach (DataRow row in table.Rows)
            {
                // ItemArray is in column order, matching the @p numbering. Each row runs as its
                // own statement with no shared transaction, so a failing row leaves earlier rows
                // inserted.
                Database.Default.ExecuteNonQuery(null, null, sql, row.ItemArray);
            }
        }

        /// <summary>
        /// 在 sql 后接 RetailOrderID IN (…)，取 rows 中不重复的 RetailOrderID；values 是 sql 里已有的参数
        /// </summary>
        private static DataTable SelectByRetailOrderID(Database db, DbConnection conn, DbTransaction trans, string sql, DataTable rows, params object[] values)
        {
            // values become the leading parameters; ToList copies them so the caller's array is
            // left unchanged.
            List<object> parameters = values.ToList();
            // rows must have a RetailOrderID column. DBNull becomes an empty string, and Distinct
            // sends each id once.
            List<string> ids = rows.AsEnumerable().Select(r => ConvertService.ConvertToString(r["RetailOrderID"])).Distinct().ToList();
            if (ids.Count == 0)
            {
                return new DataTable();
            }
            // Names continue after the existing parameters: with one prior value and ids (R1, R2)
            // this gives "@p1, @p2".
            string names = string.Join(", ", ids.Select((id, i) => "@p" + (parameters.Count + i)));
            parameters.AddRange(ids);
            // The full list is passed positionally, so Execute binds @p0 upward in the order the
            // text uses.
            return db.ExecuteDataTable(conn, trans, sql + " RetailOrderID IN (" + names + ")", parameters.ToArray());
        }
    }
}
