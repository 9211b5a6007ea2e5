namespace Brineren.Tool
{
    /// <summary>
    /// 枚举
    /// </summary>
    public class Enumre
    {
        /// <summary>
        /// 平台
        /// </summary>
        public enum EnumPlatformID
        {
            TaoBao = 1
        }

        /// <summary>
        /// 订单类型
        /// </summary>
        public enum EnumKS2OrderType
        {
            /// <summary>
            /// 编辑/拆分单
            /// </summary>
            EditSplit = 1
        }

        /// <summary>
        /// 订单状态
        /// </summary>
        public enum EnumKS2OrderStatus
        {
            /// <summary>
            /// 淘宝买家取消
            /// </summary>
            TaoBaoUserCancel = 9,
            /// <summary>
            /// 淘宝后台取消
            /// </summary>
            TaoBaoAdminCancel = 10
        }
    }
}
