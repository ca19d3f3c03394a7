using System;
using System.Threading;

using IBM.XMS.Formats.MFP;
using IBM.XMS.Util;

using IBM.XMS.SIB.Comms.Client.ProxyQueue.Impl;
using IBM.XMS.SIB.Comms.Client.ProxyQueue.Asynch;

using IBM.XMS;
using IBM.XMS.Core;

namespace IBM.XMS.SIB.Comms.Client.ProxyQueue.Queue
{
  #pragma warning disable 1591

  /// <summary>
  /// Read-ahead buffer for one consumer. It tracks the bytes handed to the user and asks the server
  /// for more once enough have been consumed.
  /// </summary>
  sealed internal class
  ReadAheadQueue : BaseQueue
  { 
    private LinkedList queue_                     = new LinkedList();
    private object concurrentAccessLock_          = new object();
    private readonly object descriptorLock_ = new object();
    /// <summary>
    /// Stamped on incoming data by the caller. UnlockAll increments it, and PutInternal ignores
    /// data carrying an older number.
    /// </summary>
    private short currentBatchNumber_             = 0; // Used by proxy only when tracking bytes.
    private IConversationHelper convHelper_;                        
    private Core.Reliability unrecoverableReliability_;

    // If this is false, then this RAQ is never expected to check bytes received/given
    // as it is for a ProxyQueue that was created by the user MessageConsumer
    // mechanism - as opposed to the session. It will be coming from a
    // LockedMessageEnumeration instead.                            
    private bool trackBytes_ = true;                                                        
                
    private static readonly TraceComponent tc =
            Tr.Register(typeof (ReadAheadQueue),
                        "XmsSibComms",
                        "IBM.XMS.CWSICMessages");

    /// HIGH_QUEUE_BYTES = High number of bytes (threshold) to ask the server for more
    /// messages each time.
    private static int HIGH_QUEUE_BYTES = CATConfig.GetHighQueueBytes(CATConfig.HIGH_QUEUE_BYTES);

    // LOW_QUEUE_BYTES is HIGH_QUEUE_BYTES multiplied by LOW_QUEUE_FACTOR, which is expected to be set to 0.5 - so LOW_QUEUE_BYTES
    // is typically 50% of HIGH_QUEUE_BYTES.
    private static double LOW_QUEUE_FACTOR = CATConfig.GetLowQueueBytesFactor(CATConfig.LOW_QUEUE_BYTES_FACTOR);

    // HIGH_QUEUE_BYTES_THRESHOLD_FACTOR = Factor to set against the HIGH_QUEUE_BYTES to determine when to alter it.
    private static double HIGH_QUEUE_BYTES_THRESHOLD_FACTOR = CATConfig.GetHighQueueBytesThreshold(CATConfig.HIGH_QUEUE_THRESHOLD);

    /// HIGH_QUEUE_BYTES_MAX = Maximum number of bytes (threshold) to ask the server for more messages each time
    /// This is only used if the threshold is adjusted to make it bigger than its default.
    private static int HIGH_QUEUE_BYTES_MAX = CATConfig.GetHighQueueBytesMax(CATConfig.HIGH_QUEUE_BYTES_MAX);

    /// HIGH_QUEUE_BYTES_ALTERATION_TIMEOUT = Timeout for the alteration operation - Customers that have a large number
    /// of synchronous consumers shouldn't experience problems because of this.
    private static int HIGH_QUEUE_BYTES_ALTERATION_TIMEOUT = CATConfig.GetHighQueueBytesTimeout(CATConfig.HIGH_QUEUE_BYTES_TIMEOUT);

    /// <summary>
    /// With a factor of 0.5, a HIGH_QUEUE_BYTES of 100000 gives 50000. More messages are then
    /// requested after 50000 bytes have been given to the user.
    /// </summary>
    private static int LOW_QUEUE_BYTES = (int)(HIGH_QUEUE_BYTES * LOW_QUEUE_FACTOR);
    
    
    // This class derives from QueueData to allow the addition of an ARRIVAL time to the message.  This
    // is required because the message may specify an expiry - and we only know how much time is left when it
    // arrives - so the arrival time is also required.

    internal class
    ReadAheadData : QueueData 
    {
      // Holds the local time (in Ticks) at which this message arrived onto the queue.
      private long arrivalTime;

      /// <summary>
      /// arrivalTime is in DateTime ticks and is compared against the message's remaining time to
      /// live in Get.
      /// </summary>
      public ReadAheadData(QueueData data, long arrivalTime) 
            : base(data.ProxyQueue, data.LastInBatch, data.Data) 
      {
        this.arrivalTime = arrivalTime;
      }

      public long ArrivalTime 
      {
        get { 
          return arrivalTime; 
        }
      }
    }
    
    private int bytesReceivedSinceLastRequestForMsgs_ = 0;                  
    private int bytesGivenToUserSinceLastRequestForMsgs_ = 0;               
    private int totalRequests_= 0;                                          
    private long  totalBytesGiven_ = 0;                                        
    private long messagesReceived_ = 0;                                        
    private long goneEmptyCount_ = 0;                              
    private long currentBytesOnQueue_;  
    
    // Time of the last time a request for more messages was made.  This
    // info is used when looking into queue depth alteration (do we need to grow if
    // our queue has gone large and few requests for more messages have been made).
    private DateTime lastRequestForMessagesTime_ = default(DateTime);
    
    // The values of these are set if a high depth threshold is reached - and become the
    // new level used to request more data.  This is synchronized with the value of HIGH_QUEUE_BYTES
    private Int32 NEW_HIGH_QUEUE_BYTES = 0;
    private Int32 NEW_LOW_QUEUE_BYTES = 0;

    public ReadAheadQueue(Int16         id,
                          IConversationHelper   convHelper)
       : this(id, convHelper, true, Core.Reliability.NONE)    { }   

    public ReadAheadQueue(Int16         id,
                          IConversationHelper   convHelper,
                          Core.Reliability unrecoverableReliability)
       : this(id, convHelper, true, unrecoverableReliability) { }

    /// <summary>
    /// When track is false, bytes are not counted, no further messages are requested, and UnlockAll
    /// leaves the batch number alone.
    /// </summary>
    public ReadAheadQueue(Int16         id,
                          IConversationHelper   convHelper,
                          bool                  track,
                          Core.Reliability      unrecoverableReliability)
    {
      if (tc.EntryEnabled)
        Tr.Entry(tc, "ctor()");

      if (tc.DebugEnabled)
        Tr.Debug( tc, "ctor() : id = " + id +
                             " convHelper = " + convHelper +
                             ", track = " + track);

      this.convHelper_ = convHelper;
      this.trackBytes_ = track;
      this.unrecoverableReliability_ = unrecoverableReliability;
    
      if (tc.EntryEnabled)
        Tr.Exit(tc, "ctor()");
    }
                             

    /// <summary>
    /// Get removes from the last end, so an AddLast entry is the next one returned. Put adds at the
    /// other end, which keeps arrival order.
    /// </summary>
    public void
    PutToFront( QueueData queueData,
                Int16 msgBatch)
    {
      this.PutInternal(queueData, msgBatch, false);
    }

    
    // PutInternal atomically adds a new message to the queue.  This same method is used
    // by the Put and PutToFront functions.
    private void   
    PutInternal( QueueData queueData,
                 Int16 msgBatch,
                 bool putOnEnd)
    {
      if (tc.EntryEnabled)
        Tr.Entry(tc, "PutInternal()");

      if (tc.DebugEnabled) {                   
          Tr.Debug(tc, "PutInternal(): queueData = " + queueData);
          Tr.Debug(tc, "PutInternal(): msgBatch = " + msgBatch);
          Tr.Debug(tc, "PutInternal(): putOnEnd = " + putOnEnd);
      }                                                                         
          
      lock (this)
      {
        // Data stamped with a batch number from before the last UnlockAll is discarded without
        // being queued or counted.
        if (msgBatch == currentBatchNumber_)
        {
          // Update the total bytes received since we last requested more messages - Only do this
          // if the queue has never been full since the last check - and we are tracking
          // bytes for this queue.
          if (HIGH_QUEUE_BYTES_THRESHOLD_FACTOR != 0 
              && HIGH_QUEUE_BYTES != HIGH_QUEUE_BYTES_MAX 
              && bytesReceivedSinceLastRequestForMsgs_ == 0)
          {
            float queueDepthHighMark = (((float) currentBytesOnQueue_) / HIGH_QUEUE_BYTES );
            int queueDepthHighMarkPercentage = (int)(queueDepthHighMark * 100);
            // The ratio is the buffered bytes over the current high mark. For example, 20000 /
            // 100000 = 0.2, which is 20%.
            if (queueDepthHighMark < HIGH_QUEUE_BYTES_THRESHOLD_FACTOR)
            {
              // Growth only happens when this first message arrives soon after the last request.
              DateTime now = DateTime.Now;
              // Timeout if the last check was outside the timeout period.
              if (now.Subtract(lastRequestForMessagesTime_) < new TimeSpan(HIGH_QUEUE_BYTES_ALTERATION_TIMEOUT ))
              {
                if (NEW_HIGH_QUEUE_BYTES == 0)
                {                    
                  NEW_HIGH_QUEUE_BYTES = HIGH_QUEUE_BYTES;
                  NEW_LOW_QUEUE_BYTES = LOW_QUEUE_BYTES;
                }
                Int32 tempHighBytes = NEW_HIGH_QUEUE_BYTES;
                // The New value should be set to the threshold value
                Int32 fullQueueDepthValue = (Int32) (HIGH_QUEUE_BYTES_THRESHOLD_FACTOR * NEW_HIGH_QUEUE_BYTES);
                
                // but we should compensate for the increase/decrease we've seen to this point.
                NEW_HIGH_QUEUE_BYTES = NEW_HIGH_QUEUE_BYTES + fullQueueDepthValue - (Int32) currentBytesOnQueue_;
                if (NEW_HIGH_QUEUE_BYTES > HIGH_QUEUE_BYTES_MAX)
                  NEW_HIGH_QUEUE_BYTES = HIGH_QUEUE_BYTES_MAX;

                NEW_LOW_QUEUE_BYTES = (int)(NEW_HIGH_QUEUE_BYTES * LOW_QUEUE_FACTOR);

                if (tc.DebugEnabled)
                  Tr.Debug(tc, "HIGH_QUEUE_BYTES altered as Queue is " + queueDepthHighMarkPercentage + "% full (" + currentBytesOnQueue_ + "/" + tempHighBytes + ")");
              }
              else
              {
                if (tc.DebugEnabled)
                  Tr.Debug(tc, "Messages arrived outside the alteration timeout - no alteration made (Request made at: " + lastRequestForMessagesTime_ + ", now: " + now);
              }                      
            }
            else
            {
              if (tc.DebugEnabled)
                Tr.Debug(tc, "Queue depth is fine - no need to alter (" + queueDepthHighMarkPercentage + "% full)");
            }
          } 
 
          // The byte count is taken before queuing, so receive totals and currentBytesOnQueue_
          // grow by the same amount.
          int numBytesJustGot = queueData.Data.NumberRemaining;
          if (trackBytes_)
          {
            bytesReceivedSinceLastRequestForMsgs_ += numBytesJustGot;
          }
                    
          ReadAheadData dataToPut = new ReadAheadData( queueData,  DateTime.Now.Ticks );
          if (putOnEnd)
            queue_.AddFirst(dataToPut);
          else
            queue_.AddLast(dataToPut);          
            
          messagesReceived_++;
          
          // Update the total bytes read (only of locally buffered messages)
          currentBytesOnQueue_ += numBytesJustGot;
        }
      }
      
      if (tc.EntryEnabled)
        Tr.Exit(tc, "PutInternal()");          
    }

    /// <summary>
    /// Returns the next unexpired message, or null if the buffer runs out. Expired messages are
    /// dropped, and unlocked where needed, as the loop goes.
    /// </summary>
    public override IJsMessage 
    Get(Int16 sessionId)
    {      
      if (tc.EntryEnabled)
        Tr.Entry(tc, "Get()");
      
      try
      {      
        IJsMessage msg = null;
        lock (this)
        {
          while (queue_.Count > 0)
          {
            ReadAheadData queueData = (ReadAheadData) queue_.RemoveLast();

            
            IProxyQueue proxyQueue = queueData.ProxyQueue;
            IByteBuffer data       = queueData.Data;
          
            msg = Convert( data );
            
            // Check the expiry of the message we're going to pass to the user.  This check is going to
            // be slightly more accurate because we're using an actual arrival time rather than an
            // estimated one.
            // Check the expiry of the message - we do this here because the last time it was checked was
            // on the daemon side - and it may have been sitting in the XMS readahead buffer since.            
            bool msgExpired = false;
            long remainingTime = msg.RemainingTimeToLive;
            // A remaining time of -1 means the message never expires.
            if (remainingTime != -1)
            {
              long now = DateTime.Now.Ticks;
              long arrival = queueData.ArrivalTime;
              
              // Remaining time is in millis, we need it in ticks to compare with Time
              remainingTime = ((remainingTime + 500) * TimeSpan.TicksPerMillisecond);
              if (tc.DebugEnabled)
                Tr.Debug(tc, "Arrived: " + new DateTime(arrival)
                               + ", Now: " + new DateTime(now)
                               + ", Expires: " + new DateTime(arrival+remainingTime));

              if (now > (arrival + remainingTime))
              {
                if (tc.DebugEnabled) 
                  Tr.Debug(tc, "Message has expired: " + msg.MessageHandle);
                msgExpired = true;
              }
            }
            
            // Update the total number of bytes consumed since we last requested more.
            if (trackBytes_)
            {
              // Expired messages count toward the bytes given too, so dropping them still brings
              // the next request closer.
              bytesGivenToUserSinceLastRequestForMsgs_ += data.NumberRemaining;
            }            
                    
            totalBytesGiven_ += bytesGivenToUserSinceLastRequestForMsgs_;
            // Update the total bytes read (only of locally buffered messages)
            currentBytesOnQueue_ -= data.NumberRemaining;
          
            // Request more data.
            if (trackBytes_)                      // See above comments for trackBytes_
            {
              // More is requested once HIGH - LOW bytes have been consumed since the last request.
              // These fields are static, so a resized value applies to every ReadAheadQueue in the
              // process.
              if (bytesGivenToUserSinceLastRequestForMsgs_ >= (HIGH_QUEUE_BYTES - LOW_QUEUE_BYTES))
              {
                // If we've altered the value - set the new values at this point.
                if (NEW_HIGH_QUEUE_BYTES != 0)
                {
                  HIGH_QUEUE_BYTES = NEW_HIGH_QUEUE_BYTES;
                  LOW_QUEUE_BYTES = NEW_LOW_QUEUE_BYTES;
                }
                // The server is told how many bytes arrived since the last request and the current
                // high mark. Both counters then restart at 0.
                convHelper_.RequestMoreMessages(bytesReceivedSinceLastRequestForMsgs_, HIGH_QUEUE_BYTES);      
                bytesGivenToUserSinceLastRequestForMsgs_    = 0;
                bytesReceivedSinceLastRequestForMsgs_       = 0;
                totalRequests_++;                
                lastRequestForMessagesTime_ = System.DateTime.Now;
                // goneEmptyCount_ counts requests made when the buffer had already run dry.
                if (queue_.Count == 0)
                  goneEmptyCount_++;                
              }
            }
            
            // We found an expired message, and we should unlock it on the server.  We can keep
            // trying to find messages on the local buffer, or return null if there are no more
            // left.  Note that anon/reliable do not actually need unlocking, and in that circumstance
            // we are still client expiring rather than server - so yep we expire here too!
            if (msgExpired)
            {
              // We can be too late quite often on consumers that lock messages over the wire (such
              // as over the daemon) - so this can throw SIException MessageNotFoundException - which
              // is a bit pointless really as the message has expired anyway.  So we catch any FAPExceptions
              // and ignore them.
              if (IsRecoverable(msg) && !(proxyQueue is MulticastReadAheadProxyQueueImpl))
              {
                try
                {
                  SIMessageHandle[] handles = { msg.MessageHandle };
                  // unlock the message in the server
                  convHelper_.UnlockSet(handles);

                }
                catch (SIException fe)
                {
                  // Log and ignore as normal
                  FFDCFilter.ProcessException(fe, "IBM.XMS.SIB.Comms.Client.ProxyQueue.Queue.AsynchConsumerQueue.DeliverBatch", "XMS_SIBCOMMS_42", this);
                }                
              }
              msg = null;
            }   
            else
            {
              // Should only break when there's a message...
              break;
            }
          }
        }
        
        return msg;
      }
      finally 
      {
        if (tc.EntryEnabled)
          Tr.Exit(tc, "Get()");
      }
    }
    
    public IJsMessage[] 
    GetBatch(Int32 batchSize,
             Int16 id)
    {     
      if (tc.EntryEnabled)
        Tr.Entry(tc, "GetBatch()");

      try
      {
        lock (this)
        {
          // The array is sized to min(buffered count, batchSize). Slots can still be null when
          // expired messages used up the buffer.
          int currentQueueDepth = queue_.Count;

          if (currentQueueDepth > batchSize)
            currentQueueDepth = batchSize;

          IJsMessage[] batchOfMessages = new IJsMessage[currentQueueDepth];

          for (int batch = 0; batch < batchOfMessages.Length; batch++)
          {
            // Get locks on this again, which is allowed because the lock is reentrant.
            batchOfMessages[batch] = this.Get(id);
          }

          return batchOfMessages;
        }
      }
      finally 
      {
        if (tc.EntryEnabled)
          Tr.Exit(tc, "GetBatch()");
      }
      
    }

    public override bool
    IsEmpty(Int16 sessionId)
    {      
      bool empty;
      
      try
      {
        if (tc.EntryEnabled)
          Tr.Entry(tc, "IsEmpty.get()");

        lock (this)
        {
          empty = (queue_.Count==0);
        }
        if (tc.DebugEnabled)
        {
          Tr.Debug(tc, "IsEmpty.get(): Returning: " + empty);
        }
      }
      finally
      {
        if (tc.EntryEnabled)
          Tr.Exit(tc, "IsEmpty.get()");
      }
        
      return empty;
    }

    public override bool IsQueueEmpty
    {
      get
      {
        // Unlike IsEmpty, this reads the count without taking the lock.
        return queue_.Count == 0;
      }  
    }

#region Methods for message delivery

    public override void
    UnlockAll()
    {           
      lock (this)
      {
        if (trackBytes_)
        {
          // Bumping the batch number makes PutInternal discard any data still in flight from the
          // unlocked batch.
          ++currentBatchNumber_;
        }
        queue_.Clear();
      }      
    }

    public override void
    Purge(Int16 sessionId)
    {
      if (tc.EntryEnabled)
        Tr.Entry(tc, "Purge()");

      if (tc.DebugEnabled)
      {
        Tr.Debug(tc, "Purge(): sessionId = " + sessionId);
      }                                                                         

      lock (this)
      {
        // Only discard messages that have already arrived so that this method does not have the
        // potential to be a big performance hit.  Go through RequestAndReceiveMess..'s if this
        // is a pull operation - for MDB deliveries it is a notification and only purges what
        // has arrived.
        queue_.Clear();
      }
      if (tc.EntryEnabled)
        Tr.Exit(tc, "Purge()");
    }

    internal IConversationHelper ConvHelper { set { convHelper_ = value; } }

    public override string
    ToString()
    {          
    
      return "ReadAheadQueue["+GetHashCode().ToString("X")+"]:- CurDepth: " 
                             + queue_.Count  
                             + ", messagesReceived: " + messagesReceived_                            
                             + ", totalRequests: " + totalRequests_
                             + ", goneEmptyCount: " + goneEmptyCount_
                             + ", bytesGivenToUserSinceLastRequest: " + bytesGivenToUserSinceLastRequestForMsgs_
                             + ", bytesReceivedSinceLastRequest: " + bytesReceivedSinceLastRequestForMsgs_
                             + ", totalBytesGiven: " + totalBytesGiven_
                             ;                    
    }

    // Checks whether the reliability of the message is high enough to need unlocking.
    private bool 
    IsRecoverable(IJsMessage mess)
    {
      // Strictly greater: a message at exactly the level given to the constructor is treated as
      // not needing an unlock. The two-argument constructor uses NONE.
      return mess.Reliability.CompareTo(unrecoverableReliability_) > 0;
    }
    
#endregion Methods for message delivery

    public override void
    Put(QueueData queueData,
       Int16     msgBatch)
    {   
      PutInternal(queueData, msgBatch, true);     
    }


    public override void
    DeliverBatch(Int32              batchSize,
                 Int16              sessionId,
                 IConversationHelper convHelper)
    {
      if (tc.EntryEnabled)
        Tr.Entry(tc, "DeliverBatch",
                     new Object[] {batchSize, sessionId, convHelper});

      Exception asynchException = null;
      // The batch goes to the proxy queue of the head entry, so the queue must be non-empty here.
      IAsynchConsumerProxyQueue myQ = (IAsynchConsumerProxyQueue) ((QueueData) queue_[ 0 ]).ProxyQueue;
      myQ.AsynchConsumerThread = Thread.CurrentThread;

      bool userCalledStop;              
      ConsumerSessionProxy convSess;
      
      try
      {      
        // Get the batch
        IJsMessage[] batchOfMessages = this.GetBatch(batchSize, sessionId);

        // Wrap the batch in the new locked message enumerator
        LockedMessageEnumerationImpl lockedMessageEnumeration =
           new LockedMessageEnumerationImpl(myQ, this, batchOfMessages, System.Threading.Thread.CurrentThread, myQ.LMEOperationMonitor);
          
        // Invoke the client callback with the batch.             
        myQ.AsynchConsumerCallback(lockedMessageEnumeration);                

        // It's imported that we always close the LME, or we may think there are still
        // messages locked under the LME and hold the send lock forever...               
        int remainingMessages = lockedMessageEnumeration.RemainingMessageCount;
        if (remainingMessages != 0)
        {
          if (tc.DebugEnabled)
            Tr.Debug(tc, "There are still " + remainingMessages + " locked messages! - Unlocking them");
            
          // This will reclaim any messages not let through to the client, need to make sure
          // that this provides an LMEC.Rollback at some point.
          lockedMessageEnumeration.UnlockUnseen();
        }
      }
      catch (Exception e)
      {
        // Any exceptions (including user exceptions) deliver the exceptions to the client thread       
        FFDCFilter.ProcessException(e, "IBM.XMS.SIB.Comms.Client.ProxyQueue.Queue.AsynchConsumerQueue.DeliverBatch", "XMS_SIBCOMMS_37", this);
        asynchException = e;
        myQ.AsynchConsumerThread = null;
        convSess = (ConsumerSessionProxy) myQ.DestinationSessionProxy;
        convSess.DeliverAsyncException(asynchException);
        try
        {
          convSess.UnlockAll();               
        }
        catch (Core.SIException fe)
        {
          // Log and ignore as normal
          FFDCFilter.ProcessException(fe, "IBM.XMS.SIB.Comms.Client.ProxyQueue.Queue.AsynchConsumerQueue.DeliverBatch", "XMS_SIBCOMMS_38", this);
        }
      }                         
  
      // Retrieve whether the app attempted to stop inside the callback
      bool userCalledClose    = myQ.DidUserCloseInsideAsynchCallback;
      userCalledStop          = myQ.DidUserStopInsideAsynchCallback;     
    
      myQ.AsynchConsumerThread = null;
      convSess = (ConsumerSessionProxy) myQ.DestinationSessionProxy;
        
      // Process the request to close or stop 
      if (userCalledClose)
      {
        try
        {   
          convSess.Close();                   
        }
        catch (Core.SIException fe)
        {
          // Log it and deliver to the next async thread
          FFDCFilter.ProcessException(fe, "IBM.XMS.SIB.Comms.Client.ProxyQueue.Queue.AsynchConsumerQueue.DeliverBatch", "XMS_SIBCOMMS_39", this);
          convSess.DeliverAsyncException(fe);
        }
      }
      else if (userCalledStop)
      {
        try
        {   
          convSess.Stop();
        }
        catch (Core.SIException fe)
        {
          // Log it and deliver to the next async thread
          FFDCFilter.ProcessException(fe, "IBM.XMS.SIB.Comms.Client.ProxyQueue.Queue.AsynchConsumerQueue.DeliverBatch", "XMS_SIBCOMMS_40", this);
          convSess.DeliverAsyncException(fe);
        }
      }
      else
      {
        AsynchConsumerManager.Instance.Dispatch(myQ);
      }

      if (tc.EntryEnabled)
        Tr.Exit(tc, "DeliverBatch");
    }

    public bool TrackBytes { set { trackBytes_ = value; } }

    public override object ConcurrentAccessLock
    {
      get { return concurrentAccessLock_; }
    }
  }
  #pragma warning restore 1591
}
