using System;
using System.Collections;
using System.Threading;

using IBM.XMS.SIB.JFAP;
using IBM.XMS.SIB.Comms.Client.ProxyQueue.Asynch;
using IBM.XMS.SIB.Comms.Client.ProxyQueue.Queue;

using IBM.XMS.Util;
using IBM.XMS.Core;
using IBM.XMS.SIB.Comms.Client;
using IBM.XMS.Formats.MFP;


namespace IBM.XMS.SIB.Comms.Client.ProxyQueue.Impl
{
  /// <summary>
  /// Abstract ProxyQueue that has been initialised as an Asynch Consumer ProxyQueue
  /// </summary>
  internal abstract class AsynchConsumerProxyQueueImpl : IAsynchConsumerProxyQueue
  {

    private static readonly TraceComponent tc = Tr.Register(typeof(AsynchConsumerProxyQueueImpl), XmsTraceGroups.XmsSibCommsGroup, CommsDiagConst.CommsCommonMessagesFile);

    // NLS for component
    private static readonly NLSHelper nls = tc.NLSHelper;

    static AsynchConsumerProxyQueueImpl()
    {
      if (tc.DebugEnabled) Tr.Debug(tc, "@(#)clients/dotnetclient/src/code/Sib/Comms/Impl/Client/ProxyQueue.Impl/AsynchConsumerProxyQueueImpl.cs, netClient, nn00 1.14");
    }

    /// <summary>
    /// Buffer deals with conversation
    /// </summary>
    protected internal IConversationHelper convHelper_;

    /// <summary>
    /// buffer messages ready for delivery
    /// </summary>
    protected internal IQueue queue_;

    /// <summary>
    /// list of exceptions waiting to be invoked when we have a consumersessionproxy
    /// </summary>
    protected internal ArrayList exceptionQueue_ = new ArrayList();

    /// <summary>
    /// user specified callback to use for inbound messages
    /// </summary>
    protected internal AsynchConsumeMessagesCallback asynchConsumerCallback_;

    /// <summary>
    /// whether consumer is readahead or not
    /// </summary>
    protected internal bool readAhead_;

    /// <summary>
    /// batchsize for asynch consumer callbacks
    /// </summary>
    protected internal int maxBatchSize_;

    /// <summary>
    /// consumerSessionProxy
    /// </summary>
    protected internal ConsumerSessionProxy consumerSession_;

    /// <summary>
    /// which group am I in
    /// </summary>
    protected internal ProxyQueueConversationGroupImpl owningGroup_;

    /// <summary>
    /// Current batch number we are processing
    /// </summary>
    private Int16 currentBatchNumber_;

    /// <summary>
    /// Null means unordered. On re-registration this is compared with the new context to decide
    /// whether the queue must be rebuilt.
    /// </summary>
    private IOrderingContext currentOrderContext_;

    /// <summary>
    /// pq id
    /// </summary>
    protected internal Int16 id_;

    /// <summary>
    /// type of this proxyqueue
    /// </summary>
    internal ProxyQueueType type_;

    /// <summary>
    /// allow us to thread our consumer
    /// </summary>
    private Thread asynchConsumerThread_;

    /// <summary>
    /// did the callback throw an exception causing us to close.
    /// </summary>
    private bool closedInsideAsynchConsumer_;

    /// <summary>
    /// Flag to say the user has stopped us inside of the asynch 
    /// callback.  This can cause deadlock inside of the receive call,
    /// which we use in DrainMessages.  The value on the start must be
    /// false, as the first call to DrainMessages can happen within the
    /// first callback iteration of the asynch session, so in this case,
    /// we wouldn't have handled the stopped condition inside of the
    /// callback.
    /// </summary>    
    private bool stoppedInsideAsynchConsumer_;

    /// <summary>
    /// whether were closed or not
    /// </summary>
    protected internal bool closed_;

    /// <summary>
    /// whether were started or not 
    /// </summary>
    protected internal bool started_;

    /// <summary>
    /// whether the flush wait or not 
    /// </summary>
    private bool flushRHRecvWithWait_ = CATConfig.GetFlushReceiveWait(false);

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="group">group the pq belongs to</param>
    /// <param name="id">pq id</param>
    /// <param name="conversation">conversation the pq belongs to</param>
    protected internal AsynchConsumerProxyQueueImpl(ProxyQueueConversationGroupImpl group, Int16 id, IConversation conversation)
    {
      // queue_ is not set here. A subclass must assign it before Put, Start, Closing,
      // DeliverMessages or Nudge run. With a null conversation, convHelper_ stays null.
      if (tc.EntryEnabled) Tr.Entry(tc,"<init>");

      owningGroup_ = group;
      if (conversation != null)
        convHelper_ = new ConversationHelperImpl(conversation, id);

      id_ = id;

      if (tc.EntryEnabled) Tr.Exit(tc,"<init>");
    }

