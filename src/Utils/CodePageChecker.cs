/*
 * Finds which single-byte code pages can hold a string exactly, by converting it from UTF-16 to
 * each code page and back and comparing the result. Matches are also counted in the static
 * CodePageMatchCounters dictionary. These counts add up across all calls and are never cleared
 * here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BusinessLayer.Common.Utils
{
    public class CodePageChecker
    {
        static CodePageChecker()
        {
            CodePageMatchCounters = new Dictionary<EncodingInfo, int>();
        }

        public static Dictionary<EncodingInfo, int> CodePageMatchCounters { get; private set; }

        public static bool ContainsExtendedChars(string str)
        {
            return str.Any(ch => ch > 127);
        }

        /// <summary>
        /// Characters the code page cannot hold are replaced during conversion, so the
        /// round-tripped string differs and false is returned. Null or empty input always fits.
        /// </summary>
        public static bool FitCodePage(string str, int codePage)
        {
            if (string.IsNullOrEmpty(str))
            {
                str = string.Empty;
            }

            var encoding = Encoding.GetEncoding(codePage);
            var unicode = Encoding.Unicode;
            var arr = unicode.GetBytes(str);
            var convArr = Encoding.Convert(unicode, encoding, arr);
            var chars = new char[encoding.GetCharCount(convArr, 0, convArr.Length)];

            encoding.GetChars(convArr, 0, convArr.Length, chars, 0);

            var backStr = new string(chars);

            if (!str.Equals(backStr, StringComparison.Ordinal)) 
            {
                return false;
            }

            return true;
        }

        public static HashSet<EncodingInfo> GetMatchingCodePages(string str)
        {            
            var codePages = new HashSet<EncodingInfo>();  
          
            foreach (var info in Encoding.GetEncodings().Where(info => info.GetEncoding().IsSingleByte))
            {
                // Input with no character above 127 matches nothing: the set comes back empty and
                // no counter changes.
                if (ContainsExtendedChars(str) && FitCodePage(str, info.CodePage))
                {
                    codePages.Add(info);
                    int count;
                    // TryGetValue leaves count at 0 for a code page not seen before, so its first
                    // match stores 1.
                    CodePageMatchCounters.TryGetValue(info, out count);
                    CodePageMatchCounters[info] = count + 1;
                }
            }            
  
            return codePages;
        }
    }
}
