using System;

namespace IBM.XMS.Core
{
  /// <summary>
  /// The address of a destination.
  /// </summary>
  public interface ISIDestinationAddress
  {
    string DestinationName { get; }

    /// <summary>
    /// ReliableMulticast is a separate flag from MulticastEnabled.
    /// </summary>
    bool MulticastEnabled { get; }

    bool ReliableMulticast { get; }
  }
} // Namespace IBM.XMS.Core
