using System;
using IBM.XMS.Util;

namespace IBM.XMS.Core
{
  /// <summary>
  /// This exception is thrown when an error occurs while the client is interacting
  /// with a Resource. Common causes of this exception are: response rejections,
  /// MQ authorization failure, connection loss. Depending on the actual error, this
  /// could also be thrown when sending a message (e.g. connection loss, or queue full).
  /// </summary>
  public class SIResourceException : SIException
  {
    /// <summary>
    /// Constructs a SIResourceException with no information given.
    /// </summary>
    public SIResourceException()
      : base()
    { }

    /// <summary>
    /// Constructs a SIResourceException with the given String.
    /// </summary>
    /// <param name="msg">The given String</param>
    public SIResourceException(string msg)
      : base(msg)
    { }

    /// <summary>
    /// Constructs a SIResourceException with a nested exception.
    /// </summary>
    /// <param name="exception">The nested exception</param>
    public SIResourceException(Exception exception)
      : base(exception)
    { }

    /// <summary>
    /// Constructs a SIResourceException with a string and a nested exception.
    /// </summary>
    /// <param name="msg">The given string</param>
    /// <param name="exception">The nested exception</param>
    public SIResourceException(string msg, Exception exception)
      : base(msg, exception)
    { }

  } // End SIResourceException
} // Namespace IBM.XMS.Core
