/*
 * I/O priority levels, where Lowest is 0 and Highest is 15.
 */
namespace IBM.XMS.SIB.JFAP
{
    internal enum IoPriority
    {
        Lowest          = 0,
        /// <summary>
        /// Low has the same value as Lowest, 0.
        /// </summary>
        Low             = 0,
        LowPlusOne      = 1,
        MsgLow          = 2,
        MsgLowPlusOne   = 3,
        MsgLowPlusTwo   = 4,
        MsgLowPlusThree = 5,
        MsgLowPlusFour  = 6,
        MsgMedium       = 7,
        MsgMediumPlusOne= 8,
        MsgMediumPlusTwo= 9,
        MsgHighMinusTwo = 10,
        MsgHighMinusOne = 11,
        MsgHigh         = 12,
        MsgControl      = 13,
        MsgPhysicalControl = 14,
        HeartBeat       = 15,
        /// <summary>
        /// Highest has the same value as HeartBeat, 15; NumPriorities is one above it, which gives
        /// 16 levels numbered 0 to 15.
        /// </summary>
        Highest         = 15,
        NumPriorities   = 16,
        /// <summary>
        /// Set to -1, below every level from 0 to 15.
        /// </summary>
        LowerThanAll    = -1
    }
}
