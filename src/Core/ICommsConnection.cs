using System;

namespace IBM.XMS.Core
{
  /// <summary>
  /// The link used by the message format handshakes.
  /// </summary>
  public interface ICommsConnection
  {
    /// <summary>
    /// Each exchange sends a byte array and returns the reply; SendMFPSchema returns nothing.
    /// </summary>
    byte[] TrmHandshakeExchange(byte[] data);

    byte[] MfpHandshakeExchange(byte[] data);

    void SendMFPSchema(byte[] data);

    byte[] RequestMFPSchemata(byte[] data);

    object UniqueLinkObject { get; }

    string ConnectionInfo { get; }

    object MetaData { get; }
  }
} // Namespace IBM.XMS.Core
