using System.Threading;

using IBM.XMS.Util;

namespace IBM.XMS.SIB.Comms.Client.ProxyQueue.Asynch
{
  /// <summary>
  /// This class provides access to the ThreadPool.
  /// This class is a Singleton.
  /// Use Dispatch() to acquire a thread and get it to
  /// call the method QueueWorkerFunc.
  /// </summary>
  internal sealed class AsynchConsumerManager
  {
    #region Class fields

    // Get the class TraceComponent for tracing purposes.
    private static readonly TraceComponent tc = Tr.Register(
      typeof(AsynchConsumerManager),
      "XmsSibComms",
      "IBM.XMS.CWSICMessages");

    // Static instance of the Singleton.
    private static AsynchConsumerManager instance_ = null;

    #endregion

    #region Instance fields

    // Pre-allocated WaitCallback that performs processing on our behalf.
    private WaitCallback queueWorkerFunc_;

    #endregion

    #region Class Constructors

    /// <summary>
    /// Static Constructor
    /// </summary>
    static AsynchConsumerManager()
    {
      // Init the static instance.
      instance_ = new AsynchConsumerManager();
    }

    /// <summary>
    /// Private constructor stops anyone not within the class from instantiating.
    /// </summary>
    private AsynchConsumerManager()
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "AsynchConsumerManager()");

      // Created once and reused by every Dispatch, so queuing work does not allocate a new
      // delegate on each call.
      queueWorkerFunc_ = new WaitCallback(QueueWorkerFunc);

      if (tc.EntryEnabled) Tr.Exit(tc, "AsynchConsumerManager()");
    }

    #endregion

    #region Class properties

    /// <summary>
    /// The singleton instance.
    /// </summary>
    public static AsynchConsumerManager Instance
    {
      get
      {
        // Set by the static constructor before any static access, so this is never null.
        return instance_;
      }
    }

    #endregion

    #region Class methods

    /// <summary>
    /// Hands the queue to a thread pool thread, which delivers its messages.
    /// </summary>
    /// 
    /// <param name="queue">
    /// The queue to be delivered messages
    /// </param>
    public void Dispatch(IAsynchConsumerProxyQueue queue)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "Dispatch()");

      // Returns at once, and DeliverMessages runs later on a pool thread. Dispatch gives no
      // ordering between queues, and an exception escaping DeliverMessages is unhandled on that
      // pool thread rather than returned to this caller.
      ThreadPool.QueueUserWorkItem(queueWorkerFunc_, queue);

      if (tc.EntryEnabled) Tr.Exit(tc, "Dispatch()");
    }

    /// <summary>
    /// Worker method which delivers the messages of a queue.
    /// </summary>
    /// 
    /// <param name="state">
    /// The queue to be delivered messages
    /// </param>
    private void QueueWorkerFunc(object state)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "QueueWorkerFunc");

      // Only Dispatch queues this method, so state is the queue it was given. A null queue passes
      // the cast and then fails with NullReferenceException at DeliverMessages.
      IAsynchConsumerProxyQueue queue = (IAsynchConsumerProxyQueue) state;

      // Deliver the messages waiting on the queue
      queue.DeliverMessages();

      if (tc.EntryEnabled) Tr.Exit(tc, "QueueWorkerFunc");
    }
    #endregion
  }
}
