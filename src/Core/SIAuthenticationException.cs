using System;

namespace IBM.XMS.Core
{
  /// <summary>
  /// This exception is thrown when the messaging engine or broker does not accept
  /// the credentials given for a connection.
  /// </summary>
  public class SIAuthenticationException : SINotPossibleInCurrentConfigurationException
  {
    /// <summary>
    /// Constructs a new SIAuthenticationException.
    /// </summary>
    public SIAuthenticationException()
      : base()
    { }

    /// <summary>
    /// Constructs a new SIAuthenticationException with the specified message.
    /// </summary>
    /// <param name="msg"> the message.</param>
    public SIAuthenticationException(string msg)
      : base(msg)
    { }

    /// <summary>
    /// Constructs a new SIAuthenticationException with the specified message and exception.
    /// </summary>
    /// <param name="msg"> the message.</param>
    /// <param name="exception"> the embedded exception.</param>
    public SIAuthenticationException(string msg, Exception exception)
      : base(msg, exception)
    { }
  } // End SIAuthenticationException
} // Namespace IBM.XMS.Core
