/*
 * Callback for incoming data or a lost connection; both calls carry the segment type, request
 * number, priority, conversation and caller state.
 */
using System;
using IBM.XMS.Util;
using IBM.XMS.Core;

namespace IBM.XMS.SIB.JFAP
{
    internal interface IReceiveListener
    {
        /// <summary>
        /// Flags show whether the buffer came from the buffer pool and whether it is part of a
        /// request/reply exchange.
        /// </summary>
        void OnNewData(IByteBuffer data, JFAPSegmentType segmentType, ushort requestNumber, IoPriority priority,
                       IConversation conversation, bool allocatedFromBufferPool, bool partOfExchange, object state);
        void OnError(SIConnectionLostException exception, JFAPSegmentType segmentType, ushort requestNumber, IoPriority priority, IConversation conversation, Object state);
    }
}
