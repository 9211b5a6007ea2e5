/*
 * Tests YouZanSafeController with orders stored under platform 20, whose Encrypt columns hold
 * OrderDecrypt ciphertext. Decryption fills the four receiver columns of a caller table keyed by
 * RetailOrderID; the string index stored for a plain value is that value's whole ciphertext; and
 * isEncryptData accepts only one dollar-delimited shape.
 */
using System.Data;
using System.Linq;
using Brineren.Safe.Api.Central;
using Xunit;

namespace Brineren.Safe.Controller.Tests
{
    public class YouZanTests
    {
        private static readonly string[] Receiver = { "ReceiverName", "ReceiverMobile", "ReceiverPhone", "ReceiverAddress" };

        /// <summary>
        /// Each call creates its own shop and order; the EOrderID is the RetailOrderID prefixed
        /// with "E".
        /// </summary>
        private static string Order()
        {
            string shop = TestDb.NewId("YZC"), id = TestDb.NewId("YZ");
            TestDb.Insert("KSCustomerEx", new { KSCustomer_ID = shop, AppKey = "yz-app" });
            TestDb.Insert("KS2_RetailOrder", new
            {
                RetailOrderID = id, EOrderID = "E" + id, KSCustomer_ID = shop, PlatformID = 20,
                ReceiverNameEncrypt = OrderDecrypt.Encrypt(20, "周七"), ReceiverMobileEncrypt = OrderDecrypt.Encrypt(20, "13712345678"),
                ReceiverPhoneEncrypt = OrderDecrypt.Encrypt(20, "020-12345678"), ReceiverAddressEncrypt = OrderDecrypt.Encrypt(20, "广州市天河路3号")
            });
            return id;
        }

        [Fact]
        public void DecryptDataTableReceiverInfo_RestoresPlainReceiverDetails()
        {
            DataTable table = TestDb.Orders(Receiver, Order());

            YouZanSafeController.DecryptDataTableReceiverInfo(table, false, null, null, null);

            Assert.Equal(new object[] { "周七", "13712345678", "020-12345678", "广州市天河路3号" }, Receiver.Select(c => table.Rows[0][c]));
        }

        [Fact]
        public void DecryptDataTableReceiverInfo_WithNotProcessAddress_KeepsTheCallersAddress()
        {
            DataTable table = TestDb.Orders(Receiver, Order());
            table.Rows[0]["ReceiverAddress"] = "caller's";

            // With the address flag set to true, the address keeps the caller's value while the
            // other three columns are decrypted.
            YouZanSafeController.DecryptDataTableReceiverInfo(table, true, null, null, null);

            Assert.Equal(new object[] { "周七", "13712345678", "020-12345678", "caller's" }, Receiver.Select(c => table.Rows[0][c]));
        }

        [Fact]
        public void CalculateStringIndex_StoresTheCiphertextOfEachPlainValue()
        {
            DataTable table = TestDb.Orders(new[] { "ReceiverName", "ReceiverMobile" }, TestDb.NewId("YZ"));
            table.Rows[0]["ReceiverName"] = "周七";
            table.Rows[0]["ReceiverMobile"] = "13712345678";

            YouZanSafeController.CalculateStringIndex(TestDb.NewId("YZC"), table);

            // The index is the full OrderDecrypt.Encrypt(20, value) result, not a part taken out
            // of it.
            Assert.Equal(OrderDecrypt.Encrypt(20, "周七"), table.Rows[0]["ReceiverNameStringIndex"]);
            Assert.Equal(OrderDecrypt.Encrypt(20, "13712345678"), table.Rows[0]["ReceiverMobileStringIndex"]);
            Assert.True(YouZanSafeController.isEncryptData((string)table.Rows[0]["ReceiverNameStringIndex"]));
        }

        /// <summary>
        /// Accepted shape is "$", a cipher part, "$", a number, "$"; null, a missing cipher part, a
        /// missing leading "$", an extra segment or a non-numeric number slot all give false.
        /// </summary>
        [Theory]
        [InlineData("$QUJD$1$", true)]
        [InlineData(null, false)]
        [InlineData("$1$", false)]
        [InlineData("QUJD$1$", false)]
        [InlineData("$QUJD$x$1$", false)]
        [InlineData("$QUJD$x$", false)]
        public void IsEncryptData_TakesOnlyDollarCipherDollarNumberDollar(string value, bool expected)
        {
            Assert.Equal(expected, YouZanSafeController.isEncryptData(value));
        }
    }
}
