/*
 * Buffers message data arriving for asynchronous consumers, from proxy queues that share one
 * conversation, and hands it out one complete batch at a time. The receive thread calls Put, which
 * appends QueueData entries and counts a batch as ready when an entry is flagged LastInBatch.
 * DeliverBatch runs on the consumer side. It takes the batch at the head through GetBatch and
 * passes it to the head session's callback as a locked enumeration. It then acts on any close or
 * stop the user asked for inside that callback. Put, GetBatch, Purge, UnlockAll and the emptiness
 * checks lock the instance, so the counters and list change together.
 */
using System;
using System.Threading;
using IBM.XMS;
using IBM.XMS.Core;
using IBM.XMS.Formats.MFP;
using IBM.XMS.SIB.Comms;
using IBM.XMS.SIB.Comms.Client;
using IBM.XMS.SIB.Comms.Client.ProxyQueue;
using IBM.XMS.SIB.Comms.Client.ProxyQueue.Impl;
using IBM.XMS.Util;
using NLSHelper = IBM.XMS.Util.NLSHelper;

namespace IBM.XMS.SIB.Comms.Client.ProxyQueue.Queue
{
  internal sealed class AsynchConsumerQueue : BaseQueue
  {
    private static readonly TraceComponent tc = Tr.Register(typeof(AsynchConsumerQueue), "XmsSibComms", "IBM.XMS.CWSICMessages");

    private static NLSHelper nls = tc.NLSHelper;

    /// <summary>
    /// Holds QueueData entries in arrival order. Entries for different proxy queues can sit in the
    /// same list, and each batch ends with an entry whose LastInBatch is true.
    /// </summary>
    private LinkedList queue_ = new LinkedList();

    /// <summary>
    /// Only handed out through ConcurrentAccessLock; the methods of this class lock the instance
    /// itself, not this object.
    /// </summary>
    private Object concurrentAccessLock_ = new Object();

    /// <summary>
    /// When false, Put expects at most one complete batch to be waiting at any time.
    /// </summary>
    private bool ordered_;

    /// <summary>
    /// There can only ever be one batch ready per conversation as that
    /// is all we ask for, so in non-ordered scenarios this should be 1 at all times.
    /// </summary>
    private int batchesReady_;

    /// <summary>
    /// Running totals read only by ToString; neither UnlockAll nor Purge resets them.
    /// </summary>
    private long batchesReceived_;

    private long messagesReceived_;