    /// <summary>
    /// IProxyQueue Accessor
    /// </summary>
    public virtual Int16 Id
    {
      get
      {
        return id_;
      }
    }

    /// <summary>
    /// Called to set the consumersessionproxy associated with the pq
    /// </summary>
    public virtual ConsumerSessionProxy ConsumerSession
    {
      set
      {
        if (tc.EntryEnabled) Tr.Entry(tc, "setConsumerSession", new Object[] { value });

        // The session may be set only once and never to null. Either case is recorded through FFDC
        // and throws SIErrorException.
        if (consumerSession_ != null)
        {
          SIErrorException e = new SIErrorException(nls.FormatResString("RESET_OF_CONSUMER_SESSION_SICO1055", new Object[2]));
          FFDCFilter.ProcessException(e, "IBM.XMS.SIB.Comms.Client.ProxyQueue.Impl.AsynchConsumerProxyQueueImpl.ConsumerSession", "XMS_SIBCOMMS_30", this);
          throw e;
        }

        if (value == null)
        {
          SIErrorException e = new SIErrorException(nls.FormatResString("NULL_CONSUMER_SESSION_SICO1056", new Object[2]));
          FFDCFilter.ProcessException(e, "IBM.XMS.SIB.Comms.Client.ProxyQueue.Impl.AsynchConsumerProxyQueueImpl.ConsumerSession", "XMS_SIBCOMMS_31", this);
          throw e;
        }

        consumerSession_ = value;

        // From now on, the helper's requests carry this consumer's proxy id.
        convHelper_.SessionId = value.ProxyId;

        // Now that we have a ConsumerSessionProxy we can
        // invoke any exceptions that we have had If we have any
        if (exceptionQueue_.Count != 0)
        {
          // Exceptions that arrived before a session existed were queued, and are delivered now.
          ProcessExceptions();
        }

        if (tc.EntryEnabled) Tr.Exit(tc, "setConsumerSession");
      }
    }

    /// <summary>
    /// The current message batch sequence number is always zero.
    /// </summary>
    public virtual Int16 CurrentMessageBatchSequenceNumber
    {
      get
      {
        // Always 0, whatever currentBatchNumber_ holds.
        return 0;
      }
    }

    /// <summary>
    /// Accessor for maxBatchSize
    /// </summary>
    public virtual int BatchSize
    {
      get
      {
        return this.maxBatchSize_;
      }
    }

    /// <summary>
    /// Accessor for the user callback
    /// </summary>
    public virtual AsynchConsumeMessagesCallback AsynchConsumerCallback
    {
      get
      {
        return asynchConsumerCallback_;
      }
    }

    /// <summary>
    /// Allow us to thread our pq's for async message delivery
    /// </summary>
    public virtual Thread AsynchConsumerThread
    {
      set
      {
        // A new thread starts with both inside-callback flags cleared, so flags from an earlier
        // callback do not carry over.
        closedInsideAsynchConsumer_ = false;
        stoppedInsideAsynchConsumer_ = false;
        asynchConsumerThread_ = value;
      }
      get
      {
        return asynchConsumerThread_;
      }
    }

    /// <summary>
    /// Accessor to the consumerSessionProxy
    /// </summary>
    public virtual DestinationSessionProxy DestinationSessionProxy
    {
      get
      {
        return consumerSession_;
      }
    }

    /// <summary>
    /// Accessor to the dialog this proxy queue owns
    /// </summary>
    public virtual IConversationHelper ConversationHelper
    {
      get
      {
        return convHelper_;
      }
    }

    /// <summary>
    /// To be used for limited message expiry
    /// </summary>
    public virtual Object LMEOperationMonitor
    {
      get
      {
        // Valid only once ConsumerSession has been set.
        return consumerSession_.LMEMonitor;
      }
    }

    /// <summary>
    /// not supported for readahead connections
    /// </summary>
    public virtual IJsMessage ReceiveNoWait(ISITransaction transaction)
    {
      // Synchronous receive always throws here. Both receive methods do.
      throw new SIErrorException();
    }

