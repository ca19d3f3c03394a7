using System;

namespace IBM.XMS.SIB.Comms
{
    /// <summary>
    /// Holds the message file names used by the comms trace
    /// </summary>
    internal class CommsDiagConst
    {
        /// <summary>
        /// The same message file name that the comms classes pass to Tr.Register.
        /// </summary>
        public const string CommsCommonMessagesFile = "IBM.XMS.CWSICMessages";
    }
}
