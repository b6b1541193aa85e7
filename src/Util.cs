using System;

namespace DalmeTo
{
    /// <summary>
    /// Checksums, RTX link date conversions and array helpers shared by the updaters.
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// CRC-16 with polynomial 0x1021, most significant bit first, over the first length bytes
        /// of data, starting from seed.
        /// </summary>
        public static ushort CRC16CCITT(byte[] data, ushort seed, uint length)
        {
            ushort crc = seed;
            for (uint i = 0; i < length; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }
            return crc;
        }

        /// <summary>
        /// The reflected CRC-32 register (polynomial 0xEDB88320) over the first length bytes of
        /// data, starting from seed. The final inversion is left to the caller.
        /// </summary>
        public static uint Crc32x(byte[] data, uint seed, uint length)
        {
            uint crc = seed;
            for (uint i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            return crc;
        }

        /// <summary>
        /// A link date is 5 BCD bytes: YY MM DD hh mm. The timestamp counts in mixed radix, so a
        /// later date always gives a larger value and an all-zero date gives 0.
        /// </summary>
        public static uint linkdate2timestamp(byte[] linkDate)
        {
            uint[] radix = { 100, 13, 32, 24, 60 };
            uint timestamp = 0;
            for (int i = 0; i < 5; i++)
            {
                timestamp = timestamp * radix[i] + (uint)((linkDate[i] >> 4) * 10 + (linkDate[i] & 0x0F));
            }
            return timestamp;
        }

        /// <summary>
        /// The inverse of linkdate2timestamp; fills the first 5 bytes of linkDate.
        /// </summary>
        public static void timestamp2linkdate(uint timestamp, byte[] linkDate)
        {
            uint[] radix = { 100, 13, 32, 24, 60 };
            for (int i = 4; i >= 0; i--)
            {
                uint value = timestamp % radix[i];
                timestamp /= radix[i];
                linkDate[i] = (byte)(((value / 10) << 4) | (value % 10));
            }
        }

        public static byte[] AddByteToArray(byte[] array, byte b)
        {
            byte[] result = new byte[array.Length + 1];
            Array.Copy(array, result, array.Length);
            result[array.Length] = b;
            return result;
        }
    }
}
