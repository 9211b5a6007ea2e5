// Stand-in for the AiKuCun open-platform client, whose servers can't be reached from here: its
// ciphertext is the shared stand-in cipher under AiKuCun's key, which ApiEncryptClient recognises
// exactly, and search indexes are computed from the plaintext.
using System.Collections.Generic;
using System.Linq;
using Brineren.Entity;
using StandIn;

namespace Brineren.Safe.Api.AiKuCun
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
        internal const string Platform = "AiKuCun";

        public static bool IsEncryptData(string value)
        {
            return StandInCipher.TryDecrypt(Platform, value, out _);
        }

        /// <summary>
        /// AiKuCun's ciphertext of a plaintext, as the platform hands it out with its orders
        /// </summary>
        public static string Encrypt(string plain)
        {
            return StandInCipher.Encrypt(Platform, plain);
        }
    }

    public class OrderDecrypt
    {
        /// <summary>
        /// The shop's authorisation; the stand-in needs no credentials to answer
        /// </summary>
        public OrderDecrypt(string appKey, string appSecret, string sellerNo)
        {
        }

        public OrderDecrypt(KSCustomerEx customer) : this(customer.AppKey, customer.AppSecret, customer.SessionKey)
        {
        }

        public List<orderSensitiveInfo> DecryptValue(List<orderSensitiveInfo> orders)
        {
            return Map(orders, value => StandInCipher.Decrypt(ApiEncryptClient.Platform, value));
        }

        public List<orderSensitiveInfo> SearchValue(string orderChannel, List<orderSensitiveInfo> orders)
        {
            return Map(orders, value => StandInCipher.Index(ApiEncryptClient.Platform, value));
        }

        private static List<orderSensitiveInfo> Map(List<orderSensitiveInfo> orders, System.Func<string, string> convert)
        {
            return orders.Select(o => new orderSensitiveInfo
            {
                OrderNo = o.OrderNo,
                EOrderID = o.EOrderID,
                ReceiverName = convert(o.ReceiverName),
                ReceiverMobile = convert(o.ReceiverMobile),
                ReceiverPhone = convert(o.ReceiverPhone),
                ReceiverAddress = convert(o.ReceiverAddress)
            }).ToList();
        }
    }
}
