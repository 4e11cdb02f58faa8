using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BrilaVoBridge
{
    public static class Extensions
    {
        /// <summary>
        /// Encodes the UTF-8 bytes of the string as Base64
        /// </summary>
        public static string CreateBase64(this string s)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        }

        /// <summary>
        /// Decodes a Base64 string into UTF-8 text
        /// </summary>
        public static string DecodeBase64(this string s)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(s));
        }

        /// <summary>
        /// MD5 hash of the UTF-8 bytes of the string, as lower-case hex
        /// </summary>
        public static string CreateMD5(this string s)
        {
            using (MD5 md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("x2")));
            }
        }
    }
}
