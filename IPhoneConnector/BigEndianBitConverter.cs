/*
 * Reads big-endian (network order) integers out of a byte array whatever the host byte order is.
 * On a little-endian host, each ToXxx method copies the value's bytes in reverse into a fresh
 * array through ReverseBytes and decodes that from index 0; on a big-endian host it decodes the
 * caller's bytes in place. ReverseBytes is also used on its own to put host-order bytes into
 * big-endian order before sending.
 */
using System;

namespace IPhoneConnector {
    /// <summary>
    /// Converts bytes to primitive types after re-ordering the bytes if necessary,
    /// so we always get the right result on both big and little endian systems.
    /// </summary>
    public static class BigEndianBitConverter {
        public static short ToInt16(byte[] value, int startIndex) {
            if (BitConverter.IsLittleEndian) {
                return BitConverter.ToInt16(ReverseBytes(value, startIndex, 2), 0);
            }
            return BitConverter.ToInt16(value, startIndex);
        }

        public static ushort ToUInt16(byte[] value, int startIndex) {
            if (BitConverter.IsLittleEndian) {
                return BitConverter.ToUInt16(ReverseBytes(value, startIndex, 2), 0);
            }
            return BitConverter.ToUInt16(value, startIndex);
        }

        public static int ToInt32(byte[] value, int startIndex) {
            if (BitConverter.IsLittleEndian) {
                return BitConverter.ToInt32(ReverseBytes(value, startIndex, 4), 0);
            }
            return BitConverter.ToInt32(value, startIndex);
        }

        public static uint ToUInt32(byte[] value, int startIndex) {
            if (BitConverter.IsLittleEndian) {
                return BitConverter.ToUInt32(ReverseBytes(value, startIndex, 4), 0);
            }
            return BitConverter.ToUInt32(value, startIndex);
        }

        public static long ToInt64(byte[] value, int startIndex) {
            if (BitConverter.IsLittleEndian) {
                return BitConverter.ToInt64(ReverseBytes(value, startIndex, 8), 0);
            }
            return BitConverter.ToInt64(value, startIndex);
        }

        /// <summary>
        /// Copies the bytes from offset through offset+count-1 into a new array of length count in
        /// reverse order, leaving inArray untouched; for example 00 00 01 2C becomes 2C 01 00 00,
        /// which a little-endian BitConverter reads as 300.
        /// </summary>
        public static byte[] ReverseBytes(byte[] inArray, int offset, int count) {
            int mpIndex = count;
            byte[] outArray = new byte[count];
            for (int i = offset; i < (offset + count); ++i) {
                outArray[--mpIndex] = inArray[i];
            }
            return outArray;
        }
    }
}
