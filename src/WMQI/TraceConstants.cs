using IBM.XMS.Util;
using IBM.XMS.Core;
namespace IBM.XMS.WMQI
{
    /// <summary>
    /// Uses the same member names as JFAPTraceConstants with different values; qualify by namespace
    /// to pick the right set.
    /// </summary>
    internal struct TraceConstants
    {
        /// <summary>
        /// The MSG_GROUP contains the MSG tag , all CWSI messages have.
        /// Note that there is no leading slash in this group. Also there shouldnt be when
        /// the group tag is passed to RasLogging.
        /// </summary>
        internal const string MSG_GROUP = "XmsWmqi";

        /// <summary>
        /// The MSG_BUNDLE constants contains the path to the message bundle for XMS messages
        /// The is no leading slash in the bundle path to the bundle path, 
        /// neither, it should there when it is passes to RasLogging.
        /// </summary>
        internal const string MSG_BUNDLE = "IBM.XMS.CWSWIMessages";
    }
}
