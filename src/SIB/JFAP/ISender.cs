/*
 * Sender with a send queue, a suspend flag, a count of outstanding sends and a completion
 * callback; AsyncSendHandler takes one request at a time.
 */
using System.Collections;
using IBM.XMS.Comms;

namespace IBM.XMS.SIB.JFAP
{
    internal interface ISender
    {
        bool Suspend { get; set; }
    	SendQueue Queue { get; }
    	int OutstandingSendCount { get; }
    	IoCompletionCallback SendCompleteCallback { get; set; }
    	
    	void AsyncSendHandler(SendRequest req);
    }
}
