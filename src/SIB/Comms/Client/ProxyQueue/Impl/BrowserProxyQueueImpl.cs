using System;

using IBM.XMS.SIB.JFAP;
using IBM.XMS.SIB.Comms.Client.ProxyQueue.Queue;
using IBM.XMS.Util;
using IBM.XMS.Formats.MFP;


namespace IBM.XMS.SIB.Comms.Client.ProxyQueue.Impl
{
  /// <summary>
  /// Proxy queue that buffers messages for a browser session.
  /// </summary>
  internal sealed class BrowserProxyQueueImpl : IBrowserProxyQueue
  {
    private Int16 proxyQueueId_;
    private IConversationHelper convHelper_;
    private ReadAheadQueue queue_;
    private BrowserSessionProxy browserSession_;
    private ProxyQueueConversationGroupImpl owningGroup_;
    /// <summary>
    /// Volatile so the unlocked first check in Close sees a close done on another thread, and an
    /// already closed queue never waits on lock_.
    /// </summary>
    private volatile bool closed_;
    private readonly Object lock_ = new object();

    /// <summary>
    /// Constructor for a browser proxy queue (always register with the communications layer).
    /// </summary>
    /// <param name="group">Group the proxy queue belongs to.</param>
    /// <param name="id">Proxy queue id.</param>
    /// <param name="conversation">Conversation the proxy queue belongs to.</param>
    internal BrowserProxyQueueImpl(ProxyQueueConversationGroupImpl group, Int16 id, IConversation conversation)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "ctor()");

      if (tc.DebugEnabled)
      {
        Tr.Debug(tc, "ctor(): group = " + ((group == null) ? null : group.ToString()));
        Tr.Debug(tc, "ctor(): id = " + id);
        Tr.Debug(tc, "ctor(): conversation = " + ((conversation == null) ? null : conversation.ToString()));
      }


      owningGroup_ = group;
      convHelper_ = new ConversationHelperImpl(conversation, 0);
      proxyQueueId_ = id;

      // The read-ahead queue shares this queue's id and conversation helper.
      queue_ = new ReadAheadQueue(id, convHelper_); 

