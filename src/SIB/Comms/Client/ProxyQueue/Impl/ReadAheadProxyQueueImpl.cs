/*
 * Gives read-ahead proxy queues their synchronous receive path over the in-memory queue_ inherited
 * from the base class. ReceiveWithWait holds this instance's monitor. It takes a message for id_
 * when started, and otherwise waits on the monitor until a message arrives, the queue closes or
 * the timeout runs out. ReceiveNoWait locks the queue object rather than this. If nothing is found
 * and multicast is off, it flushes the consumer through convHelper_ and looks once more.
 */
using System;
using System.Collections;
using System.Threading;

using IBM.XMS.Core;
using IBM.XMS.Formats.MFP;
using IBM.XMS.SIB.JFAP;
using IBM.XMS.SIB.Comms;
using IBM.XMS.SIB.Comms.Client.ProxyQueue.Queue;
using IBM.XMS.Comms.Multicast;
using IBM.XMS.Util;
using IBM.XMS.SIB.Comms.Client.ProxyQueue;

namespace IBM.XMS.SIB.Comms.Client.ProxyQueue.Impl
{
  internal abstract class ReadAheadProxyQueueImpl : AsynchConsumerProxyQueueImpl
  {

    ///////////////////////////////////////////////////////////////////////////
    // Trace for component
    ///////////////////////////////////////////////////////////////////////////
    private static readonly TraceComponent tc =
      Tr.Register(typeof(ReadAheadProxyQueueImpl),
      "XmsSibComms",
      "IBM.XMS.CWSICMessages");

    ///////////////////////////////////////////////////////////////////////////
    // NLS for component
    ///////////////////////////////////////////////////////////////////////////
    private static readonly NLSHelper nls = tc.NLSHelper;

    ///////////////////////////////////////////////////////////////////////////
    // Constructors
    ///////////////////////////////////////////////////////////////////////////
    protected internal ReadAheadProxyQueueImpl(ProxyQueueConversationGroupImpl group, short id, IConversation conversation) :
      base(group, id, conversation)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "<init>");
      if (tc.EntryEnabled) Tr.Exit(tc, "<init>");
    }

    ///////////////////////////////////////////////////////////////////////////
    // Methods
    ///////////////////////////////////////////////////////////////////////////

    public virtual IQueue Queue
    {
      get {
        return queue_;
      }
    }

    public override IJsMessage ReceiveWithWait(long timeout, ISITransaction transaction)
    {
      lock (this)
      {
        if (tc.EntryEnabled) Tr.Entry(tc, "ReceiveWithWait", new Object[] { timeout, transaction });

        IJsMessage ret = null;

        // While an asynchronous callback is registered, a synchronous receive throws
        // SIIncorrectCallException instead of reading the queue.
        if (asynchConsumerCallback_ != null)
        {
          throw new SIIncorrectCallException(nls.FormatResString("NOT_ALLOWED_WHILE_ASYNCH_SICO1020", new Object[2]));
        }

        // A stopped consumer takes nothing here and falls into the wait loop below.
        if (started_)
        {
          ret = queue_.Get(id_);
        }

        if (ret == null)
        {
          bool timedOut = false;

          // The condition is re-checked after every wakeup. The loop ends when the queue closes,
          // when it is started and has a message for id_, or when the timeout is used up.
          while (!closed_ && ((queue_.IsEmpty(id_) || (!started_)) && !timedOut))
          {
            long l0 = System.DateTime.Now.Ticks;

            // Monitor.Wait releases this object's lock while waiting and takes it back before
            // returning. A timeout of 0 means waiting without limit.
            try
            {
              // SECURITY:
              // This is safe because this in stance is locked above
              Monitor.Wait(this, timeout == 0 ? Timeout.Infinite : (int)timeout);
            }
            catch (ThreadInterruptedException)
            {
              // No FFDC Code needed.
            }

            if (timeout != 0)
            {
              // Ticks are 100 ns, so dividing by 10000 gives milliseconds. For example, with
              // timeout 500, a wait of 2,000,000 ticks is 200 ms and leaves 300.
              timeout -= (System.DateTime.Now.Ticks - l0) / 10000;
              timedOut = timeout <= 0;
            }
          }

          // After a close or a timeout this test fails, so the method returns null.
          if (!closed_ && !queue_.IsEmpty(id_) && (started_))
          {
            ret = queue_.Get(id_);
          }
        }

        if (tc.EntryEnabled) Tr.Exit(tc, "ReceiveNoWait", ret);

        return ret;
      }
    }

    public override IJsMessage ReceiveNoWait(ISITransaction transaction)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "ReceiveNoWait", transaction);

      IJsMessage itrResult = null;
      IQueue tempMon = queue_;

      /* Lock the queue around retrieving a message from it,
       * as stop-and-drain relies on this.
       */
      lock (tempMon)
      { //sync1
        // A stopped or closed queue yields nothing, even if messages are buffered.
        if (started_ && !closed_)
        {
          itrResult = queue_.Get(id_);
        }
      } //sync1
      // If we found no messages on the in memory queue,
      // then check the remote end of the connection.
      if (itrResult == null && !consumerSession_.MulticastEnabled)
      {
        convHelper_.FlushConsumer();
        // queue_ is read again before the second lock, so that lock is taken on whichever queue
        // object is current after the flush.
        tempMon = queue_;

        lock (tempMon)
        { //sync2
          if (started_ && !closed_)
          {
            itrResult = queue_.Get(id_);
          }
        } //sync2
      }

      if (tc.EntryEnabled) Tr.Exit(tc, "ReceiveNoWait", itrResult);
      return itrResult;
    }
  }
}
