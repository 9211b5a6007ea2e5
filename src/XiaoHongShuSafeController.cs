/*
 * Decrypts and indexes receiver name, mobile, phone and address on retail order DataTables. The
 * controller asks a process class for each order's stored encrypted values and groups them by
 * shop. It loads that shop's API credentials and sends the values to an OrderDecrypt client in
 * batches. The decrypted values are written back onto the caller's rows by RetailOrderID. A
 * separate path sends plain values through OrderDecrypt.SearchValue and stores the returned
 * search-index strings, and a single-order path decrypts one OMSDecryptOrderInfo with credentials
 * passed in by the caller. All state lives in the DataTables passed between the static methods,
 * and the only shared field is the platform constant.
 */
using CommonExtend;
using DatabaseExtend;
using Brineren.Entity;
using Brineren.Safe.Api.XiaoHongShu;
using Brineren.Safe.Dal.Process;
using Torvoza.Brineren.Commons;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace Brineren.Safe.Controller
{
    /// <summary>
    /// 小红书敏感信息处理类
    /// </summary>
    public class XiaoHongShuSafeController
    {
        /// <summary>
        /// Rows are processed only when their PlatformID equals this value. It is used both in the
        /// DataTable filter of DecryptDataTableReceiverInfo and in the per-shop check in
        /// DecryptReceiverInfo.
        /// </summary>
        private static readonly int PlatformID = 23;
        /// <summary>
        /// 小红书敏感信息解密处理
        /// </summary>
        /// <param name="retailOrderData">零售订单数据(必须带主键RetailOrderID和平台标识PlatformID)</param>
        /// <param name="notProcessAddress">是否不回写收货地址</param>
        /// <param name="isSensitive">是否是敏感权限：true:敏感权限，false:脱敏权限</param>
        /// <param name="para">A:action小红书查询类型:0地址详情查询类型 1订单搜索类型 4解密订单(默认值) 5短证书类型,appUserId小红书用户appid(默认值SYSTEM)</param>
        /// <param name="db">Database实例</param>
        /// <param name="conn">connection对象(db和conn都不为Null时查询走事务配置，否则有数据库锁的风险)</param>
        /// <param name="trans">事务对象</param>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData,bool notProcessAddress, bool isSensitive, Dictionary<string, object> para,Database db=null,DbConnection conn=null,DbTransaction trans=null)
        {
            if (retailOrderData.Columns.Contains(KS2_RetailOrderEntity.__PlatformID))
            {
                // The platform value is embedded as a quoted literal in a DataTable.Select filter
                // expression. One matching row is enough to let the whole table through to
                // decryption.
                DataRow[] drs = retailOrderData.Select(KS2_RetailOrderEntity.__PlatformID + "='" + PlatformID + "'");
                if (drs.Length == 0) { return; } //只处理小红书订单(有些接口如查询地址没有平台字段)
            }
            // The returned table is the encrypted-info lookup result, not retailOrderData. Its
            // rows have already had decrypted values written into their plain receiver columns by
            // SetReceiverInfo, so they only need to be copied back.
            DataTable orderDecrypt = XiaoHongShuSafeController.DecryptReceiverInfo(retailOrderData, isSensitive, para,db,conn,trans);
            if (orderDecrypt != null && orderDecrypt.Rows.Count > 0)
            {
                foreach (DataRow dr in orderDecrypt.Rows)
                {
                    // The key is matched as a string inside a Select filter. Every caller row
                    // sharing that RetailOrderID receives the same decrypted values.
                    string key = ConvertService.ConvertToString(dr[KS2_RetailOrderEntity.__RetailOrderID]);
                    DataRow[] drr = retailOrderData.Select(KS2_RetailOrderEntity.__RetailOrderID + "='" + key + "'");
                    foreach (DataRow item in drr)
                    {
                        // Each column is copied only when the caller's table has it, so callers
                        // may pass narrow tables without triggering a missing-column exception.
                        if (retailOrderData.Columns.Contains(KS2_RetailOrderEntity.__ReceiverName))
                            item[KS2_RetailOrderEntity.__ReceiverName] = dr[KS2_RetailOrderEntity.__ReceiverName];
                        if (retailOrderData.Columns.Contains(KS2_RetailOrderEntity.__ReceiverMobile))
                            item[KS2_RetailOrderEntity.__ReceiverMobile] = dr[KS2_RetailOrderEntity.__ReceiverMobile];
                        if (retailOrderData.Columns.Contains(KS2_RetailOrderEntity.__ReceiverPhone))
                            item[KS2_RetailOrderEntity.__ReceiverPhone] = dr[KS2_RetailOrderEntity.__ReceiverPhone];
                        // When notProcessAddress is true, the caller's address column keeps its
                        // current value even if a decrypted address came back.
                        if (retailOrderData.Columns.Contains(KS2_RetailOrderEntity.__ReceiverAddress) && !notProcessAddress)
                            item[KS2_RetailOrderEntity.__ReceiverAddress] = dr[KS2_RetailOrderEntity.__ReceiverAddress];
                    }
                }
            }
        }

        /// <summary>
        /// 小红书敏感信息解密处理
        /// </summary>
        /// <param name="retailOrderData">零售订单数据(必须带主键RetailOrderID和平台标识PlatformID)</param>
        /// <param name="isSensitive">是否是敏感权限：true:敏感权限，false:脱敏权限</param>
        /// <param name="para">A:action小红书查询类型:0地址详情查询类型 1订单搜索类型 4解密订单(默认值) 5短证书类型,appUserId小红书用户appid(默认值SYSTEM)</param>
        /// <param name="db">Database实例</param>
        /// <param name="conn">connection对象</param>
        /// <param name="trans">事务对象</param>
        public static DataTable DecryptReceiverInfo(DataTable retailOrderData, bool isSensitive, Dictionary<string, object> para,Database db=null,DbConnection conn=null,DbTransaction trans=null)
        {
            // Both settings are read from para, so para must not be null. The defaults "4" and
            // "SYSTEM" are used when the keys are absent.
            KS2_OrderSafeProcess orderSafeProcess = new KS2_OrderSafeProcess();
            string action = (string)para.GetDicValueCaseInsensitive("actionType", "4");
            string appUserId = (string)para.GetDicValueCaseInsensitive("appUserId", "SYSTEM");
            DataTable encryptinfo = new DataTable();
            // The transactional overload is used only when both db and conn are supplied. trans
            // may still be null on that path.
            if (db != null && conn != null)
            {
                encryptinfo = orderSafeProcess.GetOrderEncryptInfo(retailOrderData,db,conn,trans);
            }
            else
            {
                encryptinfo = orderSafeProcess.GetOrderEncryptInfo(retailOrderData);
            }
            
            
            if (encryptinfo != null && encryptinfo.Rows.Count > 0)
            {
                // Rows are grouped by the trimmed KSCustomer_ID, so every row in a group is
                // decrypted with one shop's credentials.
                var queryReceiverCode = from r in encryptinfo.AsEnumerable()
                                          group r by ConvertService.ConvertToString(r[KS2_RetailOrderEntity.__KSCustomer_ID]).Trim();
                foreach (var groupCode in queryReceiverCode)
                {
                    // Rows with a blank shop ID form one group that is skipped entirely, and their
                    // receiver columns stay encrypted.
                    if(string.IsNullOrWhiteSpace(groupCode.Key)) continue;

                    // Only the first row of the group is checked. A group whose first row belongs
                    // to another platform is skipped as a whole.
                    if (ConvertService.ConvertToInt(groupCode.First()[KS2_RetailOrderEntity.__PlatformID]) != PlatformID) continue;

                    DataRow api = orderSafeProcess.GetApiInfo(groupCode.Key);
                    if (api == null)
                    {
                        // Throwing here aborts the remaining groups. Groups handled earlier have
                        // already been written into encryptinfo, but the caller receives no table.
                        throw new Exception("没有找到对应的店铺信息!");
                    }
                    // The credentials come from the AppKey, AppSecret and SessionKey columns.
                    // SessionKey serves as the access token.
                    string AppId = api["AppKey"].ToString();
                    string AppSecret = api["AppSecret"].ToString();
                    string AccessToken = api["SessionKey"].ToString();
                    OrderDecrypt decrypt = new OrderDecrypt(AppId, AppSecret, AccessToken);

                    List<orderSensitiveInfo> orderinfos = new List<orderSensitiveInfo>();
                    //查找订单解密数据
                    foreach (DataRow dr in groupCode)
                    {
                        // These values are read from the encrypted columns of the lookup row. The
                        // plain columns are filled in later by SetReceiverInfo.
                        string strEOrderID = dr[KS2_RetailOrderEntity.__EOrderID].ToString();
                        string strRetailOrderID = dr[KS2_RetailOrderEntity.__RetailOrderID].ToString();
                        string strReceiverName = dr[KS2_RetailOrderEntity.__ReceiverNameEncrypt].ToString();
                        string strReceiverMobile = dr[KS2_RetailOrderEntity.__ReceiverMobileEncrypt].ToString();
                        string strReceiverPhone = dr[KS2_RetailOrderEntity.__ReceiverPhoneEncrypt].ToString();
                        string strReceiverAddress = dr[KS2_RetailOrderEntity.__ReceiverAddressEncrypt].ToString();
                        bool isManual = ConvertService.ConvertToBool(dr[KS2_RetailOrderEntity.__IsManual]);
                        orderSensitiveInfo order = new orderSensitiveInfo();

                        //如果已经带权限了EOrderID都没有更新的订单也不去解
                        bool isHaveEncrypt = false;
                        // A field is queued only if the caller's table has the matching plain
                        // column and the stored value passes IsEncryptData. Values that are
                        // already plain are not sent.
                        if (!string.IsNullOrWhiteSpace(strReceiverName) && retailOrderData.Columns.Contains(KS2_RetailOrderEntity.__ReceiverName) && IsEncryptData(strReceiverName))
                        {
                            isHaveEncrypt = true;
                            order.ReceiverName = strReceiverName;
                        }
                        if (!string.IsNullOrWhiteSpace(strReceiverMobile) && retailOrderData.Columns.Contains(KS2_RetailOrderEntity.__ReceiverMobile) && IsEncryptData(strReceiverMobile))
                        {
                            isHaveEncrypt = true;
                            order.ReceiverMobile = strReceiverMobile;
                        }
                        if (!string.IsNullOrWhiteSpace(strReceiverPhone) && retailOrderData.Columns.Contains(KS2_RetailOrderEntity.__ReceiverPhone) && IsEncryptData(strReceiverPhone))
                        {
                            isHaveEncrypt = true;
                            order.ReceiverPhone = strReceiverPhone;
                        }
                        if (!string.IsNullOrWhiteSpace(strReceiverAddress) && retailOrderData.Columns.Contains(KS2_RetailOrderEntity.__ReceiverAddress) && IsEncryptData(strReceiverAddress))
                        {
                            isHaveEncrypt = true;
                            order.ReceiverAddress = strReceiverAddress;
                        }
                        // A row with no encrypted field in a requested column is never queued.
                        if (isHaveEncrypt)
                        {
                            //新增一個RetailOrderID。因为重新下发会没有这个有解密值，需要匹配重试一下
                            order.OrderNo = strRetailOrderID;
                            //合并订单兼容新单套老单权限
                            if (UstomConvert.ToInt32(dr[KS2_RetailOrderEntity.__OrderType], 0) == (int)Tool.Enumre.EnumKS2OrderType.EditSplit && !string.IsNullOrEmpty(dr[KS2_RetailOrderEntity.__OldEOrderID]?.ToString()))
                            {
                                // For EditSplit orders that have an OldEOrderID, the first
                                // comma-separated old ID replaces the current one. For example,
                                // "A1,A2" gives "A1".
                                strEOrderID = dr[KS2_RetailOrderEntity.__OldEOrderID].ToString().Split(',')[0];
                            }
                            
                            // A comma-separated EOrderID becomes a list of candidates with empty
                            // entries dropped. For example, "X,,Y" gives ["X","Y"].
                            string[] queryEOrderIds = strEOrderID.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                            // Rows flagged as manually updated skip the per-ID lookups. They are
                            // queued with their RetailOrderID as the EOrderID.
                            if (UstomConvert.ToBool(dr[KS2_RetailOrderEntity.__IsManualUpdateReceiverInfo],false))
                            {
                                order.EOrderID = strRetailOrderID;
                                orderinfos.Add(order);
                            }
                            else
                            {
                                // Candidates are tried in order. The loop stops at the first one
                                // whose looked-up order gives an ID eligible for decryption.
                                foreach (string strnewEOrderID in queryEOrderIds)
                                {
                                    if (!string.IsNullOrWhiteSpace(strnewEOrderID))
                                    {
                                        strEOrderID = strnewEOrderID;
                                        // The candidate is written back into the lookup row's
                                        // EOrderID, so the row ends up holding the last candidate
                                        // that was tried.
                                        dr[KS2_RetailOrderEntity.__EOrderID] = strnewEOrderID;
                                        // Single quotes are doubled so that an ID containing one
                                        // still forms a valid quoted literal in the filter string.
                                        string safeEOrderID = strnewEOrderID.Replace("'", "''");
                                        DataTable dtOrder = null;
                                        if (db != null && conn != null)
                                        {
                                            // The first KS2_RetailOrder row with this EOrderID
                                            // supplies the encrypted values for the request.
                                            dtOrder = Tool.Tool.GetTableData(db,conn,trans,"KS2_RetailOrder", "TOP 1 *", " AND EOrderID='" + safeEOrderID + "' ", true).Tables[0];
                                        }
                                        else
                                        {
                                            dtOrder = Tool.Tool.GetTableData("KS2_RetailOrder", "TOP 1 *", " AND EOrderID='" + safeEOrderID + "' ", true).Tables[0];
                                        }
                                        
                                        if (dtOrder != null && dtOrder.Rows.Count > 0)
                                        {
                                            // These values replace the ones queued from the first
                                            // pass. Here only a non-blank value is required, and
                                            // IsEncryptData is not consulted.
                                            strReceiverName = dtOrder.Rows[0][KS2_RetailOrderEntity.__ReceiverNameEncrypt].ToString();
                                            strReceiverMobile = dtOrder.Rows[0][KS2_RetailOrderEntity.__ReceiverMobileEncrypt].ToString();
                                            strReceiverPhone = dtOrder.Rows[0][KS2_RetailOrderEntity.__ReceiverPhoneEncrypt].ToString();
                                            strReceiverAddress = dtOrder.Rows[0][KS2_RetailOrderEntity.__ReceiverAddressEncrypt].ToString();

                                            //新单拿老单解密
                                            string strOldEOrderID = dtOrder.Rows[0][KS2_RetailOrderEntity.__OldEOrderID].ToString();
                                            // An OldEOrderID that does not start with O or H
                                            // becomes the ID sent for decryption, while the field
                                            // values still come from the looked-up order.
                                            if (!string.IsNullOrEmpty(strOldEOrderID) && !strOldEOrderID.ToUpper().StartsWith("O") && !strOldEOrderID.ToUpper().StartsWith("H")) //宽泛一点当做是老单了
                                            {
                                                strEOrderID = strOldEOrderID;
                                            }

                                            if (!string.IsNullOrWhiteSpace(strReceiverName) && retailOrderData.Columns.Contains(KS2_RetailOrderEntity.__ReceiverName))
                                            {
                                                isHaveEncrypt = true;
                                                order.ReceiverName = strReceiverName;
                                            }
                                            if (!string.IsNullOrWhiteSpace(strReceiverMobile) && retailOrderData.Columns.Contains(KS2_RetailOrderEntity.__ReceiverMobile))
                                            {
                                                isHaveEncrypt = true;
                                                order.ReceiverMobile = strReceiverMobile;
                                            }
                                            if (!string.IsNullOrWhiteSpace(strReceiverPhone) && retailOrderData.Columns.Contains(KS2_RetailOrderEntity.__ReceiverPhone))
                                            {
                                                isHaveEncrypt = true;
                                                order.ReceiverPhone = strReceiverPhone;
                                            }
                                            if (!string.IsNullOrWhiteSpace(strReceiverAddress) && retailOrderData.Columns.Contains(KS2_RetailOrderEntity.__ReceiverAddress))
                                            {
                                                isHaveEncrypt = true;
                                                order.ReceiverAddress = strReceiverAddress;
                                            }

                                            //手工单和以O、H开头的单号不参与解密
                                            if (!((strEOrderID.ToUpper().StartsWith("O") || strEOrderID.ToUpper().StartsWith("H")) || isManual))
                                            {
                                                // If no candidate passes this check, the order is
                                                // never added, even though encrypted fields were
                                                // found.
                                                order.EOrderID = strEOrderID;
                                                orderinfos.Add(order);
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        //如果是以下判断其他批次
                        if (orderinfos.Count > 20)
                        {
                            // The batch is sent as soon as it exceeds 20 entries, so each request
                            // carries at most 21 orders. The results are matched back to the whole
                            // group by RetailOrderID, because OrderNo was set to it.
                            List<orderSensitiveInfo> lsGetDecryptRsp = decrypt.DecryptValue(isSensitive, action, appUserId, orderinfos);
                            SetReceiverInfo(groupCode, lsGetDecryptRsp, KS2_RetailOrderEntity.__RetailOrderID);
                            orderinfos.Clear();
                        }
                    }
                    // The remainder is sent here. For example, 45 queued orders go out as batches
                    // of 21, 21 and 3.
                    if (orderinfos.Count > 0)
                    {
                        List<orderSensitiveInfo> lsGetDecryptRsp = decrypt.DecryptValue(isSensitive, action, appUserId, orderinfos);
                        SetReceiverInfo(groupCode, lsGetDecryptRsp, KS2_RetailOrderEntity.__RetailOrderID);
                    }

                }
            }
            // The lookup table is returned whether or not anything was decrypted. Callers must
            // check it for null or for an empty row set.
            return encryptinfo;
        }

        /// <summary>
        /// 单次订单脱敏
        /// </summary>
        /// <param name="AppId"></param>
        /// <param name="AppSecret"></param>
        /// <param name="AccessToken"></param>
        /// <param name="orderDetail"></param>
        /// <param name="para"></param>
        /// <returns></returns>
        public static OMSDecryptOrderInfo SingOrderDesensitise(string AppId, string AppSecret, string AccessToken, OMSDecryptOrderInfo orderDetail,Dictionary<string, object> para)
        {

            // Unlike DecryptReceiverInfo, this path takes its credentials directly and does no
            // shop lookup.
            OrderDecrypt decrypt = new OrderDecrypt(AppId, AppSecret, AccessToken);
            List<orderSensitiveInfo> orderinfos = new List<orderSensitiveInfo>();
            string strEOrderID = orderDetail.EorderId;
            string strReceiverName = orderDetail.name;
            string strReceiverMobile = orderDetail.mobile;
            string strReceiverAddress = orderDetail.detailAddress;
            orderSensitiveInfo order = new orderSensitiveInfo();
            //只有加密的值才参与解密
            if (!string.IsNullOrWhiteSpace(strReceiverName) && IsEncryptData(strReceiverName))
            {
                order.ReceiverName = strReceiverName;
            }
            if (!string.IsNullOrWhiteSpace(strReceiverMobile) && IsEncryptData(strReceiverMobile))
            {
                // The mobile value is sent in the ReceiverPhone slot, and the response's
                // ReceiverPhone is mapped back to mobile below.
                order.ReceiverPhone = strReceiverMobile;
            }
            if (!string.IsNullOrWhiteSpace(strReceiverAddress) && IsEncryptData(strReceiverAddress))
            {
                order.ReceiverAddress = strReceiverAddress;
            }
            // The external order ID doubles as OrderNo so the response can be matched to this one
            // request.
            order.OrderNo = strEOrderID;
            order.EOrderID = strEOrderID;

            // The order is queued even if none of its fields passed IsEncryptData.
            orderinfos.Add(order);
            // This call always requests sensitive access and passes empty action and user values,
            // so the para argument is not used.
            List<orderSensitiveInfo> lsGetDecryptRsp = decrypt.DecryptValue(true, string.Empty, string.Empty, orderinfos);
            orderSensitiveInfo decryptInfo = lsGetDecryptRsp.Find(a => a.OrderNo.Trim() == strEOrderID.Trim());
            // A fresh object is returned, so fields that were not decrypted, including EorderId,
            // keep their default values rather than the input's.
            OMSDecryptOrderInfo res = new OMSDecryptOrderInfo();
            if (decryptInfo != null)
            {
                if (!string.IsNullOrWhiteSpace(decryptInfo.ReceiverAddress))
                {
                    res.detailAddress = decryptInfo.ReceiverAddress;
                }
                if (!string.IsNullOrWhiteSpace(decryptInfo.ReceiverName))
                {
                    res.name = decryptInfo.ReceiverName;
                }
                if (!string.IsNullOrWhiteSpace(decryptInfo.ReceiverPhone))
                {
                    res.mobile = decryptInfo.ReceiverPhone;
                }
            }
            return res;
        }


        /// <summary>
        /// 计算檢索字符串的值
        /// </summary>
        /// <param name="kSCustomerEx"></param>
        /// <param name="retailOrderData"></param>
        public static void CalculateStringIndex(KSCustomerEx kSCustomerEx, DataTable retailOrderData)
        {
            // The encrypted and string-index columns are added when missing, so the copy and the
            // write-back below never hit a missing column.
            if (!retailOrderData.Columns.Contains(KS2_RetailOrderEntity.__ReceiverNameEncrypt))
                retailOrderData.Columns.Add(KS2_RetailOrderEntity.__ReceiverNameEncrypt);
            if (!retailOrderData.Columns.Contains(KS2_RetailOrderEntity.__ReceiverNameStringIndex))
                retailOrderData.Columns.Add(KS2_RetailOrderEntity.__ReceiverNameStringIndex);
            if (!retailOrderData.Columns.Contains(KS2_RetailOrderEntity.__ReceiverMobileStringIndex))
                retailOrderData.Columns.Add(KS2_RetailOrderEntity.__ReceiverMobileStringIndex);
            if (!retailOrderData.Columns.Contains(KS2_RetailOrderEntity.__ReceiverPhoneEncrypt))
                retailOrderData.Columns.Add(KS2_RetailOrderEntity.__ReceiverPhoneEncrypt);
            if (!retailOrderData.Columns.Contains(KS2_RetailOrderEntity.__ReceiverMobileEncrypt))
                retailOrderData.Columns.Add(KS2_RetailOrderEntity.__ReceiverMobileEncrypt);
            if (!retailOrderData.Columns.Contains(KS2_RetailOrderEntity.__ReceiverPhoneStringIndex))
                retailOrderData.Columns.Add(KS2_RetailOrderEntity.__ReceiverPhoneStringIndex);
            if (!retailOrderData.Columns.Contains(KS2_RetailOrderEntity.__ReceiverAddressEncrypt))
                retailOrderData.Columns.Add(KS2_RetailOrderEntity.__ReceiverAddressEncrypt);
            if (!retailOrderData.Columns.Contains(KS2_RetailOrderEntity.__ReceiverAddressStringIndex))
                retailOrderData.Columns.Add(KS2_RetailOrderEntity.__ReceiverAddressStringIndex);
            // The client is built from the customer object rather than from separate key, secret
            // and token values.
            OrderDecrypt decrypt = new OrderDecrypt(kSCustomerEx);

            // Search results are first written into a copy. Only non-blank results are then moved
            // to the caller's table, so existing index values are never cleared.
            DataTable Dt = retailOrderData.Copy();

            List<orderSensitiveInfo> lsorderinfos = new List<orderSensitiveInfo>();
            //查找订单解密数据
            foreach (DataRow dr in Dt.Rows)
            {
                orderSensitiveInfo order = new orderSensitiveInfo();
                // OrderNo carries the RetailOrderID, which SetSearchInfo uses to match results
                // back to rows.
                order.OrderNo = dr[KS2_RetailOrderEntity.__RetailOrderID].ToString();
                if (Dt.Columns.Contains(KS2_RetailOrderEntity.__ReceiverName))
                    order.ReceiverName = dr[KS2_RetailOrderEntity.__ReceiverName].ToString();
                if (Dt.Columns.Contains(KS2_RetailOrderEntity.__ReceiverMobile))
                    order.ReceiverMobile = dr[KS2_RetailOrderEntity.__ReceiverMobile].ToString();
                if (Dt.Columns.Contains(KS2_RetailOrderEntity.__ReceiverPhone))
                    order.ReceiverPhone = dr[KS2_RetailOrderEntity.__ReceiverPhone].ToString();
                if (Dt.Columns.Contains(KS2_RetailOrderEntity.__ReceiverAddress))
                    order.ReceiverAddress = dr[KS2_RetailOrderEntity.__ReceiverAddress].ToString();
                lsorderinfos.Add(order);

                //如果是以下判断其他批次
                if (lsorderinfos.Count > 9)
                {
                    List<orderSensitiveInfo> lsSearchRes = decrypt.SearchValue(lsorderinfos);
                    SetSearchInfo(Dt, lsSearchRes);
                    lsorderinfos.Clear();
                }
            }
            if (lsorderinfos.Count > 0)
            {
                List<orderSensitiveInfo> lsSearchRes = decrypt.SearchValue(lsorderinfos);
                SetSearchInfo(Dt, lsSearchRes);
            }
            foreach (DataRow DrResource in Dt.Rows)
            {
                string strRetailOrderID = ConvertService.ConvertToString(DrResource[KS2_RetailOrderEntity.__RetailOrderID]);
                // This is a linear scan per row, and only the first caller row with this
                // RetailOrderID is updated.
                DataRow dr = retailOrderData.AsEnumerable().FirstOrDefault(a => ConvertService.ConvertToString(a[KS2_RetailOrderEntity.__RetailOrderID]) == strRetailOrderID);
                if (dr != null)
                {
                    if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(DrResource[KS2_RetailOrderEntity.__ReceiverNameStringIndex])))
                    {
                        dr[KS2_RetailOrderEntity.__ReceiverNameStringIndex] = DrResource[KS2_RetailOrderEntity.__ReceiverNameStringIndex];
                    }
                    if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(DrResource[KS2_RetailOrderEntity.__ReceiverMobileStringIndex])))
                    {
                        dr[KS2_RetailOrderEntity.__ReceiverMobileStringIndex] = DrResource[KS2_RetailOrderEntity.__ReceiverMobileStringIndex];
                    }
                    if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(DrResource[KS2_RetailOrderEntity.__ReceiverPhoneStringIndex])))
                    {
                        dr[KS2_RetailOrderEntity.__ReceiverPhoneStringIndex] = DrResource[KS2_RetailOrderEntity.__ReceiverPhoneStringIndex];
                    }
                    if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(DrResource[KS2_RetailOrderEntity.__ReceiverAddressStringIndex])))
                    {
                        dr[KS2_RetailOrderEntity.__ReceiverAddressStringIndex] = DrResource[KS2_RetailOrderEntity.__ReceiverAddressStringIndex];
                    }
                }
            }
        }

        /// <summary>
        /// Writes the response values into the grouped rows by matching ColumnName against each
        /// response's OrderNo, after trimming both. Only non-blank values overwrite, so a field the
        /// response left empty keeps its previous content. The grouped rows must have all four
        /// plain receiver columns, or the DataRow indexer throws.
        /// </summary>
        private static void SetReceiverInfo(IGrouping<string, DataRow> groupOrder, List<orderSensitiveInfo> lsGetDecryptRsp, string ColumnName)
        {
            foreach (DataRow dr in groupOrder)
            {
                string strOrderNo = dr[ColumnName].ToString();
                // Find scans the whole response list for each row, giving group size times
                // response count comparisons.
                orderSensitiveInfo decryptInfo = lsGetDecryptRsp.Find(a => a.OrderNo.Trim() == strOrderNo.Trim());
                if (decryptInfo != null)
                {
                    if (!string.IsNullOrWhiteSpace(decryptInfo.ReceiverAddress))
                    {
                        dr[KS2_RetailOrderEntity.__ReceiverAddress] = decryptInfo.ReceiverAddress;
                    }
                    if (!string.IsNullOrWhiteSpace(decryptInfo.ReceiverName))
                    {
                        dr[KS2_RetailOrderEntity.__ReceiverName] = decryptInfo.ReceiverName;
                    }
                    if (!string.IsNullOrWhiteSpace(decryptInfo.ReceiverPhone))
                    {
                        dr[KS2_RetailOrderEntity.__ReceiverPhone] = decryptInfo.ReceiverPhone;
                    }
                    if (!string.IsNullOrWhiteSpace(decryptInfo.ReceiverMobile))
                    {
                        dr[KS2_RetailOrderEntity.__ReceiverMobile] = decryptInfo.ReceiverMobile;
                    }
                }
            }
        }
        /// <summary>
        /// 设置检索值
        /// </summary>
        /// <param name="dtOrder"></param>
        /// <param name="lsGetDecryptRsp"></param>
        internal static void SetSearchInfo(DataTable dtOrder, List<orderSensitiveInfo> lsGetDecryptRsp)
        {
            // Each response's four values go into the StringIndex columns, matched on
            // RetailOrderID, not into the plain receiver columns.
            foreach (DataRow dr in dtOrder.Rows)
            {
                // Despite the variable name, this holds the RetailOrderID, because that is what
                // CalculateStringIndex put into OrderNo.
                string strEOrderID = dr[KS2_RetailOrderEntity.__RetailOrderID].ToString();
                orderSensitiveInfo searchInfo = lsGetDecryptRsp.Find(a => a.OrderNo.Trim() == strEOrderID.Trim());
                if (searchInfo != null)
                {
                    if (!string.IsNullOrWhiteSpace(searchInfo.ReceiverAddress))
                    {
                        dr[KS2_RetailOrderEntity.__ReceiverAddressStringIndex] = searchInfo.ReceiverAddress;
                    }
                    if (!string.IsNullOrWhiteSpace(searchInfo.ReceiverName))
                    {
                        dr[KS2_RetailOrderEntity.__ReceiverNameStringIndex] = searchInfo.ReceiverName;
                        
                    }
                    if (!string.IsNullOrWhiteSpace(searchInfo.ReceiverPhone))
                    {
                        dr[KS2_RetailOrderEntity.__ReceiverPhoneStringIndex] = searchInfo.ReceiverPhone;
                    }
                    if (!string.IsNullOrWhiteSpace(searchInfo.ReceiverMobile))
                    {
                        dr[KS2_RetailOrderEntity.__ReceiverMobileStringIndex] = searchInfo.ReceiverMobile;
                    }
                }
            }
        }
        /// <summary>
        /// IS加密字符串名验证
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool IsEncryptData(string value)
        {
            // Delegates the check entirely to ApiEncryptClient.
            return ApiEncryptClient.IsEncryptData(value);
        }
        /// <summary>
        /// 获取加密字符串的索引
        /// </summary>
        /// <param name="encryptCode"></param>
        /// <returns></returns>
        public static string GetIndexData(string encryptCode)
        {
            // The first character is used as the separator. For example, "#abc#def" splits to
            // ["abc","def"] and returns "abc", while "#abc" gives one piece and is returned
            // unchanged. An empty string throws at encryptCode[0].
            string[] str = encryptCode.Split(new char[] { encryptCode[0] }, StringSplitOptions.RemoveEmptyEntries);
            if (str.Length > 1)
                return str[0];
            else
                return encryptCode;
        }
    }
}
