/*
 * Converts the receiver name, mobile, phone and address on order DataTables between plaintext and
 * the marketplace's ciphertext, and pushes orders to a warehouse service. EncryptReceiverInfo
 * works on a copy of the table and sends up to 20 orders at a time to OrderDecrypt.EncryptValue.
 * It copies ciphertext and search indexes back only for fields that return in valid encrypted
 * form. DecryptReceiverInfo loads stored ciphertext through KS2_OrderSafeProcess, groups it by
 * customer and decrypts it, and DecryptDataTableReceiverInfo writes the results into the caller's
 * rows. isEncryptData decides what counts as ciphertext for every path, GetIndexData derives the
 * stored index from it, and DoSendWms builds one warehouse request per order, preferring
 * ciphertext over plaintext.
 */
using CommonExtend;
using DatabaseExtend;
using Brineren.Safe.Api.PDD;
using Brineren.Safe.Dal.Process;
using Torvoza.Brineren.Api.PDDARK;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace Brineren.Safe.Controller
{
    /// <summary>
    /// Every member is static and changes caller-supplied DataTables in place; overloads that take
    /// a Database, connection and transaction let the reads run on the caller's connection instead
    /// of opening their own.
    /// </summary>
    public class PDDSafeController
    {
        private static string newPDDCloudServiceUrl = Brineren.Tool.Tool.GetOptionsData("PDDServiceUrl");
        /// <summary>
        /// Credentials for the ARKControl client built in DoSendWms; the same key is passed as both
        /// client_id and target_client_id.
        /// </summary>
        private const string _pddAppKey = "YOUR_PDD_APP_KEY";
        private const string _pddSecret = "YOUR_PDD_APP_SECRET";
        /// <summary>
        /// Decrypts through DecryptReceiverInfo, then copies receiver fields into retailOrderData;
        /// notProcessAddress true leaves ReceiverAddress untouched so only name, mobile and phone
        /// change.
        /// </summary>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress, Database db, System.Data.Common.DbConnection conn, System.Data.Common.DbTransaction trans)
        {
            // The returned table holds one row per stored encrypt record, with decrypted values
            // already written over the plaintext columns wherever decryption succeeded.
            DataTable dtReceiverDataNoEncrypt = PDDSafeController.DecryptReceiverInfo(retailOrderData, db, conn, trans);
            if (dtReceiverDataNoEncrypt != null && dtReceiverDataNoEncrypt.Rows.Count > 0)
            {
                foreach (DataRow drReceiverData in dtReceiverDataNoEncrypt.Rows)
                {
                    var strRetailOrderID = ConvertService.ConvertToString(drReceiverData["RetailOrderID"]);
                    // Every row of retailOrderData with this RetailOrderID is updated, so
                    // duplicate order rows all receive the same values.
                    var drRetailOrderData = retailOrderData.Select("RetailOrderID='" + strRetailOrderID + "'");
                    foreach (var item in drRetailOrderData)
                    {
                        // Each column is written only if the caller's table has it, so a table
                        // carrying just ReceiverName and ReceiverMobile is filled without errors;
                        // the value copied is whatever the returned row holds, decrypted or not.
                        if (retailOrderData.Columns.Contains("ReceiverName"))
                        {
                            item["ReceiverName"] = drReceiverData["ReceiverName"];
                        }
                        if (retailOrderData.Columns.Contains("ReceiverMobile"))
                        {
                            item["ReceiverMobile"] = drReceiverData["ReceiverMobile"];
                        }
                        if (retailOrderData.Columns.Contains("ReceiverPhone"))
                        {
                            item["ReceiverPhone"] = drReceiverData["ReceiverPhone"];
                        }
                        if (retailOrderData.Columns.Contains("ReceiverAddress") && !notProcessAddress)
                        {
                            item["ReceiverAddress"] = drReceiverData["ReceiverAddress"];
                        }
                    }
                }
            }
        }


        /// <summary>
        /// 解密订单接收人信息
        /// </summary>
        /// <param name="retailOrderData">订单数据</param>
        /// <returns></returns>
        public static DataTable DecryptReceiverInfo(DataTable retailOrderData, Database db, System.Data.Common.DbConnection conn, System.Data.Common.DbTransaction trans)
        {
            //获取加密数据
            var orderSafeProcess = new KS2_OrderSafeProcess();
            // The caller's connection is used only when both db and conn are non-null; trans may
            // be null in that case.
            DataTable dtReceiverDataNoEncrypt = new DataTable();
            if (db != null && conn != null)
            {
                // The stored encrypt rows are expected to carry KSCustomer_ID, SessionKey,
                // PlatformID, EOrderID, RetailOrderID, the four *Encrypt columns and the four
                // plaintext receiver columns that SetReceiverInfo writes to.
                dtReceiverDataNoEncrypt = orderSafeProcess.GetOrderEncryptInfo(retailOrderData, db, conn, trans);
            }
            else
            {
                dtReceiverDataNoEncrypt = orderSafeProcess.GetOrderEncryptInfo(retailOrderData);
            }

            //解密操作
            if (dtReceiverDataNoEncrypt != null && dtReceiverDataNoEncrypt.Rows.Count > 0)
            {
                //业务处理
                var orderDecrypt = new OrderDecrypt();
                IEnumerable<DataRow> rows = dtReceiverDataNoEncrypt.AsEnumerable();
                // Rows are grouped by trimmed customer ID because each group is decrypted with a
                // single session key, taken from its first row.
                var rowGroup = rows.GroupBy(a => ConvertService.ConvertToString(a["KSCustomer_ID"]).Trim());
                foreach (var groupOrder in rowGroup)
                {
                    //获取公司编号
                    string strKSCustomerID = groupOrder.Key;
                    // Rows with a blank customer ID, a blank session key on the group's first row,
                    // or a PlatformID other than 29 are left undecrypted but still appear in the
                    // returned table.
                    if (string.IsNullOrWhiteSpace(strKSCustomerID)) continue;
                    string sessionKey = ConvertService.ConvertToString(groupOrder.First()["SessionKey"]);
                    if (string.IsNullOrWhiteSpace(sessionKey)) continue;

                    int iPlatformID = ConvertService.ConvertToInt(groupOrder.First()["PlatformID"]);
                    if (iPlatformID != 29) continue;

                    //参数设置
                    List<orderSensitiveInfo> paras = new List<orderSensitiveInfo>();

                    // Builds one request entry per row holding only the fields that are valid
                    // ciphertext per isEncryptData and whose plaintext column exists in the
                    // caller's table, so fields the caller never reads are not sent.
                    foreach (DataRow orderDataRow in groupOrder)
                    {
                        string strRetailOrderID = orderDataRow["RetailOrderID"].ToString();
                        orderSensitiveInfo info = new orderSensitiveInfo();
                        string encryptReceiverNameStr = orderDataRow["ReceiverNameEncrypt"].ToString();
                        string encryptReceiverMobileStr = orderDataRow["ReceiverMobileEncrypt"].ToString();
                        string encryptReceiverPhoneStr = orderDataRow["ReceiverPhoneEncrypt"].ToString();
                        string encryptReceiverAddressStr = orderDataRow["ReceiverAddressEncrypt"].ToString();
                        bool isorderDataNeedDecrypt = false;
                        if (!string.IsNullOrWhiteSpace(encryptReceiverNameStr)
                            && isEncryptData(encryptReceiverNameStr) && retailOrderData.Columns.Contains("ReceiverName"))
                        {
                            isorderDataNeedDecrypt = true;
                            info.receiver_name = encryptReceiverNameStr;
                        }
                        if (!string.IsNullOrWhiteSpace(encryptReceiverMobileStr) &&
                            isEncryptData(encryptReceiverMobileStr) && retailOrderData.Columns.Contains("ReceiverMobile"))
                        {
                            isorderDataNeedDecrypt = true;
                            info.receiver_mobile = encryptReceiverMobileStr;
                        }

                        if (!string.IsNullOrWhiteSpace(encryptReceiverPhoneStr) &&
                            isEncryptData(encryptReceiverPhoneStr) && retailOrderData.Columns.Contains("ReceiverPhone"))
                        {
                            isorderDataNeedDecrypt = true;
                            info.receiver_telephone = encryptReceiverPhoneStr;
                        }

                        if (!string.IsNullOrWhiteSpace(encryptReceiverAddressStr) &&
                            isEncryptData(encryptReceiverAddressStr) && retailOrderData.Columns.Contains("ReceiverAddress"))
                        {
                            isorderDataNeedDecrypt = true;
                            info.receiver_address = encryptReceiverAddressStr;
                        }

                        // Rows with no field to decrypt are not sent; their orders_no is the
                        // RetailOrderID, which SetReceiverInfo later matches on.
                        if (isorderDataNeedDecrypt)
                        {
                            info.orders_no = strRetailOrderID;
                            paras.Add(info);
                        }
                    }

                    if (paras.Count > 0)
                    {
                        // All of a group's entries go out in one DecryptValue call with the
                        // group's session key, with no size limit on the list.
                        var lsGetDecryptRsp = orderDecrypt.DecryptValue(paras, sessionKey);

                        // Writes into the grouped rows, which belong to dtReceiverDataNoEncrypt,
                        // so the returned table carries the plaintext.
                        SetReceiverInfo(groupOrder, lsGetDecryptRsp, "RetailOrderID");
                    }
                }
            }
            // Returned even when nothing was decrypted; callers must check for rows themselves.
            return dtReceiverDataNoEncrypt;
        }

        /// <summary>
        /// For each row, finds the first response whose trimmed orders_no equals the trimmed value
        /// of ColumnName and copies only non-blank fields, so a field the service did not return
        /// keeps its earlier value.
        /// </summary>
        private static void SetReceiverInfo(IGrouping<string, DataRow> groupOrder, List<orderSensitiveInfo> lsGetDecryptRsp, string ColumnName)
        {
            foreach (DataRow orderDataRow in groupOrder)
            {
                string strEOrderID = orderDataRow[ColumnName].ToString();
                // A row with no matching response is left unchanged.
                orderSensitiveInfo getDecrypt = lsGetDecryptRsp.Find(a => a.orders_no.Trim() == strEOrderID.Trim());
                if (getDecrypt != null)
                {
                    if (!string.IsNullOrWhiteSpace(getDecrypt.receiver_address))
                    {
                        orderDataRow["ReceiverAddress"] = getDecrypt.receiver_address;
                    }
                    if (!string.IsNullOrWhiteSpace(getDecrypt.receiver_name))
                    {
                        orderDataRow["ReceiverName"] = getDecrypt.receiver_name;
                    }
                    if (!string.IsNullOrWhiteSpace(getDecrypt.receiver_telephone))
                    {
                        orderDataRow["ReceiverPhone"] = getDecrypt.receiver_telephone;
                    }
                    if (!string.IsNullOrWhiteSpace(getDecrypt.receiver_mobile))
                    {
                        orderDataRow["ReceiverMobile"] = getDecrypt.receiver_mobile;
                    }
                }
            }
        }

        /// <summary>
        /// 加密 接受订单配置
        /// </summary>
        /// <param name="retailOrderData">订单数据</param>
        public static void EncryptReceiverInfo(string SessionKey, DataTable retailOrderData)
        {
            #region 订单数据
            // Ensures the seven encrypt and index columns exist before anything else, so callers
            // and the merge step below can read them even when encryption is skipped; no
            // ReceiverAddressStringIndex column is added.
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
            #endregion

            // With a blank session key the method returns after adding columns, leaving every
            // plaintext value in place.
            if (string.IsNullOrWhiteSpace(SessionKey))
            {
                return;
            }

            var orderDecrypt = new OrderDecrypt();
            // Encryption works on a copy so the caller's rows keep their plaintext until a field
            // is confirmed encrypted; only then is it overwritten in the merge loop.
            DataTable dtOrder = retailOrderData.Copy();

            var paras = new List<orderSensitiveInfo>();

            foreach (DataRow orderDataRow in dtOrder.Rows)
            {
                var info = new orderSensitiveInfo();
                // RetailOrderID is the key the response is matched back on, so it must be unique
                // per order in the table.
                info.orders_no = orderDataRow["RetailOrderID"].ToString();
                if (dtOrder.Columns.Contains("ReceiverName"))
                {
                    info.receiver_name = orderDataRow["ReceiverName"].ToString();
                    if (!string.IsNullOrWhiteSpace(info.receiver_name))
                    {
                        // The plaintext is captured into the request and then cleared in the copy;
                        // that cleared value is what later replaces the caller's plaintext.
                        orderDataRow["ReceiverName"] = null;
                    }
                }
                if (dtOrder.Columns.Contains("ReceiverMobile"))
                {
                    info.receiver_mobile = orderDataRow["ReceiverMobile"].ToString();
                    if (!string.IsNullOrWhiteSpace(info.receiver_mobile))
                    {
                        orderDataRow["ReceiverMobile"] = null;
                    }
                }
                if (dtOrder.Columns.Contains("ReceiverPhone"))
                {
                    info.receiver_telephone = orderDataRow["ReceiverPhone"].ToString();
                    if (!string.IsNullOrWhiteSpace(info.receiver_telephone))
                    {
                        orderDataRow["ReceiverPhone"] = null;
                    }
                }

                if (dtOrder.Columns.Contains("ReceiverAddress"))
                {
                    info.receiver_address = orderDataRow["ReceiverAddress"].ToString();
                    if (!string.IsNullOrWhiteSpace(info.receiver_address))
                    {
                        orderDataRow["ReceiverAddress"] = null;
                    }
                }
                // Every row is queued, including rows whose receiver columns are all blank or
                // absent.
                paras.Add(info);

                // Sends in batches of 20: for 45 rows the calls carry 20, 20 and then 5 orders,
                // the last from the check after the loop.
                if (paras.Count > 19)
                {
                    //加密
                    List<orderSensitiveInfo> lsGetDecryptRsp = orderDecrypt.EncryptValue(paras, SessionKey);
                    // Each batch's results are written into the copy before the list is cleared.
                    SetEnCryptInfo(dtOrder, lsGetDecryptRsp);
                    paras.Clear();
                }

            }

            if (paras.Count > 0)
            {
                //加密
                List<orderSensitiveInfo> lsGetDecryptRsp = orderDecrypt.EncryptValue(paras, SessionKey);
                SetEnCryptInfo(dtOrder, lsGetDecryptRsp);
            }

            // Merges back field by field, so an order whose name encrypted but address did not
            // keeps its plaintext address in the caller's table.
            foreach (DataRow orderDataRow in dtOrder.Rows)
            {
                var strRetailOrderID = ConvertService.ConvertToString(orderDataRow["RetailOrderID"]);
                // With duplicate RetailOrderIDs only the first matching original row is updated.
                var drRetailOrderData = retailOrderData.AsEnumerable().FirstOrDefault(a => ConvertService.ConvertToString(a["RetailOrderID"]) == strRetailOrderID);
                if (drRetailOrderData != null)
                {
                    if (retailOrderData.Columns.Contains("ReceiverName"))
                    {
                        // The ciphertext column being non-blank is the sign that SetEnCryptInfo
                        // accepted that field; the plaintext column then gets the cleared value
                        // from the copy.
                        if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(orderDataRow["ReceiverNameEncrypt"])))
                        {
                            drRetailOrderData["ReceiverName"] = orderDataRow["ReceiverName"];
                            drRetailOrderData["ReceiverNameEncrypt"] = orderDataRow["ReceiverNameEncrypt"];
                            drRetailOrderData["ReceiverNameStringIndex"] = orderDataRow["ReceiverNameStringIndex"];
                        }
                    }

                    if (retailOrderData.Columns.Contains("ReceiverMobile"))
                    {
                        if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(orderDataRow["ReceiverMobileEncrypt"])))
                        {
                            drRetailOrderData["ReceiverMobile"] = orderDataRow["ReceiverMobile"];
                            drRetailOrderData["ReceiverMobileEncrypt"] = orderDataRow["ReceiverMobileEncrypt"];
                            drRetailOrderData["ReceiverMobileStringIndex"] = orderDataRow["ReceiverMobileStringIndex"];
                        }
                    }

                    if (retailOrderData.Columns.Contains("ReceiverPhone"))
                    {
                        if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(orderDataRow["ReceiverPhoneEncrypt"])))
                        {
                            drRetailOrderData["ReceiverPhone"] = orderDataRow["ReceiverPhone"];
                            drRetailOrderData["ReceiverPhoneEncrypt"] = orderDataRow["ReceiverPhoneEncrypt"];
                            drRetailOrderData["ReceiverPhoneStringIndex"] = orderDataRow["ReceiverPhoneStringIndex"];
                        }
                    }

                    // The address has ciphertext but no index column here, unlike name, mobile and
                    // phone.
                    if (retailOrderData.Columns.Contains("ReceiverAddress"))
                    {
                        if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(orderDataRow["ReceiverAddressEncrypt"])))
                        {
                            drRetailOrderData["ReceiverAddress"] = orderDataRow["ReceiverAddress"];
                            drRetailOrderData["ReceiverAddressEncrypt"] = orderDataRow["ReceiverAddressEncrypt"];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scans all rows for each batch and matches responses by trimmed RetailOrderID; only
        /// values that pass isEncryptData are stored, so a response that returns plaintext leaves
        /// the row's ciphertext column empty and the merge keeps the plaintext.
        /// </summary>
        private static void SetEnCryptInfo(DataTable dtOrder, List<orderSensitiveInfo> lsGetDecryptRsp)
        {
            foreach (DataRow orderDataRow in dtOrder.Rows)
            {
                string strEOrderID = orderDataRow["RetailOrderID"].ToString();
                orderSensitiveInfo getDecrypt = lsGetDecryptRsp.Find(a => a.orders_no.Trim() == strEOrderID.Trim());
                if (getDecrypt != null)
                {
                    if (!string.IsNullOrWhiteSpace(getDecrypt.receiver_address) && isEncryptData(getDecrypt.receiver_address))
                    {
                        orderDataRow["ReceiverAddressEncrypt"] = getDecrypt.receiver_address;
                    }
                    if (!string.IsNullOrWhiteSpace(getDecrypt.receiver_name) && isEncryptData(getDecrypt.receiver_name))
                    {
                        orderDataRow["ReceiverNameEncrypt"] = getDecrypt.receiver_name;
                        // Names use index type 1 and phone and mobile use type 0; the address gets
                        // no index.
                        orderDataRow["ReceiverNameStringIndex"] = GetIndexData(getDecrypt.receiver_name, 1);
                    }
                    if (!string.IsNullOrWhiteSpace(getDecrypt.receiver_telephone) && isEncryptData(getDecrypt.receiver_telephone))
                    {
                        orderDataRow["ReceiverPhoneEncrypt"] = getDecrypt.receiver_telephone;
                        orderDataRow["ReceiverPhoneStringIndex"] = GetIndexData(getDecrypt.receiver_telephone, 0);
                    }
                    if (!string.IsNullOrWhiteSpace(getDecrypt.receiver_mobile) && isEncryptData(getDecrypt.receiver_mobile))
                    {
                        orderDataRow["ReceiverMobileEncrypt"] = getDecrypt.receiver_mobile;
                        orderDataRow["ReceiverMobileStringIndex"] = GetIndexData(getDecrypt.receiver_mobile, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Derives the stored search index from a three-part ciphertext and returns an empty string
        /// for anything else, including the two-part form isEncryptData accepts.
        /// </summary>
        public static string GetIndexData(string data, int type)
        {
            var cMoreNumber = '#';
            var cDownEnCrypt = '$';
            var cOneNumber = '~';
            string regularStr = @"^(?:[A-Za-z0-9+/]{4})*(?:[A-Za-z0-9+/]{2}==|[A-Za-z0-9+/]{3}=)?$";
            // Length under 44 or first and last characters that differ rule the string out as
            // ciphertext, as in isEncryptData.
            if (data == null || data.Length < 44) return string.Empty;
            if (data[0] != data[data.Length - 1]) return string.Empty;
            var symbol = new char[] { data[0] };
            // Splits on the delimiter found at position 0, dropping empty pieces, so "#X#Y#7##"
            // yields X, Y and 7.
            var dataArr = data.Split(symbol, StringSplitOptions.RemoveEmptyEntries);
            if (dataArr == null || dataArr.Length < 2) return string.Empty;
            // The last piece must parse as a long, otherwise the string is not treated as
            // ciphertext.
            if (!long.TryParse(dataArr.Last(), out _)) return string.Empty;
            if (symbol[0] == cMoreNumber || symbol[0] == cDownEnCrypt)
            {
                // Only the three-part form, whose last two characters are both the delimiter,
                // yields an index.
                if (data[0] == data[data.Length - 2])
                {
                    // With '#' or '$' both pieces must match the Base64 pattern and the second
                    // must be at least 44 characters; for "#X#Y#7##" the result is "#X#", the
                    // first piece wrapped in the delimiter.
                    if (dataArr.Length == 3 && Regex.IsMatch(dataArr[0], regularStr) && Regex.IsMatch(dataArr[1], regularStr) && dataArr[1].Length >= 44)
                    {
                        //多个算法加密
                        return data[0] + dataArr[0] + data[0];

                    }
                }
            }
            else if (symbol[0] == cOneNumber)
            {
                if (data[0] == data[data.Length - 2])
                {
                    // With '~' the first piece must be at least 44 characters and the second piece
                    // itself is returned, so "~X~Y~7~~" gives Y.
                    if (dataArr.Length == 3 && Regex.IsMatch(dataArr[0], regularStr) && Regex.IsMatch(dataArr[1], regularStr) && dataArr[0].Length >= 44)
                    {
                        //一个算法加密
                        return dataArr[1];
                    }
                }
            }
            // Any other delimiter character or failed check gives an empty index.
            return string.Empty;
        }

        /// <summary>
        /// Splits on all three delimiters at once and returns the first piece for type 1 and the
        /// second for any other type; the caller must pass a non-null string with at least two
        /// pieces, or the indexing throws.
        /// </summary>
        public static string GetEncryptData(string data, int type)
        {
            var cMoreNumber = '#';
            var cDownEnCrypt = '$';
            var cOneNumber = '~';
            char[] symbol = new char[] { cMoreNumber, cDownEnCrypt, cOneNumber };
            string[] dataArr = data.Split(symbol, StringSplitOptions.RemoveEmptyEntries);
            if (type == 1)
            {
                return dataArr[0];
            }
            else
            {
                return dataArr[1];
            }
        }
        /// <summary>
        /// The single test for whether a value is ciphertext: at least 44 characters, the same
        /// delimiter at both ends, a numeric last piece, and Base64 pieces whose count depends on
        /// the delimiter and form.
        /// </summary>
        public static bool isEncryptData(string data)
        {
            var cMoreNumber = '#';
            var cDownEnCrypt = '$';
            var cOneNumber = '~';
            string regularStr = @"^(?:[A-Za-z0-9+/]{4})*(?:[A-Za-z0-9+/]{2}==|[A-Za-z0-9+/]{3}=)?$";

            // Null, empty and short strings are never ciphertext, so plaintext names and phone
            // numbers fail here.
            if (data == null || data.Length < 44) return false;
            if (data[0] != data[data.Length - 1]) return false;
            var symbol = new char[] { data[0] };
            // Splitting uses only the first character, so the other two delimiters inside a piece
            // would just fail the Base64 match.
            var dataArr = data.Split(symbol, StringSplitOptions.RemoveEmptyEntries);
            if (dataArr == null || dataArr.Length < 2) return false;
            // long.TryParse rejects a last piece that is not an integer or overflows a long.
            if (!long.TryParse(dataArr.Last(), out _)) return false;
            if (symbol[0] == cMoreNumber || symbol[0] == cDownEnCrypt)
            {
                // When the second-to-last character is also the delimiter the value is the
                // three-part form; otherwise it must be exactly two pieces.
                if (data[0] == data[data.Length - 2])
                {
                    if (dataArr.Length != 3) return false;
                    return Regex.IsMatch(dataArr[0], regularStr) && Regex.IsMatch(dataArr[1], regularStr) && dataArr[1].Length >= 44;
                }
                else
                {
                    // Two-part form: "#X#7#" is accepted when X is Base64 and at least 44
                    // characters long.
                    if (dataArr.Length != 2)  return false;
                    return Regex.IsMatch(dataArr[0], regularStr) && dataArr[0].Length >= 44;
                }
            }
            else if (symbol[0] == cOneNumber)
            {
                // '~' values follow the same two forms, but in the three-part form the length rule
                // applies to the first piece instead of the second.
                if (data[0] == data[data.Length - 2])
                {
                    if (dataArr.Length != 3) return false;
                    return Regex.IsMatch(dataArr[0], regularStr) && Regex.IsMatch(dataArr[1], regularStr) && dataArr[0].Length >= 44;
                }
                else
                {
                    if (dataArr.Length != 2) return false;
                    return Regex.IsMatch(dataArr[0], regularStr) && dataArr[0].Length >= 44;
                }
            }
            // Any first character other than '#', '$' or '~' means plaintext.
            return false;
        }


        #region 拼多多推送wms
        /// <summary>
        /// 推送wms订单
        /// </summary> 
        public static void DoSendWms(DataTable dtRetailOrder)
        {
            // Uses the overload's own reads with no caller connection.
            DoSendWms(dtRetailOrder, null, null);
        }

        public static void DoSendWms(DataTable dtRetailOrder, Database db, System.Data.Common.DbConnection conn)
        {
            // Passes a null transaction, so reads use the given connection without one.
            DoSendWms(dtRetailOrder, db, conn, null);
        }

        /// <summary>
        /// Sends each fetched order to the warehouse service as one request, then saves the order's
        /// index values through SaveSendOrderIndex.
        /// </summary>
        public static void DoSendWms(DataTable dtRetailOrder, Database db, System.Data.Common.DbConnection conn, System.Data.Common.DbTransaction trans)
        {
            var orderSafeProcess = new KS2_OrderSafeProcess();
            // The customer ID comes from configuration; without it nothing is sent and only a log
            // entry is written.
            string strKSCustomerID = Brineren.Tool.Tool.GetOptionsData("SystemCustomerID");

            if (string.IsNullOrWhiteSpace(strKSCustomerID))
            {
                Log.SaveLog("PDD推送WMS", "未设置公司编号");
                return;
            }
            DataSet ds = new DataSet();
            // Both db and conn must be set to use the caller's connection, as in
            // DecryptReceiverInfo.
            if (db != null && conn != null)
            {
                ds = orderSafeProcess.GetSendWmsOrder(dtRetailOrder, db, conn, trans, "29");
            }
            else
            {
                ds = orderSafeProcess.GetSendWmsOrder(dtRetailOrder, "29");
            }

            // The DataSet must hold a KS2_RetailOrder table for anything to happen, and DoSendWms
            // also reads KS2_RetailOrderGoods from it for the order lines.
            if (ds.Tables["KS2_RetailOrder"] != null && ds.Tables["KS2_RetailOrder"].Rows.Count > 0)
            {
                var clientProp = new BaseARKApiParam()
                {
                    client_id = _pddAppKey,
                    target_client_id = _pddAppKey,
                    appSecret = _pddSecret
                };
                // One client serves every order in the loop.
                var arkControl = new ARKControl(clientProp);
                foreach (DataRow dr in ds.Tables["KS2_RetailOrder"].Rows)
                {
                    WmsOrderSendRequest request = new WmsOrderSendRequest();
                    var wms_order_send_request = new WmsOrderSendRequest.Wms_order_send_request();
                    request.wms_order_send_request = wms_order_send_request;
                    wms_order_send_request.warehouse_code = dr["Warehouse_No"].ToString();
                    // warehouse_type is "1" when the row has no Warehouse_No and "2" when it has
                    // one.
                    wms_order_send_request.warehouse_type = string.IsNullOrWhiteSpace(dr["Warehouse_No"].ToString()) ? "1" : "2";
                    wms_order_send_request.delivery_order_code = dr["RetailOrderID"].ToString();
                    //普通发货用子订单号，否用用合并单号
                    string sourceOrderCode = dr["EOrderID"].ToString();
                    // A non-blank OldEOrderID replaces EOrderID as the source order code; it may
                    // be a comma-separated list, handled below.
                    string OldEOrderID = dr["OldEOrderID"].ToString();
                    if (!string.IsNullOrWhiteSpace(OldEOrderID))
                    {
                        sourceOrderCode = OldEOrderID;
                    }
                    wms_order_send_request.source_platform_code = "29";
                    wms_order_send_request.shop_nick = dr["SellerNo"].ToString();
                    wms_order_send_request.order_time = dr["RetailOrderDate"].ToString();
                    wms_order_send_request.pay_time = dr["PayTime"].ToString();
                    wms_order_send_request.total_amount = ConvertService.ConvertToInt(dr["PaymentAmount"]);
                    wms_order_send_request.seller_message = dr["SellerRemark"].ToString();
                    wms_order_send_request.buyer_message = dr["BuyerRemark"].ToString();
                    wms_order_send_request.receiverInfo = new WmsOrderSendRequest.ReceiverInfo();
                    wms_order_send_request.receiverInfo.address = new WmsOrderSendRequest.ReceiverAddress();
                    // Set when any receiver field ends up as ciphertext or has no usable
                    // plaintext; it decides whether the sub-order lookup below runs.
                    bool isEncrypted = false;
                    string name = dr["ReceiverNameEncrypt"].ToString();
                    // Ciphertext wins; plaintext is used only when the encrypted column fails
                    // isEncryptData and the plaintext is non-blank, and if both are empty the flag
                    // is still set.
                    if (!isEncryptData(name) && !string.IsNullOrWhiteSpace(dr["ReceiverName"].ToString()))
                    {
                        name = dr["ReceiverName"].ToString();

                    }
                    else
                    {
                        isEncrypted = true;
                    }

                    // phone comes from the Phone columns and is sent as receiverInfo.phone,
                    // while mobile below comes from the Mobile columns.
                    string phone = dr["ReceiverPhoneEncrypt"].ToString();
                    if (!isEncryptData(phone) && !string.IsNullOrWhiteSpace(dr["ReceiverPhone"].ToString()))
                    {
                        phone = dr["ReceiverPhone"].ToString();
                    }
                    else
                    {
                        isEncrypted = true;
                    }

                    string mobile = dr["ReceiverMobileEncrypt"].ToString();
                    if (!isEncryptData(mobile) && !string.IsNullOrWhiteSpace(dr["ReceiverMobile"].ToString()))
                    {
                        mobile = dr["ReceiverMobile"].ToString();
                    }
                    else
                    {
                        isEncrypted = true;
                    }

                    string address = dr["ReceiverAddressEncrypt"].ToString();
                    if (!isEncryptData(address) && !string.IsNullOrWhiteSpace(dr["ReceiverAddress"].ToString()))
                    {
                        address = dr["ReceiverAddress"].ToString();
                    }
                    else
                    {
                        isEncrypted = true;
                    }

                    // A comma in the source code marks an order that covers several sub-orders;
                    // the request then names one sub-order and may take its ciphertext.
                    if (sourceOrderCode.Contains(","))
                    {
                        if (isEncrypted)
                        {
                            // Tries sub-order IDs in order; with "A,B" and no stored row for A, B
                            // becomes the source code whether or not B is found.
                            string[] subOrder = sourceOrderCode.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (var sonOrder in subOrder)
                            {
                                if (!string.IsNullOrWhiteSpace(sonOrder))
                                {
                                    sourceOrderCode = sonOrder;
                                    // Quotes are doubled before the ID is placed in the filter;
                                    // the read uses a fresh connection, not the caller's db, conn
                                    // or trans.
                                    var dtSonOrder = Brineren.Tool.Tool.GetTableData("KS2_RetailOrder", "TOP 1 * ", " AND EOrderID = '" + sonOrder.Replace("'", "''") + "'", false).Tables[0];
                                    if (dtSonOrder != null && dtSonOrder.Rows.Count > 0)
                                    {
                                        string sonName = dtSonOrder.Rows[0]["ReceiverNameEncrypt"].ToString();
                                        string sonMobile = dtSonOrder.Rows[0]["ReceiverMobileEncrypt"].ToString();
                                        string sonPhone = dtSonOrder.Rows[0]["ReceiverPhoneEncrypt"].ToString();
                                        string sonAddress = dtSonOrder.Rows[0]["ReceiverAddressEncrypt"].ToString();
                                        // A field is replaced only when both the current value and
                                        // the sub-order's value are valid ciphertext, so plaintext
                                        // fields stay as they were.
                                        if (isEncryptData(name) && isEncryptData(sonName))
                                        {
                                            name = sonName;
                                        }

                                        if (isEncryptData(phone) && isEncryptData(sonPhone))
                                        {
                                            phone = sonPhone;
                                        }

                                        if (isEncryptData(mobile) && isEncryptData(sonMobile))
                                        {
                                            mobile = sonMobile;
                                        }
                                        if (isEncryptData(address) && isEncryptData(sonAddress))
                                        {
                                            address = sonAddress;
                                        }
                                        // Stops at the first sub-order with a stored row, leaving
                                        // sourceOrderCode as that ID.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    wms_order_send_request.source_order_code = sourceOrderCode;
                    wms_order_send_request.receiverInfo.name = name;
                    wms_order_send_request.receiverInfo.mobile = mobile;
                    // Province, city and district are sent as stored plaintext; only name, mobile,
                    // phone and address detail may carry ciphertext.
                    wms_order_send_request.receiverInfo.phone = phone;
                    wms_order_send_request.receiverInfo.address.detail = address;
                    wms_order_send_request.receiverInfo.address.province = dr["ReceiverState"].ToString();
                    wms_order_send_request.receiverInfo.address.city = dr["ReceiverCity"].ToString();
                    wms_order_send_request.receiverInfo.address.district = dr["ReceiverDistrict"].ToString();
                    wms_order_send_request.order_line_list = new List<WmsOrderSendRequest.Order_line_list>();
                    // Order lines are selected by RetailOrderID; an order with no goods rows is
                    // sent with an empty line list.
                    var drGoods = ds.Tables["KS2_RetailOrderGoods"].Select("RetailOrderID='" + wms_order_send_request.delivery_order_code + "'");
                    foreach (var drGood in drGoods)
                    {
                        var item = new WmsOrderSendRequest.Order_line_list();
                        item.discount_amount = drGood["DiscountPrice"].ToString();
                        item.item_id = drGood["BarCode"].ToString();
                        item.item_quantity = ConvertService.ConvertToInt(drGood["Quantity"]);
                        wms_order_send_request.order_line_list.Add(item);
                    }

                    // The order's own SessionKey is the token for this request and for the
                    // WaybillTypeReport call.
                    wms_order_send_request.token = dr["SessionKey"].ToString();
                    wms_order_send_request.customerId = strKSCustomerID;

                    var orderDecrypt = new OrderDecrypt();
                    // Calls WaybillTypeReport for the chosen source order code before sending.
                    orderDecrypt.WaybillTypeReport(new List<string>() { wms_order_send_request.source_order_code }, 99, wms_order_send_request.token, "");

                    string strMsg = string.Empty;
                    // strMsg is filled by the call and only used in the failure log.
                    var wmsOrderSendResponse = arkControl.CallARKBySendWMSOrder(request, ref strMsg);
                    //同步wms
                    if (!(wmsOrderSendResponse.send_response != null && wmsOrderSendResponse.send_response.error_code == 0 && wmsOrderSendResponse.send_response.sub_code == 0))
                    {
                        // The send counts as failed unless send_response is present with
                        // error_code and sub_code both 0; the token is removed while the request
                        // is serialized so the log omits it, then put back.
                        string token = request.wms_order_send_request.token;
                        request.wms_order_send_request.token = null;
                        Log.SaveLog("PDD推送WMS失败", strMsg + ", SystemCustomerID:" + request.wms_order_send_request.customerId + "\r\n request:" + Newtonsoft.Json.JsonConvert.SerializeObject(request));
                        request.wms_order_send_request.token = token;

                    }
                    // Runs whether the send succeeded or failed, storing the row's index columns
                    // under the receiver field names.
                    Dictionary<string, string> sentWMSOrder = new Dictionary<string, string>();
                    sentWMSOrder["RetailOrderID"] = dr["RetailOrderID"].ToString();
                    sentWMSOrder["ReceiverName"] = dr["ReceiverNameStringIndex"].ToString();
                    sentWMSOrder["ReceiverPhone"] = dr["ReceiverPhoneStringIndex"].ToString();
                    sentWMSOrder["ReceiverMobile"] = dr["ReceiverMobileStringIndex"].ToString();
                    // The row must carry a ReceiverAddressStringIndex column, which
                    // EncryptReceiverInfo never adds, or the indexer throws ArgumentException.
                    sentWMSOrder["ReceiverAddressStringIndex"] = dr["ReceiverAddressStringIndex"].ToString();
                    orderSafeProcess.SaveSendOrderIndex(sentWMSOrder);
                }
            }
        }
        #endregion

    }
}
