/*
 * Covers the session lifecycle, deleting or unlocking messages by arrays of handles, flow control
 * by byte counts or batches, resetting a browse, and registering the asynchronous consumer.
 */
using IBM.XMS.Core;

namespace IBM.XMS.SIB.Comms.Client.ProxyQueue
{
  /// <summary>
  /// Sends the requests of a proxy queue over its conversation.
  /// </summary>
  internal interface IConversationHelper
  {
    void CloseSession();

    void DeleteMessages(SIMessageHandle[] msgHandles, int tranId, MessagePriority priority);

    void FlushConsumer();

    void RequestMoreMessages(int receivedBytes, int requestedBytes);

    void SendStart();

    void ExchangeStop();

    /// <summary>
    /// Takes the same parameters as IAsynchConsumerProxyQueue.SetAsynchCallback.
    /// </summary>
    void SetAsynchConsumer(AsynchConsumeMessagesCallback consumer,
                           int maxActiveMessages,
                           long messageLockExpiry,
                           int maxBatchSize,
                           IOrderingContext orderContext);

    /// <summary>
    /// SessionId can only be set, not read back.
    /// </summary>
    short SessionId { set; }

    void UnlockAll();

    void UnsetAsynchConsumer();

    void UnlockSet(SIMessageHandle[] msgHandles);

    void ExchangeResetBrowse();

    void RequestNextMessageBatch();
  }
}
