/*
 * Checks that the KuaiShou controller reads rows through the caller's connection and transaction.
 * A row is inserted inside an uncommitted transaction, found and decrypted within it, then rolled
 * back.
 */
using System.Data;
using System.Data.Common;
using Brineren.Safe.Api.Central;
using Xunit;

namespace Brineren.Safe.Controller.Tests
{
    public class DataLayerTests
    {
        [Fact]
        public void DecryptWithCallersConnectionReadsRowsOfItsOpenTransaction()
        {
            string shop = TestDb.NewId("S");
            string id = TestDb.NewId("R");
            using (DbConnection conn = TestDb.Db.OpenConnection())
            using (DbTransaction trans = conn.BeginTransaction())
            {
                // The receiver name is stored as platform 39's ciphertext, so a decrypted result
                // proves the row was read.
                TestDb.Db.ExecuteNonQuery(conn, trans, "INSERT INTO KS2_RetailOrder (RetailOrderID, EOrderID, KSCustomer_ID, PlatformID, ReceiverNameEncrypt) VALUES (@p0, @p1, @p2, 39, @p3)",
                    id, "5550001", shop, OrderDecrypt.Encrypt(39, "王五"));
                DataTable orders = TestDb.Orders(new[] { "ReceiverName" }, id);

                KuaiShouSafeController.DecryptDataTableReceiverInfo(orders, false, TestDb.Db, conn, trans);

                Assert.Equal("王五", orders.Rows[0]["ReceiverName"]);
                trans.Rollback();
            }
            // Outside the transaction the row is gone, so the earlier read could only have come
            // through that transaction.
            Assert.Equal(0, TestDb.Query("SELECT RetailOrderID FROM KS2_RetailOrder WHERE RetailOrderID=@p0", id).Rows.Count);
        }
    }
}
