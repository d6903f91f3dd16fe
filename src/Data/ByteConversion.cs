/*
 * Writes numbers and times into a byte array lowest byte first at a running index, and reads them
 * back. The ref overloads move the index past the bytes used, so consecutive calls lay fields end
 * to end. A DateTime takes 8 bytes from ToBinary, and a latitude or longitude takes 3 bytes
 * holding a scaled magnitude and a sign bit. An array too short for the index plus the field size
 * makes the indexing throw.
 */
using System;

namespace SolmeRix.Data
{
    public static class ByteConversion
    {
        // PDW timestamp size has been increased to 8 bytes; DateTime.Binary() ints are 64 bits in length.
        public static void DateTimeToByteArray(DateTime t, byte[] bArray, ref int index)
        {
            // ToBinary packs the Kind together with the ticks, and DateTime.FromBinary in
            // ByteArrayToDateTime restores both.
            long tBinary = t.ToBinary();

            bArray[index] = (byte)((tBinary) & 0xFF);
            bArray[index + 1] = (byte)((tBinary >> 8) & 0xFF);
            bArray[index + 2] = (byte)((tBinary >> 16) & 0xFF);
            bArray[index + 3] = (byte)((tBinary >> 24) & 0xFF);
            bArray[index + 4] = (byte)((tBinary >> 32) & 0xFF);
            bArray[index + 5] = (byte)((tBinary >> 40) & 0xFF);
            bArray[index + 6] = (byte)((tBinary >> 48) & 0xFF);
            bArray[index + 7] = (byte)((tBinary >> 56) & 0xFF);

            index += 8;
        }

        public static DateTime ByteArrayToDateTime(byte[] bArray, ref int index)
        {
            long value = 0;
            for (int i = 0; i < 8; ++i)
                value |= ((long)bArray[(i + index)]) << (8 * i);
            index += 8;
            return DateTime.FromBinary(value);
        }

        /// <summary>
        /// Scales degrees by 46603 and truncates toward zero; bit 23 carries the sign and bits 0 to
        /// 22 hold the magnitude. For example, 45.5 becomes 2120436 (0x205AF4), and -45.5 is the
        /// same value with 0x800000 set. Magnitudes must stay below about 180.0015 (2^23/46603), or
        /// they reach bit 23.
        /// </summary>
        public static void LatLongToByteArray(Double value, byte[] bArray, ref int index)
        {
            int iValue;
            if (value >= 0)
                iValue = (int)(value * 46603);
            else
            {
                iValue = (int)(-value * 46603); //-value so that all is positive
                iValue |= 0x800000; //sets sign - index
            }

            bArray[index] = (byte)((iValue) & 0xFF);
            bArray[index + 1] = (byte)((iValue >> 8) & 0xFF);
            bArray[index + 2] = (byte)((iValue >> 16) & 0xFF);

            index += 3;
        }

        /// <summary>
        /// Reverses LatLongToByteArray: it rebuilds the 24-bit value, then clears bit 23 and
        /// negates the result when that bit was set. Truncation on writing limits precision to
        /// 1/46603 of a degree, about 0.000021.
        /// </summary>
        public static double ByteArrayToLatLong(byte[] bytes, ref int index)
        {
            int result = (bytes[index + 2] << 16) |
                         (bytes[index + 1] << 8) |
                         (bytes[index]);
            double dResult;
            if ((result & 0x800000) == 0)
                dResult = (double)result / 46603;
            else
            {
                result = result & ~0x800000;
                dResult = -((double)result) / 46603;
            }
            index += 3;
            return dResult;
        }

        /// <summary>
        /// Writes the two's-complement bits, so a negative int read through ByteArrayToUINT32 comes
        /// back as a large unsigned value, for example -1 as 4294967295.
        /// </summary>
        public static void Int32ToByteArray(Int32 i, byte[] bArray, ref int index)
        {
            bArray[index] = (byte)(i & 0xff);
            bArray[index + 1] = (byte)((i >> 8) & 0xff);
            bArray[index + 2] = (byte)((i >> 16) & 0xff);
            bArray[index + 3] = (byte)((i >> 24) & 0xff);
            index += 4;
        }

        public static uint ByteArrayToUINT32(byte[] bArray, ref int startIndex)
        {
            int idx = startIndex;
            startIndex += 4;
            return (((uint)bArray[idx + 3]) << 24) + (((uint)bArray[idx + 2]) << 16)
                + (((uint)bArray[idx + 1]) << 8) + (bArray[idx]);
        }

        /// <summary>
        /// Reads like the ref overload but leaves the index where it was.
        /// </summary>
        public static uint ByteArrayToUINT32(byte[] bArray, int startIndex)
        {
            int idx = startIndex;
            return (((uint)bArray[idx + 3]) << 24) + (((uint)bArray[idx + 2]) << 16)
                + (((uint)bArray[idx + 1]) << 8) + (bArray[idx]);
        }

        public static void UInt16ToByteArray(UInt16 i, byte[] bArray, ref int index)
        {
            bArray[index] = (byte)(i & 0xff);
            bArray[index + 1] = (byte)((i >> 8) & 0xff);
            index += 2;
        }

        /// <summary>
        /// Lowest byte first: 0x34 then 0x12 read as 0x1234.
        /// </summary>
        public static UInt16 ByteArrayToUINT16(byte[] bArray, ref int startIndex)
        {
            byte lsbyte = bArray[startIndex];
            UInt16 msbyte = (UInt16)(bArray[startIndex + 1] << 8);
            startIndex += 2;
            return (UInt16)(lsbyte + msbyte);
        }

        public static UInt16 ByteArrayToUINT16(byte[] bArray, int startIndex)
        {
            byte lsbyte = bArray[startIndex];
            UInt16 msbyte = (UInt16)(bArray[startIndex + 1] << 8);
            return (UInt16)(lsbyte + msbyte);
        }
    }
}
