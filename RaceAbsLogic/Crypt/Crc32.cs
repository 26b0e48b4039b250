namespace Crypt
{
    /// <summary>
    /// The standard IEEE CRC-32 (reflected polynomial 0xEDB88320), used to verify flashed sectors.
    /// </summary>
    public static class Crc32
    {
        private static readonly uint[] _table = BuildTable();

        /// <summary>
        /// Computes the CRC-32 of the first <paramref name="length"/> bytes of <paramref name="data"/>.
        /// A seed of 0 gives the usual CRC-32; the CRC of earlier data as seed continues it, so
        /// CRC32(b, lenB, CRC32(a, lenA, 0)) is the CRC of a followed by b.
        /// </summary>
        public static uint CRC32(byte[] data, uint length, uint seed)
        {
            uint crc = ~seed;
            for (uint i = 0; i < length; i++)
            {
                crc = _table[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            }
            return ~crc;
        }

        private static uint[] BuildTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }
                table[n] = c;
            }
            return table;
        }
    }
}
