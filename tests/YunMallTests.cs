/*
 * Tests YunMallSafeController with orders stored under platform 42, whose Encrypt columns hold
 * OrderDecrypt ciphertext of the Plain values. It covers masking by HideValue, the empty receiver
 * table that decryption fills, decryption with and without the caller's connection, encryption
 * that writes the same ciphertext to both the Encrypt and StringIndex columns, and the length
 * check of isEncryptData.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using Brineren.Safe.Api.Central;
using Xunit;

namespace Brineren.Safe.Controller.Tests
{
    public class YunMallTests
    {
        private static readonly string[] Receiver = { "ReceiverName", "ReceiverMobile", "ReceiverPhone", "ReceiverAddress" };

        /// <summary>
        /// Values in Receiver column order; Cipher(i) encrypts entry i for platform 42.
        /// </summary>
        private static readonly object[] Plain = { "吴八", "13612345678", "0755-1234567", "深圳市深南路4号" };

        private static string Shop()
        {
            string shop = TestDb.NewId("YMC");
            TestDb.Insert("KSCustomerEx", new { KSCustomer_ID = shop, AppKey = "ym-app" });
            return shop;
        }

        private static string Order(string shop)
        {
            string id = TestDb.NewId("YM");
            TestDb.Insert("KS2_RetailOrder", new
            {
                RetailOrderID = id, KSCustomer_ID = shop, PlatformID = 42,
                ReceiverNameEncrypt = Cipher(0), ReceiverMobileEncrypt = Cipher(1), ReceiverPhoneEncrypt = Cipher(2), ReceiverAddressEncrypt = Cipher(3)
            });
            return id;
        }

        private static string Cipher(int field)
        {
            return OrderDecrypt.Encrypt(42, (string)Plain[field]);
        }

        /// <summary>
        /// Mobile and phone keep their first three and last four characters, with stars filling the
        /// middle, six for "0571-88886666"; the name keeps its first character, the address turns
        /// each digit into "*", and a module outside these four, like "BuyerNo", comes back
        /// unchanged.
        /// </summary>
        [Theory]
        [InlineData("ReceiverMobile", "13812345678", "138****5678")]
        [InlineData("ReceiverPhone", "0571-88886666", "057******6666")]
        [InlineData("ReceiverName", "张三丰", "张**")]
        [InlineData("ReceiverAddress", "文三路1号2单元", "文三路*号*单元")]
        [InlineData("BuyerNo", "13812345678", "13812345678")]
        public void HideValue_MasksEachReceiverField(string moduleName, string value, string expected)
        {
            Assert.Equal(expected, YunMallSafeController.HideValue(moduleName, value));
        }

        /// <summary>
        /// Values are trimmed before masking: a 7-character mobile stays whole, while an
        /// 8-character one gets a single star; null stays null, a blank name becomes "", a blank
        /// address is returned untrimmed, and " 8栋 " is trimmed to "*栋".
        /// </summary>
        [Theory]
        [InlineData("ReceiverMobile", null, null)]
        [InlineData("ReceiverMobile", " 1381234 ", "1381234")]
        [InlineData("ReceiverMobile", " 12345678 ", "123*5678")]
        [InlineData("ReceiverName", null, null)]
        [InlineData("ReceiverName", "  ", "")]
        [InlineData("ReceiverName", " 张 ", "张")]
        [InlineData("ReceiverAddress", "  ", "  ")]
        [InlineData("ReceiverAddress", " 8栋 ", "*栋")]
        public void HideValue_OnShortBlankAndPaddedValues(string moduleName, string value, string expected)
        {
            Assert.Equal(expected, YunMallSafeController.HideValue(moduleName, value));
        }

        [Fact]
        public void GetEmptyDataTableForReceiverInfo_GivesTheTableThatDecryptionFills()
        {
            DataTable table = YunMallSafeController.GetEmptyDataTableForReceiverInfo();
            // The mobile column comes before the name, unlike Receiver, so the final assert reads
            // columns by name.
            Assert.Equal(new[] { "RetailOrderID", "ReceiverMobile", "ReceiverName", "ReceiverPhone", "ReceiverAddress" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Empty(table.Rows);
            table.Rows.Add(Order(Shop()));

            // This overload takes no database or connection.
            YunMallSafeController.DecryptDataTableReceiverInfo(table, false, false, null);

            Assert.Equal(Plain, Receiver.Select(c => table.Rows[0][c]));
        }

        [Fact]
        public void DecryptDataTableReceiverInfo_OnTheCallersConnection_RestoresPlainReceiverDetails()
        {
            DataTable table = TestDb.Orders(Receiver, Order(Shop()));

            using (DbConnection conn = TestDb.Db.OpenConnection())
            {
                // This overload also takes the database and an already open connection, which the
                // using block closes afterwards.
                YunMallSafeController.DecryptDataTableReceiverInfo(table, false, true, null, TestDb.Db, conn, null);
            }

            Assert.Equal(Plain, Receiver.Select(c => table.Rows[0][c]));
        }

        [Fact]
        public void EncryptReceiverInfo_CopiesTheCiphertextBackIntoTheEncryptAndStringIndexColumns()
        {
            DataTable table = TestDb.Orders(Receiver, TestDb.NewId("YM"));
            // Fills the row with its id followed by the four plain values.
            table.Rows[0].ItemArray = new object[] { table.Rows[0][0] }.Concat(Plain).ToArray();

            // This shop number has no KSCustomerEx row.
            YunMallSafeController.EncryptReceiverInfo(TestDb.NewId("YMC"), table);

            // Both column sets must hold Cipher(0) to Cipher(3), the same ciphertext in each.
            Assert.Equal(Enumerable.Range(0, 4).Select(Cipher), Receiver.Select(c => table.Rows[0][c + "StringIndex"]));
            Assert.Equal(Enumerable.Range(0, 4).Select(Cipher), Receiver.Select(c => table.Rows[0][c + "Encrypt"]));
        }

        /// <summary>
        /// The 24-character Base64 value passes, while those of 16 and 23 characters fail and null
        /// gives false.
        /// </summary>
        [Theory]
        [InlineData("QUJDREVGR0hJSktMTU5PUFFS", true)]
        [InlineData(null, false)]
        [InlineData("QUJDREVGR0hJSktM", false)]
        [InlineData("QUJDREVGR0hJSktMTU5PUFF", false)]
        public void IsEncryptData_TakesOnlyBase64OfTwentyFourCharactersOrMore(string value, bool expected)
        {
            Assert.Equal(expected, YunMallSafeController.isEncryptData(value));
        }
    }
}
