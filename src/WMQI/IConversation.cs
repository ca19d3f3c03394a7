/*
 * Conversation with send, receive into a range of a buffer, and request/reply; Receive and
 * RequestReplyExchange return an int.
 */
using System;
using IBM.XMS.Util;

namespace IBM.XMS.WMQI
{
    internal interface IConversation : IDisposable
    {
        void Activate();
        void Close();
        void Send(IByteBuffer data);
        int  Receive(IByteBuffer data, int offset, int len);
        int RequestReplyExchange(IByteBuffer data, IByteBuffer reply);
    }
}
