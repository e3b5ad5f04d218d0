/*
 * Provides null-tolerant string extension helpers for trimming, parsing, case-insensitive matching
 * and truncation, each returning a neutral value instead of failing on a null receiver.
 */
using System;
using System.Linq;

namespace WelraRix.Eftpos.PayXCloudLink.Extensions
{
    static class StringEx
    {

        internal static string _Trim(this string str)
        {
            if (str == null)
                return null;

            return str.Trim();
        }

        internal static int _Int(this string str)
        {
            if (str == null)
                return 0;


            int i = 0;

            // TryParse leaves i at 0 on failure, so "", "12a" and null all give 0.
            Int32.TryParse(str, out i);

            return i;
        }

        internal static bool _Contains(this string str, string innerString)
        {
            if (str == null)
                return false;

            // Both sides are lowered, so "ABC" contains "b".
            return str.ToLower().Contains(innerString.ToLower());
        }

        public static bool _SameTrim(this string str, string otherString)
        {
            // Two nulls count as equal and one null as unequal. Otherwise " abc" and "ABC " are
            // equal after trimming and ignoring case.
            if (str == null & otherString == null)
                return true;

            if (str == null & otherString != null)
                return false;

            if (str != null & otherString == null)
                return false;

            return str.Trim().Equals(otherString.Trim(), StringComparison.InvariantCultureIgnoreCase);
        }

        public static string _Left(this string pData, int pLength)
        {
            if (pData == null)
                return null;

            // Strings at or under the limit come back unchanged, so "abc" with a limit of 5 gives
            // "abc".
            if (pData.Length <= pLength)
                return pData;

            return pData.Substring(0, pLength);
        }
    }
}
