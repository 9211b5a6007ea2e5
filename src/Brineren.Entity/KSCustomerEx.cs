/*
 * Three settable strings for a shop's platform credentials, with no logic of their own.
 */
namespace Brineren.Entity
{
    /// <summary>
    /// 店铺的平台授权信息（表 KSCustomerEx）
    /// </summary>
    public class KSCustomerEx
    {
        public string AppKey { get; set; }
        public string AppSecret { get; set; }
        public string SessionKey { get; set; }
    }
}
