using System;


using System.Collections;
using System.Threading;
using IBM.XMS.Util;

using IBM.XMS.SIB.Comms;

using IBM.XMS.SIB.JFAP;
using IBM.XMS.Core;
using IBM.XMS.Formats.MFP;

namespace IBM.XMS.SIB.Comms.Client
{
	/// <summary>
    /// The ProducerSessionProxy that encapsulates state associated with the
    /// ProducerSession object.
	/// </summary>
    class ProducerSessionProxy : DestinationSessionProxy, IProducerSession
    {
        #region Member variables

        /// <summary>
        /// The entry to be traced.
        /// </summary>
        private static readonly TraceComponent tc =
              Tr.Register(typeof(ProducerSessionProxy), "XmsSibComms", "IBM.XMS.CWSICMessages");

        /// <summary>
        /// The connection's close lock, shared by every producer on it. Sends hold the reader side
        /// and Close holds the writer side, so a close waits for sends already in progress.
        /// </summary>
        private readonly ReaderWriterLock closeLock_;

        /// <summary>
        /// The ordering context associated with this producer
        /// </summary>
        private OrderingContextProxy oc_;

        /// <summary>
        /// Set when we do a normal request/reply comms operation.
        /// Reset at the end of a Send depending on the destination type.
        /// </summary>
        MessagePriority lowestPriority_ = MessagePriority.Highest;

        /// <summary>
        /// Only if these flags are present do we do exchanges for
        /// transacted or express sends.
        /// </summary>
        private bool exchangeTransactedSends =
            ConfigFileDefs.GetExchangeTransactedSends(false);

        /// <summary>
        /// Both exchange flags are read once, when the proxy is created. When a flag is false, the
        /// matching kind of send goes out without waiting for a reply.
        /// </summary>
        private bool exchangeExpressSends =
            ConfigFileDefs.GetExchangeExpressSends(false);

        #endregion

        /// <summary>
        /// Constructor for <code>ProducerSessionProxy</code>. 
        /// </summary>
        /// <param name="con"> the handle to the JFAP conversation</param>
        /// <param name="cp"> the handle to the connection proxy</param>
        /// <param name="oc"> the handle to the ordering context proxy</param>
        /// <param name="buf"> the <code>ByteBuffer</code> used to obtain info from the stream</param>
        /// <param name="destinationAddress">the destination address</param>
        public ProducerSessionProxy(IConversation con,
                                    ConnectionProxy cp,
                                    OrderingContextProxy oc, 
                                    IByteBuffer buf,
                                    ISIDestinationAddress destinationAddress)
            : base(con, cp)
        {
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "ProducerSessionProxy : ctor() ");
            }

            SetDestinationAddress(destinationAddress);

            // Inflate the state from the ByteBuffer
            InflateData(buf);

            // This is the same lock instance as the connection's, not a private copy. A writer
            // lock taken anywhere on the connection therefore blocks sends on every producer.
            closeLock_ = cp.CloseLock;

            oc_ = oc;

