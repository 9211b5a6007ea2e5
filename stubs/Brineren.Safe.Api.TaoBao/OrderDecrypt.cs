// Stand-in for the Taobao open-platform client, whose servers can't be reached from here: fields are
// encrypted and decrypted through the SecurityClient stand-in (mobile as "phone", the rest as
// "simple"), and trade and OAID lookups read a small in-memory store of the platform's trades, which
// its caller fills. A trade the store lacks gives no result; an OAID it lacks goes to errorOrders.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Top.Api.Security;

namespace Brineren.Safe.Api.TaoBao
{
    public class orderSensitiveInfo
    {
        public string OrderNo { get; set; }
        public string EOrderId { get; set; }
        public string ReceiverName { get; set; }
        public string ReceiverMobile { get; set; }
        public string ReceiverPhone { get; set; }
        public string ReceiverAddress { get; set; }
        public string BuyerNick { get; set; }
        public string BuyerAlipayNo { get; set; }
        public string BuyerEmail { get; set; }
        public string OAID { get; set; }
        public string Scene { get; set; }
        public int SecretNoDays { get; set; }
        public bool IsNotOaidDecryptField { get; set; }
        public bool IsManualUpdateReceiverInfo { get; set; }
        public bool IsSplit { get; set; }
        public int OrderType { get; set; }
        public System.DateTime? Secret_no_expire_time { get; set; }
        public bool Privacy_protection { get; set; }
    }

    /// <summary>
    /// A trade of the platform: its status, and its OAID with the plain receiver details (the mobile
    /// may be a secret number such as 13800000000-1234, with its expiry and privacy flag)
    /// </summary>
    public class Trade
    {
        public string Status { get; set; }
        public orderSensitiveInfo Receiver { get; set; }
    }

    public class OrderDecrypt
    {
        /// <summary>
        /// The platform's trades, by trade number
        /// </summary>
        public static readonly Dictionary<long, Trade> Trades = new Dictionary<long, Trade>();

        /// <summary>
        /// The trade's oaid and status, in the caller's template type
        /// </summary>
        public T Fullinfo<T>(string sessionKey, long tid, T resultTemplate)
        {
            object response = Trades.TryGetValue(tid, out Trade trade)
                ? new { trade_fullinfo_get_response = new { trade = new { oaid = trade.Receiver.OAID, status = trade.Status } } }
                : new object();
            return JsonConvert.DeserializeAnonymousType(JsonConvert.SerializeObject(response), resultTemplate);
        }

        /// <summary>
        /// Receiver details by OAID (and the other encrypted fields of orders marked IsNotOaidDecryptField)
        /// </summary>
        public List<orderSensitiveInfo> EncryptValueByOAID(string sessionKey, string sellerNo, List<orderSensitiveInfo> orders, out List<orderSensitiveInfo> errorOrders)
        {
            List<orderSensitiveInfo> result = new List<orderSensitiveInfo>();
            errorOrders = new List<orderSensitiveInfo>();
            foreach (orderSensitiveInfo order in orders)
            {
                orderSensitiveInfo receiver = Trades.Values.Select(t => t.Receiver).FirstOrDefault(r => !string.IsNullOrEmpty(order.OAID) && r.OAID == order.OAID);
                if (receiver == null)
                {
                    errorOrders.Add(order);
                    continue;
                }
                orderSensitiveInfo info = order.IsNotOaidDecryptField ? Map(order, SecurityClient.Decrypt) : Answer(order);
                info.ReceiverName = receiver.ReceiverName;
                info.ReceiverMobile = receiver.ReceiverMobile;
                info.ReceiverPhone = receiver.ReceiverPhone;
                info.ReceiverAddress = receiver.ReceiverAddress;
                info.Secret_no_expire_time = receiver.Secret_no_expire_time;
                info.Privacy_protection = receiver.Privacy_protection;
                result.Add(info);
            }
            return result;
        }

        public List<orderSensitiveInfo> DecryptValue(string sessionKey, List<orderSensitiveInfo> orders)
        {
            return orders.Select(o => Map(o, SecurityClient.Decrypt)).ToList();
        }

        public List<orderSensitiveInfo> EncryptValue(string sessionKey, List<orderSensitiveInfo> orders)
        {
            return orders.Select(o => Map(o, SecurityClient.Encrypt)).ToList();
        }

        /// <summary>
        /// Each field through convert(value, type): the mobile as "phone", the rest as "simple"
        /// </summary>
        private static orderSensitiveInfo Map(orderSensitiveInfo order, System.Func<string, string, string> convert)
        {
            orderSensitiveInfo info = Answer(order);
            info.ReceiverName = convert(order.ReceiverName, "simple");
            info.ReceiverMobile = convert(order.ReceiverMobile, "phone");
            info.ReceiverPhone = convert(order.ReceiverPhone, "simple");
            info.ReceiverAddress = convert(order.ReceiverAddress, "simple");
            info.BuyerNick = convert(order.BuyerNick, "simple");
            info.BuyerAlipayNo = convert(order.BuyerAlipayNo, "simple");
            info.BuyerEmail = convert(order.BuyerEmail, "simple");
            return info;
        }

        /// <summary>
        /// The answer's entry for an order: its numbers, OAID and decryption scene
        /// </summary>
        private static orderSensitiveInfo Answer(orderSensitiveInfo order)
        {
            return new orderSensitiveInfo { OrderNo = order.OrderNo, EOrderId = order.EOrderId, OAID = order.OAID, Scene = order.Scene, SecretNoDays = order.SecretNoDays };
        }
    }
}
