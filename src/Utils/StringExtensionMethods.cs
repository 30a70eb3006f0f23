/*
 * Small helpers: a lazy string split driven by a character predicate, a ToString that accepts
 * null, and a lenient boolean-to-text conversion.
 */
using System;
using System.Collections.Generic;

namespace BusinessLayer.Common.Utils
{
    public static class StringExtensionMethods
    {
        /// <summary>
        /// Separator characters are dropped but empty pieces are kept, so "a,,b" yields "a", "" and
        /// "b".
        /// </summary>
        public static IEnumerable<string> Split(this string str, Func<char, bool> controller)
        {
            var start = 0;
            for (var i = 0; i < str.Length; i++)
            {
                if (controller(str[i]))
                {
                    yield return str.Substring(start, i - start);
                    start = i + 1;
                }
            }
            yield return str.Substring(start);
        }

        public static string TryParseToString(this object value)
        {            
            return value == null ? string.Empty : value.ToString();
        }

        /// <summary>
        /// Returns "true" only for text that bool.TryParse reads as true. Null, "false" or
        /// unparsable text gives "false".
        /// </summary>
        public static string TryParseBooleanToString(this string source)
        {
            var value = false;
            bool.TryParse(source, out value);
            return value.ToString().ToLower();
        }
    }
}
