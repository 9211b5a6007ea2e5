// Stand-in for the company's central decryption service, which can't be reached from here. Its
// ciphertext takes each platform's form, with one key per platform of the shared stand-in cipher:
// YouZan (20) $cipher$1$, YunMall (42) the Base64 cipher alone, any other platform #index#cipher#.
// Search indexes are computed from the plaintext. Third-party (OMS) orders are read by oaid from a
// small in-memory store that its caller fills; requests and XiaoDian reports are kept so a run can read them.
using System.Collections.Generic;
using System.Linq;
using Brineren.Entity;
using StandIn;

namespace Brineren.Safe.Api.Central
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

    public class OrderDecrypt
    {
        /// <summary>
        /// Third-party orders with their plain receiver details, by oaid
        /// </summary>
        public static readonly Dictionary<string, OMSDecryptOrderInfo> OmsOrders = new Dictionary<string, OMSDecryptOrderInfo>();

        /// <summary>
        /// XiaoDian reports received: customer, report type and platform order numbers
        /// </summary>
        public static readonly List<(string KSCustomerID, int Type, List<string> EOrderIDs)> XiaoDianReports = new List<(string, int, List<string>)>();

        /// <summary>
        /// Requests received: method, customer, platform and the orders sent
        /// </summary>
        public static readonly List<(string Method, string KSCustomerID, int PlatformID, List<orderSensitiveInfo> Orders)> Requests = new List<(string, string, int, List<orderSensitiveInfo>)>();

        public List<orderSensitiveInfo> DecryptValue(string ksCustomerId, int platformId, List<orderSensitiveInfo> orders)
        {
            Requests.Add((nameof(DecryptValue), ksCustomerId, platformId, orders.ToList()));
            return Map(orders, value => Decrypt(platformId, value));
        }

        public List<orderSensitiveInfo> EncryptValue(string ksCustomerId, int platformId, List<orderSensitiveInfo> orders)
        {
            Requests.Add((nameof(EncryptValue), ksCustomerId, platformId, orders.ToList()));
            return Map(orders, value => Encrypt(platformId, value));
        }

        public List<orderSensitiveInfo> SearchValue(string ksCustomerId, int platformId, List<orderSensitiveInfo> orders)
        {
            Requests.Add((nameof(SearchValue), ksCustomerId, platformId, orders.ToList()));
            return Map(orders, value => StandInCipher.Index(Platform(platformId), value));
        }

        /// <summary>
        /// Decryption for a viewer with the sensitive-data permission: the full plaintext
        /// </summary>
        public List<orderSensitiveInfo> SensitiveValue(string ksCustomerId, int platformId, List<orderSensitiveInfo> orders)
        {
            Requests.Add((nameof(SensitiveValue), ksCustomerId, platformId, orders.ToList()));
            return Map(orders, value => Decrypt(platformId, value));
        }

        public void XiaoDianOrdeReportList(string ksCustomerId, List<string> eOrderIds, int type)
        {
            XiaoDianReports.Add((ksCustomerId, type, eOrderIds.ToList()));
        }

        /// <summary>
        /// Receiver details of a third-party order by its oaid; an empty object when unknown
        /// </summary>
        public OMSDecryptOrderInfo GetDecryptOrderInfo(OMSDecryptOrderInfo info)
        {
            if (info.oaid == null || !OmsOrders.TryGetValue(info.oaid, out OMSDecryptOrderInfo order))
            {
                return new OMSDecryptOrderInfo();
            }
            return new OMSDecryptOrderInfo { oaid = order.oaid, EorderId = info.EorderId, name = order.name, mobile = order.mobile, tel = order.tel, detailAddress = order.detailAddress };
        }

        /// <summary>
        /// The platform's ciphertext of a plaintext
        /// </summary>
        public static string Encrypt(int platformId, string plain)
        {
            string cipher = StandInCipher.Encrypt(Platform(platformId), plain);
            if (string.IsNullOrEmpty(plain) || platformId == 42)
            {
                return cipher;
            }
            return platformId == 20 ? "$" + cipher + "$1$" : "#" + StandInCipher.Index(Platform(platformId), plain) + "#" + cipher + "#";
        }

        private static string Decrypt(int platformId, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }
            string[] parts = value.Split(platformId == 20 ? '$' : '#', System.StringSplitOptions.RemoveEmptyEntries);
            string cipher = platformId == 42 ? value : platformId == 20 ? parts.FirstOrDefault() : parts.ElementAtOrDefault(1);
            return StandInCipher.Decrypt(Platform(platformId), cipher);
        }

        private static string Platform(int platformId)
        {
            return "Central " + platformId;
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
