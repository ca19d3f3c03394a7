using System;

namespace IBM.XMS.SIB.Comms
{
    /// <summary>
    /// Holds the trace group names
    /// </summary>
    internal class XmsTraceGroups
    {
        /// <summary>
        /// Trace group name kept in one constant so every user logs under the same string.
        /// </summary>
        public const string XmsSibCommsGroup = "XmsSibComms";
    }
}
