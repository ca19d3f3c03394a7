using System;

namespace IBM.XMS.Core
{
  /// <summary>
  /// A session that browses the messages of a destination.
  /// </summary>
  public interface IBrowserSession : IDestinationSession
  {
    /// <summary>
    /// Browsing takes no transaction, unlike the receive calls of a consumer session.
    /// </summary>
    ISIBusMessage Next();

    void Reset();
  }
} // Namespace IBM.XMS.Core
