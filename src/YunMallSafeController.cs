/*
 * Masks, decrypts and encrypts receiver contact data (name, mobile, landline, address) held in
 * order DataTables for a single platform identified by PlatformID. HideValue routes a column name
 * to one of three masking helpers that star out characters locally, with no service call. The
 * decrypt path loads the stored ciphertext for the given orders through KS2_OrderSafeProcess,
 * groups the rows by customer and sends them to OrderDecrypt in batches of up to 100, and
 * DecryptDataTableReceiverInfo then copies the plain values back onto the caller's rows. The
 * encrypt path runs the other way: it batches plain values to OrderDecrypt.EncryptValue and writes
 * the returned ciphertext into the *Encrypt and *StringIndex columns. isEncryptData is the shared
 * test for whether a value already looks like ciphertext.
 */
using CommonExtend;
using DatabaseExtend;
using Brineren.Safe.Api.Central;
using Brineren.Safe.Dal.Process;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;

namespace Brineren.Safe.Controller
{
    public class YunMallSafeController
    {
        // 字段隐藏处理
        /// <summary>
        /// 字段信息脱敏
        /// </summary>
        /// <param name="moduleName"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string HideValue(string moduleName, string value)
        {
            // Matches on the column name, not on the content; any other name, such as
            // "RetailOrderID", returns the value unchanged.
            switch (moduleName)
            {
                case "ReceiverMobile":
                case "ReceiverPhone":
                    return HideMobile(value);
                case "ReceiverName":
                    return HideName(value);
                case "ReceiverAddress":
                    return HideAddress(value);
                default:
                    return value;
            }
        }

        /// <summary>
        /// 手机隐藏处理
        /// </summary>
        /// <param name="mobile"></param>
        /// <returns></returns>
        public static string HideMobile(string mobile)
        {
            // Trimming first means the length checks and star positions below apply to the trimmed
            // text, and the result is returned trimmed.
            mobile = mobile == null ? null : mobile.Trim();
            // Values shorter than 8 characters are too short to keep a 3-character head and a
            // 4-character tail with anything masked between them, so they are returned as they
            // are.
            if (string.IsNullOrWhiteSpace(mobile) || mobile.Length < 8)
            {
                return mobile;
            }
            char[] chars = mobile.ToCharArray();
            // Keeps the first 3 and last 4 characters. For "13812345678" (length 11) i runs from 3
            // to 6, giving "138****5678"; at length 8 only index 3 is starred.
            for (int i = 3; i < mobile.Length - 4; i++)
            {
                chars[i] = '*';
            }

            return new string(chars);
        }

        /// <summary>
        /// 姓名隐藏处理
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string HideName(string name)
        {
            // A single character is returned as is, because keeping the first character would
            // leave nothing to mask.
            name = name == null ? null : name.Trim();
            if (string.IsNullOrWhiteSpace(name) || name.Length < 2)
            {
                return name;
            }
            char[] chars = name.ToCharArray();
            // Keeps only the first character and stars the rest, so "张三丰" becomes "张**"; the
            // length is kept, so the number of characters is still visible.
            for (int i = 1; i < name.Length; i++)
            {
                chars[i] = '*';
            }

            return new string(chars);
        }

        /// <summary>
        /// 地址隐藏处理
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public static string HideAddress(string address)
        {
            // The null or whitespace check comes before Trim, so a whitespace-only address is
            // returned untrimmed and a null is returned as null.
            if (string.IsNullOrWhiteSpace(address))
            {
                return address;
            }
            address = address.Trim();
            char[] chars = address.ToCharArray();
            for (int i = 0; i < address.Length; i++)
            {
                int o;
                // Each character that int.TryParse reads as a number (for example 0 to 9) becomes
                // '*', and all other characters stay, so "12号楼3室" becomes "**号楼*室". House and
                // phone numbers are hidden while place names stay readable.
                chars[i] = int.TryParse(chars[i].ToString(), out o) ? '*' : chars[i];
            }

            return new string(chars);
        }

        /// <summary>
        /// 用于返回与用户敏感信息脱敏相同格式的datatable，上层在没有获取敏感信息的情况下，
        /// 用此返回的datatable生成需要传入DecryptDataTableReceiverInfo函数的参数。
        /// </summary>
        /// <returns></returns>
        public static DataTable GetEmptyDataTableForReceiverInfo()
        {
            // Columns are added without a type, so every column is a string column; the names
            // match those that DecryptDataTableReceiverInfo looks up and fills.
            DataTable dt = new DataTable();
            dt.Columns.Add("RetailOrderID");
            dt.Columns.Add("ReceiverMobile");
            dt.Columns.Add("ReceiverName");
            dt.Columns.Add("ReceiverPhone");
            dt.Columns.Add("ReceiverAddress");
            return dt;
        }

