/*
 * Sends batched message-handle operations (delete, read, read-and-delete, unlock) and a session
 * close to the server, each as one request/reply exchange over the conversation. Each set
 * operation holds the connection's shared close lock as a reader while it works. It checks the
 * session is open, then builds the request: connection object id, proxy id, an optional
 * transaction id, then the handle list from AppendHandlesToByteBuffer. It sends the request and
 * checks the reply status, and the read operations then decode a count followed by length-prefixed
 * messages through GetJMOFromBuffer. Close takes the same lock as a writer, so it waits for
 * in-flight set operations and keeps new ones out until the close reply has been handled.
 */
namespace IBM.XMS.SIB.Comms.Client
{
    using IBM.XMS;
    using IBM.XMS.Core;
    using IBM.XMS.Formats.MFP;
    using IBM.XMS.Formats.MFP.SIB;
    using IBM.XMS.SIB.JFAP;
    using IBM.XMS.Util;
    using System;
    using System.Threading;

    class BifurcatedConsumerSessionProxy : DestinationSessionProxy, IBifurcatedConsumerSession
    {
        /// <summary>
        /// Static reference to the trace for this class.
        /// </summary>
        private static readonly TraceComponent tc = Tr.Register(typeof(BifurcatedConsumerSessionProxy), "XmsSibComms", "IBM.XMS.CWSICMessages");

        private NLSHelper nls_ = tc.NLSHelper;

        /// <summary>
        /// Reader-writer lock taken from the ConnectionProxy's CloseLock, so it is shared with
        /// other proxies built from the same connection; the set operations hold it as readers and
        /// Close holds it as writer.
        /// </summary>
        ReaderWriterLock closeLock_;

        public BifurcatedConsumerSessionProxy(IConversation con, ConnectionProxy cp, IByteBuffer buf)
            : base(con, cp)
        {
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "BifurcatedConsumerSessionProxy");
            }

            InflateData(buf);
            closeLock_ = cp.CloseLock;

