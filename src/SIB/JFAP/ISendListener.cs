/*
 * Callback for a finished send or a lost connection; completion reports the bytes transferred and
 * passes back the pooled-buffer hint and caller state.
 */
using System;
using IBM.XMS.Util;
using IBM.XMS.Core;

namespace IBM.XMS.SIB.JFAP
{
    internal interface ISendListener
    {
        void OnSendComplete(int bytesTransferred, JFAPSegmentType segmentType, ushort requestNumber, IoPriority priority, IConversation conversation, bool pooledBufferHint, Object state);
        void OnError(SIConnectionLostException exception, JFAPSegmentType segmentType, ushort requestNumber, IoPriority priority, IConversation conversation, Object state);
    }
}
