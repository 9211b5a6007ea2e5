/*
 * Decrypts and encrypts the receiver and buyer fields of TaoBao retail orders held in DataTables.
 * Decryption starts from stored encrypted rows fetched through KS2_OrderSafeProcess and groups
 * them by customer and by the IsOMSEncryption flag. Each group goes either to a per-order central
 * decrypt call or to batched TaoBao calls that try OAID first and plain ciphertext as a fallback.
 * Results are written into the fetched rows, and the DataTable overloads copy them back onto the
 * caller's rows by RetailOrderID. GetRealEOrderID picks which platform order number to send for
 * edited or split orders, and SaveOrderSecretInfo stores masked mobile numbers returned by
 * decryption. Encryption works on a copy of the caller's table in batches of 100 and writes
 * ciphertext back only for fields that were actually encrypted.
 */
using CommonExtend;
using Brineren.Entity;
using Brineren.Safe.Api.Central;
using Brineren.Safe.Api.TaoBao;
using orderSensitiveInfo = Brineren.Safe.Api.TaoBao.orderSensitiveInfo;
using Brineren.Safe.Dal.Process;
using Brineren.Tool;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using Top.Api.Security;
using DatabaseExtend;
using Torvoza.Brineren.Commons;

namespace Brineren.Safe.Controller
{

    /// <summary>
    /// 淘宝加解密处理类--和控制相关方法
    /// </summary>
    public class TaoBaoSafeController
    {
        /// <summary>
        /// 解密dataTable
        /// </summary>
        /// <param name="retailOrderData">要解密的数据集每条数据里面必须有RetailOrderID字段</param>
        /// <param name="conn">数据库连接对象指针如果为null的话就不能有事务事务对象需要封装在Database中</param>
        /// <param name="db">该参数为null的话，必须手动启用后台服务解密，否则影响刷新列表的性能</param>
        /// <param name="trans">此参数如果为null ，则解密日志不记录事务对象 </param>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData,Database db, DbConnection conn, DbTransaction trans)
        {
            // Forwards with notProcessAddress false, so the address column is overwritten like the
            // other fields, and keeps the caller's transaction for the lookups done along the way.
            TaoBaoSafeController.DecryptDataTableReceiverInfo(retailOrderData, false,db, conn, trans);
        }
        
        /// <summary>
        /// 解密dataTable
        /// </summary>
        /// <param name="retailOrderData">要解密的数据集每条数据里面必须有RetailOrderID字段</param>
        /// <param name="notProcessAddress">标记不处理收件人的地址字段</param>
        /// <param name="conn">数据库连接对象指针如果为null的话就不能有事务事务对象需要封装在Database中</param>
        /// <param name="db">该参数为null的话，必须手动启用后台服务解密，否则影响刷新列表的性能</param>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress, Database db, DbConnection conn)
        {
            // Same as the full overload, but a null transaction is passed down to every database
            // lookup made during decryption.
            TaoBaoSafeController.DecryptDataTableReceiverInfo(retailOrderData, notProcessAddress, db, conn, null);
        }

        /// <summary>
        /// 解密dataTable
        /// </summary>
        /// <param name="retailOrderData">要解密的数据集每条数据里面必须有RetailOrderID字段</param>
        /// <param name="notProcessAddress">标记不处理收件人的地址字段</param>
        /// <param name="conn">数据库连接对象指针如果为null的话就不能有事务事务对象需要封装在Database中</param>
        /// <param name="db">该参数为null的话，必须手动启用后台服务解密，否则影响刷新列表的性能</param>
        /// <param name="trans">此参数如果为null ，则解密日志不记录事务对象 </param>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress, Database db, DbConnection conn, DbTransaction trans)
        {
            // Defaults isOaidDecrypt to false, unlike the four-argument DecryptReceiverInfo, which
            // defaults it to true. With false, groups flagged IsOMSEncryption are skipped, no
            // trade lookup fetches a missing OAID, and batches go straight to field-by-field
            // decryption.
            DecryptDataTableReceiverInfo(retailOrderData, notProcessAddress, db, conn, trans, false);
        }

        /// <summary>
        ///  淘宝订单解密信息
        /// </summary>
        /// <param name="retailOrderData">订单数据列表</param>
        /// <param name="notProcessAddress">收件人地址是否不进行处理</param>
        /// <param name="db">数据库操作类</param>
        /// <param name="conn">数据库连接</param>
        /// <param name="trans">sqlserver事务处理类</param>
        /// <param name="isOaidDecrypt">是否进行oaid解密</param>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress, Database db, DbConnection conn, DbTransaction trans, bool isOaidDecrypt)
        {
            // The platform filter applies only when the column exists, so a table without
            // PlatformID always goes on to decryption. With the column present, a table whose rows
            // all belong to other platforms returns here without any database read or API call.
            if (retailOrderData.Columns.Contains("PlatformID"))
            {
                DataRow[] selectTaoBaoOrder = retailOrderData.Select("PlatformID='" + (int)Enumre.EnumPlatformID.TaoBao + "'");
                if (selectTaoBaoOrder.Length == 0)
                {
                    return;
                }
            }
            // Returns the stored encrypted rows with decrypted values written into them. Rows
            // whose group was skipped (no customer, bad session key, other platform) keep whatever
            // the store returned.
            DataTable retailOrderDecryptData = TaoBaoSafeController.DecryptReceiverInfo(retailOrderData, db, conn, trans, isOaidDecrypt);

            if (retailOrderDecryptData != null && retailOrderDecryptData.Rows.Count > 0)
            {
                foreach (DataRow itemRow in retailOrderDecryptData.Rows)
                {
                    // Each decrypted row is matched back to every caller row with the same
                    // RetailOrderID, so duplicate IDs in the input all receive the same values.
                    string retailOrderId = ConvertService.ConvertToString(itemRow["RetailOrderID"]);
                    DataRow[] selectRetailOrderRow = retailOrderData.Select("RetailOrderID='" + retailOrderId + "'");
                    foreach (DataRow selectRow in selectRetailOrderRow)
                    {
                        // Each field is copied only if the caller's table has that column, so a
                        // caller may pass a narrow table. The decrypted row is indexed without a
                        // check, so all seven source columns must exist in the fetched table or
                        // the indexer throws.
                        if (retailOrderData.Columns.Contains("ReceiverName"))
                        {
                            selectRow["ReceiverName"] = itemRow["ReceiverName"];
                        }
                        if (retailOrderData.Columns.Contains("ReceiverMobile"))
                        {
                            selectRow["ReceiverMobile"] = itemRow["ReceiverMobile"];
                        }
                        if (retailOrderData.Columns.Contains("ReceiverPhone"))
                        {
                            selectRow["ReceiverPhone"] = itemRow["ReceiverPhone"];
                        }
                        // With notProcessAddress set, the caller's address stays as it was even
                        // when a decrypted address is available.
                        if (retailOrderData.Columns.Contains("ReceiverAddress") && !notProcessAddress)
                        {
                            selectRow["ReceiverAddress"] = itemRow["ReceiverAddress"];
                        }
                        // The decrypted buyer nick is carried in the BuyerNo column;
                        // SetReceiverInfo writes BuyerNick into that column.
                        if (retailOrderData.Columns.Contains("BuyerNo"))
                        {
                            selectRow["BuyerNo"] = itemRow["BuyerNo"];
                        }
                        if (retailOrderData.Columns.Contains("BuyerAlipayNo"))
                        {
                            selectRow["BuyerAlipayNo"] = itemRow["BuyerAlipayNo"];
                        }
                        if (retailOrderData.Columns.Contains("BuyerEmail"))
                        {
                            selectRow["BuyerEmail"] = itemRow["BuyerEmail"];
                        }
                    }

                }
            }
        }

