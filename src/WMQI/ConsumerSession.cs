/*
 * Subscribes to a topic when constructed, then holds each message delivered to NewMessage in one
 * of two places: a private receive queue, used by ReceiveNoWait and ReceiveWithWait, or the shared
 * queue of a SessionDispatcher, used once an asynchronous callback is registered.
 * RegisterAsynchConsumerCallback switches between the two modes and moves pending messages between
 * the queues. It does this under the writer side of sessionLock. NewMessage and Dispatch take the
 * reader side, so no message can land in the wrong queue during a switch. Start and Stop are
 * forwarded to the receive queue and any dispatcher. Close marks the session inactive, tells the
 * connection and closes the receive queue.
 */
using System;
using System.Threading;

using IBM.XMS.Core;
using IBM.XMS.Util;

namespace IBM.XMS.WMQI
{
  internal class ConsumerSession : IConsumerSession
  {

    private static readonly TraceComponent tc = Tr.Register(typeof(ConsumerSession), "XmsWmqi",
                                                            "IBM.XMS.CWSWIMessages");

    private static readonly NLSHelper nls = tc.NLSHelper;

    private CoreConnection connection;
    private ISIDestinationAddress destinationAddr;

    /// <summary>
    /// Created only when Subscribe returns subscription info; holds messages for synchronous
    /// receives while no callback is registered.
    /// </summary>
    private MessageQueue receiveQueue;
    /// <summary>
    /// Readers are NewMessage and Dispatch; RegisterAsynchConsumerCallback takes the writer lock,
    /// so changing activeCallback and moving messages cannot interleave with an enqueue or a
    /// callback.
    /// </summary>
    private ReaderWriterLock sessionLock = new ReaderWriterLock();
    /// <summary>
    /// Cleared by Close and when a queue refuses a message in NewMessage; CheckClosed throws once
    /// it is false.
    /// </summary>
    private bool active = true;
    /// <summary>
    /// The dispatcher's own queue, shared by every session that uses the same ordering context.
    /// </summary>
    private MessageQueue sessionDispatchQueue;
    private bool nolocal;

    /// <summary>
    /// A non-null value means asynchronous mode; both synchronous receive methods then throw
    /// SIIncorrectCallException.
    /// </summary>
    private AsynchConsumeMessagesCallback activeCallback;
    private SessionDispatcher dispatcher;

    private bool multicastEnabled;
    private bool multicastReliable;


    internal ConsumerSession(CoreConnection connection, ISIDestinationAddress destAddr, 
                             string topic, string selector, bool nolocal, 
                             bool multicastEnabled, bool reliableMulticast, bool enableFlowControl)
    {
      if(tc.EntryEnabled)  Tr.Entry(tc, "ConsumerSession");

      this.connection = connection;
      this.destinationAddr = destAddr;

      SubscriptionInfo sinfo = connection.ClientConnection.Subscribe(destAddr, null, topic, selector, multicastEnabled, reliableMulticast);

      // The multicast flags come from the Subscribe result, so they can differ from the values
      // passed in.
      this.multicastEnabled = sinfo.MulticastEnabled;
      this.multicastReliable = sinfo.MulticastReliable;

      if (sinfo != null)
      {
        // Stores this session on the subscription info, so code that holds that subscription can
        // reach this session.
        sinfo.tsi = this;
        this.receiveQueue = new MessageQueue(SessionConfig.MAX_MESSAGE_QUEUE_SIZE, enableFlowControl);
      }

      this.nolocal = nolocal;

      if(tc.EntryEnabled) Tr.Exit(tc, "ConsumerSession");
    }

    public void Close()
    {
      if(tc.EntryEnabled)  Tr.Entry(tc, "Close");

      lock(this)
      {
        this.active = false;
        connection.ConsumerClosed(this);
        receiveQueue.Close(null, true);
      }

      if(tc.EntryEnabled) Tr.Exit(tc, "Close");
    }

    public ISICoreConnection Connection
    {
      get {return connection;}
    }

    public ISIDestinationAddress DestinationAddress
    {
      get {return destinationAddr;}
    }

    public ISIBusMessage ReceiveNoWait(ISITransaction transaction)
    {
      if(tc.EntryEnabled)  Tr.Entry(tc, "ReceiveNoWait");

      CheckClosed();

      if (activeCallback != null)
      {
        throw new SIIncorrectCallException();
      }

      // Returns null at once when the queue is empty.
      RTTMessage msg = receiveQueue.DequeueNoWait();
      ISIBusMessage sibMsg = (msg == null) ? null : msg.wmqiMessage;

      if(tc.EntryEnabled) Tr.Exit(tc, "ReceiveNoWait");
      return sibMsg;
    }

