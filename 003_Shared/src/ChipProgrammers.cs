using System.Collections.Generic;
using System.Text;

namespace ChipProgrammers
{
    /// <summary>
    /// Byte helpers used to build and check Intel HEX records.
    /// </summary>
    public static class ByteExtensions
    {
        /// <summary>
        /// Two upper-case hex digits per byte, with no separator: { 0x02, 0xFA } gives "02FA".
        /// </summary>
        public static string ByteArrayToHexStr(this byte[] bytes)
        {
            StringBuilder builder = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                builder.Append(b.ToString("X2"));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Plain sum of the bytes; 02 00 00 04 00 00 gives 6.
        /// </summary>
        public static int ComputeByteCheckSum(this IList<byte> bytes)
        {
            int sum = 0;
            foreach (byte b in bytes)
            {
                sum += b;
            }
            return sum;
        }
    }
}
