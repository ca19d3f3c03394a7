using System;
using System.Collections;
using System.Diagnostics;

using IBM.XMS.Core;
using IBM.XMS.Formats.MFP;
using IBM.XMS.SIB.JFAP;
using IBM.XMS.SIB.Comms;
using IBM.XMS.SIB.Comms.Client.ProxyQueue.Queue;
using IBM.XMS.SIB.Comms.Client;
using IBM.XMS.Comms.Multicast;
using IBM.XMS.Util;
using IBM.XMS.SIB.Comms.Client.ProxyQueue;


namespace IBM.XMS.SIB.Comms.Client.ProxyQueue.Impl
{
  /// <summary>
  /// Owns the proxy queues that share one conversation, keyed by a short id from idAllocator_.
  /// Locking on this guards the map and closed_.
  /// </summary>
  internal sealed class ProxyQueueConversationGroupImpl : IProxyQueueConversationGroup
  {
    private IConversation conversation_;
    private ProxyQueueConversationGroupFactoryImpl factory_;
    private bool closed_;
    /// <summary>
    /// Keys are boxed shorts, so lookups must use short as well. A boxed int with the same value
    /// does not equal a boxed short, so Find would miss it.
    /// </summary>
    private Hashtable idToProxyQMap_;
    private ShortIdAllocator idAllocator_ = new ShortIdAllocator(false);

    ///////////////////////////////////////////////////////////////////////////
    // Trace for component
    ///////////////////////////////////////////////////////////////////////////
    private static readonly TraceComponent tc =
        Tr.Register(typeof(ProxyQueueConversationGroupImpl),
        "XmsSibComms",
        "IBM.XMS.CWSICMessages");

    ///////////////////////////////////////////////////////////////////////////
    // NLS for component
    ///////////////////////////////////////////////////////////////////////////
    private static readonly NLSHelper nls = tc.NLSHelper;

    ///////////////////////////////////////////////////////////////////////////
    // Constructors
    ///////////////////////////////////////////////////////////////////////////

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="conversation">The conversation.</param>
    /// <param name="factory">The object factory.</param>

    public ProxyQueueConversationGroupImpl(IConversation conversation,
      ProxyQueueConversationGroupFactoryImpl factory)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "ctor()");
      if (tc.DebugEnabled)
      {
        Tr.Debug(tc, "ctor(): conversation = " + conversation);
        Tr.Debug(tc, "ctor(): factory = " + factory);
      }

      try
      {
        if (conversation == null)
        {
          if (tc.DebugEnabled) Tr.Debug(tc, "ctor(): conversation == null");
          throw new ArgumentNullException("conversation");
        }

        conversation_ = conversation;
        factory_ = factory;
        idToProxyQMap_ = new Hashtable();
      }