            if (tc.EntryEnabled)
            {
                Tr.Exit(tc, "ProducerSessionProxy : ctor() ");
            }
        }

        /// <summary>
        /// Sends a message
        /// </summary>
        /// <param name="msg">the message to send</param>
        /// <param name="transaction">the transaction to send the message under</param>
        public void Send(ISIBusMessage msg,
                         ISITransaction transaction)
        {
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "Send() ");
            }

            if (tc.DebugEnabled)
            {
                String traceString = String.Format("Send() : Params: msg = {0}, transaction = {1}", msg, transaction);
                Tr.Debug(tc, traceString);
            }

            try
            {
                // Many sends may hold the reader lock at once, but none can overlap a Close on the
                // same lock.
                closeLock_.AcquireReaderLock(System.Threading.Timeout.Infinite); 

                try
                {
                    // The check is made under the reader lock, so a Close cannot finish between
                    // this check and the send.
                    CheckAlreadyClosed();

                    if (transaction != null)
                    {
                        // The validity check and the send happen under one lock on the
                        // transaction. Other code that locks the same transaction cannot run
                        // between them.
                        lock (transaction)
                        {
                            if (transaction is LocalTransactionProxy && !((LocalTransactionProxy)transaction).IsValid)
                            {
                                throw new SITransactionException(
                                    tc.NLSHelper.FormatResString("TRANSACTION_COMPLETE_SICO1022"));
                            }

                            SendInternal(msg, transaction);
                        } // lock (transaction)
                    }
                    else
                    {
                        SendInternal(msg, transaction);
                    }
                }
                finally
                {
                    closeLock_.ReleaseReaderLock(); 
                }
            }
            catch (ThreadInterruptedException e)
            {
                // An interrupt while waiting for the lock reaches the caller as
                // SIResourceException.
                throw new SIResourceException(e);
            }
            finally
            {
                if (tc.EntryEnabled)
                {
                    Tr.Exit(tc, "Send()");
                }

            }
        } //  Send

        /// <summary>
        /// Closes the producer
        /// </summary>
        public override void Close()
        {
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "Close() ");
            }

            // On an already closed proxy nothing is sent, and the ordering context use count is
            // not decremented a second time.
            if (!IsClosed)
            {
                try
                {
                    try
                    {
                        //  This lock will block until all sending threads relinquish
                        //  their reader locks.
                        closeLock_.AcquireWriterLock(System.Threading.Timeout.Infinite);

                        // Build close message
                        IByteBuffer buf = GetByteBuffer(10);
                        buf.WriteShort((short)ConnectionObjectId); /* Connx Id   */
                        buf.WriteShort(ProxyId);    /* Msg Produce Id */
                        buf.Flip();

                        // The close uses the lowest priority any send used. This way the close
                        // never travels at a higher priority than messages sent earlier.
                        ReplyData rd = RequestReplyExchange(
                            buf,
                            JFAPSegmentType.CloseProducerSess,
                            lowestPriority_,
                            true);

                        try
                        {
                            CheckCommandCompletionStatus(
                                rd,
                                JFAPSegmentType.CloseProducerSessReply);
                        }
                        finally
                        {
                            // The reply buffer is released even when the status check throws.
                            rd.data.Release();
                        }

                        // Mark proxy as closed.
                        Closed = true;

                        // The ordering context is optional. Its use count is decremented only
                        // after a successful close reply, and only once per proxy.
                        if (oc_ != null)
                        {
                            oc_.DecrementUseCount();
                        }
                    }
                    finally
                    {
                        //  Allow other threads to use this object
                        closeLock_.ReleaseWriterLock();
                    }
                }
                catch (ThreadInterruptedException e)
                {
                    // An interrupt during close is only traced and is not rethrown to the caller.
                    if (tc.DebugEnabled)
                    {
                        Tr.Debug(tc, "Close() : Caught thread interrupted exception " + e.Message);
                    }
                }
            }

            if (tc.EntryEnabled)
            {
                Tr.Exit(tc, "Close() ");
            }
        }

        /// <summary>
        /// Method SendInternal.
        /// Sends a message in encoded form (pre-marshalled JsMessage).
        /// </summary>
        /// <param name="msg">The message to encode and send.</param>
        /// <param name="transaction">Transaction we're sending under, or null.</param>
        private void SendInternal(ISIBusMessage msg,
                                  ISITransaction transaction)
        {
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "SendInternal()");
            }

            // The conversation attachment is cast to ClientConversationState, so it must be one.
            ClientConversationState convState = (ClientConversationState)Conversation.Attachment;
            IList encodedMessage;

            try
            {
                try
                {
                    // Encoding can give several byte arrays. Any failure is recorded through FFDC
                    // and rethrown as SIResourceException.
                    encodedMessage = ((IJsMessage)msg).Encode(convState.CommsConnection);
                }
                catch (Exception exc)
                {
                    FFDCFilter.ProcessException(exc
                                , "IBM.XMS.SIB.Comms.Client.ProducerSessionProxy.SendInternal"
                                , "XMS_SIBCOMMS_15", this, msg);

                    throw new SIResourceException(exc);
                }

                // Wrap each encoded part in a byte buffer
                ArrayList encodedList = new ArrayList();
                // This is the total of the encoded parts only, not counting the header. For
                // example, parts of 100 and 50 bytes give 150.
                int length = 0;

                foreach (byte[] encoded in encodedMessage)
                {
                    IByteBuffer encodedBuffer = WrapInByteBuffer(encoded);
                    length += encodedBuffer.Limit;
                    encodedList.Add(encodedBuffer);
                }

                // Build Produce Message.
                IByteBuffer produceMessage = GetByteBuffer(4  /* conn / prod id */
                    + 4  /* Transaction. */
                    + 8);         /* Message length. */
                // The header is 16 bytes: connection id (2), producer id (2), transaction id (4)
                // and encoded length (8).
                produceMessage.WriteShort((short)ConnectionObjectId);    // Id of the connection
                produceMessage.WriteShort(ProxyId);       // Id of message producer

                if (transaction != null)
                {
                    // Any non-null transaction is cast to LocalTransactionProxy for its id.
                    produceMessage.WriteInt(((LocalTransactionProxy)transaction).TransactionId);
                }
                else
                {
                    // NO_TRANSACTION in the transaction field marks a send made outside a
                    // transaction.
                    produceMessage.WriteInt(CommsConstants.NO_TRANSACTION);
                }

                produceMessage.WriteLong(length); // Encoded length.

                // Add produce buffer as 1st element
                encodedList.Insert(0, produceMessage);
                // Inserting at index 0 puts the header ahead of the encoded parts. Flip makes it
                // ready to be read after the writes.
                produceMessage.Flip();

                MessagePriority realPri =
                    JFAPCommunicator.MapSIBusMsgPriorityToJFapMessagePriority(msg.Priority);

                if (tc.DebugEnabled)
                {
                    Tr.Debug(tc, "Send() : Sending with message priority " + realPri);
                }


                // This is recorded so that Close can use the lowest priority sent at.
                UpdateLowestPriority(realPri);


                IByteBuffer[] buffers = (IByteBuffer[])
                    encodedList.ToArray(typeof(IByteBuffer));

                // Without a reply, a transacted send (unless exchangeTransactedSends) or a
                // best-effort or express non-persistent send (unless exchangeExpressSends). Every
                // other send waits for a reply, so its errors surface here.
                if ((transaction != null && !exchangeTransactedSends)
                    || ((msg.Reliability == Reliability.BestEffortNonPersistent
                    || msg.Reliability == Reliability.ExpressNonPersistent)
                    && !exchangeExpressSends))
                {
                    Send(
                        buffers,
                        JFAPSegmentType.SendSessMsgNoReply,
                        realPri,
                        false);

                    // Sends that get no reply report their priority to the transaction.
                    if (transaction != null)
                    {
                        ((LocalTransactionProxy)transaction).
                        UpdateLowestMessagePriority(realPri);
                    }
                }
                else
                {

                    ReplyData rd = RequestReplyExchange(
                        buffers,
                        JFAPSegmentType.SendSessMsgSync,
                        realPri,
                        false);

                    try
                    {
                        CheckCommandCompletionStatus(
                            rd,
                            JFAPSegmentType.SendSessMsgReply);
                    }
                    finally
                    {
                        // The reply buffer is released whether or not the status check throws.
                        rd.data.Release();
                    }
                }
            }
            finally
            {
                if (tc.EntryEnabled)
                {
                    Tr.Exit(tc, "SendInternal() ");
                }
            }

        }


        /// <summary>
        /// Method UpdateLowestPriority.
        /// Records the lowest priority used by this producer.
        /// </summary>
        /// <param name="messagePriority"></param>
        private void UpdateLowestPriority(MessagePriority messagePriority)
        {
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "UpdateLowestPriority ");
            }

            if (tc.DebugEnabled)
            {
                String traceString = String.Format("UpdateLowestPriority : Params : messagePriority = {0} ({1})", 
                                                    messagePriority, messagePriority.ToString("d"));
                Tr.Debug(tc, traceString);
            }

            // The stored value only ever goes down, starting from Highest.
            if (messagePriority < lowestPriority_)
            {
                lowestPriority_ = messagePriority;
            }

            if (tc.EntryEnabled)
            {
                Tr.Exit(tc, "UpdateLowestPriority ");
            }
        }

    }
}
