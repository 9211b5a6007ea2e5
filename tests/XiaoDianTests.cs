/*
 * Tests XiaoDianSafeController against orders written to the shared database under platform 36,
 * whose Encrypt columns hold OrderDecrypt ciphertext and whose shop row sits in KSCustomerEx. Each
 * decryption test passes a caller table of RetailOrderIDs, reads back plain receiver values, then
 * inspects OrderDecrypt.Requests and OrderDecrypt.XiaoDianReports filtered by its own shop, so
 * rows left by other tests never match.
 */
using System.Data;
using System.Data.Common;
using System.Linq;
using Brineren.Safe.Api.Central;
using Xunit;

namespace Brineren.Safe.Controller.Tests
{
    public class XiaoDianTests
    {
        /// <summary>
        /// The four receiver columns of every caller table, in the order the asserts compare them.
        /// </summary>
        private static readonly string[] Receiver = { "ReceiverName", "ReceiverMobile", "ReceiverPhone", "ReceiverAddress" };

        /// <summary>
        /// A fresh KSCustomer_ID per test keeps the per-shop request and report filters to this
        /// test's rows.
        /// </summary>
        private static string Shop()
        {
            string shop = TestDb.NewId("XDC");
            TestDb.Insert("KSCustomerEx", new { KSCustomer_ID = shop, AppKey = "xd-app" });
            return shop;
        }

        /// <summary>
        /// The ReceiverName column holds a masked value while the Encrypt columns hold ciphertext
        /// of the real values; status defaults to 1 and the manual flag to false.
        /// </summary>
        private static string Order(string shop, string eOrderId, string name = "李四", int status = 1, bool isManualUpdateReceiverInfo = false)
        {
            string id = TestDb.NewId("XD");
            TestDb.Insert("KS2_RetailOrder", new
            {
                RetailOrderID = id, EOrderID = eOrderId, KSCustomer_ID = shop, PlatformID = 36, OrderStatusID = status, ReceiverName = "李*", IsManualUpdateReceiverInfo = isManualUpdateReceiverInfo,
                ReceiverNameEncrypt = OrderDecrypt.Encrypt(36, name), ReceiverMobileEncrypt = OrderDecrypt.Encrypt(36, "13912345678"),
                ReceiverPhoneEncrypt = OrderDecrypt.Encrypt(36, "010-66668888"), ReceiverAddressEncrypt = OrderDecrypt.Encrypt(36, "北京市长安街2号")
            });
            return id;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DecryptDataTableReceiverInfo_RestoresPlainReceiverDetails_ReportingOrdersWhenNotSensitive(bool isSensitive)
        {
            string shop = Shop(), eOrderId = TestDb.NewId();
            // The second order's receiver was updated by hand; it is sent under its RetailOrderID
            string updated = Order(shop, TestDb.NewId(), isManualUpdateReceiverInfo: true);
            DataTable table = TestDb.Orders(Receiver, Order(shop, eOrderId), updated);

            XiaoDianSafeController.DecryptDataTableReceiverInfo(table, false, isSensitive, null, null, null);

            Assert.All(table.AsEnumerable(), r => Assert.Equal(new object[] { "李四", "13912345678", "010-66668888", "北京市长安街2号" }, Receiver.Select(c => r[c])));
            // Exactly one request is expected per shop, and isSensitive picks its method:
            // "SensitiveValue" when true, "DecryptValue" when false.
            Assert.Equal(isSensitive ? "SensitiveValue" : "DecryptValue", OrderDecrypt.Requests.Single(r => r.KSCustomerID == shop).Method);
            // Without sensitive access both orders are reported once as type 5, their numbers
            // sorted ordinally and comma-joined; the updated order contributes its RetailOrderID.
            Assert.Equal(isSensitive ? new string[0] : new[] { "5:" + eOrderId + "," + updated },
                OrderDecrypt.XiaoDianReports.Where(r => r.KSCustomerID == shop).Select(r => r.Type + ":" + string.Join(",", r.EOrderIDs.OrderBy(e => e, System.StringComparer.Ordinal))));
        }

        [Fact]
        public void CalculateStringIndex_StoresTheIndexThatGetIndexDataTakesFromTheCiphertext()
        {
            DataTable table = TestDb.Orders(new[] { "ReceiverName", "ReceiverAddress" }, TestDb.NewId("XD"));
            table.Rows[0]["ReceiverName"] = "李四";
            table.Rows[0]["ReceiverAddress"] = "北京市长安街2号";

            // This shop number has no KSCustomerEx row; only the stored index is checked.
            XiaoDianSafeController.CalculateStringIndex(TestDb.NewId("XDC"), table);

            Assert.Equal(XiaoDianSafeController.GetIndexData(OrderDecrypt.Encrypt(36, "李四")), table.Rows[0]["ReceiverNameStringIndex"]);
            Assert.Equal(XiaoDianSafeController.GetIndexData(OrderDecrypt.Encrypt(36, "北京市长安街2号")), table.Rows[0]["ReceiverAddressStringIndex"]);
            // A value that is not ciphertext comes back from GetIndexData unchanged.
            Assert.Equal("李四", XiaoDianSafeController.GetIndexData("李四"));
        }

        [Fact]
        public void Decrypt_OfAMergedOrder_SkipsACancelledSubOrder_AndSendsTheNextOnesCiphertext()
        {
            string shop = Shop(), cancelled = TestDb.NewId(), next = TestDb.NewId();
            // Status 9 marks the first sub-order as cancelled; the merged order's EOrderID joins
            // both sub-order numbers with a comma.
            Order(shop, cancelled, "赵六", 9);
            Order(shop, next, "王五");
            DataTable table = TestDb.Orders(Receiver, Order(shop, cancelled + "," + next));

            using (DbConnection conn = TestDb.Db.OpenConnection())
            {
                // Here the caller's database and open connection are passed, where the first test
                // passes nulls.
                XiaoDianSafeController.DecryptDataTableReceiverInfo(table, false, false, TestDb.Db, conn, null);
            }

            Assert.Equal("王五", table.Rows[0]["ReceiverName"]);
            // Only the next sub-order's number is reported, so the cancelled one is skipped.
            Assert.Equal(new[] { next }, OrderDecrypt.XiaoDianReports.Single(r => r.KSCustomerID == shop).EOrderIDs);
        }
    }
}
