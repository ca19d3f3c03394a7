using System;

namespace IBM.XMS.Core
{
  /// <summary>
  /// A session that sends messages to a destination.
  /// </summary>
  public interface IProducerSession : IDestinationSession
  {
    /// <summary>
    /// The session holds the destination, so Send takes only the message and transaction.
    /// </summary>
    void Send(ISIBusMessage msg, ISITransaction transaction);
  }
} // Namespace IBM.XMS.Core
