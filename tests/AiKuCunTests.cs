/*
 * Tests the AiKuCun controller's receiver decryption and search index. Orders are stored through
 * the test helpers with AiKuCun's ciphertext and loaded into a DataTable whose first column is the
 * order id, followed by the receiver fields, before the controller's static methods run over it.
 * Decryption is expected to restore the plain values, including for an order whose receiver was
 * updated by hand. It should leave manual orders and orders numbered with O or H empty, and throw
 * when the shop cannot be found, while indexing fills one StringIndex column per field.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using Brineren.Entity;
using Brineren.Safe.Api.AiKuCun;
using StandIn;
using Xunit;

namespace Brineren.Safe.Controller.Tests
{
    public class AiKuCunTests
    {
        /// <summary>
        /// Plain lists the expected plaintexts in the same order as Fields, so an expected row is
        /// the order id followed by Plain.
        /// </summary>
        private static readonly string[] Fields = Receiver.Fields, Plain = Receiver.Plain;

        private static string Store(string shop, string eOrderID, bool isManual = false, bool isManualUpdateReceiverInfo = false)
        {
            // Stores the receiver with AiKuCun's own ciphertext, so the controller meets values in
            // the platform's format.
            return Receiver.Store(shop, eOrderID, 30, ApiEncryptClient.Encrypt, isManual, isManualUpdateReceiverInfo);
        }

        [Fact]
        public void DecryptDataTableReceiverInfoRestoresStoredReceiverDetailsOnTheCallersConnection()
        {
            string shop = Receiver.Shop("token");
            // The second order's receiver was updated by hand
            DataTable table = TestDb.Orders(Fields, Store(shop, TestDb.NewId()), Store(shop, TestDb.NewId(), isManualUpdateReceiverInfo: true));

            using (DbConnection conn = TestDb.Db.OpenConnection())
            {
                // The open connection is passed in without a transaction, so the stored rows are
                // read through the caller's connection.
                AiKuCunSafeController.DecryptDataTableReceiverInfo(table, false, null, TestDb.Db, conn, null);
            }

            // Every row keeps its id in column 0 and gets Plain in the field columns, the
            // hand-updated order included.
            Assert.All(table.AsEnumerable(), r => Assert.Equal(new[] { r[0] }.Concat(Plain), r.ItemArray));
        }

        [Fact]
        public void DecryptReceiverInfoWithoutTheShopThrows()
        {
            string id = Store(TestDb.NewId("S"), TestDb.NewId());

            // This shop id was never set up through Receiver.Shop, so the shop lookup finds
            // nothing and the exact message is checked.
            var error = Assert.Throws<Exception>(() => AiKuCunSafeController.DecryptReceiverInfo(TestDb.Orders(Fields, id), null, null, null, null));

            Assert.Equal("没有找到对应的店铺信息!", error.Message);
        }

        [Fact]
        public void ManualOrdersAndOrdersNumberedOOrHAreNotDecrypted()
        {
            string shop = Receiver.Shop("token");
            string[] ids = { Store(shop, TestDb.NewId()), Store(shop, TestDb.NewId(), true), Store(shop, "O" + TestDb.NewId()), Store(shop, "H" + TestDb.NewId()) };
            DataTable table = TestDb.Orders(Fields, ids);

            AiKuCunSafeController.DecryptDataTableReceiverInfo(table, false, null, null, null, null);

            // Only the first, ordinary order is decrypted; the manual one and those numbered O or
            // H keep DBNull in every field.
            Assert.Equal(new object[] { ids[0] }.Concat(Plain), table.Rows[0].ItemArray);
            Assert.All(table.AsEnumerable().Skip(1), r => Assert.All(Fields, f => Assert.Equal(DBNull.Value, r[f])));
        }

        [Fact]
        public void CalculateStringIndexSetsThePlatformsIndexOfEachField()
        {
            DataTable table = Receiver.Order(Plain);

            AiKuCunSafeController.CalculateStringIndex(new KSCustomerEx { AppKey = "app", AppSecret = "secret", SessionKey = "token" }, "channel", table);

            Assert.Equal(Plain.Select(p => StandInCipher.Index("AiKuCun", p)), Fields.Select(f => table.Rows[0][f + "StringIndex"]));
        }
    }
}
