// Stand-in for the PDD open-platform client, whose servers can't be reached from here: ciphertext is
// ~cipher~index~1~~ (the shared stand-in cipher, and a search index of the plaintext);
// WaybillTypeReport keeps what was reported and EncryptValue the size of each batch, so a run can
// read them.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;

namespace Brineren.Safe.Api.PDD
{
    public class orderSensitiveInfo
    {
        public string orders_no { get; set; }
        public string receiver_name { get; set; }
        public string receiver_mobile { get; set; }
        public string receiver_telephone { get; set; }
        public string receiver_address { get; set; }
    }

    public class OrderDecrypt
    {
        private const string Platform = "PDD";

        /// <summary>
        /// Waybill reports received: order numbers, report type and token
        /// </summary>
        public static readonly List<(List<string> OrderSns, int Type, string Token)> WaybillReports = new List<(List<string>, int, string)>();

        /// <summary>
        /// Number of orders in each EncryptValue call
        /// </summary>
        public static readonly List<int> EncryptBatches = new List<int>();

        public List<orderSensitiveInfo> DecryptValue(List<orderSensitiveInfo> orders, string sessionKey)
        {
            return Map(orders, value => StandInCipher.Decrypt(Platform, value?.Split('~', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()));
        }

        public List<orderSensitiveInfo> EncryptValue(List<orderSensitiveInfo> orders, string sessionKey)
        {
            EncryptBatches.Add(orders.Count);
            return Map(orders, value => string.IsNullOrEmpty(value) ? value : "~" + StandInCipher.Encrypt(Platform, value) + "~" + StandInCipher.Index(Platform, value) + "~1~~");
        }

        public object WaybillTypeReport(List<string> orderSns, int type, string sessionKey, string extra)
        {
            WaybillReports.Add((orderSns.ToList(), type, sessionKey));
            return new { success = true };
        }

        private static List<orderSensitiveInfo> Map(List<orderSensitiveInfo> orders, Func<string, string> convert)
        {
            return orders.Select(o => new orderSensitiveInfo
            {
                orders_no = o.orders_no,
                receiver_name = convert(o.receiver_name),
                receiver_mobile = convert(o.receiver_mobile),
                receiver_telephone = convert(o.receiver_telephone),
                receiver_address = convert(o.receiver_address)
            }).ToList();
        }
    }
}
