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
	public class AiKuCunSafeController
	{
		private static readonly int PlatformID = 30;

		public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress, Dictionary<string, object> para, Database db, DbConnection conn, DbTransaction trans)
		{
			if (retailOrderData.Columns.Contains("PlatformID"))
			{
                DataRow[] array = retailOrderData.Select("PlatformID='" + AiKuCunSafeController.PlatformID + "'");
				if (array.Length == 0)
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
					DataRow[] array2 = retailOrderData.Select("RetailOrderID='" + retailOrderID + "'");
					for (int i = 0; i < array2.Length; i++)
					{
						DataRow dataRow2 = array2[i];
						if (retailOrderData.Columns.Contains("ReceiverName"))
						{
							dataRow2["ReceiverName"] = dataRow["ReceiverName"];
						}
						if (retailOrderData.Columns.Contains("ReceiverMobile"))
						{
							dataRow2["ReceiverMobile"] = dataRow["ReceiverMobile"];
						}
						if (retailOrderData.Columns.Contains("ReceiverPhone"))
						{
							dataRow2["ReceiverPhone"] = dataRow["ReceiverPhone"];
						}
						if (retailOrderData.Columns.Contains("ReceiverAddress") && !notProcessAddress)
						{
							dataRow2["ReceiverAddress"] = dataRow["ReceiverAddress"];
						}
					}
				}
			}
		}

		public static DataTable DecryptReceiverInfo(DataTable retailOrderData, Dictionary<string, object> para, Database db, DbConnection conn, DbTransaction trans)
		{
			KS2_OrderSafeProcess kS2_OrderSafeProcess = new KS2_OrderSafeProcess();
			DataTable dataTable = new DataTable();
			dataTable = ((db != null && conn != null) ? kS2_OrderSafeProcess.GetOrderEncryptInfo(retailOrderData, db, conn, trans) : kS2_OrderSafeProcess.GetOrderEncryptInfo(retailOrderData));
			if (dataTable != null && dataTable.Rows.Count > 0)
			{
				EnumerableRowCollection<DataRow> source = dataTable.AsEnumerable();
				IEnumerable<IGrouping<string, DataRow>> enumerable = from a in source
				group a by CommonExtend.ConvertService.ConvertToString(a["KSCustomer_ID"]).Trim();
				foreach (IGrouping<string, DataRow> current in enumerable)
				{
					if (string.IsNullOrWhiteSpace(current.Key))
					{
						continue;
					}
					if (CommonExtend.ConvertService.ConvertToInt(current.First<DataRow>()["PlatformID"]) == AiKuCunSafeController.PlatformID)
					{
						DataRow apiInfo = kS2_OrderSafeProcess.GetApiInfo(current.Key);
						if (apiInfo == null)
						{
							throw new Exception("没有找到对应的店铺信息!");
						}
						string appKey = apiInfo["AppKey"].ToString();
						string appSecret = apiInfo["AppSecret"].ToString();
						string sellerNo = apiInfo["SellerNo"].ToString();
						OrderDecrypt orderDecrypt = new OrderDecrypt(appKey, appSecret, sellerNo);
						List<string> list = new List<string>();
						List<orderSensitiveInfo> list2 = new List<orderSensitiveInfo>();
						foreach (DataRow current2 in current)
						{
							string str = current2["EOrderID"].ToString();
							string retailOrderID = current2["RetailOrderID"].ToString();
							string item = current2["ReceiverNameEncrypt"].ToString();
							string item2 = current2["ReceiverMobileEncrypt"].ToString();
							string item3 = current2["ReceiverPhoneEncrypt"].ToString();
							string item4 = current2["ReceiverAddressEncrypt"].ToString();
							bool flag = CommonExtend.ConvertService.ConvertToBool(current2["IsManual"]);
							bool flag2 = false;
							orderSensitiveInfo orderSensitiveInfo = new orderSensitiveInfo();
							if (!string.IsNullOrWhiteSpace(item) && retailOrderData.Columns.Contains("ReceiverName") && AiKuCunSafeController.IsEncryptData(item))
							{
								flag2 = true;
								orderSensitiveInfo.ReceiverName = item;
							}
							if (!string.IsNullOrWhiteSpace(item2) && retailOrderData.Columns.Contains("ReceiverMobile") && AiKuCunSafeController.IsEncryptData(item2))
							{
								flag2 = true;
								orderSensitiveInfo.ReceiverMobile = item2;
							}
							if (!string.IsNullOrWhiteSpace(item3) && retailOrderData.Columns.Contains("ReceiverPhone") && AiKuCunSafeController.IsEncryptData(item3))
							{
								flag2 = true;
								orderSensitiveInfo.ReceiverPhone = item3;
							}
							if (!string.IsNullOrWhiteSpace(item4) && retailOrderData.Columns.Contains("ReceiverAddress") && AiKuCunSafeController.IsEncryptData(item4))
							{
								flag2 = true;
								orderSensitiveInfo.ReceiverAddress = item4;
							}
							if (flag2)
							{
								orderSensitiveInfo.OrderNo = retailOrderID;
								if (Torvoza.Brineren.Commons.UstomConvert.ToInt32<object>(current2["OrderType"], 0) == 1 && !string.IsNullOrEmpty(current2["OldEOrderID"]?.ToString()))
								{
									//当除了质保和补发 还存在变更类型订单时：因为变更类型的订单号会使用质保订单号 所以需要使用变更前的订单号进行解密
									str = current2["OldEOrderID"].ToString().Split(',')[0];
								}
								var eOrderIDArray = str.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

								//当为用户修改的补发单时：因为修改之后的补发单号在爱库存不存在 所以需要使用首次订单号进行解密
								if (Torvoza.Brineren.Commons.UstomConvert.ToBool<object>(current2["IsManualUpdateReceiverInfo"], false))
								{
									orderSensitiveInfo.EOrderID = retailOrderID;
									list2.Add(orderSensitiveInfo);
								}
								else
								{
									foreach (var eOrderID in eOrderIDArray)
									{
										if (string.IsNullOrWhiteSpace(eOrderID)) continue;
										str = eOrderID;
										//实际解密使用的平台订单号
										current2["EOrderID"] = eOrderID;
										string safeEOrderID = eOrderID.Replace("'", "''");
										DataTable tableData = ((db != null && conn != null) ? Brineren.Tool.Tool.GetTableData(db, conn, trans, "KS2_RetailOrder", "TOP 1 *", " AND EOrderID='" + safeEOrderID + "' ", true) : Brineren.Tool.Tool.GetTableData("KS2_RetailOrder", "TOP 1 *", " AND EOrderID='" + safeEOrderID + "' ", true)).Tables[0];
										if (tableData != null && tableData.Rows.Count > 0)
										{
											//保质订单号可能与解密成功列表miss订单号相同，所以订单状态不为关闭，如下3行的判断
											if (CommonExtend.ConvertService.ConvertToInt(tableData.Rows[0]["OrderStatusID"]) == 9)
											{
												continue;
											}
											item = tableData.Rows[0]["ReceiverNameEncrypt"].ToString();
											item2 = tableData.Rows[0]["ReceiverMobileEncrypt"].ToString();
											item3 = tableData.Rows[0]["ReceiverPhoneEncrypt"].ToString();
											item4 = tableData.Rows[0]["ReceiverAddressEncrypt"].ToString();
											var oldEOrderID = tableData.Rows[0]["OldEOrderID"].ToString();
											if (!string.IsNullOrEmpty(oldEOrderID))
											{
												if (!oldEOrderID.ToUpper().StartsWith("O") && !oldEOrderID.ToUpper().StartsWith("H"))
												{
													str = oldEOrderID;
												}
											}
											if (!string.IsNullOrWhiteSpace(item) && retailOrderData.Columns.Contains("ReceiverName"))
											{
												flag2 = true;
												orderSensitiveInfo.ReceiverName = item;
											}
											if (!string.IsNullOrWhiteSpace(item2) && retailOrderData.Columns.Contains("ReceiverMobile"))
											{
												flag2 = true;
												orderSensitiveInfo.ReceiverMobile = item2;
											}
											if (!string.IsNullOrWhiteSpace(item3) && retailOrderData.Columns.Contains("ReceiverPhone"))
											{
												flag2 = true;
												orderSensitiveInfo.ReceiverPhone = item3;
											}
											if (!string.IsNullOrWhiteSpace(item4) && retailOrderData.Columns.Contains("ReceiverAddress"))
											{
												flag2 = true;
												orderSensitiveInfo.ReceiverAddress = item4;
											}
											if (!(str.ToUpper().StartsWith("O") || str.ToUpper().StartsWith("H")) && !flag)
											{
												orderSensitiveInfo.EOrderID = str;
												list2.Add(orderSensitiveInfo);
												break;
											}
										}
									}
								}
							}
							if (list2.Count > 20)
							{
								List<orderSensitiveInfo> orderDecryptValue = orderDecrypt.DecryptValue(list2);
								AiKuCunSafeController.SetReceiverInfo(current, orderDecryptValue, "RetailOrderID");
								list2.Clear();
							}
						}
						if (list2.Count > 0)
						{
							List<orderSensitiveInfo> orderDecryptValue2 = orderDecrypt.DecryptValue(list2);
							AiKuCunSafeController.SetReceiverInfo(current, orderDecryptValue2, "RetailOrderID");
						}
					}
				}
			}
			return dataTable;
		}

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
			DataTable dataTable = retailOrderData.Copy();
			List<orderSensitiveInfo> list = new List<orderSensitiveInfo>();
			foreach (DataRow dataRow in dataTable.Rows)
			{
				orderSensitiveInfo orderSensitiveInfo = new orderSensitiveInfo();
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
				if (list.Count > 20)
				{
					List<orderSensitiveInfo> sensitiveInfo = orderDecrypt.SearchValue(orderChannel, list);
					AiKuCunSafeController.SetSearchInfo(dataTable, sensitiveInfo);
					list.Clear();
				}
			}
			if (list.Count > 0)
			{
				List<orderSensitiveInfo> sensitiveInfo2 = orderDecrypt.SearchValue(orderChannel, list);
				AiKuCunSafeController.SetSearchInfo(dataTable, sensitiveInfo2);
			}
			foreach (DataRow dataRow2 in dataTable.Rows)
			{
				string strRetailOrderID = CommonExtend.ConvertService.ConvertToString(dataRow2["RetailOrderID"]);
				DataRow dataRow3 = (from a in retailOrderData.AsEnumerable()
				where CommonExtend.ConvertService.ConvertToString(a["RetailOrderID"]) == strRetailOrderID
				select a).FirstOrDefault<DataRow>();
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

		private static void SetReceiverInfo(IGrouping<string, DataRow> groupOrder, List<orderSensitiveInfo> lsGetDecryptRsp, string ColumnName)
		{
			foreach (DataRow current in groupOrder)
			{
				string strOrderNo = current[ColumnName].ToString();
				orderSensitiveInfo orderSensitiveInfo = lsGetDecryptRsp.Find((orderSensitiveInfo a) => a.OrderNo.Trim() == strOrderNo.Trim());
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

		internal static void SetSearchInfo(DataTable dtOrder, List<orderSensitiveInfo> lsGetDecryptRsp)
		{
			foreach (DataRow current in dtOrder.Rows)
			{
				string strEOrderID = current["RetailOrderID"].ToString();
				orderSensitiveInfo orderSensitiveInfo = lsGetDecryptRsp.Find((orderSensitiveInfo a) => a.OrderNo.Trim() == strEOrderID.Trim());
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

		public static bool IsEncryptData(string value)
		{
			return ApiEncryptClient.IsEncryptData(value);
		}
	}
}
