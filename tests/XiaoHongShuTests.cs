/*
 * Tests XiaoHongShuSafeController with orders stored under platform 23 through the shared Receiver
 * helper, whose Encrypt columns come from ApiEncryptClient.Encrypt. Caller tables hold the
 * RetailOrderID followed by the Fields columns, so whole-row asserts compare ItemArray with the id
 * and then the plain or masked values. Manual orders, orders whose EOrderID starts with O or H,
 * and orders whose shop is missing are checked for being left alone or rejected.
 */
using System;
using System.Data;
using System.Linq;
using Brineren.Entity;
using Brineren.Safe.Api.XiaoHongShu;
using Xunit;

namespace Brineren.Safe.Controller.Tests
{
    public class XiaoHongShuTests
    {
        private static readonly string[] Fields = Receiver.Fields, Plain = Receiver.Plain;

        /// <summary>
        /// Platform 23 and the encrypt function stay fixed; only the shop, the EOrderID and the two
        /// manual flags vary.
        /// </summary>
        private static string Store(string shop, string eOrderID, bool isManual = false, bool isManualUpdateReceiverInfo = false)
        {
            return Receiver.Store(shop, eOrderID, 23, ApiEncryptClient.Encrypt, isManual, isManualUpdateReceiverInfo);
        }

        [Fact]
        public void DecryptDataTableReceiverInfoRestoresStoredReceiverDetails()
        {
            string shop = Receiver.Shop("token");
            // The second order's receiver was updated by hand
            DataTable table = TestDb.Orders(Fields, Store(shop, TestDb.NewId()), Store(shop, TestDb.NewId(), isManualUpdateReceiverInfo: true));

            XiaoHongShuSafeController.DecryptDataTableReceiverInfo(table, false, true, null);

            // Every row, the hand-updated one included, must read its own RetailOrderID followed
            // by Plain.
            Assert.All(table.AsEnumerable(), r => Assert.Equal(new[] { r[0] }.Concat(Plain), r.ItemArray));
        }

        [Fact]
        public void DecryptDataTableReceiverInfoWithoutSensitivePermissionGivesMaskedDetails()
        {
            string id = Store(Receiver.Shop("token"), TestDb.NewId());
            DataTable table = TestDb.Orders(Fields, id);

            XiaoHongShuSafeController.DecryptDataTableReceiverInfo(table, false, false, null);

            // Without sensitive permission masked forms come back: the name keeps its first
            // character, the mobile and phone keep their first three and last four digits, and the
            // address hides its number.
            Assert.Equal(new object[] { id, "张*", "138****0001", "057******6666", "浙江省杭州市文三路 ** 号" }, table.Rows[0].ItemArray);
        }

        [Fact]
        public void DecryptReceiverInfoWithoutTheShopThrows()
        {
            // This shop number was never registered through Receiver.Shop, so no shop row exists
            // for it.
            string id = Store(TestDb.NewId("S"), TestDb.NewId());

            var error = Assert.Throws<Exception>(() => XiaoHongShuSafeController.DecryptReceiverInfo(TestDb.Orders(Fields, id), true, null));

            // The message is compared exactly, so any change to its text fails this test.
            Assert.Equal("没有找到对应的店铺信息!", error.Message);
        }

        [Fact]
        public void ManualOrdersAndOrdersNumberedOOrHAreNotDecrypted()
        {
            string shop = Receiver.Shop("token");
            // In order: a regular order, a manual one, and two whose EOrderID starts with "O" and
            // "H".
            string[] ids = { Store(shop, TestDb.NewId()), Store(shop, TestDb.NewId(), true), Store(shop, "O" + TestDb.NewId()), Store(shop, "H" + TestDb.NewId()) };
            DataTable table = TestDb.Orders(Fields, ids);

            XiaoHongShuSafeController.DecryptDataTableReceiverInfo(table, false, true, null);

            Assert.Equal(new object[] { ids[0] }.Concat(Plain), table.Rows[0].ItemArray);
            // Rows after the first keep DBNull in every receiver field.
            Assert.All(table.AsEnumerable().Skip(1), r => Assert.All(Fields, f => Assert.Equal(DBNull.Value, r[f])));
        }

        [Fact]
        public void SingOrderDesensitiseRestoresOneOrdersDetails()
        {
            var order = new OMSDecryptOrderInfo
            {
                EorderId = TestDb.NewId(), name = ApiEncryptClient.Encrypt(Plain[0]), mobile = ApiEncryptClient.Encrypt(Plain[1]), detailAddress = ApiEncryptClient.Encrypt(Plain[3])
            };

            // Only name, mobile and detailAddress are encrypted, and they are checked against
            // Plain entries 0, 1 and 3.
            OMSDecryptOrderInfo result = XiaoHongShuSafeController.SingOrderDesensitise("app", "secret", "token", order, null);

            Assert.Equal((Plain[0], Plain[1], Plain[3]), (result.name, result.mobile, result.detailAddress));
        }

        [Fact]
        public void CalculateStringIndexSetsTheIndexThatCiphertextCarries()
        {
            DataTable table = Receiver.Order(Plain);

            XiaoHongShuSafeController.CalculateStringIndex(new KSCustomerEx { AppKey = "app", AppSecret = "secret", SessionKey = "token" }, table);

            // Each stored index must equal what GetIndexData takes from the ApiEncryptClient
            // ciphertext of the same plain value.
            Assert.Equal(Plain.Select(p => XiaoHongShuSafeController.GetIndexData(ApiEncryptClient.Encrypt(p))), Fields.Select(f => table.Rows[0][f + "StringIndex"]));
            Assert.True(XiaoHongShuSafeController.IsEncryptData(ApiEncryptClient.Encrypt(Plain[0])));
            Assert.False(XiaoHongShuSafeController.IsEncryptData(Plain[0]));
        }
    }
}