    public ISIBusMessage ReceiveWithWait(ISITransaction transaction, int timeout)
    {
      if(tc.EntryEnabled)  Tr.Entry(tc, "ReceiveWithWait");

      RTTMessage msg = null;
      ISIBusMessage busMsg = null;

      CheckClosed();

      if (activeCallback != null)
      {
        throw new SIIncorrectCallException();
      }

      // A timeout of 0 means wait with no time limit; any other value goes to DequeueWait, and a
      // null result there means no message arrived in time.
      if (timeout == 0)
      {
        msg = receiveQueue.Dequeue();
      }
      else
      {
        msg = receiveQueue.DequeueWait(timeout);
      }

      if (msg != null)
      {
        busMsg = msg.wmqiMessage;
      }
      else
      {
        busMsg = null;
      }

      if(tc.EntryEnabled) Tr.Exit(tc, "ReceiveWithWait", busMsg);
      return busMsg;
    }


    public void Start(bool deliverImmediately)
    {
      if(tc.EntryEnabled)  Tr.Entry(tc, "Start");

      lock(this)
      {
        receiveQueue.Start();
        if (dispatcher != null)
        {
          dispatcher.Start();
        }
      }

      if(tc.EntryEnabled) Tr.Exit(tc, "Start");
    }

    public void Stop()
    {
      if(tc.EntryEnabled)  Tr.Entry(tc, "Stop");

      lock(this)
      {
        receiveQueue.Stop();
        if (dispatcher != null)
        {
          dispatcher.Stop();
        }
      }

      if(tc.EntryEnabled) Tr.Exit(tc, "Stop");
    }


    public void RegisterAsynchConsumerCallback(AsynchConsumeMessagesCallback callback,                                
                                               int                           maxActiveMessages,
                                               long                          messageLockExpiry,
                                               int                           maxBatchSize,
                                               IOrderingContext              extendedMessageOrderingContext)
    {
      if(tc.EntryEnabled)  Tr.Entry(tc, "RegisterAsynchConsumerCallback");

      // Uses the caller's ordering context when one is given, otherwise a new one from the
      // connection; either way it must be a SessionDispatcher or the cast throws.
      dispatcher = (SessionDispatcher) (extendedMessageOrderingContext ?? connection.CreateOrderingContext());
      sessionDispatchQueue = dispatcher.MessageQueue;

      lock(dispatcher)
      {
        // Pauses the delivery of messages to other asynchronous consumers, unless they are using the same session.
        bool startDispatcher = false;
        // Pausing a running dispatcher keeps it from dispatching while messages move;
        // startDispatcher makes the finally block restart it only if it was running before.
        if (!dispatcher.IsStopped)
        {
          dispatcher.Stop();
          startDispatcher = true;
        }

        // Stops message delivery in the current session.
        bool upgraded = false;
        LockCookie lc = new LockCookie();

        // Dispatch holds the reader lock while the callback runs, so a callback that re-registers
        // or deregisters arrives here holding it; acquiring the writer lock outright on that
        // thread would wait forever, so the lock is upgraded instead.
        if (sessionLock.IsReaderLockHeld)
        {
          upgraded = true;
          lc = sessionLock.UpgradeToWriterLock(Timeout.Infinite);
        }
        else
        {
          sessionLock.AcquireWriterLock(Timeout.Infinite);
        }

        try
        {
          // move the messages between the two queues depending on what the current mode
          // is and what we want it to be.
          AsynchConsumeMessagesCallback oldCallback = activeCallback;
          activeCallback = callback;

          // There are four cases. None to none, or callback to callback, only swaps the reference.
          // None to callback moves pending messages into the dispatch queue. Callback to none
          // pulls this session's messages back out of the shared queue. Each return still runs the
          // finally block.
          if ((callback == null) && (oldCallback == null))
          {
            return;
          }
          if ((callback != null) && (oldCallback != null))
          {
            return;
          }
          if ((callback != null) && (oldCallback == null))
          {
            receiveQueue.MoveTo(sessionDispatchQueue);
            return;
          }
          if ((callback == null) && (oldCallback != null))
          {
            sessionDispatchQueue.MoveMessagesFor(this, receiveQueue);
            return;
          }
        }
        finally
        {
          // Downgrading hands the reader lock back to a caller that held it on entry; otherwise
          // the writer lock is simply released.
          if (upgraded)
          {
            sessionLock.DowngradeFromWriterLock(ref lc);
          }
          else
          {
            sessionLock.ReleaseWriterLock();
          }

          if (startDispatcher)
          {
            dispatcher.Start();
          }

          if(tc.EntryEnabled) Tr.Exit(tc, "RegisterAsynchConsumerCallback");
        }
      }
    }


