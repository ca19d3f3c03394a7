/*
 * State for each conversation: a connection object id, request numbers handed out one by one,
 * CommsString instances taken and handed back in pairs, and its comms and core connections.
 */
using IBM.XMS.Util;
using IBM.XMS.Core;
using IBM.XMS.Comms;

namespace IBM.XMS.SIB.JFAP
{
    internal interface IConversationState
    {
        int ConnectionObjectID { get; set; }
        ushort NextRequestNumber();
        CommsString GetCommsString();
        void ReleaseCommsString(CommsString commsString);
        ICommsConnection CommsConnection { get; set; }
        ISICoreConnection ISICoreConnection { get; set; }
    }
}
