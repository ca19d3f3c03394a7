using System;

namespace IBM.XMS.Core
{
  /// <summary>
  /// Receives the events of a connection.
  /// </summary>
  public interface ISICoreConnectionListener
  {
    /// <summary>
    /// Only CommsFailure carries the lost-connection exception; AsynchronousException reports
    /// against a consumer session instead.
    /// </summary>
    void CommsFailure(ISICoreConnection conn, SIConnectionLostException exception);

    void MeQuiescing(ISICoreConnection conn);

    void MeTerminated(ISICoreConnection conn);

    void AsynchronousException(IConsumerSession consumer, Exception exception);
  }
} // Namespace IBM.XMS.Core
