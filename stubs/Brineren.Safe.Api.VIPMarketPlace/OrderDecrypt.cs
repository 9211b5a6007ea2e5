// Stand-in for the VIP marketplace client, whose servers can't be reached from here: ciphertext is
// SV1@cipher##index## (the shared stand-in cipher, and a search index of the plaintext).
using System.Collections.Generic;
using System.Linq;
using StandIn;

namespace Brineren.Safe.Api.VIPMarketPlace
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
        private const string Platform = "VIP";

        public List<orderSensitiveInfo> EncryptValue(List<orderSensitiveInfo> orders, string sessionKey)
        {
            return orders.Select(o => new orderSensitiveInfo
            {
                orders_no = o.orders_no,
                receiver_name = Encrypt(o.receiver_name),
                receiver_mobile = Encrypt(o.receiver_mobile),
                receiver_telephone = Encrypt(o.receiver_telephone),
                receiver_address = Encrypt(o.receiver_address)
            }).ToList();
        }

        private static string Encrypt(string value)
        {
            return string.IsNullOrEmpty(value) ? value : "SV1@" + StandInCipher.Encrypt(Platform, value) + "##" + StandInCipher.Index(Platform, value) + "##";
        }
    }
}
