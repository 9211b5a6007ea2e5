/*
 * Creates an empty database file in the temp folder, runs the shipped schema script and inserts
 * one shop row. It then encrypts two sample orders held in a DataTable, stores their encrypted and
 * index columns in KS2_RetailOrder, and decrypts a copy of the plain columns. Database.Default is
 * set first because the helpers that take no db argument read it.
 */
using System;
using System.Data;
using System.IO;
using Brineren.Safe.Controller;
using DatabaseExtend;
using SqlServer;

/// <summary>
/// The host's part: a stand-in database made from the shipped schema and set as the default, one PDD
/// shop with two orders, their receiver details encrypted through the controller and stored, then
/// restored onto a fresh table.
/// </summary>
class Program
{
    static void Main()
    {
        string path = Path.Combine(Path.GetTempPath(), "brineren-example.db");
        // Removes the file left by an earlier run so the schema script starts on an empty
        // database; File.Delete does not throw when the file is absent.
        File.Delete(path);
        Database.Default = new Database(SqlServerFactory.Instance, "Data Source=" + path);
        Database db = Database.Default;
        db.ExecuteNonQuery(null, null, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Sql", "schema.sql")));
        // The shop row carries the same session key that EncryptReceiverInfo receives below, under
        // shop id C001.
        db.ExecuteNonQuery(null, null, "INSERT INTO KSCustomerEx (KSCustomer_ID, SellerNo, SessionKey) VALUES (@p0, @p1, @p2)", "C001", "示例店铺", "pdd-session-key");

        DataTable orders = new DataTable();
        orders.Columns.Add("RetailOrderID");
        orders.Columns.Add("ReceiverName");
        orders.Columns.Add("ReceiverMobile");
        orders.Columns.Add("ReceiverAddress");
        orders.Rows.Add("R1001", "张三", "13800000001", "上海市浦东新区世纪大道 100 号");
        orders.Rows.Add("R1002", "李四", "13900000002", "北京市朝阳区建国路 8 号");
        Print("Before", orders);

        // After this call the rows must have the Encrypt and StringIndex columns read below, or
        // the DataRow indexer throws.
        PDDSafeController.EncryptReceiverInfo("pdd-session-key", orders);
        foreach (DataRow row in orders.Rows)
        {
            db.ExecuteNonQuery(null, null, "INSERT INTO KS2_RetailOrder (RetailOrderID, KSCustomer_ID, PlatformID, ReceiverNameEncrypt, ReceiverMobileEncrypt, ReceiverAddressEncrypt, ReceiverNameStringIndex, ReceiverMobileStringIndex)"
                + " VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)", row["RetailOrderID"], "C001", 29, row["ReceiverNameEncrypt"], row["ReceiverMobileEncrypt"], row["ReceiverAddressEncrypt"], row["ReceiverNameStringIndex"], row["ReceiverMobileStringIndex"]);
        }
        Print("Stored", orders);

        // ToTable(false, ...) keeps every row but only the four plain columns, so Print shows no
        // encrypted column for the restored table.
        DataTable restored = orders.DefaultView.ToTable(false, "RetailOrderID", "ReceiverName", "ReceiverMobile", "ReceiverAddress");
        PDDSafeController.DecryptDataTableReceiverInfo(restored, false, null, null, null);
        Print("After", restored);
    }

    static void Print(string title, DataTable table)
    {
        Console.WriteLine(title + ":");
        foreach (DataRow row in table.Rows)
        {
            Console.WriteLine("  " + row["RetailOrderID"] + " | " + row["ReceiverName"] + " | " + row["ReceiverMobile"] + " | " + row["ReceiverAddress"]
                + (table.Columns.Contains("ReceiverNameEncrypt") ? " | " + row["ReceiverNameEncrypt"] : string.Empty));
        }
    }
}