    /// <summary>
    /// not supported for readahead connections
    /// </summary>
    public virtual IJsMessage ReceiveWithWait(long timeout, ISITransaction transaction)
    {

      lock (this)
      {



        throw new SIErrorException();


      }
    }

    /// <summary>
    /// Called to put a message buffer onto the asynch consumer pq
    /// </summary>
    /// <param name="msgBuffer">message buffer to decode</param>
    /// <param name="msgBatch">msg batch we're expecting</param>
    /// <param name="lastInBatch">last msg in batch</param>
    public virtual void Put(IByteBuffer msgBuffer, Int16 msgBatch, bool lastInBatch)
    {
      lock (this)
      {
        if (tc.EntryEnabled) Tr.Entry(tc,"Put", new Object[] { msgBuffer, msgBatch.ToString(), lastInBatch.ToString() });

        // only add the msg to the queue if its the batch we are expecting
        if (msgBatch == currentBatchNumber_)
        {
          // The lock order is this, then queue_, the same as in Closing. Taking them in the other
          // order elsewhere can deadlock.
          lock (queue_)
          {

            // readahead pq's could be checking for empty as we don't want to signal them all the time
            bool wasEmpty = queue_.IsEmpty(id_);

            // put it on our buffer
            queue_.Put(new QueueData(this, lastInBatch, msgBuffer), msgBatch);

            // we only need to wakeup the consumer after the first message has been delivered (after that we keep consuming until empty)
            if (wasEmpty && !queue_.IsEmpty(id_))
            {
              // Only the change from empty to non-empty wakes consumers. For example, three Puts
              // into an empty queue dispatch once. When the queue is not started nothing is woken,
              // and Start dispatches if messages are waiting.
              if (started_)
              {
                // If we have an asynch consumer we need to dispatch this pq otherwise we need to notify anyone waiting
                if (asynchConsumerCallback_ != null)
                {
                  AsynchConsumerManager.Instance.Dispatch(this);
                }
                else
                {
                  // PulseAll needs the monitor of this, which the outer lock holds.
                  System.Threading.Monitor.PulseAll(this);
                }
              }
            }
          }
        }
        else
        {
          // Buffers tagged with an older batch are dropped. UnlockAll advances
          // currentBatchNumber_, so data in flight from before an unlock is ignored.
          if (tc.DebugEnabled) Tr.Debug(tc, "Received data for msgbatch: " + msgBatch + " when we are expecting " + currentBatchNumber_);
        }
        if (tc.EntryEnabled) Tr.Exit(tc, "Put");
      }
    }

    /// <summary>
    /// Asynchronous notification from comms of an exception
    /// </summary>
    public virtual void DeliverException(System.Exception exception)
    {

      if (tc.EntryEnabled) Tr.Entry(tc, "DeliverException");

      // The exception is queued first. It is delivered now if a session is set, otherwise when
      // ConsumerSession is assigned.
      lock (exceptionQueue_.SyncRoot)
      {
        exceptionQueue_.Add(exception);
      }

      ProcessExceptions();

      if (tc.EntryEnabled) Tr.Exit(tc, "DeliverException");
    }

    /// <summary>
    /// Delivers any exceptions to the ISICoreConnectionListeners due to asynchronous events on this pq
    /// </summary>
    private void ProcessExceptions()
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "ProcessExceptions");

