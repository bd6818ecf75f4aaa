/*
 * Computes a table-driven CRC-32. The static table, built once from the reflected polynomial,
 * holds the eight-shift remainder for each byte value, and CalculateCrc folds each data byte
 * through it using the low byte of the running value.
 */
namespace FirmwareUpdateApi
{
    public static class ChecksumCalculator
    {
        private static readonly uint[] table = CreateTable();

        /// <summary>
        /// The CRC-32 (polynomial 0x04C11DB7, reflected, as in zip and Ethernet) of the data.
        /// </summary>
        public static long CalculateCrc(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc = table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }

            // The final XOR undoes the all-ones start value, so empty data gives 0.
            return crc ^ 0xFFFFFFFF;
        }

        private static uint[] CreateTable()
        {
            var result = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint value = i;
                for (int bit = 0; bit < 8; bit++)
                {
                    value = (value & 1) != 0 ? 0xEDB88320 ^ (value >> 1) : value >> 1;
                }

                result[i] = value;
            }

            return result;
        }
    }
}
