namespace IBM.XMS.SIB.JFAP
{
    /// <summary>
    /// Wire values of JFAP segment types used as constants.
    /// </summary>
    internal sealed class SegmentType
    {
        /// <summary>
        /// Wire value of the logical close segment, sent as a single byte.
        /// </summary>
        internal const byte LOGICAL_CLOSE = 10;
    }
}
