/*
 * Two null-tolerant helpers: a regex test that treats a null input as no match, and a
 * case-insensitive dictionary lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CommonExtend
{
    /// <summary>
    /// 字符串和字典的扩展方法
    /// </summary>
    public static class Extension
    {
        /// <summary>
        /// 正则匹配，null 不匹配
        /// </summary>
        public static bool IsMatch(this string input, string pattern)
        {
            return input != null && Regex.IsMatch(input, pattern);
        }

        /// <summary>
        /// 按不区分大小写的键取值，字典为 null 或没有该键时返回默认值
        /// </summary>
        public static TValue GetDicValueCaseInsensitive<TValue>(this Dictionary<string, TValue> dic, string key, TValue defaultValue)
        {
            if (dic == null)
            {
                return defaultValue;
            }
            // The scan is linear; if keys differ only by case, such as "Id" and "ID", the first
            // one enumerated wins.
            foreach (KeyValuePair<string, TValue> pair in dic.Where(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)))
            {
                return pair.Value;
            }
            return defaultValue;
        }
    }
}