            if (tc.EntryEnabled)
            {
                Tr.Exit(tc, "BifurcatedConsumerSessionProxy");
            }
        }

        public virtual void DeleteSet(SIMessageHandle[] msgHandles, ISITransaction tran)
        {
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "DeleteSet", msgHandles.Length + " msg handles", tran);
            }

            // Taken before CheckAlreadyClosed so a concurrent Close, which needs the writer lock,
            // cannot complete between the check and the exchange.
            closeLock_.AcquireReaderLock(Timeout.Infinite);

            try
            {
                CheckAlreadyClosed();

                /* Determine the buffer size */
                int bufLength = SIMessageHandleLength * msgHandles.Length // handles
                                + 4 // number of handles
                                + 2 // connection object id
                                + 2 // proxy id
                                + 4; // transaction id

                // Sized exactly for the request; for 3 handles this is 16 * 3 + 4 + 2 + 2 + 4 = 60
                // bytes.
                IByteBuffer dsd = GetByteBuffer(bufLength);

                /* Work out the real transaction id */
                dsd.WriteShort((short)ConnectionObjectId);
                dsd.WriteShort(ProxyId);
                // A null transaction is sent as CommsConstants.NO_TRANSACTION; any other
                // transaction must be a LocalTransactionProxy, or the cast throws
                // InvalidCastException before anything is sent.
                if (tran == null)
                { /* Using container demarcated transactions */
                    dsd.WriteInt(CommsConstants.NO_TRANSACTION);
                }
                else
                {
                    dsd.WriteInt(((LocalTransactionProxy)tran).TransactionId);
                }

                // The handle list goes last, after the 8-byte prefix of ids and transaction id,
                // which is the field order the size above counts.
                AppendHandlesToByteBuffer(msgHandles, dsd);

                // Flip switches the buffer from writing to reading so the exchange sends the bytes
                // written above.
                dsd.Flip();

                ReplyData data = RequestReplyExchange(dsd,
                                                      JFAPSegmentType.DeleteSetDiscriminator,
                                                      MessagePriority.Medium, true);

                try
                {
                    CheckCommandCompletionStatus(data, JFAPSegmentType.DeleteSetReply);
                }
                finally
                {
                    // The reply buffer is released whether or not the status check throws.
                    data.data.Release();
                }
            }
            finally
            {
                // Released in finally so a failed exchange or status check cannot leave Close
                // waiting indefinitely for the writer lock.
                closeLock_.ReleaseReaderLock();
            }

            if (tc.EntryEnabled)
            {
                Tr.Exit(tc, "DeleteSet");
            }
        }

        public virtual ISIBusMessage[] ReadSet(SIMessageHandle[] msgHandles)
        {
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "ReadSet", msgHandles.Length + " msg handles");
            }

            ISIBusMessage[] jmoArray = null;

            closeLock_.AcquireReaderLock(Timeout.Infinite);

            try
            {
                CheckAlreadyClosed();

                /* Determine the buffer size */
                int bufLength = SIMessageHandleLength * msgHandles.Length  // handles
                                + 4 // length of array
                                + 2 // connection object id
                                + 2; // proxy id

                // Same layout as DeleteSet without the transaction id; for 3 handles this is 16 *
                // 3 + 4 + 2 + 2 = 56 bytes.
                IByteBuffer dsd = GetByteBuffer(bufLength);

                dsd.WriteShort((short)ConnectionObjectId);
                dsd.WriteShort(ProxyId);

                AppendHandlesToByteBuffer(msgHandles, dsd);

                dsd.Flip();

                ReplyData reply = RequestReplyExchange(dsd,
                                                       JFAPSegmentType.ReadSetDiscriminator,
                                                       MessagePriority.Medium, true);

                CheckCommandCompletionStatus(reply, JFAPSegmentType.ReadSetReply);
                IByteBuffer buffer = reply.data;

                // The reply body is a message count followed by that many length-prefixed
                // messages.
                int jmoArraySize = buffer.ReadInt();

                // A negative count, or one above the number of handles requested, is treated as a
                // broken connection rather than being used to size the array.
                if (jmoArraySize < 0 || jmoArraySize > msgHandles.Length)
                {
                    throw new SIConnectionLostException("Received some invalid data");
                }

                jmoArray = new ISIBusMessage[jmoArraySize];

                // Each GetJMOFromBuffer call advances the buffer past one message, so the loop
                // reads the messages in order.
                for (int i = 0; i < jmoArraySize; i++)
                {
                    jmoArray[i] = GetJMOFromBuffer(buffer);
                }
            }
            finally
            {
                closeLock_.ReleaseReaderLock();

                if (tc.EntryEnabled)
                {
                    Tr.Exit(tc, "ReadSet");
                }
            }

            return jmoArray;
        }

        public virtual ISIBusMessage[] ReadAndDeleteSet(SIMessageHandle[] msgHandles, ISITransaction tran)
        {
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "ReadAndDeleteSet", msgHandles.Length + " msg handles", tran);
            }

            ISIBusMessage[] jmoArray = null;

            closeLock_.AcquireReaderLock(Timeout.Infinite);

            try
            {
                CheckAlreadyClosed();

                /* Determine the buffer size */
                int bufLength = SIMessageHandleLength * msgHandles.Length  // msg handle
                                + 4 // no. of handles
                                + 2 // connection object id
                                + 2 // proxy id
                                + 4; // transaction id

                IByteBuffer dsd = GetByteBuffer(bufLength);

                dsd.WriteShort((short)ConnectionObjectId);
                dsd.WriteShort(ProxyId);
                // Same transaction encoding as DeleteSet: NO_TRANSACTION for null, otherwise the
                // LocalTransactionProxy's id.
                if (tran == null)
                { /* Using container demarcated transactions */
                    dsd.WriteInt(CommsConstants.NO_TRANSACTION);
                }
                else
                {
                    dsd.WriteInt(((LocalTransactionProxy)tran).TransactionId);
                }

                AppendHandlesToByteBuffer(msgHandles, dsd);

                dsd.Flip();

                ReplyData reply = RequestReplyExchange(dsd,
                                                       JFAPSegmentType.ReadAndDeleteSetDiscriminator,
                                                       MessagePriority.Medium, true);

                CheckCommandCompletionStatus(reply, JFAPSegmentType.ReadAndDeleteSetReply);
                IByteBuffer buffer = reply.data;

                int jmoArraySize = buffer.ReadInt();

                // Same bound as ReadSet: fewer messages than handles are accepted, more are not.
                if (jmoArraySize < 0 || jmoArraySize > msgHandles.Length)
                {
                    throw new SIConnectionLostException("Received some invalid data");
                }

                jmoArray = new ISIBusMessage[jmoArraySize];

                for (int i = 0; i < jmoArraySize; i++)
                {
                    jmoArray[i] = GetJMOFromBuffer(buffer);
                }
            }
            finally
            {
                closeLock_.ReleaseReaderLock();

                if (tc.EntryEnabled)
                {
                    Tr.Exit(tc, "ReadAndDeleteSet");
                }
            }

            return jmoArray;
        }

        public virtual void UnlockSet(SIMessageHandle[] msgHandles)
        {
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "UnlockSet", msgHandles.Length + " msg handles");
            }

            closeLock_.AcquireReaderLock(Timeout.Infinite);

            try
            {
                CheckAlreadyClosed();

                /* Determine the buffer size */
                int bufLength = SIMessageHandleLength * msgHandles.Length  // handles
                                + 4 // no. of handles
                                + 2 // connection object id
                                + 2; // proxy id

                // No transaction is sent, so the request is the 8-byte id prefix plus handles, as
                // in ReadSet.
                IByteBuffer miu = GetByteBuffer(bufLength);

                miu.WriteShort((short)ConnectionObjectId);
                miu.WriteShort(ProxyId);

                AppendHandlesToByteBuffer(msgHandles, miu);

                miu.Flip();

                ReplyData reply = RequestReplyExchange(miu,
                                                       JFAPSegmentType.UnlockSetDiscriminator,
                                                       MessagePriority.Medium, true);

                try
                {
                    // Only the completion status matters here; the reply body is not read before
                    // it is released.
                    CheckCommandCompletionStatus(reply, JFAPSegmentType.UnlockSetReply);
                }
                finally
                {
                    reply.data.Release();
                }
            }
            finally
            {
                closeLock_.ReleaseReaderLock();
            }

            if (tc.EntryEnabled)
            {
                Tr.Exit(tc, "UnlockSet");
            }
        }

        public override void Close()
        {
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "Close");
            }

            // An already-closed session returns without any server exchange, so repeated Close
            // calls send nothing.
            if (!IsClosed)
            {
                try
                {
                    // The writer lock waits until every reader of the shared lock, including
                    // DeleteSet, ReadSet, ReadAndDeleteSet and UnlockSet, has released it, and
                    // keeps new readers out until the close finishes.
                    closeLock_.AcquireWriterLock(Timeout.Infinite);

                    // Four bytes: the two-byte connection object id followed by the two-byte proxy
                    // id.
                    IByteBuffer buffer = GetByteBuffer(4);
                    buffer.WriteShort((short)ConnectionObjectId);
                    buffer.WriteShort(ProxyId);
                    buffer.Flip();

                    ReplyData data =
                    RequestReplyExchange(buffer,
                                         JFAPSegmentType.CloseConsumerSessionDiscriminator,
                                         MessagePriority.Medium,
                                         true);

                    try
                    {
                        CheckCommandCompletionStatus(data, JFAPSegmentType.CloseConsumerSessReply);
                    }
                    finally
                    {
                        data.data.Release();
                    }

                    // Set only after the close reply passes its status check; if the check throws,
                    // the session stays open and a later Close tries again.
                    Closed = true;
                }
                finally
                {
                    closeLock_.ReleaseWriterLock();
                }
            }

            if (tc.EntryEnabled)
            {
                Tr.Exit(tc, "Close");
            }
        }

        private ISIBusMessage GetJMOFromBuffer(IByteBuffer buf)
        {
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "GetJMOFromBuffer", buf);
            }

            ISIBusMessage msg = null;
            // Each message is preceded by an 8-byte length, narrowed here to int.
            int jmoLen = (int)buf.ReadLong();
            try
            {
                // The message is built straight from the buffer's backing array at the current
                // position, then the position is moved past it so the next call finds the next
                // length prefix.
                msg = JsMessageFactory.Instance.CreateInboundJsMessage(buf.ByteArray, buf.Position, jmoLen);

                buf.Position += jmoLen;
            }
            catch (Exception e)
            {
                // Any failure while building the message is recorded through FFDCFilter and
                // surfaced as SIConnectionLostException with a message-resource text.
                FFDCFilter.ProcessException(e,
                                            "BifurcatedConsumerSessionProxy",
                                            "GetJMOFromBuffer#1", this);
        
                throw new SIConnectionLostException(nls_.FormatResString("UNABLE_TO_CREATE_JSMESSAGE_SICO1028", e));
            }

            if (tc.EntryEnabled)
            {
                Tr.Exit(tc, "GetJMOFromBuffer");
            }

            return msg;
        }
        /// <summary>
        /// Wire size of one handle, used in every request size above: 16 bytes, an 8-byte system
        /// message value followed by 8 bytes for the source UUID.
        /// </summary>
        private int SIMessageHandleLength
        {
            get
            {
                return 8 // system message value
                    + 8; // source UUID
            }
        }
        private void AppendHandlesToByteBuffer(SIMessageHandle[] siMsgHandles, IByteBuffer buffer)
        {
            // The count is written first so the receiver knows how many 16-byte entries follow.
            buffer.WriteInt(siMsgHandles.Length);

            for (int i = 0; i < siMsgHandles.Length; i++)
            {
                // Every handle must be a JsMessageHandle; any other SIMessageHandle implementation
                // makes the cast throw partway through filling the buffer.
                JsMessageHandle jsMsgHandle = (JsMessageHandle)siMsgHandles[i];

                //the system message value
                buffer.WriteLong(jsMsgHandle.SystemMessageValue);

                //the source uuid
                buffer.Write(jsMsgHandle.SystemMessageSourceUuid.ToByteArray());

                if (tc.DebugEnabled)
                {
                    Tr.Debug(tc, "message handle: " + siMsgHandles[i]);
                }
            }
        }
    }
}
