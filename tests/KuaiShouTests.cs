/*
 * Checks KuaiShouSafeController against the central decrypt service that OrderDecrypt records.
 * Orders are stored with OrderDecrypt.Encrypt ciphertext for their platform and a masked plain
 * name, so a row that is not restored keeps the masked name. OrderDecrypt.Requests logs each
 * request with its shop, method and orders. From that log the tests count batches of ten, see
 * which order number was sent, and check that other platforms and blank customers cause no
 * request. CalculateStringIndex is checked for filling a search index per plain value and adding
 * index columns the table lacks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Brineren.Safe.Api.Central;
using Xunit;

namespace Brineren.Safe.Controller.Tests
{
    public class KuaiShouTests
    {
        /// <summary>
        /// TestDb.Orders puts RetailOrderID first; assertions read these four columns by name.
        /// </summary>
        private static readonly string[] Receiver = { "ReceiverName", "ReceiverMobile", "ReceiverPhone", "ReceiverAddress" };

        private static string Shop()
        {
            string shop = TestDb.NewId("KSC");
            // A shop needs only an AppKey row here.
            TestDb.Insert("KSCustomerEx", new { KSCustomer_ID = shop, AppKey = "ks-app" });
            return shop;
        }

        /// <summary>
        /// An order whose receiver details are stored as ciphertext, with the masked name in plain
        /// </summary>
        private static string Order(string shop, int platformId, string eOrderId, string oldEOrderId = null)
        {
            // The caller reads orders by this RetailOrderID, while eOrderId is the platform number
            // that may be sent to the service.
            string id = TestDb.NewId("KS");
            // ReceiverName holds the masked form "张*". The assertions use it to tell rows that
            // were left alone from rows that were decrypted.
            TestDb.Insert("KS2_RetailOrder", new
            {
                RetailOrderID = id, EOrderID = eOrderId, OldEOrderID = oldEOrderId, KSCustomer_ID = shop, PlatformID = platformId, ReceiverName = "张*",
                ReceiverNameEncrypt = OrderDecrypt.Encrypt(platformId, "张三"), ReceiverMobileEncrypt = OrderDecrypt.Encrypt(platformId, "13812345678"),
                ReceiverPhoneEncrypt = OrderDecrypt.Encrypt(platformId, "0571-88886666"), ReceiverAddressEncrypt = OrderDecrypt.Encrypt(platformId, "杭州市文三路1号")
            });
            return id;
        }

        /// <summary>
        /// The search index the central service puts in KuaiShou's ciphertext (#index#cipher#)
        /// </summary>
        private static string IndexOf(string plain)
        {
            // For a value of the form "#index#cipher#", Split('#') gives "", index, cipher and "",
            // so element 1 is the index. Platform 39 is used for every index the tests compare.
            return OrderDecrypt.Encrypt(39, plain).Split('#')[1];
        }

        private static IEnumerable<string> Sent(string shop)
        {
            // Each request becomes "Method:count", for example "DecryptValue:10" for a request
            // that carried ten orders.
            return OrderDecrypt.Requests.Where(r => r.KSCustomerID == shop).Select(r => r.Method + ":" + r.Orders.Count);
        }

        [Fact]
        public void DecryptDataTableReceiverInfo_RestoresPlainReceiverDetails()
        {
            // Platform 39 is the platform whose rows the controller decrypts in these tests.
            DataTable table = TestDb.Orders(Receiver, Order(Shop(), 39, TestDb.NewId()));

            KuaiShouSafeController.DecryptDataTableReceiverInfo(table, false, null, null, null);

            Assert.Equal(new object[] { "张三", "13812345678", "0571-88886666", "杭州市文三路1号" }, Receiver.Select(c => table.Rows[0][c]));
        }

        [Fact]
        public void CalculateStringIndex_StoresTheIndexOfEachPlainValue_AndAddsColumnsItLacks()
        {
            // The table has only name and mobile, with plain values written in, and no index
            // columns.
            DataTable table = TestDb.Orders(new[] { "ReceiverName", "ReceiverMobile" }, TestDb.NewId("KS"));
            table.Rows[0]["ReceiverName"] = "张三";
            table.Rows[0]["ReceiverMobile"] = "13812345678";

            // The customer id is fresh and has no KSCustomerEx row.
            KuaiShouSafeController.CalculateStringIndex(TestDb.NewId("KSC"), table);

            Assert.Equal(IndexOf("张三"), table.Rows[0]["ReceiverNameStringIndex"]);
            Assert.Equal(IndexOf("13812345678"), table.Rows[0]["ReceiverMobileStringIndex"]);
            // The address index column is added even though the table has no address, and it is
            // left DBNull.
            Assert.Equal(DBNull.Value, table.Rows[0]["ReceiverAddressStringIndex"]);
        }

        [Fact]
        public void Requests_CarryAtMostTenOrders()
        {
            string shop = Shop();
            // Eleven orders give one full batch of ten and one batch of one.
            DataTable table = TestDb.Orders(Receiver, Enumerable.Range(0, 11).Select(i => Order(shop, 39, TestDb.NewId())).ToArray());

            KuaiShouSafeController.DecryptDataTableReceiverInfo(table, false, null, null, null);
            KuaiShouSafeController.CalculateStringIndex(shop, table);

            // Decrypt requests come first, then search requests, each split as 10 then 1.
            Assert.Equal(new[] { "DecryptValue:10", "DecryptValue:1", "SearchValue:10", "SearchValue:1" }, Sent(shop));
            // Row 10 is the eleventh order, the one in the second batch; it is both restored and
            // indexed.
            Assert.Equal("张三", table.Rows[10]["ReceiverName"]);
            Assert.Equal(IndexOf("张三"), table.Rows[10]["ReceiverNameStringIndex"]);
        }

        [Fact]
        public void Decrypt_SendsTheFirstAllDigitOrderNumber_OrAnAllDigitOldEOrderID()
        {
            string shop = Shop();
            // "A12,345,678": A12 has a letter, so the first all-digit part is "345". "A1,B2" has
            // no all-digit part and no OldEOrderID.
            string split = Order(shop, 39, "A12,345,678"), noDigits = Order(shop, 39, "A1,B2");
            // merged has no all-digit EOrderID but its OldEOrderID "987" is all digits.
            // oldNotDigits has EOrderID "555" all digits and OldEOrderID "98X" not.
            string merged = Order(shop, 39, "A1", "987"), oldNotDigits = Order(shop, 39, "555", "98X");
            DataTable table = TestDb.Orders(Receiver, split, noDigits, merged, oldNotDigits);

            KuaiShouSafeController.DecryptDataTableReceiverInfo(table, false, null, null, null);

            // All sendable orders for the shop go in a single request, keyed here by
            // RetailOrderID.
            Dictionary<string, string> sent = OrderDecrypt.Requests.Single(r => r.KSCustomerID == shop).Orders.ToDictionary(o => o.OrderNo, o => o.EOrderID);
            // noDigits is absent from the request, so it is never decrypted.
            Assert.Equal(new Dictionary<string, string> { [split] = "345", [merged] = "987", [oldNotDigits] = "555" }, sent);
            // Row 1 is noDigits, which keeps its masked name.
            Assert.Equal("张*", table.Rows[1]["ReceiverName"]);
        }

        [Fact]
        public void Decrypt_LeavesOtherPlatformsAndBlankCustomersAlone()
        {
            string shop = Shop(), other = Shop();
            // own is platform 39 in shop; foreign is platform 36 in another shop; blank is
            // platform 39 with a KSCustomer_ID of one space.
            string own = Order(shop, 39, TestDb.NewId()), foreign = Order(other, 36, TestDb.NewId()), blank = Order(" ", 39, TestDb.NewId());
            DataTable mixed = TestDb.Orders(new[] { "PlatformID", "ReceiverName" }, own, foreign, blank);
            // The caller's PlatformID column, not the stored one, is what these rows carry into
            // the call.
            mixed.Rows[0]["PlatformID"] = mixed.Rows[2]["PlatformID"] = "39";
            mixed.Rows[1]["PlatformID"] = "36";
            DataTable foreignOnly = TestDb.Orders(new[] { "PlatformID", "ReceiverName" }, foreign);
            foreignOnly.Rows[0]["PlatformID"] = "36";
            foreignOnly.Rows[0]["ReceiverName"] = "caller's";

            KuaiShouSafeController.DecryptDataTableReceiverInfo(mixed, false, null, null, null);
            KuaiShouSafeController.DecryptDataTableReceiverInfo(foreignOnly, false, null, null, null);

            // Only own is restored; foreign and blank keep their masked names.
            Assert.Equal(new object[] { "张三", "张*", "张*" }, mixed.AsEnumerable().Select(r => r["ReceiverName"]));
            Assert.DoesNotContain(OrderDecrypt.Requests, r => r.KSCustomerID == other);
            // A table holding only a platform-36 row keeps the caller's own value.
            Assert.Equal("caller's", foreignOnly.Rows[0]["ReceiverName"]);
        }
    }
}
