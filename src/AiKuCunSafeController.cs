/*
 * Replaces encrypted receiver name, mobile, phone and address values on retail order rows with
 * decrypted ones for one platform. It also computes search index values from plain receiver data.
 * DecryptDataTableReceiverInfo calls DecryptReceiverInfo, which loads stored encrypted fields and
 * groups them by shop. It sends them in batches to OrderDecrypt.DecryptValue and writes the
 * results into the loaded rows through SetReceiverInfo. The caller's table then receives those
 * values by RetailOrderID. CalculateStringIndex follows the same batching pattern with
 * OrderDecrypt.SearchValue and SetSearchInfo, working on a copy and merging non-blank index values
 * back.
 */
using CommonExtend;
using DatabaseExtend;
using Brineren.Entity;
using Brineren.Safe.Api.AiKuCun;
using Brineren.Safe.Dal.Process;
using Brineren.Tool;
using Torvoza.Brineren.Commons;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace Brineren.Safe.Controller
{
	/// <summary>
	/// Holds only static helpers and no state beyond the platform constant; rows are matched
	/// between tables by RetailOrderID text throughout.
	/// </summary>
	public class AiKuCunSafeController
	{
		/// <summary>
		/// Platform value this class handles; it is compared as text in the DataTable filter and as
		/// an integer against the first row of each shop group.
		/// </summary>
		private static readonly int PlatformID = 30;

		/// <summary>
		/// Decrypts receiver fields in place on retailOrderData. When a PlatformID column exists
		/// and no row has this platform, it returns without any lookup; when the column is absent,
		/// every row goes through decryption. notProcessAddress leaves ReceiverAddress untouched
		/// while the other three fields are still copied.
		/// </summary>
		public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress, Dictionary<string, object> para, Database db, DbConnection conn, DbTransaction trans)
		{
			if (retailOrderData.Columns.Contains("PlatformID"))
			{
                DataRow[] aiKuCunRows = retailOrderData.Select("PlatformID='" + AiKuCunSafeController.PlatformID + "'");
				if (aiKuCunRows.Length == 0)
				{
					return;
				}
			}
			DataTable dataTable = AiKuCunSafeController.DecryptReceiverInfo(retailOrderData, para, db, conn, trans);
			if (dataTable != null && dataTable.Rows.Count > 0)
			{
				foreach (DataRow dataRow in dataTable.Rows)
				{
					string retailOrderID = CommonExtend.ConvertService.ConvertToString(dataRow["RetailOrderID"]);
					// One decrypted row may match several caller rows with the same RetailOrderID,
					// and all of them receive the same values.
					DataRow[] dataRows = retailOrderData.Select("RetailOrderID='" + retailOrderID + "'");
					for (int i = 0; i < dataRows.Length; i++)
					{
						DataRow retailOrderRow = dataRows[i];
						// The column checks let the caller pass a table that lacks some receiver
						// columns without the assignment throwing.
						if (retailOrderData.Columns.Contains("ReceiverName"))
						{
							retailOrderRow["ReceiverName"] = dataRow["ReceiverName"];
						}
						if (retailOrderData.Columns.Contains("ReceiverMobile"))
						{
							retailOrderRow["ReceiverMobile"] = dataRow["ReceiverMobile"];
						}
						if (retailOrderData.Columns.Contains("ReceiverPhone"))
						{
							retailOrderRow["ReceiverPhone"] = dataRow["ReceiverPhone"];
						}
						if (retailOrderData.Columns.Contains("ReceiverAddress") && !notProcessAddress)
						{
							retailOrderRow["ReceiverAddress"] = dataRow["ReceiverAddress"];
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns the loaded encrypted-info table with decrypted values written into its receiver
		/// columns for rows of this platform. Rows of other platforms or with a blank shop ID come
		/// back as loaded, and a null or empty load is returned as is.
		/// </summary>
		public static DataTable DecryptReceiverInfo(DataTable retailOrderData, Dictionary<string, object> para, Database db, DbConnection conn, DbTransaction trans)
		{
			KS2_OrderSafeProcess orderSafeProcess = new KS2_OrderSafeProcess();
			DataTable dataTable = new DataTable();
			// With both db and conn set, the read runs on the caller's connection and transaction;
			// otherwise the overload without them is used.
			dataTable = ((db != null && conn != null) ? orderSafeProcess.GetOrderEncryptInfo(retailOrderData, db, conn, trans) : orderSafeProcess.GetOrderEncryptInfo(retailOrderData));
			if (dataTable != null && dataTable.Rows.Count > 0)
			{
				EnumerableRowCollection<DataRow> source = dataTable.AsEnumerable();
				IEnumerable<IGrouping<string, DataRow>> query = from a in source
				group a by CommonExtend.ConvertService.ConvertToString(a["KSCustomer_ID"]).Trim();
				foreach (IGrouping<string, DataRow> group in query)
				{
					if (string.IsNullOrWhiteSpace(group.Key))
					{
						continue;
					}
					// Only the first row of a group is checked for the platform, so a whole group
					// is either handled or skipped.
					if (CommonExtend.ConvertService.ConvertToInt(group.First()["PlatformID"]) == AiKuCunSafeController.PlatformID)
					{
						DataRow apiInfo = orderSafeProcess.GetApiInfo(group.Key);
						if (apiInfo == null)
						{
							// A shop of this platform with no API record ends the method with an
							// exception, so values already written into earlier groups are not
							// returned.
							throw new Exception("没有找到对应的店铺信息!");
						}
						string appKey = apiInfo["AppKey"].ToString();
						string appSecret = apiInfo["AppSecret"].ToString();
						string sellerNo = apiInfo["SellerNo"].ToString();
						OrderDecrypt orderDecrypt = new OrderDecrypt(appKey, appSecret, sellerNo);
						List<orderSensitiveInfo> lsEncryptData = new List<orderSensitiveInfo>();
						foreach (DataRow drGroup in group)
						{
							string strEOrderID = drGroup["EOrderID"].ToString();
							string retailOrderID = drGroup["RetailOrderID"].ToString();
							string strReceiverNameEncrypt = drGroup["ReceiverNameEncrypt"].ToString();
							string strReceiverMobileEncrypt = drGroup["ReceiverMobileEncrypt"].ToString();
							string strReceiverPhoneEncrypt = drGroup["ReceiverPhoneEncrypt"].ToString();
							string strReceiverAddressEncrypt = drGroup["ReceiverAddressEncrypt"].ToString();
							bool isManual = CommonExtend.ConvertService.ConvertToBool(drGroup["IsManual"]);
							bool isorderDecrypt = false;
							orderSensitiveInfo orderSensitiveInfo = new orderSensitiveInfo();
							// A field is queued only when its encrypted value is non-blank, the
							// caller's table has the matching column and IsEncryptData accepts it;
							// isorderDecrypt records whether anything was queued.
							if (!string.IsNullOrWhiteSpace(strReceiverNameEncrypt) && retailOrderData.Columns.Contains("ReceiverName") && AiKuCunSafeController.IsEncryptData(strReceiverNameEncrypt))
							{
								isorderDecrypt = true;
								orderSensitiveInfo.ReceiverName = strReceiverNameEncrypt;
							}
							if (!string.IsNullOrWhiteSpace(strReceiverMobileEncrypt) && retailOrderData.Columns.Contains("ReceiverMobile") && AiKuCunSafeController.IsEncryptData(strReceiverMobileEncrypt))
							{
								isorderDecrypt = true;
								orderSensitiveInfo.ReceiverMobile = strReceiverMobileEncrypt;
							}
							if (!string.IsNullOrWhiteSpace(strReceiverPhoneEncrypt) && retailOrderData.Columns.Contains("ReceiverPhone") && AiKuCunSafeController.IsEncryptData(strReceiverPhoneEncrypt))
							{
								isorderDecrypt = true;
								orderSensitiveInfo.ReceiverPhone = strReceiverPhoneEncrypt;
							}
							if (!string.IsNullOrWhiteSpace(strReceiverAddressEncrypt) && retailOrderData.Columns.Contains("ReceiverAddress") && AiKuCunSafeController.IsEncryptData(strReceiverAddressEncrypt))
							{
								isorderDecrypt = true;
								orderSensitiveInfo.ReceiverAddress = strReceiverAddressEncrypt;
							}
							if (isorderDecrypt)
							{
								// OrderNo carries RetailOrderID so SetReceiverInfo can match each
								// response back to its group row.
								orderSensitiveInfo.OrderNo = retailOrderID;
								// For EditSplit orders with an OldEOrderID, only the first
								// comma-separated old ID is used, e.g. "A,B" gives "A".
								if (UstomConvert.ToInt32(drGroup["OrderType"], 0) == (int)Enumre.EnumKS2OrderType.EditSplit && !string.IsNullOrEmpty(drGroup["OldEOrderID"]?.ToString()))
								{
									//当除了质保和补发 还存在变更类型订单时：因为变更类型的订单号会使用质保订单号 所以需要使用变更前的订单号进行解密
									strEOrderID = drGroup["OldEOrderID"].ToString().Split(',')[0];
								}
								// Empty entries are dropped, so "X,,Y" yields two candidate IDs.
								var eOrderIDArray = strEOrderID.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

								//当为用户修改的补发单时：因为修改之后的补发单号在爱库存不存在 所以需要使用首次订单号进行解密
								if (UstomConvert.ToBool(drGroup["IsManualUpdateReceiverInfo"], false))
								{
									// This path sends the request with EOrderID set to
									// RetailOrderID and skips the per-ID lookup below.
									orderSensitiveInfo.EOrderID = retailOrderID;
									lsEncryptData.Add(orderSensitiveInfo);
								}
								else
								{
									// Candidate IDs are tried in order until one yields a usable
									// ID. If none does, nothing is queued for this row even though
									// isorderDecrypt is true.
									foreach (var eOrderID in eOrderIDArray)
									{
										if (string.IsNullOrWhiteSpace(eOrderID)) continue;
										strEOrderID = eOrderID;
										//实际解密使用的平台订单号
										drGroup["EOrderID"] = eOrderID;
										// Single quotes are doubled before the ID is placed into
										// the filter text.
										string safeEOrderID = eOrderID.Replace("'", "''");
										// Reads one stored order with this platform ID, inside the
										// caller's transaction when db and conn are given.
										DataTable tableData = ((db != null && conn != null) ? Brineren.Tool.Tool.GetTableData(db, conn, trans, "KS2_RetailOrder", "TOP 1 *", " AND EOrderID='" + safeEOrderID + "' ", true) : Brineren.Tool.Tool.GetTableData("KS2_RetailOrder", "TOP 1 *", " AND EOrderID='" + safeEOrderID + "' ", true)).Tables[0];
										if (tableData != null && tableData.Rows.Count > 0)
										{
											//保质订单号可能与解密成功列表miss订单号相同，所以订单状态不为关闭，如下3行的判断
											if (CommonExtend.ConvertService.ConvertToInt(tableData.Rows[0]["OrderStatusID"]) == 9)
											{
												// A stored order with status 9 is passed over and
												// the next candidate ID is tried.
												continue;
											}
											// The stored order's encrypted fields replace those
											// taken from the group row; unlike the first pass,
											// they are not checked with IsEncryptData.
											strReceiverNameEncrypt = tableData.Rows[0]["ReceiverNameEncrypt"].ToString();
											strReceiverMobileEncrypt = tableData.Rows[0]["ReceiverMobileEncrypt"].ToString();
											strReceiverPhoneEncrypt = tableData.Rows[0]["ReceiverPhoneEncrypt"].ToString();
											strReceiverAddressEncrypt = tableData.Rows[0]["ReceiverAddressEncrypt"].ToString();
											var oldEOrderID = tableData.Rows[0]["OldEOrderID"].ToString();
											if (!string.IsNullOrEmpty(oldEOrderID))
											{
												// An OldEOrderID replaces the ID to send only when
												// it does not begin with O or H, compared
												// case-insensitively through ToUpper.
												if (!oldEOrderID.ToUpper().StartsWith("O") && !oldEOrderID.ToUpper().StartsWith("H"))
												{
													strEOrderID = oldEOrderID;
												}
											}
											if (!string.IsNullOrWhiteSpace(strReceiverNameEncrypt) && retailOrderData.Columns.Contains("ReceiverName"))
											{
												isorderDecrypt = true;
												orderSensitiveInfo.ReceiverName = strReceiverNameEncrypt;
											}
											if (!string.IsNullOrWhiteSpace(strReceiverMobileEncrypt) && retailOrderData.Columns.Contains("ReceiverMobile"))
											{
												isorderDecrypt = true;
												orderSensitiveInfo.ReceiverMobile = strReceiverMobileEncrypt;
											}
											if (!string.IsNullOrWhiteSpace(strReceiverPhoneEncrypt) && retailOrderData.Columns.Contains("ReceiverPhone"))
											{
												isorderDecrypt = true;
												orderSensitiveInfo.ReceiverPhone = strReceiverPhoneEncrypt;
											}
											if (!string.IsNullOrWhiteSpace(strReceiverAddressEncrypt) && retailOrderData.Columns.Contains("ReceiverAddress"))
											{
												isorderDecrypt = true;
												orderSensitiveInfo.ReceiverAddress = strReceiverAddressEncrypt;
											}
											// The request is queued only when the final ID does
											// not begin with O or H and the row is not marked
											// IsManual, and the first such candidate ends the
											// loop. Otherwise the same orderSensitiveInfo object
											// carries its fields into the next candidate.
											if (!(strEOrderID.ToUpper().StartsWith("O") || strEOrderID.ToUpper().StartsWith("H")) && !isManual)
											{
												orderSensitiveInfo.EOrderID = strEOrderID;
												lsEncryptData.Add(orderSensitiveInfo);
												break;
											}
										}
									}
								}
							}
							// A batch is sent once the list passes 20 entries, so each call
							// carries at most 21 requests. For example, the 21st queued row
							// triggers a call and the list restarts empty.
							if (lsEncryptData.Count > 20)
							{
								List<orderSensitiveInfo> orderDecryptValue = orderDecrypt.DecryptValue(lsEncryptData);
								AiKuCunSafeController.SetReceiverInfo(group, orderDecryptValue, "RetailOrderID");
								lsEncryptData.Clear();
							}
						}
						// Sends whatever remains of the shop's batch after its last row; a group
						// with nothing queued makes no call.
						if (lsEncryptData.Count > 0)
						{
							List<orderSensitiveInfo> orderDecryptValue = orderDecrypt.DecryptValue(lsEncryptData);
							AiKuCunSafeController.SetReceiverInfo(group, orderDecryptValue, "RetailOrderID");
						}
					}
				}
			}
			return dataTable;
		}

		/// <summary>
		/// Adds any missing encrypted and string-index columns first, so later writes cannot fail
		/// on a missing column. It then asks OrderDecrypt.SearchValue for index values of each
		/// row's plain receiver fields, using the shop settings in kSCustomerEx and the given
		/// orderChannel.
		/// </summary>
		public static void CalculateStringIndex(KSCustomerEx kSCustomerEx, string orderChannel, DataTable retailOrderData)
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
			OrderDecrypt orderDecrypt = new OrderDecrypt(kSCustomerEx);
			// Results land in a copy first, and only non-blank index values are merged into
			// retailOrderData, so existing index values are never overwritten with blanks.
			DataTable dataTable = retailOrderData.Copy();
			List<orderSensitiveInfo> list = new List<orderSensitiveInfo>();
			foreach (DataRow dataRow in dataTable.Rows)
			{
				orderSensitiveInfo orderSensitiveInfo = new orderSensitiveInfo();
				// Every row is queued whether or not it has receiver values, with OrderNo set to
				// RetailOrderID for matching the results.
				orderSensitiveInfo.OrderNo = dataRow["RetailOrderID"].ToString();
				if (dataTable.Columns.Contains("ReceiverName"))
				{
					orderSensitiveInfo.ReceiverName = dataRow["ReceiverName"].ToString();
				}
				if (dataTable.Columns.Contains("ReceiverMobile"))
				{
					orderSensitiveInfo.ReceiverMobile = dataRow["ReceiverMobile"].ToString();
				}
				if (dataTable.Columns.Contains("ReceiverPhone"))
				{
					orderSensitiveInfo.ReceiverPhone = dataRow["ReceiverPhone"].ToString();
				}
				if (dataTable.Columns.Contains("ReceiverAddress"))
				{
					orderSensitiveInfo.ReceiverAddress = dataRow["ReceiverAddress"].ToString();
				}
				list.Add(orderSensitiveInfo);
				// Uses the same batch rule as decryption: a call at 21 queued rows, then the
				// remainder after the loop.
				if (list.Count > 20)
				{
					List<orderSensitiveInfo> sensitiveInfo = orderDecrypt.SearchValue(orderChannel, list);
					AiKuCunSafeController.SetSearchInfo(dataTable, sensitiveInfo);
					list.Clear();
				}
			}
			if (list.Count > 0)
			{
				List<orderSensitiveInfo> sensitiveInfo = orderDecrypt.SearchValue(orderChannel, list);
				AiKuCunSafeController.SetSearchInfo(dataTable, sensitiveInfo);
			}
			foreach (DataRow dataRow2 in dataTable.Rows)
			{
				string strRetailOrderID = CommonExtend.ConvertService.ConvertToString(dataRow2["RetailOrderID"]);
				// Only the first original row with this RetailOrderID receives the values; later
				// rows sharing that ID keep theirs.
				DataRow dataRow3 = (from a in retailOrderData.AsEnumerable()
				where CommonExtend.ConvertService.ConvertToString(a["RetailOrderID"]) == strRetailOrderID
				select a).FirstOrDefault();
				if (dataRow3 != null)
				{
					if (!string.IsNullOrWhiteSpace(CommonExtend.ConvertService.ConvertToString(dataRow2["ReceiverNameStringIndex"])))
					{
						dataRow3["ReceiverNameStringIndex"] = dataRow2["ReceiverNameStringIndex"];
					}
					if (!string.IsNullOrWhiteSpace(CommonExtend.ConvertService.ConvertToString(dataRow2["ReceiverMobileStringIndex"])))
					{
						dataRow3["ReceiverMobileStringIndex"] = dataRow2["ReceiverMobileStringIndex"];
					}
					if (!string.IsNullOrWhiteSpace(CommonExtend.ConvertService.ConvertToString(dataRow2["ReceiverPhoneStringIndex"])))
					{
						dataRow3["ReceiverPhoneStringIndex"] = dataRow2["ReceiverPhoneStringIndex"];
					}
					if (!string.IsNullOrWhiteSpace(CommonExtend.ConvertService.ConvertToString(dataRow2["ReceiverAddressStringIndex"])))
					{
						dataRow3["ReceiverAddressStringIndex"] = dataRow2["ReceiverAddressStringIndex"];
					}
				}
			}
		}

		/// <summary>
		/// Writes each non-blank decrypted field onto every group row whose ColumnName value equals
		/// the response OrderNo after trimming. A missing response or a blank field leaves the
		/// row's current value in place. The group rows belong to the table DecryptReceiverInfo
		/// returns, so the writes appear there.
		/// </summary>
		private static void SetReceiverInfo(IGrouping<string, DataRow> groupOrder, List<orderSensitiveInfo> lsGetDecryptRsp, string ColumnName)
		{
			foreach (DataRow current in groupOrder)
			{
				string strOrderNo = current[ColumnName].ToString();
				// Find returns the first matching response, so if a batch holds duplicate OrderNo
				// entries, the earliest one wins.
				orderSensitiveInfo orderSensitiveInfo = lsGetDecryptRsp.Find(a => a.OrderNo.Trim() == strOrderNo.Trim());
				if (orderSensitiveInfo != null)
				{
					if (!string.IsNullOrWhiteSpace(orderSensitiveInfo.ReceiverAddress))
					{
						current["ReceiverAddress"] = orderSensitiveInfo.ReceiverAddress;
					}
					if (!string.IsNullOrWhiteSpace(orderSensitiveInfo.ReceiverName))
					{
						current["ReceiverName"] = orderSensitiveInfo.ReceiverName;
					}
					if (!string.IsNullOrWhiteSpace(orderSensitiveInfo.ReceiverPhone))
					{
						current["ReceiverPhone"] = orderSensitiveInfo.ReceiverPhone;
					}
					if (!string.IsNullOrWhiteSpace(orderSensitiveInfo.ReceiverMobile))
					{
						current["ReceiverMobile"] = orderSensitiveInfo.ReceiverMobile;
					}
				}
			}
		}

		/// <summary>
		/// Matches rows the same way as SetReceiverInfo but always on RetailOrderID. It stores
		/// returned values into the StringIndex columns, which CalculateStringIndex makes sure
		/// exist.
		/// </summary>
		internal static void SetSearchInfo(DataTable dtOrder, List<orderSensitiveInfo> lsGetDecryptRsp)
		{
			foreach (DataRow current in dtOrder.Rows)
			{
				string strEOrderID = current["RetailOrderID"].ToString();
				orderSensitiveInfo orderSensitiveInfo = lsGetDecryptRsp.Find(a => a.OrderNo.Trim() == strEOrderID.Trim());
				if (orderSensitiveInfo != null)
				{
					if (!string.IsNullOrWhiteSpace(orderSensitiveInfo.ReceiverAddress))
					{
						current["ReceiverAddressStringIndex"] = orderSensitiveInfo.ReceiverAddress;
					}
					if (!string.IsNullOrWhiteSpace(orderSensitiveInfo.ReceiverName))
					{
						current["ReceiverNameStringIndex"] = orderSensitiveInfo.ReceiverName;
					}
					if (!string.IsNullOrWhiteSpace(orderSensitiveInfo.ReceiverPhone))
					{
						current["ReceiverPhoneStringIndex"] = orderSensitiveInfo.ReceiverPhone;
					}
					if (!string.IsNullOrWhiteSpace(orderSensitiveInfo.ReceiverMobile))
					{
						current["ReceiverMobileStringIndex"] = orderSensitiveInfo.ReceiverMobile;
					}
				}
			}
		}

		/// <summary>
		/// Delegates to ApiEncryptClient, so DecryptReceiverInfo and outside callers share one test
		/// for whether a value is in encrypted form.
		/// </summary>
		public static bool IsEncryptData(string value)
		{
			return ApiEncryptClient.IsEncryptData(value);
		}
	}
}
