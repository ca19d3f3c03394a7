/*
 * Declares two ways to consume: a synchronous receive, with or without a wait, and asynchronous
 * delivery to a registered callback. It also covers start and stop, and unlocking or deleting
 * locked messages by handle.
 */
using System;

namespace IBM.XMS.Core
{
  /// <summary>
  /// A session that receives messages from a destination.
  /// </summary>
  public interface IConsumerSession : IDestinationSession
  {
    ISIBusMessage ReceiveNoWait(ISITransaction transaction);

    ISIBusMessage ReceiveWithWait(ISITransaction transaction, int timeout);

    void Start(bool deliverImmediately);

    void Stop();

    /// <summary>
    /// Registers the callback that receives ILockedMessageEnumeration batches;
    /// DeregisterAsynchConsumerCallback removes it.
    /// </summary>
    void RegisterAsynchConsumerCallback(AsynchConsumeMessagesCallback callback,
                                        int maxActiveMessages,
                                        long messageLockExpiry,
                                        int maxBatchSize,
                                        IOrderingContext extendedMessageOrderingContext);

    void DeregisterAsynchConsumerCallback();

    void UnlockAll();

    void ActivateAsynchConsumer(bool deliverImmediately);

    long Id { get; }

    bool MulticastEnabled { get; }

    bool MulticastReliable { get; }

    /// <summary>
    /// DeleteSet and UnlockSet act on messages named by SIMessageHandle, with the same signatures
    /// as on IBifurcatedConsumerSession.
    /// </summary>
    void DeleteSet(SIMessageHandle[] msgHandles, ISITransaction transaction);

    void UnlockSet(SIMessageHandle[] msgHandles);
  }
} // Namespace IBM.XMS.Core
