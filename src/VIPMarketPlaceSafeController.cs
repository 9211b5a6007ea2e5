/*
 * Encrypts receiver name, mobile, phone and address values in a retail-order DataTable through an
 * external OrderDecrypt service, and stores the returned ciphertext plus a searchable index beside
 * each field. EncryptReceiverInfo works on a copy of the table, sends rows in batches to
 * EncryptValue, and passes each response to SetEnCryptInfo, which fills the copy's Encrypt and
 * StringIndex columns. It then writes results back into the caller's table, row by row, matched on
 * RetailOrderID. isEncryptData and GetIndexData check the encrypted-value format and pull the
 * index segment out of it.
 */
using CommonExtend;
using Brineren.Safe.Api.VIPMarketPlace;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;


 namespace Brineren.Safe.Controller
{
    public class VIPMarketPlaceSafeController
    {
        /// <summary>
        /// 检查input是否为中心化加密数据
        /// </summary>
        public static bool isEncryptData(string data)
        {
            // The value must start with "SV", then zero or more digits, then "@"; for example
            // "SV12@abc" and "SV@abc" both match, while "sv1@abc" and "SV1abc" do not.
            String reg = "^SV\\d*@.*";
            // A null input returns false before the regex is run.
            if (data == null || !Regex.IsMatch(data, reg))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 切割模糊查询索引
        /// </summary>
        public static string GetIndexData(string data)
        {
            // Splitting on "##" with empty entries removed turns "a##b##c" into ["a","b","c"], and
            // "##x##y" into ["x","y"].
            string[] sArray =
                      data.Split(new string[] { "##" },
                                  StringSplitOptions.RemoveEmptyEntries);

            // Returns the second remaining piece, so "a##b##c" yields "b"; fewer than two pieces
            // throw IndexOutOfRangeException, and a null input throws before the split.
            return sArray[1];
        }

        /// <summary>
        /// The caller's table is updated in place; nothing is returned.
        /// </summary>
        public static void EncryptReceiverInfo(String SessionKey, DataTable retailOrderData)
        {
            // All eight Encrypt and StringIndex columns are added before the session-key check, so
            // they exist even when no encryption happens.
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
            // A blank session key leaves the table with the new empty columns and its plaintext
            // untouched.
            if (string.IsNullOrWhiteSpace(SessionKey)) return;
            OrderDecrypt OrderDecryptApi = new OrderDecrypt();
            // Copying after the columns are added means the copy carries them too, while the
            // caller's rows keep their plaintext until the merge below.
            DataTable changeRetailOrder = retailOrderData.Copy();
            var lsOrderSensitive = new List<orderSensitiveInfo>();
            foreach (DataRow rowOrderItem in changeRetailOrder.Rows)
            {
                var orderInfo = new orderSensitiveInfo();
                orderInfo.orders_no = rowOrderItem["RetailOrderID"].ToString();
                if (changeRetailOrder.Columns.Contains("ReceiverName"))
                {
                    orderInfo.receiver_name = rowOrderItem["ReceiverName"].ToString();
                    // Only non-blank values are cleared, and only in the copy; a receiver column
                    // that is absent is simply left unset on the request object.
                    if (!string.IsNullOrWhiteSpace(orderInfo.receiver_name)) { rowOrderItem["ReceiverName"] = null; }
                }
                if (changeRetailOrder.Columns.Contains("ReceiverMobile"))
                {
                    orderInfo.receiver_mobile = rowOrderItem["ReceiverMobile"].ToString();
                    if (!string.IsNullOrWhiteSpace(orderInfo.receiver_mobile)) { rowOrderItem["ReceiverMobile"] = null; }
                }
                if (changeRetailOrder.Columns.Contains("ReceiverPhone"))
                {
                    orderInfo.receiver_telephone = rowOrderItem["ReceiverPhone"].ToString();
                    if (!string.IsNullOrWhiteSpace(orderInfo.receiver_telephone)) { rowOrderItem["ReceiverPhone"] = null; }
                }
                if (changeRetailOrder.Columns.Contains("ReceiverAddress"))
                {
                    orderInfo.receiver_address = rowOrderItem["ReceiverAddress"].ToString();
                    if (!string.IsNullOrWhiteSpace(orderInfo.receiver_address)) { rowOrderItem["ReceiverAddress"] = null; }
                }
                lsOrderSensitive.Add(orderInfo);
                // When the list reaches 100 entries it is sent and cleared, so 250 rows go out as
                // batches of 100, 100 and then 50 after the loop.
                if (lsOrderSensitive.Count > 99)
                {
                    List<Brineren.Safe.Api.VIPMarketPlace.orderSensitiveInfo> lsDecryptRsp = OrderDecryptApi.EncryptValue(lsOrderSensitive, SessionKey);
                    // SetEnCryptInfo scans every row of the copy for each batch, so rows from this
                    // batch are found wherever they sit in the table.
                    SetEnCryptInfo(changeRetailOrder, lsDecryptRsp);
                    lsOrderSensitive.Clear();
                }
            }
            // Sends the final partial batch, or nothing if the row count was an exact multiple of
            // 100 or zero.
            if (lsOrderSensitive.Count > 0)
            {
                List<Brineren.Safe.Api.VIPMarketPlace.orderSensitiveInfo> lsDecryptRsp = OrderDecryptApi.EncryptValue(lsOrderSensitive, SessionKey);
                SetEnCryptInfo(changeRetailOrder, lsDecryptRsp);
            }
            foreach (DataRow rowOrderItem in changeRetailOrder.Rows)
            {
                var strRetailOrderID = ConvertService.ConvertToString(rowOrderItem["RetailOrderID"]);
                // Only the first original row with a given RetailOrderID is found, so copy rows
                // sharing an ID all write into that same original row.
                DataRow rowOriginal = retailOrderData.AsEnumerable().FirstOrDefault(a => ConvertService.ConvertToString(a["RetailOrderID"]) == strRetailOrderID);
                if (rowOriginal != null)
                {
                    if (retailOrderData.Columns.Contains("ReceiverName"))
                    {
                        // A field is written back only when its ciphertext was stored; otherwise
                        // the original row keeps its plaintext and its empty Encrypt and
                        // StringIndex columns.
                        if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(rowOrderItem["ReceiverNameEncrypt"])))
                        {
                            // The value carried back is the copy's plaintext column, which was
                            // cleared above whenever a non-blank value was sent.
                            rowOriginal["ReceiverName"] = rowOrderItem["ReceiverName"];
                            rowOriginal["ReceiverNameEncrypt"] = rowOrderItem["ReceiverNameEncrypt"];
                            rowOriginal["ReceiverNameStringIndex"] = rowOrderItem["ReceiverNameStringIndex"];
                        }
                    }
                    if (retailOrderData.Columns.Contains("ReceiverMobile"))
                    {
                        if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(rowOrderItem["ReceiverMobileEncrypt"])))
                        {
                            rowOriginal["ReceiverMobile"] = rowOrderItem["ReceiverMobile"];
                            rowOriginal["ReceiverMobileEncrypt"] = rowOrderItem["ReceiverMobileEncrypt"];
                            rowOriginal["ReceiverMobileStringIndex"] = rowOrderItem["ReceiverMobileStringIndex"];
                        }
                    } if (retailOrderData.Columns.Contains("ReceiverPhone"))
                    {
                        if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(rowOrderItem["ReceiverPhoneEncrypt"])))
                        {
                            rowOriginal["ReceiverPhone"] = rowOrderItem["ReceiverPhone"];
                            rowOriginal["ReceiverPhoneEncrypt"] = rowOrderItem["ReceiverPhoneEncrypt"];
                            rowOriginal["ReceiverPhoneStringIndex"] = rowOrderItem["ReceiverPhoneStringIndex"];
                        }
                    }
                    if (retailOrderData.Columns.Contains("ReceiverAddress"))
                    {
                        if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(rowOrderItem["ReceiverAddressEncrypt"])))
                        {
                            rowOriginal["ReceiverAddress"] = rowOrderItem["ReceiverAddress"];
                            rowOriginal["ReceiverAddressEncrypt"] = rowOrderItem["ReceiverAddressEncrypt"];
                            rowOriginal["ReceiverAddressStringIndex"] = rowOrderItem["ReceiverAddressStringIndex"];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Updates dtOrder in place from one batch's response; rows with no matching response entry
        /// are left unchanged.
        /// </summary>
        private static void SetEnCryptInfo(DataTable dtOrder, List<Brineren.Safe.Api.VIPMarketPlace.orderSensitiveInfo> lsGetDecryptRsp)
        {
            foreach (DataRow EditRow in dtOrder.Rows)
            {
                // Response entries are matched on trimmed order numbers, and List.Find returns the
                // first match if an ID appears more than once.
                string strEOrderID = EditRow["RetailOrderID"].ToString();
                //匹配脱敏数据行
                Brineren.Safe.Api.VIPMarketPlace.orderSensitiveInfo encryptInfo = lsGetDecryptRsp.Find(a => a.orders_no.Trim() == strEOrderID.Trim());
                if (encryptInfo != null)
                {
                    // A field is stored only when the returned value is non-blank and has the
                    // "SV…@" form; any other value leaves that row's Encrypt and StringIndex
                    // columns as they were.
                    if (!string.IsNullOrWhiteSpace(encryptInfo.receiver_address) && VIPMarketPlaceSafeController.isEncryptData(encryptInfo.receiver_address))
                    {
                        EditRow["ReceiverAddressEncrypt"] = encryptInfo.receiver_address;
                        EditRow["ReceiverAddressStringIndex"] = VIPMarketPlaceSafeController.GetIndexData(encryptInfo.receiver_address);
                    }
                    if (!string.IsNullOrWhiteSpace(encryptInfo.receiver_name) && VIPMarketPlaceSafeController.isEncryptData(encryptInfo.receiver_name))
                    {
                        EditRow["ReceiverNameEncrypt"] = encryptInfo.receiver_name;
                        EditRow["ReceiverNameStringIndex"] = VIPMarketPlaceSafeController.GetIndexData(encryptInfo.receiver_name);
                    }
                    if (!string.IsNullOrWhiteSpace(encryptInfo.receiver_telephone) && VIPMarketPlaceSafeController.isEncryptData(encryptInfo.receiver_telephone))
                    {
                        EditRow["ReceiverPhoneEncrypt"] = encryptInfo.receiver_telephone;
                        EditRow["ReceiverPhoneStringIndex"] = VIPMarketPlaceSafeController.GetIndexData(encryptInfo.receiver_telephone);
                    }
                    if (!string.IsNullOrWhiteSpace(encryptInfo.receiver_mobile) && VIPMarketPlaceSafeController.isEncryptData(encryptInfo.receiver_mobile))
                    {
                        EditRow["ReceiverMobileEncrypt"] = encryptInfo.receiver_mobile;
                        EditRow["ReceiverMobileStringIndex"] = VIPMarketPlaceSafeController.GetIndexData(encryptInfo.receiver_mobile);
                    }
                }
            }
        }
    }
}
