namespace Doppler.CRC
{
    /// <summary>
    /// The 16-bit CRC of the MPT and remote links: generator polynomial 0x8005 in its bit-reflected
    /// form (0xA001), starting value 0, no final XOR.
    /// </summary>
    public static class CRCCalculator
    {
        static readonly ushort[] table = MakeTable();

        static ushort[] MakeTable()
        {
            ushort[] t = new ushort[256];
            for (int i = 0; i < 256; i++)
            {
                ushort crc = (ushort)i;
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                t[i] = crc;
            }
            return t;
        }

        /// <summary>
        /// The CRC of the whole array.
        /// </summary>
        public static uint CalcCRC(byte[] data)
        {
            return CalcCRC(data, 0, (uint)data.Length);
        }

        /// <summary>
        /// The CRC of count bytes from start.
        /// </summary>
        public static uint CalcCRC(byte[] data, int start, uint count)
        {
            ushort crc = 0;
            for (int i = start; i < start + count; i++)
                crc = (ushort)((crc >> 8) ^ table[(crc ^ data[i]) & 0xFF]);
            return crc;
        }
    }
}
