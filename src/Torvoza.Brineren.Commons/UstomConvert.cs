/*
 * Generic wrappers over the ConvertService Try methods that return a caller-chosen default when
 * the value does not parse, where ConvertService itself returns 0 or false.
 */
using CommonExtend;

namespace Torvoza.Brineren.Commons
{
    /// <summary>
    /// 带默认值的类型转换
    /// </summary>
    public static class UstomConvert
    {
        /// <summary>
        /// 转成整数，无法转换时返回默认值
        /// </summary>
        public static int ToInt32<T>(T value, int defaultValue = 0)
        {
            return ConvertService.TryConvertToInt(value, out int result) ? result : defaultValue;
        }

        /// <summary>
        /// 转成布尔值，无法转换时返回默认值
        /// </summary>
        public static bool ToBool<T>(T value, bool defaultValue = false)
        {
            return ConvertService.TryConvertToBool(value, out bool result) ? result : defaultValue;
        }
    }
}
