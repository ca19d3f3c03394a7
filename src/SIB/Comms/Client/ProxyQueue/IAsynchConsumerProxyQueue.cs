/*
 * Extends IProxyQueue for a consumer session. It covers receiving with or without a timeout under
 * a transaction, and registering an asynchronous callback with limits on active messages, lock
 * expiry and batch size. It also covers delivering messages or an exception, and start, stop and
 * close notifications, including ones made from inside the callback.
 */
using System;
using System.Threading;
using IBM.XMS.Core;
using IBM.XMS.Formats.MFP;

namespace IBM.XMS.SIB.Comms.Client.ProxyQueue
{
  /// <summary>
  /// The proxy queue of a consumer session.
  /// </summary>
  internal interface IAsynchConsumerProxyQueue : IProxyQueue
  {
    ConsumerSessionProxy ConsumerSession { set; }

    short CurrentMessageBatchSequenceNumber { get; }

    AsynchConsumeMessagesCallback AsynchConsumerCallback { get; }

    Thread AsynchConsumerThread { get; set; }

    object LMEOperationMonitor { get; }

    IJsMessage ReceiveNoWait(ISITransaction transaction);

    IJsMessage ReceiveWithWait(long timeout, ISITransaction transaction);

    void DeliverException(Exception exception);

    void CloseInsideAsynchConsumerNotification();

    void StopInsideAsynchConsumerNotification();

    void StartInsideAsynchConsumerNotification();

    bool DidUserStopInsideAsynchCallback { get; }

    bool DidUserCloseInsideAsynchCallback { get; }

    void Closing();

    void Closed();

    void Start();

    void Stopping();

    void Stopped();

    /// <summary>
    /// Takes the same arguments as IConversationHelper.SetAsynchConsumer.
    /// </summary>
    void SetAsynchCallback(AsynchConsumeMessagesCallback callback, int maxActiveMessages, long messageLockExpiry, int maxBatchSize, IOrderingContext orderContext);

    void DeliverMessages();

    void UnlockAll();

    void Nudge();
  }
}
