/*
 * Converts ID3v2 integers between bytes and numbers, most significant byte first. Version 4 and
 * later use the low 7 bits of each byte, and earlier versions use all 8.
 */
namespace MetaData.MPEG.ID3v2
{
    internal class Utils
    {
        internal static uint DecodeSynchedInt(byte[] data, int version)
        {
            return DecodeSynchedInt(data, 0, (uint)data.Length, version);
        }

        /// <summary>
        /// Decode a synchiresed integer
        /// </summary>
        /// <param name="data"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        internal static uint DecodeSynchedInt(byte[] data, uint offset, uint len, int version)
        {
            uint value = 0;

            // Only the first four bytes from offset count; a shorter len puts its last byte in the
            // lowest place.
            uint maxIndex = len > 4 ? 3 : len - 1;

            for (int i = 0; i <= maxIndex; i++)
            {
                if (version >= 4)
                {
                    // Bytes 00 00 02 01 give 2<<7 | 1 = 257 here, and 0x0201 = 513 in the 8-bit
                    // branch below.
                    value |= (uint)((data[i + offset] & 0x7f) << ((int)(maxIndex - i) * 7));
                }
                else
                {
                    value |= (uint)data[i + offset] << ((int)(maxIndex - i) * 8);
                }
            }

            return value;
        }

        internal static byte[] EncodeSynchedInt(uint value, int version)
        {
            byte[] tmp = new byte[4];

            for (int i = 0; i < 4; i++)
            {
                if (version >= 4)
                {
                    // Each byte keeps 7 bits, so 257 encodes as 00 00 02 01 and any bits above the
                    // 28th are dropped.
                    tmp[i] = (byte)(value >> (3 - i) * 7 & 0x7f);
                }
                else
                {
                    tmp[i] = (byte)(value >> (3 - i) * 8 & 0xff);
                }
            }
            return tmp;
        }
    }
}
