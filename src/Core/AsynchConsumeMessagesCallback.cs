using System;

namespace IBM.XMS.Core
{
  /// <summary>
  /// Called with the messages for an asynchronous consumer.
  /// </summary>
  public delegate void AsynchConsumeMessagesCallback(ILockedMessageEnumeration lockedMessages);
} // Namespace IBM.XMS.Core
