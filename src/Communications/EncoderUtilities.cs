/*
 * Byte helpers for the CIV frame and for packed BCD, where each byte holds two decimal digits with
 * the high digit in the upper nibble. double2bcd and bcd2double put the most significant digit
 * pair first. short2bcd, freq2bcd and bcd2freq put the least significant pair first.
 */
using System;

namespace SolmeRix.Communications
{
    static public class EncoderUtilities
    {
        /// <summary>
        /// The frame is two preamble bytes, destination, the fixed computer address, the payload
        /// and an end byte. For example, payload {0x03} sent to 0x40 gives FE FE 40 E0 03 FD.
        /// </summary>
        public static byte[] EncodeCIV(byte[] data, byte address)
        {
            byte[] encCiv = new byte[data.Length + 5];

            encCiv[0] = encCiv[1] = DecoderCIV.preChr;

            encCiv[2] = address;
            encCiv[3] = DecoderCIV.compAdr;

            Buffer.BlockCopy(data, 0, encCiv, 4, data.Length);

            encCiv[encCiv.Length - 1] = DecoderCIV.endChr;

            return encCiv;
        }

        public static double bcd2double(byte[] bcd, int startIndex, int nBytes, bool reverse)
        {
            byte[] bcdbuf = new byte[nBytes];
            Array.Copy(bcd, startIndex, bcdbuf, 0, nBytes);
            if (reverse) Array.Reverse(bcdbuf);
            return bcd2double(bcdbuf);

        }

        /// <summary>
        /// Most significant pair first: {0x12, 0x34} gives 12 × 100 + 34 = 1234.
        /// </summary>
        public static double bcd2double(byte[] bcd)
        {
            double d = 0;
            double i = 2 * (bcd.Length - 1);

            foreach (byte b in bcd)
            {
                d += bcd2Int(b) * Math.Pow(10, i);
                i -= 2;
            }
            return d;
        }

        public static uint bcd2Int(byte ch)
        {
            uint low = (ch & 0x0Fu);
            return (uint)(((ch >> 4) * 10) + low);
        }

        /// <summary>
        /// Meaningful only for 0 to 99: 59 gives 5 × 0x10 + 9 = 0x59.
        /// </summary>
        public static byte bcd(uint i)
        {
            uint high, low;
            high = i / 10;
            low = i - high * 10;
            return (byte)(high * 0x10 + low);
        }

        /// <summary>
        /// 1234 gives high 12 and low 34, so the result is {0x34, 0x12}.
        /// </summary>
        public static byte[] short2bcd(short i)
        {
            byte[] b = new byte[2];

            short high = (short)(i / 100);
            b[1] = bcd((uint)high);
            b[0] = bcd((uint)(i - high * 100));
            return b;
        }

        public static byte[] int2bcd(uint i)
        {
            return double2bcd(i);
        }

        public static byte[] int2bcd(uint i, int nBytes)
        {
            return double2bcd(i, nBytes);
        }

        public static byte[] double2bcd(double d)
        {
            // A value below one (zero included) has a whole part of one digit, so takes one byte.
            int nBytes = (int)(Math.Log10(Math.Max(d, 1.0)) / 2.0) + 1;

            return double2bcd(d, nBytes);
        }

        /// <summary>
        /// Peels digit pairs from the top: 12345 in 3 bytes gives {0x01, 0x23, 0x45}. Any fraction
        /// left at the last pair is truncated.
        /// </summary>
        public static byte[] double2bcd(double d, int nBytes)
        {
            byte[] bcdNum = new byte[nBytes];

            double i = (nBytes - 1) * 2;

            uint whole;
            double temp = d;

            for (int count = nBytes - 1; count >= 0; count--)
            {
                double exp = Math.Pow(10, i);
                whole = (uint)(temp / exp);
                bcdNum[nBytes - count - 1] = bcd(whole);
                temp -= whole * exp;
                i -= 2;
            }
            return bcdNum;
        }

        /// <summary>
        /// Scales by one million and writes pairs least significant first. For example, 14.25 in 5
        /// bytes gives {0x00, 0x00, 0x25, 0x14, 0x00}.
        /// </summary>
        public static byte[] freq2bcd(double d, int nBytes)
        {
            byte[] bcdNum = new byte[nBytes];

            double i = (nBytes - 1) * 2;

            uint whole;
            double temp = d * 1e6;

            for (int count = 0; count < nBytes; count++)
            {
                double exp = Math.Pow(10, i);
                whole = (uint)(temp / exp);
                bcdNum[nBytes - count - 1] = bcd(whole);
                temp -= whole * exp;
                i -= 2;
            }

            return bcdNum;
        }

        /// <summary>
        /// Reads five pairs, least significant first, and returns the unscaled integer, so the
        /// freq2bcd example bytes yield 14,250,000. An array shorter than six bytes returns 0.
        /// </summary>
        public static double bcd2freq(byte[] bcd, int startIndex)
        {
            if (bcd.Length < 6) return 0;
            double f = 0;
            double powCounter = 1;
            for (int i = startIndex; i < (startIndex + 5); i++)
            {
                f += bcd2Int(bcd[i]) * powCounter;
                powCounter *= 100;
            }
            return f;
        }
    }
}
