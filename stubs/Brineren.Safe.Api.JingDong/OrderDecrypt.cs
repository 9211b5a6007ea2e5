// Stand-in for the JD open-platform client, whose servers can't be reached from here: it decrypts
// TDE ciphertext and answers order lookups from a small in-memory store of the platform's orders,
// which its caller fills. An order the store lacks gives no result.
using System.Collections.Generic;
using System.Linq;
using Jd.ACES;

namespace Brineren.Safe.Api.JingDong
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
        /// <summary>
        /// The platform's orders with their plain receiver details, by platform order number
        /// </summary>
        public static readonly Dictionary<string, orderSensitiveInfo> Orders = new Dictionary<string, orderSensitiveInfo>();

        public List<orderSensitiveInfo> DecryptValue(List<orderSensitiveInfo> orders, string sessionKey)
        {
            return orders.Select(o => new orderSensitiveInfo
            {
                orders_no = o.orders_no,
                receiver_name = TDEClient.Decrypt(o.receiver_name),
                receiver_mobile = TDEClient.Decrypt(o.receiver_mobile),
                receiver_telephone = TDEClient.Decrypt(o.receiver_telephone),
                receiver_address = TDEClient.Decrypt(o.receiver_address)
            }).ToList();
        }

        /// <summary>
        /// Receiver details by platform order number
        /// </summary>
        public List<orderSensitiveInfo> GetOrderSensit(List<string> eOrderIds, string sessionKey)
        {
            return eOrderIds.Where(Orders.ContainsKey).Select(id => new orderSensitiveInfo
            {
                orders_no = id,
                receiver_name = Orders[id].receiver_name,
                receiver_mobile = Orders[id].receiver_mobile,
                receiver_telephone = Orders[id].receiver_telephone,
                receiver_address = Orders[id].receiver_address
            }).ToList();
        }

        /// <summary>
        /// Mobile and phone by numeric order number
        /// </summary>
        public List<orderSensitiveInfo> GetMobileList(List<long> orderIds, string appKey, string appSecret, string sessionKey, string sellerNo)
        {
            return orderIds.Select(id => id.ToString()).Where(Orders.ContainsKey).Select(id => new orderSensitiveInfo
            {
                orders_no = id,
                receiver_mobile = Orders[id].receiver_mobile,
                receiver_telephone = Orders[id].receiver_telephone
            }).ToList();
        }
    }
}
