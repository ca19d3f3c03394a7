/*
 * Contract for a conversation that can share one link with other conversations. It carries an id,
 * attachments, metadata, heartbeat and transmission-size settings, and handshake outcome calls.
 * Data goes out through Send, which reports back through listeners, or through
 * RequestReplyExchange, which returns the reply as a ReplyData value. Clone takes a default
 * receive listener, and the same kind of listener can be registered with
 * RegisterDefaultReceiveListener.
 */
using System;
using IBM.XMS.Util;

namespace IBM.XMS.SIB.JFAP
{
    internal delegate void NewConversationEventHandler(object sender, ConversationEventArgs args);
    
    internal interface IConversation : IDisposable
    {
        bool First { get; }
        object Attachment { get; set; }
        object LinkLevelAttachment { get; set; }
        IConversationMetaData MetaData { get; }
        int Id { get; }
        int HeartbeatInterval { get; set; }
        int MaxTransmissionSize { get; set; }
        /// <summary>
        /// True when the given conversation uses the same link; ConversationsSharingSameLink lists
        /// all such conversations.
        /// </summary>
        bool SharesSameLinkAs(IConversation conv);
        IConversation [] ConversationsSharingSameLink { get; }
        IConversation Clone(IConversationReceiveListener defRecvListener);

        void HandshakeComplete();
        void HandshakeFailed();
        void Close();

        void RegisterDefaultReceiveListener(IConversationReceiveListener defReceiveListener);
        void Activate();

        /// <summary>
        /// The listener callbacks take the same segment type, request number, priority and state
        /// object, so a callback can be matched to the Send that caused it.
        /// </summary>
        void Send(IByteBuffer data, JFAPSegmentType segmentType, ushort requestNumber,
                  IoPriority priority, bool pooledBufferHint,
                  IReceiveListener recvListener, ISendListener sendListener, Object state);
        
        /// <summary>
        /// Overload that takes several buffers for one send.
        /// </summary>
        void Send(IByteBuffer [] data, JFAPSegmentType segmentType, ushort requestNumber,
                  IoPriority priority, bool pooledBufferHint,
                  IReceiveListener recvListener, ISendListener sendListener, Object state);
        
        /// <summary>
        /// Gives the reply as its return value instead of through listener callbacks.
        /// </summary>
        ReplyData RequestReplyExchange(IByteBuffer data, JFAPSegmentType segmentType, ushort requestNumber,
                                       IoPriority priority, bool pooledBufferHint);
        ReplyData RequestReplyExchange(IByteBuffer [] data, JFAPSegmentType segmentType, ushort requestNumber,
                                       IoPriority priority, bool pooledBufferHint);

        /// <summary>
        /// Write-only: the listener can be set but not read back.
        /// </summary>
        IConnectionClosedListener ConnectionClosedListener { set; }
    }
}
