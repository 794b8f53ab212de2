/*
 * String helpers for the HTTP parsing and the card data: header text to a case-insensitive
 * dictionary, trimming with an empty default, and conversion between byte arrays and hex strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EasySmartCardApp.util
{
    class StringUtil
    {
        /// <summary>
        /// 數值字串字典化
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static Dictionary<string, string> HeaderStr2DT(string data)
        {
            // Case-insensitive keys let callers look up "content-type" whatever casing the client
            // sent. Null or empty input returns null rather than an empty dictionary.
            Dictionary<string, string> dt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (String.IsNullOrEmpty(data))
                return null;
            string[] arr = { "\r\n" };
            string[] ary = data.Split(arr, StringSplitOptions.None);
            foreach (var item in ary)
            {
                var pa = item.Split(':');
                // The key is the text before the first colon and the value is the next
                // colon-separated piece, both trimmed. Lines without a colon get "", and a
                // repeated header keeps its last value.
                dt[Nvl(pa[0])] = Nvl(pa.Length > 1 ? pa[1] : null);
            }
            return dt;
        }

        /// <summary>
        /// 字串預設
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string Nvl(string str)
        {
            if (String.IsNullOrEmpty(str))
            {
                return "";
            }
            else
            {
                return str.Trim();
            }
        }

        /// <summary>
        /// byte[] 轉成16進位的字串
        /// </summary>
        /// <param name="ba"></param>
        /// <returns></returns>
        public static string ByteArrayToString(byte[] ba)
        {
            // Produces uppercase hex with no separators; e.g. {0x0A, 0xFF} becomes "0AFF".
            return BitConverter.ToString(ba).Replace("-", "");
        }

        /// <summary>
        /// 16進位的字串轉成byte[]
        /// </summary>
        /// <param name="hex"></param>
        /// <returns></returns>
        public static byte[] StringToByteArray(String hex)
        {
            // Reads two hex digits per byte; e.g. "0AFF" gives {0x0A, 0xFF}. An odd-length string
            // throws on its last lone digit.
            return Enumerable.Range(0, hex.Length)
             .Where(x => x % 2 == 0)
             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
             .ToArray();
        }
    }
}
