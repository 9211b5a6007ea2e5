/*
 * Restores plain receiver details for orders of the platform with ID 39 and computes search
 * indexes for receiver details, both through OrderDecrypt. Decryption loads encrypted values via
 * KS2_OrderSafeProcess, groups them by KSCustomer_ID, sends batches of up to 10 orders per
 * customer and writes results into the loaded table, which DecryptDataTableReceiverInfo then
 * copies onto the caller's rows by RetailOrderID. CalculateStringIndex sends the plain values of
 * every row in batches of 10 and stores the returned values in the StringIndex columns of the
 * caller's table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using CommonExtend;
using DatabaseExtend;
using Brineren.Safe.Api.Central;
using Brineren.Safe.Dal.Process;
using Torvoza.Brineren.Commons;

namespace Brineren.Safe.Controller
{
	public class KuaiShouSafeController
	{
		/// <summary>
		/// Platform ID used both for filtering rows and as the platform argument of every
		/// decryption and search request.
		/// </summary>
		private static readonly int PlatformID = 39;

		#region 受理未受理订单解密
		/// <summary>
		/// 对单据解密，保存收货人信息
		/// </summary>
		/// <param name="retailOrderData"></param>
		public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress, Database db, DbConnection conn, DbTransaction trans)
		{

			// As in the other controller, the early return only happens when a PlatformID column
			// exists and no row carries this platform.
			if (retailOrderData.Columns.Contains("PlatformID"))
			{
				DataRow[] kuaiShouRows = retailOrderData.Select("PlatformID='" + PlatformID.ToString() + "'");
				if (kuaiShouRows.Length == 0)
				{
					return;
				}
			}
			// Always uses notProcessAddress only at copy time; the address is still requested and
			// decrypted.
			DataTable dataTableReceiver = DecryptReceiverInfo(retailOrderData, db, conn, trans);
			if (dataTableReceiver != null && dataTableReceiver.Rows.Count > 0)
			{
				foreach (DataRow drd in dataTableReceiver.Rows)
				{
					string strRetailOrderID = ConvertService.ConvertToString(drd["RetailOrderID"]);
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
		public static DataTable DecryptReceiverInfo(DataTable retailOrderData, Database db, DbConnection conn, DbTransaction trans)
		{
			KS2_OrderSafeProcess orderSafeProcess = new KS2_OrderSafeProcess();
			DataTable dataTable = new DataTable();
			// The caller's connection and transaction are used only when both db and conn are
			// supplied.
			if (db != null && conn != null)
			{
				dataTable = orderSafeProcess.GetOrderEncryptInfo(retailOrderData, db, conn, trans);
			}
			else
			{
				dataTable = orderSafeProcess.GetOrderEncryptInfo(retailOrderData);
			}
			#region 解密受理单信息
			if (dataTable != null && dataTable.Rows.Count > 0)
			{
				OrderDecrypt orderDecrypt = new OrderDecrypt();
				IEnumerable<IGrouping<string, DataRow>> query = from p in dataTable.AsEnumerable()
														 group p by ConvertService.ConvertToString(p["KSCustomer_ID"]).Trim();

				// Groups with a blank KSCustomer_ID are skipped, since the key is passed to
				// DecryptValue as the customer.
				foreach (var group in query)
				{
					if (string.IsNullOrWhiteSpace(group.Key))
						continue;

					// This local shadows the class field, so the comparison below names the field
					// explicitly; only the group's first row is checked.
					int PlatformID = ConvertService.ConvertToInt(group.First()["PlatformID"]);
					if (PlatformID != KuaiShouSafeController.PlatformID)
						continue;

					List<orderSensitiveInfo> lsGetDecryptRsp = new List<orderSensitiveInfo>();

					#region 组织需要的解密数据信息
					foreach (DataRow drGroup in group)
					{
						string strEOrderID = drGroup["EOrderID"].ToString();
						string strRetailOrderID = drGroup["RetailOrderID"].ToString();
						string strReceiverNameEncrypt = drGroup["ReceiverNameEncrypt"].ToString();
						string strReceiverMobileEncrypt = drGroup["ReceiverMobileEncrypt"].ToString();
						string strReceiverPhoneEncrypt = drGroup["ReceiverPhoneEncrypt"].ToString();
						string strReceiverAddressEncrypt = drGroup["ReceiverAddressEncrypt"].ToString();
						string strOldEOrderId = drGroup["OldEOrderID"].ToString();
						// 订单整合场景使用"原单号"
						if (!string.IsNullOrEmpty(strOldEOrderId) && Extension.IsMatch(strOldEOrderId, "^[0-9]+$"))
						{
							strEOrderID = strOldEOrderId;
						}

						bool isorderDecrypt = false;
						orderSensitiveInfo orderInfo = new orderSensitiveInfo();
						//解密受理单
						if (!string.IsNullOrWhiteSpace(strReceiverNameEncrypt) && retailOrderData.Columns.Contains("ReceiverName"))
						{
							isorderDecrypt = true;
							orderInfo.ReceiverName = strReceiverNameEncrypt;
						}
						if (!string.IsNullOrWhiteSpace(strReceiverMobileEncrypt) && retailOrderData.Columns.Contains("ReceiverMobile"))
						{
							isorderDecrypt = true;
							orderInfo.ReceiverMobile = strReceiverMobileEncrypt;
						}
						if (!string.IsNullOrWhiteSpace(strReceiverPhoneEncrypt) && retailOrderData.Columns.Contains("ReceiverPhone"))
						{
							isorderDecrypt = true;
							orderInfo.ReceiverPhone = strReceiverPhoneEncrypt;
						}
						if (!string.IsNullOrWhiteSpace(strReceiverAddressEncrypt) && retailOrderData.Columns.Contains("ReceiverAddress"))
						{
							isorderDecrypt = true;
							orderInfo.ReceiverAddress = strReceiverAddressEncrypt;
						}
						if (isorderDecrypt)
						{
							// Only the first all-digit part of the order number is used; if no
							// part is all digits, the row is not sent. For "A12,345,678" the entry
							// gets EOrderID "345".
							string[] strArr = strEOrderID.Split(',');
							foreach (var str in strArr)
							{
								// 和服务器统一，使用第一个数字开头的单号服务器验证
								orderInfo.OrderNo = strRetailOrderID;
								if (Extension.IsMatch(str, "^[0-9]+$"))
								{
									orderInfo.EOrderID = str;
									lsGetDecryptRsp.Add(orderInfo);
									break;
								}
							}
						}

						// Batches are flushed at 10 entries; for 25 rows this sends 10 and 10
						// inside the loop and the remaining 5 after it.
						if (lsGetDecryptRsp.Count > 9)
						{
							List<orderSensitiveInfo> retListNew = orderDecrypt.DecryptValue(group.Key, KuaiShouSafeController.PlatformID, lsGetDecryptRsp);
							// Results are matched on RetailOrderID, which each entry carries as
							// OrderNo.
							SetReceiverInfo(group, retListNew, "RetailOrderID");
							lsGetDecryptRsp.Clear();
						}
					}

					if (lsGetDecryptRsp.Count > 0)
					{
						List<orderSensitiveInfo> retListNew = orderDecrypt.DecryptValue(group.Key, KuaiShouSafeController.PlatformID, lsGetDecryptRsp);
						SetReceiverInfo(group, retListNew, "RetailOrderID");
					}
					#endregion
				}
			}
			#endregion

			return dataTable;
		}

		/// <summary>
		/// Adds any missing encrypt and index columns to the caller's table before copying it, so
		/// both the copy and the caller's table can take the index values.
		/// </summary>
		public static void CalculateStringIndex(string ksCustomer_ID, DataTable retailOrderData)
		{
			if (!retailOrderData.Columns.Contains("ReceiverNameEncrypt"))
				retailOrderData.Columns.Add("ReceiverNameEncrypt");
			if (!retailOrderData.Columns.Contains("ReceiverNameStringIndex"))
				retailOrderData.Columns.Add("ReceiverNameStringIndex");
			if (!retailOrderData.Columns.Contains("ReceiverMobileStringIndex"))
				retailOrderData.Columns.Add("ReceiverMobileStringIndex");
			if (!retailOrderData.Columns.Contains("ReceiverPhoneEncrypt"))
				retailOrderData.Columns.Add("ReceiverPhoneEncrypt");
			if (!retailOrderData.Columns.Contains("ReceiverMobileEncrypt"))
				retailOrderData.Columns.Add("ReceiverMobileEncrypt");
			if (!retailOrderData.Columns.Contains("ReceiverPhoneStringIndex"))
				retailOrderData.Columns.Add("ReceiverPhoneStringIndex");
			if (!retailOrderData.Columns.Contains("ReceiverAddressEncrypt"))
				retailOrderData.Columns.Add("ReceiverAddressEncrypt");
			if (!retailOrderData.Columns.Contains("ReceiverAddressStringIndex"))
				retailOrderData.Columns.Add("ReceiverAddressStringIndex");

			OrderDecrypt orderDecrypt = new OrderDecrypt();

			// Results are written into the copy first and then merged back, so the caller's table
			// only receives non-blank index values.
			DataTable dataTable = retailOrderData.Copy();
			List<orderSensitiveInfo> lsGetDecryptRsp = new List<orderSensitiveInfo>();

			// Every row is sent regardless of its platform, using the supplied ksCustomer_ID and
			// this controller's PlatformID.
			foreach (DataRow drGroup in dataTable.Rows)
			{
				orderSensitiveInfo orderInfo = new orderSensitiveInfo()
				{
					OrderNo = drGroup["RetailOrderID"].ToString()
				};

				// Plain columns the table lacks leave the matching request field unset.
				if (dataTable.Columns.Contains("ReceiverName"))
					orderInfo.ReceiverName = drGroup["ReceiverName"].ToString();
				if (dataTable.Columns.Contains("ReceiverMobile"))
					orderInfo.ReceiverMobile = drGroup["ReceiverMobile"].ToString();
				if (dataTable.Columns.Contains("ReceiverPhone"))
					orderInfo.ReceiverPhone = drGroup["ReceiverPhone"].ToString();
				if (dataTable.Columns.Contains("ReceiverAddress"))
					orderInfo.ReceiverAddress = drGroup["ReceiverAddress"].ToString();

				lsGetDecryptRsp.Add(orderInfo);

				if (lsGetDecryptRsp.Count > 9)
				{
					List<orderSensitiveInfo> retListNew = orderDecrypt.SearchValue(ksCustomer_ID, PlatformID, lsGetDecryptRsp);
					SetSearchInfo(dataTable, retListNew);
					lsGetDecryptRsp.Clear();
				}
			}

			if (lsGetDecryptRsp.Count > 0)
			{
				List<orderSensitiveInfo> retListNew = orderDecrypt.SearchValue(ksCustomer_ID, PlatformID, lsGetDecryptRsp);
				SetSearchInfo(dataTable, retListNew);
			}

			foreach (DataRow dr in dataTable.Rows)
			{
				string strRetailOrderID = ConvertService.ConvertToString(dr["RetailOrderID"]);
				// Only the first caller row with the same RetailOrderID receives the indexes.
				DataRow drOld = retailOrderData.AsEnumerable().FirstOrDefault(a => ConvertService.ConvertToString(a["RetailOrderID"]) == strRetailOrderID);
				if (drOld != null)
				{
					if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(dr["ReceiverNameStringIndex"])))
					{
						drOld["ReceiverNameStringIndex"] = dr["ReceiverNameStringIndex"];
					}
					if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(dr["ReceiverMobileStringIndex"])))
					{
						drOld["ReceiverMobileStringIndex"] = dr["ReceiverMobileStringIndex"];
					}
					if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(dr["ReceiverPhoneStringIndex"])))
					{
						drOld["ReceiverPhoneStringIndex"] = dr["ReceiverPhoneStringIndex"];
					}
					if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(dr["ReceiverAddressStringIndex"])))
					{
						drOld["ReceiverAddressStringIndex"] = dr["ReceiverAddressStringIndex"];
					}
				}
			}
		}

		/// <summary>
		/// 组织订单受理信息
		/// </summary>
		/// <param name="groupOrder"></param>
		/// <param name="lsGetDecryptRsp"></param>
		internal static void SetReceiverInfo(IGrouping<string, DataRow> groupOrder, List<orderSensitiveInfo> lsGetDecryptRsp, string ColumnName)
		{
			// Each row's ColumnName value is compared, trimmed, with OrderNo; the first matching
			// result is used and blank result fields leave current values unchanged.
			foreach (DataRow dr in groupOrder)
			{
				string strOrderNo = dr[ColumnName].ToString();
				orderSensitiveInfo decryptInfo = lsGetDecryptRsp.Find(a => a.OrderNo.Trim() == strOrderNo.Trim());
				if (decryptInfo != null)
				{
					if (!string.IsNullOrWhiteSpace(decryptInfo.ReceiverAddress))
					{
						dr["ReceiverAddress"] = decryptInfo.ReceiverAddress;
					}

					if (!string.IsNullOrWhiteSpace(decryptInfo.ReceiverName))
					{
						dr["ReceiverName"] = decryptInfo.ReceiverName;
					}

					if (!string.IsNullOrWhiteSpace(decryptInfo.ReceiverPhone))
					{
						dr["ReceiverPhone"] = decryptInfo.ReceiverPhone;
					}

					if (!string.IsNullOrWhiteSpace(decryptInfo.ReceiverMobile))
					{
						dr["ReceiverMobile"] = decryptInfo.ReceiverMobile;
					}
				}
			}
		}

		/// <summary>
		/// Search results reuse the receiver fields to carry index values, which are written into
		/// the StringIndex columns of rows matched on RetailOrderID; blank values leave existing
		/// indexes as they are.
		/// </summary>
		internal static void SetSearchInfo(DataTable dtOrder, List<orderSensitiveInfo> lsGetDecryptRsp)
		{
			foreach (DataRow dr in dtOrder.Rows)
			{
				string strEOrderID = dr["RetailOrderID"].ToString();
				orderSensitiveInfo searchInfo = lsGetDecryptRsp.Find(a => a.OrderNo.Trim() == strEOrderID.Trim());
				if (searchInfo != null)
				{
					if (!string.IsNullOrWhiteSpace(searchInfo.ReceiverAddress))
					{
						dr["ReceiverAddressStringIndex"] = searchInfo.ReceiverAddress;
					}

					if (!string.IsNullOrWhiteSpace(searchInfo.ReceiverName))
					{
						dr["ReceiverNameStringIndex"] = searchInfo.ReceiverName;
					}

					if (!string.IsNullOrWhiteSpace(searchInfo.ReceiverPhone))
					{
						dr["ReceiverPhoneStringIndex"] = searchInfo.ReceiverPhone;
					}

					if (!string.IsNullOrWhiteSpace(searchInfo.ReceiverMobile))
					{
						dr["ReceiverMobileStringIndex"] = searchInfo.ReceiverMobile;
					}
				}
			}
		}
		#endregion
	}
}
