/*
 * Formats bytes as zero-padded 8-digit binary strings, either one byte alone or a buffer as an
 * indexed list.
 */
using System;
using System.Linq;
using System.Text;

namespace SmartEmgLib.Utils
{
    class BinaryHelper
    {
        public static string ToBinary(byte b)
        {
            return Convert.ToString(b, 2).PadLeft(8, '0');
        }

        public static string ToBinary(byte[] buff) 
        {
            return ToBinary(buff, buff.Length);
        }
        /// <summary>
        /// Each byte appears as "index#bits, ", e.g. 5 at index 0 gives "0#00000101, "; len must
        /// not exceed the buffer length.
        /// </summary>
        public static string ToBinary(byte[] buff, int len)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < len; i++)
                sb.Append($"{i}#{ToBinary(buff[i])}, ");
            return sb.ToString();
        }
    }
}