      // Without a session, exceptions stay queued for later.
      if (consumerSession_ == null)
      {
        if (tc.DebugEnabled) Tr.Debug(tc, "Null consumer session - not processing");
      }
      else
      {
        try
        {
          ClientConversationState state = (ClientConversationState)owningGroup_.Conversation.Attachment;
          ISICoreConnectionListener[] connectionListeners = state.ISICoreConnection.ConnectionListeners;

          lock (exceptionQueue_.SyncRoot)
          {
            if (tc.DebugEnabled) Tr.Debug(tc, "Core connection has " + connectionListeners.Length.ToString() + " listeners");
            if (tc.DebugEnabled) Tr.Debug(tc, "Queue has " + exceptionQueue_.Count.ToString() + " exception(s) on it");

            // Every listener gets every queued exception: two listeners and three exceptions make
            // six calls. The queue is cleared only after all of them.
            for (int listener = 0; listener < connectionListeners.Length; listener++)
            {
              for (int exception = 0; exception < exceptionQueue_.Count; exception++)
              {
                System.Exception ex = (System.Exception)exceptionQueue_[exception];
                connectionListeners[listener].AsynchronousException(consumerSession_, ex);
              }
            }

            exceptionQueue_.Clear();
          }
        }
        catch (SIException e)
        {
          // A failure here is only recorded and traced. The queued exceptions are kept.
          FFDCFilter.ProcessException(e, "IBM.XMS.SIB.Comms.Client.ProxyQueue.Impl.AsynchConsumerProxyQueueImpl.ConsumerSession", "XMS_SIBCOMMS_3", this);

          if (tc.DebugEnabled) Tr.Debug(tc, "Failed to get the conversation from the proxy queue", new Object[] { e });
        }
      }
      if (tc.EntryEnabled) Tr.Exit(tc, "ProcessExceptions");
    }

    /// <summary>
    /// Set the closedInisdeAsynchConsumer flag - this will be consumed on the subsequent
    /// return of control from the callback to the XMS channels code.
    /// </summary>
    public virtual void CloseInsideAsynchConsumerNotification()
    {
      closedInsideAsynchConsumer_ = true;
    }

    /// <summary>
    /// If the user has called either connection.stop() or connection.close() whilst we are inside the
    /// asynch consumer callback - we can get into a deadlock situation if we perform an eventstop(sending
    /// a stop) or eventsession(sending and close) when we are inside the readWithWait code inside of jfap.
    /// If the user attempts to close or stop inside of the callback, let it know that it is illegal to do so 
    /// (this is a straight from the spec) - but also set us a flag so that we can pick that up inside of
    /// the DeliverBatch function - and interrupt it before it goes into a df download, that will cause us to HC
    /// </summary>
    public virtual void StopInsideAsynchConsumerNotification()
    {
      // After a close inside the callback, both stop and start throw
      // SISessionUnavailableException.
      if (closedInsideAsynchConsumer_)
      {
        throw new SISessionUnavailableException("");
      }
      else
      {
        stoppedInsideAsynchConsumer_ = true;
      }
    }

    /// <summary>
    /// If the user has called start in the middle of a callback - then we also need to find
    /// a way to tell the DeliverBatch loop to stop early, otherwise we will deadlock, due to
    /// the calls to receivewithwait that some async sessions use (the core layer allows
    /// core connections / sessions to work inside of the callback - but not yet around
    /// receiveNoWaits or receivewithwaits).
    /// </summary>
    public virtual void StartInsideAsynchConsumerNotification()
    {
      if (closedInsideAsynchConsumer_)
      {
        throw new SISessionUnavailableException("");
      }
      else
      {
        // don't need to worry about the start now as thats not deadlockable with a receiveWithWait.
        stoppedInsideAsynchConsumer_ = false;
      }
    }

    public virtual bool DidUserStopInsideAsynchCallback
    {
      get
      {
        return stoppedInsideAsynchConsumer_;
      }
    }

    public virtual bool DidUserCloseInsideAsynchCallback
    {
      get
      {
        return closedInsideAsynchConsumer_;
      }
    }

    /// <summary>
    /// Called on close before we've sent the close buffer
    /// </summary>
    public virtual void Closing()
    {
      lock (this)
      {
        if (tc.EntryEnabled) Tr.Entry(tc,"closing");

        // mark as stopped and closed
        started_ = false;
        // Marked closed and not started under the lock of this, so a Put running at the same time
        // cannot dispatch after the purge.
        closed_ = true;

        lock (queue_)
        {
          // purge our queue totally
          queue_.Purge(id_);
        }

        // wake up anyone who is waiting so there are no other threads waiting - done even in the case of an asynch pq
        System.Threading.Monitor.Pulse(this);

        if (tc.EntryEnabled) Tr.Exit(tc,"closing");
      }
    }

    /// <summary>
    /// Called once close handshake is over.
    /// </summary>
    public virtual void Closed()
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "Closed");
      
      // The server-side session is closed only after the close handshake has finished.
      convHelper_.CloseSession();
      
      if (tc.EntryEnabled) Tr.Exit(tc, "Closed");
    }

    /// <summary>
    /// Called whilst connection.start()'ed
    /// </summary>
    public virtual void Start()
    {
      lock (this)
      {
        if (tc.EntryEnabled) Tr.Entry(tc, "Start");

        // Set before dispatching, so the started_ check in DeliverMessages passes.
        started_ = true;

        // see if there is an asynch consumer to kick off
        if (asynchConsumerCallback_ == null)
        {
          // Wake up anyone who is waiting
          System.Threading.Monitor.Pulse(this);
        }
        else
        {
          // Check if we have messages - if so dispatch this asynch consumer
          if (!queue_.IsEmpty(id_))
          {
            // Queued messages are dispatched at once. A start flow is sent only when the queue is
            // empty, and never for read-ahead queues.
            AsynchConsumerManager.Instance.Dispatch(this);
          }
          else
          {
            // Send a Consumer Start
            if (!readAhead_)
            {
              convHelper_.SendStart();
            }
          }
        }
        if (tc.EntryEnabled) Tr.Exit(tc, "Start");
      }
    }

    /// <summary>
    /// Called whilst connection.stop()'ed
    /// </summary>
    public virtual void Stopping()
    {
      lock (this)
      {
        if (tc.EntryEnabled) Tr.Entry(tc, "Stopping");

        // This only clears the flag. Put, DeliverMessages and Nudge check it, so delivery halts,
        // and the stop exchange comes later in Stopped.
        started_ = false;

        if (tc.EntryEnabled) Tr.Exit(tc, "Stopping");
      }
    }

    /// <summary>
    /// Called once connection.stop() has run its course
    /// </summary>
    public virtual void Stopped()
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "Stopped");

      // We might be here because the JMS connection has quiesced that contains readAhead PQ's
      if (!readAhead_)
      {
        // Read-ahead queues send no stop exchange to the server.
        convHelper_.ExchangeStop();
      }

      if (tc.EntryEnabled) Tr.Exit(tc, "Stopped");
    }

    /// <summary>
    /// Allows us to set the asynch consumer for this proxy queue, could also be a re-reg if there is already one set
    /// </summary>
    /// <param name="callback">message callback</param>
    /// <param name="maxActiveMessages">maximum active messages for reliability</param>
    /// <param name="messageLockExpiry">message lock expiration</param>
    /// <param name="maxBatchSize_">maximum batch size for async delivery</param>
    /// <param name="orderContext">any order context</param>
    public virtual void SetAsynchCallback(AsynchConsumeMessagesCallback callback, int maxActiveMessages, long messageLockExpiry, int maxBatchSize_, IOrderingContext orderContext)
    {

      if (tc.EntryEnabled) Tr.Entry(tc, "SetAsynchCallback", new object[] { callback, maxActiveMessages.ToString(), messageLockExpiry.ToString(), maxBatchSize_.ToString(), orderContext });

      // this is now an unset asynch consumer call
      if (callback == null)
      {
        // Removing the callback also clears the ordering context and sets the batch size to 0.
        convHelper_.UnsetAsynchConsumer();

        currentOrderContext_ = null;
        asynchConsumerCallback_  = null;
        this.maxBatchSize_ = 0;
      }
      else if (asynchConsumerCallback_ != null)
      { 
        // this is a re-reg

        if (tc.DebugEnabled) Tr.Debug(tc, "Performing a re-reg");

        // On a read-ahead queue, a re-registration always drops any ordering context.
        if (readAhead_)
        {
          // Make sure we null any order context - as all readahead pq's are default priority receives only
          orderContext = null;
        }

        // if we were previously ordered, but we are now not - we need to change back to an asynch pq
        if (currentOrderContext_ != null && orderContext == null || 
            currentOrderContext_ == null && orderContext != null ||
            currentOrderContext_ != orderContext || 
            this.maxBatchSize_ != maxBatchSize_)
        {
          // need to unlock everything
          if (currentOrderContext_ != null && orderContext == null)
          {
            // The type changes only when moving between ordered and unordered. A change of context
            // identity or of batch size keeps the type but still rebuilds the queue.
            type_ = ProxyQueueType.Asynch;
          }
          else
          {
            if (currentOrderContext_ == null && orderContext != null)
            {
              type_ = ProxyQueueType.Ordered;
            }
          }
          // Unlock and purge... these might throw exceptions if the queue isnt open any more
          try
          {
            // UnlockAll advances the batch number, so buffers sent for the old registration are
            // dropped. A resource failure here becomes SIErrorException.
            UnlockAll();
          }
          catch (SIResourceException e)
          {
            throw new SIErrorException(e);
          }

          // unset the callback at a server too

          convHelper_.UnsetAsynchConsumer();

          // obtain the new queue type
          queue_ = ObtainQueue(type_, orderContext, Reliability.None);

          // now set up a new asynch/ordered callback
          convHelper_.SetAsynchConsumer(callback, maxActiveMessages, messageLockExpiry, maxBatchSize_, orderContext);
         
        }

        // reset the callback
        currentOrderContext_ = orderContext;
        // The new registration is stored whether or not the queue was rebuilt.
        asynchConsumerCallback_ = callback;
        this.maxBatchSize_ = maxBatchSize_;

      }
      else
      {
        // this is just a normal asynch consumer setting
        asynchConsumerCallback_ = callback;
        currentOrderContext_ = orderContext;
        this.maxBatchSize_ = maxBatchSize_;

        // Read-ahead queues register no consumer with the server.
        if (!readAhead_)
        {
          if (callback == null)
          {
            convHelper_.UnsetAsynchConsumer();
          }
          else
          {
            convHelper_.SetAsynchConsumer(callback, maxActiveMessages, messageLockExpiry, maxBatchSize_, orderContext);
          }
        }
      }
      
      if (tc.EntryEnabled) Tr.Exit(tc, "SetAsynchCallback");
    }

    /// <summary>
    /// Creates/retrieves the associated queue type for this proxy queue
    /// </summary>
    /// <param name="type"></param>
    /// <param name="oc"></param>
    /// <param name="unrecoverableReliability"></param>
    /// <returns></returns>
    protected internal virtual IQueue ObtainQueue(ProxyQueueType type, IOrderingContext oc, Reliability unrecoverableReliability)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "ObtainQueue", new Object[] { type, oc });

      IQueue queue = null;

      // not actually an asynch consumer?
      if (type == ProxyQueueType.ReadAhead)
      {
        // A read-ahead queue gets its own queue, built with the helper and the given reliability.
        queue = new ReadAheadQueue(id_, convHelper_, unrecoverableReliability);
      }

      else
      {
        if (type == ProxyQueueType.Asynch)
        {
          // An unordered asynch consumer gets a queue of its own.
          queue = new AsynchConsumerQueue(false);
        }
        else
        {

          // Ordered proxy queues share the queue held by the OrderingContextProxy. Locking the
          // context means two proxy queues on it never create two queues. oc must be a non-null
          // OrderingContextProxy.
          lock (oc)
          {
            OrderingContextProxy proxy = (OrderingContextProxy)oc;
            queue = proxy.AssociatedQueue;

            if (queue == null)
            {
              queue = new AsynchConsumerQueue(true);
              proxy.AssociateWithQueue(queue);
            }
          }
        }
      }

      if (tc.EntryEnabled) Tr.Exit(tc, "ObtainQueue", new Object[] { queue });
      return queue;
    }

    /// <summary>
    /// Called by the asynch consumer thread to deliver a batch of messages
    /// </summary>
    public virtual void DeliverMessages()
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "DeliverMessages");

      // Locks are taken in the order AsynchLock, then ConcurrentAccessLock. consumerSession_ must
      // already be set.
      lock (consumerSession_.AsynchLock)
      {
        // started_ and emptiness are checked again under the locks, because Stopping or Closing
        // may have run since the dispatch.
        lock (queue_.ConcurrentAccessLock)
        {
          // pq still in readiness, queue not empty and were started
          if (started_ && !queue_.IsEmpty(id_))
          {
            // deliver a batch of msgs
            queue_.DeliverBatch(maxBatchSize_, id_, convHelper_);
          }
        }
      }
      if (tc.EntryEnabled) Tr.Exit(tc, "DeliverMessages");
    }

    /// <summary>
    /// Unlock all messages on this proxy queue
    /// </summary>
    public virtual void UnlockAll()
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "UnlockAll");

      // increment the batch number we are looking for and throw away anything in our queue
      currentBatchNumber_++;

      // The increment above is on an Int16 and wraps, so 32767 is followed by -32768. Read-ahead
      // queues unlock their held messages, while other queues purge them.
      if (readAhead_)
      {
        queue_.UnlockAll();
      }
      else
      {
        queue_.Purge(id_);
      }
      // The server is asked to unlock after the local queue has been cleared.
      convHelper_.UnlockAll();

      if (tc.EntryEnabled) Tr.Exit(tc, "UnlockAll");
    }

    /// <summary>
    /// nudge the pq
    /// </summary>
    public virtual void Nudge()
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "Nudge");
      
      // if we are not empty, nudge us to deliver
      if (!queue_.IsEmpty(id_))
      {
        // Emptiness is read here without holding queue_'s lock.
        if (started_)
        {
          if (asynchConsumerCallback_ != null)
          {
            AsynchConsumerManager.Instance.Dispatch(this);
          }
          else
          {
            // PulseAll needs the monitor of this to be held.
            lock (this)
            {
              System.Threading.Monitor.PulseAll(this);
            }
          }
        }
      }
      if (tc.EntryEnabled) Tr.Exit(tc, "Nudge");
    }

  }

}
