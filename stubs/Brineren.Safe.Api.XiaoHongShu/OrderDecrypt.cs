// Stand-in for the XiaoHongShu open-platform client, whose servers can't be reached from here: its
// ciphertext is #index#cipher# (a search index of the plaintext and the shared stand-in cipher under
// XiaoHongShu's key), which ApiEncryptClient recognises exactly. Decryption without the sensitive
// permission gives the desensitised (masked) values.
using System.Collections.Generic;
using System.Linq;
using Brineren.Entity;
using Brineren.Safe.Controller;
using StandIn;

namespace Brineren.Safe.Api.XiaoHongShu
{
    public class orderSensitiveInfo
    {
        public string OrderNo { get; set; }
        public string EOrderID { get; set; }
        public string ReceiverName { get; set; }
        public string ReceiverMobile { get; set; }
        public string ReceiverPhone { get; set; }
        public string ReceiverAddress { get; set; }
    }

    public static class ApiEncryptClient
    {
        private const string Platform = "XiaoHongShu";

        public static bool IsEncryptData(string value)
        {
            return Decrypt(value) != null;
        }

        /// <summary>
        /// XiaoHongShu's ciphertext of a plaintext, as the platform hands it out with its orders
        /// </summary>
        public static string Encrypt(string plain)
        {
            return string.IsNullOrEmpty(plain) ? plain : "#" + Index(plain) + "#" + StandInCipher.Encrypt(Platform, plain) + "#";
        }

        internal static string Decrypt(string value)
        {
            string[] parts = (value ?? string.Empty).Split('#');
            return parts.Length == 4 && value.StartsWith("#") ? StandInCipher.Decrypt(Platform, parts[2]) : null;
        }

        internal static string Index(string plain)
        {
            return StandInCipher.Index(Platform, plain);
        }
    }

    public class OrderDecrypt
    {
        /// <summary>
        /// The shop's authorisation; the stand-in needs no credentials to answer
        /// </summary>
        public OrderDecrypt(string appId, string appSecret, string accessToken)
        {
        }

        public OrderDecrypt(KSCustomerEx customer) : this(customer.AppKey, customer.AppSecret, customer.SessionKey)
        {
        }

        public List<orderSensitiveInfo> DecryptValue(bool isSensitive, string action, string appUserId, List<orderSensitiveInfo> orders)
        {
            return Map(orders, (field, value) => Mask(isSensitive, field, ApiEncryptClient.Decrypt(value)));
        }

        public List<orderSensitiveInfo> SearchValue(List<orderSensitiveInfo> orders)
        {
            return Map(orders, (field, value) => ApiEncryptClient.Index(value));
        }

        /// <summary>
        /// Each receiver field through convert(field name, value)
        /// </summary>
        private static List<orderSensitiveInfo> Map(List<orderSensitiveInfo> orders, System.Func<string, string, string> convert)
        {
            return orders.Select(o => new orderSensitiveInfo
            {
                OrderNo = o.OrderNo,
                EOrderID = o.EOrderID,
                ReceiverName = convert("ReceiverName", o.ReceiverName),
                ReceiverMobile = convert("ReceiverMobile", o.ReceiverMobile),
                ReceiverPhone = convert("ReceiverPhone", o.ReceiverPhone),
                ReceiverAddress = convert("ReceiverAddress", o.ReceiverAddress)
            }).ToList();
        }

        /// <summary>
        /// Without the sensitive permission the value is desensitised, masked the way the library masks
        /// </summary>
        private static string Mask(bool isSensitive, string field, string value)
        {
            return isSensitive ? value : YunMallSafeController.HideValue(field, value);
        }
    }
}
