/*
 * Computes a 16-bit CRC one byte at a time, using a 256-entry lookup table that each instance
 * builds from the constant P16. The list and array overloads fold the single-step overloads over
 * their input.
 */
using System.Collections.Generic;
using System.Linq;


namespace Shared
{
    public class Crc16
    {
        const ushort P16 = 0xA001;
        readonly ushort[] _table = new ushort[256];

        public Crc16()
        {
            InitTable();
        }

        void InitTable()
        {
            for (int n = 0; n < 256; n++)
            {
                ushort item = 0;
                ushort i = (ushort)n;

                // Walks the index least significant bit first and XORs in P16 whenever the low
                // bits of item and i differ, which builds a right-shifting (reflected) table.
                for (int j = 0; j < 8; j++)
                {
                    if (((item ^ i) & 1) > 0)
                        item = (ushort)((item >> 1) ^ P16);
                    else
                        item >>= 1;
                    i >>= 1;
                }

                _table[n] = item;
            }
        }

        public ushort Calculate(ushort crc, char c)
        {
            // Only the low 8 bits of the char are used, so a char above 0xFF gives the same result
            // as its low byte.
            ushort temp = (ushort)(0x00FF & c);
            ushort short1 = (ushort)(crc ^ temp);
            crc = (ushort)((crc >> 8) ^ _table[(short1 & 0xFF)]);
            return crc;
        }

        public ushort Calculate(char[] chars)
        {
            // Seeded with 0, so an empty array returns 0.
            return chars.Aggregate<char, ushort>(0, Calculate);
        }

        public ushort Calculate(ushort crc, byte b)
        {
            byte temp = (byte)(crc ^ b);
            crc = (ushort)((crc >> 8) ^ _table[temp]);
            return crc;
        }

        public ushort Calculate(IList<byte> bytes)
        {
            return bytes.Aggregate<byte, ushort>(0, Calculate);
        }

        public ushort CalculateFp41(IList<byte> bytes)
        {
            // Same fold as Calculate(IList<byte>) but seeded with 0xB001, so an empty list returns
            // 0xB001.
            return bytes.Aggregate<byte, ushort>(0xB001, Calculate);
        }
    }
}
