namespace RaceAbsModel.Devices
{
    /// <summary>
    /// The key the unit expects for a security access seed.
    /// </summary>
    public static class SecurityAccessKey
    {
        private static readonly byte[] Mask = { 0x5A, 0xC3, 0x1F, 0x96 };

        public static byte[] FromSeed(byte[] seed)
        {
            byte[] key = new byte[seed.Length];
            for (int i = 0; i < seed.Length; i++)
            {
                int rotated = ((seed[i] << 3) | (seed[i] >> 5)) & 0xFF;
                key[i] = (byte)(rotated ^ Mask[i % Mask.Length] ^ i);
            }

            return key;
        }
    }
}
