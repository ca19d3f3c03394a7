/*
 * Integer offsets grouped by prefix: Multicast offsets run from 0 to 7, and the Tmins and
 * StartTime groups each have two slots starting at 0.
 */
namespace IBM.XMS.WMQI
{
    internal struct WmqiTableOffsets
    {
        /// <summary>
        /// The eight Multicast offsets run 0 through 7 with no gaps.
        /// </summary>
        internal const int MulticastTableTopic = 0;
        internal const int MulticastTablePartitionLabel = 1;
        internal const int MulticastTableGroupAddress = 2;
        internal const int MulticastTableEnabled = 3;
        internal const int MulticastTableReliable = 4;
        internal const int MulticastTableQop = 5;
        internal const int MulticastTableKey = 6;
        internal const int MulticastTableTimeStamp = 7;

        /// <summary>
        /// Tmins and StartTime both put PubEnd at 0, so in each group the second slot is 1.
        /// </summary>
        internal const int TminsPubEnd = 0;
        internal const int TminsTmin = 1;

        internal const int StartTimePubEnd = 0;
        internal const int StartTimeStamp = 1;
    }
}