    /// <summary>
    /// Construct a new AsynchConsumerQueue
    /// </summary>
    /// <param name="ordered">
    /// pass in true if this is an ordered consumer queue, otherwise false. Affects rcu to monitor process.
    /// </param>
    public AsynchConsumerQueue (bool ordered)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "ctor()");
      }

      ordered_ = ordered;

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "ctor()");
      }
    }

    /// <summary>
    /// Places data at the end of the queue.
    /// </summary>
    /// <param name="queueData">
    /// data to be queued.
    /// </param>
    public override void Put (QueueData queueData, short msgBatch)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "Put");
      }
      
      if (tc.DebugEnabled)
      {
        Tr.Debug(tc, "Put(): Params: msgBatch = " + msgBatch + ", lastInBatch = " + queueData.LastInBatch);
      }

      try
      {
        lock (this) // set by the receive thread, but READ by the XMS thread for IsEmpty().
        {
          // In non-ordered mode, a second complete batch arriving while one is still waiting
          // breaks the one-batch-per-conversation rule, so the condition is reported through
          // FFDCFilter.
          if (!ordered_ && batchesReady_ == 1)
          {
            if (tc.DebugEnabled)
            {
              Tr.Debug(tc, "Put(): batchReady_ = " + batchesReady_ + "Throwing invalid oepration exception.");
            }

            // Generate the correct exception. 
            FFDCFilter.ProcessException(new SIErrorException(nls.FormatResString("ASYNC_BATCH_ALREADY_READY_SICO1031", new Object[2])), "IBM.XMS.SIB.Comms.Client.ProxyQueue.Queue.AsynchConsumerQueue.Put", "XMS_SIBCOMMS_4", this);
          }

          queue_.AddLast(queueData);

          // Only the closing entry of a batch makes it deliverable: a batch of three entries
          // raises batchesReady_ once, on the third Put.
          if (queueData.LastInBatch)
          {
            batchesReceived_++;
            batchesReady_++;
          }

          messagesReceived_++;
        }
      }
      finally
      {
        if (tc.EntryEnabled)
        {
          Tr.Exit(tc, "Put");
        }
      }
    }

    /// <summary>
    /// Invalid operation for this queue type.
    /// </summary>
    public IJsMessage Get ()
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "Get");
      }

      if (tc.DebugEnabled)
      {
        Tr.Debug(tc, "Get(): Method invoked for asynch. consumer queue: Invalid Operation!");
      }

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "Get");
      }

      // Always throws, because asynchronous consumers get data only through DeliverBatch.
      throw new SIErrorException(nls.FormatResString("GET_METHOD_INVALID_SICO1032", new Object[2]));
    }

    /// <summary>
    /// Gets a selected number of messages from the head of the queue.
    /// </summary>
    /// <returns>
    /// The collection of messages retrieved from the queue.
    /// </returns>
    public IJsMessage[] GetBatch (int batchSize, IConversationHelper convHelper)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "GetBatch");
      }

      if (tc.DebugEnabled)
      {
        Tr.Debug(tc, "Get(): batchSize = " + batchSize);
      }

      try
      {
        lock (this)
        {
          // A partial batch at the head is never handed out; callers must ask only after a
          // LastInBatch entry has arrived.
          if (batchesReady_ == 0)
          {
            //thow an exception as none are ready.
            throw new SIErrorException(nls.FormatResString("ASYNC_BATCH_NOT_READY_SICO1033", new Object[2]));
          }

          int sessionId = 0;

          // The array is sized to batchSize but filled only up to the batch's last entry, so a
          // three-message batch with batchSize 5 leaves slots 3 and 4 null.
          IJsMessage[] messages = new IJsMessage[batchSize];
          QueueData queueData = null;

          for (int i = 0; i < messages.Length; i++)
          {
            queueData = (QueueData)queue_.RemoveFirst();
            // Remembers the session of the entries taken, so the new head can be compared with the
            // session just served.
            sessionId = queueData.ProxyQueue.Id;
            messages[i] = Convert(queueData.Data);
            if (queueData.LastInBatch)
            {
              break;
            }
          }

          batchesReady_--;

          if (!IsQueueEmpty)
          {
            // If the next waiting data belongs to another session, that session's proxy queue is
            // nudged so it can pick up its data; the session just served is not nudged.
            IAsynchConsumerProxyQueue firstProxyQueue = (IAsynchConsumerProxyQueue)((QueueData)queue_[0]).ProxyQueue;

            if (firstProxyQueue.Id != sessionId)
            {
              if (tc.DebugEnabled)
              {
                Tr.Debug(tc, "Next data on the queue is for a different session:", firstProxyQueue);
              }
              firstProxyQueue.Nudge();
            }
          }

          // Asks the conversation for the next batch now that this one has been taken off the
          // queue.
          convHelper.RequestNextMessageBatch();

          if (tc.DebugEnabled)
          {
            Tr.Debug(tc, "GetBatch(): Returning: " + messages);
          }

          return messages;
        }
      }
      finally
      {
        if (tc.EntryEnabled)
        {
          Tr.Exit(tc, "GetBatch");
        }
      }
    }

    /// <summary>
    /// Reports data for sessionId only when that session's entry is at the head and a complete
    /// batch is ready. With the head for session 3 and one batch ready, IsEmpty(3) is false, but
    /// IsEmpty(4) is true even if session 4 has entries further back.
    /// </summary>
    public override bool IsEmpty (short sessionId)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "IsEmpty.get()");
      }

      bool isEmpty = true;

      lock (this) 
      {
        if (!IsQueueEmpty && ((QueueData)queue_[0]).ProxyQueue.Id == sessionId && batchesReady_ > 0)
        {
          isEmpty = false;
        }
      }

      if (tc.DebugEnabled)
      {
        Tr.Debug(tc, "IsEmpty.get(): Returns " + isEmpty);
      }

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "IsEmpty.get()");
      }

      return isEmpty;
    }

    /// <summary>
    /// Tests if the queue is empty. MUST use external sync
    /// to test empty on multiple calls etc.
    /// </summary>
    public override bool IsQueueEmpty
    {
      get
      {
        if (tc.EntryEnabled)
        {
          Tr.Entry(tc, "IsQueueEmpty.get()");
        }

        bool isEmpty;
        // Monitor locks are re-entrant, so GetBatch and IsEmpty can read this while they already
        // hold the instance lock.
        lock (this)
        {
          isEmpty = queue_.Count == 0;
        }

        if (tc.DebugEnabled)
        {
          Tr.Debug(tc, "IsQueueEmpty.get(): Returns " + isEmpty);
        }

        if (tc.EntryEnabled)
        {
          Tr.Exit(tc, "IsQueueEmpty.get()");
        }

        return isEmpty;
      }
    }

    /// <summary>
    /// Discards all items for the given session from the queue.
    /// </summary>
    public override void Purge (short sessionId)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "Purge");
      }

      if (tc.EntryEnabled)
      {
        Tr.Debug(tc, "Purge(): sessionId = " + sessionId);
      }

      lock (this)
      {
        // Matching indexes are collected first, in ascending order, and the ready count drops once
        // for each purged LastInBatch entry.
        int[] removeArray = new int[queue_.Count];
        int i = 0;
        for(int j=0; j<queue_.Count; j++)
        {
          QueueData queueData = (QueueData)queue_[j];
          if (queueData.ProxyQueue.Id == sessionId)
          {
            removeArray[i++] = j;
            if (queueData.LastInBatch)
            {
              batchesReady_--;
            }
          }
        }

        if (tc.DebugEnabled)
        {
          Tr.Debug(tc, "Removing " + i + " entries");
        }

        // Removing from the highest index down keeps the lower stored indexes valid. For matches
        // at 1 and 3 in A,B,C,D, D goes first and B still sits at index 1.
        for(int j=i-1;j>=0;j--) // We need to remove the entries in reverse
        {
          queue_.Remove(queue_[removeArray[j]]);
        }
      }

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "Purge");
      }
    }

    /// <summary>
    /// Returns the separate lock object, not the instance that the queue methods lock.
    /// </summary>
    public override object ConcurrentAccessLock
    {
      get
      {
        return concurrentAccessLock_;
      }
    }

    /// <summary>
    /// Expects an entry at the head of the queue; its proxy queue is the delivery target and
    /// records the current thread as its consumer thread while the callback runs.
    /// </summary>
    public override void DeliverBatch (int batchSize, short sessionId, IConversationHelper convHelper)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "DeliverBatch", new Object[] { batchSize, sessionId, convHelper});
      }
      
      IAsynchConsumerProxyQueue targetProxyQueue = (IAsynchConsumerProxyQueue)((QueueData)queue_[0]).ProxyQueue;

      targetProxyQueue.AsynchConsumerThread = Thread.CurrentThread;

      bool consumerSessionUserStopped = false;
      ConsumerSessionProxy targetConsumerSessionProxy;
      
      try
      {
        IJsMessage[] messages = GetBatch(batchSize, convHelper);
        // The batch reaches the user callback wrapped in a locked-message enumeration built for
        // the target proxy queue, this queue and the current thread.
        LockedMessageEnumerationImpl enumeration = new LockedMessageEnumerationImpl(
          targetProxyQueue,
          this,
          messages,
          Thread.CurrentThread,
          targetProxyQueue.LMEOperationMonitor);

        targetProxyQueue.AsynchConsumerCallback.Invoke(enumeration);


		
        // If the enumeration is not empty then there are still messages locked.
        int remainingMessageCount = enumeration.RemainingMessageCount;
        // Messages the callback never read are unlocked rather than left locked.
        if (remainingMessageCount != 0) 
        {
          if (tc.DebugEnabled)
          {
            Tr.Debug(tc, "There are still " + remainingMessageCount + " locked messages! - Unlocking them");
          }

          enumeration.UnlockUnseen();
        }
      }
      catch(Exception e)
      {
        // Any failure, including GetBatch finding no ready batch or an error from the callback,
        // goes to the consumer session as an asynchronous exception, and then all its locked
        // messages are unlocked.
        FFDCFilter.ProcessException(e, "IBM.XMS.SIB.Comms.Client.ProxyQueue.Queue.AsynchConsumerQueue.DeliverBatch", "XMS_SIBCOMMS_33", this);
        if (tc.DebugEnabled)
        {
          Tr.Debug(tc, "exception thrown");
        }
        targetProxyQueue.AsynchConsumerThread = null;
        targetConsumerSessionProxy = (ConsumerSessionProxy)targetProxyQueue.DestinationSessionProxy;
        targetConsumerSessionProxy.DeliverAsyncException(e);
        try
        {
          targetConsumerSessionProxy.UnlockAll();
        }
        catch(SIException e2)
        {
          FFDCFilter.ProcessException(e2, "IBM.XMS.SIB.Comms.Client.ProxyQueue.Queue.AsynchConsumerQueue.DeliverBatch", "XMS_SIBCOMMS_34", this);
        }
      }

      // Close or stop requests made inside the callback are acted on only here, after the callback
      // has returned; close takes precedence over stop.
      bool consumerSessionUserClosed = targetProxyQueue.DidUserCloseInsideAsynchCallback;
      consumerSessionUserStopped = targetProxyQueue.DidUserStopInsideAsynchCallback;

      targetProxyQueue.AsynchConsumerThread = null;
      targetConsumerSessionProxy = (ConsumerSessionProxy)targetProxyQueue.DestinationSessionProxy;

      if (consumerSessionUserClosed)
      {
        try
        {
          targetConsumerSessionProxy.Close();
        }
        catch(SIException e2)
        {
          FFDCFilter.ProcessException(e2, "IBM.XMS.SIB.Comms.Client.ProxyQueue.Queue.AsynchConsumerQueue.DeliverBatch", "XMS_SIBCOMMS_35", this);
          // A failed close or stop is reported to the session as an asynchronous exception instead
          // of being thrown to the caller.
          targetConsumerSessionProxy.DeliverAsyncException(e2);
        }
        
      }
      else if (consumerSessionUserStopped)
      {
        try
        {
          targetConsumerSessionProxy.Stop();
        }
        catch(SIException e2)
        {
          FFDCFilter.ProcessException(e2, "IBM.XMS.SIB.Comms.Client.ProxyQueue.Queue.AsynchConsumerQueue.DeliverBatch", "XMS_SIBCOMMS_36", this);
          targetConsumerSessionProxy.DeliverAsyncException(e2);
        }
      }

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "DeliverBatch");   
      }
    }

    /// <summary>
    /// Not supported for this queue type.
    /// </summary>
    public override IJsMessage Get (short id)
    {
      // Always throws, since this queue offers no per-session get.
      throw new SIErrorException();
    }

    /// <summary>
    /// Required interface method.
    /// </summary>
    public override void UnlockAll()
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "UnlockAll");
      }

      lock(this)
      {
        // Drops every queued entry for every session and resets the ready count; the received
        // totals are kept.
        queue_.Clear();
        batchesReady_ = 0;
      }

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "UnlockAll");
      }
    }

    public override String ToString()
    {
      // Diagnostic summary; it reads the fields without taking the instance lock.
      return "AsyncQueue@" + GetHashCode().ToString("X") + ":- "
        + "CurDepth: " + queue_.Count
        + ", ordered: "+ordered_
        + ", messagesReceived: " + messagesReceived_
        + ", batchesReceived: " + batchesReceived_
        + ", batchesReady: " + batchesReady_;
    }
  }
}
