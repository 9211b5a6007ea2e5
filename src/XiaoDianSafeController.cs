/*
 * Decrypts and indexes the receiver fields (name, mobile, phone, address) of orders held in
 * DataTables for one platform identifier. DecryptDataTableReceiverInfo calls DecryptReceiverInfo,
 * which loads the encrypted fields through KS2_OrderSafeProcess and groups the rows by
 * KSCustomer_ID. For each row it works out which external order ID to send, then decrypts through
 * OrderDecrypt in batches of ten. SetReceiverInfo writes the decrypted values into the loaded
 * rows, which are then copied into the caller's table by RetailOrderID. CalculateStringIndex sends
 * plaintext values through OrderDecrypt.SearchValue and stores the results in the *StringIndex
 * columns via SetSearchInfo; both setters are internal and are also called by
 * YouZanSafeController.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DatabaseExtend;
using Brineren.Safe.Api.Central;
using Brineren.Safe.Dal.Process;
using CommonExtend;
using Torvoza.Brineren.Commons;
using Brineren.Tool;

namespace Brineren.Safe.Controller
{
    /// <summary>
    /// Holds only static members; the one shared value is the platform identifier below, so calls
    /// do not depend on each other's state.
    /// </summary>
    public class XiaoDianSafeController
    {
        /// <summary>
        /// Platform identifier compared against the PlatformID filters in both decrypt methods and
        /// passed to every OrderDecrypt call in this class.
        /// </summary>
        private static readonly int PlatformID = 36;

        /// <summary>
        /// Fills the caller's receiver columns with decrypted text in place. Receiver columns
        /// absent from retailOrderData are left alone. notProcessAddress keeps ReceiverAddress
        /// unchanged even though the intermediate table holds the decrypted address. db and conn
        /// must both be non-null for the transaction-bound load path to be used.
        /// </summary>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress, bool isSensitive, DatabaseExtend.Database db, System.Data.Common.DbConnection conn, System.Data.Common.DbTransaction trans)
        {
            // When the table carries PlatformID and none of its rows match this class's platform,
            // the method returns before any database or decrypt call; without that column, every
            // row goes on to DecryptReceiverInfo.
            if (retailOrderData.Columns.Contains("PlatformID"))
            {
                var dr = retailOrderData.Select("PlatformID='" + PlatformID.ToString() + "'");
                if (dr.Length == 0)
                {
                    return;
                }
            }
            // dt holds the rows loaded by GetOrderEncryptInfo, already overwritten with decrypted
            // values by SetReceiverInfo; null or no rows means nothing is copied.
            DataTable dt = DecryptReceiverInfo(retailOrderData, isSensitive, db, conn, trans);
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    string retailOrderID = ConvertService.ConvertToString(dr["RetailOrderID"]);
                    // Every caller row sharing this RetailOrderID receives the same values, so
                    // duplicate rows in retailOrderData are all updated.
                    var drList = retailOrderData.Select("RetailOrderID='" + retailOrderID + "'");
                    foreach (var dr2 in drList)
                    {
                        if (retailOrderData.Columns.Contains("ReceiverName"))
                        {
                            dr2["ReceiverName"] = dr["ReceiverName"];
                        }
                        if (retailOrderData.Columns.Contains("ReceiverMobile"))
                        {
                            dr2["ReceiverMobile"] = dr["ReceiverMobile"];
                        }
                        if (retailOrderData.Columns.Contains("ReceiverPhone"))
                        {
                            dr2["ReceiverPhone"] = dr["ReceiverPhone"];
                        }
                        // The address is copied only when the column exists and the caller has not
                        // asked to leave addresses as they are.
                        if (retailOrderData.Columns.Contains("ReceiverAddress") && !notProcessAddress)
                        {
                            dr2["ReceiverAddress"] = dr["ReceiverAddress"];
                        }

                    }
                }
            }

        }

        /// <summary>
        /// Loads the encrypted receiver fields for the orders in retailOrderData, decrypts them per
        /// KSCustomer_ID group and returns the loaded table with the decrypted values written into
        /// its ReceiverName, ReceiverMobile, ReceiverPhone and ReceiverAddress columns. isSensitive
        /// selects OrderDecrypt.SensitiveValue instead of DecryptValue. The EOrderID column of
        /// loaded rows is also rewritten while candidates are tried. Whatever GetOrderEncryptInfo
        /// returns, null included, is returned untouched when it has no rows.
        /// </summary>
        public static DataTable DecryptReceiverInfo(DataTable retailOrderData, bool isSensitive, DatabaseExtend.Database db, System.Data.Common.DbConnection conn, System.Data.Common.DbTransaction trans)
        {
            KS2_OrderSafeProcess orderSafeProcess = new KS2_OrderSafeProcess();

            DataTable dtEncryptInfo = new DataTable();
            // The overload that takes db, conn and trans runs inside the caller's connection and
            // transaction; it needs both db and conn, otherwise the overload without them is used.
            if (db != null && conn != null)
            {
                dtEncryptInfo = orderSafeProcess.GetOrderEncryptInfo(retailOrderData, db, conn, trans);
            }
            else
            {
                dtEncryptInfo = orderSafeProcess.GetOrderEncryptInfo(retailOrderData);
            }
            if (dtEncryptInfo != null && dtEncryptInfo.Rows.Count > 0)
            {
                OrderDecrypt orderDecrypt = new OrderDecrypt();
                var encryptRows = dtEncryptInfo.AsEnumerable();
                // The grouping key is the trimmed KSCustomer_ID text, and each group is decrypted
                // with its own key passed as the first argument to OrderDecrypt.
                var dealerOrders = encryptRows.GroupBy(a => a["KSCustomer_ID"].ConvertToString().Trim());
                foreach (var groupOrder in dealerOrders)
                {
                    // Rows with a blank KSCustomer_ID are skipped, so their receiver fields stay
                    // as loaded.
                    if (string.IsNullOrWhiteSpace(groupOrder.Key))
                    {
                        continue;
                    }
                    // Only the first row's PlatformID is checked, so a group is accepted or
                    // skipped as a whole.
                    if (groupOrder.First()["PlatformID"].ConvertToInt() != PlatformID)
                    {
                        continue;
                    }
                    // Pending request items for this customer group; the list is flushed whenever
                    // ten have gathered, and once more after the row loop.
                    List<orderSensitiveInfo> lsEncryptData = new List<orderSensitiveInfo>();
                    foreach (var dataRow in groupOrder)
                    {
                        string eOrderID = dataRow["EOrderID"].ToString();
                        string retailOrderID = dataRow["RetailOrderID"].ToString();
                        string receiverName = dataRow["ReceiverNameEncrypt"].ToString();
                        string receiverMobile = dataRow["ReceiverMobileEncrypt"].ToString();
                        string receiverPhone = dataRow["ReceiverPhoneEncrypt"].ToString();
                        string receiverAddress = dataRow["ReceiverAddressEncrypt"].ToString();
                        bool isEncrypt = false;

                        orderSensitiveInfo eOrderInfo = new orderSensitiveInfo();

                        // A field is sent only when its encrypted value is non-blank and the
                        // caller's table has the matching plaintext column; a row with no such
                        // field adds no request item.
                        if (!string.IsNullOrWhiteSpace(receiverName) && retailOrderData.Columns.Contains("ReceiverName"))
                        {
                            isEncrypt = true;
                            eOrderInfo.ReceiverName = receiverName;
                        }
                        if (!string.IsNullOrWhiteSpace(receiverMobile) && retailOrderData.Columns.Contains("ReceiverMobile"))
                        {
                            isEncrypt = true;
                            eOrderInfo.ReceiverMobile = receiverMobile;
                        }
                        if (!string.IsNullOrWhiteSpace(receiverPhone) && retailOrderData.Columns.Contains("ReceiverPhone"))
                        {
                            isEncrypt = true;
                            eOrderInfo.ReceiverPhone = receiverPhone;
                        }
                        if (!string.IsNullOrWhiteSpace(receiverAddress) && retailOrderData.Columns.Contains("ReceiverAddress"))
                        {
                            isEncrypt = true;
                            eOrderInfo.ReceiverAddress = receiverAddress;
                        }
                        if (isEncrypt)
                        {
                            // OrderNo carries RetailOrderID, so SetReceiverInfo can match the
                            // responses back to rows by that column.
                            eOrderInfo.OrderNo = retailOrderID;
                            // For EditSplit orders the ID to send comes from OldEOrderID: a purely
                            // numeric value is used whole, and a comma list contributes only its
                            // first entry, so "123,456" gives "123".
                            if (UstomConvert.ToInt32(dataRow["OrderType"]) == (int)Enumre.EnumKS2OrderType.EditSplit)
                            {
                                if(!string.IsNullOrEmpty(dataRow["OldEOrderID"]?.ToString()))
                                {
                                    if(dataRow["OldEOrderID"].ToString().IsMatch(@"^[0-9]+$"))
                                    {
                                        eOrderID = dataRow["OldEOrderID"].ToString();
                                    }
                                    else
                                    {
                                        eOrderID = dataRow["OldEOrderID"].ToString().Split(',')[0];
                                    }
                                    
                                }
                            }
                            // eOrderID may be a comma-separated list; empty entries are dropped,
                            // so "11,,22" yields two candidates.
                            var eOrderIDArray = eOrderID.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
                            // Rows flagged as manually updated send RetailOrderID as EOrderID and
                            // skip every lookup below.
                            if (UstomConvert.ToBool(dataRow["IsManualUpdateReceiverInfo"]))
                            {
                                eOrderInfo.EOrderID = retailOrderID;
                                lsEncryptData.Add(eOrderInfo);
                            }
                            else
                            {
                                // Candidates are tried in order, and the loop stops at the first
                                // one that yields a numeric EOrderID; if none does, the row adds
                                // nothing to the batch.
                                foreach (string newEorderId in eOrderIDArray)
                                {
                                    if (!string.IsNullOrWhiteSpace(newEorderId))
                                    {
                                        eOrderID = newEorderId;
                                        // The row's EOrderID column is overwritten with each
                                        // candidate tried, so after the loop it holds the last
                                        // candidate reached.
                                        dataRow["EOrderID"] = newEorderId;
                                        DataTable dtTmpOrders = null;
                                        if (db != null && conn != null)
                                        {
                                            // Reads the first KS2_RetailOrder row stored under
                                            // this candidate ID, on the caller's connection when
                                            // one is supplied.
                                            dtTmpOrders = Tool.Tool.GetTableData(db, conn, trans, "KS2_RetailOrder", "TOP 1 *", " AND EOrderID='" + newEorderId.Replace("'", "''") + "' ", true).Tables[0];
                                        }
                                        else
                                        {
                                            dtTmpOrders = Tool.Tool.GetTableData("KS2_RetailOrder", "TOP 1 *", " AND EOrderID='" + newEorderId.Replace("'", "''") + "' ", true).Tables[0];
                                        }
                                        // A candidate with no stored order is passed over.
                                        if (dtTmpOrders != null && dtTmpOrders.Rows.Count > 0)
                                        {
                                            //已取消订单
                                            if (dtTmpOrders.Rows[0]["OrderStatusID"].ConvertToInt() == 9)
                                            {
                                                continue;
                                            }
                                            // When the stored order points to a numeric
                                            // OldEOrderID, that ID becomes the one sent. If the
                                            // stored order also has no encrypted address, the
                                            // order under the old ID is loaded instead; it must
                                            // exist and must not have status 9, or the candidate
                                            // is skipped.
                                            var oldEOrderID = dtTmpOrders.Rows[0]["OldEOrderID"].ToString();
                                            if (!string.IsNullOrEmpty(oldEOrderID) && oldEOrderID.IsMatch(@"^[0-9]+$"))
                                            {
                                                eOrderID = oldEOrderID;
                                                if (string.IsNullOrWhiteSpace(dtTmpOrders.Rows[0]["ReceiverAddressEncrypt"].ToString()))
                                                {
                                                    if (db != null && conn != null)
                                                    {
                                                        dtTmpOrders = Tool.Tool.GetTableData(db, conn, trans, "KS2_RetailOrder", "TOP 1 *", " AND EOrderID='" + eOrderID + "' ", true).Tables[0];

                                                    }
                                                    else
                                                    {
                                                        dtTmpOrders = Tool.Tool.GetTableData("KS2_RetailOrder", "TOP 1 *", " AND EOrderID='" + eOrderID + "' ", true).Tables[0];

                                                    }
                                                    if (dtTmpOrders == null || dtTmpOrders.Rows.Count == 0 || dtTmpOrders.Rows[0]["OrderStatusID"].ConvertToInt() == 9)
                                                    {
                                                        continue;
                                                    }

                                                }
                                            }
                                            // Encrypted values from the looked-up order replace
                                            // those read from the input row, but only for
                                            // non-blank fields; blank ones keep the earlier values
                                            // already set in eOrderInfo.
                                            receiverName = dtTmpOrders.Rows[0]["ReceiverNameEncrypt"].ToString();
                                            receiverMobile = dtTmpOrders.Rows[0]["ReceiverMobileEncrypt"].ToString();
                                            receiverPhone = dtTmpOrders.Rows[0]["ReceiverPhoneEncrypt"].ToString();
                                            receiverAddress = dtTmpOrders.Rows[0]["ReceiverAddressEncrypt"].ToString();
                                            if (!string.IsNullOrWhiteSpace(receiverName) && retailOrderData.Columns.Contains("ReceiverName"))
                                            {
                                                isEncrypt = true;
                                                eOrderInfo.ReceiverName = receiverName;
                                            }
                                            if (!string.IsNullOrWhiteSpace(receiverMobile) && retailOrderData.Columns.Contains("ReceiverMobile"))
                                            {
                                                isEncrypt = true;
                                                eOrderInfo.ReceiverMobile = receiverMobile;
                                            }
                                            if (!string.IsNullOrWhiteSpace(receiverPhone) && retailOrderData.Columns.Contains("ReceiverPhone"))
                                            {
                                                isEncrypt = true;
                                                eOrderInfo.ReceiverPhone = receiverPhone;
                                            }
                                            if (!string.IsNullOrWhiteSpace(receiverAddress) && retailOrderData.Columns.Contains("ReceiverAddress"))
                                            {
                                                isEncrypt = true;
                                                eOrderInfo.ReceiverAddress = receiverAddress;
                                            }
                                            // A non-numeric ID at this point, for example one
                                            // containing letters, does not end the loop; the next
                                            // candidate is tried.
                                            if (eOrderID.IsMatch(@"^[0-9]+$"))
                                            {
                                                eOrderInfo.EOrderID = eOrderID;
                                                lsEncryptData.Add(eOrderInfo);
                                                break;
                                            }

                                        }

                                    }

                                }
                            }
                        }
                        // Flush threshold: a count above nine means ten items, so 23 eligible rows
                        // are sent as 10, then 10, then the remaining 3 after the loop.
                        if (lsEncryptData.Count > 9)
                        {
                            List<orderSensitiveInfo> lsGetDecryptRsp = new List<orderSensitiveInfo>();
                            // In sensitive mode SensitiveValue is called alone; otherwise the
                            // batch's EOrderIDs are first passed to XiaoDianOrdeReportList, then
                            // DecryptValue decrypts the items.
                            if (isSensitive)
                            {
                                lsGetDecryptRsp = orderDecrypt.SensitiveValue(groupOrder.Key, PlatformID, lsEncryptData);
                            }
                            else
                            {
                                orderDecrypt.XiaoDianOrdeReportList(groupOrder.Key, lsEncryptData.Select(x => x.EOrderID).ToList(), 5);
                                lsGetDecryptRsp = orderDecrypt.DecryptValue(groupOrder.Key, PlatformID, lsEncryptData);
                            }

                            // Writes the results into the rows of this group that match by
                            // RetailOrderID. Clearing the list afterwards keeps these items from
                            // being sent again with the next batch.
                            SetReceiverInfo(groupOrder, lsGetDecryptRsp, "RetailOrderID");
                            lsEncryptData.Clear();
                        }
                    }
                    // Sends the remainder that did not reach ten, through the same branch as the
                    // flush inside the loop.
                    if (lsEncryptData.Count > 0)
                    {
                        List<orderSensitiveInfo> lsGetDecryptRsp = new List<orderSensitiveInfo>();
                        if (isSensitive)
                        {
                            lsGetDecryptRsp = orderDecrypt.SensitiveValue(groupOrder.Key, PlatformID, lsEncryptData);
                        }
                        else
                        {
                            orderDecrypt.XiaoDianOrdeReportList(groupOrder.Key, lsEncryptData.Select(x => x.EOrderID).ToList(), 5);
                            lsGetDecryptRsp = orderDecrypt.DecryptValue(groupOrder.Key, PlatformID, lsEncryptData);
                        }
                        SetReceiverInfo(groupOrder, lsGetDecryptRsp, "RetailOrderID");
                    }


                }
            }

            return dtEncryptInfo;
        }

        /// <summary>
        /// Computes search index values for the plaintext receiver fields of retailOrderData and
        /// stores them in the *StringIndex columns in place. Missing Encrypt and StringIndex
        /// columns are added first as string columns, so the table's schema changes even when no
        /// index comes back. ksCustomer_ID is sent with every SearchValue call, whatever customer
        /// each row belongs to.
        /// </summary>
        public static void CalculateStringIndex(string ksCustomer_ID, DataTable retailOrderData)
        {
            if (!retailOrderData.Columns.Contains("ReceiverNameEncrypt"))
            {
                retailOrderData.Columns.Add("ReceiverNameEncrypt");
            }
            if (!retailOrderData.Columns.Contains("ReceiverNameStringIndex"))
            {
                retailOrderData.Columns.Add("ReceiverNameStringIndex");
            }
            if (!retailOrderData.Columns.Contains("ReceiverMobileStringIndex"))
            {
                retailOrderData.Columns.Add("ReceiverMobileStringIndex");
            }
            if (!retailOrderData.Columns.Contains("ReceiverPhoneEncrypt"))
            {
                retailOrderData.Columns.Add("ReceiverPhoneEncrypt");
            }
            if (!retailOrderData.Columns.Contains("ReceiverMobileEncrypt"))
            {
                retailOrderData.Columns.Add("ReceiverMobileEncrypt");
            }
            if (!retailOrderData.Columns.Contains("ReceiverPhoneStringIndex"))
            {
                retailOrderData.Columns.Add("ReceiverPhoneStringIndex");
            }
            if (!retailOrderData.Columns.Contains("ReceiverAddressEncrypt"))
            {
                retailOrderData.Columns.Add("ReceiverAddressEncrypt");
            }
            if (!retailOrderData.Columns.Contains("ReceiverAddressStringIndex"))
            {
                retailOrderData.Columns.Add("ReceiverAddressStringIndex");
            }

            OrderDecrypt orderDecrypt = new OrderDecrypt();
            // Responses are written into a copy first; only non-blank index values are later
            // carried back, so existing values in the original rows are not cleared by empty
            // results.
            DataTable dtCopy = retailOrderData.Copy();
            List<orderSensitiveInfo> lsOrderSensitive = new List<orderSensitiveInfo>();

            foreach (DataRow dr in dtCopy.Rows)
            {
                // Each row produces one item keyed by RetailOrderID; a plaintext column that the
                // table lacks leaves that field unset.
                orderSensitiveInfo item = new orderSensitiveInfo()
                {
                    OrderNo = dr["RetailOrderID"].ToString()
                };
                if (dtCopy.Columns.Contains("ReceiverName"))
                {
                    item.ReceiverName = dr["ReceiverName"].ToString();
                }
                if (dtCopy.Columns.Contains("ReceiverMobile"))
                {
                    item.ReceiverMobile = dr["ReceiverMobile"].ToString();
                }
                if (dtCopy.Columns.Contains("ReceiverPhone"))
                {
                    item.ReceiverPhone = dr["ReceiverPhone"].ToString();
                }
                if (dtCopy.Columns.Contains("ReceiverAddress"))
                {
                    item.ReceiverAddress = dr["ReceiverAddress"].ToString();
                }

                lsOrderSensitive.Add(item);

                // Batches of ten, as in DecryptReceiverInfo. Each SetSearchInfo pass scans all
                // copied rows, and updates those whose RetailOrderID appears in that batch's
                // response.
                if (lsOrderSensitive.Count > 9)
                {
                    var lsGetDecryptRsp = orderDecrypt.SearchValue(ksCustomer_ID, PlatformID, lsOrderSensitive);
                    SetSearchInfo(dtCopy, lsGetDecryptRsp);
                    lsOrderSensitive.Clear();
                }
            }
            if (lsOrderSensitive.Count > 0)
            {
                var lsGetDecryptRsp = orderDecrypt.SearchValue(ksCustomer_ID, PlatformID, lsOrderSensitive);
                SetSearchInfo(dtCopy, lsGetDecryptRsp);
            }

            // Merge back by RetailOrderID. Because of FirstOrDefault, when several original rows
            // share an ID, only the first one receives the index values.
            foreach (DataRow dr in dtCopy.Rows)
            {
                string strRetailOrderID = CommonExtend.ConvertService.ConvertToString(dr["RetailOrderID"]);
                DataRow drOld = retailOrderData.AsEnumerable().FirstOrDefault(a => ConvertService.ConvertToString(a["RetailOrderID"]) == strRetailOrderID);
                if (drOld != null)
                {
                    if (!string.IsNullOrWhiteSpace(CommonExtend.ConvertService.ConvertToString(dr["ReceiverNameStringIndex"])))
                    {
                        drOld["ReceiverNameStringIndex"] = dr["ReceiverNameStringIndex"];
                    }
                    if (!string.IsNullOrWhiteSpace(CommonExtend.ConvertService.ConvertToString(dr["ReceiverMobileStringIndex"])))
                    {
                        drOld["ReceiverMobileStringIndex"] = dr["ReceiverMobileStringIndex"];
                    }
                    if (!string.IsNullOrWhiteSpace(CommonExtend.ConvertService.ConvertToString(dr["ReceiverPhoneStringIndex"])))
                    {
                        drOld["ReceiverPhoneStringIndex"] = dr["ReceiverPhoneStringIndex"];
                    }
                    if (!string.IsNullOrWhiteSpace(CommonExtend.ConvertService.ConvertToString(dr["ReceiverAddressStringIndex"])))
                    {
                        drOld["ReceiverAddressStringIndex"] = dr["ReceiverAddressStringIndex"];
                    }

                }
            }
        }

        /// <summary>
        /// Copies non-blank decrypted fields from the response into each row of the group whose
        /// ColumnName value equals a response OrderNo, with both sides trimmed. Rows without a
        /// response, and fields returned blank, keep their current values. Both controllers call it
        /// with RetailOrderID as the column.
        /// </summary>
        internal static void SetReceiverInfo(IGrouping<string, DataRow> groupOrder, List<orderSensitiveInfo> lsGetDecryptRsp, string ColumnName)
        {
            foreach (DataRow dataRow in groupOrder)
            {
                string strOrderNo = dataRow[ColumnName].ToString();
                // Find returns the first matching response, so any later response with the same
                // OrderNo is ignored.
                var itemInfo = lsGetDecryptRsp.Find(a => a.OrderNo.Trim() == strOrderNo.Trim());
                if (itemInfo != null)
                {
                    if (!string.IsNullOrWhiteSpace(itemInfo.ReceiverAddress))
                    {
                        dataRow["ReceiverAddress"] = itemInfo.ReceiverAddress;
                    }
                    if (!string.IsNullOrWhiteSpace(itemInfo.ReceiverName))
                    {
                        dataRow["ReceiverName"] = itemInfo.ReceiverName;
                    }
                    if (!string.IsNullOrWhiteSpace(itemInfo.ReceiverPhone))
                    {
                        dataRow["ReceiverPhone"] = itemInfo.ReceiverPhone;
                    }
                    if (!string.IsNullOrWhiteSpace(itemInfo.ReceiverMobile))
                    {
                        dataRow["ReceiverMobile"] = itemInfo.ReceiverMobile;
                    }
                }
            }
        }

        /// <summary>
        /// Matches responses the same way as SetReceiverInfo, but over every row of dtOrder and
        /// always by RetailOrderID. Returned values go into the *StringIndex columns instead of the
        /// plaintext ones, so those columns must already exist in dtOrder.
        /// </summary>
        internal static void SetSearchInfo(DataTable dtOrder, List<orderSensitiveInfo> lsGetDecryptRsp)
        {
            foreach (DataRow dataRow in dtOrder.Rows)
            {
                string strEOrderID = dataRow["RetailOrderID"].ToString();
                var itemInfo = lsGetDecryptRsp.Find(a => a.OrderNo.Trim() == strEOrderID.Trim());
                if (itemInfo != null)
                {
                    if (!string.IsNullOrWhiteSpace(itemInfo.ReceiverAddress))
                    {
                        dataRow["ReceiverAddressStringIndex"] = itemInfo.ReceiverAddress;
                    }
                    if (!string.IsNullOrWhiteSpace(itemInfo.ReceiverName))
                    {
                        dataRow["ReceiverNameStringIndex"] = itemInfo.ReceiverName;
                    }
                    if (!string.IsNullOrWhiteSpace(itemInfo.ReceiverPhone))
                    {
                        dataRow["ReceiverPhoneStringIndex"] = itemInfo.ReceiverPhone;
                    }
                    if (!string.IsNullOrWhiteSpace(itemInfo.ReceiverMobile))
                    {
                        dataRow["ReceiverMobileStringIndex"] = itemInfo.ReceiverMobile;
                    }
                }
            }
        }
        /// <summary>
        /// 数据获取
        /// </summary>
        /// <param name="encryptCode"></param>
        /// <returns></returns>
        public static string GetIndexData(string encryptCode)
        {
            // The first character of encryptCode is taken as the separator, so an empty string
            // throws IndexOutOfRangeException here and null throws NullReferenceException.
            char[] charSplit = new char[] { encryptCode[0] };
            // 打码随机码
            string[] result = encryptCode.Split(charSplit, System.StringSplitOptions.RemoveEmptyEntries);
            // With separator '#', "#abc#123#" splits into "abc" and "123", and "abc" is returned.
            if(result.Length > 1)
            {
                //返回真实数据
                return result[0];

            }
            // A single piece after splitting, as with "#abc#", returns the input unchanged,
            // separators included.
            return encryptCode;

        }
    }
}
