/*
 * Builds the 4-byte and 8-byte forms from the 2-byte and 4-byte ones and keeps no state. An index
 * within the value's width of the array's end throws IndexOutOfRangeException.
 */
using System;

namespace IBM.XMS.Util
{
    /// <summary>
    /// Reads and writes big-endian values in byte arrays.
    /// </summary>
    public sealed class ArrayUtil
    {
        /// <summary>
        /// Private, so the class is used only through its static methods.
        /// </summary>
        private ArrayUtil()
        {
        }

        public static char ReadChar(byte[] array, int index)
        {
            return (char)ReadUShort(array, index);
        }

        public static void WriteChar(byte[] array, int index, char value)
        {
            WriteUShort(array, index, (ushort)value);
        }

        public static short ReadShort(byte[] array, int index)
        {
            // The cast reinterprets the bits: bytes 0xFF, 0xFE give -2.
            return (short)ReadUShort(array, index);
        }

        public static void WriteShort(byte[] array, int index, short value)
        {
            WriteUShort(array, index, (ushort)value);
        }

        public static ushort ReadUShort(byte[] array, int index)
        {
            // Bytes 0x12, 0x34 give 0x1234.
            return (ushort)((array[index] << 8) | array[index + 1]);
        }

        public static void WriteUShort(byte[] array, int index, ushort value)
        {
            array[index] = (byte)(value >> 8);
            array[index + 1] = (byte)value;
        }

        public static int ReadInt(byte[] array, int index)
        {
            // Shifting the first byte by 24 fills the sign bit, so bytes 0x80, 0, 0, 0 read as
            // int.MinValue.
            return (array[index] << 24) | (array[index + 1] << 16) | (array[index + 2] << 8) | array[index + 3];
        }

        public static void WriteInt(byte[] array, int index, int value)
        {
            array[index] = (byte)(value >> 24);
            array[index + 1] = (byte)(value >> 16);
            array[index + 2] = (byte)(value >> 8);
            array[index + 3] = (byte)value;
        }

        public static long ReadLong(byte[] array, int index)
        {
            // The low half is cast to uint so that a negative low int does not sign-extend over
            // the high 32 bits: bytes 00 00 00 00 FF FF FF FF read as 4294967295.
            return ((long)ReadInt(array, index) << 32) | (uint)ReadInt(array, index + 4);
        }

        public static void WriteLong(byte[] array, int index, long value)
        {
            WriteInt(array, index, (int)(value >> 32));
            WriteInt(array, index + 4, (int)value);
        }
    }
}
