/*
 * Column names of the retail order table as constants, so callers index rows and tables by these
 * instead of literals.
 */
namespace Brineren.Entity
{
    /// <summary>
    /// 零售订单表 KS2_RetailOrder 的列名
    /// </summary>
    public class KS2_RetailOrderEntity
    {
        /// <summary>
        /// Each value equals its constant name without the two leading underscores; a new column
        /// should follow the same pattern.
        /// </summary>
        public const string __PlatformID = "PlatformID";
        public const string __RetailOrderID = "RetailOrderID";
        public const string __KSCustomer_ID = "KSCustomer_ID";
        public const string __EOrderID = "EOrderID";
        public const string __OldEOrderID = "OldEOrderID";
        public const string __OrderType = "OrderType";
        public const string __IsManual = "IsManual";
        public const string __IsManualUpdateReceiverInfo = "IsManualUpdateReceiverInfo";
        /// <summary>
        /// Each receiver field (Name, Mobile, Phone, Address) appears in three forms: plain,
        /// Encrypt and StringIndex. The encrypt-info query in KS2_OrderSafeProcess selects all
        /// twelve together.
        /// </summary>
        public const string __ReceiverName = "ReceiverName";
        public const string __ReceiverMobile = "ReceiverMobile";
        public const string __ReceiverPhone = "ReceiverPhone";
        public const string __ReceiverAddress = "ReceiverAddress";
        public const string __ReceiverNameEncrypt = "ReceiverNameEncrypt";
        public const string __ReceiverMobileEncrypt = "ReceiverMobileEncrypt";
        public const string __ReceiverPhoneEncrypt = "ReceiverPhoneEncrypt";
        public const string __ReceiverAddressEncrypt = "ReceiverAddressEncrypt";
        public const string __ReceiverNameStringIndex = "ReceiverNameStringIndex";
        public const string __ReceiverMobileStringIndex = "ReceiverMobileStringIndex";
        public const string __ReceiverPhoneStringIndex = "ReceiverPhoneStringIndex";
        public const string __ReceiverAddressStringIndex = "ReceiverAddressStringIndex";
    }
}
