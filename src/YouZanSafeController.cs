/*
 * Decrypts and indexes order receiver fields for a second platform identifier, following the same
 * flow as XiaoDianSafeController with fewer cases. DecryptDataTableReceiverInfo calls
 * DecryptReceiverInfo, which loads the encrypted fields through KS2_OrderSafeProcess and groups
 * the rows by KSCustomer_ID. It keeps only the values that isEncryptData accepts and decrypts them
 * through OrderDecrypt.DecryptValue in batches of one hundred. CalculateStringIndex obtains index
 * values from OrderDecrypt.EncryptValue, also in batches of one hundred.
 * XiaoDianSafeController.SetReceiverInfo and SetSearchInfo write the results into the rows.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using DatabaseExtend;
using Brineren.Safe.Api.Central;
using Brineren.Safe.Dal.Process;
using CommonExtend;
using Brineren.Tool;

namespace Brineren.Safe.Controller
{
    public class YouZanSafeController
    {
        /// <summary>
        /// Platform identifier compared against the PlatformID columns and passed to every
        /// OrderDecrypt call in this class.
        /// </summary>
        private static readonly int PlatformID = 20;

        /// <summary>
        /// Copies decrypted values into the caller's table in place, as the XiaoDian version does.
        /// It returns early when a PlatformID column exists but no row matches this platform, and
        /// notProcessAddress leaves ReceiverAddress untouched.
        /// </summary>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress, Database db, DbConnection conn, DbTransaction trans)
        {
            if (retailOrderData.Columns.Contains("PlatformID"))
            {
                var dr = retailOrderData.Select("PlatformID='" + PlatformID.ToString() + "'");
                if (dr.Length == 0)
                {
                    return;
                }
            }
            DataTable dt = DecryptReceiverInfo(retailOrderData, db, conn, trans);
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    string retailOrderID = ConvertService.ConvertToString(dr["RetailOrderID"]);
                    // All caller rows sharing this RetailOrderID receive the same decrypted
                    // values.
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
                        if (retailOrderData.Columns.Contains("ReceiverAddress") && !notProcessAddress)
                        {
                            dr2["ReceiverAddress"] = dr["ReceiverAddress"];
                        }

                    }
                }
            }

        }

        /// <summary>
        /// Returns the table loaded by GetOrderEncryptInfo with decrypted values written into its
        /// rows. Unlike the XiaoDian version there is no sensitive mode, no XiaoDianOrdeReportList
        /// call and no order-ID lookup.
        /// </summary>
        public static DataTable DecryptReceiverInfo(DataTable retailOrderData, Database db, DbConnection conn, DbTransaction trans)
        {
            KS2_OrderSafeProcess orderSafeProcess = new KS2_OrderSafeProcess();

            DataTable dtEncryptInfo = new DataTable();
            // The transaction-bound load needs both db and conn; otherwise the overload without
            // them is used.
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
                var dealerOrders = encryptRows.GroupBy(a => a["KSCustomer_ID"].ConvertToString().Trim());
                foreach (var groupOrder in dealerOrders)
                {
                    if (string.IsNullOrWhiteSpace(groupOrder.Key))
                    {
                        continue;
                    }
                    // Blank customer keys are skipped first; a group is then accepted or skipped
                    // as a whole on its first row's PlatformID.
                    if (groupOrder.First()["PlatformID"].ConvertToInt() != PlatformID)
                    {
                        continue;
                    }
                    List<orderSensitiveInfo> lsEncryptData = new List<orderSensitiveInfo>();
                    foreach (var dataRow in groupOrder)
                    {
                        string retailOrderID = dataRow["RetailOrderID"].ToString();
                        string receiverName = dataRow["ReceiverNameEncrypt"].ToString();
                        string receiverMobile = dataRow["ReceiverMobileEncrypt"].ToString();
                        string receiverPhone = dataRow["ReceiverPhoneEncrypt"].ToString();
                        string receiverAddress = dataRow["ReceiverAddressEncrypt"].ToString();
                        bool isEncrypt = false;

                        orderSensitiveInfo eOrderInfo = new orderSensitiveInfo();

                        // Besides being non-blank and having a matching target column, each value
                        // must pass isEncryptData. Values not in the dollar-delimited form stay as
                        // loaded and are not sent.
                        if (!string.IsNullOrWhiteSpace(receiverName) && retailOrderData.Columns.Contains("ReceiverName") && isEncryptData(receiverName))
                        {
                            isEncrypt = true;
                            eOrderInfo.ReceiverName = receiverName;
                        }
                        if (!string.IsNullOrWhiteSpace(receiverMobile) && retailOrderData.Columns.Contains("ReceiverMobile") && isEncryptData(receiverMobile))
                        {
                            isEncrypt = true;
                            eOrderInfo.ReceiverMobile = receiverMobile;
                        }
                        if (!string.IsNullOrWhiteSpace(receiverPhone) && retailOrderData.Columns.Contains("ReceiverPhone") && isEncryptData(receiverPhone))
                        {
                            isEncrypt = true;
                            eOrderInfo.ReceiverPhone = receiverPhone;
                        }
                        if (!string.IsNullOrWhiteSpace(receiverAddress) && retailOrderData.Columns.Contains("ReceiverAddress") && isEncryptData(receiverAddress))
                        {
                            isEncrypt = true;
                            eOrderInfo.ReceiverAddress = receiverAddress;
                        }
                        if (isEncrypt)
                        {
                            eOrderInfo.OrderNo = retailOrderID;
                            // EOrderID is set to RetailOrderID, the same value as OrderNo.
                            eOrderInfo.EOrderID = retailOrderID;
                            lsEncryptData.Add(eOrderInfo);
                        }
                        // More than 99 pending items means a batch of 100, so 250 eligible rows
                        // are sent as 100, then 100, then the remaining 50 after the loop.
                        if (lsEncryptData.Count > 99)
                        {
                            var lsGetDecryptRsp = orderDecrypt.DecryptValue(groupOrder.Key, PlatformID, lsEncryptData);

                            // Writes the results into the whole group by RetailOrderID; clearing
                            // the list keeps the next batch from resending these items.
                            XiaoDianSafeController.SetReceiverInfo(groupOrder, lsGetDecryptRsp, "RetailOrderID");
                            lsEncryptData.Clear();
                        }
                    }
                    if (lsEncryptData.Count > 0)
                    {
                        var lsGetDecryptRsp = orderDecrypt.DecryptValue(groupOrder.Key, PlatformID, lsEncryptData);

                        XiaoDianSafeController.SetReceiverInfo(groupOrder, lsGetDecryptRsp, "RetailOrderID");
                    }


                }
            }

            return dtEncryptInfo;
        }

        /// <summary>
        /// Adds any missing Encrypt and StringIndex columns, as the XiaoDian version does. It then
        /// obtains index values from OrderDecrypt.EncryptValue in batches of 100 and stores them
        /// through SetSearchInfo in the *StringIndex columns.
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
            // Results land on a copy first; only non-blank values are carried back, each to the
            // first original row with the same RetailOrderID.
            DataTable dtCopy = retailOrderData.Copy();
            List<orderSensitiveInfo> lsOrderSensitive = new List<orderSensitiveInfo>();

            foreach (DataRow dr in dtCopy.Rows)
            {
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

                if (lsOrderSensitive.Count > 99)
                {
                    var lsGetDecryptRsp = orderDecrypt.EncryptValue(ksCustomer_ID, PlatformID, lsOrderSensitive);
                    XiaoDianSafeController.SetSearchInfo(dtCopy, lsGetDecryptRsp);
                    lsOrderSensitive.Clear();
                }
            }
            if (lsOrderSensitive.Count > 0)
            {
                var lsGetDecryptRsp = orderDecrypt.EncryptValue(ksCustomer_ID, PlatformID, lsOrderSensitive);
                XiaoDianSafeController.SetSearchInfo(dtCopy, lsGetDecryptRsp);
            }

            foreach(DataRow dr in dtCopy.Rows)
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
        /// Accepts a value only when it is at least four characters long after trimming, starts and
        /// ends with "$", and splits on "$" into exactly two non-empty parts, the second of which
        /// parses as a decimal under the current culture.
        /// </summary>
        public static bool isEncryptData(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Trim().Length < 4)
            {
                return false;
            }
            string delimiter = "$";
            // StartsWith and EndsWith test the untrimmed value, so leading or trailing spaces fail
            // here even though the length test trimmed them.
            if (!value.StartsWith(delimiter) || !value.EndsWith(delimiter))
                return false;
            //随机码
            string[] result = value.Split(new string[] { delimiter }, System.StringSplitOptions.RemoveEmptyEntries);
            // "$abc$12$" gives "abc" and "12" and returns true; "$abc$" gives one part and
            // "$a$b$c$" gives three, so both return false; "$abc$x1$" fails the decimal parse.
            if (result.Length != 2)
                return false;
            string lastCode = result[result.Length - 1];
            if (decimal.TryParse(lastCode, out _))
            {
                return true;
            }
            return false;
        }
    }
}
