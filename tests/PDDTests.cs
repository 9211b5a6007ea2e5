/*
 * Covers PDDSafeController's receiver encryption and decryption, its parsing of ciphertext
 * strings, and DoSendWms, which pushes orders to the warehouse through ARKControl. Store encrypts
 * a Receiver.Order table with the controller and saves the ciphertext and indexes as a platform-29
 * KS2_RetailOrder row with state, city and district. It returns the encrypted row so later
 * assertions can compare against it. DoSendWms tests need a SystemCustomerID option, made by
 * SystemCustomer. They read results back from ARKControl.AcceptedRequests and KS2_SendOrderIndex
 * and capture log text with Logged. The Receiver helper class at the end supplies fields, plain
 * values, shops and orders shared across marketplace tests.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using Brineren.Safe.Api.PDD;
using CommonExtend;
using StandIn;
using Torvoza.Brineren.Api.PDDARK;
using Xunit;

namespace Brineren.Safe.Controller.Tests
{
    public class PDDTests
    {
        /// <summary>
        /// Both arrays follow the same order, so Plain[3] is the address.
        /// </summary>
        private static readonly string[] Fields = Receiver.Fields, Plain = Receiver.Plain;
        /// <summary>
        /// A 44-character base64 body used as the cipher part of hand-built ciphertext.
        /// </summary>
        private const string Base64Of44 = "QUJDREVGR0hJSktMTU5PUFFSU1RVVldYWVphYmNkZWZn";
        /// <summary>
        /// A short base64 value used as the index part of hand-built ciphertext.
        /// </summary>
        private const string Index = "aW5kZXg=";

        /// <summary>
        /// PDDSafeController reads an option from the default database when its class loads
        /// </summary>
        public PDDTests()
        {
            // xUnit builds a new instance for every test, so this touches TestDb.Db before each
            // test body, and therefore before PDDSafeController is first used.
            Assert.NotNull(TestDb.Db);
        }

        /// <summary>
        /// Stores a PDD order whose receiver details the controller encrypted; gives the encrypted row
        /// </summary>
        private static DataRow Store(string shop, string eOrderID, string oldEOrderID, params string[] receiver)
        {
            DataTable table = Receiver.Order(receiver);
            // The controller encrypts the row in place, so the columns read below hold its
            // ciphertext and string indexes.
            PDDSafeController.EncryptReceiverInfo("pdd-session", table);
            DataRow r = table.Rows[0];
            TestDb.Insert("KS2_RetailOrder", new
            {
                RetailOrderID = r["RetailOrderID"], EOrderID = eOrderID, OldEOrderID = oldEOrderID, KSCustomer_ID = shop, PlatformID = 29,
                Warehouse_No = "WH1", ReceiverState = "浙江省", ReceiverCity = "杭州市", ReceiverDistrict = "西湖区",
                ReceiverNameEncrypt = r["ReceiverNameEncrypt"], ReceiverMobileEncrypt = r["ReceiverMobileEncrypt"],
                ReceiverPhoneEncrypt = r["ReceiverPhoneEncrypt"], ReceiverAddressEncrypt = r["ReceiverAddressEncrypt"],
                ReceiverNameStringIndex = r["ReceiverNameStringIndex"], ReceiverMobileStringIndex = r["ReceiverMobileStringIndex"],
                ReceiverPhoneStringIndex = r["ReceiverPhoneStringIndex"],
                ReceiverAddressStringIndex = PDDSafeController.GetIndexData(r["ReceiverAddressEncrypt"].ToString(), 0)
            });
            return r;
        }

        private static string SystemCustomer()
        {
            // When the global option reads empty, it is created with a fixed customer.
            if (Brineren.Tool.Tool.GetOptionsData("SystemCustomerID") == string.Empty)
            {
                TestDb.Insert("KS2_Options", new { Key = "SystemCustomerID", Data = "SYS-PDD" });
            }
            // Reads the option again so the value returned is the one the controller sees.
            return Brineren.Tool.Tool.GetOptionsData("SystemCustomerID");
        }

        private static WmsOrderSendRequest.Wms_order_send_request[] Sent(string retailOrderID)
        {
            // Accepted requests are matched to an order through delivery_order_code, which holds
            // the RetailOrderID.
            return ARKControl.AcceptedRequests.Select(r => r.wms_order_send_request).Where(r => r.delivery_order_code == retailOrderID).ToArray();
        }

        private static int SavedIndexes(string retailOrderID)
        {
            return TestDb.Query("SELECT * FROM KS2_SendOrderIndex WHERE RetailOrderID=@p0", retailOrderID).Rows.Count;
        }

        /// <summary>
        /// What the action appends to today's log
        /// </summary>
        private static string Logged(Action action)
        {
            // The log's size before the action. A missing file counts as 0, so the whole file is
            // returned when the action creates it.
            long before = File.Exists(Log.LogFilePath) ? new FileInfo(Log.LogFilePath).Length : 0;
            action();
            byte[] all = File.ReadAllBytes(Log.LogFilePath);
            // Decodes only the bytes appended after that offset.
            return Encoding.UTF8.GetString(all, (int)before, all.Length - (int)before);
        }

        [Fact]
        public void DecryptDataTableReceiverInfoRestoresStoredReceiverDetails()
        {
            string id = Store(Receiver.Shop("pdd-session"), TestDb.NewId(), null, Plain)["RetailOrderID"].ToString();
            DataTable table = TestDb.Orders(Fields, id);

            PDDSafeController.DecryptDataTableReceiverInfo(table, false, null, null, null);

            // The row reads RetailOrderID followed by the four plain values.
            Assert.Equal(new object[] { id }.Concat(Plain), table.Rows[0].ItemArray);
        }

        [Fact]
        public void EncryptReceiverInfoReplacesPlaintextWithCiphertextAndSearchIndexes()
        {
            DataTable table = Receiver.Order(Plain);

            PDDSafeController.EncryptReceiverInfo("pdd-session", table);

            DataRow row = table.Rows[0];
            // Every plain column is cleared after encryption.
            Assert.All(Fields, f => Assert.Equal(DBNull.Value, row[f]));
            Assert.All(Fields, f => Assert.True(PDDSafeController.isEncryptData(row[f + "Encrypt"].ToString())));
            // The first three fields have StringIndex columns equal to the index StandInCipher
            // gives for each plain value under "PDD".
            Assert.Equal(Plain.Take(3).Select(p => StandInCipher.Index("PDD", p)), Fields.Take(3).Select(f => row[f + "StringIndex"]));
            // The address index is not a column here; it is read out of the address ciphertext.
            Assert.Equal(StandInCipher.Index("PDD", Plain[3]), PDDSafeController.GetIndexData(row["ReceiverAddressEncrypt"].ToString(), 0));
        }

        [Fact]
        public void EncryptReceiverInfoSendsOrdersInBatchesOfTwenty()
        {
            // 45 orders split into batches of 20, 20 and 5.
            string[] ids = Enumerable.Range(0, 45).Select(i => TestDb.NewId("R")).ToArray();
            DataTable table = TestDb.Orders(new[] { "ReceiverName" }, ids);
            foreach (DataRow row in table.Rows)
            {
                row["ReceiverName"] = "收件人" + row["RetailOrderID"];
            }
            // EncryptBatches is shared across tests, so its count before the call lets Skip keep
            // only this call's batches.
            int calls = OrderDecrypt.EncryptBatches.Count;

            PDDSafeController.EncryptReceiverInfo("pdd-session", table);

            Assert.Equal(new[] { 20, 20, 5 }, OrderDecrypt.EncryptBatches.Skip(calls));
            // Each row's name index matches its own plain name, so no batch was matched to the
            // wrong rows.
            Assert.All(table.AsEnumerable(), r => Assert.Equal(StandInCipher.Index("PDD", "收件人" + r["RetailOrderID"]), r["ReceiverNameStringIndex"]));
        }

        [Fact]
        public void CiphertextIsToldAndTakenApart()
        {
            // A "~" form with the cipher first and the index second, ending "~1~~".
            string data = "~" + Base64Of44 + "~" + Index + "~1~~";

            Assert.True(PDDSafeController.isEncryptData(data));
            Assert.False(PDDSafeController.isEncryptData(Plain[3]));
            // In mode 1 the index of this form is the second field.
            Assert.Equal(Index, PDDSafeController.GetIndexData(data, 1));
            Assert.Equal(Base64Of44, PDDSafeController.GetEncryptData(data, 1));
            // In mode 0 GetEncryptData returns the second field, the same text GetIndexData
            // returns in mode 1.
            Assert.Equal(Index, PDDSafeController.GetEncryptData(data, 0));
        }

        [Theory]
        [InlineData("#" + Index + "#" + Base64Of44 + "#1##", true, "#" + Index + "#")]
        [InlineData("#" + Base64Of44 + "#1#", true, "")]
        [InlineData("~" + Base64Of44 + "~1~", true, "")]
        [InlineData("#" + Base64Of44 + "#" + Index + "#1#", false, "")]
        [InlineData("~" + Index + "~" + Base64Of44 + "~1~~", false, "")]
        [InlineData("#" + Base64Of44 + "#" + Index + "#1##", false, "")]
        [InlineData("#" + Index + "#" + Base64Of44 + "#x##", false, "")]
        [InlineData("@" + Base64Of44 + "@1@", false, "")]
        public void OtherCiphertextFormsAreToldAndIndexed(string data, bool encrypted, string index)
        {
            Assert.Equal(encrypted, PDDSafeController.isEncryptData(data));
            Assert.Equal(index, PDDSafeController.GetIndexData(data, 0));
        }

        [Fact]
        public void DoSendWmsSendsEachOrderAndSavesItsIndexes()
        {
            // The customer is read first so the assertions can compare customerId against it.
            string customer = SystemCustomer();
            string eOrderID = TestDb.NewId();
            // The shop's session key "pdd-token" is what the requests must carry as token.
            DataRow order = Store(Receiver.Shop("pdd-token"), eOrderID, null, Plain);
            string id = order["RetailOrderID"].ToString();
            TestDb.Db.ExecuteNonQuery(null, null, "UPDATE KS2_RetailOrder SET PaymentAmount=@p0 WHERE RetailOrderID=@p1", 99.90m, id);
            // Whole prices outnumber fractions: a reader of SQLite types a column from its most common values
            TestDb.Insert("KS2_RetailOrderGoods", new { RetailOrderID = id, BarCode = "B001", Quantity = 2, DiscountPrice = 9 });
            TestDb.Insert("KS2_RetailOrderGoods", new { RetailOrderID = id, BarCode = "B002", Quantity = 2, DiscountPrice = 30.00m });
            TestDb.Insert("KS2_RetailOrderGoods", new { RetailOrderID = id, BarCode = "B003", Quantity = 1, DiscountPrice = 12.50m });
            DataTable table = TestDb.Orders(new string[0], id);

            // Three calls with no connection, a connection, and a connection plus transaction each
            // send once and save once. That gives the 3 requests and 3 index rows asserted below.
            PDDSafeController.DoSendWms(table);
            using (DbConnection conn = TestDb.Db.OpenConnection())
            {
                PDDSafeController.DoSendWms(table, TestDb.Db, conn);
                // As a host calls it: inside a transaction begun on its own connection
                using (DbTransaction trans = conn.BeginTransaction())
                {
                    PDDSafeController.DoSendWms(table, TestDb.Db, conn, trans);
                    trans.Commit();
                }
            }

            var sent = Sent(id);
            Assert.Equal(3, sent.Length);
            Assert.All(sent, r =>
            {
                // Every request carries the platform order number, warehouse type "2", the shop's
                // session key as token, and the system customer.
                Assert.Equal((eOrderID, "2", "pdd-token", customer, 99), (r.source_order_code, r.warehouse_type, r.token, r.customerId, r.total_amount));
                // The receiver is sent as the stored ciphertext, not plain text, together with the
                // stored province, city and district.
                Assert.Equal(new[] { order["ReceiverNameEncrypt"], order["ReceiverMobileEncrypt"], order["ReceiverPhoneEncrypt"], order["ReceiverAddressEncrypt"], "浙江省", "杭州市", "西湖区" },
                    new object[] { r.receiverInfo.name, r.receiverInfo.mobile, r.receiverInfo.phone, r.receiverInfo.address.detail, r.receiverInfo.address.province, r.receiverInfo.address.city, r.receiverInfo.address.district });
                // discount_amount arrives as a string, so it is parsed with the invariant culture
                // before comparing prices.
                Assert.Equal(new[] { ("B001", 2, 9m), ("B002", 2, 30m), ("B003", 1, 12.5m) },
                    r.order_line_list.Select(l => (l.item_id, l.item_quantity, decimal.Parse(l.discount_amount, System.Globalization.CultureInfo.InvariantCulture))));
            });
            DataTable saved = TestDb.Query("SELECT ReceiverName, ReceiverMobile, ReceiverPhone, ReceiverAddress FROM KS2_SendOrderIndex WHERE RetailOrderID=@p0", id);
            Assert.Equal(3, saved.Rows.Count);
            // The saved address index equals the one Store derived from the address ciphertext.
            Assert.Equal(new[] { order["ReceiverNameStringIndex"], order["ReceiverMobileStringIndex"], order["ReceiverPhoneStringIndex"], StandInCipher.Index("PDD", Plain[3]) },
                saved.Rows[1].ItemArray);
        }

        [Fact]
        public void DoSendWmsWithoutSystemCustomerLogsAndSendsNothing()
        {
            // The current customer is kept so the finally block can put it back.
            string customer = SystemCustomer();
            string id = Store(Receiver.Shop("pdd-session"), TestDb.NewId(), null, Plain)["RetailOrderID"].ToString();
            const string where = " FROM KS2_Options WHERE [Key]='SystemCustomerID' AND KSCustomer_ID IS NULL";
            // Removes only the global option, the row whose KSCustomer_ID is NULL.
            TestDb.Db.ExecuteNonQuery(null, null, "DELETE" + where);
            try
            {
                string log = Logged(() => PDDSafeController.DoSendWms(TestDb.Orders(new string[0], id)));

                Assert.Contains("[PDD推送WMS] 未设置公司编号", log);
                Assert.Empty(Sent(id));
                // With no company number, nothing is sent and no index rows are saved.
                Assert.Equal(0, SavedIndexes(id));
            }
            finally
            {
                // Restores the same value, so later tests read the customer they expect.
                TestDb.Insert("KS2_Options", new { Key = "SystemCustomerID", Data = customer });
            }
        }

        [Fact]
        public void DoSendWmsTakesTheFirstStoredSubOrderOfACombinedOrder()
        {
            SystemCustomer();
            string shop = Receiver.Shop("pdd-session");
            // missing names an order that is never stored; subOrder is stored.
            string missing = TestDb.NewId(), subOrder = TestDb.NewId();
            DataRow sub = Store(shop, subOrder, null, "李四", "13900000002", "0571-66668888", "浙江省杭州市天目山路 9 号");
            // The combined order lists missing before subOrder in OldEOrderID.
            string id = Store(shop, TestDb.NewId(), missing + "," + subOrder, Plain)["RetailOrderID"].ToString();

            PDDSafeController.DoSendWms(TestDb.Orders(new string[0], id));

            var r = Sent(id).Single();
            // The first listed sub-order has no stored row, so the request uses subOrder's number
            // and its stored ciphertext.
            Assert.Equal(subOrder, r.source_order_code);
            Assert.Equal(new[] { sub["ReceiverNameEncrypt"], sub["ReceiverMobileEncrypt"], sub["ReceiverPhoneEncrypt"], sub["ReceiverAddressEncrypt"] },
                new object[] { r.receiverInfo.name, r.receiverInfo.mobile, r.receiverInfo.phone, r.receiverInfo.address.detail });
        }

        [Fact]
        public void DoSendWmsLogsARefusedOrderWithoutItsTokenAndStillSavesItsIndexes()
        {
            string customer = SystemCustomer();
            // An empty session key leaves the request without a token.
            string id = Store(Receiver.Shop(""), TestDb.NewId(), null, Plain)["RetailOrderID"].ToString();

            string log = Logged(() => PDDSafeController.DoSendWms(TestDb.Orders(new string[0], id)));

            // The refusal is logged with the system customer.
            Assert.Contains("[PDD推送WMS失败] token and delivery_order_code are required, SystemCustomerID:" + customer, log);
            // The request JSON is logged too, naming the order and showing "token":null.
            Assert.Contains("\"delivery_order_code\":\"" + id + "\"", log);
            Assert.Contains("\"token\":null", log);
            Assert.Empty(Sent(id));
            // Nothing is accepted, yet one index row is still saved for the order.
            Assert.Equal(1, SavedIndexes(id));
        }
    }

    /// <summary>
    /// Receiver details, shops and orders the marketplace tests share
    /// </summary>
    internal static class Receiver
    {
        /// <summary>
        /// Same order as Plain, and the column order of Order's table after RetailOrderID.
        /// </summary>
        public static readonly string[] Fields = { "ReceiverName", "ReceiverMobile", "ReceiverPhone", "ReceiverAddress" };
        /// <summary>
        /// Index 3 is the address; other tests use Plain[3] for that.
        /// </summary>
        public static readonly string[] Plain = { "张三", "13800000001", "0571-88886666", "浙江省杭州市文三路 18 号" };

        public static string Shop(string sessionKey)
        {
            string id = TestDb.NewId("S");
            // SellerNo is built from the shop id so each shop has its own seller number.
            TestDb.Insert("KSCustomerEx", new { KSCustomer_ID = id, AppKey = "app", AppSecret = "secret", SellerNo = "店铺" + id, SessionKey = sessionKey });
            return id;
        }

        /// <summary>
        /// A caller's table with one new order holding these receiver details
        /// </summary>
        public static DataTable Order(string[] receiver)
        {
            // A single new order whose table has RetailOrderID first, then Fields.
            DataTable table = TestDb.Orders(Fields, TestDb.NewId("R"));
            // Keeps the RetailOrderID at position 0 and lays the receiver values after it, so they
            // must come in Fields order.
            table.Rows[0].ItemArray = new object[] { table.Rows[0][0] }.Concat(receiver).ToArray();
            return table;
        }

        /// <summary>
        /// Stores an order holding only the platform's ciphertext of Plain
        /// </summary>
        public static string Store(string shop, string eOrderID, int platformID, Func<string, string> encrypt, bool isManual = false, bool isManualUpdateReceiverInfo = false)
        {
            // Only the ciphertext columns are filled; the encrypt function decides the platform's
            // format for each plain value.
            string id = TestDb.NewId("R");
            TestDb.Insert("KS2_RetailOrder", new
            {
                RetailOrderID = id, EOrderID = eOrderID, KSCustomer_ID = shop, PlatformID = platformID, IsManual = isManual, IsManualUpdateReceiverInfo = isManualUpdateReceiverInfo,
                ReceiverNameEncrypt = encrypt(Plain[0]), ReceiverMobileEncrypt = encrypt(Plain[1]),
                ReceiverPhoneEncrypt = encrypt(Plain[2]), ReceiverAddressEncrypt = encrypt(Plain[3])
            });
            return id;
        }
    }
}
