/*
 * Client-side proxy for a consumer session that turns receive, start, stop, close, unlock and
 * delete calls into request/reply exchanges with the server, or hands them to a proxy queue when
 * one exists. A session built without a read-ahead queue talks to the server directly. With a
 * read-ahead queue, receives are served from that queue. Registering an asynchronous callback
 * creates or converts the proxy queue. The state field moves through Started, Stopping, Stopped,
 * Closing and Closed under synchLock_, and wherever both locks are held asynchLock_ is taken
 * first. Multicast sessions keep locked messages in a table, so unlock and delete are done locally
 * by requeuing or dropping them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

using IBM.XMS.Core;
using IBM.XMS.Formats.MFP;
using IBM.XMS.Formats.MFP.SIB;
using IBM.XMS.SIB.Comms.Client.ProxyQueue;
using IBM.XMS.SIB.Comms.Client.ProxyQueue.Impl;
using IBM.XMS.SIB.Comms.Client.ProxyQueue.Queue;
using IBM.XMS.SIB.JFAP;
using IBM.XMS.Util;

namespace IBM.XMS.SIB.Comms.Client
{

    /// <summary>
    /// Server requests here start with ConnectionObjectId and ProxyId followed by call-specific
    /// fields. They are sent with RequestReplyExchange and checked with
    /// CheckCommandCompletionStatus, and the reply buffer is released in a finally block.
    /// </summary>
    internal class ConsumerSessionProxy : DestinationSessionProxy,
                                          IConsumerSession
    {
        // Enum for the state of the ConsumerSession
        internal enum ConsumerSessionState
        {
            /// <summary>
            /// Stopping and Closing are transient. Stop and Close set them in a first step under
            /// synchLock_ and finish to Stopped or Closed in a second step under both locks. Start
            /// waits on synchLock_ while the state is Stopping.
            /// </summary>
            Started,
            Stopping,

            Stopped,
            Closing,
            Closed
        }

        // Get Trace for this class
        private static readonly TraceComponent tc = Tr.Register(typeof(ConsumerSessionProxy),
                                                           "XmsSibComms",
                                                           "IBM.XMS.CWSICMessages");

        // Get NLS support object for this class
        private static readonly NLSHelper nls = tc.NLSHelper;

        // Asynch Consumer object
        private IAsynchConsumerProxyQueue proxyQueue_;

        /// <summary>
        /// True only while proxyQueue_ is the read-ahead queue given to the constructor.
        /// RegisterAsynchConsumerCallbackInternal clears it when it swaps in an asynch consumer
        /// queue, and after that synchronous receives go to the server through PerformReceive.
        /// </summary>
        private bool isReadAhead_;

        /// <summary>
        /// Set when a callback registration succeeds and cleared by
        /// DeregisterAsynchConsumerCallback. Together with currentOrderingContext_ it decides how
        /// ordering-context use counts change on the next registration.
        /// </summary>
        private bool asynchConsumerRegistered_;

        /// <summary>
        /// When set, UnlockAll, UnlockSet and DeleteSetInternal work on lockedMulticastMessages_
        /// and the local queue instead of sending requests to the server.
        /// </summary>
        private bool multicastSession_;

        private bool reliableMulticastSession_;

        // State for the Session (The initial state is STOPPED)
        private ConsumerSessionState state = ConsumerSessionState.Stopped;

        // Locks for preventing concurrency problems
        private object synchLock_ = new object();
        /// <summary>
        /// Wherever both locks are held, this one is taken first and synchLock_ second. Keeping
        /// that order everywhere stops two threads from each holding one lock while waiting for the
        /// other.
        /// </summary>
        private object asynchLock_ = new object();

        // CoreSPI methodTarget
        private long messageProcessorId_;

        /// <summary>
        /// Stays NotSpecified for the parameterless constructor. The receive overloads that take a
        /// reliability argument ignore it, and this stored value is only returned by
        /// UnrecoverableReliability.
        /// </summary>
        private Reliability unrecoverableReliability_ = Reliability.NotSpecified;

        // The current OrderingContext in use.
        private OrderingContextProxy currentOrderingContext_;

        /// <summary>
        /// Builds a session with no conversation or connection proxy and sets only a fixed proxy
        /// id. The state starts as Stopped and no proxy queue exists.
        /// </summary>
        public ConsumerSessionProxy()
            : base(null, null)
        {
            SetProxyId(123);
        }

        /// <summary>
        /// Constructor for the ConsumerSession.
        /// </summary>
        /// <param name="con">The Connection</param>
        /// <param name="cp">The connection proxy</param>
        /// <param name="buf">data from server</param>
        /// <param name="readAheadProxyQueue">the readahead proxy queue</param>
        /// <param name="unrecoverableReliability">
        /// The Reliability of this session
        /// </param>
        /// <param name="multicastSession">whether this is a multicast session</param>
        /// <param name="reliableMulticast">whether the multicast is reliable</param>
        /// <param name="destinationAddress">the destination address</param>
        /// <param name="messageProcessorId">the message processor id</param>
        /// <param name="forDurableSubscriber">whether the session is for a durable subscriber</param>
        public ConsumerSessionProxy(IConversation con, ConnectionProxy cp,
            IByteBuffer buf, IAsynchConsumerProxyQueue readAheadProxyQueue,
            Reliability unrecoverableReliability,
            bool multicastSession, bool reliableMulticast,
            ISIDestinationAddress destinationAddress,
            long messageProcessorId, bool forDurableSubscriber)
            : base(con, cp)
        {

            if (tc.EntryEnabled)
                Tr.Entry(tc, "ctor ");

            SetDestinationAddress(destinationAddress);

            // Store the id.
            InflateData(buf);

            // Store whether we are in read ahead mode or not
            isReadAhead_ = (readAheadProxyQueue != null);
            // A null read-ahead queue leaves proxyQueue_ null, so Start, Stop, Close and receives
            // go straight to the server until a callback registration creates a queue.
            proxyQueue_ = readAheadProxyQueue;
            multicastSession_ = multicastSession;
            reliableMulticastSession_ = reliableMulticast;
            unrecoverableReliability_ = unrecoverableReliability;
            messageProcessorId_ = messageProcessorId;

            if (tc.EntryEnabled) Tr.Exit(tc, "ctor ");
        }

        public bool MulticastEnabled
        {
            get { return multicastSession_; }
        }

        public bool MulticastReliable
        {
            get { return reliableMulticastSession_; }
        }

        public Reliability UnrecoverableReliability
        {
            get { return unrecoverableReliability_; }
        }

        // from IConsumerSession
        public ISIBusMessage ReceiveNoWait(ISITransaction transaction, Reliability unrecoverableReliability)
        {
            // The reliability argument is not used. The call goes to the one-argument overload,
            // which does the state and transaction checks.
            if (tc.EntryEnabled)
                Tr.Entry(tc, "ReceiveNoWait() ");
            return ReceiveNoWait(transaction);
        }


        // from IConsumerSession
        public ISIBusMessage ReceiveNoWait(ISITransaction transaction)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "ReceiveNoWait()");

            ISIBusMessage message = null;
            // Holding both locks for the whole receive keeps Close, Stop and callback registration
            // from changing the state or proxyQueue_ while the message is fetched.
            lock (asynchLock_)
            {
                lock (synchLock_)
                {
                    // A Closing or Closed session rejects receives with
                    // SISessionUnavailableException. Stopped and Stopping sessions are still let
                    // through.
                    if ((state == ConsumerSessionState.Closed) ||
                        (state == ConsumerSessionState.Closing))
                    {
                        throw new SISessionUnavailableException(nls.FormatResString("SESSION_CLOSED_SICO1013", new object[2]));
                    }
                    else
                    {
                        // Check the transaction state
                        if (transaction != null)
                        {
                            // Locking the transaction object serializes this receive with other
                            // calls here, such as DeleteSet, that lock the same transaction, so it
                            // stays valid between the check and the receive.
                            lock (transaction)
                            {
                                LocalTransactionProxy ltp = transaction as LocalTransactionProxy;
                                // Only LocalTransactionProxy instances are validated; any other
                                // transaction type passes this check unchanged.
                                if (ltp != null && !ltp.IsValid)
                                {
                                    throw new
                                        SINotPossibleInCurrentStateException(nls.FormatResString("TRANSACTION_COMPLETE_SICO1022", new object[0]));
                                }

                                return ReceiveNoWaitInternal(transaction);
                            }
                        }
                        else
                        {
                            message = ReceiveNoWaitInternal(null);
                        }
                    }
                }
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "ReceiveNoWait()");

            return message;
        }


        /// <summary>
        /// ReceiveNoWaitInternal
        /// this function is used to handle receiving a message in both
        /// readahead and non readahead mode
        /// </summary>
        /// <param name="transaction">the transasction to use</param>
        private ISIBusMessage ReceiveNoWaitInternal(ISITransaction transaction)
        {
            // The source is chosen by isReadAhead_, not by whether proxyQueue_ exists. An asynch
            // consumer queue created at callback registration clears isReadAhead_, so receives
            // then go to the server through PerformReceive with a wait value of -1.
            if (tc.EntryEnabled) Tr.Entry(tc, "ReceiveNoWaitInternal()");

            // the message to return
            ISIBusMessage message = null;

            // Handle a receive with no wait
            if (isReadAhead_)
            {
                try
                {
                    // The read-ahead queue serves the message locally. A message it cannot decode
                    // is reported through FFDC and rethrown as SIResourceException wrapping the
                    // decode failure.
                    message = proxyQueue_.ReceiveNoWait(transaction);
                }
                catch (MessageDecodeFailedException ex)
                {
                    FFDCFilter.ProcessException(ex,
                      "IBM.XMS.SIB.Comms.Client.ConsumerSessionProxy.ReceiveNoWaitInternal",
                      "XMS_SIBCOMMS_13",
                      this);

                    SIResourceException se =
                        new SIResourceException(nls.FormatResString("UNABLE_TO_CREATE_JSMESSAGE_SICO1002",
                                                            new object[0]), ex);

                    if (tc.DebugEnabled)
                        Tr.Debug(tc, "ReceiveNoWait - " + se.Message);

                    throw se;
                }
            }
            else
            {
                // not in read ahead mode call natives.
                message = PerformReceive(-1, transaction);
            }

            if (tc.EntryEnabled) Tr.Exit(tc, "ReceiveNoWait() ");
            return message;
        }


        // from IConsumerSession
        public ISIBusMessage ReceiveWithWait(ISITransaction transaction, Reliability unrecoverableReliabilty, int timeout)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "ReceiveWithWait() ");
            if (tc.EntryEnabled)
                Tr.Exit(tc, "ReceiveWithWait()");

            // The reliability argument is dropped; the two-argument overload does the checks and
            // the receive.
            return ReceiveWithWait(transaction, timeout);
        }


        // from IConsumerSession
        public ISIBusMessage ReceiveWithWait(ISITransaction transaction, int timeout)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "ReceiveWithWait()");

            ISIBusMessage message = null;

            // Unlike ReceiveNoWait, synchLock_ is released right after the state check, so the
            // wait holds only asynchLock_. The first steps of Close and Stop can still take
            // synchLock_ during the wait, but their second steps must wait for asynchLock_.
            lock (asynchLock_)
            {
                lock (synchLock_)
                {
                    if ((state == ConsumerSessionState.Closed) ||
                        (state == ConsumerSessionState.Closing))
                    {
                        throw new SISessionUnavailableException(nls.FormatResString("SESSION_CLOSED_SICO1013", new object[2]));
                    }
                }

                // Check the transaction is valid
                if (transaction != null)
                {
                    // After checking that a LocalTransactionProxy is still valid, the transaction
                    // lock is held for the whole wait.
                    lock (transaction)
                    {
                        LocalTransactionProxy ltp = transaction as LocalTransactionProxy;
                        if (ltp != null && !ltp.IsValid)
                        {
                            throw new
                              SINotPossibleInCurrentStateException(nls.FormatResString("TRANSACTION_COMPLETE_SICO1022", new object[0]));
                        }

                        message = ReceiveWithWaitInternal(transaction, timeout);
                    }
                }
                else
                {
                    message = ReceiveWithWaitInternal(null, timeout);
                }
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "ReceiveWithWait()");

            return message;
        }

        /// <summary>
        /// ReceiveWithWaitInternal
        /// this function is used to handle receiving a message with a specified wait in both
        /// readahead and non readahead mode
        /// </summary>
        /// <param name="transaction">the transasction to use</param>
        /// <param name="timeout">the timeout to use</param>
        private ISIBusMessage ReceiveWithWaitInternal(ISITransaction transaction, int timeout)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "ReceiveWithWaitInternal()");

            // the message to return
            ISIBusMessage message = null;

            // Handle a Receive with Wait
            if (isReadAhead_)
            {
                try
                {
                    // The read-ahead queue takes the timeout first and the transaction second, the
                    // reverse of this method's parameters. Decode failures map to
                    // SIResourceException just as in ReceiveNoWaitInternal.
                    message = proxyQueue_.ReceiveWithWait(timeout, transaction);
                }
                catch (MessageDecodeFailedException ex)
                {
                    FFDCFilter.ProcessException(ex,
                      "IBM.XMS.SIB.Comms.Client.ConsumerSessionProxy.ReceiveWithWaitInternal",
                      "XMS_SIBCOMMS_23",
                      this);

                    SIResourceException se =
                        new SIResourceException(nls.FormatResString("UNABLE_TO_CREATE_JSMESSAGE_SICO1002",
                            new object[0]), ex);

                    if (tc.DebugEnabled)
                        Tr.Debug(tc, "ReceiveWithWaitInternal() : Exception : " + se);

                    throw se;
                }
            }
            else
            {
                // Non-readahead case
                message = PerformReceive(timeout, transaction);
            }

            if (tc.EntryEnabled) Tr.Exit(tc, "ReceiveWithWaitInternal()");
            return message;
        }


        // from IConsumerSession
        private IJsMessage PerformReceive(int timeout, ISITransaction transaction)
        {
            // Sends a ReceiveSessMsg request and builds the message from the reply. Both the
            // no-wait and with-wait paths of a session in non-read-ahead mode end here.
            if (tc.EntryEnabled) Tr.Entry(tc, "PerformReceive() ");

            // -1 is the only negative value accepted, meaning wait forever.
            if ((timeout < -1))
            {
                if (tc.DebugEnabled) Tr.Debug(tc, "PerformReceive() : timeout out of range : " + timeout);
                // For example, a timeout of -5 is rejected here before any buffer is built, while
                // -1 and every value from 0 up are sent as they are.
                throw new ArgumentOutOfRangeException("timeout", nls.FormatResString("INVALID_PROP_SICO8004", timeout));
            }

            // Setup the IJsMessage to return
            IJsMessage message = null;

            // Create the request message
            // Int16  -  ConsumerId
            // Int16  -  ProxyId
            // Int32  -  Tran ID
            // Int64  -  WaitTime
            IByteBuffer request = GetByteBuffer(18);
            // The request is 2 + 2 + 4 + 8 = 18 bytes, matching GetByteBuffer(18): connection
            // object id, proxy id, transaction id, and the timeout widened to a long.
            request.WriteShort((short)ConnectionObjectId);
            request.WriteShort(ProxyId);

            // A non-null transaction is cast to LocalTransactionProxy to read its id, so this path
            // expects that type. A null transaction sends NO_TRANSACTION.
            if (transaction != null)
                request.WriteInt(((LocalTransactionProxy)transaction).TransactionId);
            else
                request.WriteInt(CommsConstants.NO_TRANSACTION);

            request.WriteLong(timeout);
            request.Flip();

            // Make a call to the other side
            ReplyData rd =
              RequestReplyExchange(request,
                                   JFAPSegmentType.ReceiveSessMsg,
                                   MessagePriority.Medium, true);
            // The reply buffer is released in the finally block on every path, including a bad
            // completion status or a failed message build.
            try
            {
                // Check the response for errors
                CheckCommandCompletionStatus(rd, JFAPSegmentType.ReceiveSessMsgReply);

                // Valid response from the receive native call
                // Int16  -  Session proxy Id
                // Int16  -  Session proxy Id
                // Int64  -  Length of MF Message.
                // Byte[] -  Contents of an IJsMessage
                IByteBuffer responseData = rd.data;

                // Get the first two bytes out because these are the client side
                // object id so we don't care about them.
                responseData.ReadShort();
                // Both shorts are read only to move past them; only the length that follows
                // decides the result.
                responseData.ReadShort();

                // Read the length of the next array.
                int l = (int)responseData.ReadLong();

                // if the length is not negative then we
                // received a message.
                if (l > -1)
                {
                    // Attempt to create contents of an IJsMessage
                    try
                    {
                        // A negative length, such as -1, means no message and null is returned.
                        // Otherwise the message is built from the reply's backing array, starting
                        // at the read position just past the length. Any build failure becomes
                        // SIConnectionLostException.
                        message = JsMessageFactory.Instance.CreateInboundJsMessage(responseData.ByteArray, responseData.Position, l);
                    }
                    catch (Exception ex)
                    {
                        FFDCFilter.ProcessException(ex,
                          "IBM.XMS.SIB.Comms.Client.ConsumerSessionProxy.PerformReceive",
                          "XMS_SIBCOMMS_12",
                          this);

                        if (tc.DebugEnabled)
                            Tr.Debug(tc, "PerformReceive() : Couldn't create IJsMessage : " + ex.Message);

                        throw new SIConnectionLostException(nls.FormatResString("UNABLE_TO_CREATE_JSMESSAGE_SICO1002", (object)ex));
                    }
                }
                else
                {
                    // Given we have already check for errors, then we know
                    // that the response indicates that no message is available.
                    if (tc.DebugEnabled)
                        Tr.Debug(tc, "PerformReceive(): No Message received!");
                }
            }
            finally
            {
                rd.data.Release();

                if (tc.EntryEnabled)
                    Tr.Exit(tc, "PerformReceive() ");
            }

            return message;
        }

        /// <summary>
        /// Sends a 4-byte CloseConsumerSess request holding only the two ids and checks the reply.
        /// Close calls it only when there is no proxy queue.
        /// </summary>
        private void CloseInternal()
        {
            IByteBuffer request = GetByteBuffer(4);
            request.WriteShort((short)ConnectionObjectId);
            request.WriteShort(ProxyId);
            request.Flip();

            ReplyData rd = RequestReplyExchange(request,
                                                JFAPSegmentType.CloseConsumerSess,
                                                MessagePriority.Medium, true);
            try
            {
                CheckCommandCompletionStatus(rd, JFAPSegmentType.CloseConsumerSessReply);
            }
            finally
            {
                rd.data.Release();
            }
        }

        /// <summary>
        /// When closingConnection is true, the server-side close (CloseInternal or
        /// proxyQueue_.Closed) and the ordering-context release are skipped, and only the local
        /// state becomes Closed.
        /// </summary>
        public void Close(bool closingConnection)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "Close() ");

            // On the callback thread the state is forced to Closed at once and the queue is closed
            // from inside notification. The second step below then finds Closed, not Closing, and
            // does nothing.
            if (ExecutingOnCallbackThread)
            {
                // Called from within asynch consumer notification, call natives under synch lock
                lock (synchLock_)
                {
                    state = ConsumerSessionState.Closed;
                }

                proxyQueue_.CloseInsideAsynchConsumerNotification();
            }
            else
            {
                // Avoid blocking while someone else holds the synchLock_ - since
                // this would indefinitely block a native thread on notification
                lock (synchLock_)
                {
                    // Repeated Close calls do nothing, because only a session that is not already
                    // Closing or Closed enters this step.
                    if ((state != ConsumerSessionState.Closed) &&
                        (state != ConsumerSessionState.Closing))
                    {
                        state = ConsumerSessionState.Closing;

                        if (proxyQueue_ != null)
                        {
                            // With a proxy queue, the state stays Closing and the queue is only
                            // warned here. The close is finished in the second step, once
                            // asynchLock_ can be taken.
                            proxyQueue_.Closing();
                        }
                        else
                        {
                            // Without a proxy queue the close completes inside this step, so the
                            // second step sees Closed and skips its work.
                            state = ConsumerSessionState.Closed;

                            // IsClosed is also checked, so no close request is sent once it
                            // reports the object as closed.
                            if (!closingConnection && !IsClosed)
                            {
                                CloseInternal();

                                // Decrement the use count of the contexts
                                if (currentOrderingContext_ != null)
                                {
                                    currentOrderingContext_.DecrementUseCount();
                                    currentOrderingContext_ = null;
                                }
                            }
                        }
                    }
                }
            }

            // Must not hold the synchLock_ else the blocked native thread will not
            // exit notification
            lock (asynchLock_)
            {
                lock (synchLock_)
                {
                    // Only a close left in Closing by the first step is finished here, so this
                    // block runs at most once per session.
                    if (state == ConsumerSessionState.Closing)
                    {
                        state = ConsumerSessionState.Closed;

                        // Call natives if the server is still up
                        if (!closingConnection && proxyQueue_ != null)
                        {
                            proxyQueue_.Closed();

                            // Decrement the use count of the contexts
                            if (currentOrderingContext_ != null)
                            {
                                currentOrderingContext_.DecrementUseCount();
                                currentOrderingContext_ = null;
                            }
                        }
                    }
                }
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "Close() ");
        }

        /// <summary>
        /// Close
        /// Close used by connection.close
        /// </summary>
        public override void Close()
        {
            // Same as Close(false): the server-side close and the ordering-context release are
            // performed.
            Close(false);
        }

        // from IConsumerSession
        public void Start(bool deliverImmediately)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "Start() ");

            // On the callback thread the state is read without synchLock_ and the queue is started
            // from inside notification. The state field is not changed on this path.
            if (ExecutingOnCallbackThread)
            {
                // Called from within asynch consumer notification
                if ((state == ConsumerSessionState.Closed) ||
                  (state == ConsumerSessionState.Closing))
                {
                    throw new SISessionUnavailableException(nls.FormatResString("SESSION_CLOSED_SICO1013", new object[2]));
                }
                proxyQueue_.StartInsideAsynchConsumerNotification();
            }
            else
            {
                lock (synchLock_)
                {
                    // Start on a Started session does nothing. Otherwise it first waits for any
                    // Stop that is still between its two steps.
                    if (state != ConsumerSessionState.Started)
                    {
                        // Wait until stop completes
                        while (state == ConsumerSessionState.Stopping)
                        {
                            try
                            {
                                // Monitor.Wait releases synchLock_ while waiting, which lets
                                // Stop's second step take it, set Stopped and call PulseAll. The
                                // loop then checks the state again.
                                Monitor.Wait(synchLock_);
                            }
                            catch (ThreadInterruptedException)
                            {
                                // If we got interrupted, reevaluate condition
                            }
                        }

                        // A Close that finished while this thread was waiting is reported as
                        // SISessionUnavailableException.
                        if ((state == ConsumerSessionState.Closed) ||
                            (state == ConsumerSessionState.Closing))
                        {
                            throw new SISessionUnavailableException(nls.FormatResString("SESSION_CLOSED_SICO1013", new object[2]));
                        }

                        // Only start if state is still not started after a stop or closed
                        if (state != ConsumerSessionState.Started)
                        {
                            // The state becomes Started before the queue or server is told.
                            // Without a proxy queue, StartSess is sent through Send, and no reply
                            // is checked, unlike Stop and Close.
                            state = ConsumerSessionState.Started;

                            if (proxyQueue_ != null)
                            {
                                proxyQueue_.Start();
                            }
                            else
                            {
                                IByteBuffer request = GetByteBuffer(4);
                                request.WriteShort((short)ConnectionObjectId);
                                request.WriteShort(ProxyId);
                                request.Flip();

                                Send(request,
                                    JFAPSegmentType.StartSess,
                                    MessagePriority.Medium, true);
                            }
                        }
                    }
                }
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "Start() ");
        }

        // from IConsumerSession
        public void Stop()
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "Stop() ");

            // On the callback thread the queue is stopped from inside notification and the method
            // returns at once. Both the state field and the second step below are skipped.
            if (ExecutingOnCallbackThread)
            {
                // Called from within asynch consumer notification
                if ((state == ConsumerSessionState.Closed) ||
                    (state == ConsumerSessionState.Closing))
                {
                    throw new SISessionUnavailableException(
                        nls.FormatResString("SESSION_CLOSED_SICO1013", new object[2]));
                }

                proxyQueue_.StopInsideAsynchConsumerNotification();
                return;
            }
            else
            {
                lock (synchLock_)
                {
                    if ((state == ConsumerSessionState.Closed) ||
            (state == ConsumerSessionState.Closing))
                    {
                        throw new SISessionUnavailableException(
            nls.FormatResString("SESSION_CLOSED_SICO1013", new object[2]));
                    }

                    // Check the state of the session
                    if ((state != ConsumerSessionState.Stopped) &&
                        (state != ConsumerSessionState.Stopping))
                    {
                        // Only a Started session moves on from here. Stop on a Stopped or Stopping
                        // session changes nothing but still reaches the PulseAll below.
                        state = ConsumerSessionState.Stopping;

                        if (proxyQueue_ != null)
                        {
                            // With a proxy queue the state is left as Stopping. The second step
                            // sets Stopped and calls Stopped() once asynchLock_ can be taken.
                            proxyQueue_.Stopping();
                        }
                        else
                        {
                            // Without a proxy queue the state becomes Stopped before the
                            // StopSession exchange, so it reads Stopped even if the exchange then
                            // throws.
                            state = ConsumerSessionState.Stopped;

                            IByteBuffer request = GetByteBuffer(4);
                            request.WriteShort((short)ConnectionObjectId);
                            request.WriteShort(ProxyId);
                            request.Flip();

                            ReplyData rd = RequestReplyExchange(request,
                                                                JFAPSegmentType.StopSession,
                                                                MessagePriority.Medium, true);
                            try
                            {
                                CheckCommandCompletionStatus(rd, JFAPSegmentType.StopSessionReply);
                            }
                            finally
                            {
                                rd.data.Release();
                            }
                        }
                    }
                }
            }

            // Must not hold the synchLock_ else the blocked native thread will not
            // exit notification
            lock (asynchLock_)
            {
                // PulseAll runs on every Stop made off the callback thread, even when nothing
                // changed, so any Start blocked in Monitor.Wait always checks the state again.
                lock (synchLock_)
                {
                    if (state == ConsumerSessionState.Stopping)
                    {
                        state = ConsumerSessionState.Stopped;

                        if (proxyQueue_ != null)
                            proxyQueue_.Stopped();
                    }

                    // wake up any threads that are blocked waiting for the
                    // stop to complete.
                    Monitor.PulseAll(synchLock_);
                }
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "Stop() ");
        }
        /// <summary>
        /// UnlockAll
        /// </summary>
        public void UnlockAll()
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "UnlockAll() ");

            // UnlockAll is allowed while Stopped, unlike UnlockSet and DeleteSet. Multicast
            // sessions requeue their locked messages locally, sessions with a proxy queue unlock
            // through it, and only otherwise is a request sent.
            lock (synchLock_)
            {
                if ((state == ConsumerSessionState.Closed) ||
                  (state == ConsumerSessionState.Closing))
                {
                    throw new SISessionUnavailableException(nls.FormatResString("SESSION_CLOSED_SICO1013", new object[2]));
                }
                else if (multicastSession_)
                {
                    UnlockAllLockedMulticastMessages();
                }
                else if (proxyQueue_ != null)
                {
                    // Check for read ahead mode
                    proxyQueue_.UnlockAll();
                }
                else
                {
                    // Create the unlock request message
                    // Short - ConnectionObjectId
                    // Short - ProxyId
                    IByteBuffer request = GetByteBuffer(4);
                    // The request is 4 bytes, the connection object id and the proxy id, with no
                    // handles.
                    request.WriteShort((short)ConnectionObjectId);
                    request.WriteShort(ProxyId);
                    request.Flip();

                    // Message it out
                    ReplyData rd = RequestReplyExchange(request,
                                                                        JFAPSegmentType.UnlockAll,
                                                                        MessagePriority.Medium, true);
                    try
                    {
                        CheckCommandCompletionStatus(rd, JFAPSegmentType.UnlockAllReply);
                    }
                    finally
                    {
                        rd.data.Release();
                    }
                }
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "UnlockAll() ");
        }

        /// <summary>
        /// UnlockSet
        /// </summary>
        public void UnlockSet(SIMessageHandle[] msgHandles)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "UnlockSet ");

            lock (synchLock_)
            {
                if ((state == ConsumerSessionState.Closed) ||
                  (state == ConsumerSessionState.Closing))
                {
                    throw new SISessionUnavailableException(nls.FormatResString("SESSION_CLOSED_SICO1013", new object[2]));
                }
                else if ((state == ConsumerSessionState.Stopped) ||
                       (state == ConsumerSessionState.Stopping))
                {
                    // Stopped or Stopping sessions refuse to unlock a chosen set, even though
                    // UnlockAll accepts them.
                    throw new SIIncorrectCallException();
                }
                else if (multicastSession_)
                {
                    // Multicast handles are requeued locally. Unlike UnlockAll there is no
                    // proxy-queue branch, so every non-multicast UnlockSet goes to the server.
                    UnlockMulticastMessages(msgHandles);
                }
                else
                {
                    // Create the unlock request message
                    IByteBuffer request =
                      GetByteBuffer((msgHandles.Length * 16)
                                    + 4 // Count of messages
                                    + 2 // ConnectionObjectId
                                    + 2 // ProxyId
                                   );

                    // Id for the correct connection
                    request.WriteShort((short)ConnectionObjectId);

                    // Proxy Id for ourself
                    request.WriteShort(ProxyId);

                    // Save the array of SIMessageHandles in the buffer
                    AppendHandlesToByteBuffer(msgHandles, request);

                    // The buffer is sized at 16 bytes per handle plus 8; for example, 3 handles
                    // give 48 + 8 = 56 bytes. AppendHandlesToByteBuffer has already written the
                    // count and each handle.
                    request.Flip();

                    // Message it out
                    ReplyData rd = RequestReplyExchange(request,
                                                                        JFAPSegmentType.UnlockSet,
                                                                        MessagePriority.Medium, true);
                    try
                    {
                        CheckCommandCompletionStatus(rd, JFAPSegmentType.UnlockSetReply);
                    }
                    finally
                    {
                        if (rd.data != null)
                        {
                            rd.data.Release();
                        }
                    }
                }
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "UnlockSet ");
        }

        /// <summary>
        /// Does the delete without state checks. DeleteSet calls it while holding synchLock_ and,
        /// when a transaction is given, the transaction's lock.
        /// </summary>
        public void DeleteSetInternal(SIMessageHandle[] msgHandles, ISITransaction transaction)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "DeleteSetInternal");

            if (multicastSession_)
            {
                // Make sure any messages are updated in the current
                // transaction *before* we touch them so that they can
                // be properly reverted later on if need-be.

                if (transaction != null)
                {
                    // Each locked message is added to the transaction before its handle is
                    // discarded, so the transaction still holds it if it has to be reverted.
                    // Handles missing from the table are skipped. The transaction is cast to
                    // TransactionProxy.
                    for (int i = 0; i < msgHandles.Length; i++)
                    {
                        lock (lockedMulticastMessages_)
                        {
                            IJsMessage msg = (IJsMessage)lockedMulticastMessages_[msgHandles[i]];

                            if (msg != null)
                            {
                                ((TransactionProxy)transaction).AddMulticastMessage(msg, proxyQueue_);
                            }
                        }
                    }
                }

                // Discarding only removes the handle from lockedMulticastMessages_; multicast
                // deletes send no request to the server.
                for (int i = 0; i < msgHandles.Length; i++)
                    DiscardMessage(msgHandles[i]);
            }
            else
            {
                // Create the byte buffer to send the details.
                // Int16  -  Connection Object Id
                // Int16  -  Proxy Id
                // Int32  -  TransactionId
                // ~ BODY ~
                // Int32  -  Count of MessageHandles
                // SIB.SIMessageHandle[]  -  Built into buffer
                IByteBuffer request =
                  GetByteBuffer((msgHandles.Length * 16)
                                + 4 // Count of messages
                                + 2 // ConnectionObjectId
                                + 2 // ProxyId
                                + 4 // Transaction Id
                               );

                // Id for the correct connection
                request.WriteShort((short)ConnectionObjectId);

                // Proxy Id for ourself
                request.WriteShort(ProxyId);

                // Transaction Id
                if (transaction != null && transaction is LocalTransactionProxy)
                    request.WriteInt(((LocalTransactionProxy)transaction).TransactionId);
                else
                    request.WriteInt(CommsConstants.NO_TRANSACTION);

                // Save the array of SIMessageHandles in the buffer
                AppendHandlesToByteBuffer(msgHandles, request);

                // The size is 16 bytes per handle plus 12 for the two ids, the transaction id and
                // the count; for example, 2 handles give 32 + 12 = 44 bytes. A transaction that is
                // not a LocalTransactionProxy is sent as NO_TRANSACTION.
                request.Flip();

                // Make a call to the other side
                ReplyData rd = RequestReplyExchange(request,
                                                                    JFAPSegmentType.DeleteSet,
                                                                    MessagePriority.Medium, true);
                try
                {
                    // Check the response of the native, just to validate.
                    CheckCommandCompletionStatus(rd, JFAPSegmentType.DeleteSetReply);
                }
                finally
                {
                    // release resourcs held by reply.
                    if (rd.data != null)
                    {
                        rd.data.Release();
                    }
                }
            }

            if (tc.EntryEnabled) Tr.Exit(tc, "DeleteSet ");
        }

        /// <summary>
        /// DeleteSet
        /// </summary>
        /// <exception cref="SISessionUnavailableException">
        /// </exception>
        /// <exception cref="SIIncorrectCallException">
        /// </exception>
        public void DeleteSet(SIMessageHandle[] msgHandles, ISITransaction transaction)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "DeleteSet ");

            // All checks and the delete run under synchLock_, so the state cannot change between
            // them.
            lock (synchLock_)
            {
                // Check that the session is open
                if ((state == ConsumerSessionState.Closed) ||
                  (state == ConsumerSessionState.Closing))
                {
                    throw new SISessionUnavailableException(
                      nls.FormatResString("SESSION_CLOSED_SICO1013", new object[2]));
                }
                else if ((state == ConsumerSessionState.Stopping) ||
                        (state == ConsumerSessionState.Stopped))
                {
                    // Cannot delete if the session is stopped or stopping
                    throw new SIIncorrectCallException();
                }
                else if (transaction == null)
                {
                    // Drop out if there is no transaction
                    DeleteSetInternal(msgHandles, transaction);
                }
                else
                {
                    // Check the transaction
                    lock (transaction)
                    {
                        // Check the Transaction is ok.
                        if (transaction is LocalTransactionProxy &&
                            !((LocalTransactionProxy)transaction).IsValid)
                        {
                            // An invalid local transaction is reported as SIIncorrectCallException
                            // here, while the receive methods use
                            // SINotPossibleInCurrentStateException for the same condition.
                            throw new
                              SIIncorrectCallException(nls.FormatResString("TRANSACTION_COMPLETE_SICO1022", new object[2]));
                        }
                        DeleteSetInternal(msgHandles, transaction);
                    }
                }
            }

            if (tc.EntryEnabled) Tr.Exit(tc, "DeleteSet ");
        }
        /// <summary>
        /// RegisterAsynchConsumerCallback
        /// </summary>
        public void RegisterAsynchConsumerCallback(AsynchConsumeMessagesCallback callback,
                      int maxActiveMessages, long messageLockExpiry, int maxBatchSize, IOrderingContext orderingContext)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "RegisterAsynchConsumerCallback()");

            // The internal registration may replace proxyQueue_. The callback is then set once
            // more, with the same arguments, on whatever queue is current.
            lock (asynchLock_)
            {
                lock (synchLock_)
                {
                    RegisterAsynchConsumerCallbackInternal(callback, maxActiveMessages, messageLockExpiry, maxBatchSize, orderingContext);
                    if (proxyQueue_ != null)
                        proxyQueue_.SetAsynchCallback(callback, maxActiveMessages, messageLockExpiry, maxBatchSize, orderingContext);
                }
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "RegisterAsynchConsumerCallback() ");
        }

        /// <summary>
        /// RegisterAsynchConsumerCallbackInternal
        /// </summary>
        private void RegisterAsynchConsumerCallbackInternal(AsynchConsumeMessagesCallback callback,
                    int maxActiveMessages, long messageLockExpiry, int maxBatchSize, IOrderingContext orderingContext)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "RegisterAsynchConsumerCallbackInternal() ");

            bool success = false;


            // Handle the situation where we are registering the callback
            if (callback != null)
            {
                // A non-null orderingContext is cast to OrderingContextProxy so its use count can
                // be changed.
                OrderingContextProxy ctx = (OrderingContextProxy)orderingContext;

                // Check the reference counts - obviously we do not need to check if the orderingContext
                // is null because we know that this is a deregister.
                // Do all this before we check for exceptions so that we don't need to remember to do it
                // before every throw.
                if (ctx == null)
                {
                    // Use counts are changed before anything can fail, and the finally block below
                    // takes the new context's count back if registration fails. For example,
                    // switching from context A to B decrements A and increments B, while
                    // registering again with A leaves A alone.
                    if (currentOrderingContext_ != null)
                    {
                        currentOrderingContext_.DecrementUseCount();
                        currentOrderingContext_ = null;
                    }
                }
                else if ((currentOrderingContext_ == null) && asynchConsumerRegistered_)
                {
                    // There's a registration with no context, and now one with a context.
                    ctx.IncrementUseCount();
                }
                else if ((currentOrderingContext_ != null) && asynchConsumerRegistered_)
                {
                    if (ctx != currentOrderingContext_)
                    {
                        // There's a registration with one context, and now one with a different context.
                        currentOrderingContext_.DecrementUseCount();
                        ctx.IncrementUseCount();
                    }
                    // else it's the same context as before, so don't change the counter.
                }
                else if (!asynchConsumerRegistered_)
                {
                    // This is a new registration.
                    ctx.IncrementUseCount();
                }

                try
                {
                    try
                    {
                        // Make sure we're setup for readAhead, the only
                        // way we could be setup for
                        // readahead without a callback registered is if the server has died.
                        if (isReadAhead_)
                        {
                            /*
                             * This is special readahead created by the MP during
                             * the initial registration.
                             * As such when we come to change the readahead to support an
                             * asynchronous consumer then we have to take
                             * action to recreate the 'Asynch ReadAhead'.
                             * ************************************************
                             * in short this piece of code sets a message batch sequence number
                             */
                            if ((maxActiveMessages != 0) || (messageLockExpiry != 0))
                            {
                                // A non-zero maxActiveMessages or messageLockExpiry replaces the
                                // read-ahead queue with a new asynch consumer queue. The new queue
                                // has the same queue id and the batch sequence number plus one,
                                // for example 4 becomes 5, and read-ahead mode is turned off.
                                short index = proxyQueue_.CurrentMessageBatchSequenceNumber;
                                short proxyQueueId = proxyQueue_.Id;
                                IProxyQueueConversationGroup pqcg = (IProxyQueueConversationGroup)
                                  ((ClientConversationState)Conversation.Attachment).ProxyQueueConversationGroup;

                                index++;
                                isReadAhead_ = false;
                                proxyQueue_ = pqcg.CreateAsynchConsumerProxyQueue(proxyQueueId, index, orderingContext);
                                proxyQueue_.ConsumerSession = this;
                                proxyQueue_.SetAsynchCallback(callback, maxActiveMessages, messageLockExpiry, maxBatchSize, orderingContext);
                            }
                            else
                            {
                                // With both limits zero the read-ahead queue is kept and given the
                                // callback with no ordering context, even when one was passed.
                                proxyQueue_.SetAsynchCallback(callback, maxActiveMessages, messageLockExpiry, maxBatchSize, null);
                            }
                        }
                        else if (proxyQueue_ != null)
                        {
                            proxyQueue_.SetAsynchCallback(callback, maxActiveMessages, messageLockExpiry, maxBatchSize, orderingContext);
                        }
                        else
                        {
                            // With no queue yet, the conversation's proxy queue group is read from
                            // its attachment, created and stored there on first use. A
                            // non-read-ahead asynch consumer queue is then created from the group
                            // and linked back to this session.
                            ClientConversationState state = (ClientConversationState)this.Conversation.Attachment;
                            IProxyQueueConversationGroup pqcg = state.ProxyQueueConversationGroup;
                            if (pqcg == null)
                            {
                                pqcg = ProxyQueueConversationGroupFactory.Instance.Create(Conversation);
                                state.ProxyQueueConversationGroup = pqcg;
                            }

                            proxyQueue_ = pqcg.CreateAsynchConsumerProxyQueue(orderingContext); // no readahead.
                            proxyQueue_.ConsumerSession = this;

                            proxyQueue_.SetAsynchCallback(callback, maxActiveMessages, messageLockExpiry, maxBatchSize, orderingContext);
                        }
                    }
                    catch (SIResourceException re)
                    {
                        // Resource failures while creating or setting up the queue become
                        // SIConnectionDroppedException. Because success stays false, the finally
                        // block releases the new context's count.
                        FFDCFilter.ProcessException(re,
                          "IBM.XMS.SIB.Comms.Client.ConsumerSessionProxy.RegisterAsynchConsumerCallbackInternal",
                          "XMS_SIBCOMMS_27",
                          this);

                        // Map to something indicating pending death
                        throw new SIConnectionDroppedException(re.Message, re);
                    }

                    // The new context and the registered flag are recorded only after every step
                    // has succeeded.
                    success = true;
                    currentOrderingContext_ = ctx;
                    asynchConsumerRegistered_ = true;
                }
                finally
                {
                    if (!success && ctx != null)
                    {
                        ctx.DecrementUseCount();
                    }
                }
            }
            else
            {
                // Decrement the use count of the contexts
                DeregisterAsynchConsumerCallback();
                // A null callback means deregistration. DeregisterAsynchConsumerCallback takes the
                // locks this thread already holds, which works because Monitor locks are
                // reentrant, and it throws if the session is Started.
                if (currentOrderingContext_ != null)
                {
                    currentOrderingContext_.DecrementUseCount();
                    currentOrderingContext_ = null;
                }
            }

            if (tc.EntryEnabled) Tr.Exit(tc, "RegisterAsynchConsumerCallbackInternal ");
        }

        /// <summary>
        /// DeregisterAsynchConsumerCallback
        /// </summary>
        /// <exception cref="SIIncorrectCallException">
        /// </exception>
        public void DeregisterAsynchConsumerCallback()
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "DeregisterAsynchConsumerCallback ");

            lock (asynchLock_)
            {
                lock (synchLock_)
                {
                    // Check the state of the session (i.e. is it stopped?)
                    if (state == ConsumerSessionState.Started)
                    {
                        // Callbacks can only be removed from a session that is not Started;
                        // Stopping, Stopped, Closing and Closed all pass this check.
                        throw new
                          SIIncorrectCallException(nls.FormatResString("CALLBACK_CHANGE_WHILE_STARTED_SICO1015", new object[2]));
                    }

                    if (asynchConsumerRegistered_)
                    {
                        asynchConsumerRegistered_ = false;
                        // The queue's callback is cleared and proxyQueue_ is dropped, so later
                        // Start, Stop and receive calls go straight to the server. A session that
                        // never registered is left as it was, including any read-ahead queue.
                        proxyQueue_.SetAsynchCallback(null, 0, 0, 0, null);
                        proxyQueue_ = null;

                        // Decrement the use count of the contexts
                        if (currentOrderingContext_ != null)
                        {
                            currentOrderingContext_.DecrementUseCount();
                            currentOrderingContext_ = null;
                        }
                    }
                }
            }

            if (tc.EntryEnabled) Tr.Exit(tc, "DeregisterAsynchConsumerCallback ");
        }

        /// <summary>
        /// Always throws SIConnectionLostException with an invalid-method message; the finally
        /// block only writes the exit trace.
        /// </summary>
        public void ActivateAsynchConsumer(bool deliverImmediately)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "ActivateAsynchConsumer ");

            try
            {
                string errorString = nls.FormatResString("CLIENT_METHOD_INVALID_CWSCO1021", new object[] { "ActiveAsynchConsumer" });
                if (tc.DebugEnabled) Tr.Debug(tc, "ActivateAsynchConsumer(): " + errorString);
                throw new SIConnectionLostException(errorString);
            }
            finally
            {
                if (tc.EntryEnabled) Tr.Exit(tc, "ActivateAsynchConsumer ");
            }
        }

        /// <summary>
        /// Returns the message processor id given to the constructor, not the proxy id sent in
        /// requests.
        /// </summary>
        public long Id
        {
            get { return messageProcessorId_; }
        }

        /// <summary>
        /// Exceptions are passed to the proxy queue for delivery; with no queue the call does
        /// nothing.
        /// </summary>
        public void DeliverAsyncException(Exception e)
        {
            if (proxyQueue_ != null)
                proxyQueue_.DeliverException(e);
        }

        /// <summary>
        /// Emits the array of SIMessageHandles onto the given byte buffer
        /// </summary>
        /// <param name="siMsgHandles">The SIMessageHandles</param>
        /// <param name="buffer">The final Byte Buffer</param>
        private void AppendHandlesToByteBuffer(SIMessageHandle[] siMsgHandles,
                                               IByteBuffer buffer)
        {
            // Layout is an int count, then for each handle a long system message value followed by
            // the bytes of its source UUID. Every handle must be a JsMessageHandle for the cast to
            // succeed.
            buffer.WriteInt(siMsgHandles.Length);
            for (int i = 0; i < siMsgHandles.Length; i++)
            {
                JsMessageHandle jsmh = (JsMessageHandle)siMsgHandles[i];

                buffer.WriteLong(jsmh.SystemMessageValue);
                buffer.Write(jsmh.SystemMessageSourceUuid.ToByteArray());

                if (tc.DebugEnabled)
                    Tr.Debug(tc, "message handle: " + siMsgHandles[i]);

            }
        }

        private bool ExecutingOnCallbackThread
        {
            // True only when a proxy queue exists and the calling thread is the one it uses for
            // asynch consumer delivery. Close, Start and Stop use this to take their
            // inside-notification paths.
            get { return (proxyQueue_ != null) && (proxyQueue_.AsynchConsumerThread == Thread.CurrentThread); }
        }

        /// <summary>
        /// Returns the lock object itself, so a caller that locks it is excluded from this
        /// session's asynch-guarded sections.
        /// </summary>
        public object AsynchLock
        {
            get
            {
                return asynchLock_;
            }
        }

        /// <summary>
        /// Returns synchLock_ itself. A caller taking both locks should take AsynchLock first, to
        /// match the order used throughout this class.
        /// </summary>
        public object SynchLock
        {
            get
            {
                return synchLock_;
            }
        }

        private object lmeMonitor_ = new object();
        public object LMEMonitor
        {
            get
            {
                return lmeMonitor_;
            }
        }

        /// <summary>
        /// Maps each locked multicast message's handle to the IJsMessage from msg.Received, and is
        /// guarded by locking the table itself. UnlockMulticastMessage reads it to requeue messages
        /// and DeleteSetInternal reads it to add them to a transaction.
        /// </summary>
        private Hashtable lockedMulticastMessages_ = new Hashtable();

        public void LockMessage(IJsMessage msg)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "LockMessage", msg);

            try
            {
                SIMessageHandle key = msg.MessageHandle;

                if (tc.DebugEnabled)
                    Tr.Debug(tc, "Adding message handle: " + key);

                lock (lockedMulticastMessages_)
                {
                    // Hashtable.Add throws ArgumentException when the handle is already present,
                    // and that is not caught here. A MessageCopyFailedException is only reported
                    // through FFDC, and the message is then not added to the table.
                    lockedMulticastMessages_.Add(key, msg.Received);
                }
            }
            catch (MessageCopyFailedException ex)
            {
                FFDCFilter.ProcessException(ex,
                  "IBM.XMS.SIB.Comms.Client.ConsumerSessionProxy.LockMessage",
                  "XMS_SIBCOMMS_28",
                  this);
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "LockMessage");
        }



        public void DiscardMessage(SIMessageHandle handle)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "DiscardMessage", handle);

            lock (lockedMulticastMessages_)
            {
                // Removing a handle that is not present does nothing, so discarding the same
                // handle twice has no effect.
                lockedMulticastMessages_.Remove(handle);
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "DiscardMessage");
        }


        private void UnlockAllLockedMulticastMessages()
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "UnlockAllLockedMulticastMessages");

            // The handles are copied into an array first, so UnlockMulticastMessages can remove
            // them from the table while iterating over the copy.
            ICollection c = lockedMulticastMessages_.Keys;
            SIMessageHandle[] a = new SIMessageHandle[c.Count];

            int i = 0;
            foreach (SIMessageHandle handle in c)
                a[i++] = handle;

            UnlockMulticastMessages(a);

            if (tc.EntryEnabled)
                Tr.Exit(tc, "UnlockAllLockedMulticastMessages");
        }

        public void UnlockMulticastMessages(SIMessageHandle[] handles)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "UnlockMulticastMessages", handles);

            // Needs proxyQueue_ to be a MulticastReadAheadProxyQueueImpl whose Queue is a
            // ReadAheadQueue, or the casts throw. The queue is locked so that all requeues and the
            // single Nudge happen as one step.
            ReadAheadQueue q = (ReadAheadQueue)((MulticastReadAheadProxyQueueImpl)proxyQueue_).Queue;
            lock (q)
            {
                // Put them all in reverse order which means that the
                // final order will be correct...
                for (int i = handles.Length - 1; i >= 0; i--)
                {
                    // Handles are pushed to the front in reverse order. For [A, B, C] the pushes
                    // are C, then B, then A, leaving A, B, C at the head in their original order.
                    UnlockMulticastMessage(q, handles[i]);
                    DiscardMessage(handles[i]);
                }

                proxyQueue_.Nudge();
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "UnlockMulticastMessages");
        }

        public void UnlockMulticastMessage(SIMessageHandle handle)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "UnlockMessage", handle);

            // Handles one message: it requeues and discards it, but unlike UnlockMulticastMessages
            // it neither locks the queue nor calls Nudge.
            ReadAheadQueue q = (ReadAheadQueue)((MulticastReadAheadProxyQueueImpl)proxyQueue_).Queue;
            UnlockMulticastMessage(q, handle);

            DiscardMessage(handle);

            if (tc.EntryEnabled)
                Tr.Exit(tc, "UnlockMessage");
        }

        private void UnlockMulticastMessage(ReadAheadQueue queue,
                                            SIMessageHandle handle)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "UnlockMulticastMessage", queue, handle);

            try
            {
                IJsMessage message = (IJsMessage)lockedMulticastMessages_[handle];

                if (message != null)
                {
                    // The redelivery count rises by one per unlock, for example 0 becomes 1. The
                    // message is then encoded into a new buffer and put back at position 0 of the
                    // queue.
                    message.RedeliveredCount = message.RedeliveredCount + 1;

                    QueueData data = new QueueData(proxyQueue_, false,
                                                   GetMessageBufferFromMessage(message));

                    // Put this back to the front of the queue...
                    queue.PutToFront(data, 0);
                }
                else
                {
                    if (tc.DebugEnabled)
                        Tr.Debug(tc, "** The message was not locked! **");
                }
            }
            catch (MessageEncodeFailedException ex)
            {
                FFDCFilter.ProcessException(ex,
                  "IBM.XMS.SIB.Comms.Client.ConsumerSessionProxy.UnlockMulticastMessage",
                  "XMS_SIBCOMMS_29",
                  this);

                if (tc.DebugEnabled)
                    Tr.Debug(tc, "Caught an MFP Exception:", ex);

                // Encoding failures are reported through FFDC and raised as SIResourceException.
                throw new SIResourceException(ex);
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "UnlockMulticastMessage");
        }


        public IByteBuffer GetMessageBufferFromMessage(IJsMessage mess)
        {
            // Encodes the message through the conversation's comms connection into a list of byte
            // arrays and sums their lengths to size one buffer; parts of 100 and 20 bytes give
            // 120. The parts are copied in order and the buffer is flipped.
            ClientConversationState state = (ClientConversationState)Conversation.Attachment;
            IList jsmobj = mess.Encode(state.CommsConnection);
            int size = 0;
            for (int i = 0; i < jsmobj.Count; i++)
                size += ((byte[])jsmobj[i]).Length;

            IByteBuffer buffer = GetByteBuffer(size);
            for (int i = 0; i < jsmobj.Count; i++)
                buffer.Write((byte[])jsmobj[i]);

            buffer.Flip();

            return buffer;
        }
    }
}
