using System;

namespace IBM.XMS.Util
{
    /// <summary>
    /// Bit operations on an int used as a set of up to 32 numbers; bit n stands for number n.
    /// </summary>
    public sealed class BitSet
    {
        private BitSet()
        {
        }

        /// <summary>
        /// The number of the most significant set bit, or 0 if no bit is set.
        /// </summary>
        public static int FindLeftMostBitNo(int bits)
        {
            // The shift must be logical. With a signed int that has bit 31 set, the sign bit would
            // be copied in and the loop would never end.
            uint b = (uint)bits;
            int n = 0;
            while ((b >>= 1) != 0)
            {
                n++;
            }
            // For example, 0x28 (binary 101000) gives 5. Inputs 1 and 0 both give 0.
            return n;
        }

        /// <summary>
        /// The number of the least significant set bit, or 0 if no bit is set.
        /// </summary>
        public static int FindRightMostBitNo(int bits)
        {
            uint b = (uint)bits;
            if (b == 0)
            {
                return 0;
            }
            int n = 0;
            while ((b & 1) == 0)
            {
                b >>= 1;
                n++;
            }
            return n;
        }

        public static void SetBit(ref int bits, int bitNo)
        {
            // C# masks the shift count to 5 bits, so a bitNo of 32 acts as 0.
            bits |= 1 << bitNo;
        }

        public static void ResetBit(ref int bits, int bitNo)
        {
            bits &= ~(1 << bitNo);
        }
    }
}
