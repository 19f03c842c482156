/*
 * Converts ISBNs between the 10-digit and 13-digit forms after trimming whitespace and removing
 * hyphens.
 */
using System;

namespace MagSiteLib
{
    /// <summary>
    /// 10桁（ISBN）と13桁（ISBN-13）の相互変換を行えるクラス
    /// </summary>
    public static class Isbn
    {
        private static string strip(string src)
        {
            if (src == null) return null;
            return src.Trim().Replace("-", "");
        }

        /// <summary>
        /// Only a 13-digit code starting with 978 converts, and the nine middle digits are weighted
        /// 10 down to 2. For 9780000000019 the digits 000000001 give sum 2, m 9 and check '9', so
        /// the result is 0000000019; an m of 10 gives X and an m of 11 gives 0.
        /// </summary>
        public static bool TryConvertTo10(string src, out string result)
        {
            result = "";
            src = strip(src);
            if (src == null) return false;
            if (src.Length != 13) return false;
            if (!src.StartsWith("978")) return false;
            var s9 = src.Substring(3, 9);
            int sum = 0;
            int factor = 10;
            foreach (var c in s9)
            {
                sum += (c - '0') * factor--;
            }
            int m = 11 - sum % 11;
            result = s9 + "123456789X0"[m - 1];
            return true;
        }

        public static string ConvertTo10(string src)
        {
            string result;
            // Input shorter than 13 characters, or input that cannot be converted, comes back
            // unchanged.
            if (src.Length >= 13 && TryConvertTo10(src, out result)) return result;
            return src;
        }

        /// <summary>
        /// A 13-character input is returned stripped but unchecked. A 10-character input drops its
        /// check digit, gets 978 in front, and is weighted 1,3,1,3…; for 0000000019 that is
        /// 9+21+8+3 = 41, so check 9 and result 9780000000019.
        /// </summary>
        public static bool TryNormalizeTo13(string src, out string result)
        {
            result = strip(src);
            if (result == null) return false;
            if (result.Length == 13) return true;
            if (result.Length != 10) return false;
            if (result[0] < '0' || '9' < result[0]) return false;

            string s12 = "978" + result.Substring(0, 9);
            int sum = 0;
            for (int i = 0; i < s12.Length; ++i)
            {
                sum += (s12[i] - '0') * ((i & 1) == 0 ? 1 : 3);
            }
            int m = sum % 10;
            int check = (10 - m) % 10;

            result = s12 + check;
            return true;
        }
    }
}
