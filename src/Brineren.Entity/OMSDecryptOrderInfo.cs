/*
 * Property bag for one order's receiver data: identifiers (oaid, order, customer, platform) beside
 * name, mobile, tel and detailAddress, all strings with no validation.
 */
namespace Brineren.Entity
{
    /// <summary>
    /// 单个订单的收件人解密信息
    /// </summary>
    public class OMSDecryptOrderInfo
    {
        public string oaid { get; set; }
        public string EorderId { get; set; }
        public string ksCustomer_ID { get; set; }
        public string platformID { get; set; }
        public string platformCode { get; set; }
        public string name { get; set; }
        public string mobile { get; set; }
        public string tel { get; set; }
        public string detailAddress { get; set; }
    }
}