    public void DeregisterAsynchConsumerCallback()
    {
      if(tc.EntryEnabled)  Tr.Entry(tc, "DeregisterAsynchConsumerCallback");

      if(activeCallback != null)
      {
        // Passes the current dispatcher so the same ordering context is reused rather than a new
        // one being created.
        RegisterAsynchConsumerCallback(null, 0, 0, 0, dispatcher);
      }

      if(tc.EntryEnabled) Tr.Exit(tc, "DeregisterAsynchConsumerCallback");
    }


    public void UnlockAll()
    {
      // Only traces entry and exit; it changes no state.
      if(tc.EntryEnabled)  Tr.Entry(tc, "UnlockAll");

      if(tc.EntryEnabled) Tr.Exit(tc, "UnlockAll");
    }


    // IAsynchConsumerSession
    public void ActivateAsynchConsumer(bool deliverImmediately)
    {
      // Always throws, whatever the argument.
      throw new SIConnectionLostException();
    }

    // IAsynchConsumerSession
    public long Id
    {
      get { return 0; /* we don't use this*/ }
    }

    public bool MulticastEnabled 
    {
      get { return this.multicastEnabled; }
    }

    public bool MulticastReliable
    {
      get { return this.multicastReliable; }
    }

    public void DeleteSet(SIMessageHandle[] msgHandles, ISITransaction tran)
    {
      if(tc.EntryEnabled)  Tr.Entry(tc, "DeleteSet");

      if(tc.EntryEnabled) Tr.Exit(tc, "DeleteSet");
      throw new NotSupportedException();
    }

    public void UnlockSet(SIMessageHandle[] msgHandles)
    {
      if(tc.EntryEnabled)  Tr.Entry(tc, "UnlockSet");

      if(tc.EntryEnabled) Tr.Exit(tc, "UnlockSet");
      throw new NotSupportedException();
    }

    // Common routines
    private void CheckClosed()
    {
      if(tc.EntryEnabled)  Tr.Entry(tc, "CheckClosed");

      if(!this.active)
      {
        throw new SISessionUnavailableException(nls.FormatResString("CONNECTION_CLOSED_CWSWI0030"));
      }

      if(tc.EntryEnabled) Tr.Exit(tc, "CheckClosed");
    }

    /// <summary>
    /// Returns true when the message is enqueued, and also when it is dropped under nolocal because
    /// it came from this connection. Returns false when the target queue refuses it, which also
    /// marks the session inactive.
    /// </summary>
    internal bool NewMessage(RTTMessage   msg, bool disposable)
    {
      if(tc.EntryEnabled)  Tr.Entry(tc, "NewMessage");

      // Check if nolocal specified and message from this connection
      if ((this.nolocal) && (this.connection.IsLocalMid(msg.wmqiMessage.ApiMessageIdAsBytes)))
      {
        return true;
      }

      // If we're reusing an old message, make a copy
      if (msg.consumer != null)
      {
        msg = new RTTMessage(msg.wmqiMessage);
      }

      msg.consumer   = this;
      msg.disposable = disposable;
      msg.connection = this.connection;

      // The reader lock keeps the check of activeCallback and the choice of queue consistent with
      // a concurrent callback registration.
      sessionLock.AcquireReaderLock(Timeout.Infinite);
      bool gotIt; 
      try
      {
        if (this.activeCallback != null)
        {
          gotIt = sessionDispatchQueue.Enqueue(msg);
        }
        else
        {
          gotIt = receiveQueue.Enqueue(msg);
        }

        if (!gotIt)
        {
          active = false;
        }
      }
      finally
      {
        sessionLock.ReleaseReaderLock();
      }

      if(tc.EntryEnabled) Tr.Exit(tc, "NewMessage");
      return gotIt;
    }


    internal void Dispatch(RTTMessage message)
    {
      if(tc.EntryEnabled)  Tr.Entry(tc, "Dispatch");

      sessionLock.AcquireReaderLock(Timeout.Infinite);
      try
      {
        // Wraps the single message in a LockedMessageEnumeration; the reader lock held around the
        // callback makes any registration change wait until it returns.
        activeCallback(new LockedMessageEnumeration(this, message));
      }
      finally
      {
        sessionLock.ReleaseReaderLock();
      }

      if(tc.EntryEnabled) Tr.Exit(tc, "Dispatch");
    }
    
    }
}
