/*
 * Restores plain receiver name, mobile, phone and address on order rows whose PlatformID is
 * JingDongPlatformID, using the decryption service reached through OrderDecrypt. Encrypted values
 * are loaded by KS2_OrderSafeProcess, grouped by KSCustomer_ID, and each group uses the session
 * key and app credentials of its first row. Each group makes up to three kinds of request: direct
 * decryption of encrypted fields, lookup by platform order number for rows that only carry string
 * indexes, and paged mobile lookup for values flagged by their length. Results are written into
 * the loaded table, and the public entry point then copies them onto the caller's rows by
 * RetailOrderID.
 */
using CommonExtend;
using DatabaseExtend;
using Jd.ACES;
using Brineren.Safe.Api.JingDong;
using Brineren.Safe.Dal.Process;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace Brineren.Safe.Controller
{
	public class SafeController
	{
		/// <summary>
		/// oms加解密密码
		/// </summary>
		private const string _encryptKey = "ENCRYPT_KEY_PLACEHOLDER";

		/// <summary>
		/// Rows must carry this PlatformID value, both in the caller's table (quick exit) and in
		/// each loaded group (skip otherwise).
		/// </summary>
		private const int JingDongPlatformID = 2;

		/// <summary>
		/// 加密的列
		/// </summary>
		public static readonly List<string> _encryptColumns = new List<string>() {
		"ReceiverMobileEncrypt",
		"ReceiverNameEncrypt",
		"ReceiverNameStringIndex",
		"ReceiverMobileStringIndex",
		"ReceiverPhoneEncrypt",
		"ReceiverPhoneStringIndex",
		"ReceiverAddressEncrypt"
		};

		#region 受理未受理订单解密
		/// <summary>
		/// 对单据解密，保存收货人信息
		/// </summary>
		/// <param name="retailOrderData"></param>
		public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, Database db, DbConnection conn, DbTransaction trans)
		{
			// The overloads only fill in defaults and end in the six-argument version:
			// notProcessAddress false, and null for db, conn, trans and pairs where they are not
			// given.
			SafeController.DecryptDataTableReceiverInfo(retailOrderData, false, db, conn, trans);
		}

		/// <summary>
		/// 对单据解密，保存收货人信息
		/// </summary>
		/// <param name="retailOrderData"></param>
		public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress, Database db, DbConnection conn)
		{
			SafeController.DecryptDataTableReceiverInfo(retailOrderData, notProcessAddress, db, conn, null);
		}

		/// <summary>
		/// 对单据解密，保存收货人信息
		/// </summary>
		/// <param name="retailOrderData"></param>
		public static void DecryptDataTableReceiverInfo(DataTable retailOrderData)
		{
			SafeController.DecryptDataTableReceiverInfo(retailOrderData, false);
		}

		/// <summary>
		/// 对单据解密，保存收货人信息
		/// </summary>
		/// <param name="retailOrderData"></param>
		public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress)
		{
			SafeController.DecryptDataTableReceiverInfo(retailOrderData, notProcessAddress, null, null);
		}

		/// <summary>
		/// 对单据解密，保存收货人信息
		/// </summary>
		/// <param name="retailOrderData"></param>
		public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress, Database db, DbConnection conn, DbTransaction trans)
		{
			SafeController.DecryptDataTableReceiverInfo(retailOrderData, notProcessAddress, db, conn, trans, null);
		}

		/// <summary>
		/// 对单据解密，保存收货人信息
		/// </summary>
		/// <param name="retailOrderData"></param>
		public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress, Database db, DbConnection conn, DbTransaction trans, Dictionary<string, object> pairs)
		{
			// The quick exit applies only when the caller's table has a PlatformID column; without
			// one, every row goes on to the database load.
			if (retailOrderData.Columns.Contains("PlatformID"))
			{
				DataRow[] jingDongRows = retailOrderData.Select("PlatformID='" + JingDongPlatformID.ToString() + "'");
				if (jingDongRows.Length == 0)
				{
					return;
				}
			}
			// The returned table is the loaded encryption info with plain values already written
			// into its receiver columns.
			DataTable dataTableReceiver = SafeController.DecryptReceiverInfo(retailOrderData, db, conn, trans, pairs);
			if (dataTableReceiver != null && dataTableReceiver.Rows.Count > 0)
			{
				foreach (DataRow drd in dataTableReceiver.Rows)
				{
					string strRetailOrderID = ConvertService.ConvertToString(drd["RetailOrderID"]);
					// Several caller rows may share one RetailOrderID; all of them get the same
					// values.
					DataRow[] dataRows = retailOrderData.Select("RetailOrderID='" + strRetailOrderID + "'");
					foreach (DataRow dataRow in dataRows)
					{
						if (retailOrderData.Columns.Contains("ReceiverName"))
						{
							dataRow["ReceiverName"] = drd["ReceiverName"];
						}
						if (retailOrderData.Columns.Contains("ReceiverMobile"))
						{
							dataRow["ReceiverMobile"] = drd["ReceiverMobile"];
						}
						if (retailOrderData.Columns.Contains("ReceiverPhone"))
						{
							dataRow["ReceiverPhone"] = drd["ReceiverPhone"];
						}
						// With notProcessAddress set, the caller's address is left as it was even
						// when a decrypted address came back.
						if (retailOrderData.Columns.Contains("ReceiverAddress") && !notProcessAddress)
						{
							dataRow["ReceiverAddress"] = drd["ReceiverAddress"];
						}
					}
				}
			}
		}

		/// <summary>
		/// 解密
		/// </summary>
		/// <param name="retailOrderData"></param>
		public static DataTable DecryptReceiverInfo(DataTable retailOrderData)
		{
			return DecryptReceiverInfo(retailOrderData, null, null, null);
		}

		/// <summary>
		/// 解密
		/// </summary>
		/// <param name="retailOrderData"></param>
		public static DataTable DecryptReceiverInfo(DataTable retailOrderData, Database db, DbConnection conn, DbTransaction trans)
		{
			return DecryptReceiverInfo(retailOrderData, db, conn, trans, null);
		}

		/// <summary>
		/// 解密
		/// </summary>
		/// <param name="retailOrderData"></param>
		public static DataTable DecryptReceiverInfo(DataTable retailOrderData, Database db, DbConnection conn, DbTransaction trans, Dictionary<string, object> pairs)
		{
			KS2_OrderSafeProcess orderSafeProcess = new KS2_OrderSafeProcess();
			DataTable dataTable = new DataTable();
			// Both db and conn are needed to run the load on the caller's connection and
			// transaction; otherwise the parameterless load is used.
			if (db != null && conn != null)
			{
				dataTable = orderSafeProcess.GetOrderEncryptInfo(retailOrderData, db, conn, trans);
			}
			else
			{
				dataTable = orderSafeProcess.GetOrderEncryptInfo(retailOrderData);
			}

			#region 京东解密受理单信息（受理信息越多，解密越慢，重新组织订单解密请求提高解密效率）
			if (dataTable != null && dataTable.Rows.Count > 0)
			{
				List<string> lsOrders;
				List<orderSensitiveInfo> lsGetDecryptRsp;
				string strEOrderID, strRetailOrderID, strReceiverNameEncrypt, strReceiverMobileEncrypt, strReceiverPhoneEncrypt, strReceiverAddressEncrypt;
				bool isorderDecrypt;
				orderSensitiveInfo orderInfo;
				OrderDecrypt orderDecrypt = new OrderDecrypt();
				IEnumerable<IGrouping<string, DataRow>> query = from p in dataTable.AsEnumerable()
														 group p by ConvertService.ConvertToString(p["KSCustomer_ID"]).Trim();
				// Rows are grouped by trimmed KSCustomer_ID because the session key, credentials
				// and platform are read from the first row of each group and used for all of its
				// rows.
				foreach (IGrouping<string, DataRow> group in query)
				{
					if (string.IsNullOrWhiteSpace(group.Key))
					{
						continue;
					}
					string sessionKey = ConvertService.ConvertToString(group.First()["SessionKey"]);
					if (string.IsNullOrWhiteSpace(sessionKey))
					{
						continue;
					}
					int PlatformID = ConvertService.ConvertToInt(group.First()["PlatformID"]);
					// Only the first row's platform is checked, so every row of a matching group
					// is processed.
					if (PlatformID != JingDongPlatformID)
					{
						continue;
					}

					string AppKey = ConvertService.ConvertToString(group.First()["AppKey"]);
					string AppSecret = ConvertService.ConvertToString(group.First()["AppSecret"]);
					string Seller_Number = ConvertService.ConvertToString(group.First()["SellerNo"]);
					// With pairs null or without IsDecryptMobile the first term is false and only the
					// group's KS2_JDAlwaysDecryptMobile setting decides whether mobile lookup runs.
					bool needDecrypt = ConvertService.ConvertToBool(pairs?.GetValueOrDefault("IsDecryptMobile")) || ConvertService.ConvertToBool(group.First()["KS2_JDAlwaysDecryptMobile"]);
					lsOrders = new List<string>();
					lsGetDecryptRsp = new List<orderSensitiveInfo>();
					List<long> lsMobileOrders = new List<long>();
					// Maps each row's EOrderID to the numeric order number sent in the mobile
					// lookup, so that results can be matched back to rows.
					Dictionary<string, long> newMobileKey = new Dictionary<string, long>();
					#region 组织需要的解密数据信息
					foreach (DataRow drGroup in group)
					{
						strEOrderID = drGroup["EOrderID"].ToString();
						strRetailOrderID = drGroup["RetailOrderID"].ToString();
						orderInfo = new orderSensitiveInfo();
						//解密受理单
						strReceiverNameEncrypt = drGroup["ReceiverNameEncrypt"].ToString();
						strReceiverMobileEncrypt = drGroup["ReceiverMobileEncrypt"].ToString();
						strReceiverPhoneEncrypt = drGroup["ReceiverPhoneEncrypt"].ToString();
						strReceiverAddressEncrypt = drGroup["ReceiverAddressEncrypt"].ToString();
						isorderDecrypt = false;
						// Set when a mobile or phone value is not recognised as encrypted but its
						// trimmed length is 70; such rows go to the mobile lookup.
						bool needMobileLookup = false;
						if (!string.IsNullOrWhiteSpace(strReceiverNameEncrypt))
						{
							if (TDEClient.isEncryptData(strReceiverNameEncrypt))
							{
								isorderDecrypt = true;
								orderInfo.receiver_name = strReceiverNameEncrypt;
							}
						}
						if (!string.IsNullOrWhiteSpace(strReceiverMobileEncrypt))
						{
							if (TDEClient.isEncryptData(strReceiverMobileEncrypt))
							{
								isorderDecrypt = true;
								orderInfo.receiver_mobile = strReceiverMobileEncrypt;
							}
							else if (strReceiverMobileEncrypt.Trim().Length == 70)
							{
								needMobileLookup = true;
							}
						}
						if (!string.IsNullOrWhiteSpace(strReceiverPhoneEncrypt))
						{
							if (TDEClient.isEncryptData(strReceiverPhoneEncrypt))
							{
								isorderDecrypt = true;
								orderInfo.receiver_telephone = strReceiverPhoneEncrypt;
							}
							else if (strReceiverPhoneEncrypt.Trim().Length == 70)
							{
								needMobileLookup = true;
							}
						}
						if (!string.IsNullOrWhiteSpace(strReceiverAddressEncrypt))
						{
							if (TDEClient.isEncryptData(strReceiverAddressEncrypt))
							{
								isorderDecrypt = true;
								orderInfo.receiver_address = strReceiverAddressEncrypt;
							}
						}
						// Rows with at least one encrypted field go to direct decryption, keyed by
						// RetailOrderID through orders_no.
						if (isorderDecrypt)
						{
							orderInfo.orders_no = strRetailOrderID;
							lsGetDecryptRsp.Add(orderInfo);
						}
						else
						{
							// Rows with nothing encrypted but a non-blank name, mobile or phone
							// index are instead looked up by platform order number.
							if (!string.IsNullOrWhiteSpace(drGroup["ReceiverNameStringIndex"].ToString()) ||
							   !string.IsNullOrWhiteSpace(drGroup["ReceiverMobileStringIndex"].ToString()) ||
							   !string.IsNullOrWhiteSpace(drGroup["ReceiverPhoneStringIndex"].ToString()))
							{
								// The last non-blank comma-separated part wins and is written back
								// to EOrderID so results can be matched on it; for example
								// "123,456," becomes "456".
								string[] strArr = strEOrderID.Split(',');
								foreach (var str in strArr)
								{
									if (!string.IsNullOrWhiteSpace(str))
									{
										strEOrderID = str;
										drGroup["EOrderID"] = str;
									}
								}
								lsOrders.Add(drGroup["EOrderID"].ToString());
							}
						}
						if (needMobileLookup)
						{
							bool isSplit = ConvertService.ConvertToBool(drGroup["IsSplit"]);
							int orderType = ConvertService.ConvertToInt(drGroup["OrderType"]);
							// For OrderType 1 with an OldEOrderID, the first part of OldEOrderID
							// is the order number to ask about.
							if (orderType == (int)Tool.Enumre.EnumKS2OrderType.EditSplit && !string.IsNullOrEmpty(drGroup["OldEOrderID"]?.ToString()))
							{
								strEOrderID = drGroup["OldEOrderID"].ToString().Split(',')[0];
							}
							else if (isSplit && orderType == (int)Tool.Enumre.EnumKS2OrderType.EditSplit && string.IsNullOrEmpty(drGroup["OldEOrderID"]?.ToString()))
							{
								string eoriginal = string.Empty;
								// Single quotes are doubled because the ID is placed inside a SQL
								// string literal.
								string safeRetailOrderID = strRetailOrderID.Replace("'", "''");
								if (db != null && conn != null)
								{
									eoriginal = Tool.Tool.GetScalar(db, conn, trans, "SELECT TOP 1 OldEOrderID"
										+ "  FROM KS2_RetailOrder CA WHERE CA."
										+ "RetailOrderID"
										+ "=(SELECT TOP 1 "
										+ "SplitRetailOrderID"
										+ " FROM KS2_RetailOrder WHERE "
										+ "RetailOrderID"
										+ "='" + safeRetailOrderID + "')")?.ToString();
								}
								else
								{
									eoriginal = Tool.Tool.GetScalar("SELECT TOP 1 OldEOrderID"
										+ "  FROM KS2_RetailOrder CA WHERE CA."
										+ "RetailOrderID"
										+ "=(SELECT TOP 1 "
										+ "SplitRetailOrderID"
										+ " FROM KS2_RetailOrder WHERE "
										+ "RetailOrderID"
										+ "='" + safeRetailOrderID + "')")?.ToString();
								}
								if (!string.IsNullOrEmpty(eoriginal))
								{
									strEOrderID = eoriginal.Split(',')[0];
								}
								else
								{
									strEOrderID = strEOrderID.Split(',')[0];
								}
							}
							else
							{
								strEOrderID = strEOrderID.Split(',')[0];
							}
							// If the same EOrderID appears twice, the later row's number
							// overwrites the earlier entry.
							newMobileKey[drGroup["EOrderID"].ToString()] = ConvertService.ConvertToInt64(strEOrderID);
							lsMobileOrders.Add(ConvertService.ConvertToInt64(strEOrderID));
						}
					}
					// Requests run in this order, so for the same row a later non-blank result
					// overwrites an earlier one.
					if (lsGetDecryptRsp.Count > 0)
					{
						List<orderSensitiveInfo> retListNew = orderDecrypt.DecryptValue(lsGetDecryptRsp, sessionKey);
						SetReceiverInfo(group, retListNew, "RetailOrderID");
					}
					if (lsOrders.Count > 0)
					{
						List<orderSensitiveInfo> retListOrder = orderDecrypt.GetOrderSensit(lsOrders, sessionKey);
						SetReceiverInfo(group, retListOrder, "EOrderID");
					}
					//java sdk 对0过滤了
					lsMobileOrders.RemoveAll(x => x == 0);
					if (needDecrypt && lsMobileOrders.Count > 0)
					{
						// Mobile lookups go in pages of 10; for 23 numbers, i runs 0, 1, 2 and the
						// pages hold 10, 10 and 3.
						int i = 0;
						int size = 10;
						while (i * size < lsMobileOrders.Count)
						{
							var orderList = lsMobileOrders.Skip(i * size).Take(size).ToList();
							List<orderSensitiveInfo> retListMobile = orderDecrypt.GetMobileList(orderList, AppKey, AppSecret, sessionKey, Seller_Number);
							retListMobile.ForEach(x =>
							{
								// Results come back keyed by the numeric order number; each row
								// EOrderID sent under that number (split orders share one) takes it
								// in turn and gets the result, matched on EOrderID.
								foreach (string key in newMobileKey.Where(s => s.Value == ConvertService.ConvertToInt64(x.orders_no)).Select(s => s.Key).ToList())
								{
									x.orders_no = key;
									SetReceiverInfo(group, new List<orderSensitiveInfo> { x }, "EOrderID", true);
								}
							});
							// isNew restricts phone and mobile updates to rows whose encrypted
							// value has the length-70 form.
							SetReceiverInfo(group, retListMobile, "EOrderID", true);
							i++;
						}
					}
					#endregion
				}
			}
			#endregion
			// Returns the loaded table, or the empty new table when the load returned nothing.
			return dataTable;
		}

		/// <summary>
		/// 组织订单受理信息
		/// </summary>
		/// <param name="groupOrder"></param>
		/// <param name="lsGetDecryptRsp"></param>
		private static void SetReceiverInfo(IGrouping<string, DataRow> groupOrder, List<orderSensitiveInfo> lsGetDecryptRsp, string ColumnName, bool isNew = false)
		{
			// Each row's ColumnName value is compared, trimmed, with orders_no; the first matching
			// result is used. Blank result fields leave existing values untouched.
			foreach (DataRow dr in groupOrder)
			{
				string strEOrderID = dr[ColumnName].ToString();
				orderSensitiveInfo decryptInfo = lsGetDecryptRsp.Find(a => a.orders_no.Trim() == strEOrderID.Trim());
				if (decryptInfo != null)
				{
					if (!string.IsNullOrWhiteSpace(decryptInfo.receiver_address))
					{
						dr["ReceiverAddress"] = decryptInfo.receiver_address;
					}

					if (!string.IsNullOrWhiteSpace(decryptInfo.receiver_name))
					{
						dr["ReceiverName"] = decryptInfo.receiver_name;
					}

					if (!string.IsNullOrWhiteSpace(decryptInfo.receiver_telephone))
					{
						string strReceiverPhoneEncrypt = dr["ReceiverPhoneEncrypt"].ToString();
						// Without isNew the value is always written; with it, only when the
						// encrypted column has trimmed length 70.
						if ((isNew && strReceiverPhoneEncrypt.Trim().Length == 70) || !isNew)
						{
							dr["ReceiverPhone"] = decryptInfo.receiver_telephone;
						}
					}

					if (!string.IsNullOrWhiteSpace(decryptInfo.receiver_mobile))
					{
						string strReceiverMobileEncrypt = dr["ReceiverMobileEncrypt"].ToString();
						if ((isNew && strReceiverMobileEncrypt.Trim().Length == 70) || !isNew)
						{
							dr["ReceiverMobile"] = decryptInfo.receiver_mobile;
						}
					}

				}
			}
		}

		#endregion
	}
}