      if (tc.EntryEnabled) Tr.Exit(tc, "ctor()");
    }

    /// <summary>
    /// Test form of the constructor, taking a ready-made conversation helper.
    /// </summary>
    /// <param name="group">Group the proxy queue belongs to.</param>
    /// <param name="id">Proxy queue id.</param>
    /// <param name="convHelper">Conversation helper the proxy queue uses.</param>
    public BrowserProxyQueueImpl(ProxyQueueConversationGroupImpl group, Int16 id, IConversationHelper convHelper)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "ctor()");

      if (tc.DebugEnabled)
      {
        Tr.Debug(tc, "ctor(): Test form of constructor invoked.");
        Tr.Debug(tc, "ctor(): Params: group = " + ((group == null) ? null : group.ToString()) + ", id = " + id + "convHelper = " + ((convHelper == null) ? null : convHelper.ToString()));
      }

      owningGroup_ = group;
      proxyQueueId_ = id;
      convHelper_ = convHelper;
      queue_ = new ReadAheadQueue(id, convHelper_);

      if (tc.EntryEnabled) Tr.Exit(tc, "ctor()");
    }

    /// <summary>
    /// This method is used to retrieve the next IMessage object from the browse.
    /// When the end of browse has been reached this method will return null i.e.
    /// it will not block if no messages are available.
    /// </summary>
    public IJsMessage Next()
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "Next()");

      IJsMessage result = null;

      lock (lock_)
      {
        result = queue_.Get(proxyQueueId_);

        // Perform a read ahead - this might block for awhile
        if (result == null)
        {
          // The buffer is empty, so ask the conversation for more messages and try once more. If
          // nothing arrives, null is returned and taken as end of browse. This runs under lock_,
          // so concurrent Next calls run one at a time.
          convHelper_.FlushConsumer();
          result = queue_.Get(proxyQueueId_);
        }
      }

      if (tc.DebugEnabled) Tr.Debug(tc, "Next(): result = " + result);

      if (tc.EntryEnabled) Tr.Exit(tc, "Next()");

      return result;
    }

    /// <summary>
    /// This operation sets the browser session proxy. This can only be done once.
    /// </summary>
    public BrowserSessionProxy IBrowserSession
    {
      set
      {
        if (tc.EntryEnabled) Tr.Entry(tc, "IBrowserSession.set()");

        // This check comes before the null check, so a second set throws InvalidOperationException
        // even when the value is null.
        if (browserSession_ != null)
        {
          if (tc.DebugEnabled) Tr.Debug(tc, "IBrowserSession.set(): browserSession_ already set!");
          throw new System.InvalidOperationException("browserSession_ != null");
        }

        if (value == null)
        {
          if (tc.DebugEnabled) Tr.Debug(tc, "IBrowserSession.set(): value == null.");
          throw new System.ArgumentNullException("value");
        }

        browserSession_ = value;
        // The conversation helper takes the session's proxy id as its session id, which ties it to
        // the browser session from here on.
        convHelper_.SessionId = browserSession_.ProxyId;
        if (tc.EntryEnabled) Tr.Exit(tc, "IBrowserSession.set()");
      }
    }

    /// <summary>
    /// This operation resets the browse back to the beginning of its range.
    /// </summary>
    public void Reset()
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "Reset()");

      // Fire the start of browse event on the event handler
      convHelper_.ExchangeResetBrowse();

      // Purge the cache in accordance to the spec.
      queue_.Purge(proxyQueueId_);

      if (tc.EntryEnabled) Tr.Exit(tc, "Reset()");
    }

    /// <summary>
    /// Closes this client queue.
    /// </summary>
    public void Close()
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "Close()");

      // Since closed_ is volatile it is not necessary
      // for us to obtain the lock 

      if (!closed_)
      {
        lock (lock_)
        {
          // We check closed_ again here in case someone
          // beat us to the close while we were waiting on the
          // lock

          if (!closed_)
          {
            // Send the close over the JFAP Browser Session connection.
            convHelper_.CloseSession();

            // Purge our queue
            queue_.Purge(proxyQueueId_);

            // Notify the owning group that we are closing
            owningGroup_.NotifyClose(this);

            // Set only after the close, purge and group notification all return. If any of them
            // throws, closed_ stays false and a later Close runs the whole sequence again.
            closed_ = true;

          }
        }
      }
      if (tc.EntryEnabled) Tr.Exit(tc, "Close()");
    }

    /// <summary>
    /// Used to request the ID of this proxy queue
    /// </summary>
    public Int16 Id
    {
      get
      {
        return proxyQueueId_;
      }
    }

    /// <summary>
    /// Returns items via the Next() method, which are put onto this queue.
    /// </summary>
    /// <param name="msgBuffer">ByteBuffer the put message</param>
    /// <param name="lastInBatch">whether or not this message is the last expected for the delivery batch</param>
    /// <param name="msgBatch">the delivery batch these messages belong to</param>
    public void Put(IByteBuffer msgBuffer, Int16 msgBatch, bool lastInBatch)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "Put()");

      if (tc.DebugEnabled)
      {
        Tr.Debug(tc, "Put(): msgBuffer = " + msgBuffer);
        Tr.Debug(tc, "Put(): msgBatch = " + msgBatch);
        Tr.Debug(tc, "Put(): lastInBatch = " + lastInBatch);
      }

      // Each buffer is wrapped with this queue and its last-in-batch flag, and filed under
      // msgBatch. This does not take lock_.
      queue_.Put(new QueueData(this, lastInBatch, msgBuffer), msgBatch);

      if (tc.EntryEnabled) Tr.Exit(tc, "Put()");
    }

    /// <summary>
    /// Request the ConversationHelper for the conversation
    /// </summary>
    public IConversationHelper ConversationHelper
    {
      get
      {
        return convHelper_;
      }
    }

    /// <summary>
    /// getter method to get session proxy
    /// </summary>
    public DestinationSessionProxy DestinationSessionProxy
    {
      get
      {
        // Null until IBrowserSession has been set.
        return browserSession_;
      }
    }

    /// <summary>
    /// Returns a string representation of this object
    /// </summary>
    public override string ToString()
    {
      // The hash code is printed in hex, so a hash of 255 gives "BrowserPQ@FF: " followed by the
      // queue's text.
      return "BrowserPQ@" + GetHashCode().ToString("X") + ": " + queue_;
    }

    private static readonly TraceComponent tc = Tr.Register(typeof(BrowserProxyQueueImpl),XmsTraceGroups.XmsSibCommsGroup, CommsDiagConst.CommsCommonMessagesFile);

  } // end class BrowserProxyQueueImpl
}
