/*
 * Checks TaoBaoSafeController using TestDb and recorded platform stores. Field ciphertext comes
 * from SecurityClient with "simple" or "phone" types. Trades sit in OrderDecrypt.Trades keyed by
 * numeric tid, each with an OAID and plain receiver, and third-party OMS orders sit in the central
 * OrderDecrypt.OmsOrders. Order stores a platform-1 order whose only ciphertext is a fixed name
 * value, so a field-decrypted row can be told apart from one filled by a trade lookup. The tests
 * cover restoring receiver and buyer fields, encryption, OAID lookups and retries, OMS orders,
 * session keys that are blank or "1" or expired, and saving secret numbers with their scene.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Brineren.Entity;
using Brineren.Safe.Api.TaoBao;
using CommonExtend;
using Top.Api.Security;
using Xunit;
using CentralDecrypt = Brineren.Safe.Api.Central.OrderDecrypt;

namespace Brineren.Safe.Controller.Tests
{
    public class TaoBaoTests
    {
        /// <summary>
        /// TestDb.Orders adds RetailOrderID first, so restored rows read RetailOrderID, PlatformID,
        /// four receiver and three buyer fields.
        /// </summary>
        private static readonly string[] _columns = { "PlatformID", "ReceiverName", "ReceiverMobile", "ReceiverPhone", "ReceiverAddress", "BuyerNo", "BuyerAlipayNo", "BuyerEmail" };

        /// <summary>
        /// A Taobao shop; its session key counts as valid while SessionKeyOverdue + 80 days is after now
        /// </summary>
        private static string Shop(string sessionKey = "tb-session", int overdueDaysAgo = 0)
        {
            string shop = TestDb.NewId("TBS");
            // SessionKeyOverdue is now minus overdueDaysAgo. With 81 days, overdue + 80 days falls
            // one day before now, so the key has expired.
            TestDb.Insert("KSCustomerEx", new { KSCustomer_ID = shop, SellerNo = "tb-seller", SessionKey = sessionKey, SessionKeyOverdue = DateTime.Now.AddDays(-overdueDaysAgo) });
            return shop;
        }

        /// <summary>
        /// A Taobao order with its receiver name as "simple" ciphertext
        /// </summary>
        private static void Order(string shop, string id, string eOrderId, string oaid = null, int orderStatusId = 0)
        {
            // The name ciphertext holds a fixed marker, which is what field decryption restores. A
            // mobile is never stored, so it stays DBNull unless a trade fills it.
            TestDb.Insert("KS2_RetailOrder", new { RetailOrderID = id, EOrderID = eOrderId, KSCustomer_ID = shop, PlatformID = 1, OrderStatusID = orderStatusId, oaid, ReceiverNameEncrypt = SecurityClient.Encrypt("字段姓名", "simple") });
        }

        /// <summary>
        /// A trade in the platform's store, with its OAID and plain receiver details
        /// </summary>
        private static long Trade(string oaid, string name, string mobile)
        {
            // The tid is a fresh numeric id; Order stores it as the order's EOrderID so the trade
            // is found by it.
            long tid = long.Parse(TestDb.NewId());
            // The status marks a trade awaiting shipment, and the address carries the tid so each
            // trade's details differ.
            OrderDecrypt.Trades[tid] = new Trade { Status = "WAIT_SELLER_SEND_GOODS", Receiver = new orderSensitiveInfo { OAID = oaid, ReceiverName = name, ReceiverMobile = mobile, ReceiverAddress = "杭州市余杭区 " + tid } };
            return tid;
        }

        private static DataTable Caller(params string[] ids)
        {
            DataTable table = TestDb.Orders(_columns, ids);
            foreach (DataRow row in table.Rows)
            {
                row["PlatformID"] = "1";
            }
            return table;
        }

        private static DataRow Row(DataTable table, string id)
        {
            // Rows are found by RetailOrderID, since the result's row order is not relied on.
            return table.Select("RetailOrderID='" + id + "'").Single();
        }

        [Fact]
        public void EncryptedReceiverAndBuyerFieldsAreRestoredOntoTheCallersRows()
        {
            string shop = Shop();
            string id = TestDb.NewId("TB");
            // Each field uses the SecurityClient type that matches it: "phone" for the mobile,
            // "simple" for the rest, including the three buyer fields.
            TestDb.Insert("KS2_RetailOrder", new
            {
                RetailOrderID = id, EOrderID = TestDb.NewId(), KSCustomer_ID = shop, PlatformID = 1,
                ReceiverNameEncrypt = SecurityClient.Encrypt("张三", "simple"), ReceiverMobileEncrypt = SecurityClient.Encrypt("13800000001", "phone"),
                ReceiverPhoneEncrypt = SecurityClient.Encrypt("0571-88886666", "simple"), ReceiverAddressEncrypt = SecurityClient.Encrypt("杭州市西湖区 1 号", "simple"),
                BuyerNoEncrypt = SecurityClient.Encrypt("买家甲", "simple"), BuyerAlipayNoEncrypt = SecurityClient.Encrypt("alipay@example.com", "simple"),
                BuyerEmailEncrypt = SecurityClient.Encrypt("buyer@example.com", "simple")
            });
            DataTable table = Caller(id);

            // The four-argument overload with no database objects.
            TaoBaoSafeController.DecryptDataTableReceiverInfo(table, false, null, null);

            Assert.Equal(new object[] { id, "1", "张三", "13800000001", "0571-88886666", "杭州市西湖区 1 号", "买家甲", "alipay@example.com", "buyer@example.com" }, table.Rows[0].ItemArray);
        }

        [Fact]
        public void EncryptReceiverInfoReplacesPlaintextWithCiphertextAndIndex()
        {
            DataTable table = TestDb.Orders(new[] { "ReceiverName", "ReceiverMobile", "ReceiverAddress", "BuyerNo" }, "TB-E1");
            // RetailOrderID "TB-E1" followed by the four plain values in column order.
            table.Rows[0].ItemArray = new object[] { "TB-E1", "李四", "13900000002", "杭州市滨江区 2 号", "买家乙" };

            TaoBaoSafeController.EncryptReceiverInfo("tb-session", table);

            DataRow row = table.Rows[0];
            // Every plain column is cleared after encryption.
            Assert.Equal(new object[] { DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value }, new[] { row["ReceiverName"], row["ReceiverMobile"], row["ReceiverAddress"], row["BuyerNo"] });
            // Each ciphertext decrypts back with the type that matches its field.
            Assert.Equal(new[] { "李四", "13900000002", "杭州市滨江区 2 号", "买家乙" }, new[]
            {
                SecurityClient.Decrypt((string)row["ReceiverNameEncrypt"], "simple"), SecurityClient.Decrypt((string)row["ReceiverMobileEncrypt"], "phone"),
                SecurityClient.Decrypt((string)row["ReceiverAddressEncrypt"], "simple"), SecurityClient.Decrypt((string)row["BuyerNoEncrypt"], "simple")
            });
            // Each StringIndex column holds the same text as its ciphertext.
            Assert.Equal(new[] { row["ReceiverNameEncrypt"], row["ReceiverMobileEncrypt"], row["ReceiverAddressEncrypt"], row["BuyerNoEncrypt"] },
                new[] { row["ReceiverNameStringIndex"], row["ReceiverMobileStringIndex"], row["ReceiverAddressStringIndex"], row["BuyerNoStringIndex"] });
        }

        [Fact]
        public void OaidDecryptionLooksUpTradesAndRetriesErrorOrdersBeforeFieldDecryption()
        {
            string shop = Shop(), id = TestDb.NewId("TB");
            // In this order: an order whose number is not numeric, so no trade is looked up for it
            string zeroId = id + "-0", noOaid = id + "-1", staleOaid = id + "-2", unknown = id + "-3";
            // zeroId's EOrderID starts with "E", and its OAID has no trade.
            Order(shop, zeroId, "E" + TestDb.NewId(), "unknown-" + zeroId);
            // noOaid has no OAID, but a trade exists under its EOrderID.
            Order(shop, noOaid, Trade("oaid-" + noOaid, "收件人甲", "13800000011").ToString());
            // staleOaid stores an OAID that differs from its trade's OAID.
            Order(shop, staleOaid, Trade("oaid-" + staleOaid, "收件人乙", "13800000012").ToString(), "stale-" + staleOaid);
            // unknown has a numeric EOrderID with no trade behind it.
            Order(shop, unknown, TestDb.NewId(), "unknown-" + unknown);

            DataTable result = TaoBaoSafeController.DecryptReceiverInfo(TestDb.Orders(new string[0], zeroId, noOaid, staleOaid, unknown), null, null, null);

            // Without a stored OAID, the receiver still comes from the trade found by order
            // number.
            Assert.Equal(new object[] { "收件人甲", "13800000011" }, new[] { Row(result, noOaid)["ReceiverName"], Row(result, noOaid)["ReceiverMobile"] });
            // A stale OAID is retried, and the receiver is taken from the trade.
            Assert.Equal(new object[] { "收件人乙", "13800000012" }, new[] { Row(result, staleOaid)["ReceiverName"], Row(result, staleOaid)["ReceiverMobile"] });
            // With no trade, field decryption gives the marker name, and the mobile stays DBNull.
            Assert.Equal(new object[] { "字段姓名", DBNull.Value }, new[] { Row(result, unknown)["ReceiverName"], Row(result, unknown)["ReceiverMobile"] });
        }

        [Fact]
        public void AFullBatchOfTwentyRetriesEveryErrorOrderPastAManuallyEditedSplitOrder()
        {
            string shop = Shop(), id = TestDb.NewId("TB");
            // Twenty ids fill one batch; the two-digit suffix keeps them distinct.
            string[] ids = Enumerable.Range(0, 20).Select(i => id + "-" + i.ToString("00")).ToArray();
            // In this order: a split order whose receiver was edited by hand, an order with a stale OAID, and 18 without trades
            TestDb.Insert("KS2_RetailOrder", new { RetailOrderID = ids[0], EOrderID = TestDb.NewId(), KSCustomer_ID = shop, PlatformID = 1, IsSplit = 1, IsManualUpdateReceiverInfo = 1, ReceiverNameEncrypt = SecurityClient.Encrypt("字段姓名", "simple") });
            Order(shop, ids[1], Trade("oaid-" + ids[1], "收件人乙", "13800000012").ToString(), "stale-" + ids[1]);
            foreach (string other in ids.Skip(2))
            {
                Order(shop, other, TestDb.NewId());
            }

            DataTable result = TaoBaoSafeController.DecryptReceiverInfo(TestDb.Orders(new string[0], ids), null, null, null);

            // The stale-OAID order is still restored from its trade, although a hand-edited split
            // order comes before it in the batch.
            Assert.Equal(new object[] { "收件人乙", "13800000012" }, new[] { Row(result, ids[1])["ReceiverName"], Row(result, ids[1])["ReceiverMobile"] });
            // The hand-edited order keeps the field-decrypted name and gets no mobile.
            Assert.Equal(new object[] { "字段姓名", DBNull.Value }, new[] { Row(result, ids[0])["ReceiverName"], Row(result, ids[0])["ReceiverMobile"] });
        }

        [Fact]
        public void ThirdPartyOmsOrdersAreRestoredByOaidOnlyWithOaidDecryption()
        {
            // No session key, so these rows cannot go through SecurityClient field decryption.
            string shop = Shop(sessionKey: null);
            string id = TestDb.NewId("TB"), oaid = "oms-" + id;
            // IsOMSEncryption marks an order restored through the central OMS store by its oaid.
            TestDb.Insert("KS2_RetailOrder", new { RetailOrderID = id, EOrderID = TestDb.NewId(), KSCustomer_ID = shop, PlatformID = 1, IsOMSEncryption = 1, oaid });
            // tel and detailAddress map to ReceiverPhone and ReceiverAddress in the assertion
            // below.
            CentralDecrypt.OmsOrders[oaid] = new OMSDecryptOrderInfo { oaid = oaid, name = "第三方收件人", mobile = "13600000006", tel = "0571-66660000", detailAddress = "杭州市拱墅区 6 号" };
            DataTable skipped = Caller(id), restored = Caller(id);

            // The final false leaves OAID decryption off, so the OMS order stays unrestored.
            TaoBaoSafeController.DecryptDataTableReceiverInfo(skipped, false, null, null, null, false);
            TaoBaoSafeController.DecryptDataTableReceiverInfo(restored, false, null, null, null, true);

            Assert.Equal(DBNull.Value, skipped.Rows[0]["ReceiverName"]);
            // Skip(2) passes RetailOrderID and PlatformID, leaving the four receiver columns.
            Assert.Equal(new object[] { "第三方收件人", "13600000006", "0571-66660000", "杭州市拱墅区 6 号" }, restored.Rows[0].ItemArray.Skip(2).Take(4));
        }

        [Fact]
        public void BlankOrOneSessionKeyDecryptsNothing()
        {
            string blank = TestDb.NewId("TB"), one = TestDb.NewId("TB");
            // Session keys of one space and of "1" are both treated as unusable.
            Order(Shop(sessionKey: " "), blank, TestDb.NewId());
            Order(Shop(sessionKey: "1"), one, TestDb.NewId());
            DataTable table = Caller(blank, one);

            TaoBaoSafeController.DecryptDataTableReceiverInfo(table, false, null, null);

            Assert.Equal(new object[] { DBNull.Value, DBNull.Value }, table.AsEnumerable().Select(r => r["ReceiverName"]));
        }

        [Fact]
        public void ExpiredSessionKeyIsLoggedAndNothingDecrypted()
        {
            // Overdue 81 days ago is past the 80-day window, so the key counts as expired.
            string shop = Shop(overdueDaysAgo: 81);
            string id = TestDb.NewId("TB");
            Order(shop, id, TestDb.NewId());
            DataTable table = Caller(id);

            TaoBaoSafeController.DecryptDataTableReceiverInfo(table, false, null, null);

            Assert.Equal(DBNull.Value, table.Rows[0]["ReceiverName"]);
            // The log line begins with the shop id, followed by the expiry message.
            Assert.Contains(shop + "TaoBaoSessionKey已过期，请重新授权", File.ReadAllText(Log.LogFilePath));
        }

        [Fact]
        public void SecretNumbersAreSavedWithTheSceneOfCancelledOrdersAndFinishedTrades()
        {
            string shop = Shop();
            string normal = TestDb.NewId("TB"), userCancel = TestDb.NewId("TB"), adminCancel = TestDb.NewId("TB"), plainMobile = TestDb.NewId("TB"), finished = TestDb.NewId("TB");
            // Mobiles with a "-NNNN" suffix are secret numbers; plainMobile has no suffix and is
            // never saved.
            long normalTid = Trade("oaid-" + normal, "甲", "13800000000-1234");
            Order(shop, normal, normalTid.ToString());
            // Order status 9 is used here for a user cancel and 10 for an admin cancel.
            Order(shop, userCancel, Trade("oaid-" + userCancel, "乙", "13800000000-2345").ToString(), orderStatusId: 9);
            Order(shop, adminCancel, Trade("oaid-" + adminCancel, "丙", "13800000000-3456").ToString(), orderStatusId: 10);
            Order(shop, plainMobile, Trade("oaid-" + plainMobile, "丁", "13800000000").ToString());
            long finishedTid = Trade("oaid-" + finished, "戊", "13800000000-4567");
            // A finished trade takes the same scene as the cancelled orders.
            OrderDecrypt.Trades[finishedTid].Status = "TRADE_FINISHED";
            Order(shop, finished, finishedTid.ToString());

            TaoBaoSafeController.DecryptReceiverInfo(TestDb.Orders(new string[0], normal, userCancel, adminCancel, plainMobile, finished), null, null, null);

            // Sorting by Secret_no puts the suffixes -1234, -2345, -3456 and -4567 in order. That
            // maps rows 0 to 3 to normal, userCancel, adminCancel and finished.
            DataTable saved = TestDb.Query("SELECT RetailOrderID, EOrderID, PlatformID, Scene, Secret_no, Secret_no_days FROM KS2_OrderSecretInfo WHERE RetailOrderID IN (@p0, @p1, @p2, @p3, @p4) ORDER BY Secret_no",
                normal, userCancel, adminCancel, plainMobile, finished);
            // The normal order saves its tid as EOrderID, platform "1", scene 1004 and 30 days.
            Assert.Equal(new[] { normal, normalTid.ToString(), "1", "1004", "13800000000-1234", "30" }, saved.Rows[0].ItemArray.Select(v => v.ToString()));
            // The filter keeps index 0 and indexes above 2, dropping EOrderID and PlatformID: a
            // cancelled order saves scene 2001 for 1 day.
            Assert.Equal(new[] { userCancel, "2001", "13800000000-2345", "1" }, saved.Rows[1].ItemArray.Where((v, i) => i == 0 || i > 2).Select(v => v.ToString()));
            Assert.Equal(new[] { adminCancel, "2001", "13800000000-3456", "1" }, saved.Rows[2].ItemArray.Where((v, i) => i == 0 || i > 2).Select(v => v.ToString()));
            Assert.Equal(new[] { finished, "2001", "13800000000-4567", "1" }, saved.Rows[3].ItemArray.Where((v, i) => i == 0 || i > 2).Select(v => v.ToString()));
            // Four rows: the plain mobile produced no secret-number record.
            Assert.Equal(4, saved.Rows.Count);
        }
    }
}
