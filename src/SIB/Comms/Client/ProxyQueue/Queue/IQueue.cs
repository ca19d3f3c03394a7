using System;
using IBM.XMS.Formats.MFP;

namespace IBM.XMS.SIB.Comms.Client.ProxyQueue.Queue
{
  /// <summary>
  /// The queue that holds the messages of a proxy queue.
  /// </summary>
  internal interface IQueue
  {
    /// <summary>
    /// msgBatch lets a queue drop data that belongs to a batch it has since discarded.
    /// </summary>
    void Put(QueueData queueData, short msgBatch);

    void DeliverBatch(int batchSize, short id, IConversationHelper convHelper);

    IJsMessage Get(short id);

    /// <summary>
    /// True when nothing can be delivered to sessionId right now.
    /// </summary>
    bool IsEmpty(short sessionId);

    bool IsQueueEmpty { get; }

    void UnlockAll();

    void Purge(short sessionId);

    /// <summary>
    /// Lock object exposed for callers that coordinate with the queue from outside.
    /// </summary>
    Object ConcurrentAccessLock { get; }
  }
}
