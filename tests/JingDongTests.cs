/*
 * Checks that SafeController puts JD receiver details back onto the rows a caller passes in. Each
 * test seeds the shared TestDb with a shop row in KSCustomerEx and KS2_RetailOrder rows for
 * platform 2. Where a lookup is expected, it also registers a reply in OrderDecrypt.Orders under
 * the order number it should be found by. It then builds the caller's table with Caller, runs a
 * DecryptDataTableReceiverInfo overload or DecryptReceiverInfo, and compares the receiver columns.
 * The cases cover TDE ciphertext, rows that hold only a string index, the separate 70-character
 * mobile form (switched on by a pair or by a shop option), split orders, and leaving the address
 * alone.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Brineren.Safe.Api.JingDong;
using Jd.ACES;
using Xunit;

namespace Brineren.Safe.Controller.Tests
{
    public class JingDongTests
    {
        /// <summary>
        /// TestDb.Orders puts RetailOrderID ahead of these columns, so the ItemArray compared in
        /// the first test is RetailOrderID followed by these five, in this order.
        /// </summary>
        private static readonly string[] _receiverColumns = { "PlatformID", "ReceiverName", "ReceiverMobile", "ReceiverPhone", "ReceiverAddress" };

        /// <summary>
        /// JD's separate mobile form: 70 characters, not TDE ciphertext
        /// </summary>
        private static readonly string _mobileForm = new string('7', 70);

        /// <summary>
        /// The shop row carries app key, secret, seller number and session key. The controller can
        /// then find platform credentials for any order stored under this KSCustomer_ID.
        /// </summary>
        private static string Shop()
        {
            // A fresh id per call keeps tests apart, since they all share one database.
            string shop = TestDb.NewId("JDS");
            TestDb.Insert("KSCustomerEx", new { KSCustomer_ID = shop, AppKey = "jd-app", AppSecret = "jd-secret", SellerNo = "jd-seller", SessionKey = "jd-session" });
            return shop;
        }

        /// <summary>
        /// A JD order whose receiver columns hold the given values; its platform order number is returned
        /// </summary>
        private static string Order(string shop, string retailOrderId, string mobileEncrypt, string nameIndex = null, string eOrderId = null)
        {
            // Without a given number, a fresh one is used, so every order has its own key in
            // OrderDecrypt.Orders.
            eOrderId = eOrderId ?? TestDb.NewId();
            // Only the mobile ciphertext and an optional name index are stored. The other receiver
            // columns stay null, so a row stays DBNull unless a lookup fills it.
            TestDb.Insert("KS2_RetailOrder", new { RetailOrderID = retailOrderId, EOrderID = eOrderId, KSCustomer_ID = shop, PlatformID = 2, ReceiverMobileEncrypt = mobileEncrypt, ReceiverNameStringIndex = nameIndex });
            return eOrderId;
        }

        private static DataTable Caller(params string[] ids)
        {
            // The table is loaded from the stored orders with the receiver columns, so anything
            // not restored reads DBNull.
            DataTable table = TestDb.Orders(_receiverColumns, ids);
            foreach (DataRow row in table.Rows)
            {
                // The platform is written as the string "2"; the expected ItemArray in the first
                // test holds "2" in that slot.
                row["PlatformID"] = "2";
            }
            return table;
        }

        [Fact]
        public void EveryOverloadRestoresTdeCiphertextOntoTheCallersRows()
        {
            string shop = Shop();
            string id = TestDb.NewId("JD");
            // All four receiver fields are stored only as TDE ciphertext made by
            // TDEClient.Encrypt, so plain values in the table can only come from decryption.
            TestDb.Insert("KS2_RetailOrder", new
            {
                RetailOrderID = id, EOrderID = TestDb.NewId(), KSCustomer_ID = shop, PlatformID = 2,
                ReceiverNameEncrypt = TDEClient.Encrypt("张三"), ReceiverMobileEncrypt = TDEClient.Encrypt("13800000001"),
                ReceiverPhoneEncrypt = TDEClient.Encrypt("010-88886666"), ReceiverAddressEncrypt = TDEClient.Encrypt("北京市朝阳区建国路 1 号")
            });
            // On the caller's connection, without a transaction so that the overload without one runs too
            using (DbConnection conn = TestDb.Db.OpenConnection())
            {
                // A null transaction lets the overloads that take one run on the open connection
                // without a transaction.
                DbTransaction trans = null;
                // Six call shapes. They cover the defaults, an explicit notProcessAddress of
                // false, the caller's database, connection and transaction, and a null pairs
                // dictionary in the last one.
                Action<DataTable>[] overloads =
                {
                    t => SafeController.DecryptDataTableReceiverInfo(t),
                    t => SafeController.DecryptDataTableReceiverInfo(t, false),
                    t => SafeController.DecryptDataTableReceiverInfo(t, TestDb.Db, conn, trans),
                    t => SafeController.DecryptDataTableReceiverInfo(t, false, TestDb.Db, conn),
                    t => SafeController.DecryptDataTableReceiverInfo(t, false, TestDb.Db, conn, trans),
                    t => SafeController.DecryptDataTableReceiverInfo(t, false, TestDb.Db, conn, trans, null)
                };
                foreach (Action<DataTable> decrypt in overloads)
                {
                    // Each overload gets a new table, so one overload's writes cannot make the
                    // next one's assertion pass.
                    DataTable table = Caller(id);
                    decrypt(table);
                    Assert.Equal(new object[] { id, "2", "张三", "13800000001", "010-88886666", "北京市朝阳区建国路 1 号" }, table.Rows[0].ItemArray);
                }
            }
        }

        [Fact]
        public void RowsWithOnlyStringIndexesAreLookedUpByTheLastPartOfTheirOrderNumber()
        {
            string shop = Shop();
            string indexed = TestDb.NewId("JD"), plain = TestDb.NewId("JD");
            string first = TestDb.NewId(), last = TestDb.NewId();
            // The EOrderID "first,last," ends in a comma. The assertion expects the lookup under
            // last, the final non-empty part; first has no registered reply.
            Order(shop, indexed, null, "name-index", first + "," + last + ",");
            // This order has neither a name index nor mobile ciphertext.
            string plainEOrderId = Order(shop, plain, null);
            OrderDecrypt.Orders[last] = new orderSensitiveInfo { receiver_name = "李四", receiver_mobile = "13900000002", receiver_telephone = "021-66668888", receiver_address = "上海市浦东新区 2 号" };
            // A reply is registered for the plain order only so that a lookup for it would show up
            // as a filled ReceiverName.
            OrderDecrypt.Orders[plainEOrderId] = new orderSensitiveInfo { receiver_name = "不该查" };

            // The table passed in has no receiver columns. DecryptReceiverInfo returns a result
            // table that holds EOrderID and the receiver columns for both orders.
            DataTable result = SafeController.DecryptReceiverInfo(TestDb.Orders(new string[0], indexed, plain));

            DataRow row = result.Select("RetailOrderID='" + indexed + "'").Single();
            // EOrderID in the result reads last rather than the stored "first,last," value, and
            // all four receiver fields come from the registered reply.
            Assert.Equal(new object[] { last, "李四", "13900000002", "021-66668888", "上海市浦东新区 2 号" },
                new[] { row["EOrderID"], row["ReceiverName"], row["ReceiverMobile"], row["ReceiverPhone"], row["ReceiverAddress"] });
            // The plain order was not looked up, so its name stays DBNull.
            Assert.Equal(DBNull.Value, result.Select("RetailOrderID='" + plain + "'").Single()["ReceiverName"]);
        }

        [Fact]
        public void IsDecryptMobilePairLooksUpSeventyCharacterMobilesInPagesOfTen()
        {
            string shop = Shop();
            // Eleven orders span two pages of ten: 10 in the first and 1 in the second. The
            // assertion then covers a row past the first page.
            string[] ids = Enumerable.Range(0, 11).Select(i => TestDb.NewId("JD")).ToArray();
            foreach (string id in ids)
            {
                // Order returns the EOrderID, which is the key the lookup uses.
                OrderDecrypt.Orders[Order(shop, id, _mobileForm)] = new orderSensitiveInfo { receiver_mobile = "mobile of " + id, receiver_telephone = "phone of " + id };
            }
            DataTable table = Caller(ids);

            // Database, connection and transaction are null. The pairs dictionary turns the mobile
            // lookup on for this call only.
            SafeController.DecryptDataTableReceiverInfo(table, false, null, null, null, new Dictionary<string, object> { { "IsDecryptMobile", true } });

            // Each row gets the mobile registered under its own order, in the caller's row order.
            Assert.Equal(ids.Select(id => "mobile of " + id), table.AsEnumerable().Select(r => r["ReceiverMobile"]));
            // The phone column was not in the 70-character form, so the looked-up phone is not written
            Assert.All(table.AsEnumerable(), r => Assert.Equal(DBNull.Value, r["ReceiverPhone"]));
        }

        [Fact]
        public void ShopOptionAloneTurnsOnTheMobileLookup()
        {
            string withOption = Shop(), without = Shop();
            // Only withOption has KS2_JDAlwaysDecryptMobile set to "1"; the other shop has no such
            // option.
            TestDb.Insert("KS2_Options", new { KSCustomer_ID = withOption, Key = "KS2_JDAlwaysDecryptMobile", Data = "1" });
            string on = TestDb.NewId("JD"), off = TestDb.NewId("JD");
            OrderDecrypt.Orders[Order(withOption, on, _mobileForm)] = new orderSensitiveInfo { receiver_mobile = "13700000003" };
            OrderDecrypt.Orders[Order(without, off, _mobileForm)] = new orderSensitiveInfo { receiver_mobile = "13700000004" };
            // Two identical caller tables, so the two call shapes below can be compared on equal
            // input.
            DataTable table = Caller(on, off), withPairs = Caller(on, off);

            // No pairs at all; only the shop option can switch the lookup on here.
            SafeController.DecryptDataTableReceiverInfo(table);
            // Pairs without IsDecryptMobile leave the decision to the option as well
            SafeController.DecryptDataTableReceiverInfo(withPairs, false, null, null, null, new Dictionary<string, object>());

            // The row from the shop with the option gets its mobile, and the other row stays
            // DBNull.
            Assert.Equal(new object[] { "13700000003", DBNull.Value }, table.AsEnumerable().Select(r => r["ReceiverMobile"]));
            Assert.Equal(new object[] { "13700000003", DBNull.Value }, withPairs.AsEnumerable().Select(r => r["ReceiverMobile"]));
        }

        [Fact]
        public void SplitOrdersThatShareAnOrderNumberAllGetTheLookedUpMobile()
        {
            string shop = Shop(), original = TestDb.NewId();
            string[] ids = { TestDb.NewId("JD"), TestDb.NewId("JD") };
            foreach (string id in ids)
            {
                // Each part has its own EOrderID and names the original order in OldEOrderID
                TestDb.Insert("KS2_RetailOrder", new { RetailOrderID = id, EOrderID = id + "S", OldEOrderID = original, OrderType = 1, IsSplit = 1, KSCustomer_ID = shop, PlatformID = 2, ReceiverMobileEncrypt = _mobileForm });
            }
            // The single reply sits under the original order number the two parts share.
            OrderDecrypt.Orders[original] = new orderSensitiveInfo { receiver_mobile = "13700000005" };
            DataTable table = Caller(ids);

            SafeController.DecryptDataTableReceiverInfo(table, false, null, null, null, new Dictionary<string, object> { { "IsDecryptMobile", true } });

            // Both parts read the same mobile from that one reply.
            Assert.Equal(new object[] { "13700000005", "13700000005" }, table.AsEnumerable().Select(r => r["ReceiverMobile"]));
        }

        [Fact]
        public void NotProcessAddressLeavesTheCallersAddress()
        {
            string shop = Shop();
            string id = TestDb.NewId("JD");
            // Only name and address ciphertext are stored for this order.
            TestDb.Insert("KS2_RetailOrder", new { RetailOrderID = id, KSCustomer_ID = shop, PlatformID = 2, ReceiverNameEncrypt = TDEClient.Encrypt("王五"), ReceiverAddressEncrypt = TDEClient.Encrypt("广州市天河区 3 号") });
            DataTable table = Caller(id);
            // The caller's row already holds a masked address before the call.
            table.Rows[0]["ReceiverAddress"] = "广州市天河区***";

            // Passing true for notProcessAddress restores the name but keeps the caller's address
            // value.
            SafeController.DecryptDataTableReceiverInfo(table, true);

            Assert.Equal(new object[] { "王五", "广州市天河区***" }, new[] { table.Rows[0]["ReceiverName"], table.Rows[0]["ReceiverAddress"] });
        }
    }
}
