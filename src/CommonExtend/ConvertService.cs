/*
 * Converts loosely typed database values into strings, numbers, booleans and dates. Every input
 * goes through ConvertToString first, which maps null and DBNull to an empty string that then
 * fails to parse. Parsing uses the invariant culture; in the Try methods NumberStyles.Number
 * allows group separators, so "1,5" parses as 15. UstomConvert shares the internal Try methods and
 * supplies its own fallback in place of 0 or false.
 */
using System;
using System.Globalization;

namespace CommonExtend
{
    /// <summary>
    /// 数据库值和字符串的类型转换：null、DBNull 或无法转换的值返回空值，不抛异常
    /// </summary>
    public static class ConvertService
    {
        /// <summary>
        /// 转成字符串，null 和 DBNull 为空字符串
        /// </summary>
        public static string ConvertToString(this object value)
        {
            return value == null || value is DBNull ? string.Empty : value.ToString();
        }

        /// <summary>
        /// 转成整数，无法转换时为 0
        /// </summary>
        public static int ConvertToInt(this object value)
        {
            return TryConvertToInt(value, out int result) ? result : 0;
        }

        /// <summary>
        /// 转成长整数，无法转换时为 0
        /// </summary>
        public static long ConvertToInt64(object value)
        {
            // NumberStyles.Integer allows no decimal point or separator, so "12.0" gives 0 here
            // although ConvertToInt accepts it.
            return long.TryParse(ConvertToString(value).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long result) ? result : 0;
        }

        /// <summary>
        /// 转成布尔值：非 0 的数字、"1" 和 "true" 为 true，其余为 false
        /// </summary>
        public static bool ConvertToBool(object value)
        {
            return TryConvertToBool(value, out bool result) && result;
        }

        /// <summary>
        /// 转成时间，无法转换时为 null
        /// </summary>
        public static DateTime? ConvertToDateTime(object value)
        {
            if (value is DateTime dateTime)
            {
                return dateTime;
            }
            return DateTime.TryParse(ConvertToString(value).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime result) ? result : (DateTime?)null;
        }

        internal static bool TryConvertToInt(object value, out int result)
        {
            result = 0;
            if (value is bool flag)
            {
                result = flag ? 1 : 0;
                return true;
            }
            // Parsing as decimal accepts fractions, and the range check keeps the cast from
            // overflowing; "12.9" becomes 12 because the cast truncates toward zero.
            if (!decimal.TryParse(ConvertToString(value).Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal number)
                || number < int.MinValue || number > int.MaxValue)
            {
                return false;
            }
            result = (int)number;
            return true;
        }

        internal static bool TryConvertToBool(object value, out bool result)
        {
            string text = ConvertToString(value).Trim();
            // bool.TryParse accepts "true" or "false" in any case. Failing that, any parseable
            // number counts, so "0.0" is false and "-3" is true; other text fails.
            if (bool.TryParse(text, out result))
            {
                return true;
            }
            if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal number))
            {
                result = number != 0;
                return true;
            }
            return false;
        }
    }
}
