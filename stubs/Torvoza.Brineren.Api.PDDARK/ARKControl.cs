// Stand-in for PDD's warehouse (ARK) service, which can't be reached from here: it keeps each
// request it accepts, so a run can read what was sent, and answers error_code 0 and sub_code 0; a
// request without token or delivery_order_code gets a non-zero code and a message.
using System.Collections.Generic;

namespace Torvoza.Brineren.Api.PDDARK
{
    public class BaseARKApiParam
    {
        public string client_id { get; set; }
        public string target_client_id { get; set; }
        public string appSecret { get; set; }
    }

    public class ARKControl
    {
        /// <summary>
        /// Requests the warehouse accepted
        /// </summary>
        public static readonly List<WmsOrderSendRequest> AcceptedRequests = new List<WmsOrderSendRequest>();

        public ARKControl(BaseARKApiParam param)
        {
        }

        public WmsOrderSendResponse CallARKBySendWMSOrder(WmsOrderSendRequest request, ref string msg)
        {
            WmsOrderSendRequest.Wms_order_send_request order = request.wms_order_send_request;
            if (string.IsNullOrWhiteSpace(order?.token) || string.IsNullOrWhiteSpace(order.delivery_order_code))
            {
                msg = "token and delivery_order_code are required";
                return new WmsOrderSendResponse { send_response = new WmsOrderSendResponse.SendResponse { error_code = 40001, sub_code = 1 } };
            }
            AcceptedRequests.Add(request);
            return new WmsOrderSendResponse { send_response = new WmsOrderSendResponse.SendResponse() };
        }
    }

    public class WmsOrderSendResponse
    {
        public SendResponse send_response { get; set; }

        public class SendResponse
        {
            public int error_code { get; set; }
            public int sub_code { get; set; }
        }
    }

    public class WmsOrderSendRequest
    {
        public Wms_order_send_request wms_order_send_request { get; set; }

        public class Wms_order_send_request
        {
            public string warehouse_code { get; set; }
            public string warehouse_type { get; set; }
            public string delivery_order_code { get; set; }
            public string source_order_code { get; set; }
            public string source_platform_code { get; set; }
            public string shop_nick { get; set; }
            public string order_time { get; set; }
            public string pay_time { get; set; }
            public int total_amount { get; set; }
            public string seller_message { get; set; }
            public string buyer_message { get; set; }
            public ReceiverInfo receiverInfo { get; set; }
            public List<Order_line_list> order_line_list { get; set; }
            public string token { get; set; }
            public string customerId { get; set; }
        }

        public class ReceiverInfo
        {
            public string name { get; set; }
            public string mobile { get; set; }
            public string phone { get; set; }
            public ReceiverAddress address { get; set; }
        }

        public class ReceiverAddress
        {
            public string province { get; set; }
            public string city { get; set; }
            public string district { get; set; }
            public string detail { get; set; }
        }

        public class Order_line_list
        {
            public string item_id { get; set; }
            public int item_quantity { get; set; }
            public string discount_amount { get; set; }
        }
    }
}