        /// <summary>
        /// 对用户敏感信息进行解密
        /// </summary>
        /// <param name="retailOrderData"></param>
        /// <param name="notProcessAddress"></param>
        /// <param name="isSensitive"></param>
        /// <param name="para"></param>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress, bool isSensitive, Dictionary<string, object> para)
        {
            // Passing null for db and conn makes DecryptReceiverInfo use the GetOrderEncryptInfo
            // overload that takes no connection.
            DecryptDataTableReceiverInfo(retailOrderData, notProcessAddress, isSensitive, para, null, null, null);
        }

        /// <summary>
        /// 用户服务平台的订单数据库，只需要处理“售后详情”的加密数据
        /// </summary>
        /// <param name="retailOrderData">传入需要解密的手机号，座机，姓名，地址</param>
        /// <param name="notProcessAddress"></param>
        /// <param name="isSensitive"></param>
        /// <param name="para"></param>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="trans"></param>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress, bool isSensitive, Dictionary<string, object> para, Database db, DbConnection conn, DbTransaction trans)
        {
            // Only checked when the table has a PlatformID column: if no row carries this
            // controller's PlatformID, the method returns before any lookup or service call and
            // the table is left untouched.
            if (retailOrderData.Columns.Contains("PlatformID"))
            {
                // PlatformID is an int, so the filter string contains only digits and needs no
                // quote escaping.
                DataRow[] rows = retailOrderData.Select("PlatformID='" + PlatformID.ToString() + "'");
                if (rows.Length == 0)
                {
                    return;
                }
            }

            // dt holds one row per order fetched from storage, with decrypted values where the
            // service returned them; retailOrderData is only read here to build the lookup.
            DataTable dt = DecryptReceiverInfo(retailOrderData, isSensitive, para, db, conn, trans);
            // 调用接口获取当前退款单对应的手机号，座机，姓名，地址
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    // Several input rows can share one RetailOrderID (for example, multiple
                    // after-sale records of the same order), so each decrypted row is fanned out
                    // to all of them.
                    string orderid = ConvertService.ConvertToString(dr["RetailOrderID"]);
                    // 获取同一个订单的所有退款单记录，填写上手机号，座机，地址到对用的剩余的退款单记录
                    DataRow[] allInforows = retailOrderData.Select("RetailOrderID='" + (orderid ?? string.Empty).Replace("'", "''") + "'");
                    foreach (DataRow retail in allInforows)
                    {
                        // Each column is written only when the caller's table has it, so a table
                        // with a subset of the receiver columns is still valid input.
                        if (retailOrderData.Columns.Contains("ReceiverName"))
                        {
                            retail["ReceiverName"] = dr["ReceiverName"];
                        }
                        if (retailOrderData.Columns.Contains("ReceiverMobile"))
                        {
                            retail["ReceiverMobile"] = dr["ReceiverMobile"];
                        }
                        if (retailOrderData.Columns.Contains("ReceiverPhone"))
                        {
                            retail["ReceiverPhone"] = dr["ReceiverPhone"];
                        }
                        // When notProcessAddress is true, the caller's address column is left
                        // exactly as it was passed in, even if dt holds a decrypted address.
                        if (retailOrderData.Columns.Contains("ReceiverAddress") && !notProcessAddress)
                        {
                            retail["ReceiverAddress"] = dr["ReceiverAddress"];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Convenience overload without a connection; the stored ciphertext is then read through
        /// the GetOrderEncryptInfo overload that takes no connection.
        /// </summary>
        public static DataTable DecryptReceiverInfo(DataTable retailOrderData, bool isSensitive, Dictionary<string, object> para)
        {
            return DecryptReceiverInfo(retailOrderData, isSensitive, para, null, null, null);
        }

        /// <summary>
        /// 用户服务平台的订单数据库，只需要处理“售后详情”的加密数据
        /// </summary>
        /// <param name="retailOrderData">传入需要解密的订单信息名称,有多个RetailOrderID就分多次提交</param>
        /// <param name="isSensitive">是否敏感查看用户信息</param>
        /// <param name="para"></param>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="trans"></param>
        public static DataTable DecryptReceiverInfo(DataTable retailOrderData, bool isSensitive, Dictionary<string, object> para, Database db, DbConnection conn, DbTransaction trans)
        {
            KS2_OrderSafeProcess safeProcess = new KS2_OrderSafeProcess();
            DataTable dt = new DataTable();
            // The shared connection path is used only when both db and conn are given; trans is
            // passed through as is and may be null.
            if (db != null && conn != null)
            {
                dt = safeProcess.GetOrderEncryptInfo(retailOrderData, db, conn, trans);
            }
            else
            {
                dt = safeProcess.GetOrderEncryptInfo(retailOrderData);
            }

            if (dt != null && dt.Rows.Count > 0)
            {
                OrderDecrypt odecrypt = new OrderDecrypt();
                var AsTable = dt.AsEnumerable();
                // Groups by the trimmed KSCustomer_ID because each DecryptValue call takes one
                // customer key, so rows of different customers never share a batch.
                var linqGroup = from t in AsTable
                                group t by ConvertService.ConvertToString(t["KSCustomer_ID"]).Trim() into g
                                select g;

                foreach (var item in linqGroup)
                {
                    // Rows with no customer id cannot be sent to the service, so they stay in dt
                    // with whatever values storage returned.
                    if (string.IsNullOrWhiteSpace(item.Key))
                    {
                        continue;
                    }
                    // The platform is read from the group's first row only; a group whose first
                    // row belongs to another platform is skipped as a whole.
                    if (ConvertService.ConvertToInt(item.First()["PlatformID"]) != PlatformID)
                    {
                        continue;
                    }
                    List<orderSensitiveInfo> getDecryptParamList = new List<orderSensitiveInfo>();
                    foreach (var infoRows in item)
                    {
                        // RetailOrderID is sent as both OrderNo and EOrderID below, and it is also
                        // the key column name later passed to SetReceiverInfo.
                        var retailorderid = infoRows["RetailOrderID"].ToString();

                        // 存在加密数据才进行接口解密
                        var receivername = infoRows["ReceiverNameEncrypt"].ToString();//姓名
                        var receivermobile = infoRows["ReceiverMobileEncrypt"].ToString();//手机
                        var receiverphone = infoRows["ReceiverPhoneEncrypt"].ToString();//座机
                        var receiveraddress = infoRows["ReceiverAddressEncrypt"].ToString();//地址
                        var isAdd = false;
                        orderSensitiveInfo newOrderInfo = new orderSensitiveInfo();
                        // A field is sent only when it is non-blank, looks like ciphertext by
                        // isEncryptData, and the caller's table has the matching plain column. A
                        // value stored in plain text, or one the caller did not ask for, is never
                        // sent.
                        if (!string.IsNullOrWhiteSpace(receivername) && retailOrderData.Columns.Contains("ReceiverName") && isEncryptData(receivername))
                        {
                            isAdd = true;
                            newOrderInfo.ReceiverName = receivername;
                        }
                        if (!string.IsNullOrWhiteSpace(receivermobile) && retailOrderData.Columns.Contains("ReceiverMobile") && isEncryptData(receivermobile))
                        {
                            isAdd = true;
                            newOrderInfo.ReceiverMobile = receivermobile;
                        }
                        if (!string.IsNullOrWhiteSpace(receiverphone) && retailOrderData.Columns.Contains("ReceiverPhone") && isEncryptData(receiverphone))
                        {
                            isAdd = true;
                            newOrderInfo.ReceiverPhone = receiverphone;
                        }
                        if (!string.IsNullOrWhiteSpace(receiveraddress) && retailOrderData.Columns.Contains("ReceiverAddress") && isEncryptData(receiveraddress))
                        {
                            isAdd = true;
                            newOrderInfo.ReceiverAddress = receiveraddress;
                        }

                        // Rows with nothing to decrypt are not added to the request, so a batch
                        // never holds an entry with only order numbers.
                        if (isAdd)
                        {
                            newOrderInfo.OrderNo = retailorderid;
                            newOrderInfo.EOrderID = retailorderid;
                            getDecryptParamList.Add(newOrderInfo);
                        }

                        // 每100笔订单调用下解密接口
                        if (getDecryptParamList.Count > 99)
                        {
                            // The request carries the group's customer key and this controller's
                            // PlatformID; the response list and the whole group of rows go to
                            // SetReceiverInfo with RetailOrderID as the key column.
                            List<orderSensitiveInfo> lsGetDecryptRsp = odecrypt.DecryptValue(item.Key, PlatformID, getDecryptParamList);
                            XiaoDianSafeController.SetReceiverInfo(item, lsGetDecryptRsp,"RetailOrderID");
                            // Clearing after each flush keeps every entry in exactly one request.
                            getDecryptParamList.Clear();
                            continue;
                        }
                    }
                    // 接口解密判断低于100笔订单，需要调用一次接口
                    if (getDecryptParamList.Count > 0)
                    {
                        List<orderSensitiveInfo> lsGetDecryptRsp = odecrypt.DecryptValue(item.Key, PlatformID, getDecryptParamList);
                        XiaoDianSafeController.SetReceiverInfo(item, lsGetDecryptRsp, "RetailOrderID");
                    }
                }
            }
            return dt;
        }

        /// <summary>
        /// 用户服务平台的订单数据库，只需要处理“售后详情”的加密数据
        /// </summary>
        /// <param name="retailOrderData">传入需要加密的订单信息名称</param>
        public static void EncryptReceiverInfo(string ksCustomer_ID,DataTable retailOrderData)
        {
            // Adds any of the eight target columns that the caller's table lacks, so the copy made
            // below and the write-back at the end can read and write them without checking.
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

            OrderDecrypt odecrypt = new OrderDecrypt();
            // Requests and responses are handled on a copy; the caller's rows are changed only in
            // the final loop, and only for fields where the service returned a value that looks
            // like ciphertext.
            DataTable copyOrder = retailOrderData.Copy();
            List<orderSensitiveInfo> getEncryptInfoParam = new List<orderSensitiveInfo>();
            foreach (DataRow orderRow in copyOrder.Rows)
            {
                // Every row is sent, whatever its contents; fields whose plain column is missing
                // stay unset on the request object.
                orderSensitiveInfo newEncryptOrderInfo = new orderSensitiveInfo
                {
                    OrderNo = orderRow["RetailOrderID"].ToString(),
                    EOrderID = orderRow["RetailOrderID"].ToString()
                };
                if (copyOrder.Columns.Contains("ReceiverName")) {
                    // ToString turns a DBNull cell into an empty string, so null plain values are
                    // sent as empty strings.
                    newEncryptOrderInfo.ReceiverName = orderRow["ReceiverName"].ToString();
                }
                if (copyOrder.Columns.Contains("ReceiverMobile")) {
                    newEncryptOrderInfo.ReceiverMobile = orderRow["ReceiverMobile"].ToString();
                }
                if (copyOrder.Columns.Contains("ReceiverPhone")) {
                    newEncryptOrderInfo.ReceiverPhone = orderRow["ReceiverPhone"].ToString();
                }
                if (copyOrder.Columns.Contains("ReceiverAddress")) {
                    newEncryptOrderInfo.ReceiverAddress = orderRow["ReceiverAddress"].ToString();
                }
                getEncryptInfoParam.Add(newEncryptOrderInfo);

                // 每100笔订单调用下加密接口
                if (getEncryptInfoParam.Count > 99)
                {
                    List<orderSensitiveInfo> lsGetDecryptRsp = odecrypt.EncryptValue(ksCustomer_ID, PlatformID, getEncryptInfoParam);
                    SetEnCryptInfo(copyOrder, lsGetDecryptRsp);
                    getEncryptInfoParam.Clear();
                    continue;
                }
            }
            // 接口加密判断低于100笔订单，需要调用一次接口
            if (getEncryptInfoParam.Count > 0)
            {
                List<orderSensitiveInfo> lsGetDecryptRsp = odecrypt.EncryptValue(ksCustomer_ID, PlatformID, getEncryptInfoParam);
                SetEnCryptInfo(copyOrder, lsGetDecryptRsp);
            }

            foreach (DataRow dr in copyOrder.Rows)
            {
                string strRetailOrderID = ConvertService.ConvertToString(dr["RetailOrderID"]);
                // Matches copy rows to the caller's rows by RetailOrderID; if the caller's table
                // has duplicate ids, each copy row finds the first original with that id, so the
                // later duplicates are not written.
                DataRow originalRetailOrderDr = retailOrderData.AsEnumerable().FirstOrDefault(a => ConvertService.ConvertToString(a["RetailOrderID"]) == strRetailOrderID);
                if (originalRetailOrderDr != null)
                {
                    // A non-blank StringIndex marks a field that SetEnCryptInfo filled. Fields the
                    // service did not return in encrypted form keep their earlier values in the
                    // caller's row.
                    if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(dr["ReceiverNameStringIndex"])))
                    {
                        originalRetailOrderDr["ReceiverNameEncrypt"] = dr["ReceiverNameEncrypt"];
                        originalRetailOrderDr["ReceiverNameStringIndex"] = dr["ReceiverNameStringIndex"];
                    }
                    if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(dr["ReceiverMobileStringIndex"])))
                    {
                        originalRetailOrderDr["ReceiverMobileEncrypt"] = dr["ReceiverMobileEncrypt"];
                        originalRetailOrderDr["ReceiverMobileStringIndex"] = dr["ReceiverMobileStringIndex"];
                    }
                    if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(dr["ReceiverPhoneStringIndex"])))
                    {
                        originalRetailOrderDr["ReceiverPhoneEncrypt"] = dr["ReceiverPhoneEncrypt"];
                        originalRetailOrderDr["ReceiverPhoneStringIndex"] = dr["ReceiverPhoneStringIndex"];
                    }
                    if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(dr["ReceiverAddressStringIndex"])))
                    {
                        originalRetailOrderDr["ReceiverAddressEncrypt"] = dr["ReceiverAddressEncrypt"];
                        originalRetailOrderDr["ReceiverAddressStringIndex"] = dr["ReceiverAddressStringIndex"];
                    }
                }
            }
        }

        /// <summary>
        /// 设置加密信息
        /// </summary>
        /// <param name="dtOrder"></param>
        /// <param name="lsGetDecryptRsp"></param>
        private static void SetEnCryptInfo(DataTable dtOrder, List<orderSensitiveInfo> lsGetDecryptRsp)
        {
            // Scans every row of the table against one batch's response; rows that were not in
            // that batch find no match and are left unchanged.
            foreach (DataRow dr in dtOrder.Rows)
            {
                string strOrderNo = dr["RetailOrderID"].ToString();
                // Both sides are trimmed before comparing, so surrounding spaces in RetailOrderID
                // do not prevent a match.
                orderSensitiveInfo rspOrder = lsGetDecryptRsp.Find(a => a.OrderNo.Trim() == strOrderNo.Trim());
                if (rspOrder != null)
                {
                    // Only values that pass isEncryptData are stored, so a plain value echoed back
                    // by the service never ends up in an *Encrypt column.
                    if (!string.IsNullOrWhiteSpace(rspOrder.ReceiverAddress) && isEncryptData(rspOrder.ReceiverAddress))
                    {
                        dr["ReceiverAddressEncrypt"] = rspOrder.ReceiverAddress;
                        // The StringIndex column receives the same returned ciphertext as the
                        // Encrypt column; EncryptReceiverInfo relies on StringIndex being
                        // non-blank to decide what to copy back.
                        dr["ReceiverAddressStringIndex"] = rspOrder.ReceiverAddress;
                    }
                    if (!string.IsNullOrWhiteSpace(rspOrder.ReceiverName) && isEncryptData(rspOrder.ReceiverName))
                    {
                        dr["ReceiverNameEncrypt"] = rspOrder.ReceiverName;
                        dr["ReceiverNameStringIndex"] = rspOrder.ReceiverName;
                    }
                    if (!string.IsNullOrWhiteSpace(rspOrder.ReceiverPhone) && isEncryptData(rspOrder.ReceiverPhone))
                    {
                        dr["ReceiverPhoneEncrypt"] = rspOrder.ReceiverPhone;
                        dr["ReceiverPhoneStringIndex"] = rspOrder.ReceiverPhone;
                    }
                    if (!string.IsNullOrWhiteSpace(rspOrder.ReceiverMobile) && isEncryptData(rspOrder.ReceiverMobile))
                    {
                        dr["ReceiverMobileEncrypt"] = rspOrder.ReceiverMobile;
                        dr["ReceiverMobileStringIndex"] = rspOrder.ReceiverMobile;
                    }
                }
            }

        }
        /// <summary>
        /// 判断返回值是不是加密字段
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool isEncryptData(String value)
        {
            // Anything under 24 characters after trimming counts as plain text, so a typical
            // mobile number such as "13812345678" fails here before the pattern is tried.
            if (string.IsNullOrWhiteSpace(value) || value.Trim().Length < 24)
            {
                return false;
            }
            // Base64 shape: groups of 4 characters from A-Z, a-z, 0-9, '+' and '/', with an
            // optional final group padded by one or two '='. The pattern is tested against the
            // untrimmed value, so leading or trailing spaces make it fail.
            string strRegex = "^([A-Za-z0-9+/]{4})*([A-Za-z0-9+/]{4}|[A-Za-z0-9+/]{3}=|[A-Za-z0-9+/]{2}==)$";
            if (Regex.IsMatch(value, strRegex))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The one platform value used in the PlatformID filters above and in every EncryptValue
        /// and DecryptValue call.
        /// </summary>
        private static readonly int PlatformID = 42; //微商城 
    }
}