      finally
      {
        if (tc.EntryEnabled) Tr.Exit(tc, "ctor()");
      }
    }

    ///////////////////////////////////////////////////////////////////////////
    // Methods for ProxyQueueConversationGroup
    ///////////////////////////////////////////////////////////////////////////


    /// <summary>
    /// Create a BrowserSessionProxyQueue for use with this group.
    /// </summary>
    /// <returns>BrowserSessionProxyQueue the new BrowserSessionProxyQueue.</returns>
    public IBrowserProxyQueue CreateBrowserProxyQueue()
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "CreateBrowserProxyQueue()");

      try
      {
        lock (this)
        {
          CheckClosed();
          short id = NextId();
          IBrowserProxyQueue ret = new BrowserProxyQueueImpl(this, id, conversation_);

          idToProxyQMap_[id] = ret;

          if (tc.DebugEnabled) Tr.Debug(tc, "CreateBrowserProxyQueue(): Returning: " + ret);
          return ret;
        }
      }
      finally
      {
        if (tc.EntryEnabled) Tr.Exit(tc, "CreateBrowserProxyQueue()");
      }
    }

    /// <summary>
    /// Create a ConsumerSessionProxyQueue for use with this group.
    /// </summary>
    /// <param name="oc">OrderingContext to be associated with the new queue.  May be null.</param>
    /// <returns>ConsumerSessionProxyQueue the new ConsumerSessionProxyQueue.</returns>
    public IAsynchConsumerProxyQueue CreateAsynchConsumerProxyQueue(IOrderingContext oc)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "CreateAsynchConsumerProxyQueue()");
      try
      {
        lock (this)
        {
          short id = NextId();
          IAsynchConsumerProxyQueue ret = null;

          // A null ordering context gives a non-read-ahead queue; otherwise the queue is an
          // ordered one.
          if (oc == null)
          {
            ret = new NonReadAheadSessionProxyQueueImpl(this, id, conversation_);
          }
          else
          {
            ret = new OrderedSessionProxyQueueImpl(this, id, conversation_, oc);
          }
          idToProxyQMap_[id] = ret;

          if (tc.DebugEnabled) Tr.Debug(tc, "CreateAsynchConsumerProxyQueue(): Returning: " + ret);
          return ret;
        }
      }
      finally
      {
        if (tc.EntryEnabled) Tr.Exit(tc, "CreateAsynchConsumerProxyQueue()");
      }
    }

    /// <summary>
    /// Create a ConsumerSessionProxyQueue for use with this group.
    /// </summary>
    /// <param name="id">The session id of the new queue.</param>
    /// <param name="oc">OrderingContext to be associated with the new queue.  May be null.</param>
    /// <returns>ConsumerSessionProxyQueue the new ConsumerSessionProxyQueue.</returns>
    public IAsynchConsumerProxyQueue CreateAsynchConsumerProxyQueue(short id, short seqNumber, IOrderingContext oc)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "CreateAsynchConsumerProxyQueue()");

      IAsynchConsumerProxyQueue ret = null;

      lock (this)
      {
        CheckClosed();

        if (oc == null)
        {
          ret = new NonReadAheadSessionProxyQueueImpl(this, id, conversation_);
        }
        else
        {
          ret = new OrderedSessionProxyQueueImpl(this, id, conversation_, oc);
        }
        // The caller supplies the id instead of the allocator. This replaces any queue already
        // mapped to that id, and the id is not reserved in idAllocator_.
        idToProxyQMap_[id] = ret;
      }

      if (tc.EntryEnabled) Tr.Exit(tc, "CreateAsynchConsumerProxyQueue()");
      return ret;
    }

    /// <summary>
    /// Create a ReadAheadSessionProxyQueue for use with this group.
    /// </summary>
    /// <param name="unrecoverableReliability">The default reliability to apply to messages whose
    /// reliability is not set.</param>
    /// <returns>ConsumerSessionProxyQueue the new ConsumerSessionProxyQueue.</returns>
    public IAsynchConsumerProxyQueue CreateReadAheadProxyQueue(Reliability unrecoverableReliability)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "CreateReadAheadProxyQueue()");

      try
      {
        lock (this)
        {
          CheckClosed();
          short id = NextId();
          IAsynchConsumerProxyQueue ret = new
            ReadAheadSessionProxyQueueImpl(this, id, conversation_,
            unrecoverableReliability);

          idToProxyQMap_[id] = ret;

          if (tc.DebugEnabled) Tr.Debug(tc, "CreateReadAheadProxyQueue(): Returning: " + ret);
          return ret;
        }
      }
      finally
      {
        if (tc.EntryEnabled) Tr.Exit(tc, "CreateReadAheadProxyQueue()");
      }
    }

    /// <summary>
    /// Create a proxy queue to be used by a receiving using multiple threads in an ordered fashion for a session.
    /// This call should only be used by a local thread sharing a queue with an OrderingContext.  It is not intended
    /// for use by an MP impl.
    /// </summary>
    /// <param name="context">The OrderingContext to be associated with the queue. May not be null.</param>
    /// <returns>IAsynchConsumerProxyQueue The new proxy queue.</returns>
    public IAsynchConsumerProxyQueue CreateOrderedProxyQueue(IOrderingContext context)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "CreateReadAheadProxyQueue()");

      lock (this)
      {
        short id = NextId();
        // The overload takes the group lock again, which is allowed because Monitor locks are
        // reentrant.
        IAsynchConsumerProxyQueue ret = CreateOrderedProxyQueue(context, id, 0);

        if (tc.EntryEnabled) Tr.Exit(tc, "CreateOrderedProxyQueue()");

        return ret;
      }
    }

    /// <summary>
    /// Create a proxy queue to be used by a receive using multiple threads in an ordered fashion for a session.
    /// This call should only be used by a local thread sharing a queue with an OrderingContext.  It is not
    /// intended for use by an MP impl.
    /// </summary>
    /// <param name="context">The OrderingContext to be associated with the queue. May not be null.</param>
    /// <param name="id">The id of the queue.</param>
    /// <returns>IAsynchConsumerProxyQueue The new proxy queue.</returns>
    public IAsynchConsumerProxyQueue CreateOrderedProxyQueue(IOrderingContext context, short id, short seqNumber)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "CreateOrderedProxyQueue()");

      IAsynchConsumerProxyQueue ret = null;

      lock (this)
      {
        CheckClosed();
        ret = new OrderedSessionProxyQueueImpl(this, id, conversation_, context);
        idToProxyQMap_[id] = ret;
      }

      if (tc.EntryEnabled) Tr.Exit(tc, "CreateOrderedProxyQueue()");

      return ret;
    }

    /// <summary>
    /// Convert an existing queue to a multicast queue.
    /// </summary>
    /// <param name="queue">The queue to be converted.</param>
    /// <param name="multicastReceiver">The IMulticastReceiver to be associated with the queue.</param>
    /// <returns>IAsynchConsumerProxyQueue The queue after conversion.</returns>
    public IAsynchConsumerProxyQueue ConvertMulticastProxyQueue(IAsynchConsumerProxyQueue queue, IMulticastReceiver multicastReceiver)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "ConvertMulticastProxyQueue()");

      // The queue must be a ReadAheadSessionProxyQueueImpl whose Queue is a ReadAheadQueue;
      // otherwise these casts throw InvalidCastException.
      ReadAheadSessionProxyQueueImpl rse = (ReadAheadSessionProxyQueueImpl)queue;

      IAsynchConsumerProxyQueue ret = null;

      /* We don't want anyone to be treading on the queue while it is converted */
      lock (queue)
      {
        /* We only can do this when we are rating ahead, not when we are doing
         * selection at the MP instead, so we must change the Queue to a ReadAheadQueue
         */
        ReadAheadQueue raq = (ReadAheadQueue)rse.Queue;
        raq.TrackBytes = false;
        ret = new MulticastReadAheadProxyQueueImpl(this, rse.Id, conversation_,
          multicastReceiver, raq, rse.ExceptionQueue);

        // The lock order here is the queue first, then this group.
        lock (this)
        {
          // The multicast queue reuses the old id, so Find now returns it in place of the
          // read-ahead queue.
          idToProxyQMap_[queue.Id] = ret;
        }

      }

      if (tc.EntryEnabled) Tr.Exit(tc, "ConvertMulticastProxyQueue()");

      return ret;
    }

    /// <summary>
    /// Allows a queue to remove itself from the convgroup.
    /// </summary>
    /// <param name="queue">The queue being buried</param>
    public void Bury(IProxyQueue queue)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "Bury()");

      try
      {
        if (queue == null)
        {
          if (tc.DebugEnabled) Tr.Debug(tc, "Bury(): Queue == null");
          throw new ArgumentNullException("queue");
        }

        lock (this)
        {
          // Removes only the map entry; the id goes back to the allocator through NotifyClose.
          idToProxyQMap_.Remove(queue.Id);
        }
      }

      finally
      {
        if (tc.EntryEnabled) Tr.Exit(tc, "Bury()");
      }
    }

    /// <summary>
    /// Direct replacement of connection close behaviour.
    /// </summary>
    public void CloseNotification()
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "CloseNotification()");

      try
      {
        ArrayList l = null;

        lock (this)
        {
          /* Only actually mark the group closed once.  There is
           * no need to close the queues more than once, and no reason to do
           * it with the lock held.
           */
          if (!closed_)
          {
            closed_ = true;

            // The values are copied under the lock and the sessions are closed outside it, so
            // removals from the map during those closes do not disturb the iteration. A second
            // call finds closed_ already set and closes nothing.
            l = new ArrayList(idToProxyQMap_.Values);
          }
        }

        if (l != null)
        {
          for (IEnumerator i = l.GetEnumerator(); i.MoveNext(); )
          {
            IProxyQueue q = (IProxyQueue)i.Current;

            // Consumer sessions are closed through Close(true), and other session types through
            // the plain Close.
            if (q.DestinationSessionProxy is ConsumerSessionProxy)
            {
              ((ConsumerSessionProxy)q.DestinationSessionProxy).Close(true);
            }
            else
            {
              q.DestinationSessionProxy.Close();
            }
          }
        }
      }
      finally
      {
        if (tc.EntryEnabled) Tr.Exit(tc, "CloseNotification()");
      }
    }

    /// <summary>
    /// Allows the group to find a queue using its id.
    /// </summary>
    /// <param name="proxyQueueId">The id of the queue to be retrieved</param>
    /// <returns>IProxyQueue queue The retrieved queue, or null if not found.</returns>
    public IProxyQueue Find(short proxyQueueId)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "Find()");
      IProxyQueue queue = null;

      lock (this)
      {
        queue = (IProxyQueue)idToProxyQMap_[proxyQueueId];
      }

      if (tc.DebugEnabled) Tr.Debug(tc, "Find(): Id " + proxyQueueId + " results in " + queue);

      if (tc.EntryEnabled) Tr.Exit(tc, "Find()");

      return queue;
    }

    /// <summary>
    /// Returns the conversation which this group reflects.
    /// </summary>
    /// <returns>The Conversation</returns>
    public IConversation Conversation
    {
      get{
        CheckClosed();
        return conversation_;
      }
    }

    /// <summary>
    /// Returns the collection of proxy queues this group holds.
    /// </summary>
    /// <returns>The ProxyQueue collection</returns>
    public IEnumerable ProxyQueues
    {
      get {
        // This returns the live map, so enumerating it yields DictionaryEntry items keyed by id,
        // not the queues themselves.
        return idToProxyQMap_;
      }
    }

    ///////////////////////////////////////////////////////////////////////////
    // Methods
    ///////////////////////////////////////////////////////////////////////////

    internal void NotifyClose(IProxyQueue queue)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "NotifyClose()");
      if (tc.DebugEnabled) Tr.Debug(tc, "NotifyClose(): queue = " + queue);
      try
      {
        // Releasing the id lets NextId hand it out again. A release failure is recorded through
        // FFDC and not rethrown.
        idAllocator_.ReleaseId(queue.Id);
      }
      catch (IdAllocatorException e)
      {
        FFDCFilter.ProcessException(e, "IBM.XMS.SIB.Comms.Client.ProxyQueue.Impl.ProxyQueueConversationGroupImpl.NotifyClose", "XMS_SIBCOMMS_17", this);
      }
      if (tc.EntryEnabled) Tr.Exit(tc, "NotifyClose()");
    }

    private short NextId()
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "NextId()");
      try
      {
        // When the allocator is exhausted, the failure becomes an SIResourceException that names
        // short.MaxValue as the limit.
        short ret = idAllocator_.AllocateId();
        if (tc.DebugEnabled) Tr.Debug(tc, "NextId(): Returning: " + ret);
        return ret;
      }
      catch (IdAllocatorException e)
      {
        FFDCFilter.ProcessException(e, "IBM.XMS.SIB.Comms.Client.ProxyQueue.Impl.ProxyQueueConversationGroupImpl.NextId", "XMS_SIBCOMMS_16", this);

        // We have reached the maximum number of ids that we can allocate.
        // So this is a resource issue.
        String excpetionMsg = nls.FormatResString("MAX_SESSIONS_REACHED_CWSCO1019", new object[] { short.MaxValue });
        if (tc.DebugEnabled) Tr.Debug(tc, "NextId(): Caught IdAllocatorException.");
        throw new SIResourceException(excpetionMsg, e);
      }
      finally
      {
        if (tc.EntryEnabled) Tr.Exit(tc, "NextId()");
      }
    }

    private void CheckClosed()
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "CheckClosed()");
      try
      {
        // After CloseNotification, every create call that checks this, and the Conversation
        // getter, throws SIIncorrectCallException.
        if (closed_)
        {
          throw new SIIncorrectCallException(
            nls.FormatResString("TEMPORARY_CWSIC9999",
            new object[2]));
        }
      }
      finally
      {
        if (tc.EntryEnabled) Tr.Exit(tc, "CheckClosed()");
      }
    }

    public void Close()
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "Close");

      lock (this)
      {
        // Acts only once CloseNotification has marked the group closed; before that, Close does
        // nothing. It then empties the map and tells the factory the group is gone.
        if (closed_)
        {
          idToProxyQMap_.Clear();
          factory_.GroupCloseNotification(conversation_, this);
        }
      }

      if (tc.EntryEnabled) Tr.Exit(tc, "Close");
    }
  }
}
