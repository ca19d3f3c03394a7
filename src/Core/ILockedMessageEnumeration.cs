using System;

namespace IBM.XMS.Core
{
  /// <summary>
  /// The messages locked for an asynchronous consumer.
  /// </summary>
  public interface ILockedMessageEnumeration
  {
    ISIBusMessage NextLocked();

    void UnlockCurrent();

    void DeleteCurrent(ISITransaction transaction);

    /// <summary>
    /// The delete calls take a transaction; unlocking and resetting the cursor do not.
    /// </summary>
    void DeleteSeen(ISITransaction transaction);

    void ResetCursor();

    int RemainingMessageCount { get; }

    bool HasNext { get; }

    IConsumerSession ConsumerSession { get; }
  }
} // Namespace IBM.XMS.Core
