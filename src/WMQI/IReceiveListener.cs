/*
 * Callback for new data or a lost connection on a conversation, and both calls carry a state
 * object.
 */
using System;
using IBM.XMS.Util; 

namespace IBM.XMS.WMQI
{
    internal interface IReceiveListener
    {
        void OnNewData (IByteBuffer data, IConversation conversation, object state);
        void OnError(IBM.XMS.Core.SIConnectionLostException exception, IConversation conversation, Object state);
	}
}