        /// <summary>
        /// 淘宝加密信息解密
        /// </summary>
        /// <param name="retailOrderData">数据集列表</param>
        /// <param name="conn">数据库连接对象如果为null的情况下不支持事务</param>
        /// <param name="db">数据库链接对象如果为null的话不支持事务</param>
        /// <param name="trans">数据库事务对象</param>
        /// <returns></returns>
        public static DataTable DecryptReceiverInfo(DataTable retailOrderData, Database db, DbConnection conn, DbTransaction trans)
        {
            // The short form turns OAID decryption on and passes para as null.
            return DecryptReceiverInfo(retailOrderData, db, conn, trans, true);
        }

        /// <summary>
        /// 淘宝加密信息解密
        /// </summary>
        /// <param name="retailOrderData">数据集列表</param>
        /// <param name="conn">数据库连接对象如果为null的情况下不支持事务</param>
        /// <param name="db">数据库链接对象如果为null的话不支持事务</param>
        /// <param name="trans">数据库事务对象</param>
        /// <param name="isOaidDecrypt">是否进行oaid解密</param>
        /// <returns></returns>
        public static DataTable DecryptReceiverInfo(DataTable retailOrderData, Database db, DbConnection conn, DbTransaction trans, bool isOaidDecrypt, Dictionary<string, string> para = null)
        {
            //获取订单加密信息
            DataTable retailOrderDecryptData = new DataTable();
            // Only when both db and conn are set is the read done inside the caller's connection
            // and transaction. If either is null, the overload that takes only the order table is
            // used.
            if (db != null && conn != null)
            {
                retailOrderDecryptData = new KS2_OrderSafeProcess().GetOrderEncryptInfo(retailOrderData, db, conn, trans);
            }
            else
            {
                retailOrderDecryptData = new KS2_OrderSafeProcess().GetOrderEncryptInfo(retailOrderData);
            }

            //如果获取到加密信息再进行解密操作
            //解密所需要的数据
            if (retailOrderDecryptData != null && retailOrderDecryptData.Rows.Count > 0)
            {
                // One TaoBao API client is shared by every customer group and every batch below.
                Brineren.Safe.Api.TaoBao.OrderDecrypt orderDecrypt = new Brineren.Safe.Api.TaoBao.OrderDecrypt();
                // The key is the trimmed customer ID plus the IsOMSEncryption flag, so one
                // customer can yield two groups, one per flag, each with its own checks and
                // batches. The anonymous key type is accepted by SetReceiverInfo as
                // IGrouping<object, DataRow> through covariance of the key.
                var customerIdGroup = retailOrderDecryptData.AsEnumerable().GroupBy(a => new { KSCustomer_ID = ConvertService.ConvertToString(a["KSCustomer_ID"]).Trim(), IsOMSEncryption = ConvertService.ConvertToBool(a["IsOMSEncryption"]) });
                //按客户进行分组调用接口解密分别校验不同的客户的 过期时间
                foreach (var orderGroupByCustomerId in customerIdGroup)
                {
                    // Rows with no customer ID are left as fetched.
                    if (string.IsNullOrWhiteSpace(orderGroupByCustomerId.Key.KSCustomer_ID))
                    {
                        continue;
                    }

                    // Groups flagged IsOMSEncryption are decrypted one order at a time through the
                    // central decrypt API instead of the TaoBao batch path below.
                    if (orderGroupByCustomerId.Key.IsOMSEncryption)
                    {
                        // 如果不解密外部oaid这里直接跳过 保留通过 
                        if (!isOaidDecrypt)
                        {
                            continue;
                        }

                        string thirdPartyCode = "taobao";
                        // Reads the customer's KS2_AccessThridPartType option. The ID has single
                        // quotes doubled before it is placed in the SQL literal. This query is not
                        // given the caller's connection or transaction. A missing option converts
                        // to an empty string and ends in the default branch.
                        string thirdParty = ConvertService.ConvertToString(Brineren.Tool.Tool.GetScalar("SELECT TOP 1 CA.[Data] FROM KS2_Options CA WHERE CA.KSCustomer_ID='" + orderGroupByCustomerId.Key.KSCustomer_ID.Replace("'", "''") + "' AND CA.[Key]='KS2_AccessThridPartType'")).Trim();
                        // Option values 1 to 6 each select a different code string; any other
                        // value, including empty, keeps the initial code.
                        switch (thirdParty)
                        {
                            case "1":
                                thirdPartyCode = "E3"; break;
                            case "2":
                                thirdPartyCode = "jushuitan"; break;
                            case "3":
                                thirdPartyCode = "wangdiantong"; break;
                            case "4":
                                thirdPartyCode = "youzan"; break;
                            case "5":
                                thirdPartyCode = "weifuyou"; break;
                            case "6":
                                thirdPartyCode = "juyi"; break;
                            default:
                                break;
                        }
                        //现在微商城的重发订单重新回写了OAID，但淘宝OMS同步的OAID是非常短的特殊OAID，需要通过OMS解密接口来获取真正的收货人信息
                        //先只针对淘宝的，后面其他玩法再研究要不要将其他的加解密也进行统一
                        foreach (DataRow omsItem in orderGroupByCustomerId)
                        {
                            // One request per row, built from the row's own oaid, EorderId and
                            // platformID columns plus the group's customer ID and the resolved
                            // code. There is no batching on this path.
                            OMSDecryptOrderInfo omsOrderinfo = new OMSDecryptOrderInfo();
                            omsOrderinfo.oaid = omsItem["oaid"].ToString();
                            omsOrderinfo.EorderId = omsItem["EorderId"].ToString();
                            omsOrderinfo.ksCustomer_ID = orderGroupByCustomerId.Key.KSCustomer_ID;
                            omsOrderinfo.platformID = omsItem["platformID"].ToString();
                            omsOrderinfo.platformCode = thirdPartyCode??"";
                            Brineren.Safe.Api.Central.OrderDecrypt orderDecryptProcess = new Brineren.Safe.Api.Central.OrderDecrypt();
                            var decryptInfo = orderDecryptProcess.GetDecryptOrderInfo(omsOrderinfo);
                            // Only non-blank results overwrite a field, so a field the call did
                            // not return keeps what the store gave. The row edited belongs to the
                            // fetched table, which is what the method returns.
                            if (!string.IsNullOrWhiteSpace(decryptInfo.detailAddress))
                            {
                                omsItem["ReceiverAddress"] = decryptInfo.detailAddress;
                            }

                            if (!string.IsNullOrWhiteSpace(decryptInfo.name))
                            {
                                omsItem["ReceiverName"] = decryptInfo.name;
                            }

                            if (!string.IsNullOrWhiteSpace(decryptInfo.tel))
                            {
                                omsItem["ReceiverPhone"] = decryptInfo.tel;
                            }

                            if (!string.IsNullOrWhiteSpace(decryptInfo.mobile))
                            {
                                omsItem["ReceiverMobile"] = decryptInfo.mobile;
                            }
                        }
                    }
                    else
                    {
                        // SessionKey, SellerNo, SessionKeyOverdue and PlatformID are read from the
                        // first row only, so every row in the group is handled with the first
                        // row's values.
                        string SessionKey = ConvertService.ConvertToString(orderGroupByCustomerId.First()["SessionKey"]);
                        string sellerNo = ConvertService.ConvertToString(orderGroupByCustomerId.First()["SellerNo"]);//淘宝用户昵称
                        // A blank key skips the group as well as the value "1".
                        if (string.IsNullOrWhiteSpace(SessionKey) || SessionKey.Trim() == "1")
                        {
                            //SessionKey为1时 表示不需要处理加密解密
                            continue;
                        }
                        // Trace: with SessionKeyOverdue 79 days before now, AddDays(80) lands one
                        // day ahead and the group is decrypted. At 80 or more days before now, or
                        // when the value is null, MinValue or MaxValue, the group is logged and
                        // left undecrypted.
                        DateTime? SessionKeyOverdue = ConvertService.ConvertToDateTime(orderGroupByCustomerId.First()["SessionKeyOverdue"]);
                        //当SessionKeyOverdue是null MinValue MaxValue或已过期时记录日志并跳过
                        if (!SessionKeyOverdue.HasValue || (SessionKeyOverdue == DateTime.MinValue || SessionKeyOverdue == DateTime.MaxValue || SessionKeyOverdue.Value.AddDays(80) <= DateTime.Now))
                        {
                            Log.SaveLog("KS2_RetailOrderProcess.GetNotVipRetailOrder(DataTable dtRetailOrderID)", ConvertService.ConvertToString(orderGroupByCustomerId.First()["KSCustomer_ID"]) + "TaoBaoSessionKey已过期，请重新授权");
                            continue;
                        }
                        // Only groups whose first row has the TaoBao platform go through the batch
                        // path; for any other platform the rows stay as fetched.
                        int PlatformID = ConvertService.ConvertToInt(orderGroupByCustomerId.First()["PlatformID"]);

                        if (PlatformID == (int)Brineren.Tool.Enumre.EnumPlatformID.TaoBao)
                        {
                            List<string> getDecryptRspOrderNo = new List<string>();
                            // Pending requests. The list is flushed whenever it reaches 20 and
                            // once more after the loop for the remainder, e.g. 45 queued orders
                            // give calls for 20, 20 and 5.
                            List<Brineren.Safe.Api.TaoBao.orderSensitiveInfo> taoBaoGetOrderDecryptOrders = new List<Brineren.Safe.Api.TaoBao.orderSensitiveInfo>();

                            foreach (var orderItem in orderGroupByCustomerId)
                            {
                                //解密订单号ID解出的操作是淘宝交易unid
                                string strOAID = orderItem["oaid"]?.ToString();//不加密的oaid显示
                                string strEOrderID = orderItem["EOrderID"].ToString();
                                //判断是否是 非oaid待解密字段
                                bool isNotOaidDecryptField = false;
                                bool isNeedDecryptItem = false;
                                // Unconvertible values fall back to false for the flags and 0 for
                                // the type and status.
                                bool isManualUpdateReceiverInfo = Torvoza.Brineren.Commons.UstomConvert.ToBool(orderItem["IsManualUpdateReceiverInfo"], false);//人工编辑收件人
                                bool IsSplit = Torvoza.Brineren.Commons.UstomConvert.ToBool(orderItem["IsSplit"], false);//是否为拆分
                                int OrderType = Torvoza.Brineren.Commons.UstomConvert.ToInt32(orderItem["OrderType"], 0);
                                int OrderStatusID = Torvoza.Brineren.Commons.UstomConvert.ToInt32(orderItem["OrderStatusID"], 0);
                                string strRetailOrderID = orderItem["RetailOrderID"].ToString();
                                orderSensitiveInfo orderSensitiveInfo = new orderSensitiveInfo();
                                // isHasOaid is true only when the row has a non-blank oaid and its
                                // receiver was not edited by hand. When false, GetRealEOrderID may
                                // substitute the original platform order number for edited or
                                // split orders.
                                string strRealEOrderID = GetRealEOrderID(db, conn, trans, strEOrderID, orderItem["OldEOrderID"]?.ToString(), IsSplit, OrderType, strRetailOrderID, !(string.IsNullOrWhiteSpace(strOAID) || isManualUpdateReceiverInfo));
                                // EOrderId carries the platform number used in TaoBao calls.
                                // OrderNo carries RetailOrderID, which SetReceiverInfo and
                                // SaveOrderSecretInfo use to match results back to rows.
                                orderSensitiveInfo.EOrderId = strRealEOrderID;//订单编号用这个字段来存放并生成解密订单
                                orderSensitiveInfo.OrderNo = strRetailOrderID;//内部订单编号
                                string _ReceiverName = orderItem["ReceiverNameEncrypt"].ToString();
                                string _ReceiverMobile = orderItem["ReceiverMobileEncrypt"].ToString();//如果加密规则只有 手机或固话的话只需要解密手机
                                string _ReceiverPhone = orderItem["ReceiverPhoneEncrypt"].ToString();//固话这个字段作废掉 因为固话过滤不出来直接解密收件人地址
                                string _ReceiverAddress = orderItem["ReceiverAddressEncrypt"].ToString();
                                string _BuyerNick = orderItem["BuyerNoEncrypt"].ToString();
                                string _BuyerAlipayNo = orderItem["BuyerAlipayNoEncrypt"].ToString();
                                string _BuyerEmail = orderItem["BuyerEmailEncrypt"].ToString();
                                // A field is queued only if it is non-blank and SecurityClient
                                // recognises it as ciphertext, so plain values already in the
                                // table are neither sent nor overwritten.
                                if (!string.IsNullOrWhiteSpace(_ReceiverName) && isEncryptData(_ReceiverName, "simple") == true)
                                {
                                    isNeedDecryptItem = true;
                                    orderSensitiveInfo.ReceiverName = _ReceiverName;
                                }
                                // The mobile is checked with the phone type; every other field
                                // uses simple, on both the decrypt and the encrypt side.
                                if (!string.IsNullOrWhiteSpace(_ReceiverMobile) && isEncryptData(_ReceiverMobile, "phone") == true)
                                {
                                    isNeedDecryptItem = true;
                                    orderSensitiveInfo.ReceiverMobile = _ReceiverMobile;
                                }
                                if (!string.IsNullOrWhiteSpace(_ReceiverPhone) && isEncryptData(_ReceiverPhone, "simple") == true)
                                {
                                    isNeedDecryptItem = true;
                                    orderSensitiveInfo.ReceiverPhone = _ReceiverPhone;
                                }
                                if (!string.IsNullOrWhiteSpace(_ReceiverAddress) && isEncryptData(_ReceiverAddress, "simple") == true)
                                {
                                    isNeedDecryptItem = true;
                                    orderSensitiveInfo.ReceiverAddress = _ReceiverAddress;
                                }
                                // Buyer nick, BuyerAlipayNo and email mark the request with
                                // IsNotOaidDecryptField; the receiver fields do not.
                                if (!string.IsNullOrWhiteSpace(_BuyerNick) && isEncryptData(_BuyerNick, "simple") == true)
                                {
                                    isNeedDecryptItem = true;
                                    isNotOaidDecryptField = true;
                                    orderSensitiveInfo.BuyerNick = _BuyerNick;
                                }
                                if (!string.IsNullOrWhiteSpace(_BuyerAlipayNo) && isEncryptData(_BuyerAlipayNo, "simple") == true)
                                {
                                    isNotOaidDecryptField = true;
                                    isNeedDecryptItem = true;
                                    orderSensitiveInfo.BuyerAlipayNo = _BuyerAlipayNo;
                                }
                                if (!string.IsNullOrWhiteSpace(_BuyerEmail) && isEncryptData(_BuyerEmail, "simple") == true)
                                {
                                    isNotOaidDecryptField = true;
                                    isNeedDecryptItem = true;
                                    orderSensitiveInfo.BuyerEmail = _BuyerEmail;
                                }


                                // 只有在进行外部解密的上下文中，并且订单不是人工编辑过的拆分单时才支持进行oaid解密
                                if (isOaidDecrypt && (!isManualUpdateReceiverInfo || !(IsSplit || OrderType == (int)Brineren.Tool.Enumre.EnumKS2OrderType.EditSplit)))
                                {
                                    orderSensitiveInfo.OAID = strOAID;
                                    if (string.IsNullOrEmpty(orderSensitiveInfo.OAID))
                                    {
                                        // The anonymous object gives Fullinfo the shape of the
                                        // response to fill; only oaid and status are read back.
                                        var doubleApiResultGetOAID = new { trade_fullinfo_get_response = new { trade = new { oaid = "", status = "" } } };
                                        //获取交易信息
                                        //外层的oaid获取不加任何场景
                                        var getFullInfoResult = orderDecrypt.Fullinfo(SessionKey, ConvertService.ConvertToInt64(orderSensitiveInfo.EOrderId), doubleApiResultGetOAID);
                                        orderSensitiveInfo.OAID = getFullInfoResult?.trade_fullinfo_get_response?.trade?.oaid ?? "";
                                        var tradeStatus = ConvertService.ConvertToString(getFullInfoResult?.trade_fullinfo_get_response?.trade?.status).Trim().ToUpper();
                                        // For finished or closed trades the scene and days are
                                        // fixed here. Because Scene is then no longer empty, the
                                        // default assignment below does not replace them.
                                        if ((new string[] { "TRADE_FINISHED", "TRADE_CLOSED", "TRADE_CLOSED_BY_TAOBAO" }).Contains(tradeStatus))
                                        {
                                            //结束的状态只能使用真实场景、且限制只有1天
                                            orderSensitiveInfo.Scene = "2001";
                                            orderSensitiveInfo.SecretNoDays = 1;
                                        }
                                    }
                                    // An order that has an OAID is queued even if none of its
                                    // fields passed the ciphertext check.
                                    if (!string.IsNullOrEmpty(orderSensitiveInfo.OAID))
                                    { isNeedDecryptItem = true; }
                                }

                                if (isNeedDecryptItem)
                                {
                                    // These flags travel with the request so the failure retry
                                    // below can repeat the hand-edited split exclusion without the
                                    // row.
                                    orderSensitiveInfo.IsNotOaidDecryptField = isNotOaidDecryptField;
                                    orderSensitiveInfo.IsManualUpdateReceiverInfo = isManualUpdateReceiverInfo;
                                    orderSensitiveInfo.IsSplit = IsSplit;
                                    orderSensitiveInfo.OrderType = OrderType;
                                    //解密场景及使用天数，未传入时使用默认值
                                    if (string.IsNullOrEmpty(orderSensitiveInfo.Scene))
                                    {
                                        orderSensitiveInfo.Scene = para.GetDicValueCaseInsensitive("Scene", "1004");
                                        orderSensitiveInfo.SecretNoDays = ConvertService.ConvertToInt(para.GetDicValueCaseInsensitive("SecretNoDays", "30"));
                                    }
                                    //已取消的订单处理
                                    if ((new int[] { (int)Enumre.EnumKS2OrderStatus.TaoBaoUserCancel, (int)Enumre.EnumKS2OrderStatus.TaoBaoAdminCancel }).Contains(OrderStatusID))
                                    {
                                        orderSensitiveInfo.Scene = "2001";
                                        orderSensitiveInfo.SecretNoDays = 1;
                                    }
                                    taoBaoGetOrderDecryptOrders.Add(orderSensitiveInfo);
                                    //每满20单执行一次解密操作
                                    if (taoBaoGetOrderDecryptOrders.Count >= 20)
                                    {
                                        List<orderSensitiveInfo> errorOrders = null;
                                        //直接解密失败，对部分订单的oaid进行解密，再去进行其他信息的解密
                                        List<orderSensitiveInfo> encryptInfo = new List<orderSensitiveInfo>();
                                        // With OAID decryption on, the batch is first sent to
                                        // EncryptValueByOAID. It returns the records it resolved,
                                        // which SetReceiverInfo later writes into the rows, and
                                        // reports the requests it could not resolve through
                                        // errorOrders.
                                        if (isOaidDecrypt)
                                        {
                                            encryptInfo = orderDecrypt.EncryptValueByOAID(SessionKey, sellerNo, taoBaoGetOrderDecryptOrders, out errorOrders);
                                            if (errorOrders.Count > 0)
                                            {
                                                //直接解密失败，先去获取order订单中的oaid
                                                var doubleApiResultGetOAID = new { trade_fullinfo_get_response = new { trade = new { oaid = "", status = "" } } };
                                                // infos is sized to the failed list and filled by
                                                // CopyTo after the loop. It therefore holds the same
                                                // request objects, including those the loop skipped,
                                                // with any OAID and scene changes made in between.
                                                orderSensitiveInfo[] infos = new orderSensitiveInfo[errorOrders.Count];
                                                foreach (var item in errorOrders)
                                                {
                                                    // A failed request whose EOrderId does not convert
                                                    // to a non-zero number cannot be looked up. It is
                                                    // retried without a new OAID.
                                                    var eOrderID = ConvertService.ConvertToInt64(item.EOrderId);
                                                    if (eOrderID == 0)
                                                    {
                                                        continue;
                                                    }
                                                    // Hand-edited split or EditSplit requests are
                                                    // retried without a fresh OAID, the same exclusion
                                                    // used when the batch was built.
                                                    if (item.IsManualUpdateReceiverInfo && (item.OrderType == (int)Brineren.Tool.Enumre.EnumKS2OrderType.EditSplit || item.IsSplit))
                                                    {
                                                        continue;
                                                    }
                                                    //如果通过剩余的OAID进行解密，由于这些OAID不是淘宝提供的，就只能先去解密获取OAID
                                                    //外层的oaid获取不加任何场景
                                                    var getFullInfoResult = orderDecrypt.Fullinfo(SessionKey, eOrderID, doubleApiResultGetOAID);
                                                    item.OAID = getFullInfoResult?.trade_fullinfo_get_response?.trade?.oaid;
                                                    var tradeStatus = ConvertService.ConvertToString(getFullInfoResult?.trade_fullinfo_get_response?.trade?.status).Trim().ToUpper();
                                                    if ((new string[] { "TRADE_FINISHED", "TRADE_CLOSED", "TRADE_CLOSED_BY_TAOBAO" }).Contains(tradeStatus))
                                                    {
                                                        //结束的状态只能使用真实场景、且限制只有1天
                                                        item.Scene = "2001";
                                                        item.SecretNoDays = 1;
                                                    }
                                                }
                                                errorOrders.CopyTo(infos);

                                                //重新去解密
                                                var tempEncryptInfo = orderDecrypt.EncryptValueByOAID(SessionKey, sellerNo, infos.ToList(), out errorOrders);
                                                if (tempEncryptInfo.Count > 0)
                                                {
                                                    encryptInfo.AddRange(tempEncryptInfo);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            //采用筛选之后的信息补充进行解密
                                            errorOrders = taoBaoGetOrderDecryptOrders;
                                        }

                                        // If anything is still unresolved, the whole batch list is
                                        // sent to DecryptValue for field-by-field decryption and
                                        // its results are appended. One order can then appear in
                                        // encryptInfo twice; SetReceiverInfo takes the first match
                                        // by OrderNo, which is the OAID result.
                                        if (errorOrders.Count > 0)
                                        {
                                            //未成功解密的执行获取非oaid加密方式的加密字段获取
                                            var decryptinfo = orderDecrypt.DecryptValue(SessionKey, taoBaoGetOrderDecryptOrders);
                                            if (decryptinfo.Count > 0)
                                            {
                                                encryptInfo.AddRange(decryptinfo);
                                            }
                                        }
                                        // Results are applied to every row of the customer group,
                                        // not only this batch. Rows with no matching result are
                                        // skipped, so values written by earlier batches are kept.
                                        SetReceiverInfo(orderGroupByCustomerId, encryptInfo, "RetailOrderID");
                                        //保存订单的隐私号信息
                                        SaveOrderSecretInfo(encryptInfo);
                                        // Clearing lets the loop refill the same list for the next
                                        // 20 orders.
                                        taoBaoGetOrderDecryptOrders.Clear();
                                    }
                                }

                            }
                            #region 剩余小于20个订单的解密
                            // Same sequence as the flush inside the loop, for the orders left
                            // after it; any change to batch handling has to be made in both
                            // places.
                            if (taoBaoGetOrderDecryptOrders.Count > 0)
                            {
                                List<orderSensitiveInfo> errorOrders = null;
                                //直接解密失败，对部分订单的oaid进行解密，再去进行其他信息的解密
                                List<orderSensitiveInfo> encryptInfo = new List<orderSensitiveInfo>();
                                if (isOaidDecrypt)
                                {
                                    // First OAID attempt for the remaining orders; errorOrders is
                                    // set by the call.
                                    encryptInfo = orderDecrypt.EncryptValueByOAID(SessionKey, sellerNo, taoBaoGetOrderDecryptOrders, out errorOrders);
                                    if (errorOrders.Count > 0)
                                    {
                                        //直接解密失败，先去获取order订单中的oaid
                                        var doubleApiResultGetOAID = new { trade_fullinfo_get_response = new { trade = new { oaid = "", status = "" } } };
                                        orderSensitiveInfo[] infos = new orderSensitiveInfo[errorOrders.Count];
                                        foreach (var item in errorOrders)
                                        {
                                            var eOrderID = ConvertService.ConvertToInt64(item.EOrderId);
                                            if (eOrderID == 0)
                                            {
                                                continue;
                                            }
                                            if (item.IsManualUpdateReceiverInfo && (item.OrderType == (int)Brineren.Tool.Enumre.EnumKS2OrderType.EditSplit || item.IsSplit))
                                            {
                                                continue;
                                            }
                                            //如果通过剩余的OAID进行解密，由于这些OAID不是淘宝提供的，就只能先去解密获取OAID
                                            //外层的oaid获取不加任何场景
                                            var getFullInfoResult = orderDecrypt.Fullinfo(SessionKey, eOrderID, doubleApiResultGetOAID);
                                            // Here a response without oaid leaves OAID as an empty
                                            // string.
                                            item.OAID = getFullInfoResult?.trade_fullinfo_get_response?.trade?.oaid ?? "";
                                            var tradeStatus = ConvertService.ConvertToString(getFullInfoResult?.trade_fullinfo_get_response?.trade?.status).Trim().ToUpper();
                                            if ((new string[] { "TRADE_FINISHED", "TRADE_CLOSED", "TRADE_CLOSED_BY_TAOBAO" }).Contains(tradeStatus))
                                            {
                                                //结束的状态只能使用真实场景、且限制只有1天
                                                item.Scene = "2001";
                                                item.SecretNoDays = 1;
                                            }
                                        }
                                        errorOrders.CopyTo(infos);

                                        //重新去解密
                                        var tempEncryptInfo = orderDecrypt.EncryptValueByOAID(SessionKey, sellerNo, infos.ToList(), out errorOrders);
                                        if (tempEncryptInfo.Count > 0)
                                        {
                                            encryptInfo.AddRange(tempEncryptInfo);
                                        }

                                    }
                                }
                                else
                                {
                                    //采用筛选之后的信息补充进行解密
                                    errorOrders = taoBaoGetOrderDecryptOrders;

                                }

                                // Any failures send the whole remaining batch to DecryptValue, as
                                // in the loop.
                                if (errorOrders.Count > 0)
                                {
                                    //未成功解密的执行获取非oaid加密方式的加密字段获取
                                    var decryptinfo = orderDecrypt.DecryptValue(SessionKey, taoBaoGetOrderDecryptOrders);
                                    if (decryptinfo.Count > 0)
                                    {
                                        encryptInfo.AddRange(decryptinfo);
                                    }
                                }
                                // Matches the remainder's results onto the group's rows by
                                // RetailOrderID.
                                SetReceiverInfo(orderGroupByCustomerId, encryptInfo, "RetailOrderID");
                                //保存订单的隐私号信息
                                SaveOrderSecretInfo(encryptInfo);
                                taoBaoGetOrderDecryptOrders.Clear();
                            }
                            #endregion
                        }
                    }
                }
            }
            // The caller receives the fetched table, not the input table;
            // DecryptDataTableReceiverInfo copies its values onto the input rows.
            return retailOrderDecryptData;
        }

        /// <summary>
        /// 获取真实的OID
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="trans"></param>
        /// <param name="strEOrderID"></param>
        /// <param name="strOldEOrderID"></param>
        /// <param name="IsSplit"></param>
        /// <param name="OrderType"></param>
        /// <param name="strRetailOrderID"></param>
        /// <param name="isHasOaid"></param>
        /// <returns></returns>
        private static string GetRealEOrderID(Database db, DbConnection conn, DbTransaction trans, string strEOrderID, string strOldEOrderID, bool IsSplit, int OrderType, string strRetailOrderID, bool isHasOaid)
        {
            // Picks the platform order number to send. Branch one: EditSplit orders without a
            // usable OAID and with OldEOrderID use OldEOrderID. Branch two: split EditSplit orders
            // with no OldEOrderID read it from the order they were split from, else use EOrderID.
            // Otherwise EOrderID is used. Each comma-separated list yields its largest number,
            // e.g. "1002,1005,1003" gives "1005".
            string rs;
            if (OrderType == (int)Brineren.Tool.Enumre.EnumKS2OrderType.EditSplit && !isHasOaid && !string.IsNullOrEmpty(strOldEOrderID))
            {
                //正常订单没有oaid并且原单订单号不为空的使用原单订单号逻辑
                rs = strOldEOrderID.Split(',').OrderByDescending(s => ConvertService.ConvertToInt64(s)).First();
            }
            //2017-05-31 左右提出贵的淘宝订单信息问题
            //1、原单编辑状态时 订单号已经被改成页编订单号，
            //2、拆分单时发现拆分单里面存储的订单号是他自己的编辑单单号加s而拆分单上才是原单订单号且也存在OldEOrderID 为原单订单号；
            //当面针对以上情况仍然需要获取拆分单的原单订单号查询淘宝订单
            else if (IsSplit && OrderType == (int)Brineren.Tool.Enumre.EnumKS2OrderType.EditSplit && !isHasOaid && string.IsNullOrEmpty(strOldEOrderID))
            {
                //要注意搞清楚，因为需求改动这里判断比较繁琐
                //先判断当前拆分单号是否存在拆分原单号存在时使用
                string SplitOldEOrderID = string.Empty;
                // The lookup reads OldEOrderID from the row named by this order's
                // SplitRetailOrderID. It runs through the caller's connection and transaction only
                // when both db and conn are given.
                if (db != null && conn != null)
                {
                    //客户端拆分或者编辑了这里因为有时编辑和拆分的事务是一起的，导致这里获取不到数据暂时也是无解(在这里面获取数据会导致事件失效)
                    SplitOldEOrderID = Brineren.Tool.Tool.GetScalar(db, conn, trans, "SELECT TOP 1 OldEOrderID  FROM KS2_RetailOrder CA WHERE CA.RetailOrderID=(SELECT TOP 1 SplitRetailOrderID FROM KS2_RetailOrder WHERE RetailOrderID='" + (strRetailOrderID ?? "").Replace("'", "''") + "')")?.ToString();
                }
                else
                {
                    // Without db and conn the same query runs on its own, outside any caller
                    // transaction.
                    SplitOldEOrderID = Brineren.Tool.Tool.GetScalar("SELECT TOP 1 OldEOrderID  FROM KS2_RetailOrder CA WHERE CA.RetailOrderID=(SELECT TOP 1 SplitRetailOrderID FROM KS2_RetailOrder WHERE RetailOrderID='" + (strRetailOrderID ?? "").Replace("'", "''") + "')")?.ToString();
                }

                // A found OldEOrderID list wins; otherwise the order's own EOrderID list is used.
                if (!string.IsNullOrEmpty(SplitOldEOrderID))
                    rs = SplitOldEOrderID.Split(',').OrderByDescending(s => ConvertService.ConvertToInt64(s)).First();
                else
                    rs = strEOrderID.Split(',').OrderByDescending(s => ConvertService.ConvertToInt64(s)).First();
            }
            else
            {
                //淘宝只有1个EOrderID
                rs = strEOrderID.Split(',').OrderByDescending(s => ConvertService.ConvertToInt64(s)).First();
            }
            // If the chosen number differs from OldEOrderID (ignoring case and surrounding spaces)
            // and starts with O or H in either case, a row with that EOrderID and a non-empty
            // OldEOrderID is looked up. The method then recurses with that row's split flag, type
            // and ID, forcing isHasOaid false.
            if (rs.ToUpper().Trim() != strOldEOrderID.ToUpper().Trim() && (rs.ToUpper().StartsWith("O") || rs.ToUpper().StartsWith("H")))  //H,O,TrimEnd 实际上就是为了兼容2017的手动复制线上订单
            {
                //编辑订单以OEOrderID去获取淘宝单号
                DataTable dt = null;
                if (db != null && conn != null)
                {
                    // TOP 1 row with the quote-doubled number; only the first table of the
                    // returned set is read.
                    dt = Brineren.Tool.Tool.GetTableData(db, conn, trans, "KS2_RetailOrder", "TOP 1 OldEOrderID, IsSplit, OrderType, RetailOrderID", " AND EOrderID='" + rs.Replace("'", "''") + "' AND ISNULL(OldEOrderID,'') <> '' ", true).Tables[0];
                }
                else
                {
                    dt = Brineren.Tool.Tool.GetTableData("KS2_RetailOrder", "TOP 1 OldEOrderID, IsSplit, OrderType, RetailOrderID", " AND EOrderID='" + rs.Replace("'", "''") + "' AND ISNULL(OldEOrderID,'') <> '' ", true).Tables[0];
                }

                // With no such row, the O or H number is returned as chosen.
                if (dt.Rows.Count > 0)
                {
                    strOldEOrderID = ConvertService.ConvertToString(dt.Rows[0]["OldEOrderID"]);
                    if (!string.IsNullOrWhiteSpace(strOldEOrderID))
                    {
                        IsSplit = ConvertService.ConvertToBool(dt.Rows[0]["IsSplit"]);
                        OrderType = ConvertService.ConvertToInt(dt.Rows[0]["OrderType"]);
                        strRetailOrderID = ConvertService.ConvertToString(dt.Rows[0]["RetailOrderID"]);
                        // Each pass returns without recursing when its number matches its
                        // OldEOrderID, does not start with O or H, or has no matching row.
                        rs = GetRealEOrderID(db, conn, trans, rs, strOldEOrderID, IsSplit, OrderType, strRetailOrderID, false);
                    }
                }
            }
            return rs;
        }

        /// <summary>
        /// 设置收货人信息
        /// </summary>
        /// <param name="groupOrder">订单集合</param>
        /// <param name="lsGetDecryptRsp">解密后返回信息集合</param>
        /// <param name="ColumnName">订单集合对应的ColumnName</param>
        private static void SetReceiverInfo(IGrouping<object, DataRow> groupOrder, List<orderSensitiveInfo> lsGetDecryptRsp, string ColumnName)
        {
            // For each row, reads ColumnName (RetailOrderID at every call here) and finds the
            // result whose trimmed OrderNo equals it. Blank result fields never overwrite a row,
            // and BuyerNick is written to the BuyerNo column.
            foreach (var item in groupOrder)
            {
                string strEOrderID = item[ColumnName].ToString();
                // Find returns the first match, so when both OAID and field decryption produced a
                // record for an order, the earlier one in the list wins.
                Brineren.Safe.Api.TaoBao.orderSensitiveInfo decryptInfo = lsGetDecryptRsp.Find(a => a.OrderNo.Trim() == strEOrderID.Trim());
                if (decryptInfo != null)
                {
                    //解密失败的或者没有加密信息的字段都会导致没有对应属性
                    //客户端字段在多单合并的订单上会出现合并情况先添加判断如果还是不行单独处理
                    if (!string.IsNullOrWhiteSpace(decryptInfo.ReceiverAddress))
                    {
                        item["ReceiverAddress"] = decryptInfo.ReceiverAddress;
                    }
                    if (!string.IsNullOrWhiteSpace(decryptInfo.ReceiverName))
                    {
                        item["ReceiverName"] = decryptInfo.ReceiverName;
                    }
                    if (!string.IsNullOrWhiteSpace(decryptInfo.ReceiverPhone))
                    {
                        item["ReceiverPhone"] = decryptInfo.ReceiverPhone;
                    }
                    if (!string.IsNullOrWhiteSpace(decryptInfo.ReceiverMobile))
                    {
                        item["ReceiverMobile"] = decryptInfo.ReceiverMobile;
                    }
                    if (!string.IsNullOrWhiteSpace(decryptInfo.BuyerNick))
                    {
                        item["BuyerNo"] = decryptInfo.BuyerNick;
                    }
                    if (!string.IsNullOrWhiteSpace(decryptInfo.BuyerAlipayNo))
                    {
                        item["BuyerAlipayNo"] = decryptInfo.BuyerAlipayNo;
                    }
                    if (!string.IsNullOrWhiteSpace(decryptInfo.BuyerEmail))
                    {
                        item["BuyerEmail"] = decryptInfo.BuyerEmail;
                    }
                }
            }
        }

        /// <summary>
        /// 淘宝加密信息接口
        /// </summary>
        /// <param name="SessionKey">sessionKey</param>
        /// <param name="retailOrderData">订单信息 必须有RetailOrderID字段</param>
        public static void EncryptReceiverInfo(string SessionKey, DataTable retailOrderData)
        {
            //加密信息需要填写的字段
            if (!retailOrderData.Columns.Contains("ReceiverNameEncrypt"))
            {
                // All fourteen Encrypt and StringIndex columns are added before the session key
                // check, so even a call with no key leaves the table with the full schema.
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

            if (!retailOrderData.Columns.Contains("BuyerNoStringIndex"))
            {
                retailOrderData.Columns.Add("BuyerNoStringIndex");
            }
            if (!retailOrderData.Columns.Contains("BuyerNoEncrypt"))
            {
                retailOrderData.Columns.Add("BuyerNoEncrypt");
            }
            if (!retailOrderData.Columns.Contains("BuyerAlipayNoStringIndex"))
            {
                retailOrderData.Columns.Add("BuyerAlipayNoStringIndex");
            }
            if (!retailOrderData.Columns.Contains("BuyerAlipayNoEncrypt"))
            {
                retailOrderData.Columns.Add("BuyerAlipayNoEncrypt");
            }
            if (!retailOrderData.Columns.Contains("BuyerEmailStringIndex"))
            {
                retailOrderData.Columns.Add("BuyerEmailStringIndex");
            }
            if (!retailOrderData.Columns.Contains("BuyerEmailEncrypt"))
            {
                retailOrderData.Columns.Add("BuyerEmailEncrypt");
            }
            //加密
            if (string.IsNullOrWhiteSpace(SessionKey))
            {
                // Without a key nothing is encrypted and the caller's values are left as they
                // were.
                return;
            }
            Brineren.Safe.Api.TaoBao.OrderDecrypt orderDecrypt = new Brineren.Safe.Api.TaoBao.OrderDecrypt();
            // Works on a copy: plaintext in the copy is cleared as each value is queued, and only
            // fields that come back encrypted are written back to the caller's rows below.
            DataTable taoBaoOrder = retailOrderData.Copy();
            List<orderSensitiveInfo> taoBaoEncryptOrders = new List<orderSensitiveInfo>();
            foreach (DataRow itemRow in taoBaoOrder.Rows)
            {
                orderSensitiveInfo orderSensitiveInfo = new orderSensitiveInfo();
                orderSensitiveInfo.OrderNo = itemRow["RetailOrderID"].ToString();
                // Each plaintext column is read only if present. A non-blank value is captured and
                // then cleared in the copy; a blank or DBNull value is still sent, as an empty
                // string.
                if (taoBaoOrder.Columns.Contains("ReceiverName"))
                {
                    orderSensitiveInfo.ReceiverName = itemRow["ReceiverName"].ToString();
                    //如果没有更改收件人就不处理加密为null后处理的时候会去除原来的加密信息
                    if (!string.IsNullOrWhiteSpace(orderSensitiveInfo.ReceiverName))
                    {
                        itemRow["ReceiverName"] = null;
                    }
                }
                if (taoBaoOrder.Columns.Contains("ReceiverMobile"))
                {
                    orderSensitiveInfo.ReceiverMobile = itemRow["ReceiverMobile"].ToString();
                    //如果没有更改收件人就不处理加密为null后处理的时候会去除原来的加密信息
                    if (!string.IsNullOrWhiteSpace(orderSensitiveInfo.ReceiverMobile))
                    {
                        itemRow["ReceiverMobile"] = null;
                    }
                }
                if (taoBaoOrder.Columns.Contains("ReceiverPhone"))
                {
                    orderSensitiveInfo.ReceiverPhone = itemRow["ReceiverPhone"].ToString();
                    //如果没有更改收件人就不处理加密为null后处理的时候会去除原来的加密信息
                    if (!string.IsNullOrWhiteSpace(orderSensitiveInfo.ReceiverPhone))
                    {
                        itemRow["ReceiverPhone"] = null;
                    }
                }
                if (taoBaoOrder.Columns.Contains("ReceiverAddress"))
                {
                    orderSensitiveInfo.ReceiverAddress = itemRow["ReceiverAddress"].ToString();
                    //如果没有更改收件人就不处理加密为null后处理的时候会去除原来的加密信息
                    if (!string.IsNullOrWhiteSpace(orderSensitiveInfo.ReceiverAddress))
                    {
                        itemRow["ReceiverAddress"] = null;
                    }
                }
                if (taoBaoOrder.Columns.Contains("BuyerNo"))
                {
                    orderSensitiveInfo.BuyerNick = itemRow["BuyerNo"].ToString();
                    //如果没有更改收件人就不处理加密为null后处理的时候会去除原来的加密信息
                    if (!string.IsNullOrWhiteSpace(orderSensitiveInfo.BuyerNick))
                    {
                        itemRow["BuyerNo"] = null;
                    }
                }
                if (taoBaoOrder.Columns.Contains("BuyerAlipayNo"))
                {
                    orderSensitiveInfo.BuyerAlipayNo = itemRow["BuyerAlipayNo"].ToString();
                    //如果没有更改收件人就不处理加密为null后处理的时候会去除原来的加密信息
                    if (!string.IsNullOrWhiteSpace(orderSensitiveInfo.BuyerAlipayNo))
                    {
                        itemRow["BuyerAlipayNo"] = null;
                    }
                }
                if (taoBaoOrder.Columns.Contains("BuyerEmail"))
                {
                    orderSensitiveInfo.BuyerEmail = itemRow["BuyerEmail"].ToString();
                    //如果没有更改收件人就不处理加密为null后处理的时候会去除原来的加密信息
                    if (!string.IsNullOrWhiteSpace(orderSensitiveInfo.BuyerEmail))
                    {
                        itemRow["BuyerEmail"] = null;
                    }
                }
                taoBaoEncryptOrders.Add(orderSensitiveInfo);
                //分批加密
                if (taoBaoEncryptOrders.Count > 99)
                {
                    var encryptInfo = orderDecrypt.EncryptValue(SessionKey, taoBaoEncryptOrders);
                    // SetEnCryptInfo scans the whole copy each time and matches by RetailOrderID,
                    // so rows from earlier batches find no result and keep their columns.
                    SetEnCryptInfo(taoBaoOrder, encryptInfo);
                    taoBaoEncryptOrders.Clear();
                }
            }
            if (taoBaoEncryptOrders.Count > 0)
            {
                //分批加密
                var encryptInfo = orderDecrypt.EncryptValue(SessionKey, taoBaoEncryptOrders);
                SetEnCryptInfo(taoBaoOrder, encryptInfo);
            }

            // Copies back by RetailOrderID. A field is updated only when its Encrypt column on the
            // copy is non-blank, and then plaintext (now cleared), ciphertext and index move
            // together. Fields that were not encrypted keep their plaintext in the caller's table.
            foreach (DataRow selectRow in taoBaoOrder.Rows)
            {
                string strRetailOrderID = ConvertService.ConvertToString(selectRow["RetailOrderID"]);
                // Takes the first caller row with that ID, so further duplicates in the caller's
                // table are not updated.
                DataRow retailOrderDataRow = retailOrderData.AsEnumerable().FirstOrDefault(a => ConvertService.ConvertToString(a["RetailOrderID"]) == strRetailOrderID);
                //原来实际传进来就是对象此处会直接修改原来对象不用再赋值但是保证后续类似这种传递值类的都直接修改有也不影响因为是循环赋值所以可以保证被传递的数据最新
                if (retailOrderDataRow != null)
                {
                    if (retailOrderData.Columns.Contains("ReceiverName"))
                    {
                        if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(selectRow["ReceiverNameEncrypt"])))
                        {
                            // Writes the cleared value from the copy, which removes the plaintext
                            // from the caller's row now that the ciphertext is stored beside it.
                            retailOrderDataRow["ReceiverName"] = selectRow["ReceiverName"];
                            retailOrderDataRow["ReceiverNameEncrypt"] = selectRow["ReceiverNameEncrypt"];
                            retailOrderDataRow["ReceiverNameStringIndex"] = selectRow["ReceiverNameStringIndex"];
                        }
                    }
                    if (retailOrderData.Columns.Contains("ReceiverMobile"))
                    {
                        if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(selectRow["ReceiverMobileEncrypt"])))
                        {
                            retailOrderDataRow["ReceiverMobile"] = selectRow["ReceiverMobile"];
                            retailOrderDataRow["ReceiverMobileEncrypt"] = selectRow["ReceiverMobileEncrypt"];
                            retailOrderDataRow["ReceiverMobileStringIndex"] = selectRow["ReceiverMobileStringIndex"];
                        }
                    }
                    if (retailOrderData.Columns.Contains("ReceiverPhone"))
                    {
                        if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(selectRow["ReceiverPhoneEncrypt"])))
                        {
                            retailOrderDataRow["ReceiverPhone"] = selectRow["ReceiverPhone"];
                            retailOrderDataRow["ReceiverPhoneEncrypt"] = selectRow["ReceiverPhoneEncrypt"];
                            retailOrderDataRow["ReceiverPhoneStringIndex"] = selectRow["ReceiverPhoneStringIndex"];
                        }
                    }
                    if (retailOrderData.Columns.Contains("ReceiverAddress"))
                    {
                        if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(selectRow["ReceiverAddressEncrypt"])))
                        {
                            retailOrderDataRow["ReceiverAddress"] = selectRow["ReceiverAddress"];
                            retailOrderDataRow["ReceiverAddressEncrypt"] = selectRow["ReceiverAddressEncrypt"];
                            retailOrderDataRow["ReceiverAddressStringIndex"] = selectRow["ReceiverAddressStringIndex"];
                        }
                    }
                    if (retailOrderData.Columns.Contains("BuyerNo"))
                    {
                        if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(selectRow["BuyerNoEncrypt"])))
                        {
                            retailOrderDataRow["BuyerNo"] = selectRow["BuyerNo"];
                            retailOrderDataRow["BuyerNoEncrypt"] = selectRow["BuyerNoEncrypt"];
                            retailOrderDataRow["BuyerNoStringIndex"] = selectRow["BuyerNoStringIndex"];
                        }
                    }
                    if (retailOrderData.Columns.Contains("BuyerAlipayNo"))
                    {
                        if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(selectRow["BuyerAlipayNoEncrypt"])))
                        {
                            retailOrderDataRow["BuyerAlipayNo"] = selectRow["BuyerAlipayNo"];
                            retailOrderDataRow["BuyerAlipayNoEncrypt"] = selectRow["BuyerAlipayNoEncrypt"];
                            retailOrderDataRow["BuyerAlipayNoStringIndex"] = selectRow["BuyerAlipayNoStringIndex"];
                        }
                    }
                    if (retailOrderData.Columns.Contains("BuyerEmail"))
                    {
                        if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(selectRow["BuyerEmailEncrypt"])))
                        {
                            retailOrderDataRow["BuyerEmail"] = selectRow["BuyerEmail"];
                            retailOrderDataRow["BuyerEmailEncrypt"] = selectRow["BuyerEmailEncrypt"];
                            retailOrderDataRow["BuyerEmailStringIndex"] = selectRow["BuyerEmailStringIndex"];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 设置收货人信息
        /// </summary>
        /// <param name="groupOrder">订单集合</param>
        /// <param name="lsGetDecryptRsp">解密后返回信息集合</param>
        private static void SetEnCryptInfo(DataTable groupOrder, List<orderSensitiveInfo> lsGetDecryptRsp)
        {
            // Each returned value is written to both the Encrypt and the StringIndex column of the
            // row whose RetailOrderID matches OrderNo. A value is written only if SecurityClient
            // recognises it as ciphertext, so a field returned in plain form leaves both columns
            // empty and the copy-back skips it.
            foreach (DataRow item in groupOrder.Rows)
            {
                string strRetailOrderID = item["RetailOrderID"].ToString();
                orderSensitiveInfo encryptInfo = lsGetDecryptRsp.Find(a => a.OrderNo.Trim() == strRetailOrderID.Trim());
                if (encryptInfo != null)
                {
                    if (!string.IsNullOrWhiteSpace(encryptInfo.ReceiverAddress) && isEncryptData(encryptInfo.ReceiverAddress, "simple") == true)
                    {
                        item["ReceiverAddressEncrypt"] = encryptInfo.ReceiverAddress;
                        item["ReceiverAddressStringIndex"] = encryptInfo.ReceiverAddress;
                    }
                    if (!string.IsNullOrWhiteSpace(encryptInfo.ReceiverName) && isEncryptData(encryptInfo.ReceiverName, "simple") == true)
                    {
                        item["ReceiverNameEncrypt"] = encryptInfo.ReceiverName;
                        item["ReceiverNameStringIndex"] = encryptInfo.ReceiverName;
                    }
                    if (!string.IsNullOrWhiteSpace(encryptInfo.ReceiverPhone) && isEncryptData(encryptInfo.ReceiverPhone, "simple") == true)
                    {
                        item["ReceiverPhoneEncrypt"] = encryptInfo.ReceiverPhone;
                        item["ReceiverPhoneStringIndex"] = encryptInfo.ReceiverPhone;
                    }
                    // The mobile uses the phone type, matching the check made before decryption.
                    if (!string.IsNullOrWhiteSpace(encryptInfo.ReceiverMobile) && isEncryptData(encryptInfo.ReceiverMobile, "phone") == true)
                    {
                        item["ReceiverMobileEncrypt"] = encryptInfo.ReceiverMobile;
                        item["ReceiverMobileStringIndex"] = encryptInfo.ReceiverMobile;
                    }
                    if (!string.IsNullOrWhiteSpace(encryptInfo.BuyerNick) && isEncryptData(encryptInfo.BuyerNick, "simple") == true)
                    {
                        item["BuyerNoEncrypt"] = encryptInfo.BuyerNick;
                        item["BuyerNoStringIndex"] = encryptInfo.BuyerNick;
                    }
                    if (!string.IsNullOrWhiteSpace(encryptInfo.BuyerAlipayNo) && isEncryptData(encryptInfo.BuyerAlipayNo, "simple") == true)
                    {
                        item["BuyerAlipayNoEncrypt"] = encryptInfo.BuyerAlipayNo;
                        item["BuyerAlipayNoStringIndex"] = encryptInfo.BuyerAlipayNo;
                    }
                    if (!string.IsNullOrWhiteSpace(encryptInfo.BuyerEmail) && isEncryptData(encryptInfo.BuyerEmail, "simple") == true)
                    {
                        item["BuyerEmailEncrypt"] = encryptInfo.BuyerEmail;
                        item["BuyerEmailStringIndex"] = encryptInfo.BuyerEmail;
                    }
                }
            }
        }

        /// <summary>
        /// 判断数据是否是加密数据
        /// </summary>
        /// <param name="value">需要判断的值</param>
        /// <param name="type">加密类型</param>
        /// <returns></returns>
        public static bool isEncryptData(string value, string type = "simple")
        {
            // Delegates to SecurityClient.IsEncryptData from Top.Api.Security with the given type
            // and returns its result as a plain bool.
            if (SecurityClient.IsEncryptData(value, type) == true)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 保存订单编号和OAID的关联:目前是订单编号为淘宝TID 后面能同步OAID的话可以按淘宝的OAID为主键进行扩展变成淘宝单号、原始OAID和原始订单号的关联
        /// 针对淘宝订单的 2019-01-24 日上线执行 之后的订单收件人信息和手机号全部的使用OAID进行加密 OAID和TID的关联通过IMEI加密信息进行，而非原始数据里面的订单编号来进行
        /// </summary>
        private static void SaveOrderSecretInfo(List<orderSensitiveInfo> lsGetDecryptRsp)
        {
            //判断手机号是否被阿里的加密规则进行了加密替换如果返回true 说明被阿里加密规则加密才保留
            string pattern = "(1[0-9]{10})([-|#|转])([0-9]{4})";
            // In-memory table with the columns the save call receives, one row per qualifying
            // result.
            DataTable save_Column_tb = new DataTable();
            save_Column_tb.Columns.Add("RetailOrderID", typeof(string));
            save_Column_tb.Columns.Add("EOrderID", typeof(string));
            save_Column_tb.Columns.Add("PlatformID", typeof(short));
            save_Column_tb.Columns.Add("Scene", typeof(string));
            save_Column_tb.Columns.Add("Secret_no", typeof(string));
            save_Column_tb.Columns.Add("Secret_no_days", typeof(int));
            save_Column_tb.Columns.Add("Secret_no_expire_time", typeof(DateTime));
            save_Column_tb.Columns.Add("Privacy_protection", typeof(bool));

            foreach (var item in lsGetDecryptRsp)
            {
                // A result qualifies only with OrderNo, EOrderId and a mobile matching the
                // pattern: eleven digits starting with 1, then one of '-', '|', '#' or '转', then
                // four digits. A plain eleven-digit mobile does not match and is not saved.
                // IsMatch searches, so a match anywhere in the value counts.
                if (!string.IsNullOrWhiteSpace(item.OrderNo) && !string.IsNullOrWhiteSpace(item.EOrderId) && !string.IsNullOrWhiteSpace(item.ReceiverMobile) && Regex.IsMatch(item.ReceiverMobile, pattern))
                {
                    //判断是原来已经存在的不再保存
                    if (save_Column_tb.AsEnumerable().Where(s => ConvertService.ConvertToString(s["RetailOrderID"]) == item.OrderNo && ConvertService.ConvertToString(s["EOrderID"]) == item.EOrderId && ConvertService.ConvertToString(s["Secret_no"]) == item.ReceiverMobile).Count() == 0)
                    {
                        var dataRow = save_Column_tb.NewRow();
                        dataRow["RetailOrderID"] = item.OrderNo;
                        dataRow["EOrderID"] = item.EOrderId;
                        dataRow["PlatformID"] = (int)Brineren.Tool.Enumre.EnumPlatformID.TaoBao;
                        dataRow["Scene"] = item.Scene;
                        dataRow["Secret_no"] = item.ReceiverMobile;//服务端返回小号信息如果传回来的信息包含了对应的手机号就以[手机号#扩展码]返回否则返回空
                        dataRow["Secret_no_days"] = item.SecretNoDays;
                        // A missing expiry is stored as DBNull, since a DataRow cannot hold a null
                        // DateTime.
                        if (!item.Secret_no_expire_time.HasValue)
                            dataRow["Secret_no_expire_time"] = DBNull.Value;
                        else
                            dataRow["Secret_no_expire_time"] = item.Secret_no_expire_time;
                        dataRow["Privacy_protection"] = item.Privacy_protection;
                        save_Column_tb.Rows.Add(dataRow);
                    }
                }
            }
            // No call is made when nothing qualified.
            if (save_Column_tb.Rows.Count > 0)
            {
                new KS2_OrderSafeProcess().SaveOrderSecretInfoAysn(save_Column_tb);
            }
        }

    }
}
