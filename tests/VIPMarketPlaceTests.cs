/*
 * Checks that VIPMarketPlaceSafeController.EncryptReceiverInfo turns one row of plain receiver
 * fields into ciphertext and search indexes, and that its format check tells ciphertext from plain
 * text.
 */
using System;
using System.Data;
using System.Linq;
using StandIn;
using Xunit;

namespace Brineren.Safe.Controller.Tests
{
    public class VIPMarketPlaceTests
    {
        [Fact]
        public void EncryptReceiverInfoReplacesPlaintextWithCiphertextAndSearchIndexes()
        {
            string[] fields = Receiver.Fields, plain = Receiver.Plain;
            DataTable table = Receiver.Order(plain);

            VIPMarketPlaceSafeController.EncryptReceiverInfo("vip-session", table);

            DataRow row = table.Rows[0];
            Assert.All(fields, f => Assert.Equal(DBNull.Value, row[f]));
            Assert.All(fields, f => Assert.True(VIPMarketPlaceSafeController.isEncryptData(row[f + "Encrypt"].ToString())));
            // Each StringIndex column must hold StandInCipher.Index under "VIP" of the matching
            // plain value, in Receiver.Fields order.
            Assert.Equal(plain.Select(p => StandInCipher.Index("VIP", p)), fields.Select(f => row[f + "StringIndex"]));
            Assert.False(VIPMarketPlaceSafeController.isEncryptData(plain[0]));
            Assert.Equal("aW5kZXg=", VIPMarketPlaceSafeController.GetIndexData("SV@Y2lwaGVy##aW5kZXg=##"));
        }
    }
}
