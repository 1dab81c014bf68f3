/*
 * Writes bytes as text of base 16 digits, two per byte, and reads them back.
 */
using System;
using System.Text;

namespace Assets.Utilities.Data
{
    public static class BaseNumEncoding
    {
        public static string FastEncoding(byte[] bytes)
        {
            return Convert.ToHexString(bytes);
        }

        public static byte[] FastDecoding(string text)
        {
            return Convert.FromHexString(text);
        }

        /// <summary>
        /// The text's UTF-8 bytes, encoded.
        /// </summary>
        public static string Encode(string text)
        {
            return FastEncoding(Encoding.UTF8.GetBytes(text));
        }
    }
}
