using System;

namespace IBM.XMS.Core
{
  /// <summary>
  /// A message on the bus.
  /// </summary>
  public interface ISIBusMessage
  {
    /// <summary>
    /// Priority is a plain int, not a MessagePriority value.
    /// </summary>
    int Priority { get; }

    Reliability Reliability { get; }
  }
} // Namespace IBM.XMS.Core
