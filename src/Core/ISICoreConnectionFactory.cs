using System;

namespace IBM.XMS.Core
{
  /// <summary>
  /// Creates connections.
  /// </summary>
  public interface ISICoreConnectionFactory
  {
    /// <summary>
    /// The user name and password are passed apart from the other connection properties.
    /// </summary>
    ISICoreConnection CreateConnection(string username, string password, SICoreConnectionProperties connectionProperties);
  }
} // Namespace IBM.XMS.Core
